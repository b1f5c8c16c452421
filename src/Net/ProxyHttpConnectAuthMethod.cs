namespace Quatezo.Net
{
	/// <summary>
	/// How a <see cref="ProxyInfo"/> authenticates to an HTTP CONNECT proxy.
	/// </summary>
	internal enum ProxyHttpConnectAuthMethod
	{
		/// <summary>A Basic Proxy-Authorization header, when a user name is set.</summary>
		Basic,
		NtlmAuth
	}
}
