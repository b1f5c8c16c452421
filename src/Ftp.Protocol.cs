using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using Quatezo.IO;
using Quatezo.Net;
using Quatezo.Diagnostics;

namespace Quatezo.Net
{
    /// <summary>
    /// Allows you to transfer files and directories directly from your .NET application using File Transfer Protocol and SSL.
    /// </summary>
    public partial class Ftp : FileSystem, IRemoteFileSystem
    {
        /// <summary>
        /// Gets the file information.
        /// </summary>
        /// <param name="remotePath">The remote path of the item to get the information.</param>
        /// <returns>A <see cref="IFileInfo"/> object representing the item, or a null reference (<b>Nothing</b> in Visual Basic) if the specified item does not exist.</returns>
        public override IFileInfo GetFileInfo(string remotePath)
        {
            // remotePath is used as given for the directory listing fallback below, while epath is
            // what goes into MLST, MDTM and SIZE.
            string epath = ResolvePath(remotePath);

            FtpResponse response = null;
            // MLST is skipped for Gene6 servers whose serverVersion is below 32; every other server type
            // tries it.
            if (this.serverType != ServerType.Gene6 || this.serverType == ServerType.Gene6 && this.serverVersion >= 32)
            {
                // MLST is sent only when bit 1 is set in both serverFeatures and m_options. A 500 reply falls through
                // to the MDTM/SIZE probes, 550 means the item does not exist, and any other code
                // except 250 throws.
                if (((long)this.serverFeatures & (long)this.m_options & (long)FtpFeature.ListingV2_MLST) != 0L)
                {
                    StartCommand("MLST " + this.QuotePath(epath));
                    response = ReceiveResponse(0);
                    if (response.Code != 500)
                    {
                        if (response.Code == 550)
                            return null;
                        if (response.Code != 250)
                            throw new FtpException(response);
                        return FtpFileInfo.GetFileInfo(this, ReplyParser.ParseMlstFacts(response.RawResponse), FtpListingCommand.Mlsd);
                    }
                }
            }

            // ex holds the last type accepted by TYPE and is -1 after a reset. Binary is set first
            // because a SIZE reply in ASCII type may count converted line endings.
            if (this.currentTransferType != 1)
                this.SendTransferType(FtpTransferType.Binary);

            // Each probe runs only while its flag is still ProbeResult.NotProbed, so SIZE and MDTM on "." are tried
            // once per connection. A reply that is not 2xx, 500, 550 or a 5xx "not supported"
            // leaves the flag at ProbeResult.NotProbed, and the probe is sent again on the next call.
            this.ProbeSizeSupport();
            this.ProbeMdtmSupport();
            TriState modTime = TriState.Unknown;
            TriState fileSize = TriState.Unknown;
            long length = 0;
            System.DateTime timeStamp = System.DateTime.MinValue;

            // MDTM is never sent once the probe has marked it ProbeResult.NotSupported. With mdtmProbeResult == ProbeResult.Rejected the reply sets
            // modTime, and with mdtmProbeResult == ProbeResult.Accepted a failed MDTM marks fileSize as TriState.No.
            if (mdtmProbeResult != ProbeResult.NotSupported)
            {
                StartCommand("MDTM " + epath);
                response = ReceiveResponse(0);
                if (response.CodeGroup == 2)
                {
                    if (mdtmProbeResult == ProbeResult.Rejected)
                        modTime = TriState.Yes;
                    fileSize = TriState.Yes;
                    timeStamp = ReplyParser.ParseMdtm(response.RawResponse);
                }
                else if (mdtmProbeResult == ProbeResult.Rejected)
                    modTime = TriState.No;
                else
                {
                    if (mdtmProbeResult == ProbeResult.Accepted)
                        fileSize = TriState.No;
                }
            }

            // Set whenever SIZE was sent in this block, so the fallback SIZE below is not sent a
            // second time for the same path.
            bool sizeRetrieved = false;
            if (fileSize != TriState.No && sizeProbeResult != ProbeResult.NotSupported)
            {
                sizeRetrieved = true;
                StartCommand("SIZE " + epath);
                response = ReceiveResponse(0);
                if (response.CodeGroup == 2)
                {
                    if (sizeProbeResult == ProbeResult.Rejected)
                        modTime = TriState.Yes;

                    fileSize = TriState.Yes;
                    length = ReplyParser.ParseSize(response.RawResponse);
                }
                else if (sizeProbeResult == ProbeResult.Rejected)
                    modTime = TriState.No;
                else if (sizeProbeResult == ProbeResult.Accepted)
                {
                    fileSize = TriState.No;
                }
            }

            if (!sizeRetrieved)
            {
                if (fileSize == TriState.Unknown || modTime == TriState.Unknown)
                {
                    // Once a SIZE reply is 500 or a 5xx containing "is not support", sizeSupported stays TriState.No
                    // and this SIZE is skipped until ResetConnectionState resets sizeSupported.
                    if (sizeSupported != TriState.No)
                    {
                        StartCommand("SIZE " + epath);
                        response = ReceiveResponse(0);
                        if (response.CodeGroup == 2)
                        {
                            sizeSupported = TriState.Yes;
                            fileSize = TriState.Yes;
                            length = ReplyParser.ParseSize(response.RawResponse);
                        }
                        else if (response.Code == 500 || response.CodeGroup == 5 && response.InfoText.IndexOf("is not support") != -1)
                            sizeSupported = TriState.No;
                    }
                }
            }

            // The loop runs at most twice. Every branch either breaks or sets checkParentDirOnly,
            // and the second pass always takes the listing branch and breaks.
            if (fileSize == TriState.Unknown || fileSize == TriState.Yes && modTime == TriState.Unknown)
            {
                bool checkParentDirOnly = false;
                for (; ; )
                {
                    if (sizeSupported == TriState.No || checkParentDirOnly)
                    {
                        int index = remotePath.LastIndexOfAny(FileSystemPath.ValidPathComponentSeparators);
                        string cwd = null;
                        try
                        {
                            string name;
                            if (index == -1)
                                name = remotePath;
                            else
                            {
                                // For "/a/b.txt" dir is "/a" and name is "b.txt". For "/b.txt"
                                // index is 0, so dir is "/" rather than an empty string.
                                string dir = (index == 0 ? remotePath[0].ToString() : remotePath.Substring(0, index));
                                name = remotePath.Substring(index + 1);

                                // Cache the current working directory.
                                if (this.currentDirectory == null)
                                {
                                    StartCommand("PWD");
                                    // ReceiveResponse(2) throws unless the PWD reply is 2xx, so currentDirectory is only
                                    // cached from a successful reply.
                                    cwd = ReplyParser.ParseQuotedPath(ReceiveResponse(2).RawResponse);
                                    this.currentDirectory = cwd;
                                }
                                else
                                    cwd = this.currentDirectory;

                                // cwd stays non-null only when the directory is changed, and the
                                // finally block uses that to change back. If CWD into dir throws,
                                // cwd is still set and the old directory is restored.
                                if (dir != cwd)
                                {
                                    StartCommand(PathRelativeToProtectedRootForSetDirectory(dir));
                                    ReceiveResponse(2);
                                    this.currentDirectory = dir;
                                }
                                else
                                    cwd = null;
                            }
                            // While nestedCall is true, BeginOperation, EndOperation and ProcessException return early, so the
                            // nested ListDirectory call does not wait for or release the lock this
                            // call already holds. The finally block always clears nestedCall.
                            nestedCall = true;
                            var list = (FtpFileInfoCollection)ListDirectory(new NameSearchCondition(name));

                            if (list.Count == 0)
                                fileSize = TriState.No;
                            else
                            {
                                fileSize = TriState.Yes;
                                var fi = list[0];
                                // From here on, modTime == TriState.No marks a directory: its length is
                                // forced to 0 and it is reported as FtpFileType.Directory.
                                modTime = fi.IsFile ? TriState.Yes : TriState.No;
                                length = fi.Length;
                            }
                        }
                        finally
                        {
                            if (cwd != null)
                            {

                                StartCommand(PathRelativeToProtectedRootForSetDirectory(cwd));
                                ReceiveResponse(2);
                                this.currentDirectory = cwd;
                            }
                            nestedCall = false;
                        }
                        break;
                    }
                    if (DirectoryExistsCore(remotePath))
                    {
                        // remotePath is a directory.
                        fileSize = TriState.Yes;
                        modTime = TriState.No;
                        break;
                    }
                    if (modTime == TriState.No)
                    {
                        fileSize = TriState.No;
                        break;
                    }
                    if (fileSize == TriState.Yes)
                    {
                        modTime = TriState.Yes;
                        break;
                    }
                    checkParentDirOnly = true;
                }
            }
            // null is returned only if some command actually got a reply. A TriState.No result with no
            // reply at all falls through to the exception below.
            if (fileSize == TriState.No && response != null)
                return null;
            if (fileSize != TriState.Yes || modTime == TriState.Unknown)
                throw new FtpException("This FTP file system does not support necessary commands to determine whether this FTP item exists or not.", FtpExceptionStatus.OperationFailed);
            if (modTime == TriState.No)
                length = 0;
            // TrimEnd makes "/a/dir/" yield the name "dir" instead of an empty string.
            return new FtpFileInfo(this, remotePath
                , System.IO.Path.GetFileName(remotePath.TrimEnd(FileSystemPath.ValidPathComponentSeparators))
                , length, (modTime == TriState.No ? FtpFileType.Directory : FtpFileType.File)
                , timeStamp, null, null, null, null);
        }

