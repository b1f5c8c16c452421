namespace Quatezo.Net
{
	/// <summary>
	/// Type of the unused Ftp fields commandSocket and dataSocket; the control connection is
	/// <see cref="TcpConnection"/>.
	/// </summary>
	internal class FtpSocket
	{
	}
}
