/*
 * A background asset that adds no state; the base constructor does all the parsing.
 */
using System.Xml;

namespace Cyvitix.AssetManagement
{
    public class WindowBackground : Asset
    {
        public WindowBackground(XmlElement xe, AssetType at, string groupName, string dirPath)
            : base(xe, at, groupName, dirPath)
        {
        }
    }
}
