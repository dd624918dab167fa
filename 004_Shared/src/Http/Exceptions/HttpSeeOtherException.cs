namespace Shared.Http.Exceptions
{
    /// <summary>
    /// HTTP 303 with a Location header: sign-in continues at an external identity provider.
    /// </summary>
    public class HttpSeeOtherException : HttpException
    {
        /// <summary>
        /// The Location header as sent.
        /// </summary>
        public string Location { get; }

        public HttpSeeOtherException(string location, string message, string body = null)
            : base(HttpStatusCode.SeeOther, message, body)
        {
            Location = location;
        }
    }
}
