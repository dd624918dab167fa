/*
 * Maps the runtime's OS check to the OperatingSystem enum. It tests Windows, then macOS, then
 * Linux, and returns Unknown when none of them matches.
 */
using System.Runtime.InteropServices;

namespace Shared.Debug
{
    public static class PlatformInformation
    {
        public static OperatingSystem DetectOs()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return OperatingSystem.Windows;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return OperatingSystem.Osx;
            }

            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? OperatingSystem.Linux : OperatingSystem.Unknown;
        }
    }
}