        void ProbeMdtmSupport()
        {
            if (mdtmProbeResult == ProbeResult.NotProbed)
            {
                StartCommand("MDTM .");
                FtpResponse response = ReceiveResponse(0);
                if (response.CodeGroup == 2)
                    mdtmProbeResult = ProbeResult.Accepted;
                else if (response.Code == 500 || response.InfoText.IndexOf("not supported") != -1 && response.CodeGroup == 5)
                    mdtmProbeResult = ProbeResult.NotSupported;
                else if (response.Code == 550)
                    mdtmProbeResult = ProbeResult.Rejected;
            }
        }
        void ProbeSizeSupport()
        {
            if (sizeProbeResult == ProbeResult.NotProbed)
            {
                StartCommand("SIZE .");
                FtpResponse response = ReceiveResponse(0);
                if (response.CodeGroup == 2)
                    sizeProbeResult = ProbeResult.Accepted;
                else if (response.Code == 500 || response.InfoText.IndexOf("not supported") != -1 && response.CodeGroup == 5)
                    sizeProbeResult = ProbeResult.NotSupported;
                else if (response.Code == 550)
                    sizeProbeResult = ProbeResult.Rejected;
            }
        }
        /// <summary>
        /// Runs under syncObject and returns all per-connection state to its initial values. The probe
        /// flags go back to ProbeResult.NotProbed or TriState.Unknown so the next connection probes again, and dataProtectionLevel goes back to TriState.Unknown
        /// so PBSZ/PROT are sent again.
        /// </summary>
        private void ResetConnectionState()
        {
            lock (syncObject)
            {
                controlConnection = null;
                pendingAsyncResult = null;
                operationLocked = false;
                cancelPending = false;
                this.lastActivityTick = 0;
                this.connected = false;
                this.fq = null;
                this.loggedIn = false;
                this.featuresLoaded = false;
                serverFeatures = FtpFeature.None;
                this.transferType = FtpTransferType.Binary;
                this.currentTransferType = -1;
                this.m_transferMode = FtpTransferMode.Stream;
                this.transferMode = FtpTransferMode.Stream;
                ftpProxy = null;
                this.featureList = null;
                ey = null;
                lastKeepAliveTick = 0;
                pendingKeepAliveReplies = 0;
                this.serverType = ServerType.Unknown;
                this.serverVersion = 0;
                sizeProbeResult = ProbeResult.NotProbed;
                sizeSupported = TriState.Unknown;
                mdtmProbeResult = ProbeResult.NotProbed;
                pretSupported = TriState.Unknown;
                this.serverName = null;
                connectionSecured = false;
                dataProtectionLevel = TriState.Unknown;
                sslParameters = null;
                authKind = global::AuthKind.TlsOrSsl;
                go = null;
                securityMode = SecurityMode.None;
                this.validUser = null;
                this.port = 0;
                this.currentDirectory = null;
            }
        }

