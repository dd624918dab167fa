/*
 * A SimpleSync save message with its type preset to "save" and an optional "domain" that is left
 * out of the JSON when null.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.SimpleSync.Contracts
{
    [DataContract]
    public class SaveContract : BaseContract
    {
        [DataMember(Name = "domain", EmitDefaultValue = false)]
        public string Domain;

        public SaveContract()
        {
            Type = "save";
        }
    }
}
