/*
 * Carries out the command-level work of the Ftp client over its control connection. This covers
 * raw commands and replies, renaming, directory deletion, modification times, unique uploads,
 * existence and size probes, feature loading and server detection, and the receive, completion and
 * abort steps of a data transfer. Most public entry points wrap their work in BeginOperation and
 * EndOperation, check the connection first, and pass any exception through ProcessException before
 * rethrowing. The probes share the cached currentDirectory and serverFeatures fields, and they
 * move the server back to its previous working directory after temporarily changing it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Quatezo.IO;

namespace Quatezo.Net
{
	public partial class Ftp : FileSystem, IRemoteFileSystem
	{
		/// <summary>
		/// Sends a command without reading its reply, so ReadResponse is the call that picks the
		/// reply up. Only a command beginning with "cwd " (any case) clears the cached
		/// currentDirectory, which makes the next probe ask the server with PWD instead of trusting
		/// a stale path.
		/// </summary>
		public void SendCommand(string command)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}
			if (command.Length == 0)
			{
				throw new ArgumentException("Command cannot be empty.", "command");
			}
			// EndOperation sits in the finally block so the operation ends even when the command
			// or ProcessException throws.
			this.BeginOperation();
			try
			{
				try
				{
					this._AssertConnection();
					this.StartCommand(command);
					if (command.StartsWith("cwd ", StringComparison.InvariantCultureIgnoreCase))
					{
						this.currentDirectory = null;
					}
				}
				catch (Exception exception)
				{
					this.ProcessException(exception);
					throw;
				}
			}
			finally
			{
				this.EndOperation();
			}
		}
		public override void SetLastWriteTime(string remotePath, DateTime newDateTime)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			this.BeginOperation();
			try
			{
				try
				{
					// The path is resolved before the connection check, so MFMT and both MDTM
					// commands use the same resolved form.
					remotePath = this.ResolvePath(remotePath);
					this._AssertConnection();
					// MFMT is used only when the server advertises it and the feature is enabled
					// on the client; it takes UTC time and the path as the other commands send it.
					if ((this.serverFeatures & (FtpFeature)this.m_options & FtpFeature.SetLastWriteTime) != FtpFeature.None)
					{
						// The yyyyMMddHHmmss format yields fourteen digits at whole-second
						// resolution, so any milliseconds are dropped.
						this.StartCommand("MFMT " + newDateTime.ToUniversalTime().ToString("yyyyMMddHHmmss") + " " + remotePath);
						this.ReceiveResponse(2);
					}
					else
					{
						// The plain MDTM must succeed before the setting form is tried. Any reply
						// to the setting form other than Completed is reported as an unsupported
						// operation rather than as the raw server reply.
						this.StartCommand("MDTM " + remotePath);
						this.ReceiveResponse(2);
						this.StartCommand("MDTM " + newDateTime.ToString("yyyyMMddHHmmss") + " " + remotePath);
						if (this.ReceiveResponse(0).InfoType != FtpInfoType.Completed)
						{
							throw new FtpException("The requested operation is not supported.", FtpExceptionStatus.OperationFailed);
						}
					}
				}
				catch (Exception exception)
				{
					this.ProcessException(exception);
					throw;
				}
			}
			finally
			{
				this.EndOperation();
			}
		}
		public string UploadUniqueFile(Stream sourceStream)
		{
			if (sourceStream == null)
			{
				throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
			}
			// STOU lets the server choose the stored name, and ParseUniqueFileName extracts that
			// name from the text of the final transfer reply.
			return FtpHelper.ParseUniqueFileName(this.StartTransfer("STOU", null, null, null, null, sourceStream, 0L, 0L, -1L, true).Response.InfoText);
		}
		public string UploadUniqueFile(string localPath)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			return FtpHelper.ParseUniqueFileName(this.StartTransfer("STOU", null, localPath, 0L, 0L, -1L, false).Response.InfoText);
		}
		public FtpResponse ReadResponse()
		{
			this.BeginOperation();
			try
			{
				try
				{
					this._AssertConnection();
					// Reads exactly one reply with no expected group, so an error reply is
					// returned to the caller rather than raised here.
					return this.ReceiveResponse(0);
				}
				catch (Exception exception)
				{
					this.ProcessException(exception);
					throw;
				}
			}
			finally
			{
				this.EndOperation();
			}
		}
		public override void DeleteDirectory(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			// The path is sent as given, without ResolvePath, through ExecuteCommand's shared
			// connection check and error handling.
			this.ExecuteCommand("RMD " + remotePath);
		}
		public override void Rename(string fromPath, string toPath)
		{
			FileSystemPath.ValidateRemotePath(fromPath, "fromPath");
			FileSystemPath.ValidateRemotePath(toPath, "toPath");
			this.BeginOperation();
			try
			{
				try
				{
					this._AssertConnection();
					// RNFR must be accepted before RNTO is sent. If ReceiveResponse throws on the
					// first reply, the rename target is never sent. Both paths go out unresolved.
					this.StartCommand("RNFR " + fromPath);
					this.ReceiveResponse(3);
					this.StartCommand("RNTO " + toPath);
					this.ReceiveResponse(2);
				}
				catch(Exception exception)
				{
					this.ProcessException(exception);
					throw;
				}
			}
			finally
			{
				this.EndOperation();
			}
		}
		public override string ToString()
		{
			return string.Format("{0}, Unique Id:{1}, Thread Id:{2}", "Ftp", this.UniqueId, this.ThreadId);
		}
		internal void SetTransferCallback(TransferCallback callback)
		{
			this.BeginOperation();
			// Begin and EndOperation bracket only the assignment, which keeps the callback from
			// changing while another operation holds the lock.
			this.transferCallback = callback;
			this.EndOperation();
		}
		internal void AbortTransfer(global::DataConnection dataChannel, long bytesTransferred)
		{
			// After Dispose has set the Disposed state, the abort does nothing, not even resetting
			// the transfer fields.
			if (this.state != RemoteFileSystemState.Disposed)
			{
				// This flag is cleared at the start of each abort and set to 1 only when the final
				// wait for the abort reply fails.
				this._timeoutAborted = 0;
				this.WriteTrace(TraceEventType.Information, TraceCategory.Info, "Aborting...");
				try
				{
					// While cancelPending is true, CheckTimeout applies m_waitTimeout and the
					// ReceiveData read loop stops after its current buffer. The outer finally sets
					// it back to false.
					this.cancelPending = true;
					FtpResponse response = null;
					FtpException error = null;
					bool timedOut = false;
					bool finished = false;
					if (!this.sessionOptions.GetSuppressAbortCommand())
					{
						this.SendAbort();
						try
						{
							// lastActivityTick is reset before each wait so CheckTimeout measures
							// the timeout from this point, not from the last data activity.
							this.lastActivityTick = Environment.TickCount;
							response = this.ReceiveResponse(0);
							// A reply that is not a transient error ends the abort early. The
							// exception is a 550 from one particular server type, which is treated
							// as not yet finished and falls through to the final wait.
							if ((response.InfoType != FtpInfoType.TransientError) && !((response.Code == 550) && (this.serverType == ServerType.MsFtp7)))
							{
								finished = true;
								this.SetState(RemoteFileSystemState.AwaitingData);
							}
						}
						catch (FtpException exception)
						{
							response = null;
							error = exception;
						}
						if (error != null)
						{
							if (error.Status != FtpExceptionStatus.Timeout)
							{
								// Errors other than timeouts are rethrown with bytesTransferred
								// attached so the caller keeps the transfer position. A timeout
								// only marks timedOut and the abort continues.
								throw new FtpException(error.Message, error, error.Status, bytesTransferred);
							}
							timedOut = true;
						}
					}
					else
					{
						finished = true;
					}

					// Both cases discard the data channel and read one more reply, tolerating a
					// timeout there. Only the finished case returns at this point; the timed-out
					// case goes on to the final wait.
					if (timedOut || finished)
					{
						dataChannel.Discard();
						try
						{
							this.lastActivityTick = Environment.TickCount;
							response = this.ReceiveResponse(0);
						}
						catch (FtpException exception)
						{
							if (exception.Status != FtpExceptionStatus.Timeout)
							{
								throw new FtpException(exception.Message, exception, exception.Status, bytesTransferred);
							}
							response = null;
						}
						if (finished)
						{
							return;
						}
					}
					error = null;
					// Reached after a transient or early-rejected reply, or after a timeout. The
					// state goes back to AwaitingData before the last wait for the reply that
					// confirms the abort.
					this.SetState(RemoteFileSystemState.AwaitingData);
					try
					{
						this.lastActivityTick = Environment.TickCount;
						this.ReceiveResponse(2);
					}
					catch (FtpException exception)
					{
						this._timeoutAborted = 1;
						error = exception;
						this.WriteTrace(TraceEventType.Verbose, TraceCategory.Info, "Exception encountered when waiting for ABOR successful response: {0}. Trying to close the socket and wait again.", exception.Message);
					}
					if (error != null)
					{
						// Some protocol error replies count as a completed abort. A 426 is
						// accepted only if the reply read earlier was Completed, a 500 only if its
						// text mentions the abort command, and a 550 only if it reports the lost
						// network name. Any other protocol error is rethrown.
						if (error.Status == FtpExceptionStatus.ProtocolError)
						{
							switch (error.Response.Code)
							{
								case 426:
									if ((response != null) && (response.InfoType == FtpInfoType.Completed))
									{
										return;
									}
									break;

								case 500:
									if (error.Response.InfoText.IndexOf("BOR") >= 0)
									{
										return;
									}
									break;

								case 550:
									if (error.Response.InfoText.IndexOf("network name is no longer available") >= 0)
									{
										return;
									}
									break;
							}
							throw new FtpException(error.Message, error, error.Status, bytesTransferred);
						}
						if (error.Status != FtpExceptionStatus.Timeout)
						{
							throw new FtpException(error.Message, error, error.Status, bytesTransferred);
						}
						// On a timeout, one reply is read directly from the control connection. If
						// it is Unknown or Completed, the control connection is disposed and the
						// abort returns normally; anything else rethrows the timeout.
						if (this.controlConnection == null)
						{
							throw new FtpException(error.Message, error, error.Status, bytesTransferred);
						}
						response = this.controlConnection.ReadResponse();
						if ((response.InfoType != FtpInfoType.Unknown) && (response.InfoType != FtpInfoType.Completed))
						{
							throw new FtpException(error.Message, error, error.Status, bytesTransferred);
						}
						this.controlConnection.Dispose();
					}
				}
				finally
				{
					try
					{
						// In block mode the data channel object is kept for later transfers; in
						// every other mode it is dropped.
						if (this.transferMode != FtpTransferMode.Block)
						{
							this.currentDataChannel = null;
						}
						this.transferStream = null;
						this.cancelPending = false;
						this.SetTransferState(false, false, TransferState.None, null, null, null, null, 0L, 0L, 0L, null);
					}
					finally
					{
						// Connected state and lock release sit in an inner finally so they still run if
						// resetting the transfer info throws.
						this.SetState(RemoteFileSystemState.Connected);
						this.EndOperation();
					}
				}
			}
		}
		private bool CanChangeDirectory(string remotePath)
		{
			// An exact string match with the cache answers without network traffic, so "/a" and
			// "/a/" are different paths here.
			if (remotePath == this.currentDirectory)
			{
				return true;
			}
			string currentPath;
			// When no directory is cached, PWD supplies the directory to return to. A reply that
			// is not Completed, or has no quoted path, aborts the probe with an exception.
			if (this.currentDirectory == null)
			{
				this.StartCommand("PWD");
				FtpResponse response = this.ReceiveResponse(0);
				if (response.InfoType != FtpInfoType.Completed)
				{
					throw new FtpException(response);
				}
				currentPath = ReplyParser.ParseQuotedPath(response.RawResponse);
				if (currentPath == null)
				{
					throw new FtpException(string.Format("Unable to parse server response to {0} command.", "PWD"), FtpExceptionStatus.InvalidResponse);
				}
				this.currentDirectory = currentPath;
			}
			else
			{
				currentPath = this.currentDirectory;
			}
			// The helper builds the whole directory-change command text. A reply other than
			// Completed means the path cannot be entered, and the cache is left untouched.
			this.StartCommand(this.PathRelativeToProtectedRootForSetDirectory(remotePath));
			if (this.ReceiveResponse(0).InfoType != FtpInfoType.Completed)
			{
				return false;
			}
			this.currentDirectory = remotePath;
			if (currentPath != remotePath)
			{
				this.StartCommand(this.PathRelativeToProtectedRootForSetDirectory(currentPath));
				// The cache is restored only when the return command succeeds; otherwise the
				// server stays in the probed directory, as the cache says.
				if (this.ReceiveResponse(0).InfoType == FtpInfoType.Completed)
				{
					this.currentDirectory = currentPath;
				}
			}
			return true;
		}
		/// <summary>
		/// Returns true when no background operation is flagged. With one flagged, it returns false
		/// if sessionOptions allows another operation to start, and throws NotFinished otherwise.
		/// </summary>
		private bool CheckNotBusy()
		{
			if (!this.backgroundOperation)
			{
				return true;
			}
			if (!this.sessionOptions.CanStartOperation())
			{
				this.WriteTrace(TraceEventType.Error, TraceCategory.Info, "Previous operation has not finished yet.");
				throw new FtpException("Previous operation has not finished yet.", FtpExceptionStatus.NotFinished);
			}
			return false;
		}
		private void _AssertConnection()
		{
			if (!this.connected)
			{
				throw new InvalidOperationException("Not connected to the server.");
			}
		}
		internal void CheckTimeout()
		{
			lock(this.syncObject) {
				// The int subtraction wraps in the default unchecked context, so elapsed stays
				// correct across a TickCount rollover. For example, last = int.MaxValue - 10 and
				// now = int.MinValue + 5 give elapsed = 16.
				int elapsed = Environment.TickCount - this.lastActivityTick;
				// The response timeout applies only when there is no command stream or no active
				// transfer. A value of zero or less disables it.
				if ((this.commandStream == null) || !this.sessionOptions.IsTransferActive())
				{
					if ((this.m_responseTimeout > 0) && (elapsed > this.m_responseTimeout))
					{
						throw new FtpException("Operation has timed out.", FtpExceptionStatus.Timeout);
					}
				}
				// The abort timeout applies only while an abort is pending, and is checked even
				// during an active transfer.
				if (this.cancelPending && (this.m_waitTimeout > 0) && (elapsed > this.m_waitTimeout)) {
					throw new FtpException("Abort operation has timed out.", FtpExceptionStatus.Timeout);
				}
			}
		}
		internal string CreateDirectoryCore(string remotePath)
		{
			this.StartCommand("MKD " + remotePath);
			// MKD must be accepted through ReceiveResponse with 2; the path the server reports in
			// quotes becomes the return value.
			return ReplyParser.ParseQuotedPath(this.ReceiveResponse(2).RawResponse);
		}
		private void LoadFeatures()
		{
			// Runs at most until a feature list has been loaded. Feature detection can be switched
			// off entirely through sessionOptions.
			if (!this.sessionOptions.IsFeatureDetectionDisabled() && !this.featuresLoaded)
			{
				if (this.serverType == ServerType.MsFtp5)
				{
					// For this server type FEAT is never sent; the list is set empty and marked
					// loaded, and serverFeatures keeps its previous value.
					this.featureList = "";
					this.featuresLoaded = true;
				}
				else
				{
					this.StartCommand("FEAT");
					FtpResponse response = this.ReceiveResponse(0);
					string featureText;
					int index;
					if (response.InfoType == FtpInfoType.Completed)
					{
						featureText = FtpHelper.GetMultilineText(response);
						this.featureList = "";
						if (featureText != null)
						{
							// The first line of the multiline FEAT text is dropped and the rest is
							// kept as featureList. featuresLoaded becomes true only when a newline
							// follows a non-empty first line; otherwise FEAT is sent again on the
							// next call.
							index = featureText.IndexOf('\n');
							if (index > 0)
							{
								this.featureList = featureText.Substring(index + 1);
								this.featuresLoaded = true;
							}
						}
					}
					else
					{
						this.featureList = "";
						this.featuresLoaded = false;
					}
					// serverFeatures is rebuilt from scratch on every FEAT run rather than merged,
					// so a flag missing from the latest list is cleared.
					FtpFeature features = FtpFeature.None;
					if (this._GetFeature("MLST") != null)
					{
						features |= FtpFeature.ListingV2_MLST;
					}
					if (this._GetFeature("MFMT") != null)
					{
						features |= FtpFeature.SetLastWriteTime;
					}
					if (this._GetFeature("SSCN") != null)
					{
						features |= FtpFeature.SslSessionReuse;
					}
					if (this._GetFeature("PRET") != null)
					{
						features |= FtpFeature.PreTransfer;
					}
					if (this._GetFeature("XCRC") != null)
					{
						features |= FtpFeature.DirectChecksum;
					}
					if (this._GetFeature("XMD5") != null)
					{
						features |= FtpFeature.DirectMd5;
					}
					if (this._GetFeature("XSHA1") != null)
					{
						features |= FtpFeature.DirectSha1;
					}
					if (this._GetFeature("HOST") != null)
					{
						features |= FtpFeature.Virtual;
					}


					// ModeZ is set only when the MODE parameter is exactly "Z" or starts with "Z
					// ". For example, "Z" sets it, while "B;Z" or "ZX" do not.
					featureText = this._GetFeature("MODE");
					if (featureText != null)
					{
						if ((featureText == "Z") || featureText.StartsWith("Z "))
						{
							features |= FtpFeature.ModeZ;
						}
					}
					if (this._GetFeature("UTF8") != null)
					{
						features |= FtpFeature.UnicodeSupport;
					}
					this.serverFeatures = features;
				}
			}
		}
		private void DetectServerType()
		{
			// Wrapping the SITE parameters in semicolons and uppercasing them lets ";ABOUT;" match
			// only a whole item. For example, "pswd;about" becomes ";PSWD;ABOUT;". A missing SITE
			// feature gives ";;" because the null concatenates as empty.
			string siteFeature = (";" + this._GetFeature("SITE") + ";").ToUpper();
			if (siteFeature.IndexOf(";ABOUT;") >= 0)
			{
				this.StartCommand("SITE ABOUT");
				FtpResponse response = this.ReceiveResponse(0);
				if ((response.InfoType == FtpInfoType.Completed) && (response.RawResponse.IndexOf("Nofeel FTP") >= 0))
				{
					this.serverType = ServerType.Nofeel;
					return;
				}
			}
			// The SYST probe runs only when CLNT is advertised with no parameters and the type is
			// not already a certain server type. The name check in the SYST reply is
			// case-sensitive.
			if ((this._GetFeature("CLNT") == "") && (this.serverType != ServerType.Gene6))
			{
				this.StartCommand("SYST");
				FtpResponse systResponse = this.ReceiveResponse(0);
				if ((systResponse.InfoType == FtpInfoType.Completed) && (systResponse.RawResponse.IndexOf("FileZilla") >= 0))
				{
					this.serverType = ServerType.FileZilla;
					return;
				}
			}
			string authFeature = this._GetFeature("AUTH");
			if (authFeature != null)
			{
				// This exact AUTH parameter list triggers a bare SITE probe for "DIRSTYLE". An
				// AUTH advertised with no parameters, together with parameterless or empty SITE,
				// SYST and QUIT entries, triggers a SITE FEAT probe instead.
				if (!(authFeature == "TLS;TLS-C;SSL;TLS-P;"))
				{
					if (((authFeature == "") && (siteFeature == ";;")) && ((this._GetFeature("SYST") == "") && (this._GetFeature("QUIT") == "")))
					{
						this.StartCommand("SITE FEAT");
						FtpResponse siteFeatResponse = this.ReceiveResponse(0);
						if ((siteFeatResponse.InfoType == FtpInfoType.Completed) && (siteFeatResponse.RawResponse.IndexOf("FEATURES") >= 0))
						{
							this.serverType = ServerType.Tumbleweed;
						}
					}
				}
				else
				{
					this.StartCommand("SITE");
					FtpResponse siteResponse = this.ReceiveResponse(0);
					if ((siteResponse.InfoType == FtpInfoType.Completed) && (siteResponse.RawResponse.IndexOf("DIRSTYLE") >= 0))
					{
						this.serverType = ServerType.MsFtp7;
					}
				}
			}
		}
		private void NegotiateUtf8()
		{
			// UTF-8 is requested only when both the server's features and the client options
			// include UnicodeSupport. Otherwise utf8Enabled is cleared, and GetEncoding falls back
			// to m_encoding.
			if ((this.serverFeatures & (FtpFeature)this.m_options & FtpFeature.UnicodeSupport) == FtpFeature.None)
			{
				this.utf8Enabled = false;
			}
			else
			{
				if (this.serverType == ServerType.Gene6)
				{
					// For this server type a CLNT command is sent first, and its reply is read and
					// ignored.
					this.StartCommand("CLNT UltimateFtp");
					this.ReceiveResponse(0);
				}
				this.StartCommand("OPTS UTF8 ON");
				this.utf8Enabled = this.ReceiveResponse(0).InfoType == FtpInfoType.Completed;
			}
		}
		private bool DirectoryExistsCore(string remotePath)
		{
			// The cache check uses the path before ResolvePath, so only an identical unresolved
			// string short-circuits.
			if (remotePath == this.currentDirectory)
			{
				return true;
			}
			remotePath = this.ResolvePath(remotePath);
			FtpResponse response;
			// MLST is skipped for one server type below version 32; every other server uses it
			// whenever the feature is enabled. A 250 reply whose type fact is "dir" means the
			// directory exists.
			if ((this.serverType != ServerType.Gene6) || ((this.serverType == ServerType.Gene6) && (this.serverVersion >= 32)))
			{
				if ((this.serverFeatures & (FtpFeature)this.m_options & FtpFeature.ListingV2_MLST) != FtpFeature.None)
				{
					this.StartCommand("MLST " + this.QuotePath(remotePath));
					response = this.ReceiveResponse(0);
					return ((response.Code == 250) && (MlstParser.GetEntryType(ReplyParser.ParseMlstFacts(response.RawResponse)) == "dir"));
				}
			}
			if (this.currentTransferType != 1)
			{
				this.SendTransferType(FtpTransferType.Binary);
			}
			this.LoadFeatures();
			this.NegotiateUtf8();
			if ((this.directoryCheckMode == CompatibilityMode.Standard) && (this.fileCheckMode == CompatibilityMode.None))
			{
				// The MDTM/SIZE heuristic is skipped for the root path on one server type. A 500
				// at either step falls through to CanChangeDirectory.
				if ((this.serverType != ServerType.FileZilla) || !(remotePath == "/"))
				{
					this.StartCommand("MDTM " + remotePath);
					response = this.ReceiveResponse(0);
					// Worked outcomes: a failed MDTM returns false; a successful MDTM followed by
					// a successful SIZE returns false; a successful MDTM followed by a failed SIZE
					// that is not 500 returns true.
					if (response.Code != 500) {
						if (response.InfoType != FtpInfoType.Completed) {
							return false;
						}
						this.StartCommand("SIZE " + remotePath);
						response = this.ReceiveResponse(0);
						if (response.InfoType == FtpInfoType.Completed) {
							return false;
						}
						if (response.Code != 500) {
							return true;
						}
					}
				}
			}
			return this.CanChangeDirectory(remotePath);
		}
		/// <summary>
		/// The state changes to Disposed only once. A dispose call closes the socket; finalization
		/// abandons the connection.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			RemoteFileSystemState previousState;
			// The state check and the event sit under syncObject, so only the first call raises
			// StateChanged. The connection teardown runs outside the lock and on every call.
			lock (this.syncObject)
			{
				if (this.state != RemoteFileSystemState.Disposed)
				{
					previousState = this.state;
					this.state = RemoteFileSystemState.Disposed;
					this.OnStateChanged(new RemoteFileSystemStateChangedEventArgs(previousState, RemoteFileSystemState.Disposed));
				}
			}
			if (disposing)
			{
				this.DropConnection();
			}
			else
			{
				this.AbandonConnection();
			}
		}
		internal long ReceiveData(string command, string remotePath, long fileLength, FileSystem fileSystem, string fileName, Stream localStream, long fileOffset, bool reportProgress, bool clientUpload)
		{
			// A fileLength of -1 means unknown, and SIZE is asked for it only when progress
			// reporting needs it.
			if (base.NeedProgression && (fileLength == -1L))
			{
				fileLength = this.GetFileLength(remotePath);
			}
			// The length becomes the number of bytes left after the offset. For example, 1000 with
			// offset 300 gives 700. A length at or below the offset, including -1, is kept
			// unchanged.
			if (fileLength > fileOffset)
			{
				fileLength -= fileOffset;
			}
			long total;
			ZlibCompressedStream compressingStream = localStream as ZlibCompressedStream;
			// Only commands starting with "RETR " count as downloads; only these raise progress
			// events, and only these can be skipped.
			bool isDownload = command.StartsWith("RETR ");
			FileSystemProgressEventArgs e;
			if (isDownload) {
				if (reportProgress) {
					e = new FileSystemProgressEventArgs(null, TransferState.PreOperation, 0L, 0, this, remotePath, null, fileSystem, fileName, null, null, fileOffset, 0L, fileLength, localStream);
					this.OnProgress(e);
					// A handler that skips returns -1 before any command is sent. A handler can
					// also replace the source path through SourcePath.
					if (e.Skip) {
						return -1L;
					}
					remotePath = e.SourcePath;
				}
			}
			this.BeginOperation();
			try {
				this.currentDataChannel = new global::DataConnection(this, this.currentDataChannel, command, fileOffset, 0L);
				this.transferStream = new TransferStream(this.currentDataChannel);
				this.transferStream.ReceiveTimeout = this.m_dataTimeout;
				this.transferStream.SendTimeout = this.m_dataTimeout;
				this.OpenDataConnection(true, command, this.currentDataChannel, fileSystem, fileName, fileOffset, 0L, clientUpload ? TransferState.ClientUpload : TransferState.Download, remotePath, null, fileLength, localStream);
			}
			catch (Exception exception) {
				// Setup failures end the operation here. On success the operation begun above is
				// not ended in this method; CompleteTransfer ends an operation in its finally.
				this.EndOperation();
				this.ProcessException(exception);
				throw;
			}
			
			Stream stream = this.transferStream;
			// In ZlibCompressed mode, the bytes read from the data connection are decompressed
			// before they reach localStream.
			if (this.transferMode == FtpTransferMode.ZlibCompressed)
			{
				stream = new ZlibCompressedStream(stream, CompressionMode.Decompress, false);
			}
			try {
				try {
					long received = 0L;
					bool cancelled = false;
					while (true) {
						int count = stream.Read(this.m_readBuffer, 0, this.m_receiveBufferSize);
						if (count == 0) {
							break;
						}
						localStream.Write(this.m_readBuffer, 0, count);
						received += count;
						this.UpdateLastActivity();
						if (isDownload) {
							e = new FileSystemProgressEventArgs(null, clientUpload ? TransferState.ClientUpload : TransferState.Download, received, count, this, remotePath, null, fileSystem, fileName, null, null, fileOffset, 0L, fileLength, localStream);
							this.OnProgress(e);
						}
						// A compressing local stream that reports cancellation ends the loop
						// quietly, with no exception and with the bytes copied so far returned.
						if ((compressingStream != null) && compressingStream.IsCancelled()) {
							break;
						}
						// cancelPending is set by AbortTransfer or by Cancel, so the read loop
						// stops after the current buffer.
						lock (this.syncObject) {
							if (this.cancelPending) {
								cancelled = true;
								break;
							}
						}
					}
					if (cancelled) {
						throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);
					}
					total = received;
				}
				catch (Exception exception) {
					this.ProcessException(exception);
					throw;
				}
			}
			finally {
				// The transfer stream is closed on success and on failure alike; in block mode the
				// data channel object survives for reuse.
				if (this.transferStream != null) {
					this.transferStream.Close();
					this.transferStream = null;
				}
				if (this.transferMode != FtpTransferMode.Block) {
					this.currentDataChannel = null;
				}
			}
			if (isDownload)
			{
				if (reportProgress)
				{
					e = new FileSystemProgressEventArgs(null, clientUpload ? TransferState.ClientUploadFinished : TransferState.FileDownloaded, total, 0, this, remotePath, null, fileSystem, fileName, null, null, fileOffset, 0L, fileLength, localStream);
					this.OnProgress(e);
				}
			}
			return total;
		}
		internal void CompleteTransfer(global::DataConnection stream, FtpResponse response, string command, long expectedFileSize, string sourcePath, bool serverAbortedTransfer)
		{
			try
			{
				// KeepAliveDuringTransfer: pendingKeepAliveReplies NOOP replies are still due, before or after the final
				// reply. PollResponse(bool) reads the replies and drops those.
				for (this.UpdateLastActivity(); this.pendingKeepAliveReplies > 0; this.CheckTimeout())
				{
					FtpResponse next = this.PollResponse(false);
					if (next == null)
					{
						Thread.Sleep(1);
					}
					else if (next.CodeGroup != 1)
					{
						response = next;
					}
				}
				if (response.InfoType == FtpInfoType.Preliminary)
				{
					// A preliminary reply outside the AwaitingData state returns without reading
					// further; the finally still resets the transfer state and ends the operation.
					if (this.state != RemoteFileSystemState.AwaitingData)
					{
						return;
					}
					response = this.ReceiveResponse(0);
				}
				bool accepted = false;
				if (response.InfoType != FtpInfoType.Completed)
				{
					this.WriteTrace(TraceEventType.Verbose, TraceCategory.Info, "Error code received after transferring data: {0}.", response.Code);
					// A failed upload with a 426 on one server type is accepted if SIZE reports
					// the expected size. The same holds for a failed RETR with a 550 on another
					// server type. Neither check runs when pipelined.
					if ((this.serverType == ServerType.FileZilla) && (response.Code == 426) && (this.sizeVerification == FeatureState.Supported) && (this.transferState == TransferState.Upload) && (sourcePath != null) && !this.sessionOptions.IsPipelined() && !command.StartsWith("APPE "))
					{
						this.StartCommand("SIZE " + sourcePath);
						FtpResponse sizeResponse = this.ReceiveResponse(0);
						if ((sizeResponse.InfoType == FtpInfoType.Completed) && (ReplyParser.ParseSize(sizeResponse.RawResponse) == expectedFileSize))
						{
							accepted = true;
						}
					}
					else if ((this.serverType == ServerType.Cerberus) && (response.Code == 550) && (this.sizeVerification == FeatureState.Supported) && (this.transferState == TransferState.Download) && !this.sessionOptions.IsPipelined() && command.StartsWith("RETR "))
					{
						this.StartCommand(command.Replace("RETR ", "SIZE "));
						FtpResponse sizeResponse = this.ReceiveResponse(0);
						if ((sizeResponse.InfoType == FtpInfoType.Completed) && (ReplyParser.ParseSize(sizeResponse.RawResponse) == expectedFileSize))
						{
							accepted = true;
						}
					}
					if (!accepted)
					{
						throw new FtpException(response);
					}
				}
				if (serverAbortedTransfer)
				{
					this.WriteTrace(TraceEventType.Verbose, TraceCategory.Info, "The server has ended the upload operation.");
					// Even after a completed reply, an upload that the server ended is reported as
					// a socket error so the caller does not treat it as a success.
					throw new SocketException(10054);
				}
				this.WriteTrace(TraceEventType.Verbose, TraceCategory.Info, "Data transfer completed.");
				if (this.sessionOptions.IsPipelined() && (this.pendingKeepAliveReplies > 0))
				{
					// When pipelined, leftover keep-alive replies are drained until PollRead finds
					// nothing more, and the counter is then reset.
					while (this.controlConnection.PollRead(500000))
					{
						this.controlConnection.TryReadResponse();
					}
					this.pendingKeepAliveReplies = 0;
				}
				if (this.sizeVerification == FeatureState.Supported)
				{
					// lastTransferInfo is recorded only when size verification is supported.
					this.lastTransferInfo = stream.GetInfo();
				}
			}
			finally
			{
				try
				{
					if (this.transferMode != FtpTransferMode.Block)
					{
						this.currentDataChannel = null;
					}
					this.transferStream = null;
					this.SetTransferState(false, false, TransferState.None, null, null, null, null, 0L, 0L, 0L, null);
				}
				finally
				{
					this.EndOperation();
				}
			}
		}
		private FtpResponse ExecuteCommand(string command)
		{
			// Every command except NOOP waits, polling every 70 ms, until no reply is being read,
			// so a NOOP can be sent during another read.
			if (command != "NOOP") {
				while (this.readingResponse) {
					Thread.Sleep(70);
				}
			}
			this.BeginOperation();
			try {
				try {
					this._AssertConnection();
					this.StartCommand(command);
					// ReceiveResponse receives 2 here, and the reply it accepts is returned to the
					// caller.
					return this.ReceiveResponse(2);
				}
				catch (Exception exception) {
					this.ProcessException(exception);
					throw;
				}
			}
			finally {
				this.EndOperation();
			}
		}
		private bool FileExistsCore(string remotePath)
		{
			FtpResponse response;
			if ((this.serverFeatures & (FtpFeature)this.m_options & FtpFeature.ListingV2_MLST) != FtpFeature.None)
			{
				this.StartCommand("MLST " + this.QuotePath(remotePath));
				response = this.ReceiveResponse(0);
				return ((response.Code == 250) && (MlstParser.GetEntryType(ReplyParser.ParseMlstFacts(response.RawResponse)) == "file"));
			}
			// SIZE is asked in binary type, so the type is switched first whenever the current
			// type value is not 1.
			if (this.currentTransferType != 1)
			{
				this.SendTransferType(FtpTransferType.Binary);
			}
			if (this.sizeSupported != TriState.No)
			{
				this.LoadFeatures();
				this.StartCommand("SIZE " + remotePath);
				response = this.ReceiveResponse(0);
				// A successful SIZE proves the file only when fileCheckMode is None. A 500 reply,
				// or an error mentioning "is not support", marks SIZE unsupported, and later calls
				// go straight to the listing.
				if ((response.InfoType == FtpInfoType.Completed) && (this.fileCheckMode == CompatibilityMode.None))
				{
					this.sizeSupported = TriState.Yes;
					return true;
				}
				if ((response.Code == 500) || ((response.InfoType == FtpInfoType.Error) && (response.InfoText.IndexOf("is not support") != -1)))
				{
					this.sizeSupported = TriState.No;
				}
				else
				{
					if (response.Code == 550)
					{
						return false;
					}
					// A 550 means no file. Any other reply, including a successful SIZE under a
					// stricter fileCheckMode, counts as a file only if the path cannot be entered
					// as a directory.
					return (this.fileCheckMode != CompatibilityMode.None) && !this.CanChangeDirectory(remotePath);
				}
			}
			string parentPath = null;
			string fileName = null;
			FtpFileInfoCollection files;
			bool exists;
			// The listing fallback splits at the last separator. For example, "/pub/a.txt" gives
			// parent "/pub" and name "a.txt", "/a.txt" gives parent "/", and "a.txt" lists the
			// current directory as it is.
			int startIndex = remotePath.LastIndexOfAny(FileSystemPath.DirectorySeparators);
			string currentRemoteDir = null;
			try
			{
				if (startIndex == -1)
				{
					fileName = remotePath;
				}
				else
				{
					parentPath = (startIndex == 0) ? remotePath[0].ToString() : remotePath.Substring(0, startIndex);
					fileName = remotePath.Substring(startIndex + 1);
					if (this.currentDirectory == null)
					{
						this.StartCommand("PWD");
						currentRemoteDir = ReplyParser.ParseQuotedPath(this.ReceiveResponse(2).RawResponse);
						this.currentDirectory = currentRemoteDir;
					}
					else
					{
						currentRemoteDir = this.currentDirectory;
					}
					// currentRemoteDir holds the directory to return to, and is set to null when
					// no change is needed so the finally sends nothing. If the change fails, the
					// finally still sends the return command.
					if (parentPath != currentRemoteDir)
					{
						this.StartCommand(this.PathRelativeToProtectedRootForSetDirectory(parentPath));
						this.ReceiveResponse(2);
						this.currentDirectory = parentPath;
					}
					else
					{
						currentRemoteDir = null;
					}
				}
				// nestedCall stays true only for the ListDirectory call and is cleared in the
				// finally.
				this.nestedCall = true;
				files = (FtpFileInfoCollection) this.ListDirectory(new NameSearchCondition(fileName));
				if (files.Count == 0)
				{
					exists = false;
				}
				else
				{
					exists = true;
				}
			}
			finally
			{
				if (currentRemoteDir != null)
				{
					this.StartCommand(this.PathRelativeToProtectedRootForSetDirectory(currentRemoteDir));
					this.ReceiveResponse(2);
					this.currentDirectory = currentRemoteDir;
				}
				this.nestedCall = false;
			}
			return exists;
		}
		private SocketException CheckConnection()
		{
			SocketException result;
			this.BeginOperation();
			try
			{
				try
				{
					this._AssertConnection();
					// Transports other than SocketConnection are judged only by their reported
					// state.
					ICommunicationSocket communicationSocket = this.controlConnection.GetTransport();
					SocketConnection socketWrapper = communicationSocket as SocketConnection;
					if (socketWrapper == null)
					{
						if (communicationSocket.GetState() != SocketConnectionState.Connected)
						{
							return new SocketException(10054);
						}
						return null;
					}
					Socket socket = socketWrapper.Socket;
					bool blocking = socket.Blocking;
					try
					{
						// A zero-byte non-blocking send tests the socket. Any error code other
						// than 10035 drops the connection and is returned, not thrown; a null
						// result means the connection looks alive.
						socket.Blocking = false;
						socket.Send(new byte[1], 0, 0, SocketFlags.None);
					}
					catch (SocketException socketException)
					{
						int errorCode = socketException.NativeErrorCode;
						if (errorCode != 10035)
						{
							this.DropConnection();
							return socketException;
						}
					}
					
					socket.Blocking = blocking;
					result = null;
				}
				catch (Exception exception)
				{
					this.ProcessException(exception);
					throw;
				}
			}
			finally
			{
				this.EndOperation();
			}
			return result;
		}
		internal Encoding GetEncoding()
		{
			if (this.utf8Enabled)
			{
				return Encoding.UTF8;
			}
			return this.m_encoding;
		}
		private string _GetFeature(string featureName)
		{
			// Returns null before any feature list is loaded.
			if (this.featureList == null)
			{
				return null;
			}
			// Matches one whole line, ignoring case. The result is null when the feature is
			// absent, "" when it has no parameters, and the text after the first space otherwise.
			// For example, "AUTH TLS" gives "TLS". The name is inserted into the pattern without
			// escaping.
			Match match = new Regex(string.Format(CultureInfo.InvariantCulture, "^{0}(?:\\x20(.*))?$", new object[] { featureName }), RegexOptions.Multiline | RegexOptions.IgnoreCase).Match(this.featureList);
			if (!match.Success)
			{
				return null;
			}
			return match.Result("$1");
		}
		private long GetFileLengthCore(string remotePath)
		{
			if (this.sizeSupported != TriState.No)
			{
				if (this.currentTransferType != 1)
				{
					this.SendTransferType(FtpTransferType.Binary);
				}
				// Unlike the listing fallback below, SIZE receives the resolved path.
				this.StartCommand("SIZE " + this.ResolvePath(remotePath));
				FtpResponse response = this.ReceiveResponse(0);
				if (response.InfoType == FtpInfoType.Completed)
				{
					this.sizeSupported = TriState.Yes;
					return ReplyParser.ParseSize(response.RawResponse);
				}
				// An unsupported SIZE switches to the listing fallback for this and later calls;
				// any other failure is raised with the server's reply.
				if ((response.Code == 500) || ((response.InfoType == FtpInfoType.Error) && (response.InfoText.IndexOf("is not support") != -1)))
				{
					this.sizeSupported = TriState.No;
				}
				else
				{
					throw new FtpException(response);
				}
			}
			int startIndex = remotePath.LastIndexOfAny(FileSystemPath.DirectorySeparators);
			string currentRemoteDir = null;
			string fileName = null;
			FtpFileInfoCollection files;
			long length;
			try
			{
				if (startIndex == -1)
				{
					fileName = remotePath;
				}
				else
				{
					string r = (startIndex == 0) ? remotePath[0].ToString() : remotePath.Substring(0, startIndex);
					fileName = remotePath.Substring(startIndex + 1);
					if (this.currentDirectory == null)
					{
						this.StartCommand("PWD");
						currentRemoteDir = ReplyParser.ParseQuotedPath(this.ReceiveResponse(2).RawResponse);
						this.currentDirectory = currentRemoteDir;
					}
					else
					{
						currentRemoteDir = this.currentDirectory;
					}
					if (r != currentRemoteDir)
					{
						this.StartCommand(this.PathRelativeToProtectedRootForSetDirectory(r));
						this.ReceiveResponse(2);
						this.currentDirectory = r;
					}
					else
					{
						currentRemoteDir = null;
					}
				}
				this.nestedCall = true;
				// The length comes from the first listed entry, and an empty listing raises "not
				// found". The directory handling around the listing is the same as in
				// FileExistsCore.
				files = (FtpFileInfoCollection) this.ListDirectory(new NameSearchCondition(fileName));
				if (files.Count == 0)
				{
					throw new FtpException(string.Format("'{0}' not found", remotePath));
				}
				length = files[0].Length;
			}
			finally
			{
				if (currentRemoteDir != null)
				{
					this.StartCommand(this.PathRelativeToProtectedRootForSetDirectory(currentRemoteDir));
					this.ReceiveResponse(2);
					this.currentDirectory = currentRemoteDir;
				}
				this.nestedCall = false;
			}
			return length;
		}
	}
}
