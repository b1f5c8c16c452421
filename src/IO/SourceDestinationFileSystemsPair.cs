using System;

namespace Quatezo.IO
{
	/// <summary>
	/// The two file systems (clones of the caller's) one transfer thread of a threaded
	/// TransferFiles works with. They stay connected; the caller disposes of them.
	/// </summary>
	public class SourceDestinationFileSystemsPair
	{
		private readonly FileSystem _source;
		private readonly FileSystem _destination;
		private volatile Exception _error;

		internal SourceDestinationFileSystemsPair(FileSystem source, FileSystem destination)
		{
			_source = source;
			_destination = destination;
		}

		public FileSystem Source
		{
			get { return _source; }
		}

		public FileSystem Destination
		{
			get { return _destination; }
		}

		/// <summary>
		/// The exception this pair's thread stopped with, or null.
		/// </summary>
		public Exception Error
		{
			get { return _error; }
			internal set { _error = value; }
		}
	}
}
