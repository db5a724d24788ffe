using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Cyvitix.Extensions
{
    /// <summary>
    /// Executed during a bundle install operation to listen for commands.
    /// Handle -im to run installmon.exe
    /// </summary>
    public class ExtensionsInstaller
    {
        /// <summary>
        /// Runs the installation monitor and records that it was started.
        /// </summary>
        /// <param name="bundleType">Only the -im option is handled.</param>
        public void StartCoBundle(String bundleType)
        {
            switch (bundleType)
            {
                case "-im":
                    string imFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\installmon.exe";
                    string param = "";
                    try
                    {
                        RegistryKey key = Registry.CurrentUser.CreateSubKey(Defs.REGHIVE_APP_ROOT+"\\"+Defs.REGKEY_INSTALLATION);
                        param = (string)key.GetValue(Defs.REGVAL_INSTALL_GUID);
                        key.Close();
                    }
                    catch (Exception excep)
                    {
                    }
                    if (File.Exists(imFile))
                    {
                        Process p = Process.Start(imFile,param);
                        p.WaitForExit();
                        p.Close();
                        try
                        {
                            RegistryKey key = Registry.CurrentUser.CreateSubKey(Defs.REGHIVE_APP_ROOT+"\\"+Defs.REGKEY_APP_CONFIG);
                            key.SetValue(Defs.REGVAL_INST_MON,1);
                            key.Close();
                        }
                        catch (Exception excep)
                        {
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
