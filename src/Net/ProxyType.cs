namespace Quatezo.Net
{
	/// <summary>
	/// The socket-level proxy protocol of a <see cref="ProxyInfo"/>.
	/// </summary>
	internal enum ProxyType
	{
		None,
		Socks4,
		Socks4A,
		Socks5,
		HttpConnect
	}
}
