using System;
using System.IO;
using System.IO.Compression;
using Quatezo.Net;

/// <summary>
/// The MODE Z upload source: reading it gives the zlib-compressed form of up to length bytes of the
/// source stream (all of it when length is negative).
/// </summary>
internal class ZlibUploadStream : UnseekableStream
{
	private readonly Stream source;
	private readonly MemoryStream output = new MemoryStream();
	private readonly ZlibCompressedStream zlib;
	private readonly byte[] chunk = new byte[65536];
	private long left;
	private long consumed;
	private int outputPosition;
	private bool done;

	internal ZlibUploadStream(Stream source, long length)
	{
		this.source = source;
		this.left = length;
		this.zlib = new ZlibCompressedStream(this.output, CompressionMode.Compress, true);
	}

	/// <summary>
	/// Source bytes consumed so far.
	/// </summary>
	internal long GetBytesConsumed()
	{
		return this.consumed;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		while (this.output.Length == this.outputPosition)
		{
			if (this.done)
			{
				return 0;
			}
			this.output.SetLength(0);
			this.outputPosition = 0;
			int n = this.chunk.Length;
			if (this.left >= 0)
			{
				n = (int)Math.Min(n, this.left);
			}
			if (n > 0)
			{
				n = this.source.Read(this.chunk, 0, n);
			}
			if (n == 0)
			{
				// Writes the last deflate block and the Adler-32 trailer.
				this.zlib.Close();
				this.done = true;
			}
			else
			{
				this.zlib.Write(this.chunk, 0, n);
				this.consumed += n;
				this.left -= n;
			}
		}
		int copied = (int)Math.Min(count, this.output.Length - this.outputPosition);
		Array.Copy(this.output.GetBuffer(), this.outputPosition, buffer, offset, copied);
		this.outputPosition += copied;
		return copied;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		throw new NotSupportedException();
	}

	public override void Flush()
	{
	}

	public override bool CanRead
	{
		get { return true; }
	}

	public override bool CanWrite
	{
		get { return false; }
	}
}
