namespace Windows.Shared.Service
{
    /// <summary>
    /// The state of a service as the service control manager reports it; the numbered values are
    /// the Win32 SERVICE_* states that `sc query` prints on its STATE line.
    /// </summary>
    public enum ServiceState
    {
        Unknown = -1,
        NotInstalled = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
