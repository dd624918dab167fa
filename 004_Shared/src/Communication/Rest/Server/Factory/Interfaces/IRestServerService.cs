using System;
using Shared.Http;
using Shared.Http.Header;

namespace Shared.Communication.Rest.Server.Factory.Interfaces
{
    /// <summary>
    /// A service behind a REST server executor: it names the contract a path takes and answers
    /// the method ("post_saml" for POST /saml) with that contract.
    /// </summary>
    public interface IRestServerService
    {
        /// <summary>
        /// Null for a path the service does not serve.
        /// </summary>
        Type PathToType(HttpUri path);

        /// <summary>
        /// The result is sent as it is when it is a Server.HttpResponse, as JSON otherwise.
        /// </summary>
        object Execute(string methodName, object contract, HttpHeaderDictionary headers);
    }
}
