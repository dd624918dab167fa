namespace Shared.Http.Server.Interfaces
{
    /// <summary>
    /// Answers the requests a server receives.
    /// </summary>
    public interface IHttpExecutor
    {
        HttpResponse Request(HttpRequest request);
    }
}
