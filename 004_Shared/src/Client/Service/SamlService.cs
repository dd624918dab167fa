/*
 * Serves the REST endpoint that receives a SAML token. The path /saml, with or without a trailing
 * slash, resolves to SamlTokenContract, and Execute dispatches the post_saml method name to its
 * handler. The handler URL-decodes SAMLResponse, raises OnSamlTokenReceived, and answers with an
 * HTML page read from an embedded resource. The page's placeholder tags are replaced with
 * translated texts. Without a subscriber, the token is dropped and null is returned instead of a
 * response.
 */
namespace Shared.Client.Service
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Reflection;

    using Communication.Rest.Server.Factory.Interfaces;

    using Http;
    using Http.Header;
    using Http.Server;
    using Resources;

    /// <summary>
    /// REST-API service for handling SAML responses.
    /// </summary>
    public class SamlService : IRestServerService
    {
        /// <summary>
        /// Placeholder tags in the embedded HTML template; TranslatedHtmlResponse replaces each
        /// with a translated message.
        /// </summary>
        private const string SamlHtmlResponseSuccessStringTag = "[SUCCESS]";
        private const string SamlHtmlResponseCloseWindowStringTag = "[CLOSEWINDOW]";
        private const string SamlHtmlResponseCloseStringTag = "[CLOSE]";
        private const string SamlHtmlResponseTitleTag = "[TITLE]";

        public event SamlTokenReceived OnSamlTokenReceived;

        #region IRestServerService implementation

        public Type PathToType(HttpUri path)
        {
            switch (path.Uri)
            {
                case "/saml/":
                case "/saml":
                    return typeof(SamlTokenContract);
            }

            // Any other path gives null, so no contract type is bound for it here.
            return null;
        }

        public object Execute(string methodName, object contract, HttpHeaderDictionary headers)
        {
            if (methodName == "post_saml")
            {
                if (!(contract is SamlTokenContract))
                {
                    throw new ArgumentException("not a SAML contract");
                }
                return post_saml((SamlTokenContract)contract);
            }

            // Any method name other than post_saml raises MissingMethodException.
            throw new MissingMethodException(methodName);
        }
        #endregion

        private HttpResponse post_saml(SamlTokenContract contract)
        {
            if (OnSamlTokenReceived != null)
            {
                // Decoded in place before the event, so subscribers receive the decoded value on
                // the same contract object.
                contract.SAMLResponse = WebUtility.UrlDecode(contract.SAMLResponse);

                OnSamlTokenReceived(contract);

                var headers = new HttpHeaderDictionary();
                headers.Add("Content-Type", "text/html; charset=UTF-8");

                return new HttpResponse(headers, new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
            }

            Debug.Log.Warn("Received a SAML token unexpectedly.");
            return null;
        }

        private static string TranslatedHtmlResponse()
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            // Takes the first manifest resource whose name contains html_saml_close, matched by
            // substring so any namespace prefix on the name still matches.
            var resourceName = thisAssembly.GetManifestResourceNames().FirstOrDefault(name => name.Contains("html_saml_close"));
            string responseString;
            using (var stream = thisAssembly.GetManifestResourceStream(resourceName))
            {
                using (var reader = new System.IO.StreamReader(stream))
                {
                    responseString = reader.ReadToEnd();
                    // String.Replace swaps every occurrence of each tag, so a tag may appear
                    // several times in the template.
                    responseString = responseString.Replace(SamlHtmlResponseTitleTag, DisplayMessages.SamlHttpResponseTitle);
                    responseString = responseString.Replace(SamlHtmlResponseSuccessStringTag, DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated);
                    responseString = responseString.Replace(SamlHtmlResponseCloseWindowStringTag, DisplayMessages.SamlHttpResponseCloseWindow);
                    responseString = responseString.Replace(SamlHtmlResponseCloseStringTag, DisplayMessages.SamlHttpResponseClose);
                }
            }
            
            return responseString;
        }
    }
}
