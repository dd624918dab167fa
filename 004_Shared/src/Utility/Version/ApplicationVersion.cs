/*
 * Names the running application and its version. Current asks the static VersionFetcher when one
 * is set. Otherwise it reads the entry assembly's name and informational version attribute, or
 * returns a fixed service name with 0.0.0 when there is no entry assembly.
 */
using System.Reflection;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        public ApplicationVersion(string name, string version)
        {
            Name = name;
            Version = version;
        }
        
        public string Name { get; private set; }
        public string Version { get; private set; }
        
        /// <summary>
        /// This is static, so setting it changes what Current returns for the whole process.
        /// </summary>
        public static IAppVersionFetcher VersionFetcher { get; set; }

        public override string ToString()
        {
            return Name + " " + Version;
        }

        public static ApplicationVersion Current()
        {
            if (VersionFetcher != null)
            {
                return VersionFetcher.Version();
            }

            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                return new ApplicationVersion("EvsaTix SDP Service", "0.0.0");
            }
            
            // Without an informational version attribute the version is null, and ToString then
            // ends in a trailing space.
            var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return new ApplicationVersion(assembly.GetName().Name, infoVersion);
        }
    }
}
