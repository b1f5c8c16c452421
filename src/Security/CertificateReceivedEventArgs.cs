using System;
using System.Security.Cryptography.X509Certificates;

namespace Quatezo.Security
{
	/// <summary>
	/// The certificate a server presented during a TLS handshake. The handshake goes on only when
	/// a handler sets <see cref="Accept"/>.
	/// </summary>
	public class CertificateReceivedEventArgs : EventArgs
	{
		private readonly X509Certificate2 certificate;
		private readonly X509Chain chain;

		internal CertificateReceivedEventArgs(X509Certificate2 certificate, X509Chain chain)
		{
			this.certificate = certificate;
			this.chain = chain;
		}

		/// <summary>
		/// The server's certificate.
		/// </summary>
		public X509Certificate2 Certificate
		{
			get { return this.certificate; }
		}

		/// <summary>
		/// The chain built for the server's certificate.
		/// </summary>
		public X509Chain Chain
		{
			get { return this.chain; }
		}

		/// <summary>
		/// Whether the certificate is accepted; false until a handler sets it.
		/// </summary>
		public bool Accept { get; set; }
	}
}
