using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;

namespace Windows.Shared.Updater
{
    /// <summary>
    /// Authenticode check of a signed installer. A file passes only when its signature covers its
    /// current content, the signer is valid for code signing, and the signer's chain ends in a
    /// trusted root with no revoked certificate. Everything else, including any exception, fails.
    /// </summary>
    public static class Verification
    {
        private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

        /// <summary>
        /// Mono's Authenticode reader; CreateFromSignedFile uses it too, but only takes the signer
        /// from it without checking the file's hash or the signature.
        /// </summary>
        private const string MonoAuthenticodeDeformatter =
            "Mono.Security.Authenticode.AuthenticodeDeformatter, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        public static bool VerifyCert(string path)
        {
            try
            {
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                Log.Debug($"'{path}' is signed by '{certificate.Subject}' ({certificate.Thumbprint})");

                var embeddedCertificates = new X509Certificate2Collection();
                var signatureMatches = Type.GetType("Mono.Runtime") != null
                    ? MonoSignatureMatchesFile(path, certificate, embeddedCertificates)
                    : WinVerifyTrustAccepts(path);
                if (!signatureMatches)
                {
                    return false;
                }

                return IsValidForCodeSigning(certificate) && ChainIsTrusted(certificate, embeddedCertificates);
            }
            catch (Exception e)
            {
                Log.Warn($"Signature of '{path}' could not be verified: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds the chain with revocation checked online (the X509Chain default) and requires it
        /// to be valid. Certificates carried in the signature only help to find intermediates.
        /// </summary>
        private static bool ChainIsTrusted(X509Certificate2 certificate, X509Certificate2Collection embeddedCertificates)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                chain.ChainPolicy.ApplicationPolicy.Add(new Oid(CodeSigningOid));
                chain.ChainPolicy.ExtraStore.AddRange(embeddedCertificates);

                if (chain.Build(certificate))
                {
                    return true;
                }

                foreach (var status in chain.ChainStatus)
                {
                    Log.Warn($"Signer chain of '{certificate.Subject}' is not valid: {status.Status} {status.StatusInformation?.Trim()}");
                }

                return false;
            }
        }

        /// <summary>
        /// The signer must be allowed to sign code: no extended key usage (unrestricted) or one that
        /// lists code signing. Checked here because Mono's X509Chain ignores ApplicationPolicy.
        /// </summary>
        private static bool IsValidForCodeSigning(X509Certificate2 certificate)
        {
            foreach (var extension in certificate.Extensions)
            {
                if (!(extension is X509EnhancedKeyUsageExtension keyUsage))
                {
                    continue;
                }

                foreach (var usage in keyUsage.EnhancedKeyUsages)
                {
                    if (usage.Value == CodeSigningOid)
                    {
                        return true;
                    }
                }

                Log.Warn($"Signer '{certificate.Subject}' is not valid for code signing");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mono: the file's Authenticode hash and the signature must match (reason 0) and the
        /// signer must be the certificate CreateFromSignedFile returned. Collects the certificates
        /// carried in the signature.
        /// </summary>
        private static bool MonoSignatureMatchesFile(string path, X509Certificate2 certificate, X509Certificate2Collection embeddedCertificates)
        {
            var type = Type.GetType(MonoAuthenticodeDeformatter, true);
            var deformatter = Activator.CreateInstance(type, path);

            var reason = (int)type.GetProperty("Reason").GetValue(deformatter);
            if (reason != 0)
            {
                Log.Warn($"Authenticode signature of '{path}' does not match the file or is not trusted (reason {reason})");
                return false;
            }

            var signer = type.GetProperty("SigningCertificate").GetValue(deformatter);
            if (signer == null || !StructuralComparisons.StructuralEqualityComparer.Equals(RawData(signer), certificate.RawData))
            {
                Log.Warn($"Authenticode signer of '{path}' differs from its certificate");
                return false;
            }

            foreach (var embedded in (IEnumerable)type.GetProperty("Certificates").GetValue(deformatter))
            {
                embeddedCertificates.Add(new X509Certificate2(RawData(embedded)));
            }

            return true;
        }

        private static byte[] RawData(object monoCertificate)
        {
            return (byte[])monoCertificate.GetType().GetProperty("RawData").GetValue(monoCertificate);
        }

        /// <summary>
        /// Windows: WinVerifyTrust with the Authenticode policy, no UI; only 0 (trusted) passes.
        /// Revocation is left to ChainIsTrusted.
        /// </summary>
        private static bool WinVerifyTrustAccepts(string path)
        {
            var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
            var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            var marshalled = false;
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                marshalled = true;
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = WtdUiNone,
                    RevocationChecks = WtdRevokeNone,
                    UnionChoice = WtdChoiceFile,
                    FileInfo = fileInfoPointer,
                    StateAction = WtdStateActionIgnore
                };

                var result = WinVerifyTrust(new IntPtr(-1), WinTrustActionGenericVerifyV2, data);
                if (result != 0)
                {
                    Log.Warn($"WinVerifyTrust refused '{path}' (0x{result:X8})");
                    return false;
                }

                return true;
            }
            finally
            {
                if (marshalled)
                {
                    Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                }

                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }

        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0;

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, [In] WinTrustData data);

        /// <summary>
        /// WINTRUST_FILE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// WINTRUST_DATA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }
    }
}
