using System.Collections;
using Quatezo.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// The stream an NLST, or a raw LIST/MLSD, is written into: each line goes unparsed into the
	/// caller's list, after the Listing event (whose File is null) has let it be skipped.
	/// </summary>
	internal class FtpNameListStream : FtpListStream
	{
		private readonly ArrayList _lines;
		/// <summary>
		/// True while the last item of _lines is a line the server has not ended yet. The caller
		/// reads _lines when the transfer is over and never says so, so that line is shown as it
		/// stands and is taken back when more bytes come.
		/// </summary>
		private bool _partial;

		public FtpNameListStream(Ftp ftp, SearchCondition condition, bool alwaysIncludeDirectories, string basePath,
			FtpListingEventHandler listing, FtpListingCommand listingCommand, ArrayList lines)
			: base(ftp, condition, alwaysIncludeDirectories, basePath, listing, listingCommand)
		{
			_lines = lines;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (_partial)
			{
				_lines.RemoveAt(_lines.Count - 1);
				_partial = false;
			}
			base.Write(buffer, offset, count);
			string rest = PeekPending();
			if (rest != null && rest.Length != 0)
			{
				_lines.Add(rest);
				_partial = true;
			}
		}

		protected override void ProcessLine(string line)
		{
			FtpListingEventArgs e = Raise(line, null);
			if (e == null || !e.Skip)
			{
				_lines.Add(line);
			}
		}
	}
}
