using System;
using System.IO;
using Quatezo.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// The stream a listing's data connection is written into. It splits the bytes into lines,
	/// parses each line, keeps the entries that match the search condition (directories too when
	/// asked), raises the Listing event for each kept entry and collects them for GetList.
	/// </summary>
	internal class FtpListStream : UnseekableStream
	{
		private readonly Ftp _ftp;
		private readonly SearchCondition _condition;
		private readonly bool _alwaysIncludeDirectories;
		private readonly string _basePath;
		private readonly FtpListingEventHandler _listing;
		private readonly FtpListingCommand _listingCommand;
		private readonly FtpFileInfoCollection _list = new FtpFileInfoCollection();
		/// <summary>
		/// Bytes of the line not yet ended by '\n'. Lines are cut on bytes and decoded whole, so a
		/// multi-byte character split between two writes is decoded right.
		/// </summary>
		private readonly MemoryStream _pending = new MemoryStream();
		private bool _cancelled;

		public FtpListStream(Ftp ftp, SearchCondition condition, bool alwaysIncludeDirectories, string basePath,
			FtpListingEventHandler listing, FtpListingCommand listingCommand)
		{
			_ftp = ftp;
			_condition = condition;
			_alwaysIncludeDirectories = alwaysIncludeDirectories;
			_basePath = basePath;
			_listing = listing;
			_listingCommand = listingCommand;
		}

		protected FtpListingCommand ListingCommand
		{
			get { return _listingCommand; }
		}

		/// <summary>
		/// The entries collected so far, with the line left unended by the server parsed too.
		/// </summary>
		public IFileInfoCollection GetList()
		{
			string rest = TakePending();
			if (rest != null)
			{
				OnLine(rest);
			}
			return _list;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			int start = offset;
			int end = offset + count;
			for (int i = offset; i < end; i++)
			{
				if (buffer[i] == (byte)'\n')
				{
					_pending.Write(buffer, start, i - start);
					start = i + 1;
					OnLine(TakePending() ?? "");
				}
			}
			_pending.Write(buffer, start, end - start);
		}

		/// <summary>
		/// The unended line decoded and trimmed of its CR, or null when there is none; the buffer
		/// is emptied.
		/// </summary>
		protected string TakePending()
		{
			if (_pending.Length == 0)
			{
				return null;
			}
			string line = PeekPending();
			_pending.SetLength(0);
			return line;
		}

		protected string PeekPending()
		{
			if (_pending.Length == 0)
			{
				return null;
			}
			return _ftp.GetEncoding().GetString(_pending.GetBuffer(), 0, (int)_pending.Length).TrimEnd('\r');
		}

		private void OnLine(string line)
		{
			if (_cancelled || line.Length == 0)
			{
				return;
			}
			ProcessLine(line);
		}

		protected virtual void ProcessLine(string line)
		{
			FtpFileInfo info = FtpParseProvider.GetFileInfo(_ftp, line, _listingCommand);
			if (info == null)
			{
				return;
			}
			if (_basePath != null)
			{
				info.FullName = FileSystemPath.Combine(_basePath, info.Name);
			}
			_list._unfilteredCount++;
			if (!(_alwaysIncludeDirectories && info.IsDirectory) && !info.Matches(_condition))
			{
				return;
			}
			FtpListingEventArgs e = Raise(line, info);
			if (e == null || !e.Skip && e.File != null)
			{
				_list.AddIfAbsent(e == null ? info : e.File);
			}
		}

		/// <summary>
		/// Raises Listing, if anyone listens, and notes a Cancel: lines after this one are passed
		/// over. Returns null when there is no handler.
		/// </summary>
		protected FtpListingEventArgs Raise(string line, FtpFileInfo info)
		{
			if (_listing == null)
			{
				return null;
			}
			FtpListingEventArgs e = new FtpListingEventArgs(_listingCommand, line, info);
			_listing(_ftp, e);
			if (e.Cancel)
			{
				_cancelled = true;
			}
			return e;
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override void Flush()
		{
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
