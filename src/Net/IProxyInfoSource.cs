namespace Quatezo.Net
{
	/// <summary>
	/// Something that gives the socket-level proxy to connect through.
	/// </summary>
	internal interface IProxyInfoSource
	{
		/// <summary>The proxy, or null to connect directly.</summary>
		ProxyInfo GetProxyInfo();
	}
}
