using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Quatezo.Security;

namespace Quatezo.Net
{
	/// <summary>
	/// The control connection: one TCP connection to the server, opened directly or through a
	/// socket-level proxy, with TLS over it on demand. It writes command bytes and reads reply
	/// lines into <see cref="FtpResponse"/> objects; every reply line goes to the Ftp's trace and
	/// CommandResponse event.
	/// </summary>
	internal class TcpConnection : ITransportProtocol, IDisposable
	{
		private const byte TelnetIac = 255;
		private const byte TelnetIp = 244;
		private const byte TelnetDm = 242;
		private const byte TlsAlertRecord = 21;

		private readonly Ftp ftp;
		private readonly Socket socket;
		private readonly NetworkStream networkStream;
		private readonly SocketConnection transport;
		private Stream stream;
		private SslStream ssl;
		private TlsConfiguration tlsConfiguration;

		// Received bytes not yet taken as lines are buffer[bufferStart..bufferEnd).
		private byte[] buffer = new byte[65536];
		private int bufferStart;
		private int bufferEnd;

		// The lines of a multi-line reply read so far.
		private readonly List<string> replyLines = new List<string>();

		/// <summary>
		/// Connects to host:port, through <paramref name="proxy"/> when it is not null, within the
		/// Ftp's Timeout.
		/// </summary>
		internal TcpConnection(Ftp ftp, ProxyInfo proxy, string host, int port)
		{
			this.ftp = ftp;
			int timeout = ftp.Timeout;
			this.socket = proxy != null ? proxy.Connect(host, port, timeout) : Connect(host, port, timeout);
			if (timeout > 0)
			{
				this.socket.ReceiveTimeout = timeout;
				this.socket.SendTimeout = timeout;
			}
			this.networkStream = new NetworkStream(this.socket, true);
			this.stream = this.networkStream;
			this.transport = new SocketConnection(this, this.socket);
		}

		private static Socket Connect(string host, int port, int timeout)
		{
			IPAddress address;
			IPAddress[] addresses = IPAddress.TryParse(host, out address) ? new IPAddress[] { address } : Dns.GetHostAddresses(host);
			SocketException error = new SocketException((int)SocketError.HostNotFound);
			foreach (IPAddress candidate in addresses)
			{
				Socket socket = new Socket(candidate.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					IAsyncResult result = socket.BeginConnect(candidate, port, null, null);
					if (!result.AsyncWaitHandle.WaitOne(timeout))
					{
						throw new SocketException((int)SocketError.TimedOut);
					}
					socket.EndConnect(result);
					return socket;
				}
				catch (SocketException x)
				{
					socket.Close();
					error = x;
				}
			}
			throw error;
		}

		internal EndPoint LocalEndPoint
		{
			get { return this.socket.LocalEndPoint; }
		}

		internal EndPoint GetRemoteEndPoint()
		{
			return this.socket.RemoteEndPoint;
		}

		/// <summary>
		/// The transport: the socket, its end points and whether TLS is on.
		/// </summary>
		internal SocketConnection GetTransport()
		{
			return this.transport;
		}

		/// <summary>
		/// The TLS layer, or null while the control channel is plain.
		/// </summary>
		internal ITransportProtocol GetTls()
		{
			return this.ssl != null ? this : null;
		}

		TlsConfiguration ITransportProtocol.Config()
		{
			return this.tlsConfiguration;
		}

		internal int BufferedCount
		{
			get { return this.bufferEnd - this.bufferStart; }
		}

		#region TLS

		/// <summary>
		/// Starts TLS: the client handshake with <paramref name="parameters"/> over the TCP
		/// connection. On failure the <see cref="SecureSocketException"/> carries the first bytes
		/// the server sent (GetData), which tell a plain FTP or an SSH server.
		/// </summary>
		internal void StartTls(global::SslParameters parameters)
		{
			HandshakeStream inner = new HandshakeStream(this.networkStream);
			SslStream secured;
			try
			{
				secured = parameters.AuthenticateClient(inner);
			}
			catch (SecureSocketException x)
			{
				throw new SecureSocketException(x.Message, x.InnerException, inner.Received());
			}
			inner.StopRecording();
			this.ssl = secured;
			this.stream = secured;
			this.tlsConfiguration = new TlsConfiguration();
		}

		/// <summary>
		/// Ends TLS and keeps the TCP connection (CCC): sends close_notify and reads up to the
		/// server's close_notify; the control channel goes on in plain text.
		/// </summary>
		internal void ShutdownTransportLayer()
		{
			SslStream secured = this.ssl;
			if (secured == null)
			{
				return;
			}
			try
			{
				secured.ShutdownAsync().Wait();
				// SslStream neither reads the server's close_notify nor lets it be read after
				// the shutdown, so the TLS records up to that alert are skipped on the raw
				// stream.
				byte[] header = new byte[5];
				while (true)
				{
					this.ReadRaw(header, header.Length);
					this.ReadRaw(new byte[(header[3] << 8) | header[4]], (header[3] << 8) | header[4]);
					if (header[0] == TlsAlertRecord)
					{
						break;
					}
				}
			}
			catch (AggregateException x)
			{
				throw this.Translate(x.InnerException as IOException ?? new IOException(x.InnerException.Message, x.InnerException));
			}
			catch (IOException x)
			{
				throw this.Translate(x);
			}
			this.ssl = null;
			this.stream = this.networkStream;
			this.tlsConfiguration = null;
		}

