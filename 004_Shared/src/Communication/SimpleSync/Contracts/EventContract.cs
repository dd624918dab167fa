/*
 * Marks a SimpleSync message as an event by presetting its type to "event".
 */
using System.Runtime.Serialization;

namespace Shared.Communication.SimpleSync.Contracts
{
    [DataContract]
    public class EventContract : BaseContract
    {
        public EventContract()
        {
            Type = "event";
        }
    }
}
