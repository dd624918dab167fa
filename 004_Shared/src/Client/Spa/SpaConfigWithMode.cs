using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// An SPA configuration as sent with a site to the tunnel service: name, key and how SPA is
    /// applied: "TCP" (a knock made with the key opens each TCP connection) or "Disabled" (no
    /// key, no knock).
    /// </summary>
    [DataContract]
    public class SpaConfigWithMode
    {
        public const string ModeTcp = "TCP";
        public const string ModeDisabled = "Disabled";

        public SpaConfigWithMode(string name, string key, string mode)
        {
            Name = name;
            Key = key;
            Mode = mode;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "key")]
        public string Key { get; private set; }

        [DataMember(Name = "mode")]
        public string Mode { get; private set; }

        /// <summary>
        /// The key is left out, so the result is safe for logs.
        /// </summary>
        public override string ToString()
        {
            return $"Name: {Name}, Mode: {Mode}";
        }
    }
}
