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
            // MLST is skipped for Gene6 servers whose gn is below 32; every other server type
            // tries it.
            if (this.serverType != ServerType.Gene6 || this.serverType == ServerType.Gene6 && this.serverVersion >= 32)
            {
                // MLST is sent only when bit 1 is set in both gq and fo. A 500 reply falls through
                // to the MDTM/SIZE probes, 550 means the item does not exist, and any other code
                // except 250 throws.
                if (((long)this.serverFeatures & (long)this.m_options & 1L) != 0L)
                {
                    StartCommand("MLST " + this.ke(epath));
                    response = ᜀ(0);
                    if (response.Code != 500)
                    {
                        if (response.Code == 550)
                            return null;
                        if (response.Code != 250)
                            throw new FtpException(response);
                        return FtpFileInfo.GetFileInfo(this, ᡓ.ᜂ(response.RawResponse), FtpListingCommand.Mlsd);
                    }
                }
            }

            // ex holds the last type accepted by TYPE and is -1 after a reset. Binary is set first
            // because a SIZE reply in ASCII type may count converted line endings.
            if (this.currentTransferType != 1)
                this.ᜀ(FtpTransferType.Binary);

            // Each probe runs only while its flag is still a.ᜂ, so SIZE and MDTM on "." are tried
            // once per connection. A reply that is not 2xx, 500, 550 or a 5xx "not supported"
            // leaves the flag at a.ᜂ, and the probe is sent again on the next call.
            this.ᜆ();
            this.ᜇ();
            ᨔ modTime = ᨔ.ᜂ;
            ᨔ fileSize = ᨔ.ᜂ;
            long length = 0;
            System.DateTime timeStamp = System.DateTime.MinValue;

            // MDTM is never sent once the probe has marked it a.ᜃ. With fd == a.ᜀ the reply sets
            // modTime, and with fd == a.ᜁ a failed MDTM marks fileSize as ᨔ.ᜀ.
            if (fd != a.ᜃ)
            {
                StartCommand("MDTM " + epath);
                response = ᜀ(0);
                if (response.ip == 2)
                {
                    if (fd == a.ᜀ)
                        modTime = ᨔ.ᜁ;
                    fileSize = ᨔ.ᜁ;
                    timeStamp = ᡓ.jt(response.RawResponse);
                }
                else if (fd == a.ᜀ)
                    modTime = ᨔ.ᜀ;
                else
                {
                    if (fd == a.ᜁ)
                        fileSize = ᨔ.ᜀ;
                }
            }

            // Set whenever SIZE was sent in this block, so the fallback SIZE below is not sent a
            // second time for the same path.
            bool sizeRetrieved = false;
            if (fileSize != ᨔ.ᜀ && ff != a.ᜃ)
            {
                sizeRetrieved = true;
                StartCommand("SIZE " + epath);
                response = ᜀ(0);
                if (response.ip == 2)
                {
                    if (ff == a.ᜀ)
                        modTime = ᨔ.ᜁ;

                    fileSize = ᨔ.ᜁ;
                    length = ᡓ.ᜀ(response.RawResponse);
                }
                else if (ff == a.ᜀ)
                    modTime = ᨔ.ᜀ;
                else if (ff == a.ᜁ)
                {
                    fileSize = ᨔ.ᜀ;
                }
            }

            if (!sizeRetrieved)
            {
                if (fileSize == ᨔ.ᜂ || modTime == ᨔ.ᜂ)
                {
                    // Once a SIZE reply is 500 or a 5xx containing "is not support", fg stays ᨔ.ᜀ
                    // and this SIZE is skipped until ᜅ resets fg.
                    if (fg != ᨔ.ᜀ)
                    {
                        StartCommand("SIZE " + epath);
                        response = ᜀ(0);
                        if (response.ip == 2)
                        {
                            fg = ᨔ.ᜁ;
                            fileSize = ᨔ.ᜁ;
                            length = ᡓ.ᜀ(response.RawResponse);
                        }
                        else if (response.Code == 500 || response.ip == 5 && response.InfoText.IndexOf("is not support") != -1)
                            fg = ᨔ.ᜀ;
                    }
                }
            }

            // The loop runs at most twice. Every branch either breaks or sets checkParentDirOnly,
            // and the second pass always takes the listing branch and breaks.
            if (fileSize == ᨔ.ᜂ || fileSize == ᨔ.ᜁ && modTime == ᨔ.ᜂ)
            {
                bool checkParentDirOnly = false;
                for (; ; )
                {
                    if (fg == ᨔ.ᜀ || checkParentDirOnly)
                    {
                        int index = remotePath.LastIndexOfAny(FileSystemPath.ᜁ);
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
                                    // ᜀ(2) throws unless the PWD reply is 2xx, so gz is only
                                    // cached from a successful reply.
                                    cwd = ᡓ.js(ᜀ(2).RawResponse);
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
                                    ᜀ(2);
                                    this.currentDirectory = dir;
                                }
                                else
                                    cwd = null;
                            }
                            // While fu is true, ᜄ, ᜎ and ProcessException return early, so the
                            // nested ListDirectory call does not wait for or release the lock this
                            // call already holds. The finally block always clears fu.
                            fu = true;
                            var list = (FtpFileInfoCollection)ListDirectory(new NameSearchCondition(name));

                            if (list.Count == 0)
                                fileSize = ᨔ.ᜀ;
                            else
                            {
                                fileSize = ᨔ.ᜁ;
                                var fi = list[0];
                                // From here on, modTime == ᨔ.ᜀ marks a directory: its length is
                                // forced to 0 and it is reported as FtpFileType.Directory.
                                modTime = fi.IsFile ? ᨔ.ᜁ : ᨔ.ᜀ;
                                length = fi.Length;
                            }
                        }
                        finally
                        {
                            if (cwd != null)
                            {

                                StartCommand(PathRelativeToProtectedRootForSetDirectory(cwd));
                                ᜀ(2);
                                this.currentDirectory = cwd;
                            }
                            fu = false;
                        }
                        break;
                    }
                    if (DirectoryExistsCore(remotePath))
                    {
                        // remotePath is a directory.
                        fileSize = ᨔ.ᜁ;
                        modTime = ᨔ.ᜀ;
                        break;
                    }
                    if (modTime == ᨔ.ᜀ)
                    {
                        fileSize = ᨔ.ᜀ;
                        break;
                    }
                    if (fileSize == ᨔ.ᜁ)
                    {
                        modTime = ᨔ.ᜁ;
                        break;
                    }
                    checkParentDirOnly = true;
                }
            }
            // null is returned only if some command actually got a reply. A ᨔ.ᜀ result with no
            // reply at all falls through to the exception below.
            if (fileSize == ᨔ.ᜀ && response != null)
                return null;
            if (fileSize != ᨔ.ᜁ || modTime == ᨔ.ᜂ)
                throw new FtpException("This FTP file system does not support necessary commands to determine whether this FTP item exists or not.", FtpExceptionStatus.OperationFailed);
            if (modTime == ᨔ.ᜀ)
                length = 0;
            // TrimEnd makes "/a/dir/" yield the name "dir" instead of an empty string.
            return new FtpFileInfo(this, remotePath
                , System.IO.Path.GetFileName(remotePath.TrimEnd(FileSystemPath.ᜁ))
                , length, (modTime == ᨔ.ᜀ ? FtpFileType.Directory : FtpFileType.File)
                , timeStamp, null, null, null, null);
        }

        void ᜇ()
        {
            if (fd == a.ᜂ)
            {
                StartCommand("MDTM .");
                FtpResponse response = ᜀ(0);
                if (response.ip == 2)
                    fd = a.ᜁ;
                else if (response.Code == 500 || response.InfoText.IndexOf("not supported") != -1 && response.ip == 5)
                    fd = a.ᜃ;
                else if (response.Code == 550)
                    fd = a.ᜀ;
            }
        }
        void ᜆ()
        {
            if (ff == a.ᜂ)
            {
                StartCommand("SIZE .");
                FtpResponse response = ᜀ(0);
                if (response.ip == 2)
                    ff = a.ᜁ;
                else if (response.Code == 500 || response.InfoText.IndexOf("not supported") != -1 && response.ip == 5)
                    ff = a.ᜃ;
                else if (response.Code == 550)
                    ff = a.ᜀ;
            }
        }
        /// <summary>
        /// Runs under gr and returns all per-connection state to its initial values. The probe
        /// flags go back to a.ᜂ or ᨔ.ᜂ so the next connection probes again, and gi goes back to ᨔ.ᜂ
        /// so PBSZ/PROT are sent again.
        /// </summary>
        private void ᜅ()
        {
            lock (gr)
            {
                fi = null;
                fc = null;
                fx = false;
                et = false;
                this.gt = 0;
                this.connected = false;
                this.fq = null;
                this.loggedIn = false;
                this.featuresLoaded = false;
                serverFeatures = (FtpFeature)global::h.ᜀ;
                this.transferType = FtpTransferType.Binary;
                this.currentTransferType = -1;
                this.m_transferMode = FtpTransferMode.Stream;
                this.transferMode = FtpTransferMode.Stream;
                ftpProxy = null;
                this.featureList = null;
                ey = null;
                gc = 0;
                gb = 0;
                this.serverType = ServerType.Unknown;
                this.serverVersion = 0;
                ff = a.ᜂ;
                fg = ᨔ.ᜂ;
                fd = a.ᜂ;
                fe = ᨔ.ᜂ;
                this.serverName = null;
                gh = false;
                gi = ᨔ.ᜂ;
                ge = null;
                gv = global::j.ᜀ;
                go = null;
                securityMode = SecurityMode.None;
                this.validUser = null;
                this.port = 0;
                this.currentDirectory = null;
            }
        }

        private static bool ᜀ(IPAddress A_0)
        {
            // Check if the address is an IPv4 address.
            if (A_0.AddressFamily != AddressFamily.InterNetwork)
                return false;

            // Get bytes of the address.
            byte[] addressBytes = A_0.GetAddressBytes();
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
        /// Polls jw() under gr every 1 ms, sleeping outside the lock so the current holder can
        /// release it. Throws if the object is disposed while waiting. fx records that this caller
        /// holds the lock until ᜎ clears it.
        /// </summary>
        void ᜄ()
        {
            if (this.fu)
                return;
            while (true)
            {
                lock (gr)
                {
                    if (this.state == RemoteFileSystemState.Disposed)
                        throw new System.ObjectDisposedException("Ftp", "Ftp object was disposed.");
                    if (CheckNotBusy())
                    {
                        this.fx = true;
                        break;
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
        }

        internal void ᜀ(System.Diagnostics.TraceEventType A_0, ᬓ A_1, string A_2)
        {
            XTrace.WriteLine(null, this, A_0, UniqueId, A_2, A_1.ToString());
        }
        internal void ᜀ(System.Diagnostics.TraceEventType A_0, ᬓ A_1, string A_2, params object[] A_3)
        {
            XTrace.WriteLine(null, this, A_0, A_1.ToString(), UniqueId, A_2, A_3);
        }
        internal void ᜀ(System.Diagnostics.TraceEventType A_0, ᬓ A_1, string A_2, byte[] A_3, int A_4, int A_5)
        {
            XTrace.WriteLine(null, this, A_0, UniqueId, A_2, A_1.ToString(), A_3, A_4, A_5);
        }

        private void ᜃ()
        {
            // Sent only to Tumbleweed servers after AUTH has succeeded (gh is set at the end of
            // the AUTH routine). Any reply code is accepted.
            if ( this.serverType != ServerType.Tumbleweed || !this.gh)
                return;

            var syn = fi.ᜀ();
            if (syn == null || syn.ᜀ() == null)
                return;
            StartCommand("SITE AUTH");
            ᜀ(0);
        }

        void ᜀ(EndPoint A_0)
        {
            // Only IP endpoints can be formatted into the command, and the reply must be 2xx.
            var x = A_0 as IPEndPoint;
            if (x == null)
                throw new FtpException("The FTP control channel is running over a non-TCP socket.", FtpExceptionStatus.OperationFailed);
            string command = ᡓ.ᜀ((EndPoint)x);
            StartCommand(command);
            ᜀ(2);
        }

        void kd(string A_0)
        {
            if ( this.fe == ᨔ.ᜀ)
                return;
            this.StartCommand("PRET " + A_0);
            FtpResponse response = ᜀ(0);
            if (response.ip != 2)
            {
                if (response.ip == 5)
                    this.fe = ᨔ.ᜀ;
                throw new FtpException(response);
            }
            this.fe = ᨔ.ᜁ;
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
            if (this.fu)
                return x;
            this.ᜀ(System.Diagnostics.TraceEventType.Error, ᬓ.Info, x.Message);
            if (this.state == RemoteFileSystemState.Disposed && !(x is ObjectDisposedException))
                throw new FtpException("Ftp object was disposed while an operation was in progress.", x, FtpExceptionStatus.OperationFailed);
            return x;
        }

        /// <summary>
        /// Only for WsFtp, and only when the path has a space or quote. "a b" becomes "\"a b\"",
        /// and x"y becomes "\"x\"\"y\"" with the inner quote doubled.
        /// </summary>
        string ke(string A_0)
        {
            if (A_0 !=null && ServerType == ServerType.WsFtp)
                if (A_0.IndexOf(' ') >= 0 || A_0.IndexOf('\"') >= 0)
                    return "\"" + A_0.Replace("\"", "\"\"") + "\"";
            return A_0;
        }

        /// <summary>
        /// Gets a response to the current command.
        /// </summary>
        internal FtpResponse ᜀ(int A_0)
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
                jz();
                while (true)
                {
                    response = this.fi.jl();
                    if (response != null)
                    {
                        if (response.ip != 1)
                        {
                            if (response.ip == 3)
                                ᜀ(RemoteFileSystemState.AwaitingCommand);
                            else
                                ᜀ(RemoteFileSystemState.Connected);
                        }
                        if (response.ip != A_0 && A_0 != 0)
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
                    ᜁ();
                throw;
            }
            catch (SocketException x)
            {
                // Close the data connection (if exists) and the control connection.
                ᜁ();
                throw new FtpException(x, FtpExceptionStatus.SocketError);
            }
        }
        void kf(string A_0)
        {
            ᜀ(System.Diagnostics.TraceEventType.Information, ᬓ.Command, A_0);
            OnCommandResponse(new CommandResponseEventArgs(A_0, null));
        }
        internal void kc(string A_0)
        {
            ᜀ(System.Diagnostics.TraceEventType.Information, ᬓ.Response, A_0);
            OnCommandResponse(new CommandResponseEventArgs(null, A_0));
        }
        /// <summary>
        /// The timestamp stays frozen while et is set. TickCount wraps around, and keep-alive code
        /// subtracts these values in unchecked int arithmetic, so int.MinValue + 5 minus
        /// (int.MaxValue - 10) still gives 16.
        /// </summary>
        internal int jz()
        {
            if (!et)
                this.gt = System.Environment.TickCount;
            return this.gt;
        }

        /// <summary>
        /// Starts the next file transfer from the specified position in bytes.
        /// </summary>
        void ᜀ(string A_0, long A_1)
        {
            // APPE never gets REST, and negative offsets become 0. REST 0 is sent only when fw is
            // non-zero: with fw = 100 and offset 0 "REST 0" is sent, with fw = 0 and offset 0
            // nothing is sent. The reply must be 3xx.
            if (!A_0.StartsWith("APPE"))
            {
                if (A_1 < 0)
                    A_1 = 0;
                if (this.restartOffset != A_1 || A_1 != 0)
                {
                    StartCommand("REST " + A_1);
                    ᜀ(3);
                    this.restartOffset = A_1;
                }
            }
        }

        /// <summary>
        /// Gets the current response from the server.
        /// </summary>
        internal FtpResponse ᜀ(bool A_0)
        {
            switch (this.state)
            {
                case RemoteFileSystemState.Connected:
                case RemoteFileSystemState.AwaitingData:
                    // The keep-alive command feature.
                    // This feature is exclusive: keep-alive command response <--> A result of other commands
                    if (this.gd.GetServerKeepAlive())
                    {
                        int now = System.Environment.TickCount;
                        // NOOP is sent when more than fv ticks have passed since gc. gb counts
                        // NOOP replies still expected, so they can be told apart from replies to
                        // real commands.
                        int count = now - this.gc;
                        if (count > this.fv)
                        {
                            this.kf("NOOP");
                            this.fi.ᜄ();
                            this.gc = now;
                            this.gb++;
                        }
                    }


                    // A_0 true checks with 0 and false with 1. null is returned when nothing is
                    // ready yet.
                    if (!this.fi.ᜁ(A_0 ? 0 : 1))
                        return null;

                    // Catches SocketException to detect a connection closed exception.
                    FtpResponse response;
                    try
                    {
                        response = this.fi.jl();
                    }
                    catch (FtpException x)
                    {
                        if (x.Status == FtpExceptionStatus.ConnectionClosed)
                            ᜁ();
                        throw;
                    }
                    catch (SocketException x1)
                    {
                        this.ᜁ();
                        throw new FtpException(x1, FtpExceptionStatus.SocketError);
                    }

                    // This check drops the response for the keep-alive command.
                    // When this feature is enabled, a response for the keep-alive command may be received in this class.
                    if (response != null && this.gd.GetServerKeepAlive())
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
                            // outstanding, and each discard lowers gb by one.
                            if (this.gb > 0)
                            {
                                this.gb--;
                                // The received response is the NOOP command response, throw it away.
                                response = null;
                            }
                        }
                    }

                    if (response != null)
                    {
                        switch (response.ip)
                        {
                            case 0x02:
                            case 0x04:
                            case 0x05:
                                this.ᜀ(RemoteFileSystemState.Connected);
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

        void ᜀ(global::ᮙ A_0, global::j A_1)
        {
            // A_1 is masked with j.ᜀ. With j.ᜀ a failed AUTH TLS is retried once as AUTH SSL, and
            // any other value throws on the first failure, so the loop runs at most twice.
            A_0 = (A_0 == null ? new global::ᮙ() : A_0.Clone());
            A_1 = A_1 & global::j.ᜀ;
            while (true)
            {
                if (A_1 == global::j.ᜁ)
                    this.StartCommand("AUTH SSL");
                else
                    this.StartCommand("AUTH TLS");
                FtpResponse response = this.ᜀ(0);
                if (response.ip == 2)
                    break;
                if (response.ip == 3)
                {
                    // ᜀ(int) has just moved the state to AwaitingCommand for the 3xx reply, so it
                    // is set back to Connected here.
                    this.ᜀ(RemoteFileSystemState.Connected);
                    break;
                }
                if (A_1 != global::j.ᜀ)
                    throw new FtpException(response);
                else
                    A_1 = global::j.ᜁ;
            }
            gv = (global::j)(A_1 == global::j.ᜁ ? 2 : 1);
            if (string.IsNullOrEmpty(A_0.TargetHost))
                A_0.TargetHost = this.serverName;

            this.fi.ᜀ(A_0);
            this.ge = A_0;
            // ᨔ.ᜂ never equals the value kl compares against, so the next transfer always sends
            // PBSZ and PROT after a new AUTH.
            this.gi = ᨔ.ᜂ;
            this.gh = true;
        }

        void ᜂ()
        {
            // When SSL/TLS is enabled, ABOR may cause the server's Abort and Quit.
            var b = true;
            // b stays true only when gd.GetSuppressTelnetInterrupt() is false, a proxy is configured, and the server is
            // neither FileZilla nor GlobalScape.
            if (this.gd.GetSuppressTelnetInterrupt())
                b = false;
            else if (m_ftpProxy.ProxyType == FtpProxyType.None)
                b = false;
            else if (this.serverType == ServerType.FileZilla || this.serverType == ServerType.GlobalScape)
                b = false;
            this.fi.ᜀ(b);
            this.kf("ABOR");
        }

        /// <summary>
        /// Setting the current state again does nothing and raises no event. From Disconnected only
        /// Connecting or Disposed are allowed, any change away from Disposed throws, and Sending
        /// requires Connected or AwaitingCommand. StateChanged fires after gp is updated.
        /// </summary>
        private void ᜀ(Quatezo.IO.RemoteFileSystemState A_0)
        {
            if (this.state != A_0)
            {
                Quatezo.IO.RemoteFileSystemState oldState = this.state;
                switch (oldState)
                {
                    case Quatezo.IO.RemoteFileSystemState.Disconnected:
                        switch (A_0)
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
                        switch (A_0)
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
                this.state = A_0;
                OnStateChanged(new Quatezo.IO.RemoteFileSystemStateChangedEventArgs(oldState, A_0));
            }
        }
        private void ᜀ(Quatezo.Net.FtpTransferMode A_0)
        {
            // Z falls back to Stream unless bit 256 is set in both gq and fo, and Block is used
            // only with MsFtp7. ew changes only on a 2xx reply, so a rejected MODE is sent again
            // on the next transfer.
            if (A_0 == Quatezo.Net.FtpTransferMode.ZlibCompressed && ((long)this.serverFeatures & (long)this.m_options & 256L) == 0L)
                A_0 = Quatezo.Net.FtpTransferMode.Stream;
            if (A_0 == Quatezo.Net.FtpTransferMode.Block && this.serverType != ServerType.MsFtp7)
                A_0 = Quatezo.Net.FtpTransferMode.Stream;
            if (this.transferMode != A_0)
            {
                char char_1;
                switch (A_0)
                {
                    case Quatezo.Net.FtpTransferMode.Stream:
                        char_1 = 'S';
                        break;
                    case Quatezo.Net.FtpTransferMode.ZlibCompressed:
                        char_1 = 'Z';
                        break;
                    case Quatezo.Net.FtpTransferMode.Block:
                        char_1 = 'B';
                        break;

                    default:
                        throw new System.ArgumentOutOfRangeException("transferMode", A_0, "Argument is out of range of valid values.");
                }
                this.StartCommand("MODE " + char_1);
                if (this.ᜀ(0).ip == 0x02)
                    this.transferMode = A_0;
            }
        }

        private void ᜀ(bool A_0, bool A_1, Quatezo.IO.TransferState A_2, string A_3, System.IO.Stream A_4, Quatezo.IO.FileSystem A_5, string A_6, long A_7, long A_8, long A_9, System.IO.Stream A_10)
        {
            // The progress event fires only when the state changes, and A_1 false records the
            // state without raising it. A_0 swaps the source and destination sides and the order
            // of A_7 and A_8.
            if (this.transferState != A_2)
            {
                lock (gr)
                {
                    this.transferState = A_2;
                }
                if (A_1)
                {
                    Quatezo.IO.FileSystemProgressEventArgs e;
                    if (A_0)
                        e = new Quatezo.IO.FileSystemProgressEventArgs(null, A_2, 0, 0, this, A_3, null, A_5, A_6, null, A_4, A_7, A_8, A_9, A_10);
                    else
                        e = new Quatezo.IO.FileSystemProgressEventArgs(null, A_2, 0, 0, A_5, A_6, null, this, A_3, null, A_4, A_8, A_7, A_9, A_10);
                    this.OnProgress(e);
                }
            }
        }

        private void ᜀ(Quatezo.Net.FtpTransferType A_0)
        {
            char char_1;
            switch (A_0)
            {
                case Quatezo.Net.FtpTransferType.Ascii:
                    char_1 = 'A';
                    break;
                case Quatezo.Net.FtpTransferType.Binary:
                    char_1 = 'I';
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException("transferType", A_0, "Argument is out of range of valid values.");
            }
            this.StartCommand("TYPE " + char_1);
            this.ᜀ(2);
            // Reached only after a 2xx reply, because ᜀ(2) throws otherwise.
            this.currentTransferType = (int)A_0;
        }
        private void ᜁ()
        {
            var sock = this.fi;
            if (sock != null)
            {
                sock.Dispose();
            }

            var dtc = this.fj;
            if (dtc != null)
            {
                dtc.ᜃ();
            }

            // Clears the transfer state without raising a progress event.
            this.ᜀ(false, false, Quatezo.IO.TransferState.None, null, null, null, null, 0, 0, 0, null);


            // After Dispose the state stays Disposed. A Disconnected transition from there would
            // throw.
            if (this.state != Quatezo.IO.RemoteFileSystemState.Disposed)
            {
                ᜀ(Quatezo.IO.RemoteFileSystemState.Disconnected);
                ᜅ();
            }
        }

        System.Net.EndPoint ka()
        {
            string command = "PASV";
            var ipep = this.fi.ᜀ().ᜁ() as System.Net.IPEndPoint;
            // EPSV is used when the control connection is not IPv4, because a PASV reply can only
            // carry an IPv4 address.
            if (ipep != null && ipep.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                command = "EPSV";
            StartCommand(command);
            var response = ᜀ(2);

            // A vendor's Windows CE based server did not send a PASV command response immediately.
            if (this.serverType == ServerType.EdiPubnet && this.fi.ᜁ(500000))
            {
                // Set directly because the first reply already moved the state out of
                // AwaitingData, which ᜀ(int) requires.
                this.state = RemoteFileSystemState.AwaitingData;
                ᜀ(2);
            }

            System.Net.IPEndPoint ep = ᡓ.ᜀ(ipep, command, response.RawResponse);
            if (ipep != null && ipep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && this.ftpProxy.ProxyType == FtpProxyType.None)
            {
                // When the address contained in the PASV message response, try to convert it.
                bool convert = this.gd.ᜍ();
                if (!convert && !this.gd.ᜀ())
                {
                    convert = (!ᜀ(ipep.Address) && ᜀ(ep.Address));
                }
                if (convert)
                    return new System.Net.IPEndPoint(ipep.Address, ep.Port);
            }
            return ep;
        }

        private void ᜀ(bool A_0, string A_1, global::d A_2, FileSystem A_3, string A_4, long A_5, long A_6, TransferState A_7, string A_8, Stream A_9, long A_10, Stream A_11)
        {
            this.ᜀ(System.Diagnostics.TraceEventType.Verbose, ᬓ.Info, "Data transfer started.");

            // The server requires to be PROTected before the command PASV.
            if (gh)
                kl(gj);
            FtpTransferType transferType;
            bool recerror;
            // Listings always use ASCII type and pass false as A_1, so they never raise progress
            // events.
            if (A_1 != null && (A_1.StartsWith("LIST", StringComparison.InvariantCultureIgnoreCase) || A_1.StartsWith("MLSD", StringComparison.InvariantCultureIgnoreCase) || A_1.StartsWith("NLST", StringComparison.InvariantCultureIgnoreCase)))
            {
                transferType = FtpTransferType.Ascii;
                recerror = false;
            }
            else
            {
                transferType = this.transferType;
                recerror = true;
            }
            if ((int)transferType != this.currentTransferType)
                this.ᜀ(transferType);
            if (this.m_transferMode != this.transferMode)
                this.ᜀ(this.m_transferMode);

            bool pasv = A_2.ᜀ(this.transferMode, proxy, this.gi);

            try
            {
                FtpResponse response;

                // In this branch no PASV or PORT is sent, only REST and the command itself.
                if (pasv)
                {
                    ᜀ(A_1, A_5);

                    this.ᜀ(A_0, recerror, A_7, A_8, A_9, A_3, A_4, A_5, A_6, A_10, A_11);

                    StartCommand(A_1);
                    response = ᜀ(0);
                    if (response.ip != 1 && response.ip != 2)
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
                        if (((long)this.serverFeatures & (long)this.m_options & 8L) != 0L)
                            kd(A_1);
                        // When using proxy, start connecting.
                        System.Net.EndPoint dc_ep;
                        dc_ep = ka();


                        ᜀ(A_1, A_5);


                        // Accepts the data connection.
                        A_2.ᜀ(dc_ep);
                        this.ᜀ(A_0, recerror, A_7, A_8, A_9, A_3, A_4, A_5, A_6, A_10, A_11);
                        if (gi == ᨔ.ᜁ)
                        {
                            if (isXfb)
                                A_2.ᜀ(this.ge, this.go, this.gd, A_7);
                        }
                        StartCommand(A_1);
                        response = ᜀ(0);
                        if (response.ip != 1 && response.ip != 2)
                            throw new FtpException(response);
                    }
                    else
                    {
                        // Gets a data port for active mode.
                        System.Net.EndPoint me_ep = A_2.ᜀ(this.fi.ᜀ());
                        this.ᜀ(me_ep);
                        ᜀ(A_1, A_5);
                        StartCommand(A_1);

                        try
                        {
                            response = ᜀ(0);
                        }
                        catch (FtpException x)
                        {
                            if (x.Status == FtpExceptionStatus.Timeout)
                                throw new FtpException("No response received from the server. The server was probably unable to establish the active mode data connection.", x, x.Status);
                            throw new FtpException(x);
                        }
                        if (response.ip != 1 && response.ip != 2)
                            throw new FtpException(response);

                        // We need to avoid a periodical ABOR command while connecting to the server.
                        this.jz();
                        // After PORT, REST and the command, a non-2xx final reply arriving before
                        // the server connects cancels the pending accept and throws.
                        System.IAsyncResult acceptMyEndPointAsyncResult = A_2.jn();

                        // Waiting for the server to connect to the data port, while receives a response from the server.
                        while (!acceptMyEndPointAsyncResult.IsCompleted)
                        {
                            if (response.ip == 1 && this.fi.ᜁ(1))
                            {
                                response = ᜀ(0);
                                if (response.ip != 2)
                                {
                                    A_2.ᜀ(acceptMyEndPointAsyncResult,true);
                                    throw new FtpException(response);
                                }
                            }
                            CheckTimeout();
                            Thread.Sleep(1);
                        }
                        A_2.ᜀ(acceptMyEndPointAsyncResult, false);
                        this.ᜀ(A_0, recerror, A_7, A_8, A_9, A_3, A_4, A_5, A_6, A_10, A_11);
                    }
                    if (gi == ᨔ.ᜁ)
                    {
                        if (!isXfb || !this.m_passive)
                        {
                            try
                            {
                                // The TLS handshake on the data channel runs only after the data
                                // connection exists. For Xfb servers using gf it already ran
                                // before the command was sent.
                                A_2.ᜀ(this.ge, this.go, this.gd, A_7);
                            }
                            catch (SecureSocketException x)
                            {
                                // Closed the connection by the server accidentally.
                                if (this.fi.ᜁ(1000))
                                {
                                    response = this.ᜀ(0);
                                    if (response.ip == 4 || response.ip == 5)
                                        throw new FtpException(response);
                                }
                                throw new FtpException("The server has closed the connection.", x, FtpExceptionStatus.ConnectionClosed);
                            }
                        }
                    }
                }
                // NOOP replies still expected are forgotten, and the idle timer restarts from the
                // start of the transfer.
                this.gb = 0;
                gc = System.Environment.TickCount;
                A_2.ᜀ(response);
            }
            catch (Exception x)
            {
                this.ᜀ(System.Diagnostics.TraceEventType.Verbose, ᬓ.Info, "An error has encountered: {0}", x.Message);
                // Any failure clears the progress state and closes the data connection before
                // rethrowing.
                this.ᜀ(false, false, TransferState.None, null, null, null, null, 0, 0, 0, null);

                A_2.ᜃ();
                throw;
            }
        }

        void kl(bool A_0)
        {
            // Nothing is sent when gi already matches. A failed PBSZ is tolerated when gv is j.ᜁ
            // or the mode is Explicit, and a failed PROT only in Explicit mode. gi is updated even
            // when a failure was tolerated.
            var cbs = A_0 ? global::ᨔ.ᜁ : global::ᨔ.ᜀ;
            if (cbs == this.gi)
                return;
            StartCommand("PBSZ 0");
            var response = ᜀ(0);
            if (this.gv != global::j.ᜁ && this.securityMode != SecurityMode.Explicit && response.ip != 2)
                throw new FtpException(response);
            if (A_0)
                StartCommand("PROT P");
            else
                StartCommand("PROT C");
            response = ᜀ(0);
            if (this.securityMode != SecurityMode.Explicit && response.ip != 2)
                throw new FtpException(response);
            this.gi = cbs;
        }

        internal void ᜎ()
        {
            if (this.fu)
                return;
            lock (this.gr)
            {
                // Releasing without holding the lock throws only while connected. fx and et are
                // both cleared on release.
                if (!this.fx && this.state != RemoteFileSystemState.Disconnected && this.state != RemoteFileSystemState.Disposed)
                {
                    this.ᜀ(System.Diagnostics.TraceEventType.Error, ᬓ.Info, "Ftp object is not locked.");
                    throw new System.InvalidOperationException("Ftp object is not locked.");
                }
                this.fx = false;
                et = false;
            }
        }

    }
}
