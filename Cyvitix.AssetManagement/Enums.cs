namespace Cyvitix.AssetManagement
{
	/// <summary>
	/// Explicit values; keep them stable if they are stored or compared as numbers.
	/// </summary>
	public enum LicenseType
	{
		AvailableToAll = 0,
		AvailableToFans = 1,
		AvailableToPremium = 2,
	}

	public enum AssetType
	{
		HelpPanels = 0,
		Ads = 1,
		Backgrounds = 2,
		Unknown = 3
	}

	public enum PixContentCopyrightType
	{
		PublicDomain,
		CreativeCommons_Attribution,
		CreativeCommons_Attribution_NoDerivs,
		CreativeCommons_Attribution_ShareAlike,
		GFDL
	}

}
