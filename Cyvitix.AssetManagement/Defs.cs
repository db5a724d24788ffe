/*
 * Internal constants for the asset manager: server endpoints, the local asset list file name, and
 * tuning values for the thumbnail and download helper threads.
 */
using System.Windows;
using Cyvitix.Base;

namespace Cyvitix.AssetManagement
{
    internal class Defs
    {
        internal const string URL_CHECK_SERVER_VERSION = "http://www.assetserver.example/AssetManager/CheckServerVersion.aspx";
        internal const string URL_GET_LATEST_ASSET_LIST = "http://www.assetserver.example/AssetManager/ListAssets.aspx";
        internal const string URL_GET_ASSET = "http://www.assetserver.example/AssetManager/GetAsset.aspx";
        internal const string URL_GET_ASSET_THUMB = "http://www.assetserver.example/AssetManager/DownloadThumbnail.aspx";
        internal const string ASSET_LIST_FILENAME = "AssetList.xml";
        internal const int THUMB_DOWNLOAD_THREAD_SLEEP = 500;
        internal const int THUMB_THREAD_START_HELPER_ITEM_COUNT = 30;
        internal const int MAX_DOWNLOAD_HELPER_THREADS = 10;
    }
}
