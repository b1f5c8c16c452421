namespace Quatezo.Net
{
	/// <summary>
	/// The TYPE of an FTP transfer: ASCII (TYPE A) or binary (TYPE I).
	/// </summary>
	public enum FtpTransferType
	{
		Ascii = 0,
		Binary = 1
	}
}
