namespace Quatezo.Net
{
	/// <summary>
	/// Type of the unused Ftp field responseReader; replies are read by
	/// <see cref="TcpConnection"/>.
	/// </summary>
	internal class FtpResponseReader
	{
	}
}
