using System;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// An item (file, directory or link) of a file system.
	/// </summary>
	public interface IFileInfo
	{
		string Name { get; }

		string FullName { get; }

		long Length { get; }

		bool IsFile { get; }

		bool IsDirectory { get; }

		bool IsSymlink { get; }

		FileAttributes Attributes { get; }

		DateTime LastWriteTime { get; }

		DateTime CreationTime { get; }

		DateTime LastAccessTime { get; }

		bool IsArchiveItem { get; }

		FileSystem FileSystem { get; }

		void UpdateFullName(string fullName);
	}
}
