using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// A non-2xx HTTP status. StatusCode is the status, Body the response body as received (null
    /// when there is none) and Message a readable reason (the controller's "message" when the body
    /// carries one).
    /// </summary>
    public class HttpException : Exception
    {
        public int StatusCode { get; }

        public string Body { get; }

        /// <summary>
        /// The body that goes with this status: Body when set, otherwise Message.
        /// </summary>
        public string ResponseBody => Body ?? Message;

        public HttpException(int statusCode, string message, string body = null) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }
    }
}
