using System;
using System.Text;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Url
{
    /// <summary>
    /// Controller URLs in three forms. As given (by the user, a profile link or the configurator)
    /// a URL reads [scheme://]host[:port][/urlConfig]: no scheme means https, "http" stays http,
    /// any other scheme (a profile link such as evsatix://) means https; query and fragment are
    /// dropped. urlConfig is the base64 (standard or URL-safe, padding optional) or the plain
    /// text of the JSON of UrlConfigContract, e.g.
    /// {"spa":{"name":"p1","key":"…"},"caFingerprint":"…","identityProviderName":"local"}.
    /// Normalized, it is an absolute http(s) URI whose path is "/", or "/" plus the escaped
    /// urlConfig when the one-argument form keeps it. For the user, it is host[:port][/urlConfig]
    /// with "https://" and the default port left out.
    /// </summary>
    public static class UrlFormatter
    {
        private const string SchemeSeparator = "://";

        /// <summary>
        /// Normalizes the URL and keeps its config in the path, where GetUrlConfig finds it.
        /// Returns null when there is no valid host.
        /// </summary>
        public static Uri NormalizedControllerUrl(string controllerUrl)
        {
            var url = NormalizedControllerUrl(controllerUrl, out var urlConfig);
            if (url == null || string.IsNullOrEmpty(urlConfig))
            {
                return url;
            }

            var authority = url.GetLeftPart(UriPartial.Authority);
            return Uri.TryCreate(authority + "/" + Uri.EscapeDataString(urlConfig), UriKind.Absolute, out var urlWithConfig)
                ? urlWithConfig
                : url;
        }

        /// <summary>
        /// Normalizes the URL without its config, which comes back unescaped through urlConfig
        /// (null when there is none). Returns null, with a null urlConfig, when there is no valid
        /// host, for example a bare IPv6 address without brackets.
        /// </summary>
        public static Uri NormalizedControllerUrl(string controllerUrl, out string urlConfig)
        {
            urlConfig = null;
            if (string.IsNullOrWhiteSpace(controllerUrl))
            {
                return null;
            }

            var text = controllerUrl.Trim();
            var scheme = Uri.UriSchemeHttps;
            var schemeEnd = text.IndexOf(SchemeSeparator, StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                if (string.Equals(text.Substring(0, schemeEnd), Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                {
                    scheme = Uri.UriSchemeHttp;
                }
                text = text.Substring(schemeEnd + SchemeSeparator.Length);
            }

            var authorityEnd = text.IndexOfAny(new[] { '/', '?', '#' });
            var authority = authorityEnd < 0 ? text : text.Substring(0, authorityEnd);
            if (authority.Length == 0 || authority.Contains("@")
                || !Uri.TryCreate(scheme + SchemeSeparator + authority + "/", UriKind.Absolute, out var url)
                || string.IsNullOrEmpty(url.Host))
            {
                return null;
            }

            if (authorityEnd >= 0 && text[authorityEnd] == '/')
            {
                var path = text.Substring(authorityEnd + 1);
                var pathEnd = path.IndexOfAny(new[] { '?', '#' });
                if (pathEnd >= 0)
                {
                    path = path.Substring(0, pathEnd);
                }
                path = Uri.UnescapeDataString(path).Trim('/');
                urlConfig = path.Length == 0 ? null : path;
            }

            return url;
        }

        /// <summary>
        /// The user form of a normalized URL, config included. Null gives null.
        /// </summary>
        public static string UserifyControllerUrl(Uri controllerUrl)
        {
            if (controllerUrl == null)
            {
                return null;
            }

            var scheme = controllerUrl.Scheme == Uri.UriSchemeHttps ? string.Empty : controllerUrl.Scheme + SchemeSeparator;
            var urlConfig = controllerUrl.GetUrlConfig();
            return scheme + controllerUrl.Authority + (urlConfig == null ? string.Empty : "/" + urlConfig);
        }

        /// <summary>
        /// The user form of a URL as given, without its config (or the masked key shown in its
        /// place). Text that does not normalize is returned unchanged.
        /// </summary>
        public static string UserifyControllerUrl(this string controllerUrl)
        {
            var url = NormalizedControllerUrl(controllerUrl, out _);
            return url == null ? controllerUrl : UserifyControllerUrl(url);
        }

        /// <summary>
        /// Returns null when the text is empty or does not decode to a JSON object.
        /// </summary>
        public static UrlConfigContract ParseUrlConfig(string urlConfig)
        {
            if (string.IsNullOrWhiteSpace(urlConfig))
            {
                return null;
            }

            var text = urlConfig.Trim();
            var json = text.StartsWith("{", StringComparison.Ordinal) ? text : DecodeBase64(text);
            if (json == null)
            {
                Log.Warn("URL config is neither JSON nor base64.");
                return null;
            }

            try
            {
                return Serializer.ToObject<UrlConfigContract>(json);
            }
            catch (FormatException)
            {
                Log.Warn("URL config does not hold a JSON object.");
                return null;
            }
        }

        /// <summary>
        /// The config carried in the path of a URL from the one-argument
        /// NormalizedControllerUrl, unescaped; null when there is none or the URL is null.
        /// </summary>
        public static string GetUrlConfig(this Uri controllerUrl)
        {
            if (controllerUrl == null || !controllerUrl.IsAbsoluteUri)
            {
                return null;
            }

            var path = Uri.UnescapeDataString(controllerUrl.AbsolutePath).Trim('/');
            return path.Length == 0 ? null : path;
        }

        /// <summary>
        /// Accepts both base64 alphabets, with or without padding; null when the text is not
        /// base64 or not UTF-8.
        /// </summary>
        private static string DecodeBase64(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            if (base64.Length % 4 == 1)
            {
                return null;
            }
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');

            try
            {
                return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(base64));
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
