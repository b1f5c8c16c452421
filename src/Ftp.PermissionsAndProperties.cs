/*
 * Adds to the Ftp client the operations that change remote permissions, for one file, for a
 * directory tree, and in Begin/End asynchronous form. It also adds a probe of the server's clock
 * offset, the events the client raises, the FileSystem overrides used by generic transfers, and
 * configuration properties. Every synchronous permission overload ends in SetFilePermissions,
 * which sends SITE CHMOD with the mode as text; the multi-file methods resolve the path, walk
 * listings through DoSetMultipleFilesPermissions and call SetFilePermissions for each entry.
 * Public work is bracketed by BeginOperation and EndOperation, tree walks by BeginLoop and
 * EndLoop, and properties that read the live control connection lock syncObject. Paths handed to
 * STOR, RETR and the stream methods are first made relative to currentDirectory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

using Quatezo.IO;
using Quatezo.Security;
using Quatezo.Net.Internal;

namespace Quatezo.Net
{
    /// <summary>
    /// Represents a File Transfer Protocol (FTP) client that is used to transfer files on a wide area network using TCP/IP protocol.
    /// </summary>
    public partial class Ftp : FileSystem, IRemoteFileSystem
    {
        #region Multiple Files Permissions Operations

        /// <summary>
        /// Validates the path on the calling thread, so a bad path throws here rather than at
        /// EndSetMultipleFilesPermissions. The arguments are packed as remotePath, permissions,
        /// recursive, searchCondition for the worker that
        /// AsyncMethods.SetMultipleFilesPermissionsMethod selects.
        /// </summary>
        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, FtpFilePermissions permissions, bool recursive, SearchCondition searchCondition, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePathCanBeEmpty(remotePath, "remotePath");
            return this.BeginInvokeMethod(callback, state, AsyncMethods.SetMultipleFilesPermissionsMethod, new object[] { remotePath, permissions, recursive, searchCondition });
        }

        /// <summary>
        /// The shorter overloads supply OnSetMultipleFilesPermissionsCompleted as the callback, so
        /// completion goes through that handler instead of a caller delegate; the overload without
        /// state also passes null state.
        /// </summary>
        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, FtpFilePermissions permissions, bool recursive, SearchCondition searchCondition, object state)
        {
            return this.BeginSetMultipleFilesPermissions(remotePath, permissions, recursive, searchCondition, OnSetMultipleFilesPermissionsCompleted, state);
        }

        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, FtpFilePermissions permissions, bool recursive, SearchCondition searchCondition)
        {
            return this.BeginSetMultipleFilesPermissions(remotePath, permissions, recursive, searchCondition, OnSetMultipleFilesPermissionsCompleted, null);
        }

        /// <summary>
        /// The int form uses its own key, SetMultipleFilesPermissionsModeMethod, so the worker
        /// receives the mode as an int rather than as an FtpFilePermissions value.
        /// </summary>
        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, int permissions, bool recursive, SearchCondition searchCondition, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePathCanBeEmpty(remotePath, "remotePath");
            return this.BeginInvokeMethod(callback, state, AsyncMethods.SetMultipleFilesPermissionsModeMethod, new object[] { remotePath, permissions, recursive, searchCondition });
        }

        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, int permissions, bool recursive, SearchCondition searchCondition, object state)
        {
            return this.BeginSetMultipleFilesPermissions(remotePath, permissions, recursive, searchCondition, OnSetMultipleFilesPermissionsCompleted, state);
        }

        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, int permissions, bool recursive, SearchCondition searchCondition)
        {
            return this.BeginSetMultipleFilesPermissions(remotePath, permissions, recursive, searchCondition, OnSetMultipleFilesPermissionsCompleted, null);
        }

        /// <summary>
        /// The string form uses SetMultipleFilesPermissionsTextMethod and carries the mode text
        /// exactly as given.
        /// </summary>
        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, string permissions, bool recursive, SearchCondition searchCondition, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePathCanBeEmpty(remotePath, "remotePath");
            return this.BeginInvokeMethod(callback, state, AsyncMethods.SetMultipleFilesPermissionsTextMethod, new object[] { remotePath, permissions, recursive, searchCondition });
        }

        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, string permissions, bool recursive, SearchCondition searchCondition, object state)
        {
            return this.BeginSetMultipleFilesPermissions(remotePath, permissions, recursive, searchCondition, OnSetMultipleFilesPermissionsCompleted, state);
        }

        public IAsyncResult BeginSetMultipleFilesPermissions(string remotePath, string permissions, bool recursive, SearchCondition searchCondition)
        {
            return this.BeginSetMultipleFilesPermissions(remotePath, permissions, recursive, searchCondition, OnSetMultipleFilesPermissionsCompleted, null);
        }

        /// <summary>
        /// Passes SetMultipleFilesPermissionsMethod as the key to EndInvokeMethod, whichever of the
        /// three Begin forms started the call.
        /// </summary>
        public void EndSetMultipleFilesPermissions(IAsyncResult asyncResult)
        {
            this.EndInvokeMethod(asyncResult, AsyncMethods.SetMultipleFilesPermissionsMethod);
        }

        #endregion

        #region Set Active Transfer Type

        /// <summary>
        /// Sends the transfer type to the server at once on the open connection, whereas the
        /// TransferType property only stores the value for later. The connection check sits inside
        /// the try, so EndOperation still runs when it throws.
        /// </summary>
        public void SetActiveTransferType(FtpTransferType transferType)
        {
            this.BeginOperation();
            try
            {
                this._AssertConnection();
                this.SendTransferType(transferType);
            }
            finally
            {
                this.EndOperation();
            }
        }

        #endregion

        #region General Operations

        /// <summary>
        /// Gets the difference between the local time and the modification time the server reports for a freshly uploaded file.
        /// </summary>
        public TimeSpan GetServerTimeDifference()
        {
            // With no connection this throws before any local file is created.
            this._AssertConnection();
            // GetTempFileName creates a uniquely named file on disk. Its bare name becomes the
            // remote name, so the upload lands in the server's current directory.
            string tempFile = Path.GetTempFileName();
            StreamWriter writer = new StreamWriter(tempFile, true);
            // Logs a verbose informational trace entry with the user and the client clock time.
            this.WriteTrace(TraceEventType.Verbose, TraceCategory.Info, "This is a temp file was uploaded by the UltimateFtp component\r\nThe file is used to compute the time difference between this server and a client PC and should be deleted within seconds.\r\nThe user who uploaded it was ", new object[] { this.validUser, " at ", DateTime.Now.ToLongTimeString(), " (client time)." });
            writer.Close();
            // Any failure in this block is rethrown as one FtpException with OperationFailed
            // status, so callers cannot tell which step failed. That includes the upload, the MDTM
            // reply, the parse and the remote delete.
            try   
	        {
                string filename = Path.GetFileName(tempFile);
                this.UploadFile(tempFile, filename);
                try
                {
                    this.BeginOperation();
                    // Local time is read after the upload has finished, so the result also counts
                    // the gap between the server stamping the file and this line. For example,
                    // local 12:00:05 and an MDTM time of 10:00:00 give +02:00:05.
                    DateTime localTime = DateTime.Now;
                    this.StartCommand("MDTM " + filename);
                    FtpResponse response = this.ReceiveResponse(2);
                    // ParseMdtm turns the raw reply text into the server's modification time; a
                    // reply it cannot parse ends in the catch below.
                    DateTime serverTime = ReplyParser.ParseMdtm(response.RawResponse);
                    return localTime - serverTime;
                }
                finally
                {
                    // The operation is closed first, and then the uploaded copy is deleted from
                    // the server whether or not the MDTM step succeeded.
                    this.EndOperation();
                    this.DeleteFile(filename);
                }
	        }
	        catch {
                throw new FtpException("Operation is not supported", FtpExceptionStatus.OperationFailed);
	        }
            finally
            {
                // The local temp file is removed on every path, success or failure.
                File.Delete(tempFile);
            }
        }

        #endregion

        #region File Permissions Operations

        /// <summary>
        /// The enum value is sent as its hexadecimal digits, so a value of 0x644 becomes the text
        /// "644" in the CHMOD command.
        /// </summary>
        public void SetFilePermissions(string remotePath, FtpFilePermissions permissions)
        {
            SetFilePermissions(remotePath, Convert.ToString((int)permissions, 16));
        }

        public void SetFilePermissions(string remotePath, string permissions)
        {
            // Uses the stricter ValidateRemotePath, unlike the CanBeEmpty check used by the
            // multi-file methods.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            if (permissions == null)
            {
                throw new ArgumentNullException("permissions");
            }
            if (permissions.Length == 0)
            {
                throw new ArgumentException("Permissions string cannot be empty.", "permissions");
            }
            // Mode and path are joined into one command line. A CR or LF in either would end that
            // line early and send the rest as a separate command on the control connection, so
            // both are rejected here.
            if (permissions.IndexOfAny(new char[] { '\r', '\n' }) != -1)
            {
                throw new ArgumentException("Permissions string cannot contain line breaks.", "permissions");
            }
            if (remotePath != null && remotePath.IndexOfAny(new char[] { '\r', '\n' }) != -1)
            {
                throw new ArgumentException("Path cannot contain line breaks.", "remotePath");
            }
            this.BeginOperation();
            try
            {
                this._AssertConnection();
                // Produces, for example, "SITE CHMOD 644 /pub/a.txt".
                this.StartCommand("SITE CHMOD " + permissions + " " + remotePath);
                // Any reply outside the 2xx group, such as a 500 or 550, is reported as the
                // operation not being supported.
                if (this.ReceiveResponse(0).CodeGroup != 2)
	            {
                    throw new FtpException("The requested operation is not supported.", FtpExceptionStatus.OperationFailed);
	            }
            }
            catch (Exception exception)
            {
                // ProcessException sees every failure, including the FtpException thrown just
                // above, before the original exception is rethrown with its stack intact.
                this.ProcessException(exception);
                throw;
            }
            finally
            {
                this.EndOperation();
            }
        }

        /// <summary>
        /// Uses the same hexadecimal conversion as the enum overload. 0x755 becomes "755", while
        /// the decimal number 493 (the same value) becomes "1ed".
        /// </summary>
        public void SetFilePermissions(string remotePath, int permissions)
        {
            SetFilePermissions(remotePath, Convert.ToString(permissions, 16));
        }

        /// <summary>
        /// A null searchCondition means no filter, and in the string overload it also makes the
        /// starting directory itself receive the mode.
        /// </summary>
        public void SetMultipleFilesPermissions(string remotePath, FtpFilePermissions permissions, bool recursive)
        {
            this.SetMultipleFilesPermissions(remotePath, permissions, recursive, null);
        }

        public void SetMultipleFilesPermissions(string remotePath, FtpFilePermissions permissions, bool recursive, SearchCondition searchCondition)
        {
            this.SetMultipleFilesPermissions(remotePath, (int)permissions, recursive, searchCondition);
        }

        public void SetMultipleFilesPermissions(string remotePath, int permissions, bool recursive)
        {
            this.SetMultipleFilesPermissions(remotePath, permissions, recursive, null);
        }

        /// <summary>
        /// Converts the mode to hexadecimal text and delegates, so every synchronous multi-file
        /// overload ends in the string version below.
        /// </summary>
        public void SetMultipleFilesPermissions(string remotePath, int permissions, bool recursive, SearchCondition searchCondition)
        {
            this.SetMultipleFilesPermissions(remotePath, Convert.ToString(permissions, 16), recursive, searchCondition);
        }

        public void SetMultipleFilesPermissions(string remotePath, string permissions, bool recursive)
        {
            this.SetMultipleFilesPermissions(remotePath, permissions, recursive, null);
        }

        public void SetMultipleFilesPermissions(string remotePath, string permissions, bool recursive, SearchCondition searchCondition)
        {
            // An empty path is allowed because it is combined with the working directory below.
            FileSystemPath.ValidateRemotePathCanBeEmpty(remotePath, "remotePath");
            string currentDirectory = null;
            // The working directory is saved up front only in the directory-changing modes,
            // because only then does the walk move it and need it restored.
            if (this.ChangeDirectoryBeforeListing || this.ChangeDirectoryBeforeFileOperation)
            {
                currentDirectory = this.GetCurrentDirectory();
            }
            // A relative path is made absolute with FileSystemPath.Combine, for example "logs"
            // under "/home/u". A rooted path is used as given.
            if (!this.IsPathRooted(remotePath))
            {
                if (currentDirectory == null)
                {
                    currentDirectory = this.GetCurrentDirectory();
                }
                remotePath = FileSystemPath.Combine(currentDirectory, remotePath);
            }
            // BeginLoop and EndLoop bracket the whole walk, while each SetFilePermissions call
            // inside still opens its own operation.
            this.BeginLoop();
            try
            {
                // currentDirectory is the place to return to after the walk. It is null unless a
                // directory-changing mode is on.
                this.DoSetMultipleFilesPermissions(currentDirectory, remotePath, permissions, recursive, searchCondition);
                // Without a filter, the starting directory gets the same mode after its contents.
                // The root "/" is never changed this way, and with a filter only listed entries
                // are touched.
                if (searchCondition == null && remotePath != "/")
                {
                    this.SetFilePermissions(remotePath, permissions);
                }
            }
            catch
            {
                // A failure can leave the server in a subdirectory, so the saved directory is
                // restored on a best-effort basis. A failure to restore is swallowed so that the
                // original exception is the one that propagates.
                if (this.ChangeDirectoryBeforeFileOperation || this.ChangeDirectoryBeforeListing)
                {
                    try
                    {
                        this.SetCurrentDirectory(currentDirectory);
                    }
                    catch
                    {
                    }
                }
                throw;
            }
            finally
            {
                this.EndLoop();
            }
        }

        /// <summary>
        /// Lists one directory and applies the mode to each entry. oldDirectory is where the
        /// server's working directory is set back to when this level ends, so each recursive call
        /// returns to its parent.
        /// </summary>
        private void DoSetMultipleFilesPermissions(string oldDirectory, string remotePath, string permissions, bool recursive, SearchCondition searchCondition)
        {
            IFileInfoCollection fileInfoCollection;
            // In the directory-changing modes the server moves into remotePath and lists it there;
            // otherwise the path is listed directly.
            if (this.ChangeDirectoryBeforeListing || this.ChangeDirectoryBeforeFileOperation)
            {
                this.SetCurrentDirectory(remotePath);
                fileInfoCollection = this.ListDirectory(searchCondition, recursive);
            }
            else
            {
                fileInfoCollection = this.ListDirectory(remotePath, searchCondition, recursive);
            }
            string itemPath;
            foreach (FtpFileInfo item in fileInfoCollection)
            {
                // Checked before each entry, so a cancel request stops the walk between commands.
                this.CheckForCancelation();
                // The full path is built for every entry; which form is sent depends on the mode.
                itemPath = FileSystemPath.Combine(remotePath, item.Name);
                if (item.IsFile)
                {
                    // In the directory-changing modes the server is already inside remotePath, so
                    // the bare name is enough; otherwise the full combined path is sent.
                    this.SetFilePermissions(this.ChangeDirectoryBeforeListing || this.ChangeDirectoryBeforeFileOperation ? item.Name : itemPath, permissions);
                }
                else if (recursive && item.IsDirectory)
                {
                    // Recursing first means a directory's contents change before the directory
                    // itself. remotePath is passed as the return directory, so the server comes
                    // back here afterwards.
                    this.DoSetMultipleFilesPermissions(remotePath, itemPath, permissions, true, searchCondition);
                    // After the recursive call has moved back into remotePath, the bare name is
                    // used only when ChangeDirectoryBeforeFileOperation is on. With only
                    // ChangeDirectoryBeforeListing set, the full path is sent.
                    if (this.ChangeDirectoryBeforeFileOperation)
                    {
                        this.SetFilePermissions(item.Name, permissions);
                    }
                    else
                    {
                        this.SetFilePermissions(itemPath, permissions);
                    }
                }
            }
            // Moves back to the parent level, or at the top level to the directory saved by the
            // caller, so the caller resumes where it was.
            if (this.ChangeDirectoryBeforeListing || this.ChangeDirectoryBeforeFileOperation)
            {
                this.SetCurrentDirectory(oldDirectory);
            }
        }

        #endregion

        #region Event Members

        /// <summary>
        /// The accessors are MethodImplOptions.Synchronized, which locks on this instance, so
        /// concurrent subscribe and unsubscribe calls cannot lose handlers while delegates are
        /// combined or removed.
        /// </summary>
        [Description("Occurs when a command is sent to the server.")]
        public event CommandResponseEventHandler CommandResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.commandResponse = (CommandResponseEventHandler)Delegate.Combine(this.commandResponse, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.commandResponse = (CommandResponseEventHandler)Delegate.Remove(this.commandResponse, value);
            }
        }

        /// <summary>
        /// Uses the same locked combine and remove pattern as CommandResponse, on the listing
        /// field.
        /// </summary>
        [Description("Occurs when a file and directory listing item is received by the ListDirectory, ListRawName or ListName methods.")]
        public event FtpListingEventHandler Listing
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.listing = (FtpListingEventHandler)Delegate.Combine(this.listing, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.listing = (FtpListingEventHandler)Delegate.Remove(this.listing, value);
            }
        }

        [Description("Occurs when the state of the Ftp object is changed.")]
        public event RemoteFileSystemStateChangedEventHandler StateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.stateChanged = (RemoteFileSystemStateChangedEventHandler)Delegate.Combine(this.stateChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.stateChanged = (RemoteFileSystemStateChangedEventHandler)Delegate.Remove(this.stateChanged, value);
            }
        }

        /// <summary>
        /// Raises the event with this instance as sender and does nothing when no handler is
        /// attached.
        /// </summary>
        protected virtual void OnStateChanged(RemoteFileSystemStateChangedEventArgs e)
        {
            if (this.stateChanged != null)
            {
                this.stateChanged(this, e);
            }
        }

        protected virtual void OnCommandResponse(CommandResponseEventArgs e)
        {
            if (this.commandResponse != null)
            {
                this.commandResponse(this, e);
            }
        }

        [Description("Occurs when an FTP server's certificate was received and verified.")]
        public event CertificateReceivedEventHandler CertificateReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.certificateReceived = (CertificateReceivedEventHandler)Delegate.Combine(this.certificateReceived, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.certificateReceived = (CertificateReceivedEventHandler)Delegate.Remove(this.certificateReceived, value);
            }
        }

        /// <summary>
        /// The sender parameter is not used; handlers receive this Ftp as sender. With no handler
        /// attached, the certificate is accepted only when validation reported
        /// SslPolicyErrors.None, so any chain, name or availability error rejects it.
        /// </summary>
        protected virtual void OnCertificateReceived(object sender, CertificateReceivedEventArgs e)
        {
            if (this.certificateReceived != null)
            {
                this.certificateReceived(this, e);
            }
            else
            {
                e.Accept = e.PolicyErrors == SslPolicyErrors.None;
            }
        }

        [Description("Occurs when a client certificate is required by the FTP server, or the one provided was not accepted.")]
        public event CertificateRequiredEventHandler CertificateRequired
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.certificateRequired = (CertificateRequiredEventHandler)Delegate.Combine(this.certificateRequired, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.certificateRequired = (CertificateRequiredEventHandler)Delegate.Remove(this.certificateRequired, value);
            }
        }

        /// <summary>
        /// With no handler attached nothing happens, and the event arguments keep whatever values
        /// they were created with.
        /// </summary>
        protected virtual void OnCertificateRequired(object sender, CertificateRequiredEventArgs e)
        {
            if (this.certificateRequired != null)
            {
                this.certificateRequired(this, e);
            }
        }

        #endregion

        #region Utils

        /// <summary>
        /// Returns the stored array itself rather than a copy, so element changes a caller makes
        /// are seen by this instance and by any clone sharing the array.
        /// </summary>
        public object[] GetConnectionParameters()
        {
            return this.connectParams;
        }

        public object[] GetAuthenticationParameters()
        {
            return this.authenticateParams;
        }

        #endregion

        #region FileSystem Members

        /// <summary>
        /// Separators and invalid characters come from FileSystemPath, so remote paths follow its
        /// rules rather than those of the local operating system.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override char[] DirectorySeparators
        {
            get
            {
                return FileSystemPath.ValidPathComponentSeparators;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override char[] InvalidPathChars
        {
            get
            {
                return FileSystemPath.InvalidPathChars;
            }
        }

        /// <summary>
        /// Delegates to FileSystemPath, the same helper used for combining and splitting remote
        /// paths here.
        /// </summary>
        public override string NormalizePath(string path)
        {
            return FileSystemPath.NormalizePath(path);
        }

        /// <summary>
        /// Reports ZeroCopy for writing and reading alike; the streams themselves come from
        /// GetUploadStream and GetDownloadStream below.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override CanGetStreamResult CanGetStreamForWriting
        {
            get
            {
                return CanGetStreamResult.ZeroCopy;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override CanGetStreamResult CanGetStreamForReading
        {
            get
            {
                return CanGetStreamResult.ZeroCopy;
            }
        }

        /// <summary>
        /// Only the Directory attribute decides the entry type; every other combination yields a
        /// file entry. The name is taken from the path's last component.
        /// </summary>
        public override IFileInfo CreateFileInfo(string path, FileAttributes attrs, long size, System.DateTime lastWriteTime)
        {
            FtpFileInfo info = new FtpFileInfo(this, path, this.GetFileName(path), size, ((attrs & FileAttributes.Directory) == FileAttributes.Directory) ? FtpFileType.Directory : FtpFileType.File, lastWriteTime);
            return info;
        }

        public override void ValidatePath(string path, string paramName)
        {
            FileSystemPath.ValidateRemotePath(path, paramName);
        }

        public override void ValidatePathCanBeEmpty(string path, string paramName)
        {
            FileSystemPath.ValidateRemotePathCanBeEmpty(path, paramName);
        }

        public override string CombinePath(string path1, string path2)
        {
            return FileSystemPath.Combine(path1, path2);
        }

        public override string GetDirectoryName(string path)
        {
            return FileSystemPath.GetRemoteDirectoryName(path);
        }

        public override string GetFileName(string path)
        {
            return FileSystemPath.GetRemoteFileName(path);
        }

        public override bool IsPathRooted(string path)
        {
            return FileSystemPath.IsPathRooted(path);
        }

        /// <summary>
        /// Strips the currentDirectory prefix so commands use paths relative to it. With
        /// currentDirectory "/home/u" and path "/home/u/a.txt", the prefix matches at index 0, and
        /// since the last character 'u' is not a separator, Substring(8) gives "a.txt". A path not
        /// under it is returned unchanged.
        /// </summary>
        private string PathRelativeToProtectedRoot(string path)
        {
            if (!string.IsNullOrEmpty(this.currentDirectory))
            {
                char ch;
                // The '/' form is tried first with '\\' as a fallback, so either separator style
                // matches; only a match at the very start counts.
                int index = path.IndexOf(FileSystemPath.CombineSeparator(this.currentDirectory, '/'));
                if (index != 0)
                {
                    index = path.IndexOf(FileSystemPath.CombineSeparator(this.currentDirectory, '\\'));
                }
                if (index == 0)
                {
                    ch = this.currentDirectory[this.currentDirectory.Length - 1];
                    // When currentDirectory already ends in a separator, its own length skips the
                    // prefix exactly. Otherwise one more character skips the separator that
                    // CombineSeparator added.
                    return path.Substring(((ch == '\\') || (ch == '/')) ? this.currentDirectory.Length : (this.currentDirectory.Length + 1));
                }
            }
            return path;
        }

        /// <summary>
        /// Builds the directory-change command. It returns CWD with a path made relative when the
        /// path lies under currentDirectory, or CDUP when the target is exactly the parent of
        /// currentDirectory.
        /// </summary>
        private string PathRelativeToProtectedRootForSetDirectory(string path)
        {
            char ch;
            string remainder;
            int index;
            if (!string.IsNullOrEmpty(this.currentDirectory))
            {
                index = path.IndexOf(FileSystemPath.CombineSeparator(this.currentDirectory, '/'));
                if (index != 0)
                {
                    index = path.IndexOf(FileSystemPath.CombineSeparator(this.currentDirectory, '\\'));
                }
                // The target is inside the current directory, for example current "/a/b" and path
                // "/a/b/c", which gives "CWD c".
                if (index == 0)
                {
                    ch = this.currentDirectory[this.currentDirectory.Length - 1];
                    path = path.Substring(((ch == '\\') || (ch == '/')) ? this.currentDirectory.Length : (this.currentDirectory.Length + 1));
                }
                else
                {
                    // This tests the opposite containment: the current directory lies under the
                    // target.
                    index = this.currentDirectory.IndexOf(FileSystemPath.CombineSeparator(path, '/'));
                    if (index != 0)
                    {
                        index = this.currentDirectory.IndexOf(FileSystemPath.CombineSeparator(path, '\\'));
                    }
                    if (index == 0)
                    {
                        ch = path[path.Length - 1];
                        remainder = this.currentDirectory.Substring(((ch == '\\') || (ch == '/')) ? path.Length : (path.Length + 1));
                        // The target is the direct parent only when the remainder has no
                        // separator. With current "/a/b" and path "/a", the remainder "b" gives
                        // CDUP; with current "/a/b/c", the remainder "b/c" falls through to "CWD
                        // /a".
                        if (remainder.IndexOfAny(FileSystemPath.ValidPathComponentSeparators) == -1)
                        {
                            return "CDUP";
                        }
                    }
                }
            }
            return ("CWD " + path);
        }

        /// <summary>
        /// Uploads with STOR. The command uses the path relative to currentDirectory and the full
        /// name is passed alongside it; the return value is the byte count StartTransfer reports as
        /// Transferred.
        /// </summary>
        public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, System.IO.Stream source, long sourceOffset, IFileInfo destinationFile, long destinationOffset, long length)
        {
            return this.StartTransfer("STOR", this.PathRelativeToProtectedRoot(destinationFile.FullName), destinationFile.FullName, (FileSystem)sourceFileSystem, (sourceFile != null) ? sourceFile.FullName : null, source, destinationOffset, sourceOffset, length, false).Transferred;
        }

        /// <summary>
        /// The whole-stream form uses zero for both offsets and -1 as the length instead of a byte
        /// count.
        /// </summary>
        public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, System.IO.Stream source, IFileInfo destinationFile)
        {
            return this.StartTransfer("STOR", this.PathRelativeToProtectedRoot(destinationFile.FullName), destinationFile.FullName, (FileSystem)sourceFileSystem, (sourceFile != null) ? sourceFile.FullName : null, source, 0, 0, -1, false).Transferred;
        }

        /// <summary>
        /// Downloads with RETR, passing the known source length, with ASCII transfer off; the
        /// protected overload below lets the caller choose the ASCII flag.
        /// </summary>
        public override long TransferDataFromFileToStream(IFileInfo sourceFile, long sourceOffset, IFileSystem destinationFileSystem, IFileInfo destinationFile, System.IO.Stream destinationStream, long length)
        {
            return this.ReceiveData("RETR " + this.PathRelativeToProtectedRoot(sourceFile.FullName), sourceFile.FullName, sourceFile.Length, (FileSystem)destinationFileSystem, (destinationFile != null) ? destinationFile.FullName : null, destinationStream, sourceOffset, false, false);
        }

        protected internal override long TransferDataFromFileToStream(IFileInfo sourceFile, IFileSystem destinationFileSystem, IFileInfo destinationFile, System.IO.Stream destinationStream, bool ASCIITransfer, long sourceOffset)
        {
            return this.ReceiveData("RETR " + this.PathRelativeToProtectedRoot(sourceFile.FullName), sourceFile.FullName, sourceFile.Length, (FileSystem)destinationFileSystem, (destinationFile != null) ? destinationFile.FullName : null, destinationStream, sourceOffset, false, ASCIITransfer);
        }

        /// <summary>
        /// The remote path is made relative to currentDirectory, and the stream is positioned
        /// offset bytes from the start of the file.
        /// </summary>
        public override System.IO.Stream GetStreamForWriting(string filePath, long offset)
        {
            return this.GetUploadStream(this.PathRelativeToProtectedRoot(filePath), System.IO.SeekOrigin.Begin, offset);
        }

        public override System.IO.Stream GetStreamForReading(string filePath, long offset)
        {
            return this.GetDownloadStream(this.PathRelativeToProtectedRoot(filePath), System.IO.SeekOrigin.Begin, offset);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override FileSystemFeatures FileSystemFeatures
        {
            get
            {
                // These are the capabilities advertised to generic file system code.
                // CaseSensitivePaths means names that differ only in case are treated as different
                // files.
                return (FileSystemFeatures.Move | FileSystemFeatures.Delete | FileSystemFeatures.FileRenaming | FileSystemFeatures.CaseSensitivePaths | FileSystemFeatures.SetCreationTime | FileSystemFeatures.SetModifiedTime | FileSystemFeatures.SetAttributes);
            }
        }

        /// <summary>
        /// Also read by the multi-file permission walk in this file, where it decides whether the
        /// server changes directory before each listing.
        /// </summary>
        [Description("Indicates whether to force the UploadFiles, DownloadFiles and DeleteDirectory methods to change directory before listing a remote directory while transferring or deleting files.")]
        [DefaultValue(true)]
        [Category("Behavior")]
        public override bool ChangeDirectoryBeforeListing
        {
            get
            {
                return this.changeDirectoryBeforeListing;
            }
            set
            {
                this.changeDirectoryBeforeListing = value;
            }
        }

        /// <summary>
        /// In the permission walk this also decides whether directories are addressed by bare name
        /// after recursion.
        /// </summary>
        [Description("Indicates whether to force the UploadFiles, DownloadFiles and DeleteDirectory methods to change directory before transferring or deleting files.")]
        [Category("Behavior")]
        [DefaultValue(false)]
        public override bool ChangeDirectoryBeforeFileOperation
        {
            get
            {
                return this.changeDirectoryBeforeFileOperation;
            }
            set
            {
                this.changeDirectoryBeforeFileOperation = value;
            }
        }
        
        /// <summary>
        /// Copies the directory-mode flags, connection and authentication parameters, user, server,
        /// port, buffer size, encoding, server type and response timeout into a fresh instance. The
        /// parameter arrays and the encoding are shared references. Of the event handlers, only
        /// CommandResponse is assigned here, so the clone reports commands to the same subscribers.
        /// </summary>
        public override IFileSystem Clone()
        {
            Ftp ftp = new Ftp();
            base.CopyMembersToOtherSystem(ftp);
            ftp.changeDirectoryBeforeListing = this.changeDirectoryBeforeListing;
            ftp.changeDirectoryBeforeFileOperation = this.changeDirectoryBeforeFileOperation;
            ftp.authenticateParams = this.authenticateParams;
            ftp.validUser = this.validUser;
            ftp.serverName = this.serverName;
            ftp.port = this.port;
            ftp.connectParams = this.connectParams;
            ftp.m_receiveBufferSize = this.m_receiveBufferSize;
            ftp.m_encoding = this.m_encoding;
            ftp.serverType = this.serverType;
            ftp.m_responseTimeout = this.m_responseTimeout;
            ftp.commandResponse = this.commandResponse;
            return ftp;
        }

        /// <summary>
        /// The check is skipped only when the target equals currentDirectory by exact string
        /// comparison, so "/a" and "/a/" are treated as different.
        /// </summary>
        protected override void EnsuresDirectoryCreated(string directoryPath)
        {
            if (directoryPath == this.currentDirectory)
            {
                return;
            }
            base.EnsuresDirectoryCreated(directoryPath);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Passing -1 for both bounds restores DataChannelList.Default. Any other pair is handed to
        /// the DataChannelList constructor as given.
        /// </summary>
        public void SetLocalPortRange(int min, int max)
        {
            this.BeginOperation();
            if ((min == -1) && (max == -1))
            {
                this.localPortRange = DataChannelList.Default;
            }
            else
            {
                DataChannelList channels = new DataChannelList(min, max);
                this.localPortRange = channels;
            }
            this.EndOperation();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public Encoding Encoding
        {
            get
            {
                return this.m_encoding;
            }
            // Null is rejected; any other encoding replaces the current one.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                this.m_encoding = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsConnectionSecured
        {
            // Locks syncObject so the connection check and the flag read happen together. It
            // throws when there is no control connection instead of returning false.
            get
            {
                bool secured;
                object syncRoot;
                Monitor.Enter(syncRoot = this.syncObject);
                try
                {
                    if (this.controlConnection == null)
                    {
                        throw new InvalidOperationException("Not connected to the server.");
                    }

                    secured = this.connectionSecured;
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
                return secured;
            }
        }

        [Description("Indicates whether to send NOOP command during file transfers.")]
        [DefaultValue(false)]
        public bool KeepAliveDuringTransfer
        {
            // The value lives in sessionOptions, not in a field of this class.
            get
            {
                return this.sessionOptions.GetServerKeepAlive();
            }
            set
            {
                this.sessionOptions.SetServerKeepAlive(value);
            }
        }

        [Description("Specifies the length of interval between NOOP commands sent during transfer.")]
        [DefaultValue(600)]
        [Category("Behavior")]
        public int KeepAliveInterval
        {
            // Stored in milliseconds but exposed in seconds: setting 600 stores 600000 and reads
            // back 600. Values below 30 are raised to 30 rather than rejected.
            get
            {
                return (this.keepAliveIntervalMs / 1000);
            }
            set
            {
                if (value < 30)
                {
                    value = 30;
                }
                // The cap keeps value * 1000 inside an int. 2147483 * 1000 = 2147483000 is below
                // int.MaxValue 2147483647, while 2147484 would overflow.
                if (value > 2147483)
                {
                    throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
                }
                this.keepAliveIntervalMs = value * 1000;
            }
        }
        
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public EndPoint LocalEndPoint
        {
            // Reads the control connection's local end point under syncObject and throws when
            // there is no control connection.
            get
            {
                EndPoint endPoint;
                object syncRoot;
                Monitor.Enter(syncRoot = this.syncObject);
                try
                {
                    if (this.controlConnection == null)
                    {
                        throw new InvalidOperationException("Not connected to the server.");
                    }
                    endPoint = this.controlConnection.LocalEndPoint;
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
                return endPoint;
            }
        }

        [DefaultValue(0)]
        [Category("Data Transfer")]
        [Description("Specifies the maximum allowed download speed, in kilobytes. For unlimited speed, set this to zero.")]
        public int MaxDownloadSpeed
        {
            get
            {
                return this.maxDownloadSpeed;
            }
            // Negative values throw. Under the lock the new limit is stored and, if a
            // transferStream exists, also passed to it with SetDownloadLimit.
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
                }
                TransferStream listeners;
                object syncRoot;
                Monitor.Enter(syncRoot = this.syncObject);
                try
                {
                    this.maxDownloadSpeed = value;
                    listeners = this.transferStream;
                    if (listeners != null)
                    {
                        listeners.SetDownloadLimit(this.maxDownloadSpeed);
                    }
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        [DefaultValue(0)]
        [Category("Data Transfer")]
        [Description("Specifies the maximum allowed upload speed, in kilobytes. For unlimited speed, set this to zero.")]
        public int MaxUploadSpeed
        {
            get
            {
                return this.maxUploadSpeed;
            }
            // Applies the same rule as MaxDownloadSpeed: negatives throw, and any current
            // transferStream receives the new limit through SetUploadLimit.
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
                }
                TransferStream listeners;
                object syncRoot;
                Monitor.Enter(syncRoot = this.syncObject);
                try
                {
                    this.maxUploadSpeed = value;
                    listeners = this.transferStream;
                    if (listeners != null)
                    {
                        listeners.SetUploadLimit(this.maxUploadSpeed);
                    }
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("Data Transfer")]
        [DefaultValue(true)]
        [Description("Specifies the value which specifies the way data transfers are made.")]
        public bool Passive
        {
            get
            {
                return this.m_passive;
            }
            set
            {
                this.m_passive = value;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public FtpProxy Proxy
        {
            // Returns m_ftpProxy in both branches, which is null when no proxy has been set.
            get
            {
                if (this.m_ftpProxy == null)
                {
                    return null;
                }
                return this.m_ftpProxy;
            }
            // A null value throws, so this setter cannot clear the proxy. Setting one also clears
            // the separate proxy field.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Cannot set null proxy.");
                }
                this.BeginOperation();
                this.m_ftpProxy = value;
                this.proxy = null;
                this.EndOperation();
            }
        }
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public EndPoint RemoteEndPoint
        {
            // Like LocalEndPoint, but it asks the control connection for its remote end point.
            get
            {
                EndPoint endPoint;
                object syncRoot;
                Monitor.Enter(syncRoot = this.syncObject);
                try
                {
                    if (this.controlConnection == null)
                    {
                        throw new InvalidOperationException("Not connected to the server.");
                    }
                    endPoint = this.controlConnection.GetRemoteEndPoint();
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
                return endPoint;
            }
        }

        [DefaultValue(true)]
        [Category("Data Transfer")]
        [Description("Indicates whether data transfers are secure.")]
        public bool SecureDataTransfers
        {
            get
            {
                return this.secureDataTransfers;
            }
            set
            {
                this.secureDataTransfers = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ServerType ServerType
        {
            get
            {
                return this.serverType;
            }
        }
        
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RemoteFileSystemState State
        {
            get
            {
                return this.state;
            }
            // Only code in this assembly can change the state; outside callers can only read it.
            internal set
            {
                this.state = value;
            }
        }

        [Description("Specifies the length of time in milliseconds before the operation times out.")]
        [DefaultValue(0xea60)]
        [Category("Behavior")]
        public int Timeout
        {
            get
            {
                return this.m_responseTimeout;
            }
            // Values below -1 throw, -1 and 0 both store -1, and 1 to 999 are raised to 1000. For
            // example 250 becomes 1000, while the default 60000 (0xea60) is kept as is.
            set
            {
                if (value < -1)
                {
                    throw new ArgumentOutOfRangeException("value", value, "Timeout is out of range of valid values.");
                }
                if (value < 1)
                {
                    value = -1;
                }
                else if (value < 0x3e8)
                {
                    value = 0x3e8;
                }
                this.BeginOperation();
                this.m_responseTimeout = value;
                this.EndOperation();
            }
        }

        [DefaultValue(FtpTransferMode.Stream)]
        [Description("Specifies the data transfer mode.")]
        [Category("Data Transfer")]
        public FtpTransferMode TransferMode
        {
            get
            {
                return this.m_transferMode;
            }
            // Only Stream, ZlibCompressed and Block are accepted; any other value, including one
            // cast from an int, throws. The value is only stored and nothing is sent to the server
            // here.
            set
            {
                switch (value)
                {
                    case FtpTransferMode.Stream:
                    case FtpTransferMode.ZlibCompressed:
                    case FtpTransferMode.Block:
                        this.BeginOperation();
                        this.m_transferMode = value;
                        this.EndOperation();
                        return;
                }
                throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
            }
        }

        [Category("Data Transfer")]
        [DefaultValue(FtpTransferType.Binary)]
        [Description("Specifies the data transfer type.")]
        public FtpTransferType TransferType
        {
            get
            {
                return this.transferType;
            }
            // Only Ascii and Binary are accepted, and the value is stored for later transfers;
            // SetActiveTransferType is the call that sends it at once.
            set
            {
                switch (value)
                {
                    case FtpTransferType.Ascii:
                    case FtpTransferType.Binary:
                        this.BeginOperation();
                        this.transferType = value;
                        this.EndOperation();
                        return;
                }
                throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
            }
        }

        #endregion
    }
}
