/*
 * Settings holder for the AutoStart flag, with a readable ToString.
 */
namespace Shared.Client.App
{
    public class AppSettings
    {
        public bool AutoStart { get; set; }

        public override string ToString()
        {
            return $"AutoStart: {AutoStart}";
        }
    }
}
