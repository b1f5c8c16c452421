using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Quatezo.IO;
using Quatezo.Net;
using Quatezo.Net.Internal;

/// <summary>
/// The data connection of one transfer; this class reads (RETR, listings), <see cref="UploadDataConnection"/> writes.
/// Ftp's data opener sets it up: passive connect or active listen and accept, then TLS under PROT P;
/// it sends the command itself and hands over the reply to it. The engines then read or write this
/// stream. The transfer ends with <see cref="EndTransfer()"/> or Close: the data socket is closed (in Block
/// mode only the EOF block goes over it and it stays open for the next transfer), and
/// Ftp.CompleteTransfer reads and checks the final reply and releases the operation slot. A download
/// closed before its end of data is aborted through Ftp.AbortTransfer instead.
/// </summary>
internal class DataConnection : UnseekableStream
{
	internal readonly Ftp ftp;
	private readonly string command;
	private readonly long offset;
	private readonly long length;

	private Socket socket;
	private Socket listener;
	private Stream stream;
	private ProxyInfo proxy;
	private TriState protection = TriState.Unknown;
	private bool block;
	private FtpResponse reply;
	private int readTimeout;
	private int writeTimeout;

	/// <summary>
	/// Read returned 0: all data has arrived.
	/// </summary>
	private bool eof;

	/// <summary>
	/// Finished, aborted or closed; nothing more happens on Close.
	/// </summary>
	private bool ended;

	/// <summary>
	/// A write failed: the server has ended the upload.
	/// </summary>
	private bool failed;

	private long transferred;

	/// <summary>
	/// Block mode: data bytes left in the current block, and whether the EOF block has come.
	/// </summary>
	private int blockLeft;
	private bool blockEof;

	/// <param name="previous">The last data connection (Ftp.currentDataChannel). In Block mode its socket is still
	/// open, and this connection takes it over.</param>
	/// <param name="length">The file length for the size check after a transfer.</param>
	internal DataConnection(Ftp ftp, DataConnection previous, string command, long offset, long length)
	{
		this.ftp = ftp;
		this.command = command;
		this.offset = offset;
		this.length = length;
		this.readTimeout = this.writeTimeout = ftp.Timeout;
		if (previous != null && previous.block && previous.socket != null)
		{
			this.socket = previous.socket;
			this.stream = previous.stream;
			this.protection = previous.protection;
			this.block = true;
			previous.socket = null;
			previous.stream = null;
		}
	}

	/// <summary>
	/// Remembers the mode, the socket proxy for the passive connect and the PROT level. Returns true
	/// when the Block mode connection taken over can carry this transfer, so no PASV or PORT is
	/// needed.
	/// </summary>
	internal bool Prepare(FtpTransferMode mode, ProxyInfo socketProxy, TriState protectionLevel)
	{
		this.proxy = socketProxy;
		bool reuse = this.socket != null && mode == FtpTransferMode.Block && protectionLevel == this.protection && this.socket.Connected;
		if (!reuse)
		{
			this.CloseSockets();
		}
		this.block = mode == FtpTransferMode.Block;
		this.protection = protectionLevel;
		return reuse;
	}

	/// <summary>
	/// Passive mode: connects to the end point from the PASV/EPSV reply, through the socket proxy
	/// when there is one.
	/// </summary>
	internal void Connect(EndPoint remote)
	{
		IPEndPoint ep = (IPEndPoint)remote;
		int timeout = this.ftp.Timeout > 0 ? this.ftp.Timeout : -1;
		try
		{
			if (this.proxy != null)
			{
				this.socket = this.proxy.Connect(ep.Address.ToString(), ep.Port, timeout);
			}
			else
			{
				this.socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				IAsyncResult connecting = this.socket.BeginConnect(ep, null, null);
				if (!connecting.AsyncWaitHandle.WaitOne(timeout))
				{
					this.socket.Close();
					throw new FtpException("Operation has timed out.", FtpExceptionStatus.Timeout);
				}
				this.socket.EndConnect(connecting);
			}
		}
		catch (SocketException x)
		{
			throw new FtpException(x, FtpExceptionStatus.ConnectionFailed);
		}
		this.Open();
	}

