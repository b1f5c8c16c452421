using System;
using System.Text;
using System.Net.Sockets;
using Quatezo.IO;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Authentication;

namespace Quatezo.Net
{
    public partial class Ftp : FileSystem, IRemoteFileSystem
    {
        /// <summary>
        /// Sends data from dataStream after a store-type command. command must be non-empty. path
        /// may be null only for "STOU", where the server picks the name. For other commands, extCmd
        /// is appended after a space. length -1 means the rest of the stream after transferOffset,
        /// e.g. a 1000-byte stream with transferOffset 200 sends 800. That needs a stream that can
        /// report Length. Returns TransferResult with Transferred set to the bytes counted, or Transferred = -1 and Response = null when a
        /// Progress handler skips.
        /// </summary>
        internal TransferResult StartTransfer(string command, string extCmd, string path, FileSystem dataFileSystem, string dataPath, Stream dataStream, long dataOffset, long transferOffset, long length, bool raiseEvents)
        {
            // Check if command is null reference.
            if (command == null)
            {
                // Throw exception.
                throw new ArgumentNullException("command");
            }
            // Check if command is empty string.
            else if (command.Length == 0)
            {
                // Throw exception.
                throw new ArgumentException("Command has zero length.", "command");
            }
            // Check if path is null reference.
            else if (path == null)
            {
                if (command != "STOU")
                {
                    // Throw exception.
                    throw new ArgumentNullException("remotePath", "Path cannot be null.");
                }
            }
            else
            {
                // Check if there are invalid characters in path.
                if (path.IndexOfAny(FileSystemPath.InvalidPathChars) >= 0)
                {
                    // Throw exception.
                    throw new ArgumentException("Illegal characters in path.", "remotePath");
                }
                // Check if path is empty string.
                else if (path.Length == 0)
                {
                    // Throw exception.
                    throw new ArgumentException("Path cannot be empty.", "remotePath");
                }
            }
            // Check if stream is null reference.
            if (dataStream == null)
            {
                // Throw exception.
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
            }
            // Check if source offset is out of range.
            if (dataOffset < 0)
            {
                // Throw exception.
                throw new ArgumentOutOfRangeException("remoteOffset", dataOffset, "Argument is out of range of valid values.");
            }
            // Check if length is out of range.
            if (length < -1L)
            {
                // Throw exception.
                throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");
            }
            // Set length if it's specified as -1.
            if (length == -1L)
            {
                // Calculate remote data length.
                length = dataStream.Length - transferOffset;
            }
            // Add parameter to command.
            if (command != "STOU") command += " " + extCmd;

            FileSystemProgressEventArgs e;
            TransferResult result;
            if (raiseEvents)
            {
                // Raise the Progress event.
                e = new FileSystemProgressEventArgs(null, TransferState.StartUploadingFile, 0L, 0, dataFileSystem, dataPath, null, this, path, null, dataStream, transferOffset, dataOffset, length, null);
                // A handler may set Skip or replace DestinationPath. path is re-read from the
                // event only after this call.
                OnProgress(e);
                // Check if operation is skipped.
                if (e.Skip)
                {
                    // Return result.
                    TransferResult skipped = new TransferResult();
                    // Transferred = -1 marks a skip, so callers can tell it apart from an upload that sent
                    // zero bytes.
                    skipped.Response = null;
                    skipped.Transferred = -1L;
                    return skipped;
                }
                // Get server destination path.
                path = e.DestinationPath;
            }

            // BeginOperation() runs before the try below, so a failure in it skips both EndOperation() and
            // ProcessException.
            BeginOperation();
            try
            {
                // Any failure while the data connection is set up runs EndOperation() and ProcessException
                // before rethrowing. Failures in the write loop below are handled separately and
                // never reach EndOperation().
                PrepareUpload();
                // Create the data connection.
                currentDataChannel = new global::UploadDataConnection(this, currentDataChannel, command, dataOffset, length, extCmd);
                // transferStream wraps the connection just stored in currentDataChannel. The finally below always closes transferStream
                // and sets it to null, whatever the outcome.
                transferStream = new TransferStream(currentDataChannel);
                transferStream.SetDownloadLimit(maxDownloadSpeed);
                transferStream.SetUploadLimit(maxUploadSpeed);
                // Start the transfer operation.
                OpenDataConnection(false, command, currentDataChannel, dataFileSystem, dataPath, dataOffset, transferOffset, TransferState.Uploading, path, dataStream, length, null);
            }
            catch (Exception ex)
            {
                EndOperation();
                ProcessException(ex);
                // Rethrow exception.
                throw;
            }

            // The outer finally runs on success, error and cancellation, so the data channel is
            // never left open after this method.
            try
            {
                try
                {
                    // Check if transfer mode is zlib compression.
                    ZlibUploadStream zStream;
                    // In zlib mode dataStream is replaced by the compressing wrapper. The loop
                    // then reads compressed bytes, and progress events receive the wrapper as
                    // their stream.
                    if (this.transferMode == FtpTransferMode.ZlibCompressed)
                    {
                        zStream = new ZlibUploadStream(dataStream, length);
                        dataStream = zStream;
                    }
                    else
                    {
                        zStream = null;
                    }

                    // Declare transfer progress counter variables.
                    long completedSize = 0;
                    // Cancellation is only noted inside the lock. The exception is thrown after
                    // the loop has been left.
                    bool bAbortTransfer = false;
                    long lastCompletedSize = 0;

                    // Write data to the server.
                    for (; ; )
                    {
                        // n restarts at the block size every pass, so m_writeBuffer must hold at least
                        // UploadBlockSize bytes.
                        int n = UploadBlockSize;
                        // Check if transfer mode is zlib compression.
                        if (zStream != null)
                        {
                            // Read from stream.
                            n = dataStream.Read(this.m_writeBuffer, 0, n);
                            // Check if we've read data.
                            if (n == 0)
                            {
                                // Break loop.
                                break;
                            }
                            // Write to channel stream.
                            transferStream.Write(this.m_writeBuffer, 0, n);
                            // Transmit read data.
                            UpdateLastActivity();
                            // Set bytes consumed.
                            completedSize = zStream.GetBytesConsumed();
                            // Progress in zlib mode counts source bytes consumed, not compressed
                            // bytes written. If consumption goes from 4096 to 8192, n is 4096
                            // however many bytes went out. n can be 0 when nothing new was
                            // consumed, and then no progress event is raised.
                            n = (int)(completedSize - lastCompletedSize);
                            lastCompletedSize = completedSize;
                        }
                        else
                        {
                            // Check if there are length remaining.
                            if (length >= 0)
                            {
                                // Limits the read to what is left of length. With length 10000,
                                // 8192 already sent and a 4096 block, n becomes 1808. Once nothing
                                // is left, n is 0 and the loop ends without reading.
                                n = (int)Math.Min((length - completedSize), n);
                            }
                            // Check if there are data to read.
                            if (n != 0)
                            {
                                // A read may return fewer bytes than asked, and 0 ends the loop. A
                                // stream shorter than length therefore ends the upload early, and
                                // completedSize reports only what was sent.
                                n = dataStream.Read(this.m_writeBuffer, 0, n);
                            }
                            // Check if we've read data.
                            if (n == 0)
                            {
                                // Break loop.
                                break;
                            }
                            // Write read data to transfer channel.
                            transferStream.Write(this.m_writeBuffer, 0, n);
                            // Increment completed size.
                            completedSize += n;
                            // Continue transfer.
                            UpdateLastActivity();
                        }
                        // Check if data was read.
                        if (n > 0)
                        {
                            // n is the size of this block and completedSize the running total.
                            // Events are raised only for blocks that carried data.
                            e = new FileSystemProgressEventArgs(null, this.transferState, completedSize, n, dataFileSystem, dataPath, null, this, path, null, dataStream, transferOffset, dataOffset, length, null);
                            // Complete processing transfer progress.
                            OnProgress(e);
                        }
                        // Cancellation is checked only after a whole block has been written and
                        // reported. At most one block goes out after cancellation is requested.
                        lock (syncObject)
                        {
                            // Check if the abortion pending.
                            if (cancelPending)
                            {
                                // Set flag abortion pending to process.
                                bAbortTransfer = true;
                                // Break loop.
                                break;
                            }
                        }
                    }
                    // Check if the abortion occurred.
                    if (bAbortTransfer)
                    {
                        // Throw exception.
                        throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.Cancelled);
                    }

                    // Assign result.
                    result = new TransferResult();
                    // Response is taken from the data connection only after the loop ends normally. A
                    // cancelled or failed transfer never builds a result.
                    result.Response = currentDataChannel.EndTransfer();
                    result.Transferred = completedSize;
                }
                catch (Exception ex)
                {
                    // Covers write errors and the cancellation exception alike: ProcessException
                    // runs, then the original exception is rethrown.
                    ProcessException(ex);
                    // Rethrow exception.
                    throw;
                }
            }
            finally
            {
                // currentDataChannel is kept only in Block mode. In any other mode it is dropped after every
                // transfer, so the next transfer creates a new one.
                if (transferStream != null)
                {
                    // Close data transmit object.
                    transferStream.Close();
                    // Release data transmit object.
                    transferStream = null;
                }
                // Check if transfer mode is not Block.
                if (this.transferMode != FtpTransferMode.Block)
                {
                    // Release data connection.
                    currentDataChannel = null;
                }
            }
            // The finish event reports result.Transferred, the bytes actually counted, and is raised only
            // when raiseEvents is set.
            if (raiseEvents)
            {
                // Raise the Progress event.
                e = new FileSystemProgressEventArgs(null, TransferState.FileUploaded, result.Transferred, 0, dataFileSystem, dataPath, null, this, path, null, dataStream, transferOffset, dataOffset, length, null);
                OnProgress(e);
            }
            return result;
        }

