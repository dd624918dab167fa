using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Http;
using Shared.Openssl.Exceptions;

namespace Shared.Communication.Rest.Factory
{
    /// <summary>
    /// Opens REST connections to the host of one URL, one resolved address at a time: ResolveIps,
    /// then CreateRest on the current address and NextIp when it fails.
    /// </summary>
    public class JsonRestConnectionFactory
    {
        private static readonly Regex PemCertificate = new Regex(
            "-----BEGIN CERTIFICATE-----(?<base64>[A-Za-z0-9+/=\\s]+)-----END CERTIFICATE-----");

        private readonly Uri _url;
        private readonly int? _connectionTimeout;
        private List<IPAddress> _ips = new List<IPAddress>();
        private int _current;

        /// <summary>
        /// url: http or https, its host and port are used; connectionTimeout in seconds (null: the
        /// connection's default).
        /// </summary>
        public JsonRestConnectionFactory(Uri url, int? connectionTimeout = null)
        {
            _url = url ?? throw new ArgumentNullException(nameof(url));
            _connectionTimeout = connectionTimeout;
        }

        /// <summary>
        /// Resolves the host again and starts at its first address. A host that does not resolve
        /// leaves no address (logged), so HasMoreIps is false.
        /// </summary>
        public void ResolveIps()
        {
            _current = 0;
            var host = _url.DnsSafeHost;
            IPAddress literal;
            if (IPAddress.TryParse(host, out literal))
            {
                _ips = new List<IPAddress> { literal };
                return;
            }

            try
            {
                _ips = Dns.GetHostAddresses(host).ToList();
                Log.Debug($"'{host}' resolves to {string.Join(", ", _ips)}.");
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException)
            {
                Log.Warn($"'{host}' could not be resolved: {e.Message}");
                _ips = new List<IPAddress>();
            }
        }

        public bool HasMoreIps()
        {
            return _current < _ips.Count;
        }

        public void NextIp()
        {
            if (_current < _ips.Count)
            {
                _current++;
            }
        }

        /// <summary>
        /// Connects to the current address. p12 is the CA certificate to trust (base64 DER or PEM,
        /// as stored for the host); null or empty trusts any server certificate (used only to
        /// fetch the CA). An unreadable CA throws
        /// CertificateInvalidException. The SPA packet is not sent: nothing in the code describes
        /// it, so spa is unused.
        /// </summary>
        public RestBase CreateRest(string p12, SpaConfig spa)
        {
            if (!HasMoreIps())
            {
                throw new IOException($"No address left to connect to '{_url.Host}'.");
            }

            var useTls = string.Equals(_url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            var trustedCa = useTls ? ReadTrustedCa(p12) : null;
            var connection = new HttpConnection(_url.DnsSafeHost, _ips[_current], _url.Port, useTls, trustedCa,
                _connectionTimeout);
            return new RestBase(connection);
        }

        private X509Certificate2 ReadTrustedCa(string certificate)
        {
            if (string.IsNullOrWhiteSpace(certificate))
            {
                return null;
            }

            try
            {
                var pem = PemCertificate.Match(certificate);
                var base64 = pem.Success ? pem.Groups["base64"].Value : certificate;
                var der = Convert.FromBase64String(Regex.Replace(base64, "\\s", string.Empty));
                return new X509Certificate2(der);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                throw new CertificateInvalidException(
                    $"The trusted CA certificate for '{_url.Host}' cannot be read: {e.Message}", e);
            }
        }
    }
}
