/*
 * Declares the entry points and callback signatures of a native proxy library. The handle from
 * sdp_proxy_new is the first argument of every other call, so it must be created before anything
 * else is set on it. Each callback type is a Cdecl delegate the native side may call later. The
 * runtime does not keep a delegate alive just because native code holds a pointer to it, so the
 * managed side must keep a reference for as long as the proxy can call it.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Openssl
{
    /// <summary>
    /// Calls into the native SOCKS proxy of proxy mode (libsdp_proxy.so), used only by
    /// ProxyTunDevice. Nothing starts proxy mode on this platform, so no library stands behind it.
    /// </summary>
    public static class SdpProxyWrapper
    {
        /// <summary>
        /// The runtime resolves this bare name by platform, adding the lib prefix and .so suffix on
        /// Linux.
        /// </summary>
        private const string Library = "sdp_proxy";

        /// <summary>
        /// buf points to len bytes in native memory. They have to be copied out, for example with
        /// Marshal.Copy, before managed code can use them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCloseCallback(long id, IntPtr param);

        /// <summary>
        /// The runtime builds the message string from a native C string on each call, so the
        /// delegate gets its own managed copy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyLogCallback(string message, int level);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyErrorCallback(string message, IntPtr param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProxyPacCallback(string pacUrl);

        /// <summary>
        /// Every call below takes the handle returned here as its proxy argument.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sdp_proxy_new();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_set_ip(IntPtr proxy, string ip);

        /// <summary>
        /// The port goes across as text, not as a number.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_set_port(IntPtr proxy, string port);

        /// <summary>
        /// level is passed along with the callback, apparently as the least severity that gets
        /// reported.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback);

        /// <summary>
        /// Attaches a site's tunnel; returns the gateway id the route and delete calls take.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, IntPtr tunnelContext,
            VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam);

        /// <summary>
        /// gatewayId is the value that sdp_proxy_add_gateway returned.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_del_gateway(IntPtr proxy, long gatewayId);

        /// <summary>
        /// The route is given as an address plus a prefix length, both as text, and it is bound to
        /// a gateway id returned by sdp_proxy_add_gateway.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_add_route(IntPtr proxy, string ip, string prefix, long gatewayId);

        /// <summary>
        /// This call takes the same three values that sdp_proxy_add_route was given.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_del_route(IntPtr proxy, string ip, string prefix, long gatewayId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_add_dns_server(IntPtr proxy, string ip);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain);

        /// <summary>
        /// Runs the proxy loop until sdp_proxy_stop; 0 means a clean stop.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sdp_proxy_run(IntPtr proxy);

        /// <summary>
        /// This call is what lets a sdp_proxy_run call that is blocked on the same handle return.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sdp_proxy_stop(IntPtr proxy);
    }
}