        /// <summary>
        /// Uploads a local file to the remote path.
        /// </summary>
        /// <param name="command">The upload command.</param>
        /// <param name="remotePath">Destination path on the remote server.</param>
        /// <param name="localPath">Source file on the local machine.</param>
        internal TransferResult StartTransfer(string command, string remotePath, string localPath, long remoteOffset, long localOffset, long length, bool flagTransfer)
        {
            // Uploads a local file through the stream overload. raiseEvents is false there, so
            // this method raises the start and finish events itself and none are doubled.
            // remotePath is passed both as extCmd and as path. remoteOffset becomes dataOffset and
            // localOffset becomes transferOffset. With length -1, a 5000-byte file and localOffset
            // 1000, 4000 bytes are sent.
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            // Check if local offset is out of range.
            if (localOffset < 0L)
            {
                // Throw exception.
                throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
            }
            TransferResult result;
            // Raise the Progress event.
            FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.StartUploadingFile, 0L, 0, DiskFileSystem.Default, localPath, null, this, remotePath, null, null, localOffset, remoteOffset, length, null);
            // A handler may skip, or change SourcePath and DestinationPath. Both paths are read
            // back from the event before the file is opened.
            OnProgress(e);
            // Check if operation is skipped.
            if (e.Skip)
            {
                // Return result.
                TransferResult skipped = new TransferResult();
                // A skip returns before the local file is opened: Response is null and Transferred is -1.
                skipped.Response = null;
                skipped.Transferred = -1L;
                return skipped;
            }
            // Get local file path.
            localPath = e.SourcePath;
            // Get server destination path.
            remotePath = e.DestinationPath;

