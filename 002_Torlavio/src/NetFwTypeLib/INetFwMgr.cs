/*
 * COM interop view of a manager object that exposes only LocalPolicy. It starts the chain
 * LocalPolicy, then CurrentProfile, then FirewallEnabled, and [TypeIdentifier] matches the type to
 * others by its GUID.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
    [TypeIdentifier]
    public interface INetFwMgr
    {
        [DispId(1)]
        INetFwPolicy LocalPolicy
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}
