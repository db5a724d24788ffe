using System;
using System.Collections.Generic;
using Cyvitix.AssetManagement;
using Cyvitix.Base;

namespace Cyvitix.Example
{
    /// <summary>
    /// Usage: Cyvitix.Example.exe TOPIC_ID [--assets]
    /// --assets also lists what the asset manager loads; that part needs WPF and does not run under Mono.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // args[0] is required as the topic id. Running without arguments fails at the first
            // use of args[0].
            AppConfig config = AppConfig.Instance;
            Console.WriteLine("Installed version " + config.InstalledVersion + " at " + config.InstallationPath);
            config.WriteLog("Example started");

            config.IncrementFeatureUsageCount(args[0]);
            byte[] stats = config.FeatureStats;
            // FeatureStats is read as 8-byte records: four bytes printed as a dotted topic, then a
            // UInt32 use count at offset 4. The loop reads whole records, so the length must be a
            // multiple of 8.
            for (int i = 0; i < stats.Length; i += 8)
                Console.WriteLine("Topic " + string.Join(".", stats[i], stats[i + 1], stats[i + 2], stats[i + 3]) + " used " + BitConverter.ToUInt32(stats, i + 4) + " time(s)");

            config.LogError(new InvalidOperationException("Example error for topic " + args[0]));
            Console.WriteLine("Error reported");

            // --assets may appear anywhere in args. The asset listing needs WPF.
            if (Array.IndexOf(args, "--assets") >= 0)
                ListAssets();
        }

        static void ListAssets()
        {
            AssetManager assets = AssetManager.Instance;
            // Init must run before the collections are read, and ShutDown is called once the
            // listing is done.
            assets.Init();
            foreach (KeyValuePair<string, HelpPanel> panel in assets.HelpPanels)
                Console.WriteLine("Help panel " + panel.Key + ": " + panel.Value.Name);
            foreach (WindowBackground background in assets.WindowBkgrounds)
                Console.WriteLine("Background " + background.Name);
            foreach (AdGroup group in assets.Ads)
            {
                Console.WriteLine("Ad group " + group.Name);
                foreach (Ad ad in group.Ads)
                    Console.WriteLine("  Ad " + ad.Name + " -> " + ad.ClickUrl);
            }
            assets.ShutDown();
        }
    }
}