	/// <summary>
	/// Active mode: listens on the control connection's local address, on a port from
	/// SetLocalPortRange's range (any port without one), and returns the end point for PORT/EPRT.
	/// </summary>
	internal EndPoint Listen(SocketConnection transport)
	{
		IPAddress address = ((IPEndPoint)transport.Socket.LocalEndPoint).Address;
		this.listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
		DataChannelList range = this.ftp.localPortRange;
		if (range == null || range.Min <= 0 || range.Max < range.Min)
		{
			this.listener.Bind(new IPEndPoint(address, 0));
		}
		else
		{
			for (int port = range.Min; ; port++)
			{
				try
				{
					this.listener.Bind(new IPEndPoint(address, port));
					break;
				}
				catch (SocketException)
				{
					if (port >= range.Max)
					{
						throw;
					}
				}
			}
		}
		this.listener.Listen(1);
		return this.listener.LocalEndPoint;
	}

	/// <summary>
	/// Active mode: starts waiting for the server to connect.
	/// </summary>
	internal IAsyncResult BeginAccept()
	{
		return this.listener.BeginAccept(null, null);
	}

	/// <summary>
	/// Active mode: takes the accepted connection, or with <paramref name="giveUp"/> stops waiting.
	/// </summary>
	internal void EndAccept(IAsyncResult accepting, bool giveUp)
	{
		if (giveUp)
		{
			this.CloseSockets();
			return;
		}
		try
		{
			this.socket = this.listener.EndAccept(accepting);
		}
		catch (SocketException x)
		{
			throw new FtpException(x, FtpExceptionStatus.ConnectionFailed);
		}
		finally
		{
			this.listener.Close();
			this.listener = null;
		}
		this.Open();
	}

	/// <summary>
	/// PROT P: the TLS handshake on the data connection, with the control connection's parameters.
	/// </summary>
	internal void StartTls(SslParameters parameters, object go, object session, TransferState state)
	{
		this.stream = parameters.AuthenticateClient(this.stream);
	}

	/// <summary>
	/// The reply to the transfer command: 1xx, or already the final 2xx.
	/// </summary>
	internal void SetReply(FtpResponse response)
	{
		this.reply = response;
	}

	/// <summary>
	/// Ends the transfer: closes the data socket (Block mode: the writer sends the EOF block and the
	/// socket stays open) and lets Ftp.CompleteTransfer read and check the final reply and release
	/// the operation slot. Returns the reply handed over by the opener, which for STOU carries the
	/// file name ("150 FILE: name", RFC 1123).
	/// </summary>
	internal FtpResponse EndTransfer()
	{
		if (this.ended)
		{
			return this.reply;
		}
		this.ended = true;
		bool aborted = this.failed;
		try
		{
			if (this.block && !this.failed && this.stream != null)
			{
				this.EndOfData();
			}
			else
			{
				this.CloseSockets();
			}
		}
		catch (IOException)
		{
			aborted = true;
			this.CloseSockets();
		}
		this.ftp.CompleteTransfer(this, this.reply, this.command, this.ExpectedSize, this.RemotePath, aborted);
		return this.reply;
	}

	/// <summary>
	/// Closes the data connection without a word to the server.
	/// </summary>
	internal void Discard()
	{
		this.ended = true;
		this.CloseSockets();
	}

	/// <summary>
	/// Bytes moved over this connection; kept by Ftp.CompleteTransfer.
	/// </summary>
	internal long GetInfo()
	{
		return this.transferred;
	}

	protected long Transferred
	{
		get { return this.transferred; }
	}

	protected long Offset
	{
		get { return this.offset; }
	}

	/// <summary>
	/// Whether Close ends the transfer normally: a download once all data has been read.
	/// </summary>
	protected virtual bool Complete
	{
		get { return this.eof; }
	}

	protected virtual long ExpectedSize
	{
		get { return this.length; }
	}

	protected virtual string RemotePath
	{
		get { return null; }
	}

