/*
 * Describes one downloadable asset, filled either from an ASSET XML element or from an XML file
 * holding one. Its local file paths are built from its id and extension, and its availability
 * flags come from whether those files exist. Fetching thumbnails and full downloads is handed to
 * AssetManager.Instance. Each internal progress setter raises PropertyChanged for itself and for
 * every display string derived from it, so bound views and the IActivityReporter members stay in
 * step. Progress is kept in bytes and shown in KB.
 */
using System; 
using System.Xml; 
using System.Windows.Media.Imaging; 
using System.ComponentModel;
using System.IO;
using Cyvitix.Base;

namespace Cyvitix.AssetManagement 
{
    public abstract class Asset :  IActivityReporter, INotifyPropertyChanged
    {
        
        protected string s_ID; 
        protected string s_Name;
        protected string s_Description;
        protected string s_GroupName;
        protected string s_ThumbnailPath;
        protected string s_AssetFilePath;
        protected string s_LowResAssetFilePath;
        protected string s_ThumbnailURL;
        protected string s_AssetURL;
        protected string s_Extension;
        protected string s_ThumbExt = "";
        protected string s_Attribution; 
        protected string s_AssetData; 
        protected int i_AssetSize; 
        protected int i_Popularity; 
        protected AssetType m_AssetType;
        protected LicenseType m_LicenseLevel;
        protected PixContentCopyrightType m_Copyright;
        
        protected int i_AssetDataVersion; 
        protected int i_AssetThumbVersion; 
        protected int i_AssetInfoVersion;
        protected bool b_AssetAvailable;
        protected bool b_LowResAssetAvailable; 
        protected bool b_Downloading;
        protected BitmapImage m_Thumbnail;
        /// <summary>
        /// Download progress in bytes, set through DownloadSize and DownloadAmount. The start time
        /// is compared with DateTime.UtcNow, so it must be set in UTC.
        /// </summary>
        int i_TotalDownloadSize;
        int i_AmountDownloaded;
        DateTime dt_DownloadStartTime = DateTime.MinValue;
        
        public string ID { get { return s_ID; } }
        public string Name { get { return s_Name; } set { s_Name = value; } } 
        public string Description { get { return s_Description; } set { s_Description = value; } } 
        public string GroupName { get { return s_GroupName; } }
        public string AssetFilePath { get { return s_AssetFilePath; } } 
        public string ThumbnailPath { get { return s_ThumbnailPath ; } } 
        public string LowResAssetFilePath { get { return s_LowResAssetFilePath; } } 
        public string ThumbnailURL { get { return s_ThumbnailURL; } set { s_ThumbnailURL = value; } }
        public string AssetURL { get { return s_AssetURL; } set { s_AssetURL = value; } } 
        public string Extension { get { return s_Extension; } set { s_Extension = value; } } 
        public string AssetData { get { return s_AssetData; } set { s_AssetData = value; } }
        public int Popularity { get { return i_Popularity; } set { i_Popularity = value; } } 
        public int AssetSize { get { return i_AssetSize;  }  set { i_AssetSize = value; } } 
        public AssetType Type { get { return m_AssetType; } }
        public LicenseType LicenseLevel { get { return m_LicenseLevel; } set {m_LicenseLevel = value; } } 
        public PixContentCopyrightType CopyRight { get { return m_Copyright; } set { m_Copyright = value; } } 
        public int AssetDataVersion { get { return i_AssetDataVersion; } set { i_AssetDataVersion = value; } }
        public int AssetThumbVersion { get { return i_AssetThumbVersion; } set { i_AssetThumbVersion = value; } }
        public int AssetInfoVersion { get { return i_AssetInfoVersion; } set { i_AssetInfoVersion = value; } }
        public bool HighResAssetAvialble { get { return b_AssetAvailable; }set { b_AssetAvailable = value; OnPropertyChanged("HighResAssetAvialble"); } }

        /// <summary>
        /// Having the high-res file counts as having the low-res one. The setter changes only the
        /// low-res flag.
        /// </summary>
        public bool LowResAssetAvialble { get { if (b_AssetAvailable) return b_AssetAvailable; else return b_LowResAssetAvailable; }
                    set { b_LowResAssetAvailable = value; OnPropertyChanged("LowResAssetAvialble"); } }
        public bool IsPremium { get { if (m_LicenseLevel == LicenseType.AvailableToPremium) return true; else return false;  } }

        public bool IsDownloading { get { return b_Downloading; } internal set { b_Downloading = value; } }
        public DateTime DownloadStartTime { get { return dt_DownloadStartTime; } internal set { dt_DownloadStartTime = value; } } 
        public int DownloadSize { get { return i_TotalDownloadSize; } internal set { i_TotalDownloadSize = value; OnPropertyChanged("DownloadSize"); OnPropertyChanged("TotalActionSize"); } }
        /// <summary>
        /// One amount update refreshes the completed size, the percentage, the rate and the
        /// remaining-time strings.
        /// </summary>
        public int DownloadAmount { get { return i_AmountDownloaded; } internal set { i_AmountDownloaded = value; OnPropertyChanged("DownloadAmount"); OnPropertyChanged("ActionCompletedSize"); OnPropertyChanged("PercentComplete"); OnPropertyChanged("EstTimeToComplete"); OnPropertyChanged("ProgressRate");  } }


