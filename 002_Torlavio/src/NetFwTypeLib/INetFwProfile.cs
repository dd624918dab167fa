/*
 * COM interop profile interface that declares only FirewallEnabled, readable and writable. The
 * setter's value is marshaled in only, and both accessors share DispId 2.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
    [TypeIdentifier]
    public interface INetFwProfile
    {
        [DispId(2)]
        bool FirewallEnabled
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;

            [param: In]
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }
    }
}
