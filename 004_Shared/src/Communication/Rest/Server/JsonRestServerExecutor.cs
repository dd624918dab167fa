/*
 * Adapts ServerExecutor to JSON. Request bodies are deserialized into the contract type the
 * service names, a null contract is let through, and only a JSON content type with a UTF-8 charset
 * is accepted.
 */
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server
{
    public class JsonRestServerExecutor : ServerExecutor
    {
        protected override string ContentType { get => "application/json; charset=utf-8";}
        protected override bool AllowNullContract => true;

        public JsonRestServerExecutor(Factory.Interfaces.IRestServerService service)
        {
            Service = service;
        }

        protected override object CreateContract(HttpRequest request, System.Type contractType)
        {
            return Serializer.ToObjectFromType(request.Body, contractType);
        }

        /// <summary>
        /// Only the first two ';' parts are compared, exactly. "application/json" alone passes
        /// through the default charset, "application/json; charset=utf-8" passes after Trim, and
        /// "text/plain" fails.
        /// </summary>
        protected override bool IsInvalidContentType(string contentType)
        {
            var contentTypeParts = contentType.Split(';');
            var contentEncodingString = "charset=utf-8";
            if (contentTypeParts.Length > 1)
            {
                contentEncodingString = contentTypeParts[1].Trim();
            }

            var contentTypeString = contentTypeParts[0];
            return contentTypeString != "application/json" || contentEncodingString != "charset=utf-8";
        }
    }
}
