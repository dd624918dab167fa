namespace Shared.Http.Server
{
    /// <summary>
    /// The statuses a server answers with.
    /// </summary>
    public static class HttpStatusCodes
    {
        public const int OK = 200;
        public const int NoContent = 204;
        public const int BadRequestError = 400;
        public const int NotFoundError = 404;
        public const int UnsupportedMediaType = 415;
        public const int InternalServerError = 500;
    }
}
