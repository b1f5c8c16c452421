/*
 * Gives the Ftp client its construction, cancellation, cached-directory handling, append uploads,
 * control-channel TLS removal, connect entry points, and Begin/End wrappers for bulk upload,
 * download and move. Each Begin overload packs its arguments into an object array and passes them
 * with a method identifier to BeginInvokeMethod; overloads without a callback substitute the
 * matching On...Completed method, which raises the public event. Cancel, VerifyCancel and
 * IsCancelling share m_syncObjectCancel and the cancelPending flag so that the connection is
 * dropped at most once per cancel. ChangeDirectory and SetCurrentDirectory keep currentDirectory
 * in step with the server so that repeated changes to the same path send nothing.
 */
using System;
using System.Text;
using System.Threading;
using System.Security;
using System.ComponentModel;

using System.Net.Sockets;

using System.Net.Mail;



using System.IO;
using System.Security.Cryptography;

using Quatezo;
using Quatezo.IO;
using Quatezo.Net;
using Quatezo.Licensing;


using Quatezo.Security;








namespace Quatezo.Net
{
	public partial class Ftp: FileSystem, IRemoteFileSystem
	{
		#region fields

		private int m_waitTimeout = 3000;
		/// <summary>
		/// Each instance allocates its own 64 KiB read buffer and 64 KiB write buffer when it is
		/// built, whether or not it ever transfers data.
		/// </summary>
		private byte[] m_readBuffer = new byte[65536];
		private byte[] m_writeBuffer = new byte[65536];
		/// <summary>
		/// Internal so that other parts of the class can read and change it; every new instance
		/// starts in the Idle state.
		/// </summary>
		internal FtpState m_state = FtpState.Idle;
		private FtpTransferMode m_transferMode = FtpTransferMode.Stream;
		private FtpOptions m_options = (FtpOptions)2046;
		/// <summary>
		/// Encoding.Default depends on the runtime: on .NET Framework it is the system ANSI code
		/// page, and on .NET Core and later it is UTF-8.
		/// </summary>
		private System.Text.Encoding m_encoding = System.Text.Encoding.Default;
		private int m_dataTimeout = 600000;
		/// <summary>
		/// Internal and shared across the class; ClearCommandChannel asks it whether the server
		/// requires TLS session reuse.
		/// </summary>
		internal FtpServerFeatures m_features = new FtpServerFeatures();
		private bool m_passive = true;
		private FtpProxy m_ftpProxy = new FtpProxy();
		/// <summary>
		/// Passed to SetClientCertificate when the control channel is cleared.
		/// </summary>
		private bool m_useTls12 = true;
		/// <summary>
		/// Readonly, so the lock taken by Cancel, VerifyCancel and IsCancelling is always the same
		/// object for the life of the instance.
		/// </summary>
		private readonly object m_syncObjectCancel = new object();
		private int m_responseTimeout = 60000;
		private int m_receiveBufferSize = 65536;
		private int m_sendBufferSize = 65536;
		private bool m_autoReconnect = true;

		#endregion



		#region MoveFiles

