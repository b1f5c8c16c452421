using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Quatezo.IO
{
	/// <summary>
	/// The multi-file engine. TransferFiles first walks the source (listing directories, creating
	/// the destination directories) into a list of file jobs, then transfers each file through the
	/// two file systems' own members, on the caller's thread or on threads with clones.
	/// </summary>
	public abstract partial class FileSystem
	{
		/// <summary>
		/// A source directory the transfer took; with MoveFiles it is removed at the end unless
		/// something in it stays behind.
		/// </summary>
		private sealed class DirectoryJob
		{
			public readonly string SourcePath;
			public readonly DirectoryJob Parent;
			public bool Keep;

			public DirectoryJob(string sourcePath, DirectoryJob parent)
			{
				SourcePath = sourcePath;
				Parent = parent;
			}
		}

		private sealed class FileJob
		{
			public readonly IFileInfo Item;
			public readonly string SourcePath;
			public readonly string DestinationPath;
			public readonly DirectoryJob Parent;

			public FileJob(IFileInfo item, string sourcePath, string destinationPath, DirectoryJob parent)
			{
				Item = item;
				SourcePath = sourcePath;
				DestinationPath = destinationPath;
				Parent = parent;
			}
		}

		private sealed class TransferPlan
		{
			public readonly FileSystem Source;
			public readonly FileSystem Destination;
			public readonly TransferOptions Options;
			public readonly List<FileJob> Files = new List<FileJob>();
			public readonly List<DirectoryJob> Directories = new List<DirectoryJob>();

			public TransferPlan(FileSystem source, FileSystem destination, TransferOptions options)
			{
				Source = source;
				Destination = destination;
				Options = options;
			}

			/// <summary>
			/// A rename does the move: one file system, and it can move items.
			/// </summary>
			public bool Renames
			{
				get { return Options.MoveFiles && Source == Destination && (Source.FileSystemFeatures & FileSystemFeatures.Move) != 0; }
			}
		}

		/// <summary>
		/// Transfers the items named in filesToTransfer (names under sourceDirectoryPath; null:
		/// what the directory holds that options.SearchCondition matches) from source into
		/// destinationDirectoryPath on destination. With threads &gt; 0 the files are shared among
		/// that many threads, each with its own clones of the two file systems (connected and
		/// logged in like the originals); the pairs of clones are returned, and waitForThreads
		/// says whether to wait for the threads to end.
		/// </summary>
		public static SourceDestinationFileSystemsPair[] TransferFiles(FileSystem source, string sourceDirectoryPath, string[] filesToTransfer,
		                                                               FileSystem destination, string destinationDirectoryPath,
		                                                               TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferItems(source, sourceDirectoryPath, filesToTransfer, null, destination, destinationDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// As the string[] form, with the items given as IFileInfo (their Name is taken under
		/// sourceDirectoryPath).
		/// </summary>
		public static SourceDestinationFileSystemsPair[] TransferFiles(FileSystem source, string sourceDirectoryPath, IFileInfo[] filesToTransfer,
		                                                               FileSystem destination, string destinationDirectoryPath,
		                                                               TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferItems(source, sourceDirectoryPath, null, filesToTransfer, destination, destinationDirectoryPath, options, threads, waitForThreads);
		}

		private static SourceDestinationFileSystemsPair[] TransferItems(FileSystem source, string sourceDirectoryPath, string[] names, IFileInfo[] items,
		                                                           FileSystem destination, string destinationDirectoryPath,
		                                                           TransferOptions options, int threads, bool waitForThreads)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}
			source.ValidatePathCanBeEmpty(sourceDirectoryPath ?? string.Empty, "sourceDirectoryPath");
			destination.ValidatePathCanBeEmpty(destinationDirectoryPath ?? string.Empty, "destinationDirectoryPath");
			source.ResetCancel();
			destination.ResetCancel();

			TransferPlan plan = new TransferPlan(source, destination, options);
			string sourceStart = StartDirectory(source);
			string destinationStart = (destination == source) ? null : StartDirectory(destination);
			bool done = false;
			try
			{
				string sourceDirectory = Resolve(source, sourceDirectoryPath, sourceStart);
				string destinationDirectory = Resolve(destination, destinationDirectoryPath, (destination == source) ? sourceStart : destinationStart);
				destination.EnsuresDirectoryCreated(destinationDirectory);
				AddTopLevel(plan, sourceDirectory, destinationDirectory, names, items);

				if (threads <= 0 || plan.Files.Count == 0)
				{
					foreach (FileJob job in plan.Files)
					{
						TransferFile(plan, source, destination, job);
					}
					RemoveMovedDirectories(plan, source);
					done = true;
					return new SourceDestinationFileSystemsPair[0];
				}
				done = true;
			}
			finally
			{
				Restore(source, sourceStart, done);
				Restore(destination, destinationStart, done);
			}
			return RunThreads(plan, threads, waitForThreads);
		}

		#region Planning

		/// <summary>
		/// The current directory to return to, when the file system will be moved out of it.
		/// </summary>
		private static string StartDirectory(FileSystem fs)
		{
			return (fs.ChangeDirectoryBeforeListing || fs.ChangeDirectoryBeforeFileOperation) ? fs.GetCurrentDirectory() : null;
		}

		private static string Resolve(FileSystem fs, string path, string currentDirectory)
		{
			path = path ?? string.Empty;
			if (fs.IsPathRooted(path))
			{
				return path;
			}
			return fs.CombinePath(currentDirectory ?? fs.GetCurrentDirectory(), path);
		}

		private static void Restore(FileSystem fs, string directory, bool succeeded)
		{
			if (directory == null)
			{
				return;
			}
			if (succeeded)
			{
				fs.SetCurrentDirectory(directory);
				return;
			}
			try
			{
				fs.SetCurrentDirectory(directory);
			}
			catch
			{
				// The transfer's own exception is the one that reaches the caller.
			}
		}

		private static void AddTopLevel(TransferPlan plan, string sourceDirectory, string destinationDirectory, string[] names, IFileInfo[] items)
		{
			FileSystem source = plan.Source;
			if (names == null && items == null)
			{
				AddContents(plan, sourceDirectory, destinationDirectory, null);
				return;
			}
			if (names != null)
			{
				foreach (string name in names)
				{
					if (string.IsNullOrEmpty(name))
					{
						// No name: the directory itself, so what it holds.
						AddContents(plan, sourceDirectory, destinationDirectory, null);
						continue;
					}
					string path = source.CombinePath(sourceDirectory, name);
					IFileInfo item = source.GetFileInfo(path);
					if (item == null)
					{
						throw new FileOperationException(string.Format("'{0}' was not found.", path), FileOperationExceptionStatus.NotFound);
					}
					AddItem(plan, item, path, destinationDirectory, null, true);
				}
				return;
			}
			foreach (IFileInfo item in items)
			{
				if (item != null)
				{
					AddItem(plan, item, source.CombinePath(sourceDirectory, item.Name), destinationDirectory, null, true);
				}
			}
		}

		/// <summary>
		/// Adds what sourceDirectory holds that the search condition takes. Anything left out keeps
		/// the directory from being removed after a move.
		/// </summary>
		private static void AddContents(TransferPlan plan, string sourceDirectory, string destinationDirectory, DirectoryJob parent)
		{
			FileSystem source = plan.Source;
			CheckCancel(plan.Source, plan.Destination);
			IFileInfoCollection listing;
			if (source.ChangeDirectoryBeforeListing)
			{
				source.SetCurrentDirectory(sourceDirectory);
				listing = source.ListDirectory();
			}
			else
			{
				listing = source.ListDirectory(sourceDirectory);
			}
			SearchCondition condition = plan.Options.SearchCondition;
			foreach (IFileInfo item in listing)
			{
				if (item.Name == "." || item.Name == "..")
				{
					continue;
				}
				bool taken = condition == null || condition.Matches(item) || (plan.Options.AlwaysIncludeDirectories && item.IsDirectory);
				if (!taken || !AddItem(plan, item, source.CombinePath(sourceDirectory, item.Name), destinationDirectory, parent, false))
				{
					Keep(parent);
				}
			}
		}

		/// <summary>
		/// Adds a file job, or a directory with its content; false when the item is left out.
		/// named: the item was named in the caller's list (a directory so named is taken even
		/// without Recursive).
		/// </summary>
		private static bool AddItem(TransferPlan plan, IFileInfo item, string sourcePath, string destinationDirectory, DirectoryJob parent, bool named)
		{
			TransferOptions options = plan.Options;
			bool isDirectory = item.IsDirectory;
			bool isFile = item.IsFile;
			bool isLink = !isDirectory && !isFile && item.IsSymlink;
			if (isLink)
			{
				if (plan.Renames)
				{
					// A move within one file system renames the link itself.
					isFile = true;
				}
				else if (options.SymlinksResolveAction == SymlinksResolveAction.Skip)
				{
					return false;
				}
				else if (plan.Source.DirectoryExists(sourcePath))
				{
					isDirectory = true;
				}
				else
				{
					isFile = true;
				}
			}
			string destinationPath = plan.Destination.CombinePath(destinationDirectory, item.Name);
			if (isFile)
			{
				plan.Files.Add(new FileJob(item, sourcePath, destinationPath, parent));
				return true;
			}
			if (!isDirectory || !options.TransferDirectories || !(named || options.Recursive))
			{
				return false;
			}
			DirectoryJob directory = new DirectoryJob(sourcePath, parent);
			if (isLink)
			{
				// The files are taken through the link; the link itself stays.
				directory.Keep = true;
				Keep(parent);
			}
			plan.Directories.Add(directory);
			plan.Destination.EnsuresDirectoryCreated(destinationPath);
			AddContents(plan, sourcePath, destinationPath, directory);
			return true;
		}

		private static void Keep(DirectoryJob directory)
		{
			for (; directory != null && !directory.Keep; directory = directory.Parent)
			{
				directory.Keep = true;
			}
		}

		#endregion

		#region Transfer

		private static void CheckCancel(params FileSystem[] systems)
		{
			foreach (FileSystem fs in systems)
			{
				if (fs.IsCancelling())
				{
					throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.Cancelled);
				}
			}
		}

		/// <summary>
		/// Raises Progress on both file systems (once when they are the same).
		/// </summary>
		private static void RaiseProgress(FileSystem source, FileSystem destination, FileSystemProgressEventArgs e)
		{
			source.OnProgress(e);
			if (destination != source)
			{
				destination.OnProgress(e);
			}
		}

		/// <summary>
		/// Transfers one file from source to destination (the plan's file systems or their
		/// clones): Progress at its start (where a handler may skip it or change its paths) and at
		/// its end, the existing-file rule, and the move.
		/// </summary>
		private static void TransferFile(TransferPlan plan, FileSystem source, FileSystem destination, FileJob job)
		{
			TransferOptions options = plan.Options;
			CheckCancel(plan.Source, plan.Destination, source, destination);

			bool rename = plan.Renames;
			TransferState startState;
			TransferState endState;
			if (rename)
			{
				startState = TransferState.StartMovingFile;
				endState = TransferState.FileMoved;
			}
			else if (destination is IRemoteFileSystem && !(source is IRemoteFileSystem))
			{
				startState = TransferState.StartUploadingFile;
				endState = TransferState.FileUploaded;
			}
			else
			{
				startState = TransferState.StartDownloadingFile;
				endState = TransferState.FileDownloaded;
			}
			long length = job.Item.Length;
			FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, startState, 0, 0, source, job.SourcePath, job.Item,
			                                                                destination, job.DestinationPath, null, null, 0, 0, length, null);
			RaiseProgress(source, destination, e);
			if (e.Skip)
			{
				Keep(job.Parent);
				return;
			}
			string sourcePath = e.SourcePath;
			string destinationPath = e.DestinationPath;

			if (source.ChangeDirectoryBeforeFileOperation)
			{
				source.SetCurrentDirectory(source.GetDirectoryName(sourcePath));
			}
			if (destination != source && destination.ChangeDirectoryBeforeFileOperation)
			{
				destination.SetCurrentDirectory(destination.GetDirectoryName(destinationPath));
			}

			if ((options.FileExistsResolveAction != FileExistsResolveAction.Overwrite || rename) && destination.FileExists(destinationPath))
			{
				switch (options.FileExistsResolveAction)
				{
					case FileExistsResolveAction.Skip:
						Keep(job.Parent);
						return;
					case FileExistsResolveAction.Throw:
						throw new FileOperationException(string.Format("File '{0}' already exists.", destinationPath), FileOperationExceptionStatus.FileExists);
					default:
						// A rename does not replace a file on every file system.
						destination.DeleteFile(destinationPath);
						break;
				}
			}

			long transferred;
			IFileInfo sourceItem = null;
			IFileInfo destinationItem = null;
			if (rename)
			{
				source.Rename(sourcePath, destinationPath);
				transferred = length;
			}
			else
			{
				long size = Math.Max(length, 0);
				sourceItem = source.CreateFileInfo(sourcePath, FileAttributes.Normal, size, job.Item.LastWriteTime);
				destinationItem = destination.CreateFileInfo(destinationPath, FileAttributes.Normal, size, job.Item.LastWriteTime);
				// A remote source sends the file itself into a stream over the destination file;
				// otherwise the destination takes the file in from a stream over the source file.
				bool sourceSends = (source is IRemoteFileSystem || source.CanGetStreamForReading == CanGetStreamResult.No)
				                   && destination.CanGetStreamForWriting != CanGetStreamResult.No;
				if (sourceSends)
				{
					using (Stream stream = destination.GetStreamForWriting(destinationPath, 0))
					{
						transferred = source.TransferDataFromFileToStream(sourceItem, destination, destinationItem, stream, options.AsciiTransfer, 0);
					}
				}
				else
				{
					using (Stream stream = source.GetStreamForReading(sourcePath, 0))
					{
						transferred = destination.TransferDataFromStreamToFile(source, sourceItem, stream, destinationItem);
					}
				}
				if (options.MoveFiles)
				{
					source.DeleteFile(sourcePath);
				}
			}

			e = new FileSystemProgressEventArgs(null, endState, transferred, 0, source, sourcePath, sourceItem ?? job.Item,
			                                    destination, destinationPath, destinationItem, null, 0, 0, length, null);
			RaiseProgress(source, destination, e);
		}

		/// <summary>
		/// After a move: removes the source directories the transfer took, deepest first, unless
		/// something in them stayed behind.
		/// </summary>
		private static void RemoveMovedDirectories(TransferPlan plan, FileSystem source)
		{
			if (!plan.Options.MoveFiles)
			{
				return;
			}
			for (int i = plan.Directories.Count - 1; i >= 0; i--)
			{
				if (!plan.Directories[i].Keep)
				{
					source.DeleteDirectory(plan.Directories[i].SourcePath);
				}
			}
		}

		#endregion

		#region Threads

		/// <summary>
		/// A clone of fs; a remote one is connected and logged in with the original's parameters.
		/// </summary>
		private static FileSystem CloneConnected(FileSystem fs)
		{
			FileSystem clone = (FileSystem)fs.Clone();
			IRemoteFileSystem remote = fs as IRemoteFileSystem;
			if (remote != null)
			{
				try
				{
					IRemoteFileSystem remoteClone = (IRemoteFileSystem)clone;
					remoteClone.Connect(remote.GetConnectionParameters());
					object[] authentication = remote.GetAuthenticationParameters();
					if (authentication != null)
					{
						remoteClone.Authenticate(authentication);
					}
				}
				catch
				{
					clone.Dispose();
					throw;
				}
			}
			return clone;
		}

		private static SourceDestinationFileSystemsPair[] RunThreads(TransferPlan plan, int threads, bool waitForThreads)
		{
			int count = Math.Min(threads, plan.Files.Count);
			SourceDestinationFileSystemsPair[] pairs = new SourceDestinationFileSystemsPair[count];
			bool same = plan.Source == plan.Destination;
			try
			{
				for (int i = 0; i < count; i++)
				{
					FileSystem source = CloneConnected(plan.Source);
					FileSystem destination;
					try
					{
						destination = same ? source : CloneConnected(plan.Destination);
					}
					catch
					{
						source.Dispose();
						throw;
					}
					pairs[i] = new SourceDestinationFileSystemsPair(source, destination);
				}
			}
			catch
			{
				foreach (SourceDestinationFileSystemsPair pair in pairs)
				{
					if (pair != null)
					{
						pair.Source.Dispose();
						if (!same)
						{
							pair.Destination.Dispose();
						}
					}
				}
				throw;
			}

			Queue<FileJob> queue = new Queue<FileJob>(plan.Files);
			object gate = new object();
			int running = count;
			Exception firstError = null;
			ManualResetEvent finished = new ManualResetEvent(false);

			foreach (SourceDestinationFileSystemsPair pair in pairs)
			{
				SourceDestinationFileSystemsPair own = pair;
				Thread thread = new Thread(delegate()
				{
					own.Source._threadId = Thread.CurrentThread.ManagedThreadId;
					own.Destination._threadId = Thread.CurrentThread.ManagedThreadId;
					try
					{
						for (;;)
						{
							FileJob job;
							lock (gate)
							{
								if (firstError != null || queue.Count == 0)
								{
									break;
								}
								job = queue.Dequeue();
							}
							TransferFile(plan, own.Source, own.Destination, job);
						}
					}
					catch (Exception ex)
					{
						own.Error = ex;
						lock (gate)
						{
							if (firstError == null)
							{
								firstError = ex;
							}
						}
					}
					bool last;
					lock (gate)
					{
						last = --running == 0;
					}
					if (last)
					{
						if (firstError == null)
						{
							try
							{
								RemoveMovedDirectories(plan, own.Source);
							}
							catch (Exception ex)
							{
								own.Error = ex;
								firstError = ex;
							}
						}
						finished.Set();
					}
				});
				thread.IsBackground = true;
				thread.Start();
			}

			if (waitForThreads)
			{
				bool cancelPassed = false;
				while (!finished.WaitOne(100))
				{
					if (!cancelPassed && (plan.Source.IsCancelling() || plan.Destination.IsCancelling()))
					{
						// Stop what the clones are doing now, not only before their next file.
						cancelPassed = true;
						foreach (SourceDestinationFileSystemsPair pair in pairs)
						{
							pair.Source.VerifyCancel();
							pair.Destination.VerifyCancel();
						}
					}
				}
				finished.Close();
				if (firstError != null)
				{
					ExceptionDispatchInfo.Capture(firstError).Throw();
				}
			}
			return pairs;
		}

		#endregion
	}
}
