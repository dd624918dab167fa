/*
 * Two-value enum that separates Application migration (0) from System migration (1).
 */
namespace Torlavio.Stratus.WindowsClient
{
    public enum MigrateType
    {
        Application,
        System
    }
}
