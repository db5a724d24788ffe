/*
 * Keeps the application's settings and runtime state behind one lazily created shared instance.
 * Most properties read or write a value under the current user's registry on every access: they
 * open the key, convert the value and close the key again. Voice volume, scroll speed and the
 * animations flag instead cache their first read in a field. The constructor loads installation
 * data, opens a fresh log file after pruning old ones, and restores two binary blobs: the error
 * reports already sent, and per-topic feature statistics. LogError writes to the log and passes
 * the text to SendError, which skips keys it has already sent and saves the sent list after each
 * successful post.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;

namespace Cyvitix.Base
{
  public class AppConfig : INotifyPropertyChanged
  {
    /// <summary>
    /// Created on first access through Instance and never replaced afterwards.
    /// </summary>
    private static AppConfig m_Singleton = null;
    /// <summary>
    /// Guards creation of the singleton and serialises every registry write below. Monitor locks
    /// are re-entrant, so a setter that holds this lock can call code that takes it again.
    /// </summary>
    private static object m_Lock = new object();
    private string s_SessionID;
    private int i_DaysRemaining;
    /// <summary>
    /// PremiumUser and PremiumFBUser are plain in-memory values. Their setters raise no change
    /// notification.
    /// </summary>
    private string s_PremiumUser;
    private string s_PremiumFBUser;
    private string s_LoginUser;
    private string s_LoginFBUser;
    /// <summary>
    /// Holds the MD5 hash of the stored auto-login password, not the password itself. It is filled
    /// only when the AutoLogin getter decodes a user and password pair.
    /// </summary>
    private byte[] m_LoginPwd;
    private StreamWriter m_Log;
    /// <summary>
    /// Feature statistics keyed by TopicID. The constructor fills it from the registry, and each
    /// change writes the whole set back through PackFeatureStats.
    /// </summary>
    private Dictionary<string, FeatureStatInfo> m_FeatureStatInfo;
    private string s_InstallPath;
    private Guid m_Guid;
    private Version m_AppVersion;
    /// <summary>
    /// Maps each report key (the text before the stack trace) to the full report. It is restored
    /// from the registry at startup, so a report sent in an earlier run is not sent again.
    /// </summary>
    private Dictionary<string, string> m_SentErrorList;
    /// <summary>
    /// -1 means not yet read from the registry. The getter loads the stored value on first use.
    /// </summary>
    private int i_VoiceVolume;
    private int i_AutoScrollSpeed;
    /// <summary>
    /// null means not yet read. The getter caches the first registry read here.
    /// </summary>
    private bool? b_AnimationsEnabled;

    public static AppConfig Instance
    {
      get
      {
        // The lock makes sure concurrent first callers share one instance instead of each building
        // its own.
        lock (AppConfig.m_Lock)
        {
          if (AppConfig.m_Singleton == null)
            AppConfig.m_Singleton = new AppConfig();
          return AppConfig.m_Singleton;
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with the given name and swallows any exception a handler throws. If
    /// one handler throws, the handlers after it in the invocation list are not called for that
    /// change.
    /// </summary>
    protected void OnPropertyChanged(string propName)
    {
      if (this.PropertyChanged == null)
        return;
      PropertyChangedEventArgs e = new PropertyChangedEventArgs(propName);
      try
      {
        this.PropertyChanged(this, e);
      }
      catch
      {
      }
    }

    public string PremiumSessionID
    {
      get
      {
        return this.s_SessionID;
      }
      set
      {
        this.s_SessionID = value;
        this.OnPropertyChanged(nameof (PremiumSessionID));
      }
    }

    public int PremiumDaysRemaining
    {
      get
      {
        return this.i_DaysRemaining;
      }
      set
      {
        this.i_DaysRemaining = value;
        // IsPremium is derived from the day count, so a change here also notifies listeners bound
        // to IsPremium.
        this.OnPropertyChanged(nameof (PremiumDaysRemaining));
        this.OnPropertyChanged(nameof (IsPremium));
      }
    }

    public string PremiumUser
    {
      get
      {
        return this.s_PremiumUser;
      }
      set
      {
        this.s_PremiumUser = value;
      }
    }

    public string PremiumFBUser
    {
      get
      {
        return this.s_PremiumFBUser;
      }
      set
      {
        this.s_PremiumFBUser = value;
      }
    }

    public bool IsPremium
    {
      get
      {
        // Premium needs both a positive day count and a non-empty session ID. For example, 5 days
        // with an empty session ID gives false, and 0 days with any session ID also gives false.
        if (this.i_DaysRemaining > 0)
          return !string.IsNullOrEmpty(this.s_SessionID);
        return false;
      }
    }

    /// <summary>
    /// AutoLoginUser, AutoLoginFBUser and AutoLoginPwd are filled only as a side effect of reading
    /// AutoLogin. Before that read they hold null.
    /// </summary>
    public string AutoLoginUser
    {
      get
      {
        return this.s_LoginUser;
      }
    }

    public string AutoLoginFBUser
    {
      get
      {
        return this.s_LoginFBUser;
      }
    }

    public byte[] AutoLoginPwd
    {
      get
      {
        return this.m_LoginPwd;
      }
    }

    /// <summary>
    /// Private, so the only way to get an instance is through Instance.
    /// </summary>
    private AppConfig()
    {
      this.m_FeatureStatInfo = new Dictionary<string, FeatureStatInfo>();
      this.m_SentErrorList = new Dictionary<string, string>();
      this.i_VoiceVolume = -1;
      this.i_AutoScrollSpeed = -1;
      this.b_AnimationsEnabled = null;
      // If any step in this block throws, the remaining steps are skipped and the instance is
      // still created. Fields set later, such as m_Log, can then stay null.
      try
      {
        // CreateSubKey opens the key, or creates it if it is missing. A missing InstallationGuid
        // or InstalledVersion value makes the constructors on the next lines throw.
        RegistryKey installationKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\Installation");
        this.s_InstallPath = (string) installationKey.GetValue("InstallationPath");
        this.m_Guid = new Guid((string) installationKey.GetValue("InstallationGuid"));
        this.m_AppVersion = new Version((string) installationKey.GetValue("InstalledVersion"));
        installationKey.Close();
        // InstallationPath is joined directly to "Logs\\", so the stored path is expected to end
        // with a separator.
        string path = this.s_InstallPath + "Logs\\";
        if (!Directory.Exists(path))
          Directory.CreateDirectory(path);
        DateTime date = DateTime.Now.Date;
        // Log files are named by the tick count at creation, so the name itself gives the file's
        // age. Files whose names do not parse as ticks keep MinValue and are never deleted.
        foreach (string file in Directory.GetFiles(path, "*.log"))
        {
          DateTime result = DateTime.MinValue;
          try
          {
            result = new DateTime(long.Parse(Path.GetFileNameWithoutExtension(file)));
          }
          catch
          {
          }
          // Today's midnight is compared with the file's full timestamp, and TimeSpan.Days
          // truncates. A file written seven calendar days ago at 10:00 is 6 days 14 hours old by
          // this measure, so it is kept until the next day.
          if (result != DateTime.MinValue && (date - result).Days >= 7)
          {
            try
            {
              File.Delete(file);
            }
            catch
            {
            }
          }
        }
        // Every construction starts a new log file, named by the current ticks.
        string logPath = path + DateTime.Now.Ticks.ToString() + ".log";
        this.m_Log = File.CreateText(logPath);
        this.m_Log.WriteLine("ObsaTia (Version " + this.m_AppVersion.ToString(4) + ") - Created " + DateTime.Now.ToString("F"));
        this.m_Log.Flush();
        RegistryKey configKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        object obj = configKey.GetValue("SentErrorLog");
        configKey.Close();
        // The blob holds an Int32 count followed by that many pairs of BinaryWriter
        // length-prefixed UTF-8 strings, the layout SaveSentErrorLog writes.
        if (obj is byte[])
        {
          byte[] buffer = (byte[]) obj;
          try
          {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8))
            {
              int count = reader.ReadInt32();
              Dictionary<string, string> dictionary = new Dictionary<string, string>();
              for (int i = 0; i < count; ++i)
              {
                string key = reader.ReadString();
                dictionary[key] = reader.ReadString();
              }
              // The list is replaced only after every pair has been read. A corrupt or truncated
              // blob leaves the empty list set above.
              this.m_SentErrorList = dictionary;
            }
          }
          catch
          {
          }
        }
        // Runs last, so feature statistics load only if everything before it succeeded.
        this.UnpackFeatureStats();
      }
      catch
      {
      }
    }

    public string InstallationPath
    {
      get
      {
        return this.s_InstallPath;
      }
    }

    public Guid InstallationGuid
    {
      get
      {
        return this.m_Guid;
      }
    }

    public Version InstalledVersion
    {
      get
      {
        return this.m_AppVersion;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          this.m_AppVersion = value;
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\Installation");
          // ToString(4) needs all four version components. A Version built with fewer of them
          // throws here, after the in-memory field has already been updated.
          registryKey.SetValue("InstalledVersion", this.m_AppVersion.ToString(4));
          registryKey.Close();
          this.OnPropertyChanged(nameof (InstalledVersion));
        }
      }
    }

    public Version SystemDisplayVersion
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ObsaTia");
        // An empty stored value gives null rather than a Version.
        string version = (string) registryKey.GetValue("DisplayVersion", "");
        registryKey.Close();
        if (!string.IsNullOrEmpty(version))
          return new Version(version);
        return null;
      }
      set
      {
        // A null assignment leaves the stored DisplayVersion unchanged.
        if (value == null)
          return;
        lock (AppConfig.m_Lock)
        {
          // Opened writable. Unlike the application's own keys, this one is opened with OpenSubKey
          // and is not created if it is missing.
          RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ObsaTia", true);
          registryKey.SetValue("DisplayVersion", value.ToString(4));
          registryKey.Close();
        }
      }
    }

    public bool SendErrorReports
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        // Booleans are stored as the text "True" or "False" and read back with bool.Parse, which
        // ignores case. When no value exists, the default text given here applies.
        bool result = bool.Parse((string) registryKey.GetValue("SendErrors", "true"));
        registryKey.Close();
        return result;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("SendErrors", value.ToString());
          registryKey.Close();
          this.OnPropertyChanged(nameof (SendErrorReports));
        }
      }
    }

    public string PendingErrorReport
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        string str = (string) registryKey.GetValue("PendingErrRep", "");
        registryKey.Close();
        return str;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          // null removes the value. An empty string is stored as is, and the getter returns "" in
          // both cases.
          if (value == null)
            registryKey.DeleteValue("PendingErrRep", false);
          else
            registryKey.SetValue("PendingErrRep", value.Length <= 32768 ? value : value.Substring(0, 32768));
          registryKey.Close();
        }
      }
    }

    public bool AutoUpdate
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        bool result = bool.Parse((string) registryKey.GetValue("AutoUpdateSet", "true"));
        registryKey.Close();
        return result;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("AutoUpdateSet", value.ToString());
          registryKey.Close();
          this.OnPropertyChanged(nameof (AutoUpdate));
        }
      }
    }

    public DateTime LastUpdateAt
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        string s = (string) registryKey.GetValue("LastUpdateAt", "");
        registryKey.Close();
        // Stored as the tick count in decimal text. A missing value gives DateTime.MinValue, so a
        // caller comparing against it sees "never".
        if (s != "")
          return new DateTime(long.Parse(s));
        return DateTime.MinValue;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("LastUpdateAt", value.Ticks.ToString());
          registryKey.Close();
        }
      }
    }

    public DateTime LastAssetUpdateCheckAt
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        string s = (string) registryKey.GetValue("LastAssetUpdate", "");
        registryKey.Close();
        if (s != "")
          return new DateTime(long.Parse(s));
        return DateTime.MinValue;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("LastAssetUpdate", value.Ticks.ToString());
          registryKey.Close();
        }
      }
    }

    public bool UpdatePending
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        bool result = bool.Parse((string) registryKey.GetValue("UpdatePending", "false"));
        registryKey.Close();
        return result;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("UpdatePending", value.ToString());
          registryKey.Close();
          this.OnPropertyChanged(nameof (UpdatePending));
        }
      }
    }

    public Version PendingVersion
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        string version = (string) registryKey.GetValue("PendingVer", "");
        registryKey.Close();
        // A missing value gives null. Otherwise the text must parse as a Version, or the getter
        // throws.
        if (version == "")
          return null;
        return new Version(version);
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          // The setter stores value.ToString(), so any component count round-trips. Assigning null
          // deletes the value.
          if (value != null)
            registryKey.SetValue("PendingVer", value.ToString());
          else
            registryKey.DeleteValue("PendingVer", false);
          registryKey.Close();
          this.OnPropertyChanged(nameof (PendingVersion));
        }
      }
    }

    public string FBConnectData
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        object obj = registryKey.GetValue("ConData_fb");
        registryKey.Close();
        // Only binary values are decrypted. A missing value, or one of another kind, gives null.
        if (obj is byte[])
        {
          byte[] enc = obj as byte[];
          byte[] bytes = this.Decrypt(enc, 0, enc.Length);
          return Encoding.ASCII.GetString(bytes);
        }
        return null;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          // null or empty deletes the stored value. Any other text is turned into ASCII bytes,
          // encrypted, and stored as binary; characters outside ASCII become '?'.
          if (string.IsNullOrEmpty(value))
          {
            registryKey.DeleteValue("ConData_fb", false);
          }
          else
          {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            byte[] buffer = this.Encrypt(bytes, 0, bytes.Length);
            registryKey.SetValue("ConData_fb", buffer, RegistryValueKind.Binary);
          }
          registryKey.Close();
        }
      }
    }

    /// <summary>
    /// Stored the same way as FBConnectData, under its own value name.
    /// </summary>
    public string TwitterConnect
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        object obj = registryKey.GetValue("ConData_tw");
        registryKey.Close();
        if (obj is byte[])
        {
          byte[] enc = obj as byte[];
          byte[] bytes = this.Decrypt(enc, 0, enc.Length);
          return Encoding.ASCII.GetString(bytes);
        }
        return null;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          if (string.IsNullOrEmpty(value))
          {
            registryKey.DeleteValue("ConData_tw", false);
          }
          else
          {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            byte[] buffer = this.Encrypt(bytes, 0, bytes.Length);
            registryKey.SetValue("ConData_tw", buffer, RegistryValueKind.Binary);
          }
          registryKey.Close();
        }
      }
    }

    public string InstallationSource
    {
      get
      {
        // Kept under the Installation key, not the AppConfig key.
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\Installation");
        string str = (string) registryKey.GetValue("InstallSource", "");
        registryKey.Close();
        return str;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\Installation");
          registryKey.SetValue("InstallSource", value);
          registryKey.Close();
        }
      }
    }

    public string Serial
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        string str = (string) registryKey.GetValue("Serial", "");
        registryKey.Close();
        return str;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("Serial", value);
          registryKey.Close();
        }
      }
    }

    public int TotalInvocations
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        // The cast needs a DWORD value. A missing value gives 0.
        int num = (int) registryKey.GetValue("TotalInvocations", 0);
        registryKey.Close();
        return num;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("TotalInvocations", value);
          registryKey.Close();
        }
      }
    }

    public int TotAbnormalTerminations
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        int num = (int) registryKey.GetValue("TotalAbnormalTerminations", 0);
        registryKey.Close();
        return num;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("TotalAbnormalTerminations", value);
          registryKey.Close();
        }
      }
    }

    /// <summary>
    /// Serialises 8 bytes per topic: TopicNo, then UsageCount, each in BitConverter byte order. The
    /// read flag that PackFeatureStats stores is left out, so 3 topics give 24 bytes here against
    /// 27 in the registry blob.
    /// </summary>
    public byte[] FeatureStats
    {
      get
      {
        byte[] bytes = null;
        lock (this.m_FeatureStatInfo)
        {
          bytes = new byte[this.m_FeatureStatInfo.Values.Count * 8];
          int index = 0;
          foreach (FeatureStatInfo featureStatInfo in this.m_FeatureStatInfo.Values)
          {
            Buffer.BlockCopy(BitConverter.GetBytes(featureStatInfo.TopicNo), 0, bytes, index, 4);
            index += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(featureStatInfo.UsageCount), 0, bytes, index, 4);
            index += 4;
          }
        }
        return bytes;
      }
    }

    public bool ShowInSystemTray
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        bool result = bool.Parse((string) registryKey.GetValue("ShowTray", "true"));
        registryKey.Close();
        return result;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("ShowTray", value.ToString());
          registryKey.Close();
          this.OnPropertyChanged(nameof (ShowInSystemTray));
        }
      }
    }

    public bool AutoStartTray
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        // Auto-start is on exactly when the value exists under the Run key, whatever its content.
        object obj = registryKey.GetValue("ObsaTia");
        registryKey.Close();
        return obj != null;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
          if (value)
            registryKey.SetValue("ObsaTia", this.s_InstallPath + "Current Version\\ObsaTia.QuickLaunch.exe");
          else
            registryKey.DeleteValue("ObsaTia", false);
          registryKey.Close();
        }
      }
    }

    public bool AutoSyncRemoveableDrives
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        bool result = bool.Parse((string) registryKey.GetValue("AutoSyncRemovableDrives", "true"));
        registryKey.Close();
        return result;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("AutoSyncRemovableDrives", value.ToString());
          registryKey.Close();
        }
      }
    }

    public bool PreferredDVDPlaybackApp
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        // The value name must stay as spelled here, since existing stored settings are read under
        // it.
        bool result = bool.Parse((string) registryKey.GetValue("PrefferredDVDPlayback", "false"));
        registryKey.Close();
        return result;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("PrefferredDVDPlayback", value.ToString());
          registryKey.Close();
        }
      }
    }

    public Color ThemeColor
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        int num = (int) registryKey.GetValue("ThemeColor", 0);
        registryKey.Close();
        // The stored integer is split back into bytes in the order the setter packed them. For
        // example, a stored value whose bytes are {255, 16, 32, 48} gives A=255, R=16, G=32, B=48.
        // A missing value, 0, gives fully transparent black.
        byte[] bytes = BitConverter.GetBytes(num);
        return Color.FromArgb(bytes[0], bytes[1], bytes[2], bytes[3]);
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          byte[] bytes = new byte[4]
          {
            value.A,
            value.R,
            value.G,
            value.B
          };
          // Packs A, R, G, B into one DWORD with BitConverter, so the getter unpacks the bytes in
          // the same order on the same machine.
          registryKey.SetValue("ThemeColor", BitConverter.ToInt32(bytes, 0));
          registryKey.Close();
          this.OnPropertyChanged(nameof (ThemeColor));
        }
      }
    }

    public int VoiceVolume
    {
      get
      {
        // The stored value is read once and then cached. A negative stored value would not be
        // cached and would be read again on each call, but the setter never stores one.
        if (this.i_VoiceVolume < 0)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          this.i_VoiceVolume = (int) registryKey.GetValue("VoiceVol", 0);
          registryKey.Close();
        }
        return this.i_VoiceVolume;
      }
      set
      {
        // The value is clamped to 0–100 before it is cached and stored. For example, 150 becomes
        // 100 and -5 becomes 0.
        if (value < 0)
          this.i_VoiceVolume = 0;
        else if (value > 100)
          this.i_VoiceVolume = 100;
        else
          this.i_VoiceVolume = value;
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("VoiceVol", this.i_VoiceVolume);
          registryKey.Close();
          this.OnPropertyChanged(nameof (VoiceVolume));
        }
      }
    }

    public int AutoScrollSpeed
    {
      get
      {
        // The same caching and 0–100 clamping as VoiceVolume, under its own value name.
        if (this.i_AutoScrollSpeed < 0)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          this.i_AutoScrollSpeed = (int) registryKey.GetValue("AutoScrollSpeed", 0);
          registryKey.Close();
        }
        return this.i_AutoScrollSpeed;
      }
      set
      {
        if (value < 0)
          this.i_AutoScrollSpeed = 0;
        else if (value > 100)
          this.i_AutoScrollSpeed = 100;
        else
          this.i_AutoScrollSpeed = value;
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("AutoScrollSpeed", this.i_AutoScrollSpeed);
          registryKey.Close();
          this.OnPropertyChanged(nameof (AutoScrollSpeed));
        }
      }
    }

    public bool AnimationsEnabled
    {
      get
      {
        if (!this.b_AnimationsEnabled.HasValue)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          this.b_AnimationsEnabled = bool.Parse((string) registryKey.GetValue("AnimationsEnabled", "true"));
          registryKey.Close();
        }
        return this.b_AnimationsEnabled.Value;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          this.b_AnimationsEnabled = value;
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          // SetValue writes a bool as its text form, "True" or "False", which the getter's
          // bool.Parse reads back.
          registryKey.SetValue("AnimationsEnabled", this.b_AnimationsEnabled.Value);
          registryKey.Close();
          this.OnPropertyChanged(nameof (AnimationsEnabled));
        }
      }
    }

    public string BinariesFolder
    {
      get
      {
        // Gives the folder of the running executable with a trailing backslash, independent of the
        // registry.
        return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\";
      }
    }

    public string WorkingFolder
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        string str = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ObteRix\\ObsaTia\\WorkingDir\\";
        // If no root is stored, the default folder under the user's local application data is
        // returned. It is not written back.
        string s = (string) registryKey.GetValue("WorkingFolderRoot", str);
        registryKey.Close();
        return s;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("WorkingFolderRoot", value);
          registryKey.Close();
        }
      }
    }

    public List<string> RecentFiles
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        string str = (string) registryKey.GetValue("RecentFiles", "");
        registryKey.Close();
        // The list is stored as one string with a '|' after each path, for example ["a","b"] as
        // "a|b|". Splitting with RemoveEmptyEntries drops the trailing empty part, and an empty
        // stored string gives an empty list.
        string[] strArray = str.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        List<string> stringList = new List<string>(strArray.Length);
        foreach (string path in strArray)
          stringList.Add(path);
        return stringList;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          string str = "";
          foreach (string path in value)
            str = str + path + "|";
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("RecentFiles", str);
          registryKey.Close();
        }
      }
    }

    public int MaxRecentFiles
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        // Defaults to 10 when unset. This class only stores the limit and does not trim
        // RecentFiles to it.
        int num = (int) registryKey.GetValue("MaxRecentFileCnt", 10);
        registryKey.Close();
        return num;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("MaxRecentFileCnt", value, RegistryValueKind.DWord);
          registryKey.Close();
          this.OnPropertyChanged(nameof (MaxRecentFiles));
        }
      }
    }

    public void WriteLog(string line)
    {
      try
      {
        // Locking the writer serialises lines from different threads. Flushing after each line
        // keeps the file current. Any exception, including one from a log that was never opened,
        // is swallowed.
        lock (this.m_Log)
        {
          this.m_Log.WriteLine(line);
          this.m_Log.Flush();
        }
      }
      catch
      {
      }
    }

    public void CloseLog()
    {
      try
      {
        lock (this.m_Log)
          this.m_Log.Close();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Formats and logs the fatal error but does not send it. The returned text starts with
    /// CRITICAL_ERROR and contains "\r\nStack:", the markers SendError uses for the CRITICAL header
    /// and for its key.
    /// </summary>
    public string LogAppTerminating(Exception e)
    {
      if (e == null)
        return null;
      string str = "CRITICAL_ERROR: " + e.GetType().Name + " - " + e.Message + " - " + e.Source + "\r\nStack: " + e.StackTrace;
      this.WriteLog(str);
      return str;
    }

    public void LogError(Exception e)
    {
      if (e == null)
        return;
      StringBuilder stringBuilder = new StringBuilder();
      // The first line becomes "ERROR: Type - Message - Source". That prefix, up to "\r\nStack:",
      // is the key SendError uses to drop repeats.
      stringBuilder.Append("ERROR: " + e.GetType().Name).Append(" - " + e.Message).Append(" - " + e.Source).Append("\r\nStack: " + e.StackTrace);
      try
      {
        // Each inner exception's message and stack are appended as a line, from outermost to
        // innermost.
        for (Exception innerException = e.InnerException; innerException != null; innerException = innerException.InnerException)
          stringBuilder.AppendLine("INNER EXCEPTION: " + innerException.Message + innerException.StackTrace);
      }
      catch
      {
      }
      string str = stringBuilder.ToString();
      this.WriteLog(str);
      // WebException errors are written to the log but never passed to SendError.
      if (e is WebException)
        return;
      this.SendError(str);
    }

    public void LogError(Exception e, string assetListVersion)
    {
      if (e == null)
        return;
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append("ERROR: " + e.GetType().Name).Append(" - " + e.Message).Append(" - " + e.Source).Append("\r\nStack: " + e.StackTrace);
      // The tag follows the stack trace directly. It is after "\r\nStack:", so it does not change
      // the key SendError uses.
      if (!string.IsNullOrEmpty(assetListVersion))
        stringBuilder.Append("ASSET_LIST_VERSION" + assetListVersion);
      try
      {
        for (Exception innerException = e.InnerException; innerException != null; innerException = innerException.InnerException)
          stringBuilder.AppendLine("INNER EXCEPTION: " + innerException.Message + innerException.StackTrace);
      }
      catch
      {
      }
      string str = stringBuilder.ToString();
      this.WriteLog(str);
      if (e is WebException)
        return;
      this.SendError(str);
    }

    /// <summary>
    /// Each call builds a new RSAKeyPair from the same name. Values written through Encrypt are
    /// read back with Decrypt in the getters of this class.
    /// </summary>
    public byte[] Decrypt(byte[] enc, int startPos, int len)
    {
      return new RSAKeyPair("pb_amz_tst_keys").Decrypt(enc, startPos, len);
    }

    public byte[] Encrypt(byte[] ba, int startPos, int len)
    {
      // Encrypts with the key pair's PublicKey.
      return new RSAKeyPair("pb_amz_tst_keys").PublicKey.Encrypt(ba, startPos, len);
    }

    /// <summary>
    /// Takes object rather than string and returns quietly if it is not a string or if
    /// SendErrorReports is off. Every failure, network errors included, is swallowed.
    /// </summary>
    public void SendError(object state)
    {
      try
      {
        bool isCritical = false;
        if (!this.SendErrorReports || !(state is string))
          return;
        string str = (string) state;
        // The key is the text before the first "\r\nStack:". For "ERROR: IOException - Disk full -
        // mscorlib\r\nStack: ..." the key is "ERROR: IOException - Disk full - mscorlib", so the
        // same error from a different call path counts as already sent.
        string key = str.Substring(0, str.IndexOf("\r\nStack:"));
        if (str.StartsWith("CRITICAL_ERROR"))
          isCritical = true;
        if (this.m_SentErrorList.ContainsKey(key))
          return;
        Process currentProcess = Process.GetCurrentProcess();
        // Uptime in whole seconds since the process started, sent with the memory and processor
        // figures as context.
        int totalSeconds = (int) (DateTime.Now - currentProcess.StartTime).TotalSeconds;
        string s = "[ObsaTia - " + AppConfig.Instance.InstalledVersion + "]\r\n[App Context: OS=" + Environment.OSVersion.VersionString + " WORKINGSET=" + currentProcess.WorkingSet64.ToString() + " VIRTUAL=" + currentProcess.VirtualMemorySize64.ToString() + " PROCTIME=" + currentProcess.TotalProcessorTime + " UPTIME=" + totalSeconds + "]\r\n" + str;
        byte[] bytes = Encoding.ASCII.GetBytes(s);
        HttpWebRequest request = WebRequest.Create("http://errors.example/AppScripts/SendError.aspx") as HttpWebRequest;
        request.Method = "POST";
        request.ContentLength = bytes.Length;
        request.ContentType = "application/x-www-form-urlencoded";
        // The installation GUID and version go in headers as well as the version in the body.
        request.Headers.Add("INST_ID", AppConfig.Instance.InstallationGuid.ToString());
        request.Headers.Add("APP_VERSION", AppConfig.Instance.InstalledVersion.ToString());
        if (isCritical)
          request.Headers.Add("CRITICAL", "TRUE");
        Stream requestStream = request.GetRequestStream();
        requestStream.Write(bytes, 0, bytes.Length);
        requestStream.Close();
        request.GetResponse().Close();
        // The key is recorded only after the server has answered. Any failure before this point
        // leaves it unrecorded, so the same error may be sent again later.
        lock (this.m_SentErrorList)
          this.m_SentErrorList[key] = str;
        this.SaveSentErrorLog();
      }
      catch
      {
      }
    }

    private void SaveSentErrorLog()
    {
      // Runs under m_Lock and the dictionary's own lock while the dictionary is being enumerated.
      lock (AppConfig.m_Lock)
      lock (this.m_SentErrorList)
      {
        MemoryStream memoryStream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter((Stream) memoryStream, Encoding.UTF8);
        // Writes the same layout the constructor reads: an Int32 count, then key and value strings
        // with BinaryWriter's length prefixes.
        writer.Write(this.m_SentErrorList.Count);
        foreach (KeyValuePair<string, string> pair in this.m_SentErrorList)
        {
          writer.Write(pair.Key);
          writer.Write(pair.Value);
        }
        writer.Flush();
        byte[] buf = memoryStream.ToArray();
        if (buf == null)
          return;
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        // Written as a byte array, which the registry stores as binary. That is the kind the
        // constructor checks for with "is byte[]".
        registryKey.SetValue("SentErrorLog", buf);
        registryKey.Close();
      }
    }

    public bool AutoLogin
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        // Reading this property also decodes ALData when the flag is true, which fills the
        // auto-login user, the password hash and the FB user.
        bool result = bool.Parse((string) registryKey.GetValue("AutoLogin", "false"));
        if (result)
        {
          object obj = registryKey.GetValue("ALData");
          if (obj is byte[])
          {
            byte[] enc = obj as byte[];
            string[] strArray = Encoding.ASCII.GetString(this.Decrypt(enc, 0, enc.Length)).Split('|');
            // "user|pwd" gives two parts: the user name is kept and only the MD5 hash of the ASCII
            // password is held. A single part is taken as the FB user. Any other part count leaves
            // the fields unchanged.
            if (strArray != null && strArray.Length == 2)
            {
              this.s_LoginUser = strArray[0];
              this.m_LoginPwd = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(strArray[1]));
            }
            else if (strArray.Length == 1)
              this.s_LoginFBUser = strArray[0];
          }
        }
        registryKey.Close();
        return result;
      }
    }

    public void SetAutoLogin(string user, string pwd, string fbID)
    {
      string s;
      // A user with a password wins over fbID. For example, ("ann", "pw", "123") stores "ann|pw".
      // ("", "", "123") stores "123". With neither, nothing changes and no notification is raised.
      if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pwd))
        s = user + "|" + pwd;
      else if (!string.IsNullOrEmpty(fbID))
        s = fbID;
      else
        return;
      lock (AppConfig.m_Lock)
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        // The flag and the encrypted data are written together under the lock, so a reader holding
        // the same lock sees both or neither.
        registryKey.SetValue("AutoLogin", "true");
        byte[] bytes = Encoding.ASCII.GetBytes(s);
        byte[] buffer = this.Encrypt(bytes, 0, bytes.Length);
        registryKey.SetValue("ALData", buffer, RegistryValueKind.Binary);
        registryKey.Close();
      }
      this.OnPropertyChanged(nameof (AutoLogin));
    }

    public void ClearAutoLogin()
    {
      lock (AppConfig.m_Lock)
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        registryKey.SetValue("AutoLogin", "false");
        // Removes the encrypted data as well as turning the flag off. The in-memory user and hash
        // fields are not cleared here.
        registryKey.DeleteValue("ALData", false);
        registryKey.Close();
        this.OnPropertyChanged(nameof (AutoLogin));
      }
    }

    public bool PromptLinkFBLogin
    {
      get
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        bool result = bool.Parse((string) registryKey.GetValue("PromptLinkFBLogin", "true"));
        registryKey.Close();
        return result;
      }
      set
      {
        lock (AppConfig.m_Lock)
        {
          RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
          registryKey.SetValue("PromptLinkFBLogin", value.ToString());
          registryKey.Close();
        }
      }
    }

    public void SetFeatureHelpReadState(string topicID)
    {
      FeatureStatInfo featureStatInfo = null;
      // An unknown topic is ignored. Only topics counted or loaded from the registry can be marked
      // read.
      if (!this.m_FeatureStatInfo.ContainsKey(topicID))
        return;
      featureStatInfo = this.m_FeatureStatInfo[topicID];
      featureStatInfo.IsRead = true;
      this.PackFeatureStats();
    }

    public bool GetFeatureHelpReadState(string topicID)
    {
      // An unknown topic reports as read, so help is treated as already seen for topics with no
      // statistics.
      return !this.m_FeatureStatInfo.ContainsKey(topicID) || this.m_FeatureStatInfo[topicID].IsRead;
    }

    public void IncrementFeatureUsageCount(string topicID)
    {
      FeatureStatInfo featureStatInfo = null;
      // A topic seen for the first time gets a new entry keyed by its TopicID, starting from the
      // count its constructor sets, and is then incremented.
      if (this.m_FeatureStatInfo.ContainsKey(topicID))
        featureStatInfo = this.m_FeatureStatInfo[topicID];
      else
      {
        featureStatInfo = new FeatureStatInfo(topicID);
        this.m_FeatureStatInfo.Add(featureStatInfo.TopicID, featureStatInfo);
      }
      ++featureStatInfo.UsageCount;
      // Every increment rewrites the whole feature block in the registry.
      this.PackFeatureStats();
    }

    private void PackFeatureStats()
    {
      byte[] featureBlock = null;
      lock (this.m_FeatureStatInfo)
      {
        // Nine bytes per topic: TopicNo (4), UsageCount (4) and a read flag (1). For example, 2
        // topics give an 18-byte block.
        featureBlock = new byte[this.m_FeatureStatInfo.Values.Count * 9];
        int index = 0;
        foreach (FeatureStatInfo featureStatInfo in this.m_FeatureStatInfo.Values)
        {
          Buffer.BlockCopy(BitConverter.GetBytes(featureStatInfo.TopicNo), 0, featureBlock, index, 4);
          index += 4;
          Buffer.BlockCopy(BitConverter.GetBytes(featureStatInfo.UsageCount), 0, featureBlock, index, 4);
          index += 4;
          featureBlock[index++] = !featureStatInfo.IsRead ? (byte) 0 : (byte) 1;
        }
      }
      // An empty dictionary writes nothing, so an earlier stored block is left in place.
      if (featureBlock == null || featureBlock.Length <= 0)
        return;
      lock (AppConfig.m_Lock)
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        registryKey.SetValue("FeatureBlock", featureBlock, RegistryValueKind.Binary);
        registryKey.Close();
      }
    }

    private void UnpackFeatureStats()
    {
      object obj = null;
      lock (AppConfig.m_Lock)
      {
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObteRix\\ObsaTia\\AppConfig");
        obj = registryKey.GetValue("FeatureBlock", null);
        registryKey.Close();
      }
      if (!(obj is byte[]))
        return;
      byte[] featureBlock = obj as byte[];
      int index = 0;
      // Walks the blob in 9-byte records in the order PackFeatureStats wrote them. A trailing
      // partial record, or a topic that appears twice, throws into the constructor's catch, and
      // records read before that stay loaded.
      while (index < featureBlock.Length)
      {
        uint topicNumber = BitConverter.ToUInt32(featureBlock, index);
        index += 4;
        // Entries are rebuilt from the topic number and keyed by the TopicID that FeatureStatInfo
        // derives from it.
        FeatureStatInfo featureStatInfo = new FeatureStatInfo(topicNumber);
        featureStatInfo.UsageCount = BitConverter.ToUInt32(featureBlock, index);
        index += 4;
        featureStatInfo.IsRead = featureBlock[index++] != 0;
        this.m_FeatureStatInfo.Add(featureStatInfo.TopicID, featureStatInfo);
      }
    }
  }
}
