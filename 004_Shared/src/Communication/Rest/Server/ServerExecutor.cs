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

        protected IRestServerService Service;

        /// <summary>
        /// Every outcome, including errors, becomes a response carrying the Server header.
        /// </summary>
        public HttpResponse Request(HttpRequest request)
        {
            HttpResponse httpResponse = null;
            var requestDescription = request.Uri.ToString();
            Log.Debug($"JsonRestServer.Request is processing '{requestDescription}'");
            try
            {
                // Paths outside /api are answered with 404 before the service sees them.
                if (!request.Uri.Path.StartsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    throw new HttpException(HttpStatusCodes.NotFoundError,
                        $"URL '{request.Uri.Path}' doesn't begin with '/api'");
                }

                var restRequest = new RestServerRequest()
                {
                    Request = request
                };

                try
                {
                    var parameters = NamedParameter.FromMutliple(request.Uri.Query);
                    restRequest.RestParameters = parameters;
                }
                catch (Exception e)
                {
                    throw new HttpException(HttpStatusCodes.BadRequestError, e.Message);
                }


                var response = new RestServerResponse();

                // The content type is checked only when there is a body; a missing header gives
                // 415 and a wrong one gives 400.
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
                var result = Service.HandleRequest(request.Uri.AbsolutePath, restRequest, response);
                // Other non-success codes fall through and get a 200 response.
                if (result != RestResponseCode.Success)
                {
                    switch (result)
                    {
                        case RestResponseCode.Error:
                            throw new HttpException(HttpStatusCodes.InternalServerError, "");
                        case RestResponseCode.UserError:
                            throw new HttpException(HttpStatusCodes.BadRequestError, "");
                        case RestResponseCode.NotFound:
                            throw new HttpException(HttpStatusCodes.NotFoundError, "");
                        // No content is sent by way of an exception, so its response carries no
                        // JSON body.
                        case RestResponseCode.NoContent:
                            throw new HttpException(HttpStatusCodes.NoContent, "");
                    }
                }

                // Check to see if any response data was given
                if (response.ResponseData != null)
                {
                    var body = Serializer.ToJson(response.ResponseData);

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
                httpResponse = new HttpResponse(e.StatusCode, e.ResponseBody);
            }

            httpResponse.Headers["Server"] = $"EvsaTixClient/{ApplicationVersion.Current().Version}";

            return httpResponse;
        }

        protected abstract bool IsInvalidContentType(string contentType);

        protected abstract object CreateContract(HttpRequest request, Type contractType);
    }
}
