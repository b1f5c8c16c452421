using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UltimateFtp;

namespace Quatezo.Net
{
	/// <summary>
	/// A socket-level proxy: SOCKS4, SOCKS4A, SOCKS5 (no authentication or user name/password) or
	/// HTTP CONNECT (no authentication or Basic). The control connection and the passive data
	/// connections open their sockets through <see cref="Connect"/>.
	/// </summary>
	internal sealed class ProxyInfo
	{
		private readonly ProxyType type;
		private readonly ProxyHttpConnectAuthMethod authenticationMethod;
		private readonly string host;
		private readonly int port;
		private readonly string userName;
		private readonly string password;

		internal ProxyInfo(ProxyType type, ProxyHttpConnectAuthMethod authenticationMethod, string host, int port,
		                   string userName, string password)
		{
			this.type = type;
			this.authenticationMethod = authenticationMethod;
			this.host = host;
			this.port = port;
			this.userName = userName;
			this.password = password;
		}

		/// <summary>
		/// Connects to the proxy and asks it for a tunnel to host:port. Returns the socket, which
		/// then carries the target's bytes. The proxy's refusals throw
		/// <see cref="ProxySocketException"/>; socket errors and timeouts throw SocketException.
		/// </summary>
		internal Socket Connect(string host, int port, int timeoutMilliseconds)
		{
			// Refused before any socket is opened.
			if (this.type == ProxyType.HttpConnect && this.authenticationMethod == ProxyHttpConnectAuthMethod.NtlmAuth)
			{
				throw new ProxySocketException("NTLM authentication to an HTTP CONNECT proxy is not supported on this platform. Use Basic authentication.", ProxySocketExceptionStatus.ConnectionFailed);
			}
			IPEndPoint proxyEndPoint = UltimateHelpers.GetEP(this.host, this.port);
			if (proxyEndPoint == null)
			{
				throw new ProxySocketException("The proxy host '" + this.host + "' could not be resolved.", ProxySocketExceptionStatus.UnknownHost);
			}

			// Zero or negative means waiting without limit.
			int timeout = timeoutMilliseconds > 0 ? timeoutMilliseconds : Timeout.Infinite;
			Socket socket = new Socket(proxyEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				// BeginConnect with a wait gives a connect timeout. On timeout, the catch below
				// closes the socket.
				IAsyncResult result = socket.BeginConnect(proxyEndPoint, null, null);
				if (!result.AsyncWaitHandle.WaitOne(timeout))
				{
					throw new SocketException((int)SocketError.TimedOut);
				}
				socket.EndConnect(result);
				// The same limit bounds each send and receive of the handshake; 0 means none.
				socket.ReceiveTimeout = timeoutMilliseconds > 0 ? timeoutMilliseconds : 0;
				socket.SendTimeout = socket.ReceiveTimeout;

				switch (this.type)
				{
					case ProxyType.Socks4:
					case ProxyType.Socks4A:
						ConnectSocks4(socket, host, port);
						break;
					case ProxyType.Socks5:
						ConnectSocks5(socket, host, port);
						break;
					default:
						ConnectHttp(socket, host, port);
						break;
				}

				// Cleared so later transfers through the tunnel are not bound by the handshake
				// limit.
				socket.ReceiveTimeout = 0;
				socket.SendTimeout = 0;
				return socket;
			}
			catch
			{
				socket.Close();
				throw;
			}
		}

		private void ConnectSocks4(Socket socket, string host, int port)
		{
			IPAddress address;
			byte[] name = new byte[0];
			if (!IPAddress.TryParse(host, out address))
			{
				if (this.type == ProxyType.Socks4A)
				{
					// SOCKS4A: the address 0.0.0.1 tells the proxy that the name follows the user id.
					address = new IPAddress(new byte[] { 0, 0, 0, 1 });
					name = Encoding.ASCII.GetBytes(host + "\0");
				}
				else
				{
					// Plain SOCKS4 takes only an address, so the name is resolved here.
					IPEndPoint target = UltimateHelpers.GetEP(host, port);
					if (target == null)
					{
						throw new ProxySocketException("The host '" + host + "' could not be resolved.", ProxySocketExceptionStatus.UnknownHost);
					}
					address = target.Address;
				}
			}
			// An IPv6 literal, or a name that resolves to IPv6, ends here.
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new ProxySocketException("A SOCKS4 proxy can only connect to IPv4 addresses.", ProxySocketExceptionStatus.ConnectionFailed);
			}

			byte[] user = Encoding.ASCII.GetBytes((this.userName ?? "") + "\0");
			// Layout: version 4, command 1 (connect), port high byte then low byte, four address
			// bytes, the NUL-ended user id, then the SOCKS4A name. Port 21 is sent as 0, 21.
			byte[] request = new byte[8 + user.Length + name.Length];
			request[0] = 4;
			request[1] = 1;
			request[2] = (byte)(port >> 8);
			request[3] = (byte)port;
			address.GetAddressBytes().CopyTo(request, 4);
			user.CopyTo(request, 8);
			name.CopyTo(request, 8 + user.Length);
			socket.Send(request);

			byte[] reply = Receive(socket, 8);
			// Byte 1 of the eight-byte reply is 90 when the request is granted.
			if (reply[1] != 90)
			{
				throw new ProxySocketException(string.Format("The SOCKS4 proxy refused the connection to {0}:{1} (code {2}).", host, port, reply[1]), ProxySocketExceptionStatus.ConnectionFailed);
			}
		}

