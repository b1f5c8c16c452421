using System;
using System.Collections.Generic;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// The local disk as a FileSystem, so TransferFiles can copy between it and a remote file
	/// system. Relative paths are taken under the process's current directory.
	/// </summary>
	public class DiskFileSystem : FileSystem
	{
		private const int BufferSize = 64 * 1024;

		/// <summary>
		/// Shared by every user of Default. Clone gives a separate instance with the same members.
		/// </summary>
		private static readonly DiskFileSystem s_default = new DiskFileSystem();

		/// <summary>
		/// The instance the Ftp local-path methods use.
		/// </summary>
		public static DiskFileSystem Default
		{
			get { return s_default; }
		}

		#region Paths

		public override char[] DirectorySeparators
		{
			get
			{
				// Where both separators are '/', one entry avoids listing the same character
				// twice.
				return (Path.DirectorySeparatorChar == Path.AltDirectorySeparatorChar)
					? new char[] { Path.DirectorySeparatorChar }
					: new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			}
		}

		public override char[] InvalidPathChars
		{
			get { return Path.GetInvalidPathChars(); }
		}

		public override string NormalizePath(string path)
		{
			return Path.GetFullPath(path);
		}

		public override void ValidatePath(string path, string paramName)
		{
			FileSystemPath.ValidateLocalPath(path, paramName);
		}

		public override void ValidatePathCanBeEmpty(string path, string paramName)
		{
			FileSystemPath.ValidateLocalPathCanBeEmpty(path, paramName);
		}

		public override string CombinePath(string path1, string path2)
		{
			return Path.Combine(path1, path2);
		}

		public override string GetDirectoryName(string path)
		{
			return Path.GetDirectoryName(path);
		}

		public override string GetFileName(string path)
		{
			return Path.GetFileName(path);
		}

		public override bool IsPathRooted(string path)
		{
			return Path.IsPathRooted(path);
		}

		#endregion

		#region Directories and items

		public override void SetCurrentDirectory(string path)
		{
			Directory.SetCurrentDirectory(path);
		}

		public override string GetCurrentDirectory()
		{
			return Directory.GetCurrentDirectory();
		}

		public override void CreateDirectory(string path)
		{
			Directory.CreateDirectory(path);
		}

		/// <summary>
		/// Removes an empty directory.
		/// </summary>
		public override void DeleteDirectory(string path)
		{
			Directory.Delete(path);
		}

		public override void DeleteFile(string path)
		{
			File.Delete(path);
		}

		public override bool DirectoryExists(string path)
		{
			return Directory.Exists(path);
		}

		public override bool FileExists(string path)
		{
			return File.Exists(path);
		}

		public override void Rename(string fromPath, string toPath)
		{
			// Directories are tested first. Any other path, existing or not, goes to File.Move,
			// which throws if nothing is there.
			if (Directory.Exists(fromPath))
			{
				Directory.Move(fromPath, toPath);
			}
			else
			{
				File.Move(fromPath, toPath);
			}
		}

		public override DateTime GetLastWriteTime(string path)
		{
			return Directory.Exists(path) ? Directory.GetLastWriteTime(path) : new FileInfo(path).LastWriteTime;
		}

		public override void SetLastWriteTime(string path, DateTime newDateTime)
		{
			if (Directory.Exists(path))
			{
				Directory.SetLastWriteTime(path, newDateTime);
			}
			else
			{
				File.SetLastWriteTime(path, newDateTime);
			}
		}

		public override long GetFileLength(string path)
		{
			return new FileInfo(path).Length;
		}

		public override IFileInfo GetFileInfo(string path)
		{
			if (Directory.Exists(path))
			{
				return new DiskFileInfo(this, new DirectoryInfo(path));
			}
			if (File.Exists(path))
			{
				return new DiskFileInfo(this, new FileInfo(path));
			}
			// Null, not an exception, when nothing exists at the path.
			return null;
		}

		public override IFileInfo CreateFileInfo(string path, FileAttributes attrs, long size, DateTime lastWriteTime)
		{
			return new DiskFileInfo(this, path, attrs, size, lastWriteTime);
		}

		#endregion

		#region Listings

		/// <summary>
		/// The items of the directory at arguments (empty or null: the current directory); a file
		/// path lists that file.
		/// </summary>
		public override IFileInfoCollection ListDirectory(string arguments, SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			string path = string.IsNullOrEmpty(arguments) ? GetCurrentDirectory() : arguments;
			FileSystemInfo[] infos;
			// A file path yields a one-item listing, so a single file is listed the same way as a
			// directory.
			if (File.Exists(path))
			{
				infos = new FileSystemInfo[] { new FileInfo(path) };
			}
			else
			{
				infos = new DirectoryInfo(path).GetFileSystemInfos();
			}
			List<IFileInfo> items = new List<IFileInfo>();
			foreach (FileSystemInfo info in infos)
			{
				DiskFileInfo item = new DiskFileInfo(this, info);
				// With alwaysIncludeDirectories, directories are kept even when they fail the
				// condition.
				if (searchCondition == null || searchCondition.Matches(item) || (alwaysIncludeDirectories && item.IsDirectory))
				{
					items.Add(item);
				}
			}
			// The count before filtering goes with the result, as UnfilteredCount.
			return new DiskFileInfoCollection(items, infos.Length);
		}

		public override string[] ListName(string arguments)
		{
			List<string> names = new List<string>();
			foreach (IFileInfo item in ListDirectory(arguments))
			{
				names.Add(item.Name);
			}
			return names.ToArray();
		}

		#endregion

		#region Data

		public override FileSystemFeatures FileSystemFeatures
		{
			get
			{
				FileSystemFeatures features = FileSystemFeatures.Move | FileSystemFeatures.Delete | FileSystemFeatures.FileRenaming
				                              | FileSystemFeatures.SetCreationTime | FileSystemFeatures.SetModifiedTime | FileSystemFeatures.SetAttributes;
				// A '/' separator is taken to mean a Unix-like system with case-sensitive names.
				if (Path.DirectorySeparatorChar == '/')
				{
					features |= FileSystemFeatures.CaseSensitivePaths;
				}
				return features;
			}
		}

		public override CanGetStreamResult CanGetStreamForReading
		{
			get { return CanGetStreamResult.ZeroCopy; }
		}

		public override CanGetStreamResult CanGetStreamForWriting
		{
			get { return CanGetStreamResult.ZeroCopy; }
		}

		public override Stream GetStreamForReading(string filePath, long offset)
		{
			FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			if (offset > 0)
			{
				stream.Seek(offset, SeekOrigin.Begin);
			}
			return stream;
		}

		/// <summary>
		/// Offset 0 creates the file or empties it; a larger offset keeps what lies before it.
		/// </summary>
		public override Stream GetStreamForWriting(string filePath, long offset)
		{
			// Zero or negative offsets truncate. FileShare.None keeps others from opening the file
			// while it is written.
			if (offset <= 0)
			{
				return new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
			}
			FileStream stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
			stream.Seek(offset, SeekOrigin.Begin);
			return stream;
		}

		public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, long sourceOffset,
		                                                  IFileInfo destinationFile, long destinationOffset, long length)
		{
			using (Stream target = GetStreamForWriting(destinationFile.FullName, destinationOffset))
			{
				return Copy(source, sourceOffset, target, length);
			}
		}

		public override long TransferDataFromFileToStream(IFileInfo sourceFile, long sourceOffset, IFileSystem destinationFileSystem,
		                                                  IFileInfo destinationFile, Stream destinationStream, long length)
		{
			// Opened at 0 because Copy skips sourceOffset itself.
			using (Stream source = GetStreamForReading(sourceFile.FullName, 0))
			{
				return Copy(source, sourceOffset, destinationStream, length);
			}
		}

		/// <summary>
		/// Copies length bytes (-1: all) of source, after its first offset bytes, into target;
		/// returns the bytes copied. A cancel request stops it after the current block.
		/// </summary>
		private long Copy(Stream source, long offset, Stream target, long length)
		{
			byte[] buffer = new byte[BufferSize];
			// Seekable sources move relative to their current position; others are read and
			// discarded. If the source ends first, nothing is copied and 0 is returned.
			if (offset > 0)
			{
				if (source.CanSeek)
				{
					source.Seek(offset, SeekOrigin.Current);
				}
				else
				{
					while (offset > 0)
					{
						int skipped = source.Read(buffer, 0, (int)Math.Min(offset, buffer.Length));
						if (skipped == 0)
						{
							break;
						}
						offset -= skipped;
					}
				}
			}
			long total = 0;
			for (;;)
			{
				int count = buffer.Length;
				// A negative length copies to the end of the source. Otherwise each read is capped
				// by what is left: length 100000 reads 65536, then 34464.
				if (length >= 0)
				{
					// The cast cannot overflow, since the value is never above the buffer size.
					count = (int)Math.Min(length - total, count);
					if (count == 0)
					{
						break;
					}
				}
				count = source.Read(buffer, 0, count);
				if (count == 0)
				{
					break;
				}
				target.Write(buffer, 0, count);
				total += count;
				// Cancellation is checked after each written block, so the target may hold a
				// partial copy when this throws.
				if (IsCancelling())
				{
					throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.Cancelled);
				}
			}
			return total;
		}

		public override IFileSystem Clone()
		{
			DiskFileSystem clone = new DiskFileSystem();
			CopyMembersToOtherSystem(clone);
			return clone;
		}

		#endregion
	}
}
