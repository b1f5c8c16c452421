using System;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// Progress of a transfer from a source file system to a destination file system. At the
	/// start of a file a handler may set Skip, or change SourcePath and DestinationPath.
	/// </summary>
	public class FileSystemProgressEventArgs : EventArgs
	{
		private readonly object _userState;
		private readonly TransferState _state;
		private readonly long _bytesTransferred;
		private readonly int _bytesSinceLastEvent;
		private readonly FileSystem _sourceFileSystem;
		private readonly IFileInfo _sourceItem;
		private readonly FileSystem _destinationFileSystem;
		private readonly IFileInfo _destinationItem;
		private readonly Stream _sourceStream;
		private readonly long _sourceOffset;
		private readonly long _destinationOffset;
		private readonly long _length;
		private readonly Stream _destinationStream;

		public FileSystemProgressEventArgs(object userState, TransferState state, long bytesTransferred, int bytesSinceLastEvent,
		                                   FileSystem sourceFileSystem, string sourcePath, IFileInfo sourceItem,
		                                   FileSystem destinationFileSystem, string destinationPath, IFileInfo destinationItem,
		                                   Stream sourceStream, long sourceOffset, long destinationOffset, long length, Stream destinationStream)
		{
			_userState = userState;
			_state = state;
			_bytesTransferred = bytesTransferred;
			_bytesSinceLastEvent = bytesSinceLastEvent;
			_sourceFileSystem = sourceFileSystem;
			SourcePath = sourcePath;
			_sourceItem = sourceItem;
			_destinationFileSystem = destinationFileSystem;
			DestinationPath = destinationPath;
			_destinationItem = destinationItem;
			_sourceStream = sourceStream;
			_sourceOffset = sourceOffset;
			_destinationOffset = destinationOffset;
			_length = length;
			_destinationStream = destinationStream;
		}

		public object UserState
		{
			get { return _userState; }
		}

		public TransferState State
		{
			get { return _state; }
		}

		/// <summary>
		/// Bytes of the current file transferred so far.
		/// </summary>
		public long BytesTransferred
		{
			get { return _bytesTransferred; }
		}

		public int BytesSinceLastEvent
		{
			get { return _bytesSinceLastEvent; }
		}

		public FileSystem SourceFileSystem
		{
			get { return _sourceFileSystem; }
		}

		public string SourcePath { get; set; }

		public IFileInfo SourceItem
		{
			get { return _sourceItem; }
		}

		public FileSystem DestinationFileSystem
		{
			get { return _destinationFileSystem; }
		}

		public string DestinationPath { get; set; }

		public IFileInfo DestinationItem
		{
			get { return _destinationItem; }
		}

		public Stream SourceStream
		{
			get { return _sourceStream; }
		}

		public long SourceOffset
		{
			get { return _sourceOffset; }
		}

		public long DestinationOffset
		{
			get { return _destinationOffset; }
		}

		/// <summary>
		/// Bytes to transfer, or -1 when not known.
		/// </summary>
		public long Length
		{
			get { return _length; }
		}

		public Stream DestinationStream
		{
			get { return _destinationStream; }
		}

		/// <summary>
		/// Set at the start of a file to leave that file out.
		/// </summary>
		public bool Skip { get; set; }
	}
}
