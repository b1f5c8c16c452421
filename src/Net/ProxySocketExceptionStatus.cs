namespace Quatezo.Net
{
	/// <summary>
	/// What went wrong while connecting through a socket-level proxy.
	/// </summary>
	public enum ProxySocketExceptionStatus
	{
		/// <summary>The proxy refused the request or the credentials.</summary>
		ConnectionFailed,
		/// <summary>The proxy closed the connection during the handshake.</summary>
		ConnectionClosed,
		/// <summary>The proxy host, or a target host that must be resolved locally, is unknown.</summary>
		UnknownHost
	}
}
