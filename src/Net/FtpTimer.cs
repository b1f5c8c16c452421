namespace Quatezo.Net
{
	/// <summary>
	/// The type of Ftp's keep-alive timer field; the keep-alive itself runs on the activity ticks.
	/// </summary>
	internal class FtpTimer
	{
	}
}
