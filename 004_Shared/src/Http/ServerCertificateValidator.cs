using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Http
{
    /// <summary>
    /// Checks a server certificate against one trusted CA: the certificate must name the host and
    /// its chain, built from the certificates the server sent plus the CA (no system roots
    /// needed, no revocation check), must end in exactly that CA with every link valid in time
    /// and signature. Done here because Mono reports no name mismatch once the chain is untrusted.
    /// </summary>
    public class ServerCertificateValidator
    {
        private const string SubjectAltNameOid = "2.5.29.17";
        private const byte DnsNameTag = 0x82;
        private const byte IpAddressTag = 0x87;

        private readonly X509Certificate2 _trustedCa;

        public ServerCertificateValidator(X509Certificate2 trustedCa)
        {
            _trustedCa = trustedCa ?? throw new ArgumentNullException(nameof(trustedCa));
        }

        /// <summary>
        /// Null when the certificate is accepted for hostname, otherwise the reason. sentChain is
        /// the chain the TLS layer handed over (may be null).
        /// </summary>
        public string Check(string hostname, X509Certificate2 certificate, X509Chain sentChain)
        {
            if (!NamesHost(certificate, hostname))
            {
                return $"it is not issued for '{hostname}' (subject '{certificate.Subject}').";
            }

            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(_trustedCa);
                if (sentChain != null)
                {
                    chain.ChainPolicy.ExtraStore.AddRange(sentChain.ChainPolicy.ExtraStore);
                    foreach (var element in sentChain.ChainElements)
                    {
                        chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                    }
                }

                chain.Build(certificate);
                var elements = chain.ChainElements;
                if (elements.Count == 0)
                {
                    return "no certificate chain could be built.";
                }

                var last = elements[elements.Count - 1].Certificate;
                if (!last.RawData.SequenceEqual(_trustedCa.RawData))
                {
                    return $"its chain ends in '{last.Subject}', not in the trusted CA '{_trustedCa.Subject}'.";
                }

                foreach (var element in elements)
                {
                    foreach (var status in element.ChainElementStatus)
                    {
                        if (status.Status != X509ChainStatusFlags.NoError &&
                            status.Status != X509ChainStatusFlags.UntrustedRoot &&
                            status.Status != X509ChainStatusFlags.PartialChain)
                        {
                            return $"'{element.Certificate.Subject}': {status.StatusInformation?.Trim()} ({status.Status}).";
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the subject alternative names (DNS names, with a wildcard only as the whole
        /// left-most label, and IP addresses); the common name counts only when the certificate
        /// has no such extension.
        /// </summary>
        private static bool NamesHost(X509Certificate2 certificate, string hostname)
        {
            var host = hostname.TrimEnd('.');
            IPAddress hostAddress;
            var isAddress = IPAddress.TryParse(host, out hostAddress);

            var extension = certificate.Extensions.Cast<X509Extension>()
                .FirstOrDefault(e => e.Oid?.Value == SubjectAltNameOid);
            if (extension == null)
            {
                var commonName = certificate.GetNameInfo(X509NameType.SimpleName, false);
                return commonName != null && (isAddress
                    ? commonName == host
                    : DnsNameMatches(commonName, host));
            }

            foreach (var name in ReadGeneralNames(extension.RawData))
            {
                if (isAddress && name.Key == IpAddressTag && name.Value.SequenceEqual(hostAddress.GetAddressBytes()))
                {
                    return true;
                }

                if (!isAddress && name.Key == DnsNameTag && DnsNameMatches(Encoding.ASCII.GetString(name.Value), host))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool DnsNameMatches(string pattern, string host)
        {
            pattern = pattern.TrimEnd('.');
            if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                return false;
            }

            var firstDot = host.IndexOf('.');
            return firstDot > 0 &&
                   string.Equals(pattern.Substring(1), host.Substring(firstDot), StringComparison.OrdinalIgnoreCase) &&
                   pattern.Count(c => c == '.') >= 2;
        }

        /// <summary>
        /// The (tag, value) pairs of a DER SEQUENCE OF GeneralName; malformed input ends the list.
        /// </summary>
        private static IEnumerable<KeyValuePair<byte, byte[]>> ReadGeneralNames(byte[] der)
        {
            var names = new List<KeyValuePair<byte, byte[]>>();
            int position = 0;
            int length;
            if (der.Length < 2 || der[0] != 0x30 || !ReadLength(der, 1, out position, out length))
            {
                return names;
            }

            var end = Math.Min(der.Length, position + length);
            while (position + 2 <= end)
            {
                var tag = der[position];
                int valueStart;
                if (!ReadLength(der, position + 1, out valueStart, out length) || valueStart + length > end)
                {
                    break;
                }

                var value = new byte[length];
                Array.Copy(der, valueStart, value, 0, length);
                names.Add(new KeyValuePair<byte, byte[]>(tag, value));
                position = valueStart + length;
            }

            return names;
        }

        private static bool ReadLength(byte[] der, int offset, out int valueStart, out int length)
        {
            valueStart = 0;
            length = 0;
            if (offset >= der.Length)
            {
                return false;
            }

            var first = der[offset];
            if (first < 0x80)
            {
                valueStart = offset + 1;
                length = first;
                return true;
            }

            var octets = first & 0x7f;
            if (octets == 0 || octets > 3 || offset + octets >= der.Length)
            {
                return false;
            }

            for (var i = 1; i <= octets; i++)
            {
                length = (length << 8) | der[offset + i];
            }

            valueStart = offset + 1 + octets;
            return true;
        }
    }
}
