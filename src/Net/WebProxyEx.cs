namespace Quatezo.Net
{
	/// <summary>
	/// The socket-level proxy settings FtpProxy.CreateProxyInfo hands over; gives the
	/// <see cref="ProxyInfo"/> to connect through, or null for <see cref="ProxyType.None"/>.
	/// </summary>
	internal sealed class WebProxyEx : IProxyInfoSource
	{
		private readonly ProxyInfo proxyInfo;
		private ProxyConnectOptions options;

		/// <summary>
		/// The domain is used by NTLM only, which ProxyInfo refuses, so it is not kept.
		/// </summary>
		internal WebProxyEx(ProxyType type, ProxyHttpConnectAuthMethod authenticationMethod, string host, int port,
		                    string userName, string password, string domain)
		{
			if (type != ProxyType.None)
			{
				this.proxyInfo = new ProxyInfo(type, authenticationMethod, host, port, userName, password);
			}
		}

		internal void SetConnectOptions(ProxyConnectOptions options)
		{
			this.options = options;
		}

		ProxyInfo IProxyInfoSource.GetProxyInfo()
		{
			return this.proxyInfo;
		}
	}
}
