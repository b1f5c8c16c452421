using System;
using System.IO;
using System.IO.Compression;

namespace Quatezo.Net
{
	/// <summary>
	/// MODE Z data: a zlib stream (RFC 1950: a two-byte header, deflate data, the Adler-32 of the
	/// plain data) over the data connection. Decompress reads plain data from the compressed stream;
	/// Compress writes plain data compressed, and Close ends the zlib stream.
	/// </summary>
	internal class ZlibCompressedStream : UnseekableStream
	{
		private readonly Stream inner;
		private readonly CompressionMode mode;
		private readonly bool leaveOpen;
		private DeflateStream deflate;
		private bool started;
		private bool finished;
		private bool closed;
		private uint adler = 1;

		internal ZlibCompressedStream(Stream inner, CompressionMode mode, bool leaveOpen)
		{
			this.inner = inner;
			this.mode = mode;
			this.leaveOpen = leaveOpen;
		}

		/// <summary>
		/// True once the stream is closed: a transfer writing into it stops.
		/// </summary>
		internal bool IsCancelled()
		{
			return this.closed;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (this.mode != CompressionMode.Decompress)
			{
				throw new NotSupportedException();
			}
			if (!this.started)
			{
				this.started = true;
				byte[] header = new byte[2];
				int got = 0;
				while (got < 2)
				{
					int n = this.inner.Read(header, got, 2 - got);
					if (n == 0)
					{
						break;
					}
					got += n;
				}
				if (got == 0)
				{
					this.finished = true;
				}
				else if (got < 2 || (header[0] & 0x0F) != 8 || ((header[0] << 8) | header[1]) % 31 != 0)
				{
					throw new InvalidDataException("The data is not a zlib stream.");
				}
				else
				{
					this.deflate = new DeflateStream(this.inner, CompressionMode.Decompress, true);
				}
			}
			if (this.finished)
			{
				return 0;
			}
			int read = this.deflate.Read(buffer, offset, count);
			if (read == 0)
			{
				// The Adler-32 trailer and the end of the connection follow the last block.
				this.finished = true;
				byte[] rest = new byte[64];
				while (this.inner.Read(rest, 0, rest.Length) > 0)
				{
				}
			}
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (this.mode != CompressionMode.Compress)
			{
				throw new NotSupportedException();
			}
			this.Begin();
			this.adler = Adler32(this.adler, buffer, offset, count);
			this.deflate.Write(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && !this.closed)
				{
					this.closed = true;
					try
					{
						if (this.mode == CompressionMode.Compress)
						{
							this.Begin();
							this.deflate.Close();
							uint a = this.adler;
							this.inner.Write(new byte[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }, 0, 4);
						}
						else if (this.deflate != null)
						{
							this.deflate.Close();
						}
					}
					finally
					{
						if (!this.leaveOpen)
						{
							this.inner.Close();
						}
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		private void Begin()
		{
			if (!this.started)
			{
				this.started = true;
				// CMF 0x78: deflate with a 32 KB window; FLG 0x9C: default level, check bits.
				this.inner.Write(new byte[] { 0x78, 0x9C }, 0, 2);
				this.deflate = new DeflateStream(this.inner, CompressionMode.Compress, true);
			}
		}

		private static uint Adler32(uint adler, byte[] buffer, int offset, int count)
		{
			uint a = adler & 0xFFFF;
			uint b = adler >> 16;
			while (count > 0)
			{
				// 5552 bytes is the most that can be summed before b can overflow.
				int n = Math.Min(count, 5552);
				count -= n;
				while (n-- > 0)
				{
					a += buffer[offset++];
					b += a;
				}
				a %= 65521;
				b %= 65521;
			}
			return (b << 16) | a;
		}

		public override void Flush()
		{
			this.inner.Flush();
		}

		public override bool CanRead
		{
			get { return this.mode == CompressionMode.Decompress; }
		}

		public override bool CanWrite
		{
			get { return this.mode == CompressionMode.Compress; }
		}
	}
}
