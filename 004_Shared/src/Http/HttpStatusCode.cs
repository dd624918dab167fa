namespace Shared.Http
{
    /// <summary>
    /// The HTTP statuses the client tells apart, as ints (HttpException.StatusCode is an int).
    /// </summary>
    public static class HttpStatusCode
    {
        public const int SeeOther = 303;
        public const int Unauthorized = 401;

        /// <summary>
        /// The controller's licence-limit status. The code base does not name it; 402 (Payment
        /// Required) is the proposal that the controller and this client share.
        /// </summary>
        public const int LicenseLimit = 402;

        public const int NotFound = 404;
        public const int NotAcceptable = 406;
        public const int PreconditionFailed = 412;
        public const int InternalServerError = 500;
        public const int BadGateway = 502;
    }
}
