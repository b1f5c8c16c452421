namespace Quatezo.Net
{
	public partial class Ftp
	{
		/// <summary>
		/// The control connection; null while disconnected.
		/// </summary>
		internal TcpConnection fi;

		/// <summary>
		/// The TLS parameters of the connection; the data connections shake hands with them.
		/// </summary>
		private global::ᮙ ge;

		/// <summary>
		/// The AUTH kind that succeeded (1 = AUTH TLS, j.ᜁ = AUTH SSL); j.ᜀ when none was sent.
		/// </summary>
		private global::j gv;

		/// <summary>
		/// Whether the control channel runs over TLS (IsConnectionSecured).
		/// </summary>
		private bool gh;

		/// <summary>
		/// The PROT level last set: ᨔ.ᜁ P, ᨔ.ᜀ C, ᨔ.ᜂ none yet (PBSZ and PROT are sent again).
		/// </summary>
		private global::ᨔ gi;

		/// <summary>
		/// SecureDataTransfers.
		/// </summary>
		private bool gj = true;

		/// <summary>
		/// Passed along with ge to the data connection's handshake; nothing sets it.
		/// </summary>
		private object go;

		/// <summary>
		/// Before CCC: the data connections keep shaking hands with ge after the control channel
		/// is clear; with <paramref name="useTls12"/> they do so with TLS 1.2.
		/// </summary>
		private void SetClientCertificate(bool useTls12)
		{
			if (useTls12 && this.ge != null)
			{
				this.ge.SecurityProtocol = SslProtocolType.Tls;
			}
		}
	}
}
