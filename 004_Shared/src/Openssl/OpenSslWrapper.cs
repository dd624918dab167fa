using System.Runtime.InteropServices;

namespace Shared.Openssl
{
    /// <summary>
    /// Calls into the native OpenSSL shim (libopenssl_shim.so). Strings it returns are allocated by
    /// the shim and freed by the marshaller; null means the call failed and the shim logged why.
    /// </summary>
    public static class OpenSslWrapper
    {
        private const string Library = "openssl_shim";

        /// <summary>
        /// The least severe message the shim passes to the log callback.
        /// </summary>
        public enum ShimLogLevel
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogCallback(string text);

        /// <summary>
        /// Generates an RSA key pair of the given size: "privateKeyPem,publicKeyPem" (PKCS#8 and
        /// SubjectPublicKeyInfo PEM).
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern string shim_rsa_keygen(int bits);

        /// <summary>
        /// Base64 of a PKCS#12 (3DES, SHA-1 MAC) holding the signed certificate (PEM or base64 DER)
        /// and the PEM private key, with the password "EvsaTix Secure Access".
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern string shim_pkcs12_create(string signedCertificate, string privateKey);

        /// <summary>
        /// A detail of a certificate given as base64 DER or PEM: 0 is the subject (RFC 2253), 1 the
        /// SHA-256 fingerprint of the DER as lower-case hex without separators.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern string shim_get_certificate_info(string certificate, int certificateInfoType);

        /// <summary>
        /// Sends the shim's messages of the given level and above to the callback; the caller
        /// keeps the delegate alive.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void set_log_callback(LogCallback callback, ShimLogLevel level);
    }
}