        private static bool IsPrivateAddress(IPAddress address)
        {
            // Check if the address is an IPv4 address.
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;

            // Get bytes of the address.
            byte[] addressBytes = address.GetAddressBytes();
            if (addressBytes.Length != 4)
                return false;

            // Check if the address is a NAT address.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(addressBytes, 0, addressBytes.Length);
            uint value = BitConverter.ToUInt32(addressBytes, 0);
            return ((value & 0xff000000u) == 0x0a000000u ||    // 10.0.0.0/8
                    (value & 0xffF00000u) == 0xac100000u ||    // 172.16.0.0/12
                    (value & 0xffff0000u) == 0xc0a80000u ||    // 192.168.0.0/16
                    (value & 0xffff0000u) == 0xc0a80000u ||    // 192.168.0.0/16
                    (value & 0xff000000u) == 0x7f000000u);     // 127.0.0.0/8
        }

        /// <summary>
        /// Polls CheckNotBusy() under syncObject every 1 ms, sleeping outside the lock so the current holder can
        /// release it. Throws if the object is disposed while waiting. operationLocked records that this caller
        /// holds the lock until EndOperation clears it.
        /// </summary>
        void BeginOperation()
        {
            if (this.nestedCall)
                return;
            while (true)
            {
                lock (syncObject)
                {
                    if (this.state == RemoteFileSystemState.Disposed)
                        throw new System.ObjectDisposedException("Ftp", "Ftp object was disposed.");
                    if (CheckNotBusy())
                    {
                        this.operationLocked = true;
                        break;
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
        }

        internal void WriteTrace(System.Diagnostics.TraceEventType eventType, TraceCategory category, string message)
        {
            XTrace.WriteLine(null, this, eventType, UniqueId, message, category.ToString());
        }
        internal void WriteTrace(System.Diagnostics.TraceEventType eventType, TraceCategory category, string format, params object[] args)
        {
            XTrace.WriteLine(null, this, eventType, category.ToString(), UniqueId, format, args);
        }
        internal void WriteTrace(System.Diagnostics.TraceEventType eventType, TraceCategory category, string message, byte[] data, int offset, int count)
        {
            XTrace.WriteLine(null, this, eventType, UniqueId, message, category.ToString(), data, offset, count);
        }

        private void SendTumbleweedSiteAuth()
        {
            // Sent only to Tumbleweed servers after AUTH has succeeded (connectionSecured is set at the end of
            // the AUTH routine). Any reply code is accepted.
            if ( this.serverType != ServerType.Tumbleweed || !this.connectionSecured)
                return;

            var transport = controlConnection.GetTransport();
            if (transport == null || transport.GetTls() == null)
                return;
            StartCommand("SITE AUTH");
            ReceiveResponse(0);
        }

        void SendPort(EndPoint dataEndPoint)
        {
            // Only IP endpoints can be formatted into the command, and the reply must be 2xx.
            var x = dataEndPoint as IPEndPoint;
            if (x == null)
                throw new FtpException("The FTP control channel is running over a non-TCP socket.", FtpExceptionStatus.OperationFailed);
            string command = ReplyParser.FormatPortCommand(x);
            StartCommand(command);
            ReceiveResponse(2);
        }

        void SendPret(string command)
        {
            if ( this.pretSupported == TriState.No)
                return;
            this.StartCommand("PRET " + command);
            FtpResponse response = ReceiveResponse(0);
            if (response.CodeGroup != 2)
            {
                if (response.CodeGroup == 5)
                    this.pretSupported = TriState.No;
                throw new FtpException(response);
            }
            this.pretSupported = TriState.Yes;
        }

        /// <summary>
        /// Evaluates the specified exception and processes it.
        /// </summary>
        /// <param name="x">The exception.</param>
        /// <returns>An <see cref="Exception"/>.</returns>
        protected override System.Exception ProcessException(System.Exception x)
        {
            // During the nested listing in GetFileInfo, exceptions pass through untraced. The
            // disposed check throws a wrapping exception instead of returning one.
            if (this.nestedCall)
                return x;
            this.WriteTrace(System.Diagnostics.TraceEventType.Error, TraceCategory.Info, x.Message);
            if (this.state == RemoteFileSystemState.Disposed && !(x is ObjectDisposedException))
                throw new FtpException("Ftp object was disposed while an operation was in progress.", x, FtpExceptionStatus.OperationFailed);
            return x;
        }

        /// <summary>
        /// Only for WsFtp, and only when the path has a space or quote. "a b" becomes "\"a b\"",
        /// and x"y becomes "\"x\"\"y\"" with the inner quote doubled.
        /// </summary>
        string QuotePath(string path)
        {
            if (path !=null && ServerType == ServerType.WsFtp)
                if (path.IndexOf(' ') >= 0 || path.IndexOf('\"') >= 0)
                    return "\"" + path.Replace("\"", "\"\"") + "\"";
            return path;
        }

        /// <summary>
        /// Gets a response to the current command.
        /// </summary>
        internal FtpResponse ReceiveResponse(int expectedClass)
        {
            if (this.state != RemoteFileSystemState.AwaitingData)
            {
                if (this.state == RemoteFileSystemState.Disposed)
                    throw new System.ObjectDisposedException("Ftp");
                throw new System.InvalidOperationException("Unexpected response from the server.");
            }
            FtpResponse response;
            try
            {
                UpdateLastActivity();
                while (true)
                {
                    response = this.controlConnection.TryReadResponse();
                    if (response != null)
                    {
                        if (response.CodeGroup != 1)
                        {
                            if (response.CodeGroup == 3)
                                SetState(RemoteFileSystemState.AwaitingCommand);
                            else
                                SetState(RemoteFileSystemState.Connected);
                        }
                        if (response.CodeGroup != expectedClass && expectedClass != 0)
                            throw new FtpException(response);
                        return response;
                    }
                    else
                        CheckTimeout();
                    System.Threading.Thread.Sleep(1);

                }
            }
            catch (FtpException x)
            {
                if (x.Status == FtpExceptionStatus.ConnectionClosed)
                    DropConnection();
                throw;
            }
            catch (SocketException x)
            {
                // Close the data connection (if exists) and the control connection.
                DropConnection();
                throw new FtpException(x, FtpExceptionStatus.SocketError);
            }
        }
        void ReportCommand(string command)
        {
            WriteTrace(System.Diagnostics.TraceEventType.Information, TraceCategory.Command, command);
            OnCommandResponse(new CommandResponseEventArgs(command, null));
        }
        internal void ReportResponse(string response)
        {
            WriteTrace(System.Diagnostics.TraceEventType.Information, TraceCategory.Response, response);
            OnCommandResponse(new CommandResponseEventArgs(null, response));
        }
        /// <summary>
        /// The timestamp stays frozen while cancelPending is set. TickCount wraps around, and keep-alive code
        /// subtracts these values in unchecked int arithmetic, so int.MinValue + 5 minus
        /// (int.MaxValue - 10) still gives 16.
        /// </summary>
        internal int UpdateLastActivity()
        {
            if (!cancelPending)
                this.lastActivityTick = System.Environment.TickCount;
            return this.lastActivityTick;
        }

        /// <summary>
        /// Starts the next file transfer from the specified position in bytes.
        /// </summary>
        void SendRestartOffset(string command, long offset)
        {
            // APPE never gets REST, and negative offsets become 0. REST 0 is sent only when restartOffset is
            // non-zero: with restartOffset = 100 and offset 0 "REST 0" is sent, with restartOffset = 0 and offset 0
            // nothing is sent. The reply must be 3xx.
            if (!command.StartsWith("APPE"))
            {
                if (offset < 0)
                    offset = 0;
                if (this.restartOffset != offset || offset != 0)
                {
                    StartCommand("REST " + offset);
                    ReceiveResponse(3);
                    this.restartOffset = offset;
                }
            }
        }

        /// <summary>
        /// Gets the current response from the server.
        /// </summary>
        internal FtpResponse PollResponse(bool immediate)
        {
            switch (this.state)
            {
                case RemoteFileSystemState.Connected:
                case RemoteFileSystemState.AwaitingData:
                    // The keep-alive command feature.
                    // This feature is exclusive: keep-alive command response <--> A result of other commands
                    if (this.sessionOptions.GetServerKeepAlive())
                    {
                        int now = System.Environment.TickCount;
                        // NOOP is sent when more than keepAliveIntervalMs ticks have passed since lastKeepAliveTick. pendingKeepAliveReplies counts
                        // NOOP replies still expected, so they can be told apart from replies to
                        // real commands.
                        int count = now - this.lastKeepAliveTick;
                        if (count > this.keepAliveIntervalMs)
                        {
                            this.ReportCommand("NOOP");
                            this.controlConnection.SendNoop();
                            this.lastKeepAliveTick = now;
                            this.pendingKeepAliveReplies++;
                        }
                    }


                    // immediate polls with 0 and otherwise with 1. null is returned when nothing is
                    // ready yet.
                    if (!this.controlConnection.PollRead(immediate ? 0 : 1))
                        return null;

                    // Catches SocketException to detect a connection closed exception.
                    FtpResponse response;
                    try
                    {
                        response = this.controlConnection.TryReadResponse();
                    }
                    catch (FtpException x)
                    {
                        if (x.Status == FtpExceptionStatus.ConnectionClosed)
                            DropConnection();
                        throw;
                    }
                    catch (SocketException sx)
                    {
                        this.DropConnection();
                        throw new FtpException(sx, FtpExceptionStatus.SocketError);
                    }

                    // This check drops the response for the keep-alive command.
                    // When this feature is enabled, a response for the keep-alive command may be received in this class.
                    if (response != null && this.sessionOptions.GetServerKeepAlive())
                    {
                        if (response.Code >= 211 && response.Code <= 213 ||
                            (response.Code == 200 &&
                                (response.InfoText.StartsWith("NOOP") ||
                                    response.InfoText.StartsWith("No-operation ") ||
                                    response.InfoText.StartsWith("No operation ") ||
                                    response.InfoText.StartsWith("Command okay")
                                    )
                                ) ||
                            response.Code == 451 && response.InfoText.StartsWith("Another command is currently pending")
                            )
                        {
                            // A matching reply is discarded only while a NOOP reply is still
                            // outstanding, and each discard lowers pendingKeepAliveReplies by one.
                            if (this.pendingKeepAliveReplies > 0)
                            {
                                this.pendingKeepAliveReplies--;
                                // The received response is the NOOP command response, throw it away.
                                response = null;
                            }
                        }
                    }

                    if (response != null)
                    {
                        switch (response.CodeGroup)
                        {
                            case 0x02:
                            case 0x04:
                            case 0x05:
                                this.SetState(RemoteFileSystemState.Connected);
                                break;

                            // A 3xx reply keeps the current state because another command must
                            // follow.
                            case 0x03:
                                break;
                        }
                    }
                    return response;

                case RemoteFileSystemState.Disposed:
                    throw new System.ObjectDisposedException("Ftp");

                default:
                    throw new System.InvalidOperationException("No response from the server is expected.");
            }
        }

        void SecureControlConnection(global::SslParameters parameters, global::AuthKind kind)
        {
            // kind is masked with AuthKind.TlsOrSsl. With AuthKind.TlsOrSsl a failed AUTH TLS is retried once as AUTH SSL, and
            // any other value throws on the first failure, so the loop runs at most twice.
            parameters = (parameters == null ? new global::SslParameters() : parameters.Clone());
            kind = kind & global::AuthKind.TlsOrSsl;
            while (true)
            {
                if (kind == global::AuthKind.Ssl)
                    this.StartCommand("AUTH SSL");
                else
                    this.StartCommand("AUTH TLS");
                FtpResponse response = this.ReceiveResponse(0);
                if (response.CodeGroup == 2)
                    break;
                if (response.CodeGroup == 3)
                {
                    // ReceiveResponse(int) has just moved the state to AwaitingCommand for the 3xx reply, so it
                    // is set back to Connected here.
                    this.SetState(RemoteFileSystemState.Connected);
                    break;
                }
                if (kind != global::AuthKind.TlsOrSsl)
                    throw new FtpException(response);
                else
                    kind = global::AuthKind.Ssl;
            }
            authKind = kind == global::AuthKind.Ssl ? global::AuthKind.Ssl : (global::AuthKind)1;
            if (string.IsNullOrEmpty(parameters.TargetHost))
                parameters.TargetHost = this.serverName;

            this.controlConnection.StartTls(parameters);
            this.sslParameters = parameters;
            // TriState.Unknown never equals the value SetDataProtection compares against, so the next transfer always sends
            // PBSZ and PROT after a new AUTH.
            this.dataProtectionLevel = TriState.Unknown;
            this.connectionSecured = true;
        }

        void SendAbort()
        {
            // When SSL/TLS is enabled, ABOR may cause the server's Abort and Quit.
            var telnetInterrupt = true;
            // telnetInterrupt stays true only when sessionOptions.GetSuppressTelnetInterrupt() is false, a proxy is configured, and the server is
            // neither FileZilla nor GlobalScape.
            if (this.sessionOptions.GetSuppressTelnetInterrupt())
                telnetInterrupt = false;
            else if (m_ftpProxy.ProxyType == FtpProxyType.None)
                telnetInterrupt = false;
            else if (this.serverType == ServerType.FileZilla || this.serverType == ServerType.GlobalScape)
                telnetInterrupt = false;
            this.controlConnection.SendAbort(telnetInterrupt);
            this.ReportCommand("ABOR");
        }

        /// <summary>
        /// Setting the current state again does nothing and raises no event. From Disconnected only
        /// Connecting or Disposed are allowed, any change away from Disposed throws, and Sending
        /// requires Connected or AwaitingCommand. StateChanged fires after state is updated.
        /// </summary>
        private void SetState(Quatezo.IO.RemoteFileSystemState newState)
        {
            if (this.state != newState)
            {
                Quatezo.IO.RemoteFileSystemState oldState = this.state;
                switch (oldState)
                {
                    case Quatezo.IO.RemoteFileSystemState.Disconnected:
                        switch (newState)
                        {
                            case Quatezo.IO.RemoteFileSystemState.Connecting:
                            case Quatezo.IO.RemoteFileSystemState.Disposed:
                                break;
                            default:
                                throw new System.InvalidOperationException("Not connected to the server.");
                        }
                        break;

                    case Quatezo.IO.RemoteFileSystemState.Disposed:
                        throw new System.ObjectDisposedException("Ftp");

                    default:
                        switch (newState)
                        {
                            case Quatezo.IO.RemoteFileSystemState.Connecting:
                                throw new System.InvalidOperationException("The connection is already established.");
                            case Quatezo.IO.RemoteFileSystemState.Sending:
                                if (oldState != Quatezo.IO.RemoteFileSystemState.Connected && oldState != Quatezo.IO.RemoteFileSystemState.AwaitingCommand)
                                    throw new System.InvalidOperationException("Response for the last command has not been received. This command cannot be sent.");
                                break;
                        }
                        break;
                }
                this.state = newState;
                OnStateChanged(new Quatezo.IO.RemoteFileSystemStateChangedEventArgs(oldState, newState));
            }
        }
        private void SendTransferMode(Quatezo.Net.FtpTransferMode transferMode)
        {
            // Z falls back to Stream unless bit 256 is set in both serverFeatures and m_options, and Block is used
            // only with MsFtp7. The field transferMode changes only on a 2xx reply, so a rejected MODE is sent again
            // on the next transfer.
            if (transferMode == Quatezo.Net.FtpTransferMode.ZlibCompressed && ((long)this.serverFeatures & (long)this.m_options & (long)FtpFeature.ModeZ) == 0L)
                transferMode = Quatezo.Net.FtpTransferMode.Stream;
            if (transferMode == Quatezo.Net.FtpTransferMode.Block && this.serverType != ServerType.MsFtp7)
                transferMode = Quatezo.Net.FtpTransferMode.Stream;
            if (this.transferMode != transferMode)
            {
                char modeCode;
                switch (transferMode)
                {
                    case Quatezo.Net.FtpTransferMode.Stream:
                        modeCode = 'S';
                        break;
                    case Quatezo.Net.FtpTransferMode.ZlibCompressed:
                        modeCode = 'Z';
                        break;
                    case Quatezo.Net.FtpTransferMode.Block:
                        modeCode = 'B';
                        break;

                    default:
                        throw new System.ArgumentOutOfRangeException("transferMode", transferMode, "Argument is out of range of valid values.");
                }
                this.StartCommand("MODE " + modeCode);
                if (this.ReceiveResponse(0).CodeGroup == 0x02)
                    this.transferMode = transferMode;
            }
        }

        private void SetTransferState(bool isDownload, bool raiseProgress, Quatezo.IO.TransferState transferState, string remotePath, System.IO.Stream sourceStream, Quatezo.IO.FileSystem localFileSystem, string localPath, long remoteOffset, long localOffset, long length, System.IO.Stream destinationStream)
        {
            // The progress event fires only when the state changes, and raiseProgress false records the
            // state without raising it. isDownload swaps the source and destination sides and the order
            // of remoteOffset and localOffset.
            if (this.transferState != transferState)
            {
                lock (syncObject)
                {
                    this.transferState = transferState;
                }
                if (raiseProgress)
                {
                    Quatezo.IO.FileSystemProgressEventArgs e;
                    if (isDownload)
                        e = new Quatezo.IO.FileSystemProgressEventArgs(null, transferState, 0, 0, this, remotePath, null, localFileSystem, localPath, null, sourceStream, remoteOffset, localOffset, length, destinationStream);
                    else
                        e = new Quatezo.IO.FileSystemProgressEventArgs(null, transferState, 0, 0, localFileSystem, localPath, null, this, remotePath, null, sourceStream, localOffset, remoteOffset, length, destinationStream);
                    this.OnProgress(e);
                }
            }
        }

        private void SendTransferType(Quatezo.Net.FtpTransferType transferType)
        {
            char typeCode;
            switch (transferType)
            {
                case Quatezo.Net.FtpTransferType.Ascii:
                    typeCode = 'A';
                    break;
                case Quatezo.Net.FtpTransferType.Binary:
                    typeCode = 'I';
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException("transferType", transferType, "Argument is out of range of valid values.");
            }
            this.StartCommand("TYPE " + typeCode);
            this.ReceiveResponse(2);
            // Reached only after a 2xx reply, because ReceiveResponse(2) throws otherwise.
            this.currentTransferType = (int)transferType;
        }
        private void DropConnection()
        {
            var sock = this.controlConnection;
            if (sock != null)
            {
                sock.Dispose();
            }

            var dataChannel = this.currentDataChannel;
            if (dataChannel != null)
            {
                dataChannel.Discard();
            }

            // Clears the transfer state without raising a progress event.
            this.SetTransferState(false, false, Quatezo.IO.TransferState.None, null, null, null, null, 0, 0, 0, null);


            // After Dispose the state stays Disposed. A Disconnected transition from there would
            // throw.
            if (this.state != Quatezo.IO.RemoteFileSystemState.Disposed)
            {
                SetState(Quatezo.IO.RemoteFileSystemState.Disconnected);
                ResetConnectionState();
            }
        }

        System.Net.EndPoint EnterPassiveMode()
        {
            string command = "PASV";
            var ipep = this.controlConnection.GetTransport().GetRemoteEndPoint() as System.Net.IPEndPoint;
            // EPSV is used when the control connection is not IPv4, because a PASV reply can only
            // carry an IPv4 address.
            if (ipep != null && ipep.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                command = "EPSV";
            StartCommand(command);
            var response = ReceiveResponse(2);

            // A vendor's Windows CE based server did not send a PASV command response immediately.
            if (this.serverType == ServerType.EdiPubnet && this.controlConnection.PollRead(500000))
            {
                // Set directly because the first reply already moved the state out of
                // AwaitingData, which ReceiveResponse(int) requires.
                this.state = RemoteFileSystemState.AwaitingData;
                ReceiveResponse(2);
            }

            System.Net.IPEndPoint ep = ReplyParser.ParsePassiveReply(ipep, command, response.RawResponse);
            if (ipep != null && ipep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && this.ftpProxy.ProxyType == FtpProxyType.None)
            {
                // When the address contained in the PASV message response, try to convert it.
                bool convert = this.sessionOptions.IsPasvAddressAlwaysRewritten();
                if (!convert && !this.sessionOptions.IsPasvAddressNeverRewritten())
                {
                    convert = (!IsPrivateAddress(ipep.Address) && IsPrivateAddress(ep.Address));
                }
                if (convert)
                    return new System.Net.IPEndPoint(ipep.Address, ep.Port);
            }
            return ep;
        }

        private void OpenDataConnection(bool isDownload, string command, global::DataConnection dataConnection, FileSystem localFileSystem, string localPath, long remoteOffset, long localOffset, TransferState transferState, string remotePath, Stream sourceStream, long length, Stream destinationStream)
        {
            this.WriteTrace(System.Diagnostics.TraceEventType.Verbose, TraceCategory.Info, "Data transfer started.");

            // The server requires to be PROTected before the command PASV.
            if (connectionSecured)
                SetDataProtection(secureDataTransfers);
            FtpTransferType transferType;
            bool raiseProgress;
            // Listings always use ASCII type and pass false as raiseProgress, so they never raise progress
            // events.
            if (command != null && (command.StartsWith("LIST", StringComparison.InvariantCultureIgnoreCase) || command.StartsWith("MLSD", StringComparison.InvariantCultureIgnoreCase) || command.StartsWith("NLST", StringComparison.InvariantCultureIgnoreCase)))
            {
                transferType = FtpTransferType.Ascii;
                raiseProgress = false;
            }
            else
            {
                transferType = this.transferType;
                raiseProgress = true;
            }
            if ((int)transferType != this.currentTransferType)
                this.SendTransferType(transferType);
            if (this.m_transferMode != this.transferMode)
                this.SendTransferMode(this.m_transferMode);

            bool pasv = dataConnection.Prepare(this.transferMode, proxy, this.dataProtectionLevel);

            try
            {
                FtpResponse response;

                // In this branch no PASV or PORT is sent, only REST and the command itself.
                if (pasv)
                {
                    SendRestartOffset(command, remoteOffset);

                    this.SetTransferState(isDownload, raiseProgress, transferState, remotePath, sourceStream, localFileSystem, localPath, remoteOffset, localOffset, length, destinationStream);

                    StartCommand(command);
                    response = ReceiveResponse(0);
                    if (response.CodeGroup != 1 && response.CodeGroup != 2)
                        throw new FtpException(response);
                }
                else
                {
                    bool isXfb = (this.serverType == ServerType.Xfb);
                    // Order matters here: PRET, then PASV, then REST, then connect, then the
                    // command.
                    if (this.m_passive || this.ftpProxy.ProxyType == FtpProxyType.HttpConnect)
                    {
                        // The server may require PRET command prior PORT and PASV command (drftpd issue?).
                        if (((long)this.serverFeatures & (long)this.m_options & (long)FtpFeature.PreTransfer) != 0L)
                            SendPret(command);
                        // When using proxy, start connecting.
                        System.Net.EndPoint passiveEndPoint;
                        passiveEndPoint = EnterPassiveMode();


                        SendRestartOffset(command, remoteOffset);


                        // Accepts the data connection.
                        dataConnection.Connect(passiveEndPoint);
                        this.SetTransferState(isDownload, raiseProgress, transferState, remotePath, sourceStream, localFileSystem, localPath, remoteOffset, localOffset, length, destinationStream);
                        if (dataProtectionLevel == TriState.Yes)
                        {
                            if (isXfb)
                                dataConnection.StartTls(this.sslParameters, this.go, this.sessionOptions, transferState);
                        }
                        StartCommand(command);
                        response = ReceiveResponse(0);
                        if (response.CodeGroup != 1 && response.CodeGroup != 2)
                            throw new FtpException(response);
                    }
                    else
                    {
                        // Gets a data port for active mode.
                        System.Net.EndPoint activeEndPoint = dataConnection.Listen(this.controlConnection.GetTransport());
                        this.SendPort(activeEndPoint);
                        SendRestartOffset(command, remoteOffset);
                        StartCommand(command);

                        try
                        {
                            response = ReceiveResponse(0);
                        }
                        catch (FtpException x)
                        {
                            if (x.Status == FtpExceptionStatus.Timeout)
                                throw new FtpException("No response received from the server. The server was probably unable to establish the active mode data connection.", x, x.Status);
                            throw new FtpException(x);
                        }
                        if (response.CodeGroup != 1 && response.CodeGroup != 2)
                            throw new FtpException(response);

                        // We need to avoid a periodical ABOR command while connecting to the server.
                        this.UpdateLastActivity();
                        // After PORT, REST and the command, a non-2xx final reply arriving before
                        // the server connects cancels the pending accept and throws.
                        System.IAsyncResult acceptMyEndPointAsyncResult = dataConnection.BeginAccept();

                        // Waiting for the server to connect to the data port, while receives a response from the server.
                        while (!acceptMyEndPointAsyncResult.IsCompleted)
                        {
                            if (response.CodeGroup == 1 && this.controlConnection.PollRead(1))
                            {
                                response = ReceiveResponse(0);
                                if (response.CodeGroup != 2)
                                {
                                    dataConnection.EndAccept(acceptMyEndPointAsyncResult,true);
                                    throw new FtpException(response);
                                }
                            }
                            CheckTimeout();
                            Thread.Sleep(1);
                        }
                        dataConnection.EndAccept(acceptMyEndPointAsyncResult, false);
                        this.SetTransferState(isDownload, raiseProgress, transferState, remotePath, sourceStream, localFileSystem, localPath, remoteOffset, localOffset, length, destinationStream);
                    }
                    if (dataProtectionLevel == TriState.Yes)
                    {
                        if (!isXfb || !this.m_passive)
                        {
                            try
                            {
                                // The TLS handshake on the data channel runs only after the data
                                // connection exists. For Xfb servers in passive mode it already ran
                                // before the command was sent.
                                dataConnection.StartTls(this.sslParameters, this.go, this.sessionOptions, transferState);
                            }
                            catch (SecureSocketException x)
                            {
                                // Closed the connection by the server accidentally.
                                if (this.controlConnection.PollRead(1000))
                                {
                                    response = this.ReceiveResponse(0);
                                    if (response.CodeGroup == 4 || response.CodeGroup == 5)
                                        throw new FtpException(response);
                                }
                                throw new FtpException("The server has closed the connection.", x, FtpExceptionStatus.ConnectionClosed);
                            }
                        }
                    }
                }
                // NOOP replies still expected are forgotten, and the idle timer restarts from the
                // start of the transfer.
                this.pendingKeepAliveReplies = 0;
                lastKeepAliveTick = System.Environment.TickCount;
                dataConnection.SetReply(response);
            }
            catch (Exception x)
            {
                this.WriteTrace(System.Diagnostics.TraceEventType.Verbose, TraceCategory.Info, "An error has encountered: {0}", x.Message);
                // Any failure clears the progress state and closes the data connection before
                // rethrowing.
                this.SetTransferState(false, false, TransferState.None, null, null, null, null, 0, 0, 0, null);

                dataConnection.Discard();
                throw;
            }
        }

        void SetDataProtection(bool protect)
        {
            // Nothing is sent when dataProtectionLevel already matches. A failed PBSZ is tolerated when authKind is AuthKind.Ssl
            // or the mode is Explicit, and a failed PROT only in Explicit mode. dataProtectionLevel is updated even
            // when a failure was tolerated.
            var level = protect ? global::TriState.Yes : global::TriState.No;
            if (level == this.dataProtectionLevel)
                return;
            StartCommand("PBSZ 0");
            var response = ReceiveResponse(0);
            if (this.authKind != global::AuthKind.Ssl && this.securityMode != SecurityMode.Explicit && response.CodeGroup != 2)
                throw new FtpException(response);
            if (protect)
                StartCommand("PROT P");
            else
                StartCommand("PROT C");
            response = ReceiveResponse(0);
            if (this.securityMode != SecurityMode.Explicit && response.CodeGroup != 2)
                throw new FtpException(response);
            this.dataProtectionLevel = level;
        }

        internal void EndOperation()
        {
            if (this.nestedCall)
                return;
            lock (this.syncObject)
            {
                // Releasing without holding the lock throws only while connected. operationLocked and cancelPending are
                // both cleared on release.
                if (!this.operationLocked && this.state != RemoteFileSystemState.Disconnected && this.state != RemoteFileSystemState.Disposed)
                {
                    this.WriteTrace(System.Diagnostics.TraceEventType.Error, TraceCategory.Info, "Ftp object is not locked.");
                    throw new System.InvalidOperationException("Ftp object is not locked.");
                }
                this.operationLocked = false;
                cancelPending = false;
            }
        }

    }
}
