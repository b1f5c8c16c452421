using System.Net;
using System.Net.Sockets;

namespace Quatezo.Net
{
	/// <summary>
	/// The socket under the control connection. Reading polls count the replies the control
	/// connection has already buffered.
	/// </summary>
	internal class SocketConnection : ICommunicationSocket
	{
		private readonly TcpConnection connection;
		private readonly Socket socket;

		internal SocketConnection(TcpConnection connection, Socket socket)
		{
			this.connection = connection;
			this.socket = socket;
		}

		/// <summary>
		/// The control socket.
		/// </summary>
		internal Socket Socket
		{
			get { return this.socket; }
		}

		/// <summary>
		/// Bytes that can be read now: buffered by the control connection or waiting in the
		/// socket.
		/// </summary>
		internal int Available
		{
			get { return this.connection.BufferedCount + this.socket.Available; }
		}

		/// <summary>
		/// The TLS layer, or null while the control channel is plain.
		/// </summary>
		internal object GetTls()
		{
			return this.connection.GetTls();
		}

		/// <summary>
		/// The server's end point of the control connection.
		/// </summary>
		internal EndPoint GetRemoteEndPoint()
		{
			return this.socket.RemoteEndPoint;
		}

		internal bool Poll(int microSeconds, SelectMode mode)
		{
			if (mode == SelectMode.SelectRead)
			{
				return this.connection.PollRead(microSeconds);
			}
			return this.socket.Poll(microSeconds, mode);
		}

		public SocketConnectionState GetState()
		{
			return this.socket.Connected ? SocketConnectionState.Connected : SocketConnectionState.NotConnected;
		}
	}
}
