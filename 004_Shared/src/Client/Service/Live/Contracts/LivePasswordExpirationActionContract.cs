/*
 * A remedy action contract telling the UI that a password will expire. It carries the message
 * through the base class, an expiration timestamp as a string, and the fixed type
 * "passwordExpiration".
 */
using System.Runtime.Serialization;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Service.Live.Contracts
{
    [DataContract]
    public class LivePasswordExpirationActionContract : LiveRemedyActionContract
    {
        [DataMember(Name = "expirationTimestamp")]
        public string ExpirationTimestamp { get; set; }

        public override string Type
        {
            get { return "passwordExpiration"; }
        }

        public LivePasswordExpirationActionContract(string message, string expirationTimestamp)
            : base(message)
        {
            this.ExpirationTimestamp = expirationTimestamp;
        }

    }
}
