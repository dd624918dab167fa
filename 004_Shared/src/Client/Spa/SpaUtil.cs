using System;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Spa
{
    /// <summary>
    /// Reads and writes the stored SPA configuration. The stored format is the JSON of
    /// SpaConfig; the older format, a whole URL config, is read by UrlFormatter.ParseUrlConfig.
    /// </summary>
    public static class SpaUtil
    {
        private const int LeftSpaPartLength = 4;

        /// <summary>
        /// Returns null when the text is empty, is not SpaConfig JSON (for example an older URL
        /// config) or holds no key.
        /// </summary>
        public static SpaConfig ParseSpa(string spaConfig)
        {
            if (string.IsNullOrWhiteSpace(spaConfig))
            {
                return null;
            }

            try
            {
                var spa = Serializer.ToObject<SpaConfig>(spaConfig);
                return string.IsNullOrEmpty(spa?.Key) ? null : spa;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the configuration in the format ParseSpa reads; a null one clears the stored
        /// configuration.
        /// </summary>
        public static void StoreSpa(ISecureStorage secureStorage, SpaConfig spa)
        {
            if (spa == null)
            {
                secureStorage.ClearSpaConfig();
                return;
            }

            secureStorage.StoreSpaConfig(Serializer.ToJson(spa));
        }

        /// <summary>
        /// The first four characters of a key (fewer when the key is shorter, empty for none),
        /// shown in place of the whole key.
        /// </summary>
        public static string GetLeftSpaPart(this string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            return key.Length <= LeftSpaPartLength ? key : key.Substring(0, LeftSpaPartLength);
        }
    }
}
