using System.Diagnostics;

namespace Windows.Shared.Utils
{
    /// <summary>
    /// A process started by ProcessExtensions. It keeps the Process object, not only the id, so
    /// that waiting or terminating never reaches an unrelated process that reuses the id.
    /// The default value refers to no process.
    /// </summary>
    public struct ProcessInformation
    {
        public ProcessInformation(Process process)
        {
            Process = process;
            ProcessId = process.Id;
        }

        public int ProcessId { get; }

        internal Process Process { get; }
    }
}