            // Create access to local file.
            FileStream fStream = null;

            // The finally closes the file and clears nestedCall even when opening, seeking or the transfer
            // fails.
            try
            {
                // Create access to local file.
                fStream = File.OpenRead(localPath);
                // Check if local offset is out of range.
                if (localOffset > 0L)
                {
                    // Move file pointer.
                    fStream.Seek(localOffset, SeekOrigin.Begin);
                }
                // nestedCall is set only for the length of this transfer and only when flagTransfer is
                // true. It is reset in the finally below.
                if (flagTransfer)
                {
                    nestedCall = true;
                }
                // Start transfer.
                result = StartTransfer(command, remotePath, remotePath, DiskFileSystem.Default, localPath, fStream, remoteOffset, localOffset, length, false);
            }
            finally
            {
                if (flagTransfer)
                {
                    nestedCall = false;
                }
                // Release data transmit object.
                if (fStream != null) fStream.Close();
            }
            // Raise the Progress event.
            e = new FileSystemProgressEventArgs(null, TransferState.FileUploaded, result.Transferred, 0, DiskFileSystem.Default, localPath, null, this, remotePath, null, null, localOffset, remoteOffset, length, null);
            OnProgress(e);

            return result;
        }

        /// <summary>
        /// The command text is also what ReportCommand receives.
        /// </summary>
        void StartCommand(string command)
        {
            StartCommand(command, null);
        }

        /// <summary>
        /// Sends one control command. The bytes sent are always command plus CRLF in the GetEncoding()
        /// encoding. displayCommand only changes the text handed to ReportCommand. On a ConnectionClosed
        /// FtpException, DropConnection() runs before rethrowing. Other FtpException statuses are rethrown
        /// without it. A SocketException runs DropConnection() and is rethrown as SendFailed.
        /// </summary>
        void StartCommand(string command, string displayCommand)
        {
            // The disposed check comes first, so a disposed object throws before any waiting or
            // sending.
            if (this.state == RemoteFileSystemState.Disposed)
            {
                throw new ObjectDisposedException("Ftp");
            }
            else if (command != "NOOP")
            {
                // Wait while a response is being read.
                while (readingResponse)
                {
                    // Every command except NOOP polls every 70 ms until readingResponse clears, with no
                    // timeout. NOOP is sent even while a response is being read.
                    System.Threading.Thread.Sleep(70);
                }
            }
            // Try to process command.
            try
            {
                // Set status as Sending.
                SetState(RemoteFileSystemState.Sending);
                // Flush.
                UpdateLastActivity();
                // Convert command string to bytes.
                byte[] sendBuf = GetEncoding().GetBytes(command + "\r\n");
                // Write to control channel.
                controlConnection.Send(sendBuf);
                // Read response.
                if (displayCommand != null) ReportCommand(displayCommand);
                else ReportCommand(command);
                // Set status as AwaitingData: the reply is awaited.
                SetState(RemoteFileSystemState.AwaitingData);
            }
            catch (FtpException fx)
            {
                // Check if status is ConnectionClosed.
                if (fx.Status == FtpExceptionStatus.ConnectionClosed)
                {
                    // Clean up the control connection.
                    DropConnection();
                }
                // Rethrow exception.
                throw;
            }
            catch (SocketException sx)
            {
                // Clean up the control connection.
                DropConnection();
                // Throw exception.
                throw new FtpException(sx, FtpExceptionStatus.SendFailed);
            }
        }

        [__n5aa97cfb8c3627fed0e5a8c9]
        internal static string ValidateMethods()
        {
            return __n3b9f977d21a1aed6fb915d46.ᜀ(typeof(AsyncMethods));
        }

        /// <summary>
        /// Starts any Begin call. Under syncObject it first rejects a disposed object, then asks CheckNotBusy()
        /// whether a new operation may start. If not, the lock is released, the thread sleeps 1 ms
        /// and tries again, with no timeout. So a Begin call blocks until the previous operation
        /// lets go of its slot.
        /// </summary>
        internal override IAsyncResult BeginInvokeMethod(AsyncCallback callback, object state, MethodInfo invokedMethod, params object[] parameters)
        {
            IAsyncResult asyncResult;
            // Only an explicit null array is replaced. It becomes a one-element array holding
            // null, so the dispatcher always gets an array.
            if (parameters == null) parameters = new object[1];
            for (; ; )
            {
                lock (syncObject)
                {
                    if (this.state == RemoteFileSystemState.Disposed)
                    {
                        throw new ObjectDisposedException("Ftp", "Ftp object was disposed.");
                    }
                    if (CheckNotBusy())
                    {
                        // Lock object.
                        lock (syncObject)
                        {
                            // Generate async method result object.
                            try
                            {
                                pendingAsyncResult = new FtpAsyncResult(this, invokedMethod, callback, state, parameters);
                                pendingAsyncResult.Start();
                                asyncResult = pendingAsyncResult;
                            }
                            catch
                            {
                                // If pendingAsyncResult.Start() throws, pendingAsyncResult is reset so the failed result is not left
                                // recorded as the current operation, and the exception reaches the
                                // caller.
                                pendingAsyncResult = null;
                                throw;
                            }
                        }
                        break;
                    }
                }
                // The sleep is outside the lock so other threads, including the one finishing the
                // current operation, can take syncObject in the meantime.
                System.Threading.Thread.Sleep(1);
            }
            return asyncResult;
        }

        internal override object EndInvokeMethod(IAsyncResult asyncResult, MethodBase invokedMethod)
        {
            return EndCore(asyncResult, invokedMethod, false);
        }

        /// <summary>
        /// Shared End logic. The result must be this library's async result type and the method
        /// must be a MethodInfo. While an operation is recorded in pendingAsyncResult, the result must be that same
        /// object. result.WaitForResult returns either the method's value or the exception it ended with.
        /// </summary>
        object EndCore(IAsyncResult asyncResult, MethodBase invokedMethod, bool abortReceived)
        {
            // Validate async method result related objects.
            FtpAsyncResult result = asyncResult as FtpAsyncResult;
            // invokedMethod must be a MethodInfo; a MethodBase of any other kind fails the check
            // below.
            MethodInfo methodInfo = invokedMethod as MethodInfo;
            if (result == null || methodInfo == null || (pendingAsyncResult != null && result != pendingAsyncResult))
            {
                throw new ArgumentException(string.Format("The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", invokedMethod.Name), "asyncResult");
            }
            // Finish async method operations.
            object val = result.WaitForResult(this, methodInfo);
            // Lock object.
            lock (syncObject)
            {
                // The current-operation slot and the pending-cancel flag are cleared together
                // under syncObject. Without this, the next upload would stop after its first block because
                // cancelPending is still set.
                pendingAsyncResult = null;
                cancelPending = false;
            }
            // Cast result as exception object.
            Exception ex = val as Exception;
            // Check if operation failed.
            if (ex == null)
            {
                // Return result.
                return val;
            }
            // Cast as FTP exception object.
            FtpException fx = ex as FtpException;
            // Check cast result.
            if (fx != null)
            {
                // Throw exception.
                throw fx;
            }
            // FtpException and FileOperationException reach the caller unchanged, including the
            // cancellation status. Any other exception is wrapped as AsyncCallError with the
            // original as inner exception.
            FileOperationException fox = ex as FileOperationException;
            if (fox != null)
            {
                // Throw exception.
                throw fox;
            }
            else
            {
                // Throw exception.
                throw new FtpException("Asynchronous call exception.", ex, FtpExceptionStatus.AsyncCallError);
            }
        }

        /// <summary>
        /// Returns the Stream object being used for the upload to the specified remotePath.
        /// </summary>
        /// <param name="remotePath">The remote path/file name of where to upload to.</param>
        /// <param name="origin">The origin of the offset.</param>
        /// <param name="offset">The offset position at which to begin writing.</param>
