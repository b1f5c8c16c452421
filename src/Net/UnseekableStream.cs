using System;
using System.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// A stream that only reads or writes forward: the data and control connections, the listing
	/// streams and the compressing and throttling wrappers over them.
	/// </summary>
	internal abstract class UnseekableStream : Stream
	{
		public override bool CanSeek
		{
			get { return false; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
