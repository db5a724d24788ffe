using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cyvitix.Base;
using Microsoft.Win32;
using Xunit;

namespace Cyvitix.Tests
{
    /// <summary>
    /// Seeds what the installer writes, then makes the process's one AppConfig.
    /// </summary>
    public class InstalledAppConfig
    {
        public const string AppConfigKey = "SOFTWARE\\ObteRix\\ObsaTia\\AppConfig";
        /// <summary>
        /// Ends with a directory separator, as the installer writes it, because the start-up test
        /// compares InstallationPath with this string exactly.
        /// </summary>
        public readonly string InstallPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public readonly Guid InstallGuid = Guid.NewGuid();
        public readonly string OldLog;
        public readonly string RecentLog;
        public readonly AppConfig Config;

        public InstalledAppConfig()
        {
            string logs = Path.Combine(InstallPath, "Logs");
            Directory.CreateDirectory(logs);
            // Logs are named by the Ticks of a day. One is seven days old and one six, and
            // start-up must delete the first and keep the second, so its cut-off lies between
            // them.
            OldLog = Path.Combine(logs, DateTime.Now.Date.AddDays(-7).Ticks + ".log");
            RecentLog = Path.Combine(logs, DateTime.Now.Date.AddDays(-6).Ticks + ".log");
            File.WriteAllText(OldLog, "old");
            File.WriteAllText(RecentLog, "recent");

            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\Installation");
            key.SetValue("InstallationPath", InstallPath);
            key.SetValue("InstallationGuid", InstallGuid.ToString());
            key.SetValue("InstalledVersion", "2.1.0.5");
            key.Close();
            // Feature use from an earlier run would stand beside this run's.
            key = Registry.CurrentUser.CreateSubKey(AppConfigKey);
            key.DeleteValue("FeatureBlock", false);
            key.Close();

            // Instance is taken only after the registry and the log folder are seeded, since
            // start-up is expected to read and clean what is put here.
            Config = AppConfig.Instance;
        }

        /// <summary>
        /// A value as it stands under ...\AppConfig in the registry.
        /// </summary>
        public static object RawValue(string name)
        {
            // CreateSubKey rather than OpenSubKey, so a missing key reads as an empty key and
            // GetValue gives null instead of failing on a null key.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConfigKey);
            object value = key.GetValue(name);
            key.Close();
            return value;
        }
    }

    /// <summary>
    /// One InstalledAppConfig is shared by every test in this class, so registry values and the log
    /// carry over from test to test.
    /// </summary>
    public class AppConfigTests : IClassFixture<InstalledAppConfig>
    {
        private readonly InstalledAppConfig m_Installed;
        private readonly AppConfig m_Config;

