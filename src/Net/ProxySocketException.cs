using System;
using System.Net.Sockets;

namespace Quatezo.Net
{
	/// <summary>
	/// Thrown when a socket-level proxy (SOCKS or HTTP CONNECT) cannot give a tunnel to the target.
	/// Ftp.Connect turns it into an <see cref="FtpException"/> with the matching status.
	/// </summary>
	public class ProxySocketException : Exception
	{
		private readonly ProxySocketExceptionStatus status;

		internal ProxySocketException(string message, ProxySocketExceptionStatus status)
			: base(message)
		{
			this.status = status;
		}

		/// <summary>
		/// What went wrong.
		/// </summary>
		public ProxySocketExceptionStatus Status
		{
			get { return this.status; }
		}

		/// <summary>
		/// The text an FtpException made from a socket error carries.
		/// </summary>
		internal static string GetSocketExceptionMessage(SocketException e)
		{
			return e.Message;
		}
	}
}
