namespace Shared.Http.Header
{
    /// <summary>
    /// An extra Accept header, e.g. a versioned media type. RestFetcher turns every property of
    /// this object into a header, so Accept must stay its only property.
    /// </summary>
    public class HttpAcceptHeader
    {
        public string Accept { get; }

        public HttpAcceptHeader(string accept)
        {
            Accept = accept;
        }
    }
}
