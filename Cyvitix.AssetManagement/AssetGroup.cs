/*
 * Base for a named group of assets. It reads the name, description, thumbnail location and version
 * numbers from an ASSET_GROUP XML element and raises property-change notifications for bound
 * views. Given no element, the constructor looks inside path for a file named after that
 * directory. It loads the file only if it holds exactly one ASSET_GROUP element; otherwise every
 * field stays unset.
 */
using System.Xml; 
using System.ComponentModel;
namespace Cyvitix.AssetManagement 
{  
    public abstract class AssetGroup : INotifyPropertyChanged  
    {
        protected string s_Name; 
        protected string s_Description;
        protected string s_ThumbnailPath;
        protected string s_ThumbnailUrl; 
        protected int   i_InfoVersion; 
        protected int   i_ThumbVersion; 
        public string Name { get { return s_Name; } }
        public string Description { get { return s_Description; } set { s_Description = value; } }
        public string ThumbnailPath { get { return s_ThumbnailPath; } }
        public string ThumbnailURL { get { return s_ThumbnailUrl; } set { s_ThumbnailUrl = value; } }
        public int InfoVersion { get { return i_InfoVersion; } set { i_InfoVersion = value; } }
        public int ThumbVersion { get { return i_ThumbVersion; } set { i_ThumbVersion = value; } }
       
        public AssetGroup(XmlElement group, string path)
        {
            if (group == null) 
            { 
                System.IO.DirectoryInfo ddInfo = new System.IO.DirectoryInfo(path); 
                // path must end with a separator. For "data/Nature/" this builds
                // "data/Nature/Nature.xml".
                string filePath = path + ddInfo.Name + ".xml";
                if (System.IO.File.Exists(filePath))
                {
                    XmlDocument xdc1= new XmlDocument(); 
                    xdc1.Load(filePath);
                    XmlNodeList xnlist = xdc1.GetElementsByTagName("ASSET_GROUP"); 
                    if (xnlist != null && xnlist.Count == 1)
                        LoadInfo(xnlist[0] as XmlElement, path); 
                } 
            } 
            else
            {
                LoadInfo(group, path); 
            } 

        }
        private void LoadInfo(XmlElement group, string path)
        {
            s_Name = group.GetAttribute("name"); 
            s_Description = group.GetAttribute("desc");
            string thumbExt = group.GetAttribute("thumb_ext"); 
            string thumbName = s_Name + "_thumb" + thumbExt;
            // A name or thumb_ext containing an invalid file-name character such as a separator is
            // rejected before being joined to path.
            if (thumbName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                throw new System.IO.InvalidDataException("Group thumbnail name is not a plain file name: " + thumbName);
            s_ThumbnailPath = path + thumbName; 
            s_ThumbnailUrl = group.GetAttribute("thumb_url"); 
            // int.Parse throws when a version attribute is missing, because GetAttribute then
            // returns an empty string.
            i_InfoVersion = int.Parse(group.GetAttribute("info_ver")); 
            i_ThumbVersion = int.Parse(group.GetAttribute("thumb_ver"));
            
        }
        /// <summary>
        /// Raises ThumbnailPath so bound views re-read the group thumbnail path.
        /// </summary>
        internal void ThumbNailDownloadComplete() 
        { 
            OnPropertyChanged("ThumbnailPath"); 

        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Exceptions from handlers are swallowed, so a failing subscriber cannot break the caller.
        /// </summary>
        protected void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null ) {
                var args = new PropertyChangedEventArgs(propName);
                try {
                    PropertyChanged(this, args);
                } catch {}
            }
        }
        #endregion
    }
}
