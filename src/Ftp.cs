using System;
using System.ComponentModel;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using Quatezo;
using Quatezo.IO;
using Quatezo.Net;
using Quatezo.Security;
using Exception = System.Exception;

namespace Quatezo.Net
{
	[ToolboxItem(true)]
	[Description("Ftp allows you to transfer files and directories directly from your application using FTP/SSL.")]
	public partial class Ftp : FileSystem, IRemoteFileSystem
	{
		/// <summary>
		/// This part of Ftp holds the connection state and the download, upload and move overloads.
		/// Every overload ends in FileSystem.TransferFiles with this instance as source,
		/// destination or both. Both block sizes are 64 * 1024 = 65,536 bytes.
		/// </summary>
		const int ReadByteCount = 64 * 1024;
		const int WriteByteCount = 64 * 1024;
		const FtpTransferMode DefaultFtpTransferMode = FtpTransferMode.Stream;
		/// <summary>
		/// 21 is the standard FTP control port.
		/// </summary>
		public const int DefaultPort = 21;

		private bool disposed;
		internal FtpProxy ftpProxy = null;
		private FtpTransferMode ftpTransferMode;
		private int currentTransferBytesTransfered = 0;
		private string userName;
		private string password;
		private FtpSocket commandSocket;
		private global::DataConnection commandStream;
		private FtpSocket dataSocket;
		private global::DataConnection currentDataChannel;
		private bool dataConnectionOpened;
		private FtpListParser listingParser;
		private FtpResponseReader responseReader;
		private global::DataConnection dataConnection;
		private FtpTransferType transferType;
		private string systemType;
		private bool passive;
		private int timeout;
		internal bool cancelPending;
		private long restartOffset;
		private bool keepAlive;
		private int minDataPort;
		private int maxDataPort;
		/// <summary>
		/// Because this is static, the count is shared by every Ftp instance in the process rather
		/// than kept per connection.
		/// </summary>
		private static int instanceCount;
		private int sendBufferSize;
		private int receiveBufferSize;
		private FtpTimer keepAliveTimer;
		private bool compressed;
		private global::DataConnection secureDataStream;
		private SecurityMode securityMode;
		private string serverName;
		private ServerType serverType;
		internal int commandTimeout;
		private string currentDirectory;
		private RemoteFileSystemState state;
		private FtpFeature serverFeatures;
		private int port;
		private TransferState transferState;
		private FileSystemProgressEventArgs transferProgress;
		private bool utf8Enabled;
		private bool loggedIn;
		private string hostName;
		internal int dataTimeout;
		private object[] asyncArguments;
		private object[] asyncResults;
		private bool throwOnCancel;
		private int reconnectAttempts;
		private string lastResponseText;

		#region Event delegates

		/// <summary>
		/// These are backing fields for the events. Each field stays null until a handler is added.
		/// </summary>
		private EventHandler<AsyncMethodCompletedEventArgs> openCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> closeCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> lookupCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> loginCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> logoutCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> uploadFileCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> downloadFileCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> deleteFileCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> renameCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> listCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> createDirectoryCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> deleteDirectoryCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> getFileSizeCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> getFileDateTimeCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> setCurrentDirectoryCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> sendCommandCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> existsCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> keepAliveCompleted;
		private CommandResponseEventHandler commandResponse;
		private FtpListingEventHandler listing;
		private RemoteFileSystemStateChangedEventHandler stateChanged;
		private CertificateReceivedEventHandler certificateReceived;
		private CertificateRequiredEventHandler certificateRequired;
		private EventHandler<AsyncMethodCompletedEventArgs> getCurrentDirectoryCompleteAsync;
		private EventHandler<AsyncMethodCompletedEventArgs> setFileDateTimeCompleteAsync;

		#endregion

