using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Proxies;
using System.Net.Sockets;
using System.IO;

using Quatezo.IO;

namespace Quatezo.Net
{
    partial class Ftp
    {
        /// <summary>
        /// Gets or sets the size of the upload buffer.
        /// </summary>
        [Description("Specifies the size of the upload buffer. Allowed values are 2048 to 16777216.")]
        [Category("Data Transfer")]
        [DefaultValue(65536)]
        public int UploadBlockSize
        {
            get
            {
                return this.m_sendBufferSize;
            }
            set
            {
                // Accepts 2048 to 16777216 inclusive. Anything outside throws before any state
                // changes, so a rejected value leaves the current size and buffer in place.
                if (value < 2048 || value > 16777216)
                    throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

                // The size m_sendBufferSize and the buffer m_writeBuffer are replaced together between BeginOperation and
                // EndOperation. After a successful set, m_writeBuffer.Length equals m_sendBufferSize. Each set allocates a
                // fresh array, even when the value is unchanged.
                BeginOperation();
                this.m_sendBufferSize = value;
                this.m_writeBuffer = new byte[value];
                EndOperation();
            }
        }

        /// <summary>
        /// Gets or sets the size of the download buffer.
        /// </summary>
        [Description("Specifies the size of the download buffer. Allowed values are 2048 to 65536.")]
        [DefaultValue(65536)]
        [Category("Data Transfer")]
        public int DownloadBlockSize
        {
            get
            {
                return this.m_receiveBufferSize;
            }
            set
            {
                // The same 2048 to 16777216 inclusive bound as the upload buffer is enforced here.
                if (value < 2048 || value > 16777216)
                    throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

                // m_receiveBufferSize and m_readBuffer are updated as a pair, as on the upload side. After a successful set,
                // m_readBuffer.Length equals m_receiveBufferSize.
                BeginOperation();
                this.m_receiveBufferSize = value;
                this.m_readBuffer = new byte[value];
                EndOperation();
            }
        }

