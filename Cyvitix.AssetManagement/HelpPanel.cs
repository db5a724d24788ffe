/*
 * A help asset whose asset_data attribute is its topic ID. HelpXaml looks for a .xaml file in a
 * folder named after the asset ID, next to the asset file. If none is found, it asks the asset
 * manager to unpack the asset file and searches again. If unpacking fails, it tries to delete the
 * asset file.
 */
using System.IO;
using System.Xml;

namespace Cyvitix.AssetManagement
{
	public class HelpPanel : Asset
	{
		string s_TopicID;
		string s_HelpXaml = null;

		public string HelpTopicID { get { return s_TopicID; } }

		public string FurtherHelpURL { get; set; }

		public string VoiceSSML { get; set; }
		public string VoiceText { get; set; }

		public string HelpXaml
		{
			get
			{
				if (File.Exists(s_AssetFilePath))
				{
					// The path is cached only once it is found, so every access searches again
					// until a .xaml file appears.
					if (s_HelpXaml == null)
					{
						GetXamlFilePath();

						if (s_HelpXaml == null)
						{
							if (AssetManager.Instance.UnpackAssetFile(this))
								GetXamlFilePath();
							else
							{
								try
								{
									File.Delete(s_AssetFilePath);
								}
								catch
								{
								}
							}
						}
					}

					return s_HelpXaml;
				}

				return null;
			}
		}

		public HelpPanel(XmlElement xe, AssetType at, string groupName, string dirPath)
            : base(xe, at, groupName, dirPath)
		{
			s_TopicID = xe.GetAttribute("asset_data");
		}

		void GetXamlFilePath()
		{
			// For example, an asset file at C:\a\f.dat with ID 7 gives the folder C:\a\7\.
			string htmlDir = Path.GetDirectoryName(s_AssetFilePath) + @"\" + ID + @"\";
			if (Directory.Exists(htmlDir))
			{
				string[] Files = Directory.GetFiles(htmlDir, "*.xaml");
				// If there are several .xaml files, the first one returned is used.
				if (Files != null && Files.Length > 0)
					s_HelpXaml = Files[0];
			}
		}
	}
}
