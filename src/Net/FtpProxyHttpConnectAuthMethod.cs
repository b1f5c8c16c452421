namespace Quatezo.Net
{
	/// <summary>
	/// How the credentials of an <see cref="FtpProxy"/> are sent to an HTTP CONNECT proxy.
	/// </summary>
	public enum FtpProxyHttpConnectAuthMethod
	{
		/// <summary>Basic authentication (sent only when credentials are set).</summary>
		Basic,
		/// <summary>NTLM authentication.</summary>
		Ntlm
	}
}