        public AppConfigTests(InstalledAppConfig installed)
        {
            m_Installed = installed;
            m_Config = installed.Config;
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the read succeed while AppConfig still holds the log open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void StartReadsInstallationCleansOldLogsAndWritesLog()
        {
            Assert.Equal(m_Installed.InstallPath, m_Config.InstallationPath);
            Assert.Equal(m_Installed.InstallGuid, m_Config.InstallationGuid);
            Assert.Equal(new Version(2, 1, 0, 5), m_Config.InstalledVersion);

            Assert.False(File.Exists(m_Installed.OldLog));
            Assert.True(File.Exists(m_Installed.RecentLog));
            // With the old log deleted, the log made at start-up is the only .log file other than
            // the recent one.
            string log = Directory.GetFiles(Path.GetDirectoryName(m_Installed.OldLog), "*.log").Single(f => f != m_Installed.RecentLog);
            Assert.StartsWith("ObsaTia (Version 2.1.0.5) - Created ", ReadShared(log));

            m_Config.WriteLog("a line of the log");
            Assert.EndsWith("a line of the log" + Environment.NewLine, ReadShared(log));
        }

        [Fact]
        public void SettingsRoundTripThroughTheRegistry()
        {
            m_Config.AutoUpdate = false;
            // AutoUpdate is stored as the string "False" under AutoUpdateSet, not as a number.
            Assert.Equal("False", InstalledAppConfig.RawValue("AutoUpdateSet"));
            Assert.False(m_Config.AutoUpdate);
            m_Config.AutoUpdate = true;
            Assert.True(m_Config.AutoUpdate);

            m_Config.TotalInvocations = 42;
            Assert.Equal(42, m_Config.TotalInvocations);

            m_Config.PendingVersion = new Version(3, 0, 1, 7);
            Assert.Equal(new Version(3, 0, 1, 7), m_Config.PendingVersion);
            m_Config.PendingVersion = null;
            Assert.Null(m_Config.PendingVersion);
            // Setting null removes the value instead of storing an empty one.
            Assert.Null(InstalledAppConfig.RawValue("PendingVer"));

            m_Config.RecentFiles = new List<string> { "/tmp/a.txt", "/tmp/b.txt" };
            // Each path is followed by '|', so two paths give "a|b|" with a trailing bar.
            Assert.Equal("/tmp/a.txt|/tmp/b.txt|", InstalledAppConfig.RawValue("RecentFiles"));
            Assert.Equal(new[] { "/tmp/a.txt", "/tmp/b.txt" }, m_Config.RecentFiles);

            m_Config.VoiceVolume = 150;
            // The volume is clamped to 0..100: 150 is stored as 100, and -5 reads back as 0.
            Assert.Equal(100, InstalledAppConfig.RawValue("VoiceVol"));
            m_Config.VoiceVolume = -5;
            Assert.Equal(0, m_Config.VoiceVolume);

            // The value is unique per run, so a value left from an earlier run cannot make the
            // check pass.
            string source = "source-" + Guid.NewGuid();
            m_Config.InstallationSource = source;
            Assert.Equal(source, m_Config.InstallationSource);
        }

        [Fact]
        public void FeatureUseIsCountedAndMarkedRead()
        {
            m_Config.IncrementFeatureUsageCount("1.2.3.4");
            m_Config.IncrementFeatureUsageCount("1.2.3.4");

            byte[] stats = m_Config.FeatureStats;
            // One counted feature gives 8 bytes: the four version parts as bytes, then a UInt32
            // count.
            Assert.Equal(8, stats.Length);
            Assert.Equal(BitConverter.ToUInt32(new byte[] { 1, 2, 3, 4 }, 0), BitConverter.ToUInt32(stats, 0));
            Assert.Equal(2u, BitConverter.ToUInt32(stats, 4));
            // The stored block has 9 bytes per feature; the extra ninth byte is the help-read flag
            // set below.
            Assert.Equal(9, ((byte[])InstalledAppConfig.RawValue("FeatureBlock")).Length);

            Assert.False(m_Config.GetFeatureHelpReadState("1.2.3.4"));
            m_Config.SetFeatureHelpReadState("1.2.3.4");
            Assert.True(m_Config.GetFeatureHelpReadState("1.2.3.4"));
            Assert.Equal(1, ((byte[])InstalledAppConfig.RawValue("FeatureBlock"))[8]);

            // A feature that was never counted reads as already read.
            Assert.True(m_Config.GetFeatureHelpReadState("9.9.9.9"));
        }

        private class Report
        {
            public string Method;
            public Uri Url;
            public string InstId;
            public string AppVersion;
            public string Critical;
            public string Body;
        }

        /// <summary>
        /// Receives what is posted through the proxy set for WebRequest, answering 200.
        /// </summary>
        private static BlockingCollection<Report> ListenAsProxy()
        {
            // Binding port 0 lets the system pick a free port, which is released at once so
            // HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            // The wildcard host is needed because requests come through the proxy with
            // errors.example as their host, not the loopback address.
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            BlockingCollection<Report> reports = new BlockingCollection<Report>();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    HttpListenerRequest request = context.Request;
                    reports.Add(new Report
                    {
                        Method = request.HttpMethod,
                        Url = request.Url,
                        InstId = request.Headers["INST_ID"],
                        AppVersion = request.Headers["APP_VERSION"],
                        Critical = request.Headers["CRITICAL"],
                        Body = new StreamReader(request.InputStream).ReadToEnd()
                    });
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });
            // The loop never ends, so the thread is a background one and does not keep the test
            // process alive.
            thread.IsBackground = true;
            thread.Start();
            // Every later WebRequest in the process goes through this listener, which is how
            // reports meant for errors.example arrive here.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            return reports;
        }