		#endregion

		#region Writing

		/// <summary>
		/// Writes command bytes.
		/// </summary>
		internal void Send(byte[] data)
		{
			try
			{
				this.stream.Write(data, 0, data.Length);
				this.stream.Flush();
			}
			catch (IOException x)
			{
				throw this.Translate(x);
			}
		}

		/// <summary>
		/// Sends the keep-alive NOOP.
		/// </summary>
		internal void SendNoop()
		{
			this.Send(Encoding.ASCII.GetBytes("NOOP\r\n"));
		}

		/// <summary>
		/// Sends ABOR, preceded by the Telnet interrupt and synch (IAC IP, IAC DM) when
		/// <paramref name="telnetInterrupt"/> is set. The synch's IAC goes as urgent data on a
		/// plain connection; over TLS all of it goes in-band.
		/// </summary>
		internal void SendAbort(bool telnetInterrupt)
		{
			if (telnetInterrupt)
			{
				if (this.ssl == null)
				{
					this.socket.Send(new byte[] { TelnetIac, TelnetIp });
					this.socket.Send(new byte[] { TelnetIac }, SocketFlags.OutOfBand);
					this.socket.Send(new byte[] { TelnetDm });
				}
				else
				{
					this.Send(new byte[] { TelnetIac, TelnetIp, TelnetIac, TelnetDm });
				}
			}
			this.Send(Encoding.ASCII.GetBytes("ABOR\r\n"));
		}

		#endregion

		#region Reading

		/// <summary>
		/// Whether a reply line is buffered or the socket turns readable within
		/// <paramref name="microSeconds"/>.
		/// </summary>
		internal bool PollRead(int microSeconds)
		{
			return this.HasLine() || this.socket.Poll(microSeconds, SelectMode.SelectRead);
		}

		/// <summary>
		/// Reads one reply without waiting: takes what has arrived and returns the reply once its
		/// last line is in, else null. A multi-line reply ("NNN-" ... "NNN ") is one reply; its
		/// InfoText is the text of the last line. A first line without a reply code throws
		/// FtpException (InvalidResponse); a closed connection throws FtpException
		/// (ConnectionClosed).
		/// </summary>
		internal FtpResponse TryReadResponse()
		{
			while (true)
			{
				string line;
				while ((line = this.TakeLine()) != null)
				{
					FtpResponse response = this.AddLine(line);
					if (response != null)
					{
						return response;
					}
				}
				if (!this.socket.Poll(0, SelectMode.SelectRead))
				{
					return null;
				}
				this.Fill();
			}
		}

		/// <summary>
		/// Reads one reply, waiting up to the Ftp's Timeout for it.
		/// </summary>
		internal FtpResponse ReadResponse()
		{
			int timeout = this.ftp.Timeout;
			int microSeconds = timeout < 0 ? -1 : (int)Math.Min(timeout * 1000L, int.MaxValue);
			FtpResponse response = this.TryReadResponse();
			while (response == null)
			{
				if (!this.PollRead(microSeconds))
				{
					throw new FtpException("No response received from the server within the allowed time.", FtpExceptionStatus.Timeout);
				}
				response = this.TryReadResponse();
			}
			return response;
		}

		/// <summary>
		/// Drops the lines of an unfinished reply and the buffered lines that cannot start a
		/// reply, so the next read starts on a reply line.
		/// </summary>
		internal void ClearReceiveBuffer()
		{
			this.replyLines.Clear();
			while (this.HasLine() && !IsReplyStart(this.buffer, this.bufferStart, this.bufferEnd))
			{
				this.TakeLine();
			}
		}

		private FtpResponse AddLine(string line)
		{
			this.ftp.ReportResponse(line);
			if (this.replyLines.Count == 0 && !(line.Length > 3 && line[3] == '-' && HasCode(line)))
			{
				return Parse(new string[] { line });
			}
			this.replyLines.Add(line);
			if (this.replyLines.Count > 1 && line.Length > 3 && line[3] == ' ' && string.CompareOrdinal(line, 0, this.replyLines[0], 0, 3) == 0)
			{
				FtpResponse response = Parse(this.replyLines);
				this.replyLines.Clear();
				return response;
			}
			return null;
		}

