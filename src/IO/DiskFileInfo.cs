using System;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// A file, directory or link on the local disk.
	/// </summary>
	internal sealed class DiskFileInfo : IFileInfo
	{
		private readonly DiskFileSystem _fileSystem;
		private readonly FileAttributes _attributes;
		private readonly long _length;
		private readonly DateTime _lastWriteTime;
		private readonly DateTime _creationTime;
		private readonly DateTime _lastAccessTime;
		private string _fullName;
		private string _name;

		public DiskFileInfo(DiskFileSystem fileSystem, FileSystemInfo info)
		{
			_fileSystem = fileSystem;
			_fullName = info.FullName;
			_name = info.Name;
			_attributes = info.Attributes;
			FileInfo file = info as FileInfo;
			// Anything but a FileInfo, such as a directory, has length 0.
			_length = (file != null) ? file.Length : 0;
			_lastWriteTime = info.LastWriteTime;
			_creationTime = info.CreationTime;
			_lastAccessTime = info.LastAccessTime;
		}

		public DiskFileInfo(DiskFileSystem fileSystem, string path, FileAttributes attributes, long length, DateTime lastWriteTime)
		{
			_fileSystem = fileSystem;
			_fullName = path;
			_name = Path.GetFileName(path);
			_attributes = attributes;
			_length = length;
			_lastWriteTime = lastWriteTime;
			// Only the last write time is given, so the creation and access times take the same
			// value.
			_creationTime = lastWriteTime;
			_lastAccessTime = lastWriteTime;
		}

		public string Name
		{
			get { return _name; }
		}

		public string FullName
		{
			get { return _fullName; }
		}

		public long Length
		{
			get { return _length; }
		}

		public bool IsSymlink
		{
			// A reparse point counts as a link even when it is also a directory, so IsDirectory
			// and IsFile are both false for it.
			get { return (_attributes & FileAttributes.ReparsePoint) != 0; }
		}

		public bool IsDirectory
		{
			get { return !IsSymlink && (_attributes & FileAttributes.Directory) != 0; }
		}

		public bool IsFile
		{
			get { return !IsSymlink && (_attributes & FileAttributes.Directory) == 0; }
		}

		public FileAttributes Attributes
		{
			get { return _attributes; }
		}

		public DateTime LastWriteTime
		{
			get { return _lastWriteTime; }
		}

		public DateTime CreationTime
		{
			get { return _creationTime; }
		}

		public DateTime LastAccessTime
		{
			get { return _lastAccessTime; }
		}

		public bool IsArchiveItem
		{
			get { return false; }
		}

		public FileSystem FileSystem
		{
			get { return _fileSystem; }
		}

		public void UpdateFullName(string fullName)
		{
			_fullName = fullName;
			_name = Path.GetFileName(fullName);
		}

		public override string ToString()
		{
			return _name;
		}
	}
}
