namespace Quatezo.Net
{
	public partial class Ftp
	{
		/// <summary>
		/// The control connection; null while disconnected.
		/// </summary>
		internal TcpConnection controlConnection;

		/// <summary>
		/// The TLS parameters of the connection; the data connections shake hands with them.
		/// </summary>
		private global::SslParameters sslParameters;

		/// <summary>
		/// The AUTH kind that succeeded (1 = AUTH TLS, AuthKind.Ssl = AUTH SSL); AuthKind.TlsOrSsl when none was sent.
		/// </summary>
		private global::AuthKind authKind;

		/// <summary>
		/// Whether the control channel runs over TLS (IsConnectionSecured).
		/// </summary>
		private bool connectionSecured;

		/// <summary>
		/// The PROT level last set: TriState.Yes P, TriState.No C, TriState.Unknown none yet (PBSZ and PROT are sent again).
		/// </summary>
		private global::TriState dataProtectionLevel;

		/// <summary>
		/// SecureDataTransfers.
		/// </summary>
		private bool secureDataTransfers = true;

		/// <summary>
		/// Passed along with sslParameters to the data connection's handshake; nothing sets it.
		/// </summary>
		private object go;

		/// <summary>
		/// Before CCC: the data connections keep shaking hands with sslParameters after the control channel
		/// is clear; with <paramref name="useTls12"/> they do so with TLS 1.2.
		/// </summary>
		private void SetClientCertificate(bool useTls12)
		{
			if (useTls12 && this.sslParameters != null)
			{
				this.sslParameters.SecurityProtocol = SslProtocolType.Tls;
			}
		}
	}
}