		private static FtpResponse Parse(IList<string> lines)
		{
			string text = string.Join("\r\n", lines) + "\r\n";
			FtpResponse response = new FtpResponse();
			response.ParseStatusLine(text, lines[0].Length);
			response.SetMultilineResponse(text, text.Length - lines[lines.Count - 1].Length - 2);
			return response;
		}

		private static bool HasCode(string line)
		{
			return line.Length >= 3 && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]);
		}

		private static bool IsReplyStart(byte[] data, int start, int end)
		{
			return end - start >= 3 && IsDigit(data[start]) && IsDigit(data[start + 1]) && IsDigit(data[start + 2]);
		}

		private static bool IsDigit(byte value)
		{
			return value >= (byte)'0' && value <= (byte)'9';
		}

		private bool HasLine()
		{
			return Array.IndexOf(this.buffer, (byte)'\n', this.bufferStart, this.bufferEnd - this.bufferStart) >= 0;
		}

		/// <summary>
		/// Takes one buffered line (without CR LF) in the Ftp's encoding, or null.
		/// </summary>
		private string TakeLine()
		{
			int index = Array.IndexOf(this.buffer, (byte)'\n', this.bufferStart, this.bufferEnd - this.bufferStart);
			if (index < 0)
			{
				return null;
			}
			int end = index;
			if (end > this.bufferStart && this.buffer[end - 1] == '\r')
			{
				end--;
			}
			string line = this.ftp.GetEncoding().GetString(this.buffer, this.bufferStart, end - this.bufferStart);
			this.bufferStart = index + 1;
			return line;
		}

		/// <summary>
		/// Reads once from the connection into the buffer.
		/// </summary>
		private void Fill()
		{
			this.MakeRoom(1);
			int count;
			try
			{
				count = this.stream.Read(this.buffer, this.bufferEnd, this.buffer.Length - this.bufferEnd);
			}
			catch (IOException x)
			{
				throw this.Translate(x);
			}
			if (count == 0)
			{
				throw new FtpException("The server has closed the connection.", FtpExceptionStatus.ConnectionClosed);
			}
			this.bufferEnd += count;
		}

		/// <summary>
		/// Reads exactly <paramref name="count"/> bytes from the TCP connection, under any TLS.
		/// </summary>
		private void ReadRaw(byte[] data, int count)
		{
			int done = 0;
			while (done < count)
			{
				int read = this.networkStream.Read(data, done, count - done);
				if (read == 0)
				{
					throw new FtpException("The server has closed the connection.", FtpExceptionStatus.ConnectionClosed);
				}
				done += read;
			}
		}

		private void MakeRoom(int count)
		{
			if (this.bufferStart > 0)
			{
				Buffer.BlockCopy(this.buffer, this.bufferStart, this.buffer, 0, this.bufferEnd - this.bufferStart);
				this.bufferEnd -= this.bufferStart;
				this.bufferStart = 0;
			}
			if (this.buffer.Length - this.bufferEnd < count)
			{
				Array.Resize(ref this.buffer, Math.Max(this.buffer.Length * 2, this.bufferEnd + count));
			}
		}

		#endregion

		/// <summary>
		/// A socket error under a stream error is thrown as the SocketException the callers
		/// handle; any other stream error means the connection is gone.
		/// </summary>
		private Exception Translate(IOException x)
		{
			SocketException socketException = x.InnerException as SocketException;
			if (socketException != null)
			{
				return socketException;
			}
			return new FtpException("The server has closed the connection.", x, FtpExceptionStatus.ConnectionClosed);
		}

		/// <summary>
		/// Closes TLS and the TCP connection.
		/// </summary>
		public void Dispose()
		{
			SslStream secured = this.ssl;
			this.ssl = null;
			if (secured != null)
			{
				try
				{
					secured.Dispose();
				}
				catch (Exception)
				{
				}
			}
			this.networkStream.Dispose();
		}

		/// <summary>
		/// The stream the handshake runs over: it passes everything through to the network
		/// stream, keeps the first bytes received until the handshake is done, and leaves the
		/// network stream open when it is closed.
		/// </summary>
		private sealed class HandshakeStream : UnseekableStream
		{
			private const int RecordLimit = 512;

			private readonly Stream inner;
			private MemoryStream record = new MemoryStream();

			internal HandshakeStream(Stream inner)
			{
				this.inner = inner;
			}

			internal byte[] Received()
			{
				return this.record == null ? null : this.record.ToArray();
			}

			internal void StopRecording()
			{
				this.record = null;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int read = this.inner.Read(buffer, offset, count);
				MemoryStream recording = this.record;
				if (recording != null && recording.Length < RecordLimit)
				{
					recording.Write(buffer, offset, (int)Math.Min(read, RecordLimit - recording.Length));
				}
				return read;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				this.inner.Write(buffer, offset, count);
			}

			public override void Flush()
			{
				this.inner.Flush();
			}

			public override bool CanRead
			{
				get { return true; }
			}

			public override bool CanWrite
			{
				get { return true; }
			}
		}
	}
}
