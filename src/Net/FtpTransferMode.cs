namespace Quatezo.Net
{
	/// <summary>
	/// The MODE an FTP transfer runs in.
	/// </summary>
	public enum FtpTransferMode
	{
		Stream,
		Block,
		ZlibCompressed
	}
}