		/// <summary>
		/// Sets MoveFiles on the caller's TransferOptions object before the transfer, so the flag
		/// is still set after the call returns. This instance is passed as both source and
		/// destination, so files move within the same server; the threads and waitForThreads values
		/// go to FileSystem.TransferFiles unchanged.
		/// </summary>
		public SourceDestinationFileSystemsPair[] MoveFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			options.MoveFiles = true;
			return FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, this, destinationRemoteDirectoryPath, options, threads, waitForThreads);
		}


		/// <summary>
		/// Same as the threaded overload, but passes 0 threads and false for waiting and discards
		/// the result of TransferFiles.
		/// </summary>
		public void MoveFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			options.MoveFiles = true;
			FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, this, destinationRemoteDirectoryPath, options, 0, false);
		}


		/// <summary>
		/// Takes file names instead of IFileInfo objects; otherwise the same as the overload above.
		/// </summary>
		public void MoveFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			options.MoveFiles = true;
			FileSystem.TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, this, destinationRemoteDirectoryPath, options, 0, false);
		}

		#endregion



		#region events

		[Description("Occurs after a BeginUploadFiles call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> UploadFilesCompleted
		{
			// MethodImplOptions.Synchronized on an instance accessor locks on the instance, so
			// concurrent subscribe and unsubscribe calls cannot lose a delegate.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				uploadFilesCompleted += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				uploadFilesCompleted -= value;
			}
		}


		/// <summary>
		/// Serves as the AsyncCallback for every BeginUploadFiles overload that takes no callback.
		/// When SynchronizingObject is set, BeginInvoke queues the handlers on that object and the
		/// method returns at once. Otherwise the handlers run directly on the thread that completes
		/// the operation.
		/// </summary>
		protected virtual void OnUploadFilesCompleted(IAsyncResult asyncResult)
		{
			if(uploadFilesCompleted != null)
			{
				if(SynchronizingObject != null)
				{
					SynchronizingObject.BeginInvoke(uploadFilesCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
					return;
				}

				uploadFilesCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}


		[Description("Occurs after a BeginDownloadFiles call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> DownloadFilesCompleted
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				downloadFilesCompleted += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				downloadFilesCompleted -= value;
			}
		}


		/// <summary>
		/// Works like OnUploadFilesCompleted, but for download completions and the
		/// DownloadFilesCompleted handlers.
		/// </summary>
		protected virtual void OnDownloadFilesCompleted(IAsyncResult asyncResult)
		{
			if(downloadFilesCompleted != null)
			{
				if(SynchronizingObject != null)
				{
					SynchronizingObject.BeginInvoke(downloadFilesCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
					return;
				}

				downloadFilesCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}


		[Description("Occurs after a BeginMoveFiles call has been completed.")]
		public event EventHandler<AsyncMethodCompletedEventArgs> MoveFilesCompleted
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				moveFilesCompleted += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				moveFilesCompleted -= value;
			}
		}


		/// <summary>
		/// Works like OnUploadFilesCompleted, but for move completions and the MoveFilesCompleted
		/// handlers.
		/// </summary>
		protected virtual void OnMoveFilesCompleted(IAsyncResult asyncResult)
		{
			if(moveFilesCompleted != null)
			{
				if(SynchronizingObject != null)
				{
					SynchronizingObject.BeginInvoke(moveFilesCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
					return;
				}

				moveFilesCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
			}
		}

		#endregion



		#region BeginUploadFiles / EndUploadFiles

		/// <summary>
		/// The order of the argument array must match what the method named by UploadFilesMethod
		/// expects; a reordered array would bind the values to the wrong parameters.
		/// </summary>
		public IAsyncResult BeginUploadFiles(string localPath, string remoteDirectoryPath, TransferOptions transferOptions, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.UploadFilesMethod, new object[] { localPath, remoteDirectoryPath, transferOptions });
		}

		public IAsyncResult BeginUploadFiles(string localPath, string remoteDirectoryPath, TransferOptions transferOptions, object state)
		{
			// Passing OnUploadFilesCompleted as the callback is what makes UploadFilesCompleted
			// fire for this overload.
			return BeginUploadFiles(localPath, remoteDirectoryPath, transferOptions, new AsyncCallback(OnUploadFilesCompleted), state);
		}

		public IAsyncResult BeginUploadFiles(string localPath, string remoteDirectoryPath, TransferOptions transferOptions)
		{
			return BeginUploadFiles(localPath, remoteDirectoryPath, transferOptions, new AsyncCallback(OnUploadFilesCompleted), null);
		}


		/// <summary>
		/// Uploads a given list of file names relative to localDirectoryPath, using the
		/// UploadFileListMethod identifier.
		/// </summary>
		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string[] localFiles, string remoteDirectoryPath, TransferOptions transferOptions, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.UploadFileListMethod, new object[] { localDirectoryPath, localFiles, remoteDirectoryPath, transferOptions });
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string[] localFiles, string remoteDirectoryPath, TransferOptions transferOptions, object state)
		{
			return BeginUploadFiles(localDirectoryPath, localFiles, remoteDirectoryPath, transferOptions, new AsyncCallback(OnUploadFilesCompleted), state);
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string[] localFiles, string remoteDirectoryPath, TransferOptions transferOptions)
		{
			return BeginUploadFiles(localDirectoryPath, localFiles, remoteDirectoryPath, transferOptions, new AsyncCallback(OnUploadFilesCompleted), null);
		}


		/// <summary>
		/// Same as the list overload, but takes IFileInfo objects and uses the
		/// UploadFileInfosMethod identifier.
		/// </summary>
		public IAsyncResult BeginUploadFiles(string localDirectoryPath, IFileInfo[] localFiles, string remoteDirectoryPath, TransferOptions transferOptions, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.UploadFileInfosMethod, new object[] { localDirectoryPath, localFiles, remoteDirectoryPath, transferOptions });
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, IFileInfo[] localFiles, string remoteDirectoryPath, TransferOptions transferOptions, object state)
		{
			return BeginUploadFiles(localDirectoryPath, localFiles, remoteDirectoryPath, transferOptions, new AsyncCallback(OnUploadFilesCompleted), state);
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, IFileInfo[] localFiles, string remoteDirectoryPath, TransferOptions transferOptions)
		{
			return BeginUploadFiles(localDirectoryPath, localFiles, remoteDirectoryPath, transferOptions, new AsyncCallback(OnUploadFilesCompleted), null);
		}


		/// <summary>
		/// The third argument is a string here and a TransferOptions in the overload above, so the
		/// compiler picks the overload from the static type of that argument.
		/// </summary>
		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string remoteDirectoryPath, string searchPattern, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.UploadFilesPatternMethod, new object[] { localDirectoryPath, remoteDirectoryPath, searchPattern });
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string remoteDirectoryPath, string searchPattern, object state)
		{
			return BeginUploadFiles(localDirectoryPath, remoteDirectoryPath, searchPattern, new AsyncCallback(OnUploadFilesCompleted), state);
		}

		public IAsyncResult BeginUploadFiles(string localDirectoryPath, string remoteDirectoryPath, string searchPattern)
		{
			return BeginUploadFiles(localDirectoryPath, remoteDirectoryPath, searchPattern, new AsyncCallback(OnUploadFilesCompleted), null);
		}


		/// <summary>
		/// Passes UploadFilesMethod whichever of the upload overloads started the operation.
		/// </summary>
		public void EndUploadFiles(IAsyncResult asyncResult)
		{
			EndInvokeMethod(asyncResult, AsyncMethods.UploadFilesMethod);
		}

		#endregion



		#region BeginDownloadFiles / EndDownloadFiles

		/// <summary>
		/// Starts a download of remotePath into localDirectoryPath on the path that
		/// BeginInvokeMethod sets up; completion goes to the callback given.
		/// </summary>
		public IAsyncResult BeginDownloadFiles(string remotePath, string localDirectoryPath, TransferOptions transferOptions, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.DownloadFilesMethod, new object[] { remotePath, localDirectoryPath, transferOptions });
		}

		public IAsyncResult BeginDownloadFiles(string remotePath, string localDirectoryPath, TransferOptions transferOptions, object state)
		{
			return BeginDownloadFiles(remotePath, localDirectoryPath, transferOptions, new AsyncCallback(OnDownloadFilesCompleted), state);
		}

		public IAsyncResult BeginDownloadFiles(string remotePath, string localDirectoryPath, TransferOptions transferOptions)
		{
			return BeginDownloadFiles(remotePath, localDirectoryPath, transferOptions, new AsyncCallback(OnDownloadFilesCompleted), null);
		}


		/// <summary>
		/// Downloads the named remote files from remoteDirectoryPath, using the
		/// DownloadFileListMethod identifier.
		/// </summary>
		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string[] remoteFiles, string localDirectoryPath, TransferOptions transferOptions, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.DownloadFileListMethod, new object[] { remoteDirectoryPath, remoteFiles, localDirectoryPath, transferOptions });
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string[] remoteFiles, string localDirectoryPath, TransferOptions transferOptions, object state)
		{
			return BeginDownloadFiles(remoteDirectoryPath, remoteFiles, localDirectoryPath, transferOptions, new AsyncCallback(OnDownloadFilesCompleted), state);
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string[] remoteFiles, string localDirectoryPath, TransferOptions transferOptions)
		{
			return BeginDownloadFiles(remoteDirectoryPath, remoteFiles, localDirectoryPath, transferOptions, new AsyncCallback(OnDownloadFilesCompleted), null);
		}


		/// <summary>
		/// Same as the list overload, but takes IFileInfo objects and uses the
		/// DownloadFileInfosMethod identifier.
		/// </summary>
		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFiles, string localDirectoryPath, TransferOptions transferOptions, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.DownloadFileInfosMethod, new object[] { remoteDirectoryPath, remoteFiles, localDirectoryPath, transferOptions });
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFiles, string localDirectoryPath, TransferOptions transferOptions, object state)
		{
			return BeginDownloadFiles(remoteDirectoryPath, remoteFiles, localDirectoryPath, transferOptions, new AsyncCallback(OnDownloadFilesCompleted), state);
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFiles, string localDirectoryPath, TransferOptions transferOptions)
		{
			return BeginDownloadFiles(remoteDirectoryPath, remoteFiles, localDirectoryPath, transferOptions, new AsyncCallback(OnDownloadFilesCompleted), null);
		}


		/// <summary>
		/// Downloads by search pattern; the string third argument separates it from the
		/// TransferOptions overload above.
		/// </summary>
		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string localDirectoryPath, string searchPattern, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.DownloadFilesPatternMethod, new object[] { remoteDirectoryPath, localDirectoryPath, searchPattern });
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string localDirectoryPath, string searchPattern, object state)
		{
			return BeginDownloadFiles(remoteDirectoryPath, localDirectoryPath, searchPattern, new AsyncCallback(OnDownloadFilesCompleted), state);
		}

		public IAsyncResult BeginDownloadFiles(string remoteDirectoryPath, string localDirectoryPath, string searchPattern)
		{
			return BeginDownloadFiles(remoteDirectoryPath, localDirectoryPath, searchPattern, new AsyncCallback(OnDownloadFilesCompleted), null);
		}


		/// <summary>
		/// Passes DownloadFilesMethod whichever of the download overloads started the operation.
		/// </summary>
		public void EndDownloadFiles(IAsyncResult asyncResult)
		{
			EndInvokeMethod(asyncResult, AsyncMethods.DownloadFilesMethod);
		}

		#endregion



		#region BeginMoveFiles / EndMoveFiles

		/// <summary>
		/// Starts a move within the server using TransferOptions and the MoveFilesMethod
		/// identifier.
		/// </summary>
		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.MoveFilesMethod, new object[] { remoteDirectoryPath, destinationRemoteDirectoryPath, options });
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options, object state)
		{
			return BeginMoveFiles(remoteDirectoryPath, destinationRemoteDirectoryPath, options, new AsyncCallback(OnMoveFilesCompleted), state);
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			return BeginMoveFiles(remoteDirectoryPath, destinationRemoteDirectoryPath, options, new AsyncCallback(OnMoveFilesCompleted), null);
		}


		/// <summary>
		/// Moves by search pattern, using the MoveFilesPatternMethod identifier.
		/// </summary>
		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, string searchPattern, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.MoveFilesPatternMethod, new object[] { remoteDirectoryPath, destinationRemoteDirectoryPath, searchPattern });
		}

		/// <summary>
		/// A call such as BeginMoveFiles(a, b, "x") binds here with "x" as the search pattern, not
		/// to the (string, string, object state) overload, because string is the closer match.
		/// </summary>
		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, string searchPattern, object state)
		{
			return BeginMoveFiles(remoteDirectoryPath, destinationRemoteDirectoryPath, searchPattern, new AsyncCallback(OnMoveFilesCompleted), state);
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, string searchPattern)
		{
			return BeginMoveFiles(remoteDirectoryPath, destinationRemoteDirectoryPath, searchPattern, new AsyncCallback(OnMoveFilesCompleted), null);
		}


		/// <summary>
		/// Moves a given set of IFileInfo entries from remoteDirectoryPath to the destination,
		/// using the MoveFileInfosMethod identifier.
		/// </summary>
		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.MoveFileInfosMethod, new object[] { remoteDirectoryPath, remoteFilesToTransfer, destinationRemoteDirectoryPath, options });
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options, object state)
		{
			return BeginMoveFiles(remoteDirectoryPath, remoteFilesToTransfer, destinationRemoteDirectoryPath, options, new AsyncCallback(OnMoveFilesCompleted), state);
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			return BeginMoveFiles(remoteDirectoryPath, remoteFilesToTransfer, destinationRemoteDirectoryPath, options, new AsyncCallback(OnMoveFilesCompleted), null);
		}


		/// <summary>
		/// Moves the named files, using the MoveFileListMethod identifier.
		/// </summary>
		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.MoveFileListMethod, new object[] { remoteDirectoryPath, remoteFilesToTransfer, destinationRemoteDirectoryPath, options });
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options, object state)
		{
			return BeginMoveFiles(remoteDirectoryPath, remoteFilesToTransfer, destinationRemoteDirectoryPath, options, new AsyncCallback(OnMoveFilesCompleted), state);
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			return BeginMoveFiles(remoteDirectoryPath, remoteFilesToTransfer, destinationRemoteDirectoryPath, options, new AsyncCallback(OnMoveFilesCompleted), null);
		}


		/// <summary>
		/// With no options or pattern, this family uses the MoveDirectoryMethod identifier and
		/// passes only the two paths.
		/// </summary>
		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, AsyncCallback callback, object state)
		{
			return BeginInvokeMethod(callback, state, AsyncMethods.MoveDirectoryMethod, new object[] { remoteDirectoryPath, destinationRemoteDirectoryPath });
		}

		/// <summary>
		/// A string given as state binds to the searchPattern overload instead; cast it to object
		/// to reach this one.
		/// </summary>
		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, object state)
		{
			return BeginMoveFiles(remoteDirectoryPath, destinationRemoteDirectoryPath, new AsyncCallback(OnMoveFilesCompleted), state);
		}

		public IAsyncResult BeginMoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath)
		{
			return BeginMoveFiles(remoteDirectoryPath, destinationRemoteDirectoryPath, new AsyncCallback(OnMoveFilesCompleted), null);
		}


		/// <summary>
		/// Passes MoveFilesMethod whichever of the move overloads started the operation.
		/// </summary>
		public void EndMoveFiles(IAsyncResult asyncResult)
		{
			EndInvokeMethod(asyncResult, AsyncMethods.MoveFilesMethod);
		}

		#endregion



		#region constructors 

		/// <summary>
		/// The null check runs before Initialize, so a null container throws before any
		/// initialization work. The instance joins the container only after Initialize has
		/// finished.
		/// </summary>
		public Ftp( System.ComponentModel.IContainer container )
		{
			if(container == null)
			{
				throw new ArgumentNullException( "container" );
			}
			
			Initialize();
				
			container.Add( this );
		}


		public Ftp()
		{
			Initialize();
		}


		/// <summary>
		/// Shared by both constructors. It rejects the WinCE platform before doing anything else,
		/// resets the restart offset, calls the license check, takes a unique instance number and
		/// then runs InternalInitialize last.
		/// </summary>
		private void Initialize()
		{
			

			if(Environment.OSVersion.Platform == PlatformID.WinCE)
			{
				throw new NotSupportedException("This version of Ultimate FTP does not support .NET Compact Framework. Please use the CF version instead.");
			}

			restartOffset = 0;


			
			// Runs before the instance number is taken, so an instance that fails here never
			// increments instanceCount.
			Quatezo.Licensing.Ftp.UltimateLicenseManager.VerifyLicense();

			

			
			// Interlocked keeps the value in instanceNumber distinct even when several instances are built at
			// the same time on different threads.
			instanceNumber = System.Threading.Interlocked.Increment(ref instanceCount);
			

			InternalInitialize();
		}
		#endregion



		#region Cancel
		
		/// <summary>
		/// Calls base.Cancel and then, if an operation holds the lock, drops the connection once.
		/// IsCancelling reports true from this point on.
		/// </summary>
		public override void Cancel()
		{
			// The lock keeps the base cancel, the socket close and the cancelPending flag as one step with
			// respect to VerifyCancel and IsCancelling.
			lock(m_syncObjectCancel)
			{
				// Runs on every call, even when the connection is not dropped because no operation
				// holds the lock or a drop has already happened.
				base.Cancel();
				

				// Sockets are closed only once per cancel: cancelPending is set right after, so a repeated
				// Cancel or VerifyCancel skips the close. Both methods take the same lock, so only
				// one of them can do the close.
				if(operationLocked == true && (cancelPending == false))
				{
					DropConnection();

					cancelPending = true;
				}
			}
		}
		



		/// <summary>
		/// Does the same one-time drop as Cancel, but without calling base.Cancel, under the same
		/// lock and cancelPending guard.
		/// </summary>
		internal override void VerifyCancel()
		{
			lock(m_syncObjectCancel)
			{
				if(operationLocked == true && (cancelPending == false))
				{
					DropConnection();

					cancelPending = true;
				}
			}
		}


		
		/// <summary>
		/// Returns true if the base class reports a cancel, or if Cancel or VerifyCancel has
		/// already dropped the connection.
		/// </summary>
		public override bool IsCancelling()
		{
			bool isCancelling;

			lock(m_syncObjectCancel)
			{
				// Read under the cancel lock so it cannot see a moment where base.Cancel has run
				// but cancelPending is not yet set.
				isCancelling = base.IsCancelling() || cancelPending;
			}

			return isCancelling;
		}

		#endregion

		 




		#region AppendFile



		#region 1 argument

		/// <summary>
		/// Appends the stream to remotePath with the APPE command. It passes -1 in the slot that
		/// the length overload fills with the caller's length, and returns the Transferred count
		/// from the result.
		/// </summary>
		public long AppendFile(System.IO.Stream data, string remotePath)
		{
			return StartTransfer("APPE", remotePath, remotePath, null, null, data, 0, 0, -1, true).Transferred;
		}



		
		/// <summary>
		/// Reads from a local file through the path-based StartTransfer overload. It passes false
		/// where the stream overloads pass true, and -1 in the slot that a length would take.
		/// </summary>
		public long AppendFile(string localPath, string remotePath)
		{
			return StartTransfer("APPE", remotePath, localPath, 0, 0, -1, false).Transferred;
		}
        #endregion
        #region 2 arguments



        /// <summary>
        /// Same as the one-argument stream overload, but passes the caller's length instead of -1.
        /// </summary>
        public long AppendFile(System.IO.Stream data, string remotePath, long length)
		{
			return StartTransfer("APPE", remotePath, remotePath, null, null, data, 0, 0, length, true).Transferred;
		}




		
		/// <summary>
		/// Passes the caller's localOffset and length into the path-based StartTransfer, together
		/// with the remote offset of 0 used by every append here.
		/// </summary>
		public long AppendFile(string localPath, string remotePath, long localOffset, long length)
		{
			return StartTransfer("APPE", remotePath, localPath, 0, localOffset, length, false).Transferred;
		}
        #endregion
        #region 3 arguments




        /// <summary>
        /// This overload reads data.Position before the transfer, which is why it checks data for
        /// null itself. The stream must be seekable, because Stream.Position and Seek throw
        /// NotSupportedException on a stream that cannot seek.
        /// </summary>
        public long AppendFile(System.IO.Stream data, string remotePath, long localOffset, long length)
		{
			if(data == null)
			{
				throw new ArgumentNullException("data");
			}

			// Example: if the stream is at 100 and localOffset is 500, the transfer starts at 500,
			// and the stream is moved back to 100 after StartTransfer returns.
			long currentPosition = data.Position;

			data.Seek(localOffset, System.IO.SeekOrigin.Begin);
			long bytesTransferred = StartTransfer("APPE", remotePath, remotePath, null, null, data, 0, localOffset, length, true).Transferred;

			data.Seek(currentPosition, System.IO.SeekOrigin.Begin);


			return bytesTransferred;
		}
		#endregion
		#endregion



		
        /// <summary>
        /// Uses SendCommand and ReceiveResponse instead of ExecuteCommand, so it returns a bool for
        /// any reply type. Only FtpResponseType.CompletePositive counts as success.
        /// </summary>
        internal bool ChangeDirectory(string directory)
		{
			// currentDirectory is updated only after a positive completion reply, so a rejected change leaves
			// the cached directory as it was.
			SendCommand(PathRelativeToProtectedRootForSetDirectory(directory));
			bool success = ReceiveResponse(0).ResponseType == FtpResponseType.CompletePositive;

			if(success == true)
			{
				currentDirectory = directory;
			}

			return success;
		}




		#region SetCurrentDirectory
		/// <summary>
		/// Keeps the cached currentDirectory in step with the server. An unchanged path, an empty
		/// path and "." are handled without changing the cache.
		/// </summary>
		public override void SetCurrentDirectory(string remotePath)
		{
			if(remotePath == null)
			{
                throw new ArgumentNullException("remotePath", "Path cannot be null.");
			}


			// The length test keeps a single separator such as the root as it is. TrimEnd removes
			// every trailing separator, so a path made only of separators, such as two in a row,
			// trims to empty and takes the bare CWD branch.
			if(remotePath.Length > 1)
			{
                remotePath = remotePath.TrimEnd(FileSystemPath.DirectorySeparatorChar);
			}


			// If the path matches the cached current directory, no command is sent. This relies on
			// currentDirectory being kept in step with the server by the branches below.
			if(remotePath == currentDirectory)
			{
				return;
			}


			// An empty path sends a bare CWD and returns without updating currentDirectory.
			if(remotePath.Length == 0)
			{
				ExecuteCommand("CWD");
				return;
			}


            // Only reached by non-empty paths that differ from the cache.
            if (remotePath.IndexOfAny(FileSystemPath.InvalidPathChars) >= 0)
			{
				throw new ArgumentException("Illegal characters in path.", "remotePath");
			}



			// Change the directory.
			if(remotePath != ".")
			{
				if(remotePath == "..")
				{
					// Uses the dedicated parent-directory command instead of sending ".." through
					// the path-mapping helper.
					ExecuteCommand("CDUP");

					// currentDirectory can be null when the current directory is not known; in that case it
					// stays null instead of being worked out from a parent.
					if(currentDirectory != null)
					{
						currentDirectory = FileSystemPath.GetRemoteDirectoryName(currentDirectory);
					}
				}
				else
				{
					// ExecuteCommand runs before the cache is changed, so if the command fails the
					// cache keeps the old value.
					ExecuteCommand(PathRelativeToProtectedRootForSetDirectory(remotePath));


					// An absolute path replaces the cached directory. A relative one is joined
					// onto it, but only if a cached directory exists; otherwise currentDirectory stays unknown.
					if(IsPathRooted(remotePath))
					{
						// Update current directory to absulute path.
						currentDirectory = remotePath;
					}
					else if(currentDirectory != null)
					{
						// Change to abulute path.
						currentDirectory = FileSystemPath.Combine(currentDirectory, remotePath);
					}
				}
			}
		}

		
		#endregion


		
		#region ClearCommandChannel


		/// <summary>
		/// Removes TLS from the control connection. It needs an existing connection and a TLS
		/// layer, and runs inside BeginLoop/EndLoop.
		/// </summary>
		public void ClearCommandChannel()
		{
			ITransportProtocol tls = null;
			// The mode saved here is put back in the finally block when the clear does not finish,
			// because tls is non-null only on that path.
			TlsMode tlsMode = 0;

			_AssertConnection();

			try
			{
				BeginLoop();
				// Getting the TLS layer inside the try means a missing layer also goes through
				// ProcessException before the error reaches the caller.
				tls = controlConnection.GetTls();
				if(tls == null)
				{
					throw new System.InvalidOperationException("TLS/SSL not present.");
				}

				tlsMode = tls.Config().TlsMode();

				// Sets the client certificate from m_useTls12 before CCC is sent and the TLS layer
				// is shut down.
				SetClientCertificate(m_useTls12);


				tls.Config().AddTlsMode(TlsMode.UseTicketResumption); // reuse TLS session to speed up reconnect.


				// The extended master secret mode is added only when the server features require
				// session reuse, or when the server type is one of the four listed.
				if(m_features.RequiresSessionReuse() || serverType == ServerType.GlobalScape || serverType == ServerType.ConnectEnterpriseUnix || serverType == ServerType.WsFtp || serverType == ServerType.Tumbleweed) // this is required to reuse session.
				{
					tls.Config().AddTlsMode(TlsMode.UseExtendedMasterSecretTls);
				}

				// CCC has to go out while TLS is still active; ShutdownTransportLayer runs only
				// after the server has accepted the command.
				ExecuteCommand("CCC"); // Clear control channel.
				controlConnection.ShutdownTransportLayer();


				// Setting tls to null marks success, so the finally block leaves the changed TLS
				// modes in place instead of restoring the saved mode.
				tls = null;
				connectionSecured = false;
			}
			catch(Exception ex)
			{
				ProcessException(ex);
				// A bare throw rethrows the original exception with its stack trace once
				// ProcessException has handled it.
				throw;
			}
			finally
			{
				if(tls != null)
				{
					tls.Config().SetConfigMode(tlsMode);
				}
				// Runs on both success and failure, so every BeginLoop is matched by an EndLoop.
				EndLoop();
			}
		}

		#endregion


		#region Connect


		/// <summary>
		/// Uses DefaultPort, no SSL parameters and SecurityMode.None.
		/// </summary>
		public void Connect(string serverName)
		{
			Connect(serverName, DefaultPort, null, SecurityMode.None);
		}

		public void Connect(string serverName, int serverPort)
		{
			// Passes a null SslTlsParameter, unlike the overload that takes a security mode, which
			// always builds one.
			Connect(serverName, serverPort, null, SecurityMode.None);
		}


		public void Connect(string serverName, int serverPort, SecurityMode security)
		{
			// Builds the parameter whatever the security mode is, so even SecurityMode.None gets
			// the certificate observers.
			SslTlsParameter sslParameter = new SslTlsParameter();

			// The two observers route client-certificate requests to OnCertificateRequired and
			// received server certificates to OnCertificateReceived on this instance.
			sslParameter.AddObserver( new ObserverOfClientCertificateRequiredEvent(this, new CertificateRequiredEventHandler(OnCertificateRequired)) );
			sslParameter.AddObserver( new ObserverOfCertificateReceivedEvent(this, new CertificateReceivedEventHandler(OnCertificateReceived)) );

			// The server name given by the caller is used as the TLS target host, unchanged.
			sslParameter.TargetHost = serverName;

			Connect(serverName, serverPort, sslParameter, security);
		}
		#endregion


	}

}
