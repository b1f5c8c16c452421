using System;

namespace Quatezo.IO
{
	/// <summary>
	/// What a file system supports.
	/// </summary>
	[Flags]
	public enum FileSystemFeatures
	{
		None = 0,
		/// <summary>
		/// Rename can move an item to another directory of the same file system.
		/// </summary>
		Move = 1,
		Delete = 2,
		FileRenaming = 4,
		CaseSensitivePaths = 8,
		SetCreationTime = 16,
		SetModifiedTime = 32,
		SetAttributes = 64
	}
}
