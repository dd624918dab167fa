namespace Shared.Client.Types.Http
{
    /// <summary>
    /// Names of HTTP headers.
    /// </summary>
    public static class HttpHeader
    {
        public const string ContentTypeHeader = "Content-Type";
    }
}
