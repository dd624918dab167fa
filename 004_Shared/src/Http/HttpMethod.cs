namespace Shared.Http
{
    /// <summary>
    /// The HTTP request methods in use; the upper-case name is the method sent.
    /// </summary>
    public enum HttpMethod
    {
        Get,
        Post,
        Delete
    }
}