        public BitmapImage Thumbnail 
        { 
            get 
            { 
                // The thumbnail is loaded on first read. If it is still null afterwards, the
                // lookup runs again on the next read.
                if (m_Thumbnail == null) GetThumbnail(); 
                return m_Thumbnail; 
            }
            internal set 
            {
                m_Thumbnail = value;
                OnPropertyChanged("Thumbnail");
            }
          
        } 


        public Asset(XmlElement asset, AssetType assetType, string groupName, string path)
        {
            // With no element, path is taken as the asset's XML file. It is loaded only when it
            // holds exactly one ASSET element; with zero or several, no field is set. If the file
            // is missing, the null element reaches LoadInfo, which throws ArgumentNullException.
            if (asset == null && File.Exists(path))
            {
                XmlDocument xdc1 = new XmlDocument();
                xdc1.Load(path);
                XmlNodeList xnlist = xdc1.GetElementsByTagName("ASSET");
                // Path.GetDirectoryName drops the file name. The separator is added back because
                // every file path below is built by plain concatenation.
                if (xnlist != null && xnlist.Count ==1) 
                    LoadInfo(xnlist[0] as XmlElement, groupName, assetType, Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
            }
            else
                LoadInfo(asset, groupName, assetType, path);
        }
        private void LoadInfo(XmlElement asset, string groupName, AssetType assetType, string dirPath)
        {
            if (asset == null) throw new ArgumentNullException("XMLElement containing the asset is null.");
            s_ID = asset.GetAttribute("id");
            s_Name = asset.GetAttribute("name");
            s_Description = asset.GetAttribute("desc");
            s_GroupName = groupName;
            s_ThumbnailURL = asset.GetAttribute("thumb_url");
            s_AssetURL = asset.GetAttribute("data_url");
            s_Extension = asset.GetAttribute("ext");
            s_Attribution = asset.GetAttribute("attribution");
            s_AssetData = asset.GetAttribute("asset_data");
            // int.Parse throws FormatException when a version attribute is absent, since
            // GetAttribute then returns an empty string. Size and popularity use TryParse and fall
            // back to 0.
            i_AssetInfoVersion = int.Parse(asset.GetAttribute("info_ver"));
            i_AssetThumbVersion = int.Parse(asset.GetAttribute("thumb_ver"));
            i_AssetDataVersion = int.Parse(asset.GetAttribute("data_ver"));
            s_ThumbExt = asset.GetAttribute("thumb_ext");
            // Example: dirPath "assets/", id "42", ext ".png" and thumb_ext ".jpg" give
            // "assets/42_thumb.jpg", "assets/42.png" and "assets/_lr42.png".
            s_ThumbnailPath = dirPath + CheckedFileName(s_ID + "_thumb" + s_ThumbExt);
            s_AssetFilePath = dirPath + CheckedFileName(s_ID + s_Extension);
            s_LowResAssetFilePath = dirPath + "_lr" + s_ID + s_Extension; 
            int.TryParse(asset.GetAttribute("size"), out i_AssetSize);
            int.TryParse(asset.GetAttribute("popularity"), out i_Popularity);
            m_AssetType = assetType;
            switch (asset.GetAttribute("copyright"))
            {
                case ("PublicDomain"):
                    m_Copyright = PixContentCopyrightType.PublicDomain;
                    break;
                case ("CreativeCommons_Attribution"):
                    m_Copyright = PixContentCopyrightType.CreativeCommons_Attribution;
                    break;
                case ("CreativeCommons_Attribution_NoDerivs"):
                    m_Copyright = PixContentCopyrightType.CreativeCommons_Attribution_NoDerivs;
                    break;
                case ("CreativeCommons_Attribution_ShareAlike"):
                    m_Copyright = PixContentCopyrightType.CreativeCommons_Attribution_ShareAlike;
                    break;
                case ("GFDL"):
                    m_Copyright = PixContentCopyrightType.GFDL;
                    break;
            }

            switch (asset.GetAttribute("lic_level"))
            {
                case ("AvailableToAll"):
                    m_LicenseLevel = LicenseType.AvailableToAll;
                    break;
                case ("AvailableToFans"):
                    m_LicenseLevel = LicenseType.AvailableToFans;
                    break;
                case ("AvailableToPremium"):
                    m_LicenseLevel = LicenseType.AvailableToPremium;
                    break;

            }
            // Availability is read from disk only once, here. Later changes come through the
            // setters or SetDownloadComplete.
            if (File.Exists(s_AssetFilePath)) b_AssetAvailable = true;
            if (File.Exists(s_LowResAssetFilePath)) b_LowResAssetAvailable = true;

        }

        /// <summary>
        /// Rejects "." and "..", and any name containing an invalid file-name character such as a
        /// separator, by throwing InvalidDataException. The result therefore names a file directly
        /// inside dirPath.
        /// </summary>
        private static string CheckedFileName(string fileName)
        {
            if (fileName == "." || fileName == ".." || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Asset file name is not a plain file name: " + fileName);
            return fileName;
        }

        /// <summary>
        /// The local file is used when it exists. Otherwise AssetManager is asked to fetch the
        /// thumbnail and its DownloadingThumbnail image is shown meanwhile.
        /// </summary>
        void GetThumbnail()
        {
            if (File.Exists(s_ThumbnailPath)) m_Thumbnail = Utils.ExtractThumbnail(s_ThumbnailPath);
            else 
            { 
                AssetManager.Instance.GetThumbnail(this);
                m_Thumbnail = AssetManager.Instance.DownloadingThumbnail; 
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Exceptions from handlers are swallowed, so a failing subscriber does not abort the
        /// setter that raised the event.
        /// </summary>
        protected void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                var args = new PropertyChangedEventArgs(propName);
                try
                {
                    PropertyChanged(this, args);
                }
                catch { }
            }
        }
        #endregion

        #region IActivityReporter Members

        public string ObjectName
        {
            get { return s_Name; }
        }

        public string ObjectType
        {
            get { return m_AssetType.ToString(); }
        }

        public string ObjectDomain
        {
            get { return ""; }
        }

        public string ActionVerb
        {
            get { return "Downloading"; }
        }

        public string TotalActionSize
        {
            
            get {
                // Integer division truncates to whole KB before formatting, so 1536 bytes gives
                // "1KB".
                if (i_TotalDownloadSize > 0 ) return ((double)(i_TotalDownloadSize/1024 )).ToString("N0") + "KB"; 
                else return "0KB";
            }
        }

        public string ActionCompletedSize
        {
            
            get {
                if (i_AmountDownloaded > 0)
                    return ((double)(i_AmountDownloaded/1024)).ToString("N0") + "KB";
                else return "0KB";
            }
        }
        public string SizeUnits
        {
            get { 
                return "KB";
            }

        }

        public double PercentComplete
        {
            get {
                // Returns a fraction, not a percentage: 512 of 2048 bytes gives 0.25.
                if (i_AmountDownloaded > 0) 
                    return (double)i_AmountDownloaded / (double)i_TotalDownloadSize; 
                else return 0.0; 
            }
        }

        /// <summary>
        /// Holds the last rate computed by ProgressRate. EstTimeToComplete reuses it, so the
        /// estimate is only as fresh as the latest ProgressRate read.
        /// </summary>
        double d_Rate; 
        public string ProgressRate
        {
            get {
                if (i_AmountDownloaded > 0)
                {
                    // This is the average rate since the start: 512000 bytes after 10 seconds is
                    // 500 KB / 10 s, shown as "50.0KBps".
                    TimeSpan dt = DateTime.UtcNow - dt_DownloadStartTime;
                    d_Rate = i_AmountDownloaded/1024.0/ dt.TotalSeconds;
                    return d_Rate.ToString("N1") + "KBps";
                }
                 else return "0KBps"; 
                 
            }
        }

        public string EstTimeToComplete
        {
            
            get {
                if (i_AmountDownloaded>0 && d_Rate > 0.0 )
                {
                    // Example: with 2048000 bytes in total, 1024000 done and a rate of 100 KBps,
                    // 1000 KB remain, which takes 10 seconds and shows as "0min 10sec".
                    double kbRemaining = (double)(i_TotalDownloadSize - i_AmountDownloaded)/1024.0;
                    double seconds = kbRemaining / d_Rate; 
                    TimeSpan timeComplete = TimeSpan.FromSeconds(seconds);
                    // TotalMinutes is truncated to whole minutes, and Seconds supplies the 0–59
                    // remainder.
                    return (int)timeComplete.TotalMinutes + "min " + timeComplete.Seconds + "sec";
                }
                else return "Calculating.."; 
            }
        }

        public event Action<IActivityReporter> ActionComplete;

        /// <summary>
        /// Subscribers run first, then the high-res flag is set. Both availability properties are
        /// raised because LowResAssetAvialble also reads the high-res flag.
        /// </summary>
        internal void SetDownloadComplete()
        {
            lock(this)
            {
                if (ActionComplete != null) ActionComplete(this); 
            }
            b_AssetAvailable = true;
            OnPropertyChanged("HighResAssetAvialble"); 
            OnPropertyChanged("LowResAssetAvialble"); 
        }
        #endregion

        public void DownloadAsset(bool isLowResolution)
        {
            // Only hands the asset and the resolution choice to AssetManager; nothing else is
            // changed here.
            AssetManager.Instance.DownloadAssetAsync(this, isLowResolution);
        }
        public void CancelAction()
        {
            // Only detaches every completion subscriber; this method makes no call to
            // AssetManager.
            ActionComplete = null;
        }

        internal void ThumbNailDownloadComplete()
        {
            // Raises ThumbnailPath rather than Thumbnail, so views bound to the path are the ones
            // that refresh.
            OnPropertyChanged("ThumbnailPath");
        }
    }
}