#pragma warning disable 1591
        public IAsyncResult BeginGetUploadStream(string remotePath, SeekOrigin origin, long offset, AsyncCallback callback, object state)
        {
            // Validate remote path argument.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            // The values after state are forwarded in this order as the parameters array, so their
            // order must not change.
            return BeginInvokeMethod(callback, state, AsyncMethods.GetUploadStreamMethod, remotePath, origin, offset);
        }
        public Stream EndGetUploadStream(IAsyncResult asyncResult)
        {
            // Goes through EndCore directly, passing the IAsyncResult this class handed out.
            return (Stream)EndCore(asyncResult, AsyncMethods.GetUploadStreamMethod, true);
        }
#pragma warning restore 1591

        /// <summary>
        /// Occurs after a <see cref="BeginKeepAlive(System.AsyncCallback, object)"/> call has been completed.
        /// </summary>
        [Description("Occurs after a BeginKeepAlive call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> KeepAliveCompleted
        {
            // Synchronized accessors lock on this instance, so adding and removing handlers from
            // several threads does not lose any. The same holds for every event below.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { keepAliveCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { keepAliveCompleted -= value; }
        }
        /// <summary>
        /// Raises the <see cref="KeepAliveCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <see cref="System.IAsyncResult"/> that represents an asynchronous operation.</param>
        protected virtual void OnKeepAliveCompleted(IAsyncResult asyncResult)
        {
            // With a SynchronizingObject the handler is queued through BeginInvoke and not waited
            // for. Otherwise it runs on the thread that completed the operation. The other
            // On...Completed methods follow the same rule.
            if (keepAliveCompleted != null)
            {
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(keepAliveCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    keepAliveCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }
        /// <summary>
        /// Begins an asynchronous keep alive operation.
        /// </summary>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
#pragma warning disable 1591
        public IAsyncResult BeginKeepAlive(AsyncCallback callback, object state)
        {
            return BeginInvokeMethod(callback, state, AsyncMethods.KeepAliveMethod);
        }
        public IAsyncResult BeginKeepAlive(object state)
        {
            // These shorter overloads use OnKeepAliveCompleted as the callback. Only they raise
            // KeepAliveCompleted; a caller-supplied callback does not raise it.
            return BeginKeepAlive(new AsyncCallback(OnKeepAliveCompleted), state);
        }
        public IAsyncResult BeginKeepAlive()
        {
            return BeginKeepAlive(new AsyncCallback(OnKeepAliveCompleted), null);
        }
        public void EndKeepAlive(IAsyncResult asyncResult)
        {
            EndInvokeMethod(asyncResult, AsyncMethods.KeepAliveMethod);
        }
#pragma warning restore 1591

        /// <summary>
        /// Occurs after a <see cref="BeginAuthenticate(string, string, System.AsyncCallback, object)"/> call has been completed.
        /// </summary>
        [Description("Occurs after a BeginAuthenticate call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> AuthenticateCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { authenticateCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { authenticateCompleted -= value; }
        }
        /// <summary>
        /// Raises the <see cref="AuthenticateCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <see cref="System.IAsyncResult"/> that represents an asynchronous operation.</param>
        protected virtual void OnAuthenticateCompleted(IAsyncResult asyncResult)
        {
            if (authenticateCompleted != null)
            {
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(authenticateCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    authenticateCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }
        /// <summary>
        /// Begins an asynchronous Authenticate operation.
        /// </summary>
        /// <param name="userName">UserName for authentication on server.</param>
        /// <param name="password">Password for authentication on server.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
#pragma warning disable 1591
        public IAsyncResult BeginAuthenticate(string userName, string password, AsyncCallback callback, object state)
        {
            return BeginInvokeMethod(callback, state, AsyncMethods.AuthenticateMethod, userName, password);
        }
        public IAsyncResult BeginAuthenticate(string userName, string password, object state)
        {
            return BeginAuthenticate(userName, password, new AsyncCallback(OnAuthenticateCompleted), state);
        }
        public IAsyncResult BeginAuthenticate(string userName, string password)
        {
            return BeginAuthenticate(userName, password, new AsyncCallback(OnAuthenticateCompleted), null);
        }
        public void EndAuthenticate(IAsyncResult asyncResult)
        {
            EndInvokeMethod(asyncResult, AsyncMethods.AuthenticateMethod);
        }
#pragma warning restore 1591

        /// <summary>
        /// Occurs after a <see cref="BeginUploadFile"/> method has been completed.
        /// </summary>
        [Description("Occurs after a BeginUploadFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> UploadFileCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { uploadFileCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { uploadFileCompleted -= value; }
        }
        /// <summary>
        /// Raises the <see cref="UploadFileCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <see cref="System.IAsyncResult"/> that represents an asynchronous operation.</param>
        protected virtual void OnUploadFileCompleted(IAsyncResult asyncResult)
        {
            if (uploadFileCompleted != null)
            {
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(uploadFileCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    uploadFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }
        /// <summary>
        /// Begins an asynchronous upload.
        /// </summary>
        /// <param name="sourceStream">Stream from which to get data.</param>
        /// <param name="remotePath">Destination path on remote FTP server.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
#pragma warning disable 1591
        public IAsyncResult BeginUploadFile(Stream sourceStream, string remotePath, AsyncCallback callback, object state)
        {
            // Validate parameters
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
            }
            // Check remote path argument.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            // Offset 0 and length -1 send the whole stream from its start.
            return BeginInvokeMethod(callback, state, AsyncMethods.UploadFileStreamMethod, sourceStream, remotePath, 0, -1);
        }
        public IAsyncResult BeginUploadFile(Stream sourceStream, string remotePath, object state)
        {
            return BeginUploadFile(sourceStream, remotePath, new AsyncCallback(OnUploadFileCompleted), state);
        }
        public IAsyncResult BeginUploadFile(Stream sourceStream, string remotePath)
        {
            return BeginUploadFile(sourceStream, remotePath, new AsyncCallback(OnUploadFileCompleted), null);
        }
        /// <summary>
        /// Begins an async upload where the source data to be sent is read from a file.
        /// </summary>
        /// <param name="localPath">The path and/or file name of the data to be sent.</param>
        /// <param name="remotePath">The remote path and/or file name of where the data will be sent to.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
        public IAsyncResult BeginUploadFile(string localPath, string remotePath, AsyncCallback callback, object state)
        {
            // Validate parameters.
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            // Both offsets are 0 and length is -1, so the whole local file is sent.
            return BeginInvokeMethod(callback, state, AsyncMethods.UploadFileMethod, localPath, remotePath, 0, 0, -1);
        }
        public IAsyncResult BeginUploadFile(string localPath, string remotePath, object state)
        {
            return BeginUploadFile(localPath, remotePath, new AsyncCallback(OnUploadFileCompleted), state);
        }
        public IAsyncResult BeginUploadFile(string localPath, string remotePath)
        {
            return BeginUploadFile(localPath, remotePath, new AsyncCallback(OnUploadFileCompleted), null);
        }
        /// <summary>
        /// Begins an asynchronous upload.
        /// </summary>
        /// <param name="sourceStream">Stream from which to get data.</param>
        /// <param name="remotePath">Destination path on remote FTP server.</param>
        /// <param name="remoteOffset">The position from which to resume on the remote server.</param>
        /// <param name="length">The amount of bytes to send from sourceStream, or -1 for all the data.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
        public IAsyncResult BeginUploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length, AsyncCallback callback, object state)
        {
            // Validate parameters.
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
            }
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            // Check if remote offset is out of range.
            if (remoteOffset < 0L)
            {
                throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
            }
            // Check if length is out of range.
            if (length < -1L)
            {
                throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");
            }
            // The same checks as the stream overload without offsets, plus the range checks, all
            // run before the operation starts, so bad arguments throw here rather than at End.
            return BeginInvokeMethod(callback, state, AsyncMethods.UploadFileStreamMethod, sourceStream, remotePath, remoteOffset, length);
        }
        public IAsyncResult BeginUploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length, object state)
        {
            return BeginUploadFile(sourceStream, remotePath, remoteOffset, length, new AsyncCallback(OnUploadFileCompleted), state);
        }
        public IAsyncResult BeginUploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
        {
            return BeginUploadFile(sourceStream, remotePath, remoteOffset, length, new AsyncCallback(OnUploadFileCompleted), null);
        }
        /// <summary>
        /// Begins an async upload where the source data to be sent is read from a file.
        /// </summary>
        /// <param name="localPath">The path and/or file name of the data to be sent.</param>
        /// <param name="remotePath">The remote path and/or file name of where the data will be sent to.</param>
        /// <param name="localOffset">Position from where to start reading in local file.</param>
        /// <param name="remoteOffset">Position from where to start writing in remote file.</param>
        /// <param name="length">The length, in bytes, of the remote file to be created; or -1 to create file for all source data.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
        public IAsyncResult BeginUploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length, AsyncCallback callback, object state)
        {
            // Validate parameters.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            // Check if local offset is out of range.
            if (localOffset < 0L)
            {
                throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
            }
            // Check if remote offset is out of range.
            if (remoteOffset < 0L)
            {
                throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
            }
            // Check if length is out of range.
            if (length < -1L)
            {
                throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");
            }
            return BeginInvokeMethod(callback, state, AsyncMethods.UploadFileMethod, localPath, remotePath, localOffset, remoteOffset, length);
        }
        public IAsyncResult BeginUploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length, object state)
        {
            return BeginUploadFile(localPath, remotePath, localOffset, remoteOffset, length, new AsyncCallback(OnUploadFileCompleted), state);
        }
        public IAsyncResult BeginUploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length)
        {
            return BeginUploadFile(localPath, remotePath, localOffset, remoteOffset, length, new AsyncCallback(OnUploadFileCompleted), null);
        }
        public long EndUploadFile(IAsyncResult asyncResult)
        {
            // Returns the value the upload produced, as a long.
            return (long)EndInvokeMethod(asyncResult, AsyncMethods.UploadFileMethod);
        }
#pragma warning restore 1591

        /// <summary>
        /// Occurs after a <see cref="BeginUploadUniqueFile"/> method has been completed.
        /// </summary>
        [Description("Occurs after a BeginUploadUniqueFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> UploadUniqueFileCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { uploadUniqueFileCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { uploadUniqueFileCompleted -= value; }
        }
        /// <summary>
        /// Raises the <see cref="UploadUniqueFileCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <see cref="System.IAsyncResult"/> that represents an asynchronous operation.</param>
        protected virtual void OnUploadUniqueFileCompleted(IAsyncResult asyncResult)
        {
            if (uploadUniqueFileCompleted != null)
            {
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(uploadUniqueFileCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    uploadUniqueFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }
        /// <summary>
        /// Uploads the stream to a unique filename.
        /// </summary>
        /// <param name="sourceStream">Stream to upload.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
#pragma warning disable 1591
        public IAsyncResult BeginUploadUniqueFile(Stream sourceStream, AsyncCallback callback, object state)
        {
            // Validate parameters.
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
            }
            // No remote path is taken; the server chooses the name, and EndUploadUniqueFile
            // returns it as a string.
            return BeginInvokeMethod(callback, state, AsyncMethods.UploadUniqueFileStreamMethod, sourceStream);
        }
        public IAsyncResult BeginUploadUniqueFile(Stream sourceStream, object state)
        {
            return BeginUploadUniqueFile(sourceStream, new AsyncCallback(OnUploadUniqueFileCompleted), state);
        }
        public IAsyncResult BeginUploadUniqueFile(Stream sourceStream)
        {
            return BeginUploadUniqueFile(sourceStream, new AsyncCallback(OnUploadUniqueFileCompleted), null);
        }
        /// <summary>
        /// Uploads the file to a unique filename.
        /// </summary>
        /// <param name="localPath">File from which to get data to send on FTP server.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
        public IAsyncResult BeginUploadUniqueFile(string localPath, AsyncCallback callback, object state)
        {
            // Validate parameters.
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            // Only the local path is checked here; the remote name is left to the server.
            return BeginInvokeMethod(callback, state, AsyncMethods.UploadUniqueFileMethod, localPath);
        }
        public IAsyncResult BeginUploadUniqueFile(string localPath, object state)
        {
            return BeginUploadUniqueFile(localPath, new AsyncCallback(OnUploadUniqueFileCompleted), state);
        }
        public IAsyncResult BeginUploadUniqueFile(string localPath)
        {
            return BeginUploadUniqueFile(localPath, new AsyncCallback(OnUploadUniqueFileCompleted), null);
        }
        public string EndUploadUniqueFile(IAsyncResult asyncResult)
        {
            return (string)EndInvokeMethod(asyncResult, AsyncMethods.UploadUniqueFileMethod);
        }
#pragma warning restore 1591

        /// <summary>
        /// Occurs after a <see cref="BeginReadResponse"/> method has been completed.
        /// </summary>
        [Description("Occurs after a BeginReadResponse call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ReadResponseCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { readResponseCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { readResponseCompleted -= value; }
        }
        /// <summary>
        /// Raises the <see cref="ReadResponseCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <see cref="System.IAsyncResult"/> that represents an asynchronous operation.</param>
        protected virtual void OnReadResponseCompleted(IAsyncResult asyncResult)
        {
            if (readResponseCompleted != null)
            {
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(readResponseCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    readResponseCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }
        /// <summary>
        /// Begins an asynchronous ReadResponse operation.
        /// </summary>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
#pragma warning disable 1591
        public IAsyncResult BeginReadResponse(AsyncCallback callback, object state)
        {
            return BeginInvokeMethod(callback, state, AsyncMethods.ReadResponseMethod);
        }
        public IAsyncResult BeginReadResponse(object state)
        {
            return BeginReadResponse(new AsyncCallback(OnReadResponseCompleted), state);
        }
        public IAsyncResult BeginReadResponse()
        {
            return BeginReadResponse(new AsyncCallback(OnReadResponseCompleted), null);
        }
        public FtpResponse EndReadResponse(IAsyncResult asyncResult)
        {
            return (FtpResponse)EndInvokeMethod(asyncResult, AsyncMethods.ReadResponseMethod);
        }
#pragma warning restore 1591

        /// <summary>
        /// Occurs after a <see cref="BeginSendCommand"/> method has been completed.
        /// </summary>
        [Description("Occurs after a BeginSendCommand call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SendCommandCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sendCommandCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sendCommandCompleted -= value; }
        }
        /// <summary>
        /// Raises the <see cref="SendCommandCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <see cref="System.IAsyncResult"/> that represents an asynchronous operation.</param>
        protected virtual void OnSendCommandCompleted(IAsyncResult asyncResult)
        {
            if (sendCommandCompleted != null)
            {
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(sendCommandCompleted, new object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                else
                    sendCommandCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }
        /// <summary>
        /// Begins an asynchronous command sending operation.
        /// </summary>
        /// <param name="command">The FTP command to send to the server.</param>
        /// <param name="callback">An <see cref="System.AsyncCallback"/> delegate.</param>
        /// <param name="state">A user-defined object.</param>
#pragma warning disable 1591
        public IAsyncResult BeginSendCommand(string command, AsyncCallback callback, object state)
        {
            // Check if command is null reference.
            if (command == null)
            {
                // Throw exception.
                throw new ArgumentNullException("command");
            }
            // Check if command is empty string.
            else if (command.Length == 0)
            {
                // Throw exception.
                throw new ArgumentException("Command has zero length.", "command");
            }
            // null and empty commands are rejected before any operation is started.
            return BeginInvokeMethod(callback, state, AsyncMethods.SendCommandMethod, command);
        }
        public IAsyncResult BeginSendCommand(string command, object state)
        {
            return BeginSendCommand(command, new AsyncCallback(OnSendCommandCompleted), state);
        }
        public IAsyncResult BeginSendCommand(string command)
        {
            return BeginSendCommand(command, new AsyncCallback(OnSendCommandCompleted), null);
        }
        public void EndSendCommand(IAsyncResult asyncResult)
        {
            EndInvokeMethod(asyncResult, AsyncMethods.SendCommandMethod);
        }
#pragma warning restore 1591

        /// <summary>
        /// Occurs after a <see cref="BeginClearCommandChannel"/> method has been completed.
        /// </summary>
        [Description("Occurs after a BeginClearCommandChannel call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ClearCommandChannelCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { clearCommandChannelCompleted += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { clearCommandChannelCompleted -= value; }
        }
    }
}
