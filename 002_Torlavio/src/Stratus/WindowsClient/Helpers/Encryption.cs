/*
 * Round-trips SecureString values through Windows DPAPI for the current user. EncryptString
 * flattens the secure string to plain text, protects its UTF-16 bytes with a fixed entropy and
 * returns Base64, and DecryptString reverses each step. The two conversion helpers below do the
 * flattening and rebuilding and are public for direct use.
 */
namespace Stratus.WindowsClient.Helpers
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;

    internal class Encryption
    {
        /// <summary>
        /// Mixed into both Protect and Unprotect; data protected with one entropy value cannot be
        /// unprotected with another, so both calls must use this same array.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        public static string EncryptString(SecureString input)
        {
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(ToInsecureString(input)),
                Entropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    Entropy,
                    DataProtectionScope.CurrentUser);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                // Any failure, such as bad Base64 or data protected by another user or entropy,
                // gives an empty secure string instead of an exception.
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it, even when the read throws; the
                // returned managed string stays in memory.
                Marshal.ZeroFreeBSTR(ptr);
            }

            return returnValue;
        }
    }
}
