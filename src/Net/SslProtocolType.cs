namespace Quatezo.Net
{
	/// <summary>
	/// The protocol choice of the TLS parameters. Tls sends AUTH TLS only and shakes hands with
	/// TLS 1.2; PctOrSsl retries a refused AUTH TLS as AUTH SSL and lets the system pick the
	/// protocol version.
	/// </summary>
	internal enum SslProtocolType
	{
		Tls,
		PctOrSsl
	}
}
