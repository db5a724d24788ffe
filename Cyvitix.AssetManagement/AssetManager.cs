/*
 * Keeps a local catalogue of downloadable assets (help panels, window backgrounds and ad groups
 * with their ads) in step with a web server, and fetches their thumbnails, data files and packed
 * archives into an Assets folder under the installation path. Init reads the saved XML asset list,
 * or downloads one, and walks it through ProcessAssetList. That step creates asset objects,
 * compares version numbers against a static dictionary shared by all code here, and queues
 * thumbnail downloads. A long-running thread and up to a configured number of pool threads drain
 * that queue. Data downloads run on request, and every disk write is first checked against the
 * Assets root.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using SevenZip.Compression.LZMA;
using System.Xml;

using Cyvitix.Base;
using System.Collections.ObjectModel;
using System.ComponentModel;


namespace Cyvitix.AssetManagement
{

    #region AssetManager Class

    /// <summary>
    /// Single shared instance reached through Instance; collections it exposes are filled and
    /// changed from worker threads as well as the caller's thread.
    /// </summary>
    public class AssetManager : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Backing delegate for PropertyChanged, combined and removed through the explicit event
        /// accessors below.
        /// </summary>
        PropertyChangedEventHandler PropertyChangedDlgt;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChangedDlgt += value; }
            remove { PropertyChangedDlgt -= value; }
        }
        // PropertyChanged event raiser
        protected void OnPropertyChanged(string propName)
        {
            // Nothing is raised when no handler is subscribed; any exception a handler throws is
            // caught and dropped, so one failing subscriber cannot break the caller.
            if (PropertyChangedDlgt == null) return;

            PropertyChangedEventArgs e =
              new PropertyChangedEventArgs(propName);
            try
            {
                PropertyChangedDlgt(this, e);
            }
            catch (Exception)
            {
                // squashing error notifications
            }
        }

        #endregion  // INotifyPropertyChanged Members

        #region Members

        /// <summary>
        /// Lazily created by Instance under m_Lock, so concurrent first calls still build only one
        /// manager.
        /// </summary>
        static AssetManager m_Singleton = null;
        static object m_Lock = new object();
        /// <summary>
        /// These three collections hold the live asset objects; help panels are keyed by
        /// HelpTopicID, while backgrounds and ad groups are kept in list order.
        /// </summary>
        ObservableCollection<WindowBackground> lst_Backgrounds = new ObservableCollection<WindowBackground>();
        ObservableCollection<AdGroup> lst_AdGroups = new ObservableCollection<AdGroup>();
        Dictionary<String, HelpPanel> m_HelpPanels = new Dictionary<string, HelpPanel>();

        /// <summary>
        /// Version record per asset ID and per group name, both in one key space; it decides on
        /// each list pass whether an entry is new, changed or unchanged.
        /// </summary>
        static Dictionary<string, AssetInfo> m_VersionDictionary = new Dictionary<string, AssetInfo>();
        /// <summary>
        /// FIFO queue of pending thumbnail downloads; items are taken from index 0, and
        /// GetThumbnail pushes urgent ones to the front. Always locked on itself.
        /// </summary>
        static List<ThumbInfo> m_ThumbDownloadList = new List<ThumbInfo>();
        string s_Version = "";

        /// <summary>
        /// Callback shape taking the asset and an error text.
        /// </summary>
        public delegate void AssetDownloadCallback(Asset asset, string errorText);
        
        /// <summary>
        /// Absolute folder ending in a backslash; every path built below is this root plus type,
        /// group and ID parts.
        /// </summary>
        string s_AssetsRoot;
        bool b_Started;
        BitmapImage m_DownloadingThumbnail;
        BitmapImage m_ErrorThumbnail;

        bool b_StencilsPopulated;
        String s_ErrorThumbPath;
        String s_DownloadThumbPath;

        /// <summary>
        /// Number of pool helper threads currently draining the thumbnail queue; raised in
        /// AddToDownloadList and lowered when a helper loop ends.
        /// </summary>
        int i_LiveHelperThreadCount;

        /// <summary>
        /// Eight-byte ASCII markers that open and close a packed asset archive; UnpackAssetFile
        /// searches for both.
        /// </summary>
        static private byte[] INSTALLER_PKG_HEADER_BYTES
            = System.Text.Encoding.ASCII.GetBytes("WVPKGHDR");
        static private byte[] INSTALLER_PKG_TERMINATOR_BYTES
            = System.Text.Encoding.ASCII.GetBytes("WVPKGTRM");

        #endregion //Members
        
        #region Constructor

        /// <summary>
        /// Private so instances come only from Instance; ensures the Assets folder exists and loads
        /// the two placeholder thumbnails shown while downloading or after a failure.
        /// </summary>
        private AssetManager()
        {
            // InstallationPath is concatenated directly, so it must already end with a separator
            // for the folder to land inside it.
            s_AssetsRoot = AppConfig.Instance.InstallationPath + @"Assets\";

            if (!Directory.Exists(s_AssetsRoot))
                Directory.CreateDirectory(s_AssetsRoot);            

            s_ErrorThumbPath = s_AssetsRoot + "ErrorThumb.jpg";
            s_DownloadThumbPath = s_AssetsRoot + "DLThumb.jpg";
            m_ErrorThumbnail = Utils.ExtractThumbnail(s_ErrorThumbPath);
            m_DownloadingThumbnail = Utils.ExtractThumbnail(s_DownloadThumbPath);
        }

        #endregion //Constructor

        #region Properties

        /// <summary>
        /// Double use of m_Lock: the check and the creation happen under one lock, so the
        /// constructor runs at most once.
        /// </summary>
        public static AssetManager Instance
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_Singleton == null)
                    {
                        m_Singleton = new AssetManager();
                    }
                    return m_Singleton;
                    
                }
            }
        }

        /// <summary>
        /// Return the live collections, not copies, so callers see later additions and removals
        /// made by the list processing.
        /// </summary>
        public Dictionary<string, HelpPanel> HelpPanels
        {
            get
            {
                return m_HelpPanels;
            }
        }

        public ObservableCollection<WindowBackground> WindowBkgrounds
        {
            get
            {
                return lst_Backgrounds;
            }
        }

        public ObservableCollection<AdGroup> Ads
        {
            get
            {
                return lst_AdGroups;
            }
        }

        internal BitmapImage DownloadingThumbnail
        {
            get
            {
                return m_DownloadingThumbnail;
            }
        }

        internal BitmapImage ErrorThumbnail
        {
            get
            {
                return m_ErrorThumbnail;
            }
        }

        public string ErrorThumbPath
        {
            get
            {
                return s_ErrorThumbPath;
            }
        }

        public string DownloadThumbPath
        {
            get
            {
                return s_DownloadThumbPath;
            }
        }

        public string CurrentAssetVersion
        {
            get
            {
                return s_Version;
            }
        }


        #endregion //Properties


        #region Class Members

        /// <summary>
        /// Must be called before the queue is served: it sets b_Started, which the thumbnail loop
        /// tests, and then starts that loop.
        /// </summary>
        public void Init()
        {
            b_Started = true;

            // The thumbnail thread starts before the list is processed, so items queued during
            // processing begin downloading at once.
            Thread thumbThread = new Thread(new ThreadStart(GetThumbnails));
            thumbThread.Start();

            String strAssetList = s_AssetsRoot + Defs.ASSET_LIST_FILENAME;

            // Pre-populate list.
            // Asynchronously run Updates and act on news.
            if (File.Exists(strAssetList))
            {
                // A saved list is processed synchronously on the calling thread, so collections
                // are filled on return; the server check is then left to UpdateAssets on the
                // thread pool.
                ProcessAssetList(strAssetList);

                UpdateAssets();
            }
            else
            {
                // With no saved list, the download, processing and cleanup all run synchronously
                // on the calling thread.
                GetAssetList();
            }
        }

        /// <summary>
        /// Thread-pool entry point queued by UpdateAssets; the state argument is not used.
        /// </summary>
        private void GetAssetUpdate(Object state)
        {
            if (CheckNewerAssetVersion())
                GetAssetList();
        }

        /// <summary>
        /// Returns true when the server reports a higher asset version than the saved list, or when
        /// no saved list exists; returns false on any error, after logging it.
        /// </summary>
        private bool CheckNewerAssetVersion()
        {
            try
            {
                HttpWebRequest serverRequest = (HttpWebRequest)WebRequest.Create(Defs.URL_CHECK_SERVER_VERSION);
                serverRequest.Method = "GET";
                int serverAssetVersion = 0;

                using (WebResponse serverResponse = serverRequest.GetResponse())
                {
                    // The version travels in a response header, not the body; a missing header
                    // leaves the value at 0, which is never newer than a saved list.
                    String serverVersion = serverResponse.Headers["SERVER_ASSET_VERSION"];
                    if (serverVersion != null)
                    {
                        serverAssetVersion = int.Parse(serverVersion);
                    }
                }

                // set the last update check to now.
                AppConfig.Instance.LastAssetUpdateCheckAt = DateTime.UtcNow;

                // update assets if current version is older
                String strAssetList = s_AssetsRoot + Defs.ASSET_LIST_FILENAME;

                if (File.Exists(strAssetList))
                {
                    // s_Version holds the version attribute read by ProcessAssetList. Example:
                    // local "11" and header "12" give 12 > 11, so true; equal values give false.
                    int currentAssetVersion = int.Parse(s_Version);
                    if (serverAssetVersion > currentAssetVersion)
                    {
                        return true;
                    }
                }
                else
                {
                    // No list on disk means the server copy is always wanted, whatever its
                    // version.
                    return true;
                }
            }
            catch (Exception err)
            {
                AppConfig.Instance.LogError(err, s_Version);
            }

            return false;
        }

        /// <summary>
        /// Downloads the full asset list, saves it over the local copy, processes it and then
        /// prunes anything it no longer names; every failure is logged and leaves the old state in
        /// place.
        /// </summary>
        private void GetAssetList()
        {
            WebResponse assetListResponse = null;

            try
            {
                HttpWebRequest assetListRequest = (HttpWebRequest)WebRequest.Create(Defs.URL_GET_LATEST_ASSET_LIST);
                assetListRequest.Method = "GET";
                assetListResponse = assetListRequest.GetResponse();
                // The server signals failure with an ERR_CODE header rather than an HTTP error, so
                // any value here ends the update before the local list is touched.
                String errCode = assetListResponse.Headers["ERR_CODE"];

                if (errCode != null)
                {
                    AppConfig.Instance.WriteLog("ERROR: Downloading Asset List - " + errCode);
                    return;
                }

                String assetList = s_AssetsRoot + Defs.ASSET_LIST_FILENAME;

                // Copy Data
                int fileSize = (int)assetListResponse.ContentLength,
                download = 0;
                byte[] fileData = new byte[fileSize];

                // A zero or unknown content length stops here, leaving the saved list unchanged.
                if (fileSize <= 0)
                {
                    AppConfig.Instance.WriteLog("ERROR: - server error returning AssetList. Content Length is zero.");
                    return;
                }

                Stream srcStream = assetListResponse.GetResponseStream();
                int read;

                // Read may return fewer bytes than asked, so the loop keeps the offset; a
                // zero-byte read before fileSize bytes arrive means the stream ended early and
                // aborts the update.
                while (download < fileSize)
                {
                    read = srcStream.Read(fileData, download, fileSize - download);
                    if (read == 0) throw new EndOfStreamException();
                    download += read;
                }

                srcStream.Close();

                FileStream fs = File.Create(assetList);
                fs.Write(fileData, 0, fileData.Length);
                fs.Close();
                assetListResponse.Close();

                // Order matters: processing adds new and changed entries first, then
                // RemoveObsoleteAssets reloads the same saved file to drop entries it no longer
                // lists.
                ProcessAssetList(assetList);
                RemoveObsoleteAssets();
            }
            catch (Exception err)
            {
                AppConfig.Instance.LogError(err, s_Version);
            }
            finally
            {
                if (assetListResponse != null)
                    assetListResponse.Close();
            }
        }

        /// <summary>
        /// Walks every ASSET_TYPE element, handling grouped assets through ASSET_GROUP children and
        /// ungrouped ones directly; the local version is taken from the root element first.
        /// </summary>
        private void ProcessAssetList(String assetListPath)
        {
            // Get local version
            XmlDocument doc = new XmlDocument();
            doc.Load(assetListPath);
            // A missing attribute yields an empty string, which later makes int.Parse in
            // CheckNewerAssetVersion throw and be logged.
            s_Version = doc.DocumentElement.GetAttribute("version");

            // Processing the list.
            XmlNodeList assetTypeNodeList = doc.GetElementsByTagName("ASSET_TYPE");

            foreach (XmlElement xe in assetTypeNodeList)
            {
                // Type names not in GetAssetType map to Unknown, whose assets are created by none
                // of the switches below.
                AssetType ptype = GetAssetType(xe.GetAttribute("name"));
                String parentDir = s_AssetsRoot + GetAssetTypeDirName(ptype);
                XmlNodeList groupNodeList = xe.GetElementsByTagName("ASSET_GROUP");

                // GetElementsByTagName searches all descendants, so a type that has any
                // ASSET_GROUP takes this branch and its assets are reached only through their
                // groups.
                if (groupNodeList != null && groupNodeList.Count > 0)
                {
                    foreach (XmlElement group in groupNodeList)
                    {
                        try
                        {
                            String groupName = group.GetAttribute("name");

                            // The group is handled before its assets, so an ad group exists in
                            // lst_AdGroups when GenerateAsset looks it up to attach ads; an
                            // exception skips the rest of that group only.
                            ProcessAssetGroup(parentDir + groupName + @"\", groupName, group, ptype);
                            XmlNodeList assetList = group.GetElementsByTagName("ASSET");

                            foreach (XmlElement asset in assetList)
                            {
                                ProcessAsset(asset, ptype, groupName, parentDir);
                            }
                        }
                        catch (Exception err)
                        {
                            AppConfig.Instance.LogError(err, s_Version);
                        }
                    }
                }
                else
                {
                    // Ungrouped assets are processed one by one; a failure skips just that asset
                    // without logging.
                    XmlNodeList assetList = xe.GetElementsByTagName("ASSET");
                    foreach (XmlElement asset in assetList)
                    {
                        try
                        {
                            ProcessAsset(asset, ptype, "", parentDir);
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a group on first sight, otherwise refreshes its info when info_ver rises and
        /// queues its thumbnail when thumb_ver rises.
        /// </summary>
        private void ProcessAssetGroup(String dirPath, String groupName, XmlElement group, AssetType assetType)
        {
            int info_ver = int.Parse(group.GetAttribute("info_ver"));
            int thumb_ver = int.Parse(group.GetAttribute("thumb_ver"));

            // Group names share m_VersionDictionary with asset IDs.
            if (m_VersionDictionary.ContainsKey(groupName))
            {
                AssetInfo assetInfo = m_VersionDictionary[groupName];

                // The replacement record takes the incoming thumb_ver, so the thumbnail check just
                // below compares equal values and queues nothing on the same pass.
                if (info_ver > assetInfo.InfoVersion)
                {
                    assetInfo = new AssetInfo(groupName, info_ver, thumb_ver, 0);
                    lock (m_VersionDictionary)
                        m_VersionDictionary[groupName] = assetInfo;

                    UpdateUILists(group, assetType, groupName, groupName, true);
                }

                // Example: stored ThumbVersion 2 and thumb_ver 3 queue a download to dirPath +
                // name + "_thumb" + thumb_ext.
                if (thumb_ver > assetInfo.ThumbVersion)
                {
                    String ext = group.GetAttribute("thumb_ext");
                    String path = dirPath + groupName + "_thumb" + ext;
                    String url = group.GetAttribute("thumb_url");
                    AddToDownloadList(groupName, groupName, assetType, path, url, thumb_ver, null);
                }
            }
            else
            {
                CreateAssetGroup(group, groupName, assetType, dirPath);
            }
        }

        /// <summary>
        /// Handles one ASSET element: unknown IDs are generated, known ones are updated by the
        /// first version that rose, checked in the order info, thumbnail, data.
        /// </summary>
        private void ProcessAsset(XmlElement asset, AssetType assetType, String groupName, String dirPath)
        {
            String id = asset.GetAttribute("id");
            int info_ver = int.Parse(asset.GetAttribute("info_ver"));
            int thumb_ver = int.Parse(asset.GetAttribute("thumb_ver"));
            int data_ver = int.Parse(asset.GetAttribute("data_ver"));

            // Grouped assets live one folder deeper, named after the group.
            if (groupName != null && groupName != "")
                dirPath += groupName + @"\";

            // Key lookup is case-sensitive, unlike RemoveThumbDownload's comparison.
            if (m_VersionDictionary.ContainsKey(id))
            {
                AssetInfo assetInfo = m_VersionDictionary[id];

                // An info rise stores all three new versions at once and rewrites the object's
                // fields, so no thumbnail or data work happens for it on this pass.
                if (info_ver > assetInfo.InfoVersion)
                {
                    assetInfo = new AssetInfo(id, info_ver, thumb_ver, data_ver);
                    lock (m_VersionDictionary)
                        m_VersionDictionary[id] = assetInfo;

                    UpdateUILists(asset, assetType, groupName, id, false);
                }
                else if (thumb_ver > assetInfo.ThumbVersion)
                {
                    // Only reached when info_ver did not rise; the new version is recorded by
                    // DownloadThumbnail after the file is written.
                    String ext = asset.GetAttribute("thumb_ext");
                    String path = dirPath + id + "_thumb" + ext;
                    String url = asset.GetAttribute("thumb_url");
                    AddToDownloadList(id, groupName, assetType, path, url, thumb_ver, null);
                }
                else if (data_ver > assetInfo.ContentVersion)
                {
                    // Redownload file.                    
                    String ext = asset.GetAttribute("ext");
                    // A rise in data_ver only deletes the local data file; a new copy is fetched
                    // when DownloadAsset is next called, and ContentVersion is not changed here.
                    String path = dirPath + id + ext;

                    // The read-only flag set by DownloadAsset is cleared first, since a read-only
                    // file cannot be deleted; any failure is ignored.
                    if (File.Exists(path))
                    {
                        try
                        {
                            File.SetAttributes(path, FileAttributes.Normal);
                            File.Delete(path);
                        }
                        catch
                        { 
                        }
                    }
                }
            }
            else
            {
                GenerateAsset(assetType, groupName, asset, dirPath);
            }
        }

        /// <summary>
        /// Builds a new group object, queues its thumbnail when missing and records its versions;
        /// only Ads groups are built by the switch.
        /// </summary>
        private void CreateAssetGroup(XmlElement group, String groupName, AssetType assetType, String dirPath)
        {
            AssetGroup assetGroup = null;

            // Group names come from the server list, so a name containing ".." could point outside
            // the Assets folder; such groups are refused by throwing.
            if (!IsUnderAssetsRoot(dirPath))
                throw new IOException("Asset group folder lies outside the assets folder: " + groupName);

            switch (assetType)
            {
                case AssetType.Ads:
                    assetGroup = new AdGroup(group, dirPath);
                    lst_AdGroups.Add(assetGroup as AdGroup);
                    break;
            }

            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            // The thumbnail is queued only when no file exists on disk.
            if (!File.Exists(assetGroup.ThumbnailPath))
            {
                AddToDownloadList(assetGroup.Name, groupName, assetType, assetGroup.ThumbnailPath, assetGroup.ThumbnailURL, assetGroup.ThumbVersion, assetGroup);
            }

            AssetInfo info = new AssetInfo(assetGroup.Name, assetGroup.InfoVersion, assetGroup.ThumbVersion, 0);
            // Add, not the indexer, so a second group with the same name throws; ProcessAssetGroup
            // calls this only for names not yet recorded.
            lock (m_VersionDictionary)
                m_VersionDictionary.Add(groupName, info);
        }

        /// <summary>
        /// Builds the right object for the asset type, files it into the matching collection,
        /// queues a missing thumbnail and records its three versions.
        /// </summary>
        private void GenerateAsset(AssetType assetType, String groupName, XmlElement asset, String parentDir)
        {
            Asset newAsset = null;

            if (!IsUnderAssetsRoot(parentDir))
                throw new IOException("Asset folder lies outside the assets folder: " + groupName);

            // Each constructor reads its own attributes from the XML element; help panels are
            // keyed by HelpTopicID, so a duplicate topic makes Dictionary.Add throw.
            switch (assetType)
            {
                case AssetType.HelpPanels:
                    newAsset = new HelpPanel(asset, assetType, groupName, parentDir);
                    HelpPanel helpPanel = newAsset as HelpPanel;
                    m_HelpPanels.Add(helpPanel.HelpTopicID, helpPanel);
                    break;

                case AssetType.Backgrounds:
                    newAsset = new WindowBackground(asset, assetType, groupName, parentDir);
                    WindowBackground bkg = newAsset as WindowBackground;
                    lst_Backgrounds.Add(bkg);
                    break;

                // Ads attach to the already built group whose Name equals the group name, compared
                // case-sensitively.
                case AssetType.Ads:
                    newAsset = new Ad(asset, assetType, groupName, parentDir);
                    AdGroup adGrp = null;

                    foreach (AdGroup group in lst_AdGroups)
                    {
                        if (group.Name == groupName)
                        {
                            adGrp = group;
                            break;
                        }
                    }

                    // An ad whose group is not in the list is still recorded in the version
                    // dictionary but belongs to no collection.
                    if (adGrp != null)
                        adGrp.AddAd(newAsset as Ad);

                    break;
            }

            if (!Directory.Exists(parentDir))
                Directory.CreateDirectory(parentDir);

            // Thumbnails already on disk are reused, so only missing ones go to the download
            // queue.
            if (!File.Exists(newAsset.ThumbnailPath))
            {
                 AddToDownloadList(newAsset.ID, groupName, assetType, newAsset.ThumbnailPath, newAsset.ThumbnailURL, newAsset.AssetThumbVersion, newAsset);
            }

            AssetInfo info = new AssetInfo(newAsset.ID, newAsset.AssetInfoVersion,
                    newAsset.AssetThumbVersion, newAsset.AssetDataVersion);
            // The indexer overwrites any earlier record for the same ID, whereas CreateAssetGroup
            // uses Add.
            lock (m_VersionDictionary)
                m_VersionDictionary[newAsset.ID] = info;
        }

        /// <summary>
        /// Queues a thumbnail and may start a pool helper thread; tag is the object notified when
        /// its download finishes.
        /// </summary>
        private void AddToDownloadList(String id, String group, AssetType type, String thumbPath, String thumbUrl, int thumbVer, Object tag)
        {
            ThumbInfo assetInfo = new ThumbInfo(id, group, type, thumbPath, thumbUrl, thumbVer);
            if (tag != null) assetInfo.Tag = tag;     

            int downloadCount = 0;

            lock (m_ThumbDownloadList)
            {
                m_ThumbDownloadList.Add(assetInfo);
                downloadCount = m_ThumbDownloadList.Count;
            }

            // Example: with more items queued than the start threshold and fewer live helpers than
            // the maximum, one more helper is queued; the count is read and raised outside any
            // lock.
            if (downloadCount > Defs.THUMB_THREAD_START_HELPER_ITEM_COUNT &&
                i_LiveHelperThreadCount < Defs.MAX_DOWNLOAD_HELPER_THREADS)
            {
                ++i_LiveHelperThreadCount;
                ThreadPool.QueueUserWorkItem(new WaitCallback(HelperThreadRun));
            }
        }

        /// <summary>
        /// Long-running loop on its own thread until ShutDown clears b_Started; it takes the oldest
        /// item, downloads it, and hands the result to the tagged asset or group.
        /// </summary>
        private void GetThumbnails()
        {
            while (b_Started)
            {
                ThumbInfo aInfo = null;

                try
                {
                    // The item is removed under the lock and downloaded outside it, so other
                    // threads can keep queuing meanwhile.
                    lock (m_ThumbDownloadList)
                    {
                        if (m_ThumbDownloadList.Count > 0)
                        {
                            aInfo = m_ThumbDownloadList[0];
                            m_ThumbDownloadList.RemoveAt(0);
                        }
                    }

                    // An empty queue sleeps for the configured interval before polling again.
                    if (aInfo == null)
                    {
                        Thread.Sleep(Defs.THUMB_DOWNLOAD_THREAD_SLEEP);
                        continue;
                    }

                    DownloadThumbnail(aInfo.AssetType, aInfo.AssetGroup, aInfo.ID,
                        Path.GetExtension(aInfo.ThumbnailPath), aInfo.ThumbnailPath,
                        aInfo.ThumbVersion);

                    // Assets get either the downloaded image or the error placeholder, so a failed
                    // fetch still leaves them with a thumbnail.
                    if (aInfo.Tag is Asset)
                    {
                        Asset asset = aInfo.Tag as Asset;
                        asset.ThumbNailDownloadComplete();

                        if (File.Exists(asset.ThumbnailPath))
                        {
                            asset.Thumbnail = Utils.ExtractThumbnail(aInfo.ThumbnailPath);
                        }
                        else
                        {
                            asset.Thumbnail = m_ErrorThumbnail;
                        }
                    }
                    else if (aInfo.Tag is AssetGroup)
                    {
                        AssetGroup group = aInfo.Tag as AssetGroup;
                        group.ThumbNailDownloadComplete();
                    }

                    // Sleep(0) gives up the rest of the time slice between downloads.
                    Thread.Sleep(0);
                }
                catch   // anything. Live server may not exist. stick it out.
                {
                }
            }
        }

        /// <summary>
        /// Removes the first queued thumbnail with the given ID, compared case-insensitively; later
        /// duplicates stay queued.
        /// </summary>
        internal void RemoveThumbDownload(String assetID)
        {
            ThumbInfo tInfo = null;
            // Lower-casing both sides makes "Bkg01" match "bkg01".
            string ID = assetID.ToLowerInvariant();

            lock (m_ThumbDownloadList)
            {
                foreach (ThumbInfo info in m_ThumbDownloadList)
                {
                    if (info.ID.ToLowerInvariant() == ID)
                    {
                        tInfo = info;
                        break;
                    }
                }

                if (tInfo != null)
                {
                    m_ThumbDownloadList.Remove(tInfo);
                }
            }
        }

        /// <summary>
        /// Fetches one thumbnail and writes it to thumbPath, then records thumbVersion in
        /// m_VersionDictionary for that ID.
        /// </summary>
        private void DownloadThumbnail(AssetType assetType, String assetGroup,
            String id, String ext, String thumbPath, int thumbVersion)
        {
            // Paths outside the Assets root are skipped before any request is made.
            if (!IsUnderAssetsRoot(thumbPath))
            {
                return;
            }

            HttpWebRequest thumbRequest = (HttpWebRequest)WebRequest.Create(Defs.URL_GET_ASSET_THUMB);
            thumbRequest.Method = "GET";
            thumbRequest.Headers.Add("ASSET_TYPE", assetType.ToString());
            thumbRequest.Headers.Add("ASSET_GROUP", assetGroup);
            thumbRequest.Headers.Add("ASSET_ID", id);
            thumbRequest.Headers.Add("THUMB_EXT", ext);

            // A network failure here throws straight to the caller's catch, before the try/finally
            // begins.
            WebResponse thumbResponse = thumbRequest.GetResponse();

            try
            {
                String errCode = thumbResponse.Headers["ERR_CODE"];

                // An ERR_CODE header returns early; the finally still closes the response, and the
                // version record below is not updated.
                if (errCode != null)
                {
                    return;
                }

                // Copy Data
                int fileSize = (int)thumbResponse.ContentLength,
                download = 0;
                // The whole image is buffered in memory before any file is created.
                byte[] fileData = new byte[fileSize];

                Stream srcStream = thumbResponse.GetResponseStream();
                int read;

                // Loops on partial reads until ContentLength bytes arrive; a zero-byte read before
                // that throws.
                while (download < fileSize)
                {
                    read = srcStream.Read(fileData, download, fileSize - download);
                    if (read == 0) throw new EndOfStreamException();
                    download += read;
                }
                srcStream.Close();

                FileStream fs = File.Create(thumbPath);
                fs.Write(fileData, 0, fileData.Length);
                fs.Close();
            }
            finally
            {
                thumbResponse.Close();
            }

            // Update Version list
            lock (m_VersionDictionary)
            {
                // The ID must already be recorded; info and content versions are carried over and
                // only the thumbnail version changes.
                AssetInfo assetInfo = m_VersionDictionary[id];
                m_VersionDictionary[id] = new AssetInfo(id, assetInfo.InfoVersion, thumbVersion, assetInfo.ContentVersion);
            }
        }
        
        /// <summary>
        /// Moves an asset's thumbnail to the front of the queue so it downloads next.
        /// </summary>
        internal void GetThumbnail(Asset asset)
        {
            // Add to download at top of list.
            ThumbInfo tInfo = new ThumbInfo(asset.ID, asset.GroupName, asset.Type, asset.ThumbnailPath, asset.ThumbnailURL, asset.AssetThumbVersion);
            tInfo.Tag = asset;

            // Any older entry for this ID is dropped first, so the asset is queued only once.
            RemoveThumbDownload(asset.ID);

            lock (m_ThumbDownloadList)
            {
                // Inserting at index 0 lets the next loop pass take this item ahead of the rest.
                m_ThumbDownloadList.Insert(0, tInfo);
            }
        }

        /// <summary>
        /// Pool worker that drains the queue until it is empty, then lowers the live helper count
        /// and ends.
        /// </summary>
        private void HelperThreadRun(Object state)
        {
            int downloadCount = 0;

            lock (m_ThumbDownloadList)
            {
                downloadCount = m_ThumbDownloadList.Count;
            }

            // downloadCount is refreshed under the lock on each pass, so the loop ends once a pass
            // finds no items.
            while (downloadCount > 0)
            {
                ThumbInfo tInfo = null;

                try
                {
                    lock (m_ThumbDownloadList)
                    {
                        downloadCount = m_ThumbDownloadList.Count;

                        if (downloadCount > 0)
                        {
                            tInfo = m_ThumbDownloadList[0];
                            m_ThumbDownloadList.RemoveAt(0);
                        }
                    }

                    if (tInfo == null)
                    {
                        Thread.Sleep(Defs.THUMB_DOWNLOAD_THREAD_SLEEP);
                        continue;
                    }

                    DownloadThumbnail(tInfo.AssetType, tInfo.AssetGroup, tInfo.ID,
                        Path.GetExtension(tInfo.ThumbnailPath), tInfo.ThumbnailPath,
                        tInfo.ThumbVersion);

                    if (tInfo.Tag is Asset)
                    {
                        Asset asset = tInfo.Tag as Asset; 
                        asset.ThumbNailDownloadComplete();

                        if (File.Exists(asset.ThumbnailPath))
                        {
                            asset.Thumbnail = Utils.ExtractThumbnail(tInfo.ThumbnailPath);
                        }
                        else
                        {
                            asset.Thumbnail = m_ErrorThumbnail;
                        }
                    }
                    else if (tInfo.Tag is AssetGroup)
                    {
                        AssetGroup group = tInfo.Tag as AssetGroup;
                        group.ThumbNailDownloadComplete();
                    }

                    Thread.Sleep(0);
                }
                catch   // anything. Live server may not exist. stick it out.
                {
                    // A failed item goes back on the end of the queue, so it is retried after the
                    // rest, possibly by another thread.
                    if (tInfo != null)
                    {
                        lock (m_ThumbDownloadList)
                        {
                            m_ThumbDownloadList.Add(tInfo);
                        }
                    }
                }
            }

            // Decremented outside any lock, mirroring the increment in AddToDownloadList.
            --i_LiveHelperThreadCount;
        }

        /// <summary>
        /// Routes a changed entry either to the group refresh or to the asset refresh.
        /// </summary>
        private void UpdateUILists(XmlElement xe, AssetType assetType, String groupName, String id, bool groupInfo)
        {
            if (groupInfo)
            {
                UpdateGroupLists(id, assetType, xe);
                return;
            }

            UpdateAssetLists(id, assetType, groupName, xe);
        }

        /// <summary>
        /// Finds the existing object and rewrites its fields from the element under a lock on that
        /// object.
        /// </summary>
        private void UpdateAssetLists(String id, AssetType assetType, String groupName, XmlElement xe)
        {
            Asset asset = GetAssetObject(assetType, groupName, id);

            // GetAttribute returns an empty string for missing attributes, so any absent numeric
            // attribute makes int.Parse throw, aborting the refresh midway.
            lock (asset)
            {
                asset.Name = xe.GetAttribute("name");
                asset.Description = xe.GetAttribute("desc");
                asset.ThumbnailURL = xe.GetAttribute("thumb_url");
                asset.AssetURL = xe.GetAttribute("data_url");
                asset.Extension = xe.GetAttribute("ext");
                asset.AssetData = xe.GetAttribute("asset_data");
                asset.AssetInfoVersion = int.Parse(xe.GetAttribute("info_ver"));
                asset.AssetThumbVersion = int.Parse(xe.GetAttribute("thumb_ver"));
                asset.AssetDataVersion = int.Parse(xe.GetAttribute("data_ver"));
                asset.AssetSize = int.Parse(xe.GetAttribute("size"));
                asset.Popularity = int.Parse(xe.GetAttribute("popularity"));

                switch (xe.GetAttribute("copyright"))
                {
                    case "PublicDomain":
                        asset.CopyRight = PixContentCopyrightType.PublicDomain;
                        break;
                    case "CreativeCommons_Attribution":
                        asset.CopyRight = PixContentCopyrightType.CreativeCommons_Attribution;
                        break;
                    case "CreativeCommons_Attribution_NoDerivs":
                        asset.CopyRight = PixContentCopyrightType.CreativeCommons_Attribution_NoDerivs;
                        break;
                    case "CreativeCommons_Attribution_ShareAlike":
                        asset.CopyRight = PixContentCopyrightType.CreativeCommons_Attribution_ShareAlike;
                        break;
                    case "GFDL":
                        asset.CopyRight = PixContentCopyrightType.GFDL;
                        break;
                }

                switch (xe.GetAttribute("lic_level"))
                {
                    case "AvailableToAll":
                        asset.LicenseLevel = LicenseType.AvailableToAll;
                        break;
                    case "AvailableToFans":
                        asset.LicenseLevel = LicenseType.AvailableToFans;
                        break;
                    case "AvailableToPremium":
                        asset.LicenseLevel = LicenseType.AvailableToPremium;
                        break;
                }
            }
        }

        /// <summary>
        /// Only Ads groups are refreshed; the group is matched by Name against id.
        /// </summary>
        private void UpdateGroupLists(String id, AssetType assetType, XmlElement group)
        {
            switch (assetType)
            {
                case AssetType.Ads:
                    lock (lst_AdGroups)
                    {
                        foreach (AdGroup aG in lst_AdGroups)
                        {
                            if (aG.Name == id)
                            {
                                aG.Description = group.GetAttribute("desc");
                                aG.InfoVersion = int.Parse(group.GetAttribute("info_ver"));
                                aG.ThumbVersion = int.Parse(group.GetAttribute("thumb_ver"));
                                aG.ThumbnailURL = group.GetAttribute("thumb_url");
                                break;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Drops every help panel, background, ad group and ad whose ID or name no longer appears
        /// in the saved list, deleting their files as well.
        /// </summary>
        private void RemoveObsoleteAssets()
        {
            List<AssetGroup> grps = new List<AssetGroup>();
            List<Asset> assets = new List<Asset>();
            // Used as a set of names: both ASSET IDs and ASSET_GROUP names go into one dictionary,
            // key and value the same.
            Dictionary<string, string> listedNames = new Dictionary<string, string>();

            // Everything the saved list still names.
            XmlDocument doc = new XmlDocument();
            doc.Load(s_AssetsRoot + Defs.ASSET_LIST_FILENAME);
            foreach (XmlElement xe in doc.GetElementsByTagName("ASSET"))
                listedNames[xe.GetAttribute("id")] = xe.GetAttribute("id");
            foreach (XmlElement xe in doc.GetElementsByTagName("ASSET_GROUP"))
                listedNames[xe.GetAttribute("name")] = xe.GetAttribute("name");

            assets.Clear();
            lock (m_HelpPanels)
            {
                foreach (HelpPanel h in m_HelpPanels.Values)
                {
                    // Panels are matched by ID but removed by HelpTopicID, their dictionary key.
                    if (!listedNames.ContainsKey(h.ID))
                        assets.Add(h);
                }
            }
            // Removal happens after the scan, because a collection cannot change while it is being
            // enumerated.
            foreach (HelpPanel h in assets)
            {
                m_HelpPanels.Remove(h.HelpTopicID);
                DeleteAssetDataFromDisk(h);
            }

            assets.Clear();
            lock (lst_Backgrounds)
            {
                foreach (WindowBackground b in lst_Backgrounds)
                {
                    if (!listedNames.ContainsKey(b.ID))
                        assets.Add(b);
                }
            }
            foreach (WindowBackground b in assets)
            {
                lst_Backgrounds.Remove(b);
                DeleteAssetDataFromDisk(b);
            }

            grps.Clear();
            lock (lst_AdGroups)
            {
                foreach (AdGroup g in lst_AdGroups)
                {
                    if (!listedNames.ContainsKey(g.Name))
                        grps.Add(g);
                }
            }
            foreach (AdGroup g in grps)
            {
                lst_AdGroups.Remove(g);
                // A dropped group loses its whole folder, taken from its thumbnail path, so all
                // its ads' files go with it.
                DeleteGroupDataFromDisk(Path.GetDirectoryName(g.ThumbnailPath));
            }

            // Ads that a remaining group no longer holds.
            lock (lst_AdGroups)
            {
                foreach (AdGroup g in lst_AdGroups)
                {
                    assets.Clear();
                    // Within groups that remain, ads not listed anymore are collected first and
                    // then removed through RemoveAd.
                    lock (g.Ads)
                    {
                        foreach (Ad a in g.Ads)
                        {
                            if (!listedNames.ContainsKey(a.ID))
                                assets.Add(a);
                        }
                    }
                    foreach (Ad a in assets)
                    {
                        g.RemoveAd(a.ID);
                        DeleteAssetDataFromDisk(a);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the data file, the thumbnail and an ID.xml file beside the data file.
        /// </summary>
        private void DeleteAssetDataFromDisk(Asset pa)
        {
            //assetinfo & thumb
            Utils.DeleteFile(pa.AssetFilePath);
            Utils.DeleteFile(pa.ThumbnailPath);

            String assetDir = Path.GetDirectoryName(pa.AssetFilePath) + @"\";

            //xml
            Utils.DeleteFile(assetDir + pa.ID + ".xml");
        }

        /// <summary>
        /// Deletes a folder through Utils.DeleteDir.
        /// </summary>
        private void DeleteGroupDataFromDisk(String path)
        {
            Utils.DeleteDir(path);
        }

        /// <summary>
        /// Fetches an asset's data synchronously, writes it read-only inside the Assets root,
        /// unpacks ".ppa" archives and marks the matching resolution as available; errors are
        /// logged.
        /// </summary>
        private void DownloadAsset(Asset asset, bool lowRes)
        {
            if (asset == null)
                return;

            {
                // A call for an asset that is already downloading returns at once instead of
                // starting a second transfer.
                if (asset.IsDownloading)
                {
                    return;
                }

                asset.IsDownloading = true;
                WebResponse downResponse = null;
                
                try
                {
                    HttpWebRequest customRequest = (HttpWebRequest)WebRequest.Create(Defs.URL_GET_ASSET);
                    customRequest.Method = "GET";
                    customRequest.Headers.Add("ASSET_TYPE", asset.Type.ToString());
                    customRequest.Headers.Add("ASSET_GROUP", asset.GroupName);
                    customRequest.Headers.Add("ASSET_ID", asset.ID);
                    customRequest.Headers.Add("EXT", asset.Extension);
                    
                    // The header asks the server for the low-resolution copy, which is saved to
                    // LowResAssetFilePath.
                    if (lowRes)
                        customRequest.Headers.Add("LOW_RES", "TRUE");

                    asset.DownloadStartTime = DateTime.UtcNow;

                    downResponse = customRequest.GetResponse();
                    int fileSize = (int)downResponse.ContentLength,
                        download = 0,
                        fetch;

                    byte[] fileData = new byte[fileSize];
                    asset.DownloadSize = fileSize;

                    Stream srcStream = downResponse.GetResponseStream();

                    // An ERR_CODE response skips the write and leaves the asset not complete; the
                    // finally still clears IsDownloading.
                    if (downResponse.Headers["ERR_CODE"] == null)
                    {
                        while (download < fileSize)
                        {
                            fetch = fileSize - download;
                            // Reads at most 1024 bytes per pass and updates DownloadAmount after
                            // each, so observers can track progress; for example, a 3000-byte file
                            // takes passes of 1024, 1024 and 952.
                            int read = srcStream.Read(fileData, download, fetch > 1024 ? 1024 : fetch);
                            if (read == 0) throw new EndOfStreamException();
                            download += read;

                            asset.DownloadAmount = download;
                        }

                        srcStream.Close();

                        String assetDir = Path.GetDirectoryName(asset.AssetFilePath);
                        String assetPath = lowRes ? asset.LowResAssetFilePath : asset.AssetFilePath;

                        // Both the folder and the file are checked, since the low-res path may
                        // differ from the main path.
                        if (!IsUnderAssetsRoot(assetDir) || !IsUnderAssetsRoot(assetPath))
                        {
                            throw new IOException("Asset path lies outside the assets folder: " + asset.ID);
                        }

                        if (!Directory.Exists(assetDir))
                        {
                            Directory.CreateDirectory(assetDir);
                        }
                        FileStream fs = File.Create(assetPath);
                        fs.Write(fileData, 0, fileData.Length);
                        fs.Close();

                        // make the file read-only
                        File.SetAttributes(assetPath, FileAttributes.ReadOnly);

                        // Packed archives are expanded into a subfolder named after the asset ID
                        // once the archive file is on disk.
                        if (asset.Extension == ".ppa")
                        {
                            UnpackAssetFile(asset, lowRes);
                        }

                        if (lowRes)
                            asset.LowResAssetAvialble = true;
                        else
                            asset.HighResAssetAvialble = true;
                        
                        asset.SetDownloadComplete();
                    }
                }
                catch (Exception err)
                {
                    AppConfig.Instance.LogError(err, s_Version);
                }
                finally
                {
                    if (downResponse != null)
                        downResponse.Close();
                    asset.IsDownloading = false;
                }
            }
        }

        /// <summary>
        /// Reads a packed archive: finds the trailing terminator, follows its pointer to the
        /// header, reads the file table, decompresses the LZMA block and writes each file into a
        /// folder named after the asset ID. Returns false on any failure.
        /// </summary>
        public bool UnpackAssetFile(Asset asset, bool lowRes = false)
        {
            FileStream fs = null;

            try
            {
                // InstallerPackage file structure
                // Bytes 0-7: 'WVPKGHDR'
                // Bytes 8-11: LZMA File Size
                // Bytes 12-15: File Count
                // Bytes 16-19: Version (Major.Minor.Revision.Build)

                // Individual file description entries begin
                // Bytes 20-23: Filename text size
                // Bytes 24+: Filename text (ASCII)
                // Bytes #-#: File Size

                // LZMA compressed data written here.

                // Terminator bytes
                // Bytes x: 'WVPKGTRM'
                // Bytes x+8: Pointer to 'WVPKGHDR' header start.



                String assetPath = lowRes ? asset.LowResAssetFilePath : asset.AssetFilePath;

                byte[] headerInfo = new byte[4];

                // ensure we have a valid file
                if (!File.Exists(assetPath))
                {
                    return false;
                }

                fs = File.OpenRead(assetPath);

                fs.Read(headerInfo, 0, 4);

                int lzmaFileSize = 0;       // Bytes 8-11
                int fileCount = 0;          // Bytes 12-15
                byte[] ver = new byte[4];  // Bytes 16-19

                byte[] terminatorBytes = new byte[4];
                int pointerLoc = -1;
                int terminatorLength = INSTALLER_PKG_TERMINATOR_BYTES.Length;
                int fourPass = (2 * terminatorLength);
                byte[] terminatorBuffer = new byte[fourPass];

                // The last 16 bytes are read and searched for the 8-byte terminator, so a small
                // trailer after it is tolerated.
                fs.Seek(-fourPass, SeekOrigin.End);
                fs.Read(terminatorBuffer, 0, fourPass);

                // Example: an archive ending in the terminator and a 4-byte pointer puts the
                // terminator at buffer offset 4, and the pointer is read from offsets 12 to 15.
                for (int i = 0; i < fourPass - terminatorLength; ++i)
                {
                    bool isFound = true;
                    for (int ic = 0; ic < terminatorLength; ++ic)
                    {
                        if (terminatorBuffer[i + ic] !=
                            INSTALLER_PKG_TERMINATOR_BYTES[ic])
                        {
                            isFound = false;
                            break;
                        }
                    }
                    if (isFound)
                    {
                        pointerLoc = i;
                        break;
                    }
                }

                if (pointerLoc < 0)
                {
                    AppConfig.Instance.WriteLog("ERROR: Invalid Package Terminator. Asset Type - " + asset.Type.ToString() + " Asset ID - " + asset.ID);
                    return false;
                }

                // The pointer is the absolute offset of the header marker, read as a little-endian
                // unsigned value on the usual platforms.
                UInt32 fileStart = BitConverter.ToUInt32(terminatorBuffer, pointerLoc + terminatorLength);

                int headerLength = INSTALLER_PKG_HEADER_BYTES.Length;
                terminatorBuffer = new byte[headerLength];
                // Everything after the header marker is read in order from this position: LZMA
                // size, file count, version bytes, then the file table.
                fs.Seek(fileStart, SeekOrigin.Begin);

                fs.Read(terminatorBuffer, 0, headerLength);

                for (int i = 0; i < headerLength; ++i)
                {
                    if (terminatorBuffer[i] != INSTALLER_PKG_HEADER_BYTES[i])
                    {
                        AppConfig.Instance.WriteLog("ERROR: Invalid Package Header. Asset Type - " + asset.Type.ToString() + " Asset ID - " + asset.ID);
                        return false;
                    }
                }


                fs.Read(headerInfo, 0, 4);
                lzmaFileSize = BitConverter.ToInt32(headerInfo, 0);

                fs.Read(headerInfo, 0, 4);
                fileCount = BitConverter.ToInt32(headerInfo, 0);

                fs.Read(ver, 0, 4);
                string version = "";

                // Example: version bytes 1, 2, 0, 5 build "1.2.0.5.", and the trailing dot is
                // removed below.
                foreach (byte v in ver)
                {
                    version += v + ".";
                }

                version = version.Remove(version.Length - 1, 1);

                String[] fileNames = new String[fileCount];
                int[] lengthFiles = new int[fileCount];

                // Each table entry is a 4-byte name length, the ASCII name, then a 4-byte file
                // size.
                for (int i = 0; i < fileCount; ++i)
                {
                    fs.Read(headerInfo, 0, 4);

                    int nameLength = BitConverter.ToInt32(headerInfo, 0);

                    headerInfo = new byte[nameLength];

                    fs.Read(headerInfo, 0, nameLength);

                    fileNames[i] = Encoding.ASCII.GetString(headerInfo);

                    fs.Read(headerInfo, 0, 4);

                    lengthFiles[i] = BitConverter.ToInt32(headerInfo, 0);
                }

                // The compressed block follows the table directly and is decompressed in one call
                // into a single buffer holding every file back to back.
                byte[] lzmaContent = new byte[lzmaFileSize];
                fs.Read(lzmaContent, 0, lzmaFileSize);

                byte[] decompressedFile = SevenZipHelper.Decompress(lzmaContent);

                int fileSize = 0;
                string outputFile = "";
                string path = "";
                String filename = "";

                int position = 0;

                // Files go into a subfolder named after the asset ID next to the archive, for
                // example Assets\Group\ID\.
                String assetDir = Path.GetDirectoryName(assetPath) + @"\" + asset.ID + @"\";

                if (!IsUnderAssetsRoot(assetDir))
                {
                    AppConfig.Instance.WriteLog("ERROR: Package folder outside assets folder. Asset Type - " + asset.Type.ToString() + " Asset ID - " + asset.ID);
                    return false;
                }
                
                if (!Directory.Exists(assetDir))
                {
                    Directory.CreateDirectory(assetDir);
                }

                for (int i = 0; i < fileCount; i++)
                {
                    // Only the file name is kept, so directory parts stored in the archive cannot
                    // place output outside assetDir.
                    filename = Path.GetFileName(fileNames[i]);
                    fileSize = lengthFiles[i];

                    outputFile = assetDir + filename;

                    byte[] OutputFile = new byte[fileSize];

                    // Files are sliced in table order; sizes 100 and 250 take bytes 0 to 99, then
                    // 100 to 349.
                    Buffer.BlockCopy(decompressedFile, position, OutputFile, 0, fileSize);

                    FileStream fsOut = File.Create(outputFile);
                    fsOut.Write(OutputFile, 0, fileSize);
                    fsOut.Close();

                    position += fileSize;
                }

                return true;
            }
            catch (Exception err)
            {
                AppConfig.Instance.LogError(err, s_Version);
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Queues a server version check on the thread pool when enough time has passed since the
        /// last recorded check.
        /// </summary>
        public void UpdateAssets()
        {
            // 864,000,000,000 ticks at 10,000,000 ticks per second is 86,400 seconds, one day.
            TimeSpan updateSpan = TimeSpan.FromTicks(864000000000);
            DateTime check = DateTime.UtcNow;

            // check for update once every 10 days 
            if (check > AppConfig.Instance.LastAssetUpdateCheckAt.Add(updateSpan))
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(GetAssetUpdate));
            }
        }

        public void DownloadAsset(Asset asset)
        {
            DownloadAsset(asset, false);
        }

        public void DownloadAssetLowRes(Asset asset)
        {
            DownloadAsset(asset, true);
        }

        /// <summary>
        /// Runs DownloadAsset on a pool thread; the asset and flag travel packed in an object
        /// array.
        /// </summary>
        public void DownloadAssetAsync(Asset asset, bool lowRes)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(GetAssetAsync), new Object[] { asset, lowRes });
        }

        /// <summary>
        /// Clearing the flag stops the thumbnail loop after its current pass; pool helpers stop
        /// only when the queue empties.
        /// </summary>
        public void ShutDown()
        {
            b_Started = false;
        }

        /// <summary>
        /// Returns null when nothing of that type, ID and group matches.
        /// </summary>
        public Asset GetAsset(AssetType assetType, String id, String groupName)
        {
            return GetAssetObject(assetType, groupName, id);
        }

        #endregion // Class Members

        #region Helper Functions
        /// <summary>
        /// Unpacks the array built by DownloadAssetAsync; anything of another shape is ignored.
        /// </summary>
        private void GetAssetAsync(Object state)
        {
            if (state is Object[])
            {
                Object[] args = (Object[])state;
                if (args[0] is Asset &&
                    args[1] is bool)
                {
                    DownloadAsset(args[0] as Asset, (bool)args[1]);
                }
            }
        }

        private void ShowDownloadProgress(int totalSize, int downloaded)
        {
        }

        /// <summary>
        /// Compares resolved absolute paths, so ".." segments cannot escape; any path error counts
        /// as outside.
        /// </summary>
        private bool IsUnderAssetsRoot(String path)
        {
            try
            {
                char[] seps = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                // Adding one trailing separator to both sides stops prefix tricks: root
                // "C:\App\Assets\" matches "C:\App\Assets\Ads\x.jpg\" but not "C:\App\AssetsOld\",
                // and the root itself also matches.
                String root = Path.GetFullPath(s_AssetsRoot).TrimEnd(seps) + Path.DirectorySeparatorChar;
                String full = Path.GetFullPath(path).TrimEnd(seps) + Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only backgrounds get a subfolder; e.g. group "Nature" resolves to root +
        /// "CollageBkgs\Nature\", while other types sit under the root.
        /// </summary>
        private String GetAssetTypeDirName(AssetType aType)
        {
            switch (aType)
            {
                case AssetType.Backgrounds:
                    return "CollageBkgs" + @"\";

            }

            return "";
        }

        /// <summary>
        /// Exact, case-sensitive mapping from the list's type attribute; anything else becomes
        /// Unknown.
        /// </summary>
        private AssetType GetAssetType(String typeName)
        {
            switch (typeName)
            {
                case "HelpPanels":
                    return AssetType.HelpPanels;
                case "Ads":
                    return AssetType.Ads;
                case "Backgrounds":
                    return AssetType.Backgrounds;
            }

            return AssetType.Unknown;
        }

        /// <summary>
        /// Linear searches under each collection's lock; ads need the group name first, then an ID
        /// match within that group's Ads.
        /// </summary>
        private Asset GetAssetObject(AssetType assetType, String groupName, String id)
        {
            Asset asset = null;

            switch (assetType)
            {
                case AssetType.HelpPanels:
                    lock (m_HelpPanels)
                    {
                        foreach (HelpPanel a in m_HelpPanels.Values)
                        {
                            if (a.ID == id)
                            {
                                asset = a;
                                break;
                            }
                        }
                    }
                    break;

                case AssetType.Backgrounds:
                    lock (lst_Backgrounds)
                    {
                        foreach (WindowBackground a in lst_Backgrounds)
                        {
                            if (a.ID == id)
                            {
                                asset = a;
                                break;
                            }
                        }
                    }
                    break;

                case AssetType.Ads:
                    AdGroup parent = null;
                    lock (lst_AdGroups)
                    {
                        foreach (AdGroup g in lst_AdGroups)
                        {
                            if (g.Name == groupName)
                            {
                                parent = g;
                                break;
                            }
                        }
                    }

                    if (parent != null)
                    {
                        lock (parent.Ads)
                        {
                            foreach (Ad a in parent.Ads)
                            {
                                if (a.ID == id)
                                {
                                    asset = a;
                                    break;
                                }
                            }
                        }
                    }
                    break;
            }

            return asset;
        }

        #endregion // Helper Functions
    }

    #endregion // AssetManager Class

}
