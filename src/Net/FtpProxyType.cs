namespace Quatezo.Net
{
	/// <summary>
	/// The kind of proxy an <see cref="FtpProxy"/> describes.
	/// </summary>
	public enum FtpProxyType
	{
		/// <summary>No proxy: connect directly.</summary>
		None,
		/// <summary>SOCKS4 proxy; the target host is resolved locally.</summary>
		Socks4,
		/// <summary>SOCKS4A proxy; the target host name is sent to the proxy.</summary>
		Socks4A,
		/// <summary>SOCKS5 proxy, without authentication or with user name and password.</summary>
		Socks5,
		/// <summary>HTTP proxy that tunnels with CONNECT.</summary>
		HttpConnect,
		/// <summary>FTP proxy that takes <c>SITE host[:port]</c> after its banner.</summary>
		Site,
		/// <summary>FTP proxy that takes <c>USER user@host[:port]</c>.</summary>
		User,
		/// <summary>FTP proxy that takes <c>OPEN host[:port]</c> after its banner.</summary>
		Open
	}
}
