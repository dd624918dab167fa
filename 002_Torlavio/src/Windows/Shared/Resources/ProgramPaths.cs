using System;
using System.IO;

namespace Windows.Shared.Resources
{
    /// <summary>
    /// Folders under the machine-wide program data folder, and the product's temp folder.
    /// </summary>
    public static class ProgramPaths
    {
        public static string TempEvsaTixPath => Path.Combine(Path.GetTempPath(), ApplicationConstants.Id);

        public static string GetProgramDataPath(string application)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), application);
        }

        public static string GetLogsPath(string application)
        {
            return Path.Combine(GetProgramDataPath(application), "Logs");
        }
    }
}
