using System;
using System.IO;
using System.Threading;

/// <summary>
/// The stream the engines and GetDownloadStream/GetUploadStream move data through: it holds reads
/// and writes to the speed limits (MaxDownloadSpeed / MaxUploadSpeed, KB/s, 0 = unlimited), passes
/// the timeouts on to the data connection, and closing it closes the data connection.
/// </summary>
internal class TransferStream : global::Quatezo.Net.UnseekableStream
{
	private readonly DataConnection inner;
	private readonly Pace reading = new Pace();
	private readonly Pace writing = new Pace();

	/// <summary>
	/// Starts with the Ftp's MaxDownloadSpeed and MaxUploadSpeed.
	/// </summary>
	internal TransferStream(DataConnection inner)
	{
		this.inner = inner;
		this.reading.SetLimit(inner.ftp.maxDownloadSpeed);
		this.writing.SetLimit(inner.ftp.maxUploadSpeed);
	}

	/// <summary>
	/// Sets the download speed limit in KB/s.
	/// </summary>
	internal void SetDownloadLimit(int kilobytesPerSecond)
	{
		this.reading.SetLimit(kilobytesPerSecond);
	}

	/// <summary>
	/// Sets the upload speed limit in KB/s.
	/// </summary>
	internal void SetUploadLimit(int kilobytesPerSecond)
	{
		this.writing.SetLimit(kilobytesPerSecond);
	}

	internal int SendTimeout
	{
		set { this.inner.WriteTimeout = value; }
	}

	internal int ReceiveTimeout
	{
		set { this.inner.ReadTimeout = value; }
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		this.reading.Start();
		int n = this.inner.Read(buffer, offset, count);
		this.reading.Wait(n);
		this.KeepAlive();
		return n;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		this.writing.Start();
		this.inner.Write(buffer, offset, count);
		this.writing.Wait(count);
		this.KeepAlive();
	}

	/// <summary>
	/// KeepAliveDuringTransfer: as the data moves, Ftp's reply reader sends a NOOP once each
	/// KeepAliveInterval (also after the server's final reply, while buffered data is still read)
	/// and drops the NOOP replies; a final reply read here goes to the data connection, for
	/// Ftp.CompleteTransfer to check.
	/// </summary>
	private void KeepAlive()
	{
		global::Quatezo.Net.Ftp ftp = this.inner.ftp;
		if (ftp.KeepAliveDuringTransfer && (ftp.State == global::Quatezo.IO.RemoteFileSystemState.AwaitingData || ftp.State == global::Quatezo.IO.RemoteFileSystemState.Connected))
		{
			global::Quatezo.Net.FtpResponse response = ftp.PollResponse(true);
			if (response != null && response.CodeGroup != 1)
			{
				this.inner.SetReply(response);
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			if (disposing)
			{
				this.inner.Close();
			}
		}
		finally
		{
			base.Dispose(disposing);
		}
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

	/// <summary>
	/// One direction's limit: after each block it sleeps until the bytes since the limit was set
	/// (or since the first block) fit the allowed rate.
	/// </summary>
	private sealed class Pace
	{
		private int limit;
		private long bytes;
		private int startTick;
		private bool started;

		internal void SetLimit(int kilobytesPerSecond)
		{
			lock (this)
			{
				this.limit = kilobytesPerSecond;
				this.started = false;
			}
		}

		internal void Start()
		{
			lock (this)
			{
				if (!this.started)
				{
					this.started = true;
					this.bytes = 0;
					this.startTick = Environment.TickCount;
				}
			}
		}

		internal void Wait(int count)
		{
			int sleep;
			lock (this)
			{
				if (this.limit <= 0 || !this.started)
				{
					return;
				}
				this.bytes += count;
				long due = this.bytes * 1000 / (this.limit * 1024L);
				sleep = (int)Math.Min(int.MaxValue, due - (Environment.TickCount - this.startTick));
			}
			if (sleep > 0)
			{
				Thread.Sleep(sleep);
			}
		}
	}
}
