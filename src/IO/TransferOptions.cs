namespace Quatezo.IO
{
	/// <summary>
	/// How FileSystem.TransferFiles chooses, places and resolves the items it transfers.
	/// </summary>
	public class TransferOptions
	{
		/// <summary>
		/// Files only: no directories, existing destination files handled by fileExistsAction,
		/// links followed to what they point at.
		/// </summary>
		public TransferOptions(SearchCondition searchCondition, FileExistsResolveAction fileExistsAction, bool asciiTransfer)
			: this(false, false, false, searchCondition, fileExistsAction, SymlinksResolveAction.CopyRecursively, asciiTransfer)
		{
		}

		/// <summary>
		/// As the SearchCondition form, with a wildcard name pattern (see NameSearchCondition);
		/// null takes every file.
		/// </summary>
		public TransferOptions(string searchPattern, FileExistsResolveAction fileExistsAction, bool asciiTransfer)
			: this(searchPattern == null ? null : new NameSearchCondition(searchPattern), fileExistsAction, asciiTransfer)
		{
		}

		public TransferOptions(bool transferDirectories, bool recursive, bool alwaysIncludeDirectories, SearchCondition searchCondition,
		                       FileExistsResolveAction fileExistsAction, SymlinksResolveAction symlinksAction, bool asciiTransfer)
		{
			TransferDirectories = transferDirectories;
			Recursive = recursive;
			AlwaysIncludeDirectories = alwaysIncludeDirectories;
			SearchCondition = searchCondition;
			FileExistsResolveAction = fileExistsAction;
			SymlinksResolveAction = symlinksAction;
			AsciiTransfer = asciiTransfer;
		}

		/// <summary>
		/// Directories are transferred: created at the destination and filled with their files.
		/// When false, only files are transferred and directories are left out.
		/// </summary>
		public bool TransferDirectories { get; set; }

		/// <summary>
		/// With TransferDirectories, subdirectories are transferred at every depth. Without
		/// Recursive, a directory named in the file list brings its own files only, and the
		/// subdirectories of a listed source directory are left out.
		/// </summary>
		public bool Recursive { get; set; }

		/// <summary>
		/// SearchCondition is applied to files only, so directories are still descended.
		/// </summary>
		public bool AlwaysIncludeDirectories { get; set; }

		/// <summary>
		/// Chooses the items taken from each listed directory; null takes all. Items named in the
		/// file list are taken as given.
		/// </summary>
		public SearchCondition SearchCondition { get; set; }

		public FileExistsResolveAction FileExistsResolveAction { get; set; }

		public SymlinksResolveAction SymlinksResolveAction { get; set; }

		/// <summary>
		/// Passed to the source file system's file-to-stream transfer (ASCII instead of binary).
		/// </summary>
		public bool AsciiTransfer { get; set; }

		/// <summary>
		/// Each source file is removed once it has arrived (or renamed, when source and
		/// destination are one file system that supports Move).
		/// </summary>
		public bool MoveFiles { get; set; }
	}
}