        /// <summary>
        /// Gets a value indicating whether an operation is in progress.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsBusy
        {
            get
            {
                // && binds tighter than ||, so this is operationLocked, or else a state other than Connected,
                // Disconnected and Disposed. A disconnected or disposed client is therefore busy
                // only while operationLocked is set.
                return operationLocked || this.state != RemoteFileSystemState.Connected && this.state != RemoteFileSystemState.Disconnected &&
                    this.state != RemoteFileSystemState.Disposed;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the connection to the server is alive.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsConnected
        {
            get
            {
                // Unlike the other getters here, this one throws once the state is Disposed
                // instead of returning false.
                if (this.state == RemoteFileSystemState.Disposed)
                    throw new ObjectDisposedException("Ftp");

                // When connected is false the answer is false without touching the socket.
                if (!this.connected)
                    return false;

                // Each read polls the connection, so the result reflects the socket now rather
                // than a stored flag. Any SocketException from the poll counts as not connected.
                SocketException error = CheckConnection();
                return error == null;
            }
        }

        /// <summary>
        /// Gets the server the client is connected to.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Server
        {
            get
            {
                return this.serverName;
            }
        }

        /// <summary>
        /// Gets the server port the client is connected to.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public int Port
        {
            get
            {
                return this.port;
            }
        }

        RemoteServerOs IRemoteFileSystem.ServerOs
        {
            get
            {
                // Always reports Unknown, and the setter ignores its value, so nothing assigned
                // through the interface is read back.
                return RemoteServerOs.Unknown;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gets the name of the logged in user.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public string UserName
        {
            get
            {
                return this.validUser;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable UTF-8 name encoding if the server supports it.
        /// </summary>
        [DefaultValue(true)]
        [Description("Indicates whether to enable UTF-8 name encoding if server supports.")]
        [Category("Behavior")]
        public bool UseUtf8
        {
            get
            {
                return (this.m_options & FtpOptions.Utf8) != 0;
            }
            set
            {
                // Utf8 is one bit of m_options. Only that bit changes; other options keep their values.
                if (value)
                    this.m_options |= FtpOptions.Utf8;
                else
                    this.m_options &= ~FtpOptions.Utf8;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable the MLST extension.
        /// </summary>
        [DefaultValue(false)]
        [Description("Indicates whether to enable MLST extension - server supports directory and file listings for machine processing. By default, this property is false.")]
        [Category("Behavior")]
        public bool UseMlst
        {
            get
            {
                return (this.m_options & FtpOptions.Mlst) != 0;
            }
            set
            {
                // Only the Mlst bit of m_options changes; other options keep their values.
                if (value)
                    this.m_options |= FtpOptions.Mlst;
                else
                    this.m_options &= ~FtpOptions.Mlst;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to send Telnet interrupt signal before the QUIT command.
        /// </summary>
        [Category("Data Transfer")]
        [DefaultValue(true)]
        [Description("Indicates whether to send Telnet interrupt signal to an FTP server before the QUIT command.")]
        public bool SendTelnetInterruptSignal
        {
            get
            {
                // The flag kept in sessionOptions is the inverse of this property: true here means the
                // suppress flag is false.
                return !sessionOptions.GetSuppressTelnetInterrupt();
            }
            set
            {
                sessionOptions.SetSuppressTelnetInterrupt(!value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to send the ABOR command when aborting download.
        /// </summary>
        [Description("Indicates whether to send the ABOR command when aborting download.")]
        [DefaultValue(true)]
        [Category("Data Transfer")]
        public bool SendAbortCommand
        {
            get
            {
                // Inverted like SendTelnetInterruptSignal: true here means the suppress flag in sessionOptions
                // is false.
                return !sessionOptions.GetSuppressAbortCommand();
            }
            set
            {
                sessionOptions.SetSuppressAbortCommand(!value);
            }
        }

        /// <summary>
        /// Uploads file to an FTP server and starts after a certain position. 
        /// </summary>
        /// <param name="sourceStream">Source stream to read data from.</param>
        /// <param name="remotePath">Remote (server) full path or relative path of the file to overwrite.</param>
        /// <returns>
        /// Returns the transferred length in bytes.
        /// The return value of 0 indicates the entire file has been transferred already.
        /// -1 indicates the server file appears longer than the local file.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// <para><b>sourceStream</b> is a null reference (<b>Nothing</b> in Visual Basic).</para>
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// <para><b>remotePath</b> is <b>String.Empty</b>.</para>
        /// <para>-or-</para>
        /// <para><b>remotePath</b> represents a filename that contains invalid character(s).</para>
        /// </exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">
        /// <b>remotePath</b> represents an invalid path.
        /// </exception>
        /// <exception cref="Quatezo.Net.FtpException">
        /// <para>
        /// An error occured and the error description is available in <see cref="Quatezo.Net.FtpException.Message"/>
        /// property.
        /// </para>
        /// </exception>
        public long ResumeUploadFile(Stream sourceStream, string remotePath)
        {
            // The stream is checked first, so a null argument fails before any server round trip.
            if (sourceStream == null)
                throw new ArgumentNullException("sourceStream");

            // remoteSize stays 0 when the remote file is absent, so the upload then starts from
            // the beginning.
            long remoteSize = 0;
            bool fileExists;
            try
            {
                remoteSize = GetFileLength(remotePath);
                fileExists = true;
            }
            catch (FtpException e)
            {
                // Only a server reply with code 550 is read as the file not being there. Any other
                // FtpException, including one without a Response, propagates unchanged.
                if (e.Response != null && e.Response.Code == 550)
                {
                    fileExists = false;
                }
                else
                {
                    throw;
                }
            }
            // Stream.Length must be supported, so a stream that cannot seek fails here with
            // NotSupportedException after the remote size has already been queried.
            long localSize = sourceStream.Length;
            if (fileExists)
            {
                // If specified local file size is equal to or less than the
                // server file length, return
                if (localSize == remoteSize)
                    return 0;
                if (localSize < remoteSize)
                    return -1;
            }
            // Reached when the remote file is absent or shorter than the stream. For example, with
            // a 10000 byte stream and a 4096 byte remote file, AppendFile is given 4096 as the
            // position to continue from, leaving 5904 bytes. An empty stream with no remote file
            // also reaches here, with 0.
            return AppendFile(sourceStream, remotePath, remoteSize, -1);
        }

        /// <summary>
        /// Uploads file to an FTP server and starts after a certain position.
        /// </summary> 
        /// <param name="localPath">
        /// Local file path. This method will open a new, seek to starting position and start uploading the file.
        /// </param>
        /// <param name="remotePath">Remote (server) full path or relative path of the file to overwrite.</param>
        /// <returns>
        /// Returns the transferred length in bytes.
        /// The return value of 0 indicates the entire file has been transferred already.
        /// -1 indicates the server file appears longer than the local file.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// <para><b>localPath</b> is <b>String.Empty</b>.</para>
        /// <para>-or-</para>
        /// <para><b>localPath</b> represents a filename that contains invalid character(s).</para>
        /// <para>-or-</para>
        /// <para><b>remotePath</b> is <b>String.Empty</b>.</para>
        /// <para>-or-</para>
        /// <para><b>remotePath</b> represents a filename that contains invalid character(s).</para>
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// <b>localPath</b> or <b>remotePath</b> could not be found.
        /// </exception>
        /// <exception cref="Quatezo.Net.FtpException">
        /// <para>
        /// An error occured and the error description is available in <see cref="Quatezo.Net.FtpException.Message"/>
        /// property.
        /// </para>
        /// </exception>        
        public long ResumeUploadFile(string localPath, string remotePath)
        {
            // The remote size is queried before the local file is looked at.
            long remoteSize = 0;
            bool fileExists;
            try
            {
                remoteSize = GetFileLength(remotePath);
                fileExists = true;
            }
            catch (FtpException e)
            {
                if (e.Response != null && e.Response.Code == 550)
                {
                    fileExists = false;
                }
                else
                {
                    throw;
                }
            }
            // FileInfo.Length throws FileNotFoundException when the local file is missing, so that
            // error surfaces only after the server has been asked for the remote size.
            FileInfo fi = new FileInfo(localPath);
            long localSize = fi.Length;
            if (fileExists)
            {
                // If specified local file size is equal to or less than the
                // server file length, return
                if (localSize == remoteSize)
                    return 0;
                if (localSize < remoteSize)
                    return -1;
            }
            // Same decision as the stream overload: the remote length is the position AppendFile
            // continues from.
            return AppendFile(localPath, remotePath, remoteSize, -1);
        }

        /// <summary>
        /// Downloads a file from an FTP server and starts after a certain position.
        /// </summary>
        /// <param name="remotePath">Remote (server) full path or relative path of the file to download.</param>
        /// <param name="localPath">Local file path to download the file to.</param>
        /// <returns>
        /// Returns the downloaded length in bytes.
        /// The return value of 0 indicates the entire file has been downloaded already.
        /// -1 indicates the local file appears longer than the server file.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// <para><b>remotePath</b> is an invalid path.</para>
        /// <para>-or-</para>
        /// <para><b>localPath</b> is an invalid path.</para>
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// <b>remotePath</b> could not be found.
        /// </exception>
        /// <exception cref="Quatezo.Net.FtpException">
        /// <para>
        /// An error occured and the error description is available in <see cref="Quatezo.Net.FtpException.Message"/>
        /// property.
        /// </para>
        /// </exception>
        public long ResumeDownloadFile(string remotePath, string localPath)
        {
            // The remote size is discarded; only the resume result is returned.
            long remoteSize;
            return ResumeDownloadFile(remotePath, localPath, out remoteSize);
        }

        /// <summary>
        /// Downloads a file from an FTP server and starts after a certain position.
        /// </summary>
        /// <param name="remotePath">Remote (server) full path or relative path of the file to download.</param>
        /// <param name="localPath">Local file path to download the file to.</param>
        /// <param name="remoteSize">
        /// Out. The initial size in bytes of the remote file (i.e. in case of error). If no error occurs
        /// will be set to be the final size in bytes of the remote file.
        /// </param>
        /// <returns>
        /// Returns the downloaded length in bytes.
        /// The return value of 0 indicates the entire file has been downloaded already.
        /// -1 indicates the local file appears longer than the server file.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// <para><b>remotePath</b> is an invalid path.</para>
        /// <para>-or-</para>
        /// <para><b>localPath</b> is an invalid path.</para>
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// <b>remotePath</b> could not be found.
        /// </exception>
        /// <exception cref="Quatezo.Net.FtpException">
        /// <para>
        /// An error occured and the error description is available in <see cref="Quatezo.Net.FtpException.Message"/>
        /// property.
        /// </para>
        /// </exception>
        public long ResumeDownloadFile(string remotePath, string localPath, out long remoteSize)
        {
            // There is no 550 handling here, so a missing remote file raises the exception from
            // GetFileLength. remoteSize is assigned first, so the out value is set whenever this
            // line succeeds.
            remoteSize = GetFileLength(remotePath);
            FileInfo fi = new FileInfo(localPath);
            long localSize;
            // A missing local file counts as zero bytes already downloaded.
            if (fi.Exists)
            {
                localSize = fi.Length;
                // If specified local file size is equal to or more than the
                // server file length, return
                if (localSize == remoteSize)
                    return 0;
                if (localSize > remoteSize)
                    return -1;
            }
            else
            {
                localSize = 0;
            }
            // The current local length is passed for both position arguments. For example, with a
            // remote file of 8000 bytes and a local file of 3000 bytes, the transfer continues
            // from byte 3000 for the remaining 5000.
            return DownloadFile(remotePath, localPath, localSize, localSize);
        }

        #region Events

        /// <summary>
        /// Occurs after a <see cref="Quatezo.Net.Ftp.BeginResumeUploadFile(string, string)"/> call has been completed.
        /// </summary>
        [Description("Occurs after a BeginResumeUploadFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ResumeUploadFileCompleted
        {
            // Synchronized locks on this instance, so concurrent add and remove calls cannot lose
            // a handler from the resumeUploadFileCompleted chain.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                resumeUploadFileCompleted += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                resumeUploadFileCompleted -= value;
            }
        }

        /// <summary>
        /// Raises the <see cref="Quatezo.Net.Ftp.ResumeUploadFileCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <b>AsyncMethodCompletedEventArgs</b> that contains event data.</param>
        protected virtual void OnResumeUploadFileCompleted(IAsyncResult asyncResult)
        {
            // With no subscribers the completion is dropped and no event args are created.
            if(this.resumeUploadFileCompleted != null)
            {
                // BeginInvoke posts the handlers to the synchronizing object and returns without
                // waiting for them. Without one, handlers run synchronously on the thread that
                // calls this method.
                if(this.SynchronizingObject != null)
                {
                    // Raise the event on the synchronizing object.
                    this.SynchronizingObject.BeginInvoke(
                        this.resumeUploadFileCompleted, new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                }
                else
                {
                    // Raise the event on the current object.
                    resumeUploadFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeUploadFile(Stream, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeUploadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeUploadFile(Stream sourceStream, string remotePath, AsyncCallback callback,
            object state)
        {
            // Arguments are checked on the caller's thread, so bad input throws here instead of at
            // EndResumeUploadFile.
            if (sourceStream == null)
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");

            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // The Type array selects the Stream overload of ResumeUploadFile by reflection.
            // Renaming that method or changing its parameter types makes GetMethod return null.
            return BeginInvokeMethod(callback, state, typeof(Ftp).GetMethod("ResumeUploadFile", new Type[] { typeof(Stream), typeof(string) }),
                new object[] { sourceStream, remotePath });
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeUploadFile(Stream, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeUploadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeUploadFile(Stream sourceStream, string remotePath, object state)
        {
            // Passing OnResumeUploadFileCompleted as the callback is what raises
            // ResumeUploadFileCompleted. The overload taking an AsyncCallback uses the caller's
            // callback in its place.
            return BeginResumeUploadFile(sourceStream, remotePath, new AsyncCallback(OnResumeUploadFileCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeUploadFile(Stream, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeUploadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeUploadFile(Stream sourceStream, string remotePath)
        {
            return BeginResumeUploadFile(sourceStream, remotePath, new AsyncCallback(OnResumeUploadFileCompleted), null);
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeUploadFile(String, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeUploadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeUploadFile(string localPath, string remotePath, AsyncCallback callback, object state)
        {
            // Both paths are validated before the asynchronous call starts, remote path first.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");

            // The Type array selects the (string, string) overload of ResumeUploadFile.
            return BeginInvokeMethod(callback, state, typeof(Ftp).GetMethod("ResumeUploadFile",
                new Type[] { typeof(string), typeof(string) }), new object[] { localPath, remotePath });
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeUploadFile(String, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeUploadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeUploadFile(string localPath, string remotePath, object state)
        {
            return BeginResumeUploadFile(localPath, remotePath, new AsyncCallback(OnResumeUploadFileCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeUploadFile(String, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeUploadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeUploadFile(string localPath, string remotePath)
        {
            return BeginResumeUploadFile(localPath, remotePath, new AsyncCallback(OnResumeUploadFileCompleted), null);
        }

        /// <summary>
        /// Waits for the pending asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeUploadFile(Stream, String)"/> or to
        /// <see cref="Quatezo.Net.Ftp.ResumeUploadFile(String, String)"/> to complete.
        /// </summary>
        /// <param name="asyncResult">
        /// An <b>IAsyncResult</b> that stores state information and any user defined data for this asynchronous operation.
        /// </param>
        public long EndResumeUploadFile(IAsyncResult asyncResult)
        {
            // The stored result is a boxed long, and the cast unboxes it.
            return (long)EndInvokeMethod(asyncResult, typeof(Ftp).GetMethod("ResumeUploadFile",
                new Type[] { typeof(Stream), typeof(string) }));
        }

        /// <summary>
        /// Occurs after a <see cref="Quatezo.Net.Ftp.BeginResumeDownloadFile(string, string)"/> call has been completed.
        /// </summary>
        [Description("Occurs after a BeginResumeDownloadFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ResumeDownloadFileCompleted
        {
            // Locks on this instance like the upload event, so concurrent changes to resumeDownloadFileCompleted are
            // serialized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                resumeDownloadFileCompleted += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                resumeDownloadFileCompleted -= value;
            }
        }

        /// <summary>
        /// Raises the <see cref="Quatezo.Net.Ftp.ResumeDownloadFileCompleted"/> event.
        /// </summary>
        /// <param name="asyncResult">An <b>AsyncMethodCompletedEventArgs</b> that contains event data.</param>
        protected virtual void OnResumeDownloadFileCompleted(IAsyncResult asyncResult)
        {
            // Raised the same way as the upload event: posted through SynchronizingObject when one
            // is set, otherwise invoked directly.
            if(this.resumeDownloadFileCompleted != null)
            {
                if(this.SynchronizingObject != null)
                {
                    // Raise the event on the synchronizing object.
                    this.SynchronizingObject.BeginInvoke(
                        this.resumeDownloadFileCompleted, new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                }
                else
                {
                    // Raise the event on the current object.
                    resumeDownloadFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeDownloadFile(String, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeDownloadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeDownloadFile(string remotePath, string localPath, AsyncCallback callback, object state)
        {
            // Both paths are validated on the caller's thread before the asynchronous call starts.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");

            // The two-string overload is selected, not the one with the out parameter, so the
            // remote size does not reach EndResumeDownloadFile.
            return BeginInvokeMethod(callback, state, typeof(Ftp).GetMethod("ResumeDownloadFile",
                new Type[] { typeof(string), typeof(string) }), new object[] { remotePath, localPath });
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeDownloadFile(String, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeDownloadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeDownloadFile(string localPath, string remotePath, object state)
        {
            return BeginResumeDownloadFile(localPath, remotePath, new AsyncCallback(OnResumeDownloadFileCompleted), state);
        }

        /// <summary>
        /// Begins an asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeDownloadFile(String, String)"/>.
        /// </summary>
        /// <remarks>
        /// Call <see cref="Quatezo.Net.Ftp.EndResumeDownloadFile"/> to retrieve the return value.
        /// </remarks>
        public IAsyncResult BeginResumeDownloadFile(string localPath, string remotePath)
        {
            return BeginResumeDownloadFile(localPath, remotePath, new AsyncCallback(OnResumeDownloadFileCompleted), null);
        }

        /// <summary>
        /// Waits for the pending asynchronous call to <see cref="Quatezo.Net.Ftp.ResumeDownloadFile(String, String)"/> 
        /// to complete.
        /// </summary>
        /// <param name="asyncResult">
        /// An <b>IAsyncResult</b> that stores state information and any user defined data for this asynchronous operation.
        /// </param>
        public long EndResumeDownloadFile(IAsyncResult asyncResult)
        {
            return (long)EndInvokeMethod(asyncResult, typeof(Ftp).GetMethod("ResumeDownloadFile",
                new Type[] { typeof(string), typeof(string) }));
        }

        #endregion // EAP

        /// <summary>
        /// Pairs the byte count of a transfer with the accompanying server response.
        /// </summary>
        internal struct TransferResult
        {
            public long Transferred;
            public FtpResponse Response;
        }
    }
}
