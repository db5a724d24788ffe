/*
 * An asset that reads its asset_data attribute once, at construction, and exposes it as a
 * read-only click URL.
 */
using System.Xml;

namespace Cyvitix.AssetManagement
{
	public class Ad : Asset
	{
		string s_ClickUrl;
		public string ClickUrl { get { return s_ClickUrl; } }

        public Ad(XmlElement xe, AssetType at, string groupName, string dirPath)
            : base(xe, at, groupName, dirPath)
		{
			s_ClickUrl = xe.GetAttribute("asset_data");
		}
	}
}
