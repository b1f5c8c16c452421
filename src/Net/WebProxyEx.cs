namespace Quatezo.Net
{
	/// <summary>
	/// The socket-level proxy settings FtpProxy.CreateProxyInfo hands over; gives the
	/// <see cref="ProxyInfo"/> to connect through, or null for <see cref="ProxyType.None"/>.
	/// </summary>
	internal sealed class WebProxyEx : IProxyInfoSource
	{
		private readonly ProxyType type;
		private readonly ProxyHttpConnectAuthMethod authenticationMethod;
		private readonly string host;
		private readonly int port;
		private readonly string userName;
		private readonly string password;
		private ProxyConnectOptions options;

		/// <summary>
		/// The domain is used by NTLM only, which ProxyInfo refuses, so it is not kept.
		/// </summary>
		internal WebProxyEx(ProxyType type, ProxyHttpConnectAuthMethod authenticationMethod, string host, int port,
		                    string userName, string password, string domain)
		{
			this.type = type;
			this.authenticationMethod = authenticationMethod;
			this.host = host;
			this.port = port;
			this.userName = userName;
			this.password = password;
		}

		internal void SetConnectOptions(ProxyConnectOptions options)
		{
			this.options = options;
		}

		ProxyInfo IProxyInfoSource.GetProxyInfo()
		{
			if (this.type == ProxyType.None)
			{
				return null;
			}
			return new ProxyInfo(this.type, this.authenticationMethod, this.host, this.port, this.userName, this.password);
		}
	}
}
