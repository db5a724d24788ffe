// Stand-in for the installer, a host program: it writes what AppConfig and ExtensionsInstaller read
// for an installation into the given folder, and puts the install monitor where -im runs it.
using System;
using System.IO;
using Microsoft.Win32;

namespace Installer
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Installer.exe <installation folder>");
                return 1;
            }
            string installPath = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(installPath);
            Guid guid = Guid.NewGuid();

            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\Installation");
            key.SetValue("InstallationPath", installPath);
            key.SetValue("InstallationGuid", guid.ToString());
            key.SetValue("InstalledVersion", "1.0.0.0");
            key.Close();
            key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ObsaTia");
            key.SetValue("DisplayVersion", "1.0.0.0");
            key.Close();

            string monitor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "installmon.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(monitor));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installmon.exe"), monitor, true);

            Console.WriteLine("installed " + installPath + " (InstallationGuid " + guid + "), install monitor at " + monitor);
            return 0;
        }
    }
}
