namespace Quatezo.Net
{
	/// <summary>
	/// Options for connecting through a socket-level proxy. FtpProxy.CreateProxyInfo passes one;
	/// the code sets none of its own.
	/// </summary>
	internal sealed class ProxyConnectOptions
	{
	}
}