        [Fact]
        public void ErrorsAreReportedOnceAndOnlyWhenAllowed()
        {
            BlockingCollection<Report> reports = ListenAsProxy();
            string run = Guid.NewGuid().ToString("N");
            Report report;

            // A WebException, and an error logged while reports are turned off, must both send
            // nothing, so the first report taken is the third error.
            m_Config.LogError(new WebException("network down " + run));
            m_Config.SendErrorReports = false;
            m_Config.LogError(new InvalidOperationException("turned off " + run));
            m_Config.SendErrorReports = true;
            Exception error = new InvalidOperationException("reported " + run);
            m_Config.LogError(error);

            Assert.True(reports.TryTake(out report, 10000));
            Assert.Equal("POST", report.Method);
            Assert.Equal("errors.example", report.Url.Host);
            Assert.Equal("/AppScripts/SendError.aspx", report.Url.AbsolutePath);
            Assert.Equal(m_Installed.InstallGuid.ToString(), report.InstId);
            Assert.Equal("2.1.0.5", report.AppVersion);
            // Ordinary errors carry no CRITICAL header; terminating errors carry "TRUE".
            Assert.Null(report.Critical);
            Assert.Contains("ERROR: InvalidOperationException - reported " + run, report.Body);

            // Logging the same exception again sends nothing, so the only next report is the
            // terminating one, and nothing else arrives within 500 ms.
            m_Config.LogError(error);
            m_Config.SendError(m_Config.LogAppTerminating(new ApplicationException("terminating " + run)));

            Assert.True(reports.TryTake(out report, 10000));
            Assert.Equal("TRUE", report.Critical);
            Assert.Contains("CRITICAL_ERROR: ApplicationException - terminating " + run, report.Body);
            Assert.False(reports.TryTake(out report, 500));

            // Each answer is read, so reports keep going out past the connection limit.
            m_Config.LogError(new InvalidOperationException("third " + run));
            Assert.True(reports.TryTake(out report, 10000));
            Assert.Contains("third " + run, report.Body);
        }

        [Fact]
        public void AccountDataIsStoredEncrypted()
        {
            m_Config.FBConnectData = "fb-token-1234";
            Assert.Equal("fb-token-1234", m_Config.FBConnectData);
            // The stored bytes must not contain the token as ASCII text.
            Assert.DoesNotContain("fb-token", Encoding.ASCII.GetString((byte[])InstalledAppConfig.RawValue("ConData_fb")));
            m_Config.TwitterConnect = "tw-token-5678";
            Assert.Equal("tw-token-5678", m_Config.TwitterConnect);
            Assert.DoesNotContain("tw-token", Encoding.ASCII.GetString((byte[])InstalledAppConfig.RawValue("ConData_tw")));

            m_Config.SetAutoLogin("someone", "secret", null);
            Assert.True(m_Config.AutoLogin);
            Assert.Equal("someone", m_Config.AutoLoginUser);
            // AutoLoginPwd holds the MD5 hash of the ASCII password, not the password itself.
            Assert.Equal(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("secret")), m_Config.AutoLoginPwd);
            m_Config.ClearAutoLogin();
            Assert.False(m_Config.AutoLogin);
        }
    }
}
