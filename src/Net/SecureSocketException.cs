using System;
using System.Text;

namespace Quatezo.Net
{
	/// <summary>
	/// A TLS handshake failed or a certificate was refused.
	/// </summary>
	public class SecureSocketException : Exception
	{
		private readonly byte[] data;

		public SecureSocketException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		internal SecureSocketException(string message, Exception innerException, byte[] data)
			: base(message, innerException)
		{
			this.data = data;
		}

		/// <summary>
		/// The first bytes the server sent during the failed handshake, as text in the given
		/// encoding (ASCII when null); null when none were kept.
		/// </summary>
		public object GetData(Encoding encoding)
		{
			if (this.data == null || this.data.Length == 0)
			{
				return null;
			}
			return (encoding ?? Encoding.ASCII).GetString(this.data);
		}
	}
}