	/// <summary>
	/// Block mode end of a transfer on the kept socket; the reader has seen the EOF block already.
	/// </summary>
	protected virtual void EndOfData()
	{
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			if (disposing && !this.ended)
			{
				if (this.reply == null)
				{
					this.Discard();
				}
				else if (this.Complete)
				{
					this.EndTransfer();
				}
				else
				{
					this.ended = true;
					try
					{
						this.ftp.AbortTransfer(this, this.transferred);
					}
					finally
					{
						this.CloseSockets();
					}
				}
			}
		}
		finally
		{
			base.Dispose(disposing);
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		Stream s = this.Data();
		int n;
		if (!this.block)
		{
			n = s.Read(buffer, offset, count);
		}
		else
		{
			while (this.blockLeft == 0 && !this.blockEof)
			{
				byte[] header = new byte[3];
				if (!this.ReadFully(s, header, 3))
				{
					this.blockEof = true;
					break;
				}
				this.blockLeft = (header[1] << 8) | header[2];
				this.blockEof = (header[0] & 64) != 0;
				// A restart marker block carries no file data.
				if ((header[0] & 16) != 0)
				{
					if (!this.ReadFully(s, new byte[this.blockLeft], this.blockLeft))
					{
						throw new EndOfStreamException();
					}
					this.blockLeft = 0;
				}
			}
			if (this.blockLeft == 0)
			{
				n = 0;
			}
			else
			{
				n = s.Read(buffer, offset, Math.Min(count, this.blockLeft));
				if (n == 0)
				{
					throw new EndOfStreamException();
				}
				this.blockLeft -= n;
			}
		}
		if (n == 0)
		{
			this.eof = true;
		}
		this.transferred += n;
		return n;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		Stream s = this.Data();
		try
		{
			if (!this.block)
			{
				s.Write(buffer, offset, count);
				this.transferred += count;
				return;
			}
			while (count > 0)
			{
				int n = Math.Min(count, 0xFFFF);
				s.Write(new byte[] { 0, (byte)(n >> 8), (byte)n }, 0, 3);
				s.Write(buffer, offset, n);
				this.transferred += n;
				offset += n;
				count -= n;
			}
		}
		catch (IOException)
		{
			this.failed = true;
			throw;
		}
	}

	protected void WriteEofBlock()
	{
		this.Data().Write(new byte[] { 64, 0, 0 }, 0, 3);
		this.Data().Flush();
	}

	public override void Flush()
	{
		if (this.stream != null)
		{
			this.stream.Flush();
		}
	}

	public override bool CanRead
	{
		get { return true; }
	}

	public override bool CanWrite
	{
		get { return true; }
	}

	public override bool CanTimeout
	{
		get { return true; }
	}

	public override int ReadTimeout
	{
		get { return this.readTimeout; }
		set
		{
			this.readTimeout = value;
			this.ApplyTimeouts();
		}
	}

	public override int WriteTimeout
	{
		get { return this.writeTimeout; }
		set
		{
			this.writeTimeout = value;
			this.ApplyTimeouts();
		}
	}

	private Stream Data()
	{
		Stream s = this.stream;
		if (s == null)
		{
			throw new ObjectDisposedException("d", "The data connection is closed.");
		}
		return s;
	}

	private bool ReadFully(Stream s, byte[] buffer, int count)
	{
		int done = 0;
		while (done < count)
		{
			int n = s.Read(buffer, done, count - done);
			if (n == 0)
			{
				if (done == 0)
				{
					return false;
				}
				throw new EndOfStreamException();
			}
			done += n;
		}
		return true;
	}

	private void Open()
	{
		this.ApplyTimeouts();
		this.stream = new NetworkStream(this.socket, false);
	}

	private void ApplyTimeouts()
	{
		Socket s = this.socket;
		if (s != null)
		{
			// 0 and -1 both mean no time limit for a socket.
			s.ReceiveTimeout = this.readTimeout > 0 ? this.readTimeout : 0;
			s.SendTimeout = this.writeTimeout > 0 ? this.writeTimeout : 0;
		}
	}

	private void CloseSockets()
	{
		Stream s = this.stream;
		this.stream = null;
		Socket data = this.socket;
		this.socket = null;
		Socket listening = this.listener;
		this.listener = null;
		try
		{
			if (s != null)
			{
				s.Close();
			}
		}
		catch (IOException)
		{
		}
		finally
		{
			if (data != null)
			{
				data.Close();
			}
			if (listening != null)
			{
				listening.Close();
			}
		}
	}
}
