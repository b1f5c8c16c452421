namespace Quatezo.Security
{
	/// <summary>
	/// The TLS layer of the control connection, as CCC sees it.
	/// </summary>
	internal interface ITransportProtocol
	{
		TlsConfiguration Config();
	}
}
