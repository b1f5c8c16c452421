namespace Quatezo.Net
{
	/// <summary>
	/// The FTP server product, detected from the banner and the replies to the first commands.
	/// </summary>
	public enum ServerType
	{
		Unknown,
		BlueCoat,
		Cerberus,
		ConnectEnterpriseUnix,
		EdiPubnet,
		FileZilla,
		Gene6,
		GlobalScape,
		IbmFtp,
		MsFtp,
		MsFtp5,
		MsFtp7,
		Nofeel,
		Servu,
		Tumbleweed,
		VShell,
		VsFtpd,
		WsFtp,
		Xfb,
		Zftp
	}
}
