// Stands in for the EvsaTix client installer (a silent NSIS exe that the updater service runs with
// "/S /X"). Without /S or EVSATIX_INSTALL_DIR (<dir>) it refuses (exit 2). It fails (exit 3) while
// fewer than EVSATIX_INSTALLER_FAILS (default 0) runs have failed since the last success;
// otherwise it installs version EVSATIX_INSTALLER_VERSION (default 1.0.0) under <dir>:
// client/version.txt, the new updater (the files of the folder EVSATIX_INSTALLER_PAYLOAD, if
// given) staged in upgrade/ for the bootloader, and the uninstall (ARP) registry values that name
// these places, and exits 0. Each run adds "<arguments> -> failed" or "<arguments> -> installed
// <version>" to <dir>/client/installer-runs.txt.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace InstallerStub
{
    public static class Program
    {
        private const string ArpKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix";

        public static int Main(string[] args)
        {
            var dir = Environment.GetEnvironmentVariable("EVSATIX_INSTALL_DIR");
            if (!args.Contains("/S") || string.IsNullOrEmpty(dir))
            {
                Console.Error.WriteLine("usage: EVSATIX_INSTALL_DIR=<dir> installer /S [/X]");
                return 2;
            }

            var client = Path.Combine(dir, "client");
            var updater = Path.Combine(dir, "updater");
            var upgrade = Path.Combine(dir, "upgrade");
            Directory.CreateDirectory(client);
            var runs = Path.Combine(client, "installer-runs.txt");
            var failed = File.Exists(runs) ? File.ReadAllLines(runs).Reverse().TakeWhile(run => run.EndsWith("-> failed")).Count() : 0;
            int.TryParse(Environment.GetEnvironmentVariable("EVSATIX_INSTALLER_FAILS"), out var fails);
            if (failed < fails)
            {
                File.AppendAllText(runs, string.Join(" ", args) + " -> failed\n");
                Console.Error.WriteLine("installer: failing as told");
                return 3;
            }

            var version = Environment.GetEnvironmentVariable("EVSATIX_INSTALLER_VERSION") ?? "1.0.0";
            File.WriteAllText(Path.Combine(client, "version.txt"), version + "\n");

            var payload = Environment.GetEnvironmentVariable("EVSATIX_INSTALLER_PAYLOAD");
            if (!string.IsNullOrEmpty(payload))
            {
                Directory.CreateDirectory(upgrade);
                foreach (var file in Directory.GetFiles(payload))
                {
                    File.Copy(file, Path.Combine(upgrade, Path.GetFileName(file)), true);
                }
            }

            using (var key = Registry.LocalMachine.CreateSubKey(ArpKey))
            {
                key.SetValue("DisplayVersion", version);
                key.SetValue("InstallLocation", client);
                key.SetValue("UpdaterInstallLocation", updater);
                key.SetValue("UpdaterServiceLocation", Path.Combine(updater, "EvsaTixUpdater.exe"));
                key.SetValue("UpdaterBootloaderLocation", Path.Combine(upgrade, "EvsaTixUpdater.exe"));
                key.SetValue("UpdaterUpgradeLocation", upgrade);
            }

            File.AppendAllText(runs, string.Join(" ", args) + $" -> installed {version}\n");
            Console.WriteLine($"installer: installed {version} in {dir}");
            return 0;
        }
    }
}
