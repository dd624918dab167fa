/*
 * Fetches typed JSON results from a controller over REST, trying its resolved IP addresses one
 * after another. MultiFetcherEndpoint builds a RestFetcher for http or https URLs. The fetcher
 * keeps one RestBase open between calls and replaces it when a call fails at the transport or with
 * a 5xx status. A location string such as "post:/login" names both the HTTP verb and the path.
 */
using System;
using System.Reflection;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Types.Http;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public class MultiFetcherEndpoint
    {
        private readonly int? _connectionTimeout;

        public MultiFetcherEndpoint(int? connectionTimeout = null)
        {
            _connectionTimeout = connectionTimeout;
        }

        /// <summary>
        /// Any other scheme, e.g. "ws", is refused with FormatException before a connection factory
        /// is built.
        /// </summary>
        public RestFetcher GetFetcher(ControllerUrl controllerUrl, string p12, HttpAcceptHeader acceptHeader = null)
        {
            switch (controllerUrl.Url.Scheme)
            {
                case "https":
                case "http":
                    var rest = new JsonRestConnectionFactory(controllerUrl.Url, _connectionTimeout);
                    return new RestFetcher(rest, p12, controllerUrl.Spa, acceptHeader);
                default:
                    throw new FormatException($"Illegal scheme: '{controllerUrl.Url.Scheme}'");
            }
        }
    }

    public class RestFetcher : IRestFetcher
    {
        private readonly string _p12;
        private readonly SpaConfig _spa;
        private readonly JsonRestConnectionFactory _rest;
        /// <summary>
        /// Null until Connect or Fetch creates it, and set back to null after Dispose or a failed
        /// request so that the next Fetch builds a new one.
        /// </summary>
        private RestBase _restConnection;
        public HttpAcceptHeader AcceptHeader { get; set; }

        public RestFetcher(JsonRestConnectionFactory rest, string p12, SpaConfig spa,
            HttpAcceptHeader acceptHeader = null)
        {
            _rest = rest;
            _p12 = p12;
            _spa = spa;
            AcceptHeader = acceptHeader;
        }

        /// <summary>
        /// Walks the resolved IPs until CreateRest succeeds. An IOException moves to the next IP
        /// and is rethrown once none are left; if no IP is available and no connection exists,
        /// OpenSslConnectException is thrown.
        /// </summary>
        public void Connect()
        {
            _rest.ResolveIps();
            while (_rest.HasMoreIps())
            {
                try
                {
                    _restConnection = _rest.CreateRest(_p12, _spa);
                }
                catch (Exception e) when (e is System.IO.IOException)
                {
                    _rest.NextIp();
                    if (!_rest.HasMoreIps())
                    {
                        throw;
                    }
                    continue;
                }
                break;
            }
            if (_restConnection == null)
            {
                throw new OpenSslConnectException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        public void Dispose()
        {
            if (_restConnection != null)
            {
                _restConnection.Dispose();
                _restConnection = null;
            }
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData,
            int extraTimeout = 0)
            where TReturnType : new()
        {
            return Fetch<TReturnType, TParameterType>(location, inData, new object[] { }, extraTimeout);
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers,
            int extraTimeout = 0)
            where TReturnType : new()
        {
            HttpMethod method;
            string path;
            GetMethodAndPath(location, out method, out path);

            var requestHeaders = new HttpHeaderDictionary();

            // Each header object contributes one header per property, and AcceptHeader's
            // properties are added after them.
            if (headers != null && headers.Length >= 0)
            {
                foreach (object header in headers)
                {
                    FillAuthenticationToHeaders(requestHeaders, header);
                }
            }

            if (AcceptHeader != null)
            {
                FillAuthenticationToHeaders(requestHeaders, AcceptHeader);
            }

            // A reused connection starts from the current IP, while a new one starts from freshly
            // resolved IPs.
            var existingConnection = true;
            if (_restConnection == null)
            {
                _rest.ResolveIps();
                existingConnection = false;
            }

            RestBase.JsonRestResult<TReturnType> result = null;
            while (_rest.HasMoreIps())
            {
                try
                {
                    if (_restConnection == null)
                    {
                        _restConnection = _rest.CreateRest(_p12, _spa);
                    }
                    result = _restConnection.Request<TReturnType>(method, path, inData, requestHeaders, extraTimeout);

                }
                catch (FormatException e)
                {
                    // A FormatException is not retried: it is logged and rethrown wrapped in an
                    // IOException.
                    Log.Debug("Incorrect format received on request. Exception: " + e.Message);
                    throw new System.IO.IOException("Not a valid controller.", e);
                }
                catch (Exception e) when
                    (e is System.IO.IOException ||
                     e is HttpException && ((HttpException)e).StatusCode >= 500)
                {
                    // Transport errors and 5xx responses drop the connection; 4xx HttpExceptions
                    // and other exceptions leave Fetch without a retry.
                    _restConnection?.Dispose();
                    _restConnection = null;

                    // The first failure on a reused connection re-resolves the IPs without
                    // skipping one. Later failures each call NextIp, and the exception is rethrown
                    // once HasMoreIps is false.
                    if (existingConnection)
                    {
                        Log.Info("Existing REST connection lost. Reconnecting.");
                        _rest.ResolveIps();
                        existingConnection = false;
                    }
                    else
                    {
                        Log.Info($"REST connection could not be established. '{e.Message}'. Will try the next IP address.");
                        _rest.NextIp();
                        if (!_rest.HasMoreIps())
                        {
                            throw;
                        }
                    }
                    continue;
                }

                break;
            }

            // Reached with no result only when HasMoreIps was false before any request completed.
            if (result == null)
            {
                throw new System.IO.IOException(DisplayMessages.CouldNotEstablishConnection);
            }
            return result.JsonObject;
        }

        /// <summary>
        /// Splits at the first colon and upper-cases the verb: "get:/api/a:b" gives GET and
        /// "/api/a:b", and a location without a colon throws FormatException.
        /// </summary>
        private static void GetMethodAndPath(string location, out HttpMethod method, out string path)
        {
            var index = location.IndexOf(':');
            if (index == -1)
            {
                throw new FormatException($"Must have a REST method in the location (method:path). '{location}'");
            }

            var methodString = location.Substring(0, index).ToUpper();
            method = HttpRequestReader.MethodFromString(methodString);
            path = location.Substring(index + 1);
        }

        /// <summary>
        /// Uses each runtime property's name as the header name and its ToString value as the
        /// header value.
        /// </summary>
        private static void FillAuthenticationToHeaders(HttpHeaderDictionary headers, object header)
        {
            var properties = header.GetType().GetRuntimeProperties();

            foreach (var property in properties)
            {
                headers.Add(property.Name, property.GetValue(header).ToString());
            }
        }
    }
}
