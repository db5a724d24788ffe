namespace Cyvitix.Extensions
{
    internal class Defs
    {
        internal const string REGHIVE_APP_ROOT = "SOFTWARE\\ObteRix\\ObsaTia";
        internal const string REGKEY_INSTALLATION = "Installation";
        internal const string REGKEY_APP_CONFIG = "AppConfig";
        internal const string REGVAL_INSTALL_GUID = "InstallationGuid";
        internal const string REGVAL_INST_MON = "InstMon";
    }
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                ExtensionsInstaller p = new ExtensionsInstaller();
                if ((args != null) && (args.Length > 0) && args[0] == "-im")
                {
                    p.StartCoBundle("-im");
                }
            }
            catch
            {
            }
        }
    }
}