		private void ConnectSocks5(Socket socket, string host, int port)
		{
			bool credentials = !string.IsNullOrEmpty(this.userName);
			// Version 5 and the offered methods: 0 (none), plus 2 (user name/password) when a user
			// name is set.
			socket.Send(credentials ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] method = Receive(socket, 2);
			if (method[1] == 2 && credentials)
			{
				byte[] user = Encoding.UTF8.GetBytes(this.userName);
				byte[] pass = Encoding.UTF8.GetBytes(this.password ?? "");
				byte[] login = new byte[3 + user.Length + pass.Length];
				// Sub-negotiation version 1, then each field after a one-byte length.
				login[0] = 1;
				login[1] = (byte)user.Length;
				user.CopyTo(login, 2);
				login[2 + user.Length] = (byte)pass.Length;
				pass.CopyTo(login, 3 + user.Length);
				socket.Send(login);
				if (Receive(socket, 2)[1] != 0)
				{
					throw new ProxySocketException("The SOCKS5 proxy rejected the user name or password.", ProxySocketExceptionStatus.ConnectionFailed);
				}
			}
			else if (method[1] != 0)
			{
				throw new ProxySocketException("The SOCKS5 proxy accepts none of the offered authentication methods.", ProxySocketExceptionStatus.ConnectionFailed);
			}

			// The target goes as an IP address when it is one, otherwise as a name for the proxy to resolve.
			IPAddress address;
			byte[] target;
			if (IPAddress.TryParse(host, out address))
			{
				byte[] bytes = address.GetAddressBytes();
				target = new byte[1 + bytes.Length];
				// Address type 1 is IPv4, 4 is IPv6 and 3 a name.
				target[0] = (byte)(bytes.Length == 4 ? 1 : 4);
				bytes.CopyTo(target, 1);
			}
			else
			{
				byte[] bytes = Encoding.ASCII.GetBytes(host);
				target = new byte[2 + bytes.Length];
				target[0] = 3;
				target[1] = (byte)bytes.Length;
				bytes.CopyTo(target, 2);
			}
			// Version 5, command 1 (connect), byte 2 reserved and left 0, then the target, then
			// the port high byte first.
			byte[] request = new byte[5 + target.Length];
			request[0] = 5;
			request[1] = 1;
			target.CopyTo(request, 3);
			request[3 + target.Length] = (byte)(port >> 8);
			request[4 + target.Length] = (byte)port;
			socket.Send(request);

			byte[] reply = Receive(socket, 4);
			if (reply[1] != 0)
			{
				throw new ProxySocketException(string.Format("The SOCKS5 proxy refused the connection to {0}:{1} (code {2}).", host, port, reply[1]), ProxySocketExceptionStatus.ConnectionFailed);
			}
			// The bound address and port that end the reply.
			int length = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : Receive(socket, 1)[0];
			// These are read and dropped so that the next byte received is the target's.
			Receive(socket, length + 2);
		}

		private void ConnectHttp(Socket socket, string host, int port)
		{
			IPAddress address;
			// IPv6 literals are bracketed: ::1 with port 21 gives [::1]:21.
			string target = (IPAddress.TryParse(host, out address) && address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + host + "]" : host) + ":" + port;
			StringBuilder request = new StringBuilder();
			request.Append("CONNECT ").Append(target).Append(" HTTP/1.1\r\nHost: ").Append(target).Append("\r\n");
			// A non-null user name sends Basic credentials, user:password in Base64.
			if (this.userName != null)
			{
				string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(this.userName + ":" + this.password));
				request.Append("Proxy-Authorization: Basic ").Append(token).Append("\r\n");
			}
			request.Append("\r\n");
			socket.Send(Encoding.ASCII.GetBytes(request.ToString()));

			// The head is read byte by byte, so nothing the target sends after it is taken.
			StringBuilder head = new StringBuilder();
			while (!head.ToString().EndsWith("\r\n\r\n"))
			{
				head.Append((char)Receive(socket, 1)[0]);
			}
			string statusLine = head.ToString().Substring(0, head.ToString().IndexOf("\r\n"));
			string[] parts = statusLine.Split(' ');
			// A status line such as "HTTP/1.1 200 Connection established" passes. Any code not
			// starting with 2 is a refusal.
			if (parts.Length < 2 || !parts[1].StartsWith("2"))
			{
				throw new ProxySocketException("The HTTP proxy refused the connection to " + target + ": " + statusLine, ProxySocketExceptionStatus.ConnectionFailed);
			}
		}

		private static byte[] Receive(Socket socket, int count)
		{
			byte[] buffer = new byte[count];
			int offset = 0;
			// Socket.Receive may return fewer bytes than asked, so this loops. A return of 0 means
			// the proxy closed.
			while (offset < count)
			{
				int read = socket.Receive(buffer, offset, count - offset, SocketFlags.None);
				if (read == 0)
				{
					throw new ProxySocketException("The proxy closed the connection during the handshake.", ProxySocketExceptionStatus.ConnectionClosed);
				}
				offset += read;
			}
			return buffer;
		}

		/// <summary>
		/// "SOCKS5 host:port" style, for the status text.
		/// </summary>
		public override string ToString()
		{
			string name;
			switch (this.type)
			{
				case ProxyType.Socks4:
					name = "SOCKS4";
					break;
				case ProxyType.Socks4A:
					name = "SOCKS4A";
					break;
				case ProxyType.Socks5:
					name = "SOCKS5";
					break;
				default:
					name = "HTTP CONNECT";
					break;
			}
			return string.Format("{0} {1}:{2}", name, this.host, this.port);
		}
	}
}
