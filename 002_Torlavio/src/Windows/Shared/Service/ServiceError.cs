/*
 * Service error-severity levels with explicit, fixed numeric codes 0 through 3.
 */
namespace Windows.Shared.Service
{
    public enum ServiceError
    {
        Ignore = 0x00000000,
        Normal = 0x00000001,
        Severe = 0x00000002,
        Critical = 0x00000003
    }
}
