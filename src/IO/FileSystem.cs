using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Quatezo.IO
{
	/// <summary>
	/// A file system: the local disk (DiskFileSystem) or a remote one (Ftp). Its members are what
	/// the generic multi-file engine TransferFiles drives, so items can be copied and moved between
	/// any two file systems.
	/// </summary>
	public abstract partial class FileSystem : Component, IFileSystem
	{
		private static int s_lastUniqueId;

		private readonly int _uniqueId = Interlocked.Increment(ref s_lastUniqueId);
		private int _threadId = Thread.CurrentThread.ManagedThreadId;
		private volatile bool _cancelling;
		private EventHandler<FileSystemProgressEventArgs> _progress;

		protected FileSystem()
		{
		}

		#region Identity and events

		/// <summary>
		/// A number that tells this instance from the others of the process.
		/// </summary>
		[Browsable(false)]
		public int UniqueId
		{
			get { return _uniqueId; }
		}

		/// <summary>
		/// The managed id of the thread this instance works on: the one that created it, or the
		/// transfer thread a threaded TransferFiles gave it to.
		/// </summary>
		[Browsable(false)]
		public int ThreadId
		{
			get { return _threadId; }
		}

		/// <summary>
		/// When set, event handlers run through it (Progress synchronously, the …Completed events
		/// with BeginInvoke).
		/// </summary>
		[Browsable(false)]
		[DefaultValue(null)]
		public ISynchronizeInvoke SynchronizingObject { get; set; }

		/// <summary>
		/// Occurs at the start and end of each transferred file and while its data moves.
		/// </summary>
		public event EventHandler<FileSystemProgressEventArgs> Progress
		{
			add { lock (this) { _progress += value; } }
			remove { lock (this) { _progress -= value; } }
		}

		/// <summary>
		/// Whether a Progress handler is attached.
		/// </summary>
		protected bool NeedProgression
		{
			get { return _progress != null; }
		}

		protected virtual void OnProgress(FileSystemProgressEventArgs e)
		{
			EventHandler<FileSystemProgressEventArgs> handler = _progress;
			if (handler == null)
			{
				return;
			}
			ISynchronizeInvoke sync = SynchronizingObject;
			if (sync != null && sync.InvokeRequired)
			{
				// Synchronous, so a handler's Skip or changed paths are seen on return.
				sync.Invoke(handler, new object[] { this, e });
			}
			else
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Gives a clone what the base holds: the Progress handlers and the SynchronizingObject.
		/// </summary>
		protected void CopyMembersToOtherSystem(FileSystem other)
		{
			other._progress = _progress;
			other.SynchronizingObject = SynchronizingObject;
		}

		#endregion

		#region Cancel

		/// <summary>
		/// Asks the running operation to stop. TransferFiles stops before its next file with a
		/// FileOperationException of status Cancelled.
		/// </summary>
		public virtual void Cancel()
		{
			_cancelling = true;
		}

		public virtual bool IsCancelling()
		{
			return _cancelling;
		}

		/// <summary>
		/// Makes this file system's running operation stop because the transfer it takes part in
		/// was cancelled on the other side. The base has nothing running to stop.
		/// </summary>
		internal virtual void VerifyCancel()
		{
		}

		/// <summary>
		/// Forgets a cancel request; TransferFiles calls it when it starts.
		/// </summary>
		internal void ResetCancel()
		{
			_cancelling = false;
		}

		#endregion

		/// <summary>
		/// Lets a file system log or translate an exception before it is thrown; the base returns
		/// it as it is.
		/// </summary>
		protected virtual Exception ProcessException(Exception x)
		{
			return x;
		}

		#region Paths

		public abstract char[] DirectorySeparators { get; }

		public abstract char[] InvalidPathChars { get; }

		public abstract string NormalizePath(string path);

		public abstract void ValidatePath(string path, string paramName);

		public abstract void ValidatePathCanBeEmpty(string path, string paramName);

		public abstract string CombinePath(string path1, string path2);

		public abstract string GetDirectoryName(string path);

		public abstract string GetFileName(string path);

		public abstract bool IsPathRooted(string path);

		#endregion

		#region Directories and items

		public abstract void SetCurrentDirectory(string remotePath);

		public abstract string GetCurrentDirectory();

		public abstract void CreateDirectory(string remotePath);

		public abstract void DeleteDirectory(string remotePath);

		public abstract void DeleteFile(string remotePath);

		public abstract bool DirectoryExists(string remotePath);

		public abstract bool FileExists(string remotePath);

		public abstract void Rename(string fromPath, string toPath);

		public abstract DateTime GetLastWriteTime(string remotePath);

		public abstract void SetLastWriteTime(string remotePath, DateTime newDateTime);

		public abstract long GetFileLength(string remotePath);

		/// <summary>
		/// The item at the path, or null when there is none.
		/// </summary>
		public abstract IFileInfo GetFileInfo(string remotePath);

		public abstract IFileInfo CreateFileInfo(string path, FileAttributes attrs, long size, DateTime lastWriteTime);

		/// <summary>
		/// Creates the directory, and any missing parent, unless it exists.
		/// </summary>
		protected virtual void EnsuresDirectoryCreated(string directoryPath)
		{
			if (string.IsNullOrEmpty(directoryPath) || DirectoryExists(directoryPath))
			{
				return;
			}
			string parent = GetDirectoryName(directoryPath);
			if (!string.IsNullOrEmpty(parent) && parent != directoryPath)
			{
				EnsuresDirectoryCreated(parent);
			}
			CreateDirectory(directoryPath);
		}

		/// <summary>
		/// Whether TransferFiles changes into a directory before listing it.
		/// </summary>
		public virtual bool ChangeDirectoryBeforeListing { get; set; }

		/// <summary>
		/// Whether TransferFiles changes into a file's directory before transferring or deleting it.
		/// </summary>
		public virtual bool ChangeDirectoryBeforeFileOperation { get; set; }

		#endregion

		#region Listings

		public virtual IFileInfoCollection ListDirectory()
		{
			return ListDirectory(null, null, false);
		}

		public virtual IFileInfoCollection ListDirectory(SearchCondition searchCondition)
		{
			return ListDirectory(null, searchCondition, false);
		}

		public virtual IFileInfoCollection ListDirectory(string parameter)
		{
			return ListDirectory(parameter, null, false);
		}

		public virtual IFileInfoCollection ListDirectory(SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			return ListDirectory(null, searchCondition, alwaysIncludeDirectories);
		}

		public virtual IFileInfoCollection ListDirectory(string parameter, SearchCondition searchCondition)
		{
			return ListDirectory(parameter, searchCondition, false);
		}

		/// <summary>
		/// The items of a directory (null: the current one) that searchCondition matches (null:
		/// all), with every directory too when alwaysIncludeDirectories is set.
		/// </summary>
		public abstract IFileInfoCollection ListDirectory(string arguments, SearchCondition searchCondition, bool alwaysIncludeDirectories);

		public virtual string[] ListName()
		{
			return ListName(null);
		}

		public abstract string[] ListName(string arguments);

		public virtual string[] ListRawName()
		{
			return ListRawName(null);
		}

		public virtual string[] ListRawName(string arguments)
		{
			return ListName(arguments);
		}

		#endregion

		#region Data

		public abstract FileSystemFeatures FileSystemFeatures { get; }

		public abstract CanGetStreamResult CanGetStreamForReading { get; }

		public abstract CanGetStreamResult CanGetStreamForWriting { get; }

		public abstract Stream GetStreamForReading(string filePath, long offset);

		public abstract Stream GetStreamForWriting(string filePath, long offset);

		/// <summary>
		/// Writes length bytes (-1: to its end) of source, from sourceOffset, into destinationFile
		/// at destinationOffset, and returns the bytes written. sourceFileSystem and sourceFile
		/// only describe where the data comes from.
		/// </summary>
		public abstract long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, long sourceOffset,
		                                                  IFileInfo destinationFile, long destinationOffset, long length);

		public virtual long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, IFileInfo destinationFile)
		{
			return TransferDataFromStreamToFile(sourceFileSystem, sourceFile, source, 0, destinationFile, 0, -1);
		}

		/// <summary>
		/// Writes length bytes (-1: to its end) of sourceFile, from sourceOffset, into
		/// destinationStream, and returns the bytes written. destinationFileSystem and
		/// destinationFile only describe where the data goes.
		/// </summary>
		public abstract long TransferDataFromFileToStream(IFileInfo sourceFile, long sourceOffset, IFileSystem destinationFileSystem,
		                                                  IFileInfo destinationFile, Stream destinationStream, long length);

		protected internal virtual long TransferDataFromFileToStream(IFileInfo sourceFile, IFileSystem destinationFileSystem, IFileInfo destinationFile,
		                                                             Stream destinationStream, bool asciiTransfer, long sourceOffset)
		{
			return TransferDataFromFileToStream(sourceFile, sourceOffset, destinationFileSystem, destinationFile, destinationStream, -1);
		}

		/// <summary>
		/// A new, unconnected file system of the same kind and settings.
		/// </summary>
		public abstract IFileSystem Clone();

		#endregion

		#region Async dispatch (implemented by the file systems that offer Begin/End methods)

		internal virtual IAsyncResult BeginInvokeMethod(AsyncCallback callback, object state, MethodInfo method, params object[] args)
		{
			throw new NotSupportedException();
		}

		internal virtual object EndInvokeMethod(IAsyncResult asyncResult, MethodBase method)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
