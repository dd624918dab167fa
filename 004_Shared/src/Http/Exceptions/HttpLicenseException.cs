namespace Shared.Http.Exceptions
{
    /// <summary>
    /// The licence limit has been reached (HTTP 402, see HttpStatusCode.LicenseLimit).
    /// </summary>
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string message, string body = null) : base(HttpStatusCode.LicenseLimit, message, body)
        {
        }
    }
}
