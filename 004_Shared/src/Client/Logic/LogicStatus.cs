/*
 * Tells whether the client logic is busy working or idle.
 */
namespace Shared.Client.Logic
{
    public enum LogicStatus
    {
        Working,
        Idle
    }
}
