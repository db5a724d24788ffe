/*
 * Two small holders. AssetInfo keeps the info, thumbnail and content version numbers of an asset.
 * ThumbInfo carries what one thumbnail fetch needs: the id, group, type, local path, URL and
 * version, plus a free Tag.
 */
using Cyvitix.Base;

namespace Cyvitix.AssetManagement
{
    // The purppose of this class is to host the information that we have just downloaded so that the Old information is not lost 

    class AssetInfo
    {
        int i_InfoVersion;
        int i_ThumbVersion;
        int i_ContentVersion;

        internal int InfoVersion { get { return i_InfoVersion; } }
        internal int ThumbVersion { get { return i_ThumbVersion; } }
        internal int ContentVersion { get { return i_ContentVersion; } }

        /// <summary>
        /// The id argument is accepted but not stored; only the three version numbers are kept.
        /// </summary>
        internal AssetInfo(string id, int infoVer, int thumbVer, int contentVer)
        {
            i_InfoVersion = infoVer;
            i_ThumbVersion = thumbVer;
            i_ContentVersion = contentVer;
        }
    }
    class ThumbInfo
    {
        string s_ID;
        string s_GroupName;
        AssetType e_AssetType;
        string s_ThumbnailPath;
        string s_ThumbURL;
        int i_ThumbVer; 
        object m_Tag;

        internal string ID { get { return s_ID; } }
        internal string AssetGroup { get { return s_GroupName; } }        
        internal AssetType AssetType { get { return e_AssetType; } } 
        internal string ThumbnailPath { get { return s_ThumbnailPath; } }
        internal string ThumbURL { get { return s_ThumbURL; } } 
        internal int ThumbVersion { get { return i_ThumbVer; } } 
        /// <summary>
        /// Tag is the only settable member, so callers can attach any object to a thumbnail
        /// request.
        /// </summary>
        internal object Tag { get { return m_Tag; } set { m_Tag = value; } } 

        internal ThumbInfo(string id, string group, AssetType assetType, string thumbPath, string thumbUrl, int thumbVer)
        {
            s_ID = id; 
            s_GroupName = group;
            e_AssetType = assetType;
            s_ThumbnailPath = thumbPath;
            s_ThumbURL = thumbUrl;
            i_ThumbVer = thumbVer; 
        }
    }
}
