/*
 * Turns one HTTP request into a call on an IRestServerService, and that call's result into an HTTP
 * response. The service maps the URI to a contract type, and a subclass checks the content type
 * and builds the contract from the body. The service then executes a method named from the verb
 * and path. Failures raised as HttpException become responses with their status and body.
 */
using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Version;
using Shared.Utility.Json;
using HttpHeader = Shared.Client.Types.Http.HttpHeader;
using HttpResponse = Shared.Http.Server.HttpResponse;

namespace Shared.Communication.Rest.Server
{
    public abstract class ServerExecutor : IHttpExecutor
    {
        protected abstract string ContentType { get; }
        protected abstract bool AllowNullContract { get; }

        /// <summary>
        /// Set by subclasses before Request is used; Request dereferences it directly.
        /// </summary>
        protected IRestServerService Service;

        public HttpResponse Request(HttpRequest request)
        {
            HttpResponse httpResponse = null;
            var requestDescription = request.Uri.ToString();
            Log.Debug($"JsonRestServer.Request is processing '{requestDescription}'");
            try
            {
                // Paths the service has no contract for are answered with 404 before it sees them.
                var contractType = Service.PathToType(request.Uri);
                if (contractType == null)
                {
                    throw new HttpException(HttpStatusCodes.NotFoundError,
                        $"URL '{request.Uri.Path}' is not served");
                }

                // The content type is checked only for a non-blank body: a missing header gives
                // 415, and one the subclass rejects gives 400.
                if (!string.IsNullOrWhiteSpace(request.Body))
                {
                    if (!request.Headers.Contains(HttpHeader.ContentTypeHeader))
                    {
                        throw new HttpException(HttpStatusCodes.UnsupportedMediaType, "");
                    }

                    if (IsInvalidContentType(request.Headers[HttpHeader.ContentTypeHeader]))
                    {
                        throw new HttpException(HttpStatusCodes.BadRequestError, "");
                    }
                }
                var contract = CreateContract(request, contractType);
                if (contract == null && !AllowNullContract)
                {
                    throw new HttpException(HttpStatusCodes.BadRequestError, "");
                }

                // The method is the verb and the path, e.g. "post_saml" for POST /saml.
                var result = Service.Execute($"{request.Method}_{request.Uri.AbsolutePath.Trim('/').Replace('/', '_')}".ToLowerInvariant(),
                    contract, request.Headers);

                // Check to see if any response data was given
                if (result is HttpResponse page)
                {
                    // A returned HttpResponse is sent as is.
                    httpResponse = page;
                }
                else if (result != null)
                {
                    // Any other non-null result is sent as a JSON body with status 200, while a
                    // null result gives 200 with an empty body.
                    var body = Serializer.ToJson(result);

                    httpResponse = new HttpResponse(HttpStatusCodes.OK, body)
                    {
                        ContentType = new HttpMimeType("application/json; charset=utf-8")
                    };
                }
                else
                {
                    httpResponse = new HttpResponse(HttpStatusCodes.OK, "");
                }
            }
            catch (HttpException e)
            {
                // Only HttpException is turned into a response here; any other exception leaves
                // Request uncaught.
                httpResponse = new HttpResponse(e.StatusCode, e.ResponseBody);
            }

            // Runs for error responses too, so every returned response carries the Server header
            // with the application version.
            httpResponse.Headers["Server"] = $"EvsaTixClient/{ApplicationVersion.Current().Version}";

            return httpResponse;
        }

        protected abstract bool IsInvalidContentType(string contentType);

        protected abstract object CreateContract(HttpRequest request, Type contractType);
    }
}
