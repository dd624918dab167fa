/*
 * Immutable data-contract value describing one gateway endpoint by id, address, protocol and
 * weight. Equality, hashing and the == and != operators compare all four fields, so two values are
 * equal, and hash alike, exactly when every field matches.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public struct Gateway
    {
        [DataMember(Name = "id")]
        public readonly string Id;
        [DataMember(Name = "address")]
        public readonly string Address;
        [DataMember(Name = "protocol")]
        public readonly string Protocol;
        [DataMember(Name = "weight")]
        public readonly int Weight;

        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }

        private bool Equals(Gateway other)
        {
            // The static string.Equals compares ordinally and case-sensitively, and treats two
            // null strings as equal.
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            // Null or any object that is not a boxed Gateway gives false.
            if (!(obj is Gateway)) return false;
            return Equals((Gateway) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-by-397 and XOR chain wrap on overflow instead of
            // throwing in a checked build; a null string contributes 0.
            unchecked
            {
                var hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Gateway left, Gateway right)
        {
            // Two default values (null strings, weight 0) compare equal.
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
