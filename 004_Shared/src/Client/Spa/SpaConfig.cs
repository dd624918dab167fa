using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// A Single Packet Authorization key and the name it is known by: the profile key of a
    /// controller (from its URL config) or the key of a site (from its entitlement token). Its
    /// JSON form, {"name":…,"key":…}, is also the stored format (see SpaUtil).
    /// </summary>
    [DataContract]
    public class SpaConfig
    {
        private const string BuiltInName = "builtin";

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        /// <summary>
        /// The configuration for a controller reached without a profile key: it is named but has
        /// no key, so no knock packet is sent before connecting.
        /// </summary>
        public static SpaConfig BuiltIn()
        {
            return new SpaConfig { Name = BuiltInName };
        }

        /// <summary>
        /// The form handed to the tunnel service: the same name and key, with the mode derived
        /// from whether a key is present.
        /// </summary>
        public SpaConfigWithMode ToSpaConfig()
        {
            var mode = string.IsNullOrEmpty(Key) ? SpaConfigWithMode.ModeDisabled : SpaConfigWithMode.ModeTcp;
            return new SpaConfigWithMode(Name, Key, mode);
        }
    }
}
