using System;
using Newtonsoft.Json.Linq;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server
{
    /// <summary>
    /// Executor for HTML form posts (application/x-www-form-urlencoded), the way an identity
    /// provider posts back to the client. Field names are decoded; values are handed on as they
    /// came, still URL-encoded, for the service to decode.
    /// </summary>
    public class FormRestServerExecutor : ServerExecutor
    {
        protected override string ContentType => "application/x-www-form-urlencoded";
        protected override bool AllowNullContract => false;

        public FormRestServerExecutor(Factory.Interfaces.IRestServerService service)
        {
            Service = service;
        }

        protected override object CreateContract(HttpRequest request, Type contractType)
        {
            var fields = new JObject();
            foreach (var field in request.Body.Split(new[] {'&'}, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = field.IndexOf('=');
                var name = System.Net.WebUtility.UrlDecode(separator < 0 ? field : field.Substring(0, separator));
                fields[name] = separator < 0 ? "" : field.Substring(separator + 1);
            }

            return fields.ToObject(contractType);
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            return !string.Equals(contentType.Split(';')[0].Trim(), ContentType, StringComparison.OrdinalIgnoreCase);
        }
    }
}