		/// <summary>
		/// Overloads without a thread count pass 0 threads and false for waitForThreads, and they
		/// discard the result. Use an overload that returns the SourceDestinationFileSystemsPair
		/// array to get it.
		/// </summary>
		public void DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, FileSystem destinationFileSystem,
		                          string destinationDirectoryPath, TransferOptions options)
		{
			FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, 0, false);
		}

		public void DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, FileSystem destinationFileSystem,
		                          string destinationDirectoryPath, TransferOptions options)
		{
			FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, 0, false);
		}

		/// <summary>
		/// threads and waitForThreads are passed on unchanged. This class adds no checks on them,
		/// so a zero or negative count reaches TransferFiles as given.
		/// </summary>
		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, FileSystem destinationFileSystem,
		                                                        string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, FileSystem destinationFileSystem,
		                                                        string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// The local overloads use DiskFileSystem.Default as the other side, so localDirectoryPath
		/// is a path on the machine's own disk.
		/// </summary>
		public void DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options)
		{
			FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options, 0, false);
		}

		public void DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options)
		{
			FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options, 0, false);
		}

		/// <summary>
		/// There is no file list and the search condition is null. Files that already exist locally
		/// are overwritten.
		/// </summary>
		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, int threads,
		                                  bool waitForThreads)
		{
			// The casts choose the overloads. A bare null would fit both the SearchCondition and
			// the string TransferOptions constructors, and both the IFileInfo[] and string[] forms
			// of TransferFiles, which the compiler rejects as ambiguous.
			TransferOptions options = new TransferOptions((SearchCondition)null, FileExistsResolveAction.Overwrite, false);
			return FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, threads,
			                                waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options)
		{
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, 0, false);
		}

		/// <summary>
		/// searchPattern goes into the options as the filter, and existing local files are
		/// overwritten.
		/// </summary>
		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, string searchPattern)
		{
			TransferOptions options = new TransferOptions(searchPattern, FileExistsResolveAction.Overwrite, false);
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, 0, false);
		}

		/// <summary>
		/// Unlike the neighbouring overloads, this one lets the caller choose recursion and both
		/// conflict actions. The other TransferOptions arguments match those used for directory
		/// transfers.
		/// </summary>
		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, bool recursive,
		                          FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction)
		{
			TransferOptions options = new TransferOptions(true, recursive, true, null, fileExistsResolveAction, symlinksResolveAction, false);
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, 0, false);
		}

		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath)
		{
			TransferOptions options = new TransferOptions((SearchCondition)null, FileExistsResolveAction.Overwrite, false);
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// A directory download with no flags ends up recursive through the bool overload. Existing
		/// files are overwritten and symbolic links use CopyRecursively.
		/// </summary>
		public void DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath)
		{
			DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath);
		}

		public void DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, bool recursive)
		{
			DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, recursive);
		}

		public void DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options)
		{
			DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public void DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath)
		{
			// Passing true makes the default directory download recursive.
			DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, true);
		}

		public void DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, bool recursive)
		{
			// Only recursion comes from the caller. Existing files are overwritten and symbolic
			// links are resolved with CopyRecursively.
			TransferOptions options = new TransferOptions(true, recursive, true, null, FileExistsResolveAction.Overwrite, SymlinksResolveAction.CopyRecursively, false);
			DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, options);
		}

		public void DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options)
		{
			DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, bool recursive, int threads,
		                          bool waitForThreads)
		{
			return DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, recursive, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, bool recursive,
		                          int threads,
		                          bool waitForThreads)
		{
			// These are the same fixed options as the non-threaded bool overload, so both paths
			// treat conflicts and links alike.
			TransferOptions options = new TransferOptions(true, recursive, true, null, FileExistsResolveAction.Overwrite, SymlinksResolveAction.CopyRecursively, false);
			return DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// The remote path is split into its parent and its last name, and that name is sent as a
		/// one-entry list from the parent. The directory itself therefore arrives inside
		/// destinationDirectoryPath, not just its contents. For example, "/pub/data" splits into
		/// "/pub" and "data", which gives a "data" folder under the destination.
		/// </summary>
		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			string path;
			string filenameToMove;
			FileSystemPath.SplitPath(remoteDirectoryPath, out path, out filenameToMove);

			return FileSystem.TransferFiles(this, path, string.IsNullOrEmpty(filenameToMove) ? null : new string[] { filenameToMove }, destinationFileSystem, destinationDirectoryPath, options, threads,
			                                waitForThreads);
		}

		/// <summary>
		/// The upload overloads mirror the downloads with source and destination swapped. This
		/// instance is always the destination.
		/// </summary>
		public void UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, IFileInfo[] sourceFilesToTransfer, string remoteDirectoryPath,
		                        TransferOptions options)
		{
			FileSystem.TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options, 0, false);
		}

		public void UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, string[] sourceFilesToTransfer, string remoteDirectoryPath, TransferOptions options)
		{
			FileSystem.TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, IFileInfo[] sourceFilesToTransfer,
		                                                      string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, string[] sourceFilesToTransfer, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public void UploadFiles(string localDirectoryPath, IFileInfo[] localFilesToTransfer, string remoteDirectoryPath,
		                        TransferOptions options)
		{
			FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options, 0, false);
		}

		public void UploadFiles(string localDirectoryPath, string[] localFilesToTransfer, string remoteDirectoryPath,
		                        TransferOptions options)
		{
			FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, IFileInfo[] localFilesToTransfer, string remoteDirectoryPath,
		                                                      TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, string[] localFilesToTransfer, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// With no file list, TransferFiles gets null and chooses from localDirectoryPath using
		/// options alone.
		/// </summary>
		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options)
		{
			FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, string remoteDirectoryPath,
		                                  TransferOptions options, int threads,
		                                  bool waitForThreads)
		{

			return FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, threads,
			                                waitForThreads);
		}

		/// <summary>
		/// searchPattern filters the local names, and existing remote files are overwritten.
		/// </summary>
		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath, string searchPattern)
		{
			TransferOptions options = new TransferOptions(searchPattern, FileExistsResolveAction.Overwrite, false);
			FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, 0, false);
		}

		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath, bool recursive,
		                        FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction)
		{
			TransferOptions options = new TransferOptions(true, recursive, true, null, fileExistsResolveAction, symlinksResolveAction, false);
			FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, 0, false);
		}

		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath)
		{
			TransferOptions options = new TransferOptions((SearchCondition)null, FileExistsResolveAction.Overwrite, false);
			FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, string remoteDirectoryPath, int threads,
		                                  bool waitForThreads)
		{
			TransferOptions options = new TransferOptions((SearchCondition)null, FileExistsResolveAction.Overwrite, false);
			return FileSystem.TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public void UploadDirectory(string localDirectoryPath)
		{
			// With no remote path given, the target is the server's current directory.
			// GetCurrentDirectory is read once here, before the transfer starts, so the target
			// path is fixed at call time.
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, GetCurrentDirectory());
		}

		public void UploadDirectory(string localDirectoryPath, bool recursive)
		{
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, GetCurrentDirectory(), recursive);
		}

		public void UploadDirectory(string localDirectoryPath, string remoteDirectoryPath)
		{
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath);
		}

		public void UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, bool recursive)
		{
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, recursive);
		}

		public void UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options)
		{
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, options);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath)
		{
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, GetCurrentDirectory());
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, bool recursive)
		{
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, GetCurrentDirectory(), recursive);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath)
		{
			// Passing true makes the default directory upload recursive.
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, true);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, bool recursive)
		{
			// Only recursion comes from the caller. Existing remote files are overwritten and
			// symbolic links are resolved with CopyRecursively.
			TransferOptions options = new TransferOptions(true, recursive, true, null, FileExistsResolveAction.Overwrite, SymlinksResolveAction.CopyRecursively, false);
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, options);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, TransferOptions options)
		{
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath, bool recursive, int threads,
		                          bool waitForThreads)
		{
			// The remote target is the current directory read at call time, as in the other
			// overloads without a remote path.
			return UploadDirectory(DiskFileSystem.Default, localDirectoryPath, GetCurrentDirectory(), recursive, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, bool recursive, int threads,
		                          bool waitForThreads)
		{
			return UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, recursive, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, bool recursive,
		                          int threads,
		                          bool waitForThreads)
		{
			return UploadDirectory(sourceFileSystem, sourceDirectoryPath, GetCurrentDirectory(), recursive, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, bool recursive,
		                          int threads,
		                          bool waitForThreads)
		{
			// These are the same fixed options as the non-threaded bool overload, so threaded and
			// plain uploads resolve conflicts alike.
			TransferOptions options = new TransferOptions(true, recursive, true, null, FileExistsResolveAction.Overwrite, SymlinksResolveAction.CopyRecursively, false);
			return UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// This uses the same split as DownloadDirectory, so the source folder itself lands under
		/// remoteDirectoryPath. When the split leaves no name, a null list is passed instead of a
		/// list holding an empty name. TransferFiles then gets the same null list as the overloads
		/// that take no file list.
		/// </summary>
		public SourceDestinationFileSystemsPair[] UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			string path;
			string filenameToMove;
			FileSystemPath.SplitPath(sourceDirectoryPath, out path, out filenameToMove);

			return FileSystem.TransferFiles(sourceFileSystem, path, string.IsNullOrEmpty(filenameToMove) ? null : new string[] { filenameToMove }, this,
			                                remoteDirectoryPath, options, threads,
			                                waitForThreads);
		}

		/// <summary>
		/// Both ends are this connection, so files move between two directories on the same server.
		/// A fresh options object is built here, so nothing the caller holds is changed.
		/// </summary>
		public SourceDestinationFileSystemsPair[] MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, int threads, bool waitForThreads)
		{
			TransferOptions options = new TransferOptions((SearchCondition)null, FileExistsResolveAction.Overwrite, false);
			options.MoveFiles = true;
			return FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// The caller's options object is changed in place. MoveFiles stays true after this
		/// returns, so reusing the same instance for a later upload or download carries the move
		/// flag into that call. options must not be null, or setting the flag throws
		/// NullReferenceException before any transfer starts.
		/// </summary>
		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			options.MoveFiles = true;
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, 0, false);
		}

		/// <summary>
		/// searchPattern limits which files are moved, and files already at the destination are
		/// overwritten.
		/// </summary>
		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, string searchPattern)
		{
			TransferOptions options = new TransferOptions(searchPattern, FileExistsResolveAction.Overwrite, false);
			options.MoveFiles = true;
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, 0, false);
		}

		/// <summary>
		/// The caller chooses recursion and both conflict actions. MoveFiles is then forced on,
		/// whatever those choices are.
		/// </summary>
		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, bool recursive,
		                      FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction)
		{
			TransferOptions options = new TransferOptions(true, recursive, true, null, fileExistsResolveAction, symlinksResolveAction, false);
			options.MoveFiles = true;
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, 0, false);
		}

		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath)
		{
			TransferOptions options = new TransferOptions((SearchCondition)null, FileExistsResolveAction.Overwrite, false);
			options.MoveFiles = true;
			FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, 0, false);
		}

		/// <summary>
		/// Like the other move overloads that take options, this sets MoveFiles on the caller's
		/// object and leaves it set. A null options throws before TransferFiles is reached.
		/// </summary>
		public SourceDestinationFileSystemsPair[] MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options,
		                                  int threads,
		                                  bool waitForThreads)
		{
			options.MoveFiles = true;
			return FileSystem.TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, threads, waitForThreads);
		}

		/// <summary>
		/// Only the listed entries under remoteDirectoryPath are moved. The caller's options keep
		/// MoveFiles set afterwards.
		/// </summary>
		public SourceDestinationFileSystemsPair[] MoveFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options,
		                                  int threads,
		                                  bool waitForThreads)
		{
			options.MoveFiles = true;
			return FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, this, destinationRemoteDirectoryPath, options, threads, waitForThreads);
		}
	}
}
