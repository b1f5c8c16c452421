namespace Quatezo.Net
{
	public partial class Ftp
	{
		/// <summary>
		/// The socket-level proxy (SOCKS or HTTP CONNECT) of the current connection. Connect makes it
		/// from the effective FtpProxy; null for a direct connection and for the FTP-level proxies.
		/// </summary>
		private ProxyInfo proxy;
	}
}
