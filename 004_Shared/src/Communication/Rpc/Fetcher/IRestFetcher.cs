using System;
using Shared.Http.Header;

namespace Shared.Communication.Rpc.Fetcher
{
    /// <summary>
    /// Fetches JSON contracts from a REST server over one kept connection, moving to the next
    /// address of the host when one fails.
    /// </summary>
    public interface IRestFetcher : IDisposable
    {
        /// <summary>
        /// Sent with every request when set.
        /// </summary>
        HttpAcceptHeader AcceptHeader { get; set; }

        /// <summary>
        /// Opens the connection to the first address that answers.
        /// </summary>
        void Connect();

        /// <summary>
        /// location is "method:path", e.g. "get:/api/status"; inData is sent as JSON (null sends
        /// an empty body); extraTimeout (seconds) lengthens the wait for the answer.
        /// </summary>
        TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, int extraTimeout = 0)
            where TReturnType : new();

        /// <summary>
        /// As above; each public property of each header object becomes a header.
        /// </summary>
        TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers,
            int extraTimeout = 0)
            where TReturnType : new();
    }
}
