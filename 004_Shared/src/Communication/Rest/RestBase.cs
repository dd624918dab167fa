/*
 * Sends JSON requests over one HttpConnection and turns each JSON response body into a typed
 * result. Post, Get and Delete pass straight to Request. Request serializes any payload to UTF-8
 * JSON, merges fixed Accept and User-Agent headers with the caller's, times the call and
 * deserializes the reply. The connection is owned here, and Dispose disposes it.
 */
using System;
using System.Text;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Communication.Rest
{
    public class RestBase : IDisposable
    {
        private readonly HttpConnection _http;
        private readonly HttpMimeType _contentType = new HttpMimeType("application/json; charset=utf-8");
        private readonly string clientVersion;

        public RestBase(HttpConnection connection)
        {
            _http = connection;
            // Read once per instance; when no current version is found, the User-Agent ends in an
            // empty version, e.g. "EvsaTixClient/".
            clientVersion = ApplicationVersion.Current()?.Version;
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        public JsonRestResult<TContractType> Post<TContractType>(string location, object postData,
            HttpHeaderDictionary headers, TimeSpan timeout)
        {
            return Request<TContractType>(HttpMethod.Post, location, postData, headers);
        }

        public JsonRestResult<TContractType> Get<TContractType>(string location, HttpHeaderDictionary headers,
            TimeSpan timeout)
        {
            return Request<TContractType>(HttpMethod.Get, location, null, headers);
        }

        public JsonRestResult<TContractType> Delete<TContractType>(string location, object postData,
            HttpHeaderDictionary headers, TimeSpan timeout)
        {
            return Request<TContractType>(HttpMethod.Delete, location, postData, headers);
        }

        public JsonRestResult<TContractType> Request<TContractType>(HttpMethod method, string location,
            object postData, HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            // A null payload still goes out as a zero-length body, because the empty string
            // encodes to no bytes.
            var dataString = string.Empty;
            var path = new HttpUri(location);
            if (postData != null)
            {
                dataString = Serializer.ToJson(postData);
            }

            var data = Encoding.UTF8.GetBytes(dataString);

            var headers = new HttpHeaderDictionary();
            headers.Add("Accept", "application/json");
            headers.Add("Accept-Charset", "utf-8");
            headers.Add("User-Agent", "EvsaTixClient/" + clientVersion);

            // Caller headers are added after the defaults, so the dictionary's Add rules decide
            // what a repeated name such as Accept does; a null dictionary throws here.
            foreach (var kv in dictionary.Headers)
            {
                headers.Add(kv.Key, kv.Value);
            }

            var timing = new Base.Types.Timing();
            var response = _http.Request(method, path, _contentType, data, headers, extraTimeout);
            timing.Stop();
            Log.Debug($"{_http.Hostname} {path} time:{timing.DiffString()}");

            // An empty body yields default(TContractType), which is null for reference types,
            // without any deserialization attempt.
            var jsonObject = response.Body.Length == 0 ? default(TContractType) : Serializer.ToObject<TContractType>(response.Body);

            // ResponseCode is set to Success whenever Request returns.
            return new JsonRestResult<TContractType>()
            {
                JsonObject = jsonObject,
                ResponseCode = RestResponseCode.Success,
            };
        }

        public class JsonRestResult<TContractType>
        {
            public RestResponseCode ResponseCode { get; set; }

            public TContractType JsonObject { get; set; }
        }
    }
}
