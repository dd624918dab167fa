/*
 * Sets or clears the current user's proxy auto-config URL by writing AutoConfigURL under the
 * Internet Settings registry key. Failures are logged and not rethrown.
 */
using System;
using Microsoft.Win32;
using Shared.Debug;
using Shared.Proxy;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    // ReSharper disable once ClassNeverInstantiated.Local
    internal class WindowsProxyAutoConfig : IProxyAutoConfig
    {
        public void SetProxyAutoConfigUrl(string url)
        {
            const string path = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            try
            {
                // Registry.SetValue creates the key if needed; a null url makes it throw, which is
                // caught and logged below.
                Registry.SetValue(path, "AutoConfigURL", url);
            }
            catch (Exception e)
            {
                Log.Error("The proxy autoconfig url '" + url + "' couldn't be configured. " + e.Message);
            }
        }

        public void ClearProxyAutoConfig()
        {
            const string path = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            try
            {
                // Clearing writes an empty string, so the AutoConfigURL value stays in the key
                // rather than being deleted.
                Registry.SetValue(path, "AutoConfigURL", @"");
            }
            catch (Exception e)
            {
                Log.Error("The proxy autoconfig url couldn't be removed. " + e.Message);
            }
        }
    }
}
