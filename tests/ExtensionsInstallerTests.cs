using System;
using System.IO;
using Cyvitix.Extensions;
using Microsoft.Win32;
using Xunit;

namespace Cyvitix.Tests
{
    public class ExtensionsInstallerTests
    {
        [Fact]
        public void ImRunsTheInstallMonitorAndRecordsIt()
        {
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME: a fresh folder with no monitor yet.
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(InstalledAppConfig.AppConfigKey);
                // InstMon is cleared first, so a value from an earlier run cannot satisfy the
                // final check.
                key.DeleteValue("InstMon", false);
                key.Close();
                ExtensionsInstaller installer = new ExtensionsInstaller();

                installer.StartCoBundle("-im");
                // With no monitor in the Temp folder, -im records nothing.
                Assert.Null(InstalledAppConfig.RawValue("InstMon"));

                Directory.CreateDirectory(Path.Combine(data, "Temp"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installmon.exe"), Path.Combine(data, "Temp", "installmon.exe"));
                installer.StartCoBundle("-im");
                Assert.Equal(1, InstalledAppConfig.RawValue("InstMon"));
            }
            finally
            {
                // Restored so later tests see the usual data folder.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
        }
    }
}
