namespace Shared.Communication.Rest
{
    /// <summary>
    /// Outcome of a REST call: RestBase reports Success (failures arrive as exceptions); a REST
    /// service returns one of these to the server, which maps the others to HTTP statuses.
    /// </summary>
    public enum RestResponseCode
    {
        Success,
        Error,
        UserError,
        NotFound,
        NoContent
    }
}
