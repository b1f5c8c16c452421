using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Quatezo.Security
{
	/// <summary>
	/// The certificate a server presented during a TLS handshake. The handshake goes on only when
	/// <see cref="Accept"/> is set: by a handler, or, with no handler, when the system's validation
	/// found no <see cref="PolicyErrors"/>.
	/// </summary>
	public class CertificateReceivedEventArgs : EventArgs
	{
		private readonly X509Certificate2 certificate;
		private readonly X509Chain chain;
		private readonly SslPolicyErrors policyErrors;

		internal CertificateReceivedEventArgs(X509Certificate2 certificate, X509Chain chain, SslPolicyErrors policyErrors)
		{
			this.certificate = certificate;
			this.chain = chain;
			this.policyErrors = policyErrors;
		}

		/// <summary>
		/// What the system's validation found wrong with the certificate; None when it passed.
		/// </summary>
		internal SslPolicyErrors PolicyErrors
		{
			get { return this.policyErrors; }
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
