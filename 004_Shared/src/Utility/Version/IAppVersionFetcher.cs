namespace Shared.Utility.Version
{
    /// <summary>
    /// Replaces the entry assembly as the source of ApplicationVersion.Current().
    /// </summary>
    public interface IAppVersionFetcher
    {
        ApplicationVersion Version();
    }
}
