using System;
using System.Security.Cryptography.X509Certificates;

namespace Quatezo.Security
{
	/// <summary>
	/// The server asked for a client certificate during a TLS handshake. A handler sets
	/// <see cref="Certificate"/> (with its private key); none leaves the handshake without one.
	/// </summary>
	public class CertificateRequiredEventArgs : EventArgs
	{
		internal CertificateRequiredEventArgs()
		{
		}

		/// <summary>
		/// The client certificate to present, or null.
		/// </summary>
		public X509Certificate2 Certificate { get; set; }
	}
}
