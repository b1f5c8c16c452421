using System;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using Quatezo.IO;

namespace Quatezo.Net
{
	public partial class Ftp : Quatezo.IO.FileSystem, Quatezo.IO.IRemoteFileSystem
	{
		#region Initialization

		/// <summary>
		/// Connects to the FTP server using the server address, the port number and optionally the security mode given in the parameter list.
		/// </summary>
		public void Connect(object[] parameters)
		{
			// This object[] overload exists for generic callers. Item 0 must be a string host,
			// item 1 a boxed int port, and item 2 an optional SecurityMode. A cast failure is
			// reported as an ArgumentException, not an InvalidCastException.
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}
			if (parameters.Length < 2 || parameters.Length > 3)
			{
				throw new ArgumentException("First item must be server address, the second item must be port number and the third parameter can optionally be the security mode.", "parameters");
			}

			string serverName;
			int serverPort;
			SecurityMode securityMode;

			try
			{
				serverName = (string)parameters[0];
				serverPort = (int)parameters[1];
				// When only two items are given, the security mode defaults to None.
				securityMode = parameters.Length > 2 ? (SecurityMode)parameters[2] : SecurityMode.None;
			}
			catch
			{
				throw new ArgumentException("First item must be server address, the second item must be port number and the third parameter can optionally be the security mode.", "parameters");
			}

			this.Connect(serverName, serverPort, securityMode);
		}

		internal string Connect(string serverName, int serverPort, global::SslParameters sslParameters, SecurityMode securityMode)
		{
			#region Parameter validation

			if (serverName == null)
			{
				throw new ArgumentNullException("serverName", "Hostname cannot be null.");
			}
			serverName = serverName.Trim();
			if (serverName.Length == 0)
			{
				throw new ArgumentException("Hostname cannot be empty.", "serverName");
			}

			if (serverName.StartsWith("ftp://"))
			{
				Uri ftpUri = null;

				try{ ftpUri = new Uri(serverName); }
				catch{ ftpUri = null; }

				if (ftpUri != null)
				{
					if (ftpUri.Port != Ftp.DefaultPort && ftpUri.Port != serverPort)
					{
						if (serverPort != Ftp.DefaultPort)
						{
							throw new InvalidOperationException("Two different server ports specified.");
						}
						serverPort = ftpUri.Port;
					}

					serverName = ftpUri.Host;
				}
			}

			if (!HostnameHelper.IsValidHostname(serverName))
			{
				throw new ArgumentException("Hostname is invalid.", "serverName");
			}
			if (serverPort < 1 || serverPort > 65535)
			{
				throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");
			}

			#endregion

			// Any background worker is stopped before the connection state is replaced.
			TerminateWorkingThread();
			
			// The normalized host, port and mode are stored for later use, before the connection
			// attempt can fail.
			this.connectParams = new object[]{serverName, serverPort, securityMode};

			try
			{
				try
				{
					// The operation slot released by EndOperation at the end; a failure closes the connection,
					// and the reset there clears the slot.
					this.BeginOperation();

					#region Setup proxy

					// The object-wide FTP proxy is skipped when it bypasses this host. In that
					// case an empty FtpProxy is used. The socket-level proxy is made anew from the
					// effective one on every connect: null for None and the FTP-level types.
					if(m_ftpProxy.IsBypassed(serverName, serverPort))
					{
						this.ftpProxy = new FtpProxy();
					}
					else
					{
						this.ftpProxy = m_ftpProxy;
					}
					this.proxy = this.ftpProxy.CreateProxyInfo(new ProxyConnectOptions());

					// SITE, USER and OPEN proxies send their routing commands over the plain
					// control channel. Because of that, they are refused for any secured mode.
					if(securityMode != SecurityMode.None)
					{
						switch(this.ftpProxy.ProxyType)
						{
							case FtpProxyType.Site:
							case FtpProxyType.User:
							case FtpProxyType.Open:
								throw new InvalidOperationException("Invalid operation. TLS/SSL cannot be used with FTP proxy.");
						}
					}

					#endregion

					SetState(RemoteFileSystemState.Connecting);

					string proxyDescription;
					if(this.proxy != null)
					{
						proxyDescription = this.proxy.ToString();
					}
					else
					{
						proxyDescription = m_ftpProxy.ToString();
					}

					WriteTrace(TraceEventType.Information, TraceCategory.Info, "Connecting to {0}:{1} through proxy {4} [{2} v{3} (Evaluation Version)].", serverName, serverPort, "UltimateFtp", this.GetType().Assembly.GetName().Version, proxyDescription);

					// A SITE, USER or OPEN proxy is an FTP server itself: the control connection goes to it.
					bool ftpLevelProxy = this.proxy == null && this.ftpProxy.ProxyType != FtpProxyType.None;
					this.controlConnection = new TcpConnection(this, this.proxy, ftpLevelProxy ? this.ftpProxy.Server : serverName, ftpLevelProxy ? this.ftpProxy.Port : serverPort);

					this.serverName = serverName;
					this.port = serverPort;

					// In implicit mode, TLS starts before the server says anything. The
					// SslParameters are cloned so that filling in TargetHost never changes the
					// caller's object.
					if (securityMode == SecurityMode.Implicit)
					{
						sslParameters = sslParameters != null? sslParameters.Clone(): new global::SslParameters();
						if (string.IsNullOrEmpty(sslParameters.TargetHost))
						{
							sslParameters.TargetHost = this.serverName;
						}
						try
						{
							this.controlConnection.StartTls(sslParameters);
						}
						catch (SecureSocketException exception)
						{
							// If the handshake fails, the raw bytes the server sent are examined
							// to tell the user what went wrong. A line starting "SSH-" means an
							// SSH server. Three digits followed by a space or a dash is the start
							// of a plain FTP reply line, which means the wrong security mode was
							// chosen.
							string data = exception.GetData(null) as string;
							if (data != null)
							{
								#region SSH
								if (data.StartsWith("SSH-"))
								{
									throw new FtpException("You are trying to connect to an SSH server that is not supported by UltimateFtp. Please use UltimateSftp or UltimateSshShellTelnet instead. It is available at http://www.vendor.example/component/sftp.net/", exception, FtpExceptionStatus.InvalidResponse);
								}
								#endregion
								#region FTP
								// This indexes characters 0 to 3 and assumes the data has at least
								// four characters.
								if (char.IsNumber(data[0]) && char.IsNumber(data[1]) && char.IsNumber(data[2]))
								{
									if (data[3] == ' ' || data[3] == '-')
									{
										throw new FtpException("You are trying to connect to an ordinary FTP or explicitly secured FTP/SSL server using the Implicit FTP/SSL mode. Please use Explicit security mode instead.", exception, FtpExceptionStatus.InvalidResponse);
									}
								}
								#endregion
							}
							//no known error returned by the server
							throw new SecureSocketException(exception.Message, exception);
						}
						// Only the implicit path marks the connection as secured at this point. In
						// explicit mode the securityMode field is set only after AUTH succeeds
						// further below.
						this.authKind = global::AuthKind.TlsOrSsl;
						this.sslParameters = sslParameters;
						this.connectionSecured = true;
						this.securityMode = securityMode;

						this.connected = true;
					}

					this.SetState(RemoteFileSystemState.AwaitingData);

					#region Read welcome message

					FtpResponse response;
					try
					{
						response = this.ReceiveResponse(0);
					}
					catch (FtpException ex)
					{
						// A timeout while waiting for the welcome message usually means the
						// security mode is wrong, for example implicit TLS expected by the server
						// but a plain connection used here. The message is rewritten to say so.
						if (ex.Status == FtpExceptionStatus.Timeout)
						{
							throw new FtpException("No welcome message received within the allowed time. It is possible that you have tried to connect to the server with wrong security settings, be sure that the server is an ordinary FTP or explicitly secured FTP/SSL server and your security settings are correct.", ex, FtpExceptionStatus.Timeout);
						}
						throw new FtpException(ex);
					}

					#endregion

					// These hold proxy login suffixes, not the user's credentials. They must be
					// reset here so that Authenticate adds only what this connection's proxy
					// needs.
					this.userName = "";
					this.password = "";

					// The type is captured before this.ftpProxy is replaced in the branches below.
					// Each proxy branch resets ftpProxy to an empty proxy that keeps only this
					// type.
					FtpProxyType type = this.ftpProxy.ProxyType;
					// Proxy commands address the target as "host:port" only when the port is not
					// the default, for example "SITE example.org:2121".
					if (serverPort != Ftp.DefaultPort)
					{
						serverName = serverName + ":" + serverPort;
					}
					// This is the welcome text of the first host reached, which may be the proxy.
					// The detection below uses response.RawResponse again, because the SITE and
					// OPEN branches have replaced it with the target's reply.
					string rawResponse = response.RawResponse;

					switch(type)
					{
						#region Site
						case FtpProxyType.Site:
							this.StartCommand("SITE " + serverName);
							response = this.ReceiveResponse(0);
				
							this.ftpProxy = new FtpProxy();
							this.ftpProxy.ProxyType = type;

							break;
						#endregion
						#region User
						case FtpProxyType.User:
							this.userName = "@" + serverName;

							if (!string.IsNullOrEmpty(this.ftpProxy.UserName))
							{
								// Blue Coat expects the proxy user after the target host,
								// separated by a space. Other USER proxies get "@proxyUser@host"
								// and, if there is a password, "@proxyPassword". Both are attached
								// later in Authenticate.
								if (rawResponse.IndexOf("Blue Coat") != -1)
								{
									this.serverType = ServerType.BlueCoat;
								}

								if (this.serverType == ServerType.BlueCoat)
								{
									this.userName = "@" + serverName + " " + this.ftpProxy.UserName;
								}
								else
								{

									this.userName = "@" + ftpProxy.UserName + this.userName;

									if (!string.IsNullOrEmpty(this.ftpProxy.Password))
									{
										this.password = "@" + ftpProxy.Password;
									}
								}
							}

							this.ftpProxy = new FtpProxy();
							this.ftpProxy.ProxyType = type;
							break;
						#endregion
						#region Open
						case FtpProxyType.Open:
							this.StartCommand("OPEN " + serverName);
							response = this.ReceiveResponse(0);
				
							this.ftpProxy = new FtpProxy();
							this.ftpProxy.ProxyType = type;
							break;
						#endregion
						#region Other
						default:
							bool hostCommand = true;

							if (rawResponse != null)
							{
								if (rawResponse.IndexOf("Microsoft FTP Service (Version 5.0)") >= 0)
								{
									this.serverType = ServerType.MsFtp5;
								}
								else if (rawResponse.IndexOf("ICC FTP Service") >= 0)
								{
									hostCommand = false;
								}
							}

							// An early feature query is made only in implicit mode, and not when
							// the banner identifies an ICC FTP Service. Otherwise the feature list
							// is first read after login.
							if (securityMode != SecurityMode.Implicit)
							{
								hostCommand = false;
							}

							if (hostCommand)
							{
								this.LoadFeatures();
							}

							// The proxy is cloned so that later changes to the shared
							// m_ftpProxy do not affect this connection.
							this.ftpProxy = this.ftpProxy.Copy();
							break;
						#endregion
					}

					// The server is identified by matching substrings of the banner, in this fixed
					// order. The specific "Version 5.0" and "7.0" checks must come before the
					// general "Microsoft FTP Service" check, or they would never match.
					rawResponse = response.RawResponse;
					if (rawResponse != null)
					{
						if (rawResponse.IndexOf("Microsoft FTP Service (Version 5.0)") >= 0)
						{
							this.serverType = ServerType.MsFtp5;
						}
						else if (rawResponse.IndexOf("Microsoft FTP Service (Version 7.0)") >= 0)
						{
							this.serverType = ServerType.MsFtp5;
						}
						else if (rawResponse.IndexOf("Microsoft FTP Service") >= 0)
						{
							this.serverType = ServerType.MsFtp;
						}
						else if (rawResponse.IndexOf("GlobalSCAPE") >= 0)
						{
							this.serverType = ServerType.GlobalScape;
						}
						else if (rawResponse.IndexOf("WS_FTP") >= 0)
						{
							this.serverType = ServerType.WsFtp;
						}
						else if (rawResponse.IndexOf("XFB Gateway") >= 0)
						{
							this.serverType = ServerType.Xfb;
						}
						else if (rawResponse.IndexOf("zFTPServer") >= 0)
						{
							this.serverType = ServerType.Zftp;
						}
						else if (rawResponse.IndexOf("Serv-U") >= 0)
						{
							this.serverType = ServerType.Servu;
						}
						else if (rawResponse.IndexOf("SecureTransport") >= 0)
						{
							this.serverType = ServerType.Tumbleweed;
						}
						else if (rawResponse.IndexOf("VShell") >= 0)
						{
							this.serverType = ServerType.VShell;
						}
						else if (rawResponse.IndexOf("Cerberus") >= 0)
						{
							this.serverType = ServerType.Cerberus;
						}
						else if (rawResponse.IndexOf("Gene6") >= 0)
						{
							this.serverType = ServerType.Gene6;
							// Gene6 banners containing "v3.0" or "v3.1" set the version to 30. Any
							// other Gene6 version leaves serverVersion unchanged.
							if (rawResponse.IndexOf("v3.0") >= 0 || rawResponse.IndexOf("v3.1") >= 0)
							{
								this.serverVersion = 30;
							}
						}
						else if (rawResponse.IndexOf("vsFTPd") >= 0)
						{
							this.serverType = ServerType.VsFtpd;
							if (rawResponse.IndexOf("vsFTPd 1.") >= 0)
							{
								this.serverVersion = 10;
							}
							else if (rawResponse.IndexOf("vsFTPd 2.0") >= 0)
							{
								this.serverVersion = 20;
							}
							else
							{
								this.serverVersion = Ftp.DefaultPort;
							}
						}
						else if (rawResponse.IndexOf("IBM FTP CS") >= 0)
						{
							this.serverType = ServerType.IbmFtp;
						}
					}

					// HOST is sent only when the Host flag is set in both support masks. In
					// practice this means it follows the early feature query made in implicit
					// mode.
					if (((FtpSupport)this.serverFeatures & (FtpSupport)this.m_options & FtpSupport.Host) != 0)
					{
						this.StartCommand("HOST " + serverName);
						this.ReceiveResponse(0);
					}

					// This flag is set only after the banner and the proxy steps have completed.
					this.connected = true;

					if (securityMode == SecurityMode.Explicit)
					{
						// Explicit TLS is negotiated after the banner and before the data channel
						// is set up. The protocol choice decides which handshake state is
						// requested.
						this.SecureControlConnection(sslParameters, sslParameters.SecurityProtocol == SslProtocolType.PctOrSsl? global::AuthKind.TlsOrSsl: (global::AuthKind)1);
						this.securityMode = securityMode;
					}

					// The data channel is initialized last, once the control channel's security is
					// final.
					this.SendTumbleweedSiteAuth();

					this.EndOperation();

					return rawResponse;
				}
				catch (SocketException exception)
				{
					// Every failure closes the TCP connection before it is rethrown, so a failed
					// Connect never leaves a half-open control channel. Socket and proxy errors
					// are converted to FtpException with a matching status.
					this.DropConnection();
					throw new FtpException(exception, FtpExceptionStatus.SocketError);
				}
				catch (ProxySocketException exception)
				{
					this.DropConnection();
					FtpExceptionStatus status;
					switch (exception.Status)
					{
						case ProxySocketExceptionStatus.ConnectionFailed:
							status = FtpExceptionStatus.ConnectionFailed;
							break;
						case ProxySocketExceptionStatus.ConnectionClosed:
							status = FtpExceptionStatus.ConnectionClosed;
							break;
						case ProxySocketExceptionStatus.UnknownHost:
							status = FtpExceptionStatus.UnknownHost;
							break;
						default:
							status = FtpExceptionStatus.SocketError;
							break;
					}
					throw new FtpException(exception.Message, exception, status);
				}
				catch (SecureSocketException exception)
				{
					this.DropConnection();
					throw new SecureSocketException(exception.Message, exception);
				}
				catch
				{
					this.DropConnection();
					throw;
				}
			}
			catch (Exception exception)
			{
				// Exceptions from the parameter checks are raised before this try block, so they
				// do not reach ProcessException. Everything after that point does.
				ProcessException(exception);
				throw;
			}
		}

		#endregion

		#region CreateDirectory

		/// <summary>Creates the directory specified by the <paramref name="remotePath"/> parameter.</summary>
		/// <param name="remotePath"> The path to the directory to create.</param>
		/// <exception cref="Quatezo.Net.FtpException">Failed to create the directory.</exception>
		/// <exception cref="System.NotSupportedException">The object is not ready to issue an FTP command.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		public override void CreateDirectory(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

			TerminateWorkingThread();
			try
			{
				BeginOperation();

				// The path is formatted for the server before MKD is sent.
				CreateDirectoryCore(ResolvePath(remotePath));
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}
			finally
			{
				EndOperation();
			}
		}

		#endregion

		#region DeleteFile
		/// <summary>Deletes the specified file on the server.</summary>
		///<exception cref="Quatezo.Net.FtpException">Failed to delete the file.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		public override void DeleteFile(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			// DELE is sent with the path exactly as given. Unlike CreateDirectory, the path is not
			// formatted first.
			this.ExecuteCommand("DELE " + remotePath);
		}

		#endregion

		#region DirectoryExists

		///<summary>
		/// Determines whether the given path refers to an existing directory on the server.
		///</summary>
		///<returns><c>true</c> if path refers to an existing directory; <c>false</c> otherwise.</returns>
		///
		///<exception cref="Quatezo.Net.FtpException">Failed to obtain the directory information.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		public override bool DirectoryExists(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

			TerminateWorkingThread();
			try
			{
				BeginOperation();

				return this.DirectoryExistsCore(remotePath);
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}
			finally
			{
				EndOperation();
			}
		}

		#endregion

		#region Disconnect

		/// <summary>Closes the connection to the FTP server.</summary>
		///<exception cref="Quatezo.Net.FtpException">The request timed out.</exception>
		///<exception cref="System.ObjectDisposedException">The object is disposed.</exception>
		public void Disconnect()
		{
			TerminateWorkingThread();

			try
			{
				// Disconnecting an offline object only ends the operation, and no command is sent.
				if (state == RemoteFileSystemState.Disconnected)
				{
					EndOperation();
					return;
				}

				// if not connected, don't bother...
				try
				{

					// QUIT is sent only when the control channel is idle or reading a response.
					// Errors from QUIT are ignored, because the socket is closed in any case.
					if (state == RemoteFileSystemState.Connected || state == RemoteFileSystemState.AwaitingCommand)
					{
						this.StartCommand("QUIT");
						this.ReceiveResponse(0);
					}
				}
				catch (InvalidOperationException)
				{
				}
				catch (FtpException)
				{
				}
				catch (SecureSocketException)
				{
				}
				finally
				{
					this.DropConnection();
				}
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}
		}
		#endregion

		#region FileExists
		/// <summary>
		/// Returns a value indicating whether a file at the specified remote path exists.
		/// </summary>
		/// <param name="remotePath"> The remote path to the file.</param>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		/// <returns>true if the file exists and false otherwise.</returns>
		public override bool FileExists(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			// "." and "/" always refer to directories, so they are reported as non-files without
			// contacting the server.
			if (remotePath == "." || remotePath == "/")
			{
				return false;
			}
			TerminateWorkingThread();
			try
			{
				BeginOperation();

				return this.FileExistsCore(remotePath);
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}
			finally
			{
				EndOperation();
			}
		}

		#endregion

		#region Flush
		/// <summary>Reads a pending response from the server within the given time limit.</summary>
		/// <param name="timeLimit">The time to wait for a response, in milliseconds.</param>
		/// <returns>The response read, or null if none arrived.</returns>
		public FtpResponse Flush(int timeLimit)
		{
			if (timeLimit < 0)
			{
				throw new ArgumentOutOfRangeException("timeLimit", timeLimit, "Timeout is out of range of valid values.");
			}

			TerminateWorkingThread();

			try
			{
				BeginOperation();

				SocketConnection socket = this.controlConnection.GetTransport();

				switch (this.state)
				{
					case RemoteFileSystemState.Connected:
						// In the Connected state nothing is expected. A poll of 1 microsecond checks
						// for unsolicited data. Readable with zero bytes available means the peer
						// has closed the connection.
						if (!socket.Poll(1, SelectMode.SelectRead))
						{
							return null;
						}
						if (socket.Available == 0)
						{
							throw new FtpException("The server has closed the connection.", FtpExceptionStatus.ConnectionClosed);
						}
						break;
					case RemoteFileSystemState.Sending:
						this.SetState(RemoteFileSystemState.AwaitingData);
						break;
					case RemoteFileSystemState.AwaitingCommand:
						this.SetState(RemoteFileSystemState.AwaitingData);
						break;
					case RemoteFileSystemState.AwaitingData:
						break;
					default:
						throw new InvalidOperationException(string.Format("Invalid operation. Ftp object is {0}.", this.state.ToString().ToLower()));
				}
				// timeLimit is in milliseconds, and Poll takes microseconds, so 500 becomes
				// 500000. Values above about 2147483 overflow the int product.
				if (!socket.Poll(timeLimit * 1000, SelectMode.SelectRead))
				{
					this.SetState(RemoteFileSystemState.Connected);
					return null;
				}
				if (socket.Available == 0)
				{
					throw new FtpException("The server has closed the connection.", FtpExceptionStatus.ConnectionClosed);
				}

				FtpResponse response = this.ReceiveResponse(0);

				// A 1xx or 3xx reply is followed by a final reply, so that one is read and
				// returned in its place.
				if (response.ResponseType != FtpResponseType.PreliminaryPositive
					&& response.ResponseType != FtpResponseType.IntermediatePositive)
				{
					return response;
				}
				return this.ReceiveResponse(0);
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}
			finally
			{
				EndOperation();
			}
		}

		#endregion

		#region GetCurrentDirectory
		/// <summary>Returns the current working directory of the FTP server.</summary>
		/// <exception cref="Quatezo.Net.FtpException">Failed to obtain the working directory.</exception>
		public override string GetCurrentDirectory()
		{
			// The PWD result is cached, so repeated calls cost no round trip. The cache is only as
			// current as the code that resets it.
			if (currentDirectory != null)
			{
				return currentDirectory;
			}

			string path = ReplyParser.ParseQuotedPath(this.ExecuteCommand("PWD").RawResponse);
			if (path == null)
			{
				throw new FtpException(string.Format("Unable to parse server response to {0} command.", "PWD"), FtpExceptionStatus.InvalidResponse);
			}
			currentDirectory = path;
			return path;
		}

		#endregion

		#region GetDownloadStream (FileRead)

		///<summary>
		/// Returns a System.IO.Stream object for reading from the file specified by remotePath.
		///</summary>
		///<param name="remotePath">The remote path to the file.</param>
		///<returns>A System.IO.Stream object for performing read operations on the file.</returns>
		/// <exception cref="Quatezo.Net.FtpException">Failed to initiate the download operation or no server communication.</exception>
		/// <exception cref="System.InvalidOperationException">Failed to initiate the download operation.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.GetDownloadStream: Object disposed.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		public Stream GetDownloadStream(string remotePath)
		{
			return this.GetDownloadStream(remotePath, SeekOrigin.Begin, 0);
		}

		///<summary>
		/// Returns a System.IO.Stream object for reading from the file specified by remotePath.
		///</summary>
		///<param name="remotePath">The remote path to the file.</param>
		///<param name="origin">A System.IO.SeekOrigin object, indicating the reference point used to obtain the new position.</param>
		///<param name="offset">A byte offset relative to the origin parameter.</param>
		///<returns>A System.IO.Stream object for performing read operations on the file.</returns>
		/// <exception cref="Quatezo.Net.FtpException">Failed to initiate the download operation or no server communication.</exception>
		/// <exception cref="System.InvalidOperationException">Failed to initiate the download operation.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.GetDownloadStream: Object disposed.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		public Stream GetDownloadStream(string remotePath, SeekOrigin origin, long offset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

			// BeginOperation is called before the length query and is matched by EndOperation
			// here only on failure. The returned stream holds the operation open while it is read.
			this.BeginOperation();

			try
			{
				// The file length is needed both to resolve an offset relative to the end and to be
				// passed to the read channel. For example, with SeekOrigin.End, offset -100 on a
				// 1000-byte file starts at 900.
				long length = GetFileLengthCore(remotePath);
				if (origin == SeekOrigin.End)
				{
					offset = offset + length;
				}

				if (offset < 0)
				{
					throw new FtpException("Invalid offset.", FtpExceptionStatus.OperationFailed);
				}

				string command = "RETR " + remotePath;

				TerminateWorkingThread();

				// The new channel receives the previous data channel, so a connection that is
				// still open can be reused.
				this.currentDataChannel = new global::DataConnection(this, this.currentDataChannel, command, offset, length);

				this.OpenDataConnection(true, command, this.currentDataChannel, null, null, offset, 0, TransferState.DownloadingFile, remotePath, null, 0, null);

				this.transferStream = new TransferStream(this.currentDataChannel);
				this.transferStream.SendTimeout = this.m_dataTimeout;
				this.transferStream.ReceiveTimeout = this.m_dataTimeout;
				Stream stream = this.transferStream;

				// In zlib mode the caller reads decompressed bytes. The offset and length above
				// refer to the data on the server.
				if (this.transferMode == FtpTransferMode.ZlibCompressed)
				{
					stream = new ZlibCompressedStream(stream, CompressionMode.Decompress, false);
				}
				return stream;
			}
			catch (Exception exception)
			{
				this.EndOperation();
				ProcessException(exception);
				throw;
			}
		}

		#endregion

		#region DownloadFile

		/// <summary>
		/// Downloads the specified file from the server and writes the contents of the
		/// file on the given outputStream.
		/// </summary>
		/// <param name="remotePath"> The remote path of the file to be downloaded.</param>
		/// <param name="outputStream">Where to write the contents of the file.</param>
		/// <returns>The number of bytes transferred to the output stream.</returns>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the download operation or no server communication.</exception>
		///<exception cref="Quatezo.Net.FtpException">Failed to write to output stream.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="outputStream"/> is 'null'.</exception>
		///<exception cref="System.NotSupportedException">Canceled by user.</exception>
		///<exception cref="System.ObjectDisposedException">Object is disposed.</exception>
		///<exception cref="System.TimeoutException">Given timeout exceeded.</exception>
		public long DownloadFile(string remotePath, Stream outputStream)
		{
			return this.DownloadFile(remotePath, outputStream, 0);
		}

		/// <summary>
		/// Gets the specified file from the server and saves it as a file in the local file system.
		/// </summary>
		/// <param name="remotePath"> The remote path of the file to be downloaded.</param>
		/// <param name="localPath">The full name of the local file to be saved.</param>
		/// <returns>The number of bytes transferred to the output file.</returns>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the download operation or no server communication.</exception>
		///<exception cref="System.IO.IOException">An unreported IOException occured.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/> or <paramref name="localPath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> or <paramref name="localPath"/> is 'null'.</exception>
		///<exception cref="System.NotSupportedException">Canceled by user.</exception>
		///<exception cref="System.ObjectDisposedException">Object is disposed.</exception>
		///<exception cref="System.TimeoutException">Given timeout exceeded.</exception>
		public long DownloadFile(string remotePath, string localPath)
		{
			return this.DownloadFile(remotePath, localPath, 0, 0);
		}

		/// <summary>
		/// Downloads the specified file from the server starting at the given remote offset and
		/// writes the contents of the file on the given outputStream.
		/// </summary>
		/// <param name="remotePath"> The remote path of the file to be downloaded.</param>
		/// <param name="outputStream">Where to write the contents of the file.</param>
		/// <param name="remoteOffset">The offset in the stream where writing of the file from the server should begin.</param>
		/// <returns>The number of bytes transferred to the output stream.</returns>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the download operation or no server communication.</exception>
		///<exception cref="Quatezo.Net.FtpException">Failed to write to output stream.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentOutOfRangeException"><paramref name="remoteOffset"/> is out of range of valid values.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="outputStream"/> is 'null'.</exception>
		///<exception cref="System.NotSupportedException">Canceled by user.</exception>
		///<exception cref="System.ObjectDisposedException">Object is disposed.</exception>
		///<exception cref="System.TimeoutException">Given timeout exceeded.</exception>
		public long DownloadFile(string remotePath, Stream outputStream, long remoteOffset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (outputStream == null)
			{
				throw new ArgumentNullException("outputStream", "Stream cannot be null.");
			}
			if (remoteOffset < 0)
			{
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			}
			// The operation is started here, and SendReceive is left to finish it. Validation
			// errors are raised before it, so they never pass through ProcessException.
			try
			{
				BeginOperation();
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}

			return this.ReceiveData("RETR " + remotePath, remotePath, -1, null, null, outputStream, remoteOffset, true, false);
		}

		/// <summary>
		/// Downloads the specified file from the server starting at the given remote offset
		/// and writes the contents of the file on the local file system starting at the given local offset.
		/// </summary>
		/// <param name="remotePath"> The remote path of the file to be downloaded.</param>
		/// <param name="localPath"> The file to which the contents of the file specified by remotePath is to be written.</param>
		/// <param name="remoteOffset">The offset where writing of the file from the server should begin.</param>
		/// <param name="localOffset">The offset where writing of the file to the local file system should begin.</param>
		/// <returns>The number of bytes transferred.</returns>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the download operation or no server communication.</exception>
		///<exception cref="System.IO.IOException">An unreported IOException occured.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/> or <paramref name="localPath"/>.</exception>
		///<exception cref="System.ArgumentOutOfRangeException"><paramref name="remoteOffset"/> is out of range of valid values.</exception>
		///<exception cref="System.ArgumentOutOfRangeException"><paramref name="localOffset"/> is out of range of valid values.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> or <paramref name="localPath"/> is 'null'.</exception>
		///<exception cref="System.NotSupportedException">Canceled by user.</exception>
		///<exception cref="System.ObjectDisposedException">Object is disposed.</exception>
		///<exception cref="System.TimeoutException">Given timeout exceeded.</exception>
		public long DownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			if (remoteOffset < 0)
			{
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			}
			if (localOffset < 0)
			{
				throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
			}

			return this.DownloadFile(remotePath, localPath, remoteOffset, localOffset, false);
		}

		internal long DownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset, bool skip)
		{
			long count;

			// Progress handlers may skip the file, which returns -1 without creating a local file.
			// They may also replace either path, and the replaced paths are used from here on.
			FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.StartDownloadingFile, 0, 0, this, remotePath, null, DiskFileSystem.Default, localPath, null, null, remoteOffset, localOffset, -1, null);

			OnProgress(e);

			if (e.Skip)
			{
				return -1;
			}

			localPath = e.DestinationPath;
			remotePath = e.SourcePath;

			// this.skip is set only for the duration of this transfer and is reset in finally. An
			// outer caller's flag is not cleared unless this call set it.
			if (skip)
			{
				this.nestedCall = true;
			}

			FileStream localStream = null;

			try
			{
				try
				{
					BeginOperation();

					// A positive local offset opens the existing file and writes from that
					// position, so the local data before it is kept. Offset 0 creates the file or
					// truncates it.
					if (localOffset > 0)
					{
						localStream = System.IO.File.OpenWrite(localPath);
						localStream.Seek(localOffset, SeekOrigin.Current);
					}
					else
					{
						localStream = File.Create(localPath);
					}
				}
				catch (Exception exception)
				{
					EndOperation();
					ProcessException(exception);
					throw;
				}

				count = ReceiveData("RETR " + remotePath, remotePath, -1, DiskFileSystem.Default, localPath, localStream, remoteOffset, false, false);
			}
			finally
			{
				if (skip)
				{
					this.nestedCall = false;
				}
				if (localStream != null)
				{
					localStream.Close();
				}
			}

			// The "downloaded" event is raised only after the local stream has been closed, so
			// handlers see a complete file.
			e = new FileSystemProgressEventArgs(null, TransferState.FileDownloaded, 0, 0, this, remotePath, null, DiskFileSystem.Default, localPath, null, null, remoteOffset, localOffset, -1, null);
			OnProgress(e);

			return count;
		}

		#endregion

		#region GetLastWriteTime
		///<summary>
		/// Returns the last date and time the file was written to on the server.
		/// This command is for reading the last modification time of a file on the Ftp server.
		///</summary>
		///<param name="remotePath">The remote path to the file.</param>
		///<returns>The last modification time.</returns>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the get last modification time operation or no server communication.</exception>
		/// <exception cref="System.InvalidOperationException">Ftp.GetLastWriteTime: Failed to initiate the get last modification time operation.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.GetLastWriteTime: Object disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		///<exception cref="System.NotSupportedException">Canceled by user.</exception>
		///<exception cref="System.TimeoutException">Given timeout exceeded.</exception>
		public override DateTime GetLastWriteTime(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			remotePath = ResolvePath(remotePath);
			// VShell is asked with MLST and the modify fact is parsed from it. All other servers
			// use MDTM.
			if (this.serverType == ServerType.VShell)
			{
				return FtpFileInfo.GetFileInfo(this, ReplyParser.ParseMlstFacts(this.ExecuteCommand("MLST " + QuotePath(remotePath)).RawResponse), FtpListingCommand.Mlsd).LastWriteTime;
			}
			return ReplyParser.ParseMdtm(this.ExecuteCommand("MDTM " + remotePath).RawResponse);
		}

		#endregion

		#region GetFileLength
		/// <summary>
		/// Returns the length in bytes of the file on the remote server.
		/// </summary>
		/// <param name="remotePath">The remote path to the file.</param>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the get file length operation or no server communication.</exception>
		/// <exception cref="System.InvalidOperationException">Ftp.GetFileLength: Failed to initiate the get file length operation.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.GetFileLength: Object disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		public override long GetFileLength(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

			TerminateWorkingThread();
			try
			{
				BeginOperation();

				// This is the same length query that the download and append paths use to resolve
				// offsets.
				return this.GetFileLengthCore(remotePath);
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}
			finally
			{
				EndOperation();
			}
		}

		#endregion

		#region ListDirectory

		///<summary>
		/// Retrieves details about files and subdirectories from the present working directory on the remote server.
		///</summary>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		public override IFileInfoCollection ListDirectory()
		{
			return this.ListDirectory(parameter: null);
		}

		///<summary>
		/// Retrieves details about files and subdirectories from the present working directory on the remote server.
		///</summary>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition)
		{
			return ListDirectory(null, searchCondition, false);
		}

		/// <summary>
		/// Retrieves details about files and subdirectories from the remote server.
		/// </summary>
		/// <param name="parameter"> The path to a file or directory on the remote server from which to retrieve information.</param>
		/// <exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		///<exception cref="System.ObjectDisposedException">Object has been disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="parameter"/>.</exception>
		/// <returns>An FtpListCollection object describing the contents of the remote directory.</returns>
		public override IFileInfoCollection ListDirectory(string parameter)
		{
			return this.ListDirectory(parameter, null);
		}

		/// <summary>
		/// Retrieves details about files and subdirectories from the present working directory on the remote server.
		/// </summary>
		/// <param name="searchCondition">The search pattern to match against the names of files or directories on the remote server.</param>
		/// <param name="alwaysIncludeDirectories">Include directories even if they do not match the search pattern.</param>
		/// <exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="searchCondition"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="searchCondition"/> is 'null'.</exception>
		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			return this.ListDirectory(null, searchCondition, alwaysIncludeDirectories);
		}

		/// <summary>
		/// Retrieves details about files and subdirectories from the remote server.
		/// </summary>
		/// <param name="parameter"> The path to a file or directory on the remote server from which to retrieve information.</param>
		/// <param name="searchCondition">The search pattern to match against the names of files or directories on the remote server.</param>
		/// <exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="searchCondition"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="searchCondition"/> is 'null'.</exception>
		public override IFileInfoCollection ListDirectory(string parameter, SearchCondition searchCondition)
		{
			return this.ListDirectory(parameter, searchCondition, false);
		}

		/// <summary>
		/// Retrieves details about files and subdirectories from the remote server.
		/// </summary>
		/// <param name="arguments"> The path to a file or directory on the remote server from which to retrieve information.</param>
		/// <param name="searchCondition">The search pattern to match against the names of files or directories on the remote server.</param>
		/// <param name="alwaysIncludeDirectories">Include directories even if they do not match the search pattern.</param>
		/// <exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		///<exception cref="System.ObjectDisposedException">Object has been disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="arguments"/> or <paramref name="searchCondition"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="arguments"/> or <paramref name="searchCondition"/> is 'null'.</exception>
		/// <returns>An FtpListCollection object describing the contents of the remote directory.</returns>
		public override IFileInfoCollection ListDirectory(string arguments, SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			string command;
			FtpListStream stream;

			try
			{
				BeginOperation();

				// Listing the current directory needs its path to resolve entries, so PWD is
				// fetched once if it has not been cached.
				if (string.IsNullOrEmpty(arguments) && this.currentDirectory == null)
				{
					this.currentDirectory = ReplyParser.ParseQuotedPath(this.ExecuteCommand("PWD").RawResponse);
				}

				FtpListingCommand listingCommand;

				// MLSD is used when both support masks have the Mlsx flag, because its
				// machine-readable format is parsed more reliably than LIST. The path is
				// reformatted for MLSD only.
				if (((FtpSupport)this.serverFeatures & (FtpSupport)this.m_options & FtpSupport.Mlsx) != 0)
				{
					command = "MLSD";
					arguments = QuotePath(arguments);
					listingCommand = FtpListingCommand.Mlsd;
				}
				else
				{
					command = "LIST";
					listingCommand = FtpListingCommand.List;
				}

				if (arguments != null)
				{
					command = command + " " + arguments;
				}

				// When no path is given, entries are resolved against the cached working
				// directory.
				stream = new FtpListStream(this, searchCondition, alwaysIncludeDirectories, arguments??this.currentDirectory, this.listing, listingCommand);
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}

			// The list stream collects entries while SendReceive runs, so GetList is valid only
			// after it returns.
			this.ReceiveData(command, null, 0, null, null, stream, 0L, false, false);

			return stream.GetList();
		}

		#endregion

		#region ListName

		///<summary>
		/// Retrieves names of files from the present working directory on the remote server.
		///</summary>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		public override string[] ListName()
		{
			return this.ListName(null, FtpListingCommand.Nlst);
		}

		///<summary>
		/// Retrieves names of files from the remote server.
		///</summary>
		/// <param name="arguments"> The path to a file or directory on the remote server from which to retrieve information and optionally arguments.</param>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		///<exception cref="System.ObjectDisposedException">Object has been disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="arguments"/>.</exception>
		public override string[] ListName(string arguments)
		{
			return this.ListName(arguments, FtpListingCommand.Nlst);
		}

		///<summary>
		/// Retrieves details about files and subdirectories from the present working directory on the remote server in their raw format.
		///</summary>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		public override string[] ListRawName()
		{
			return this.ListName(null, FtpListingCommand.List);
		}

		///<summary>
		/// Retrieves details about files and subdirectories from the remote server in their raw format.
		///</summary>
		/// <param name="arguments"> The path to a file or directory on the remote server from which to retrieve information and optionally arguments.</param>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the list directory operation or no server communication.</exception>
		///<exception cref="System.ObjectDisposedException">Object has been disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="arguments"/>.</exception>
		public override string[] ListRawName(string arguments)
		{
			return this.ListName(arguments, FtpListingCommand.List);
		}

		internal string[] ListName(string arguments, FtpListingCommand listingType)
		{
			string command;
			FtpNameListStream stream;
			ArrayList linesArrayList = new ArrayList();

			try
			{
				BeginOperation();

				switch (listingType)
				{
					case FtpListingCommand.List:
						command = "LIST";
						break;
					case FtpListingCommand.Mlsd:
						arguments = QuotePath(arguments);
						command = "MLSD";
						break;
					case FtpListingCommand.Nlst:
						command = "NLST";
						break;
					default:
						throw new ArgumentException("Unknown listing type.", "listingType");
				}

				if (arguments != null)
				{
					command = command + " " + arguments;
				}

				// The raw lines are gathered into linesArrayList through the stream, with no
				// filtering or parsing.
				stream = new FtpNameListStream(this, null, false, null, this.listing, listingType, linesArrayList);
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}

			this.ReceiveData(command, null, 0L, null, null, stream, 0L, false, false);
			return (string[])linesArrayList.ToArray(typeof(string));
		}

		#endregion

		#region GetUploadStream (FileWrite)

		///<summary>
		/// Returns a System.IO.Stream object for writing to the file specified by remotePath.
		/// Uses the STOR command to write to the file.
		///</summary>
		/// <param name="remotePath">The remote path to the file.</param>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the upload operation or no server communication.</exception>
		///<exception cref="System.InvalidOperationException">Failed to initiate the upload operation.</exception>
		///<exception cref="System.ObjectDisposedException">Object has been disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		///<returns>A System.IO.Stream object for performing write operations on the file.</returns>
		public Stream GetUploadStream(string remotePath)
		{
			return this.GetUploadStream(remotePath, SeekOrigin.Begin, 0);
		}

		///<summary>
		/// Returns a System.IO.Stream object for writing to the file specified by remotePath using STOR or APPE, depending on origin.
		///</summary>
		/// <param name="remotePath">The remote path to the file.</param>
		/// <param name="origin">A System.IO.SeekOrigin object, indicating whether to use STOR or APPE and offset relative to origin for positioning.</param>
		/// <param name="offset">A byte offset relative to the origin parameter.</param>
		///<exception cref="Quatezo.Net.FtpException">Failed to initiate the upload operation or no server communication.</exception>
		///<exception cref="System.InvalidOperationException">Failed to initiate the upload operation.</exception>
		///<exception cref="System.ObjectDisposedException">Object has been disposed.</exception>
		///<exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		///<exception cref="System.ArgumentNullException"><paramref name="remotePath"/> is 'null'.</exception>
		///<returns>A System.IO.Stream object for performing write operations on the file.</returns>
		public Stream GetUploadStream(string remotePath, SeekOrigin origin, long offset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

			TerminateWorkingThread();

			Stream stream;

			try
			{
				BeginOperation();

				string command = "STOR " + remotePath;

				// SeekOrigin.End with offset 0 becomes APPE, which appends on the server. Any
				// other offset from End is turned into an absolute STOR position using the current
				// remote length. For example, -10 on a 500-byte file gives 490.
				if (origin == SeekOrigin.End && offset == 0)
				{
					command = "APPE " + remotePath;
				}
				else if (origin == SeekOrigin.End)
				{
					offset = offset + this.GetFileLengthCore(remotePath);
				}

				// A negative resolved position is rejected before a data channel is opened.
				if (offset < 0)
				{
					throw new FtpException("Invalid offset.", FtpExceptionStatus.OperationFailed);
				}

				this.currentDataChannel = new global::UploadDataConnection(this, this.currentDataChannel, command, offset, 0, remotePath);

				this.OpenDataConnection(false, command, this.currentDataChannel, null, null, offset, 0, TransferState.UploadingFile, remotePath, null, 0, null);

				this.transferStream = new TransferStream(this.currentDataChannel);
				this.transferStream.SendTimeout = this.m_dataTimeout;
				this.transferStream.ReceiveTimeout = this.m_dataTimeout;
				Stream adaptiveStream = this.transferStream;

				// In zlib mode the caller writes uncompressed bytes, and they are compressed
				// before they are sent.
				if (this.transferMode == FtpTransferMode.ZlibCompressed)
				{
					adaptiveStream = new ZlibCompressedStream(adaptiveStream, CompressionMode.Compress, false);
				}

				stream = adaptiveStream;
			}
			catch (Exception exception)
			{
				// On failure the operation is ended here. On success it stays open until the
				// returned stream is closed.
				this.EndOperation();
				ProcessException(exception);
				throw;
			}

			return stream;
		}

		#endregion

		#region KeepAlive
		/// <summary>
		/// Keeps the server connection alive by sending a NOOP no operation command to the server.
		/// </summary>
		/// <exception cref="Quatezo.Net.FtpException">Failed to send NOOP command or no server communication.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.KeepAlive: Object disposed.</exception>
		public void KeepAlive()
		{
			// A keep-alive is skipped when a worker thread is running or a command is in progress,
			// so a NOOP never interleaves with another exchange.
			if (inWorkingThread || this.state != RemoteFileSystemState.Connected)
			{
				return;
			}

			// The flag marks the NOOP as a keep-alive only while it runs, and the finally block
			// resets it even if the send fails.
			isKeepAliveCommand = true;
			try
			{
				this.ExecuteCommand("NOOP");
			}
			finally
			{
				isKeepAliveCommand = false;
			}
		}

		#endregion

		#region Login/Authenticate

		/// <summary>
		/// Logs into the FTP server using 'anonymous' as the username and 'user@anonymous.com' as the password, if username and password are not specified.
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <exception cref="Quatezo.Net.FtpException">The UltimateFtp.Ftp object is not initiated properly.</exception>
		/// <exception cref="Quatezo.Net.FtpException">
		/// Could not send the Username or Password or receive a response.
		/// <br/>
		/// -OR-
		/// <br/>
		/// The server response could not be parsed correctly.
		/// <br/>
		/// -OR-
		/// <br/>
		/// An unknown exception was encountered.
		/// <br/>
		/// -OR-
		/// <br/>
		/// Login unsuccessful.
		/// </exception>
		/// <exception cref="System.ObjectDisposedException">Object has been disposed.</exception>
		public void Authenticate(string userName, string password)
		{
			this.Authenticate(userName, password, null);
		}

		/// <summary>
		/// Logs into the FTP server using 'anonymous' as the username and 'user@anonymous.com' as the password, if username and password are not specified.
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <param name="accountName">The account name parameter for the ACCT FTP command.</param> 
		/// <exception cref="Quatezo.Net.FtpException">Invalid response to UltimateFtp.Ftp.Authenticate.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.Authenticate: Object disposed.</exception>
		public void Authenticate(string userName, string password, string accountName)
		{        
			TerminateWorkingThread();

			// The arguments are stored before any validation or network traffic, so they are kept
			// even if the login fails.
			this.authenticateParams = new object[]{userName, password, accountName};

			try
			{
				BeginOperation();

				// A password is filled in only when the user name was also empty. A named user
				// with an empty password sends an empty PASS argument.
				if (string.IsNullOrEmpty(userName))
				{
					userName = "anonymous";
					if (string.IsNullOrEmpty(password))
					{
						password = "user@anonymous.com";
					}
				}

				FtpResponse response;
				string commandWithClearPass, commandWithMaskedPass;

				this.validUser = userName;

				response = null;
				// this.userName holds the suffix prepared in Connect for a USER-type proxy, such
				// as "@host" or "@host proxyuser"; for other proxy types it is empty. The target
				// user name is sent first and the suffix is appended to it.
				this.StartCommand("USER " + userName + this.userName);
				// Once Connect has run, this.userName is an empty string, not null, so the retry
				// branch below is normally the one taken. Responses that fail to parse are thrown
				// away and the read is repeated. Any other failure status is rethrown.
				if (this.userName != null)
				{
					do 
					{
						try
						{
							response = this.ReceiveResponse(0);
							break;
						}
						catch (FtpException exception)
						{
							if (exception.Status != FtpExceptionStatus.InvalidResponse)
							{
								throw;
							}
							// Clearing the receive buffer drops any partial or unparsable bytes,
							// so the next read starts on a fresh response line.
							this.controlConnection.ClearReceiveBuffer();
						}
					} 
					while (response == null);
				}
				else
				{
					response = this.ReceiveResponse(0);
				}

				if (response.ResponseType == FtpResponseType.CompletePositive)
				{
					// The proxy suffixes are cleared as soon as they are no longer needed, so they
					// are never attached to later commands.
					this.userName = "";
					this.password = "";
					// With a USER-type proxy, a positive reply to USER can be the proxy's own
					// reply. The server's reply follows, so it is read next and passes through the
					// PASS handling below.
					if (this.m_ftpProxy.ProxyType == FtpProxyType.User &&
						!string.IsNullOrEmpty(password))
					{
						this.SetState(RemoteFileSystemState.AwaitingData);
						response = this.ReceiveResponse(0);
					}
					else
					{
						return;
					}
				}
				else if (response.ResponseType != FtpResponseType.IntermediatePositive)
				{
					throw new FtpException(response);
				}

				if (response.RawResponse.IndexOf("edi.pubnet.org") >= 0)
				{
					this.serverType = ServerType.EdiPubnet;
				}

				// this.password carries the "@proxyPassword" suffix set in Connect for a USER-type
				// proxy. It is empty otherwise, so in that case the plain password is sent.
				commandWithClearPass = "PASS " + password + this.password;
				// The masked copy has the same length as the real command, so the log shows how
				// long the password line was without revealing it. For example, "PASS abc" (8
				// characters) is logged as "PASS ***".
				commandWithMaskedPass = "PASS ".PadRight(commandWithClearPass.Length, '*');
				this.StartCommand(commandWithClearPass, commandWithMaskedPass);
				response = this.ReceiveResponse(0);

				if (response.ResponseType == FtpResponseType.CompletePositive)
				{
					if (response.InfoText.IndexOf("Connect:Enterprise UNIX") == 0)
					{
						this.serverType = ServerType.ConnectEnterpriseUnix;
					}
					else if (response.InfoText.IndexOf("CONNECT:Enterprise for UNIX") == 0)
					{
						this.serverType = ServerType.ConnectEnterpriseUnix;
					}

					// The feature list, the UTF-8 setup and the completion step run only after a
					// positive login reply. This order is the same in both success paths.
					this.LoadFeatures();

					this.NegotiateUtf8();

					this.DetectServerType();

					this.userName = "";
					this.password = "";
					return;
				}
				else if (response.ResponseType != FtpResponseType.IntermediatePositive)
				{
					throw new FtpException(response);
				}

				// With a Blue Coat gateway behind a USER-type proxy, ACCT carries the proxy
				// password. Otherwise it carries the caller's account name, or "unknown" when none
				// was given.
				if (this.serverType == ServerType.BlueCoat && this.m_ftpProxy.ProxyType == FtpProxyType.User
					&& !string.IsNullOrEmpty(this.m_ftpProxy.Password))
				{
					this.StartCommand("ACCT " + this.m_ftpProxy.Password);
				}
				else
				{
					this.StartCommand("ACCT " + (string.IsNullOrEmpty(accountName)? "unknown": accountName));
				}

				response = this.ReceiveResponse(0);
				if (response.ResponseType != FtpResponseType.CompletePositive)
				{
					throw new FtpException(response);
				}

				this.LoadFeatures();

				this.NegotiateUtf8();

				this.DetectServerType();

				this.userName = "";
				this.password = "";
			}
			catch (Exception exception)
			{
				ProcessException(exception);
				throw;
			}
			finally
			{
				EndOperation();
			}
		}

		/// <summary>
		/// Logs into the FTP server using 'anonymous' as the username and 'user@anonymous.com' as the password, if username and password are not specified.
		/// </summary>
		public void Authenticate(object[] parameters)
		{
			// This expects exactly three items: user name, password and account. Each item must be
			// a string or null, or the call is rejected as an invalid argument.
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}
			if (parameters.Length != 3)
			{
				throw new ArgumentException("Parameter list must contain user name, password and account name", "parameters");
			}

			string userName;
			string password;
			string account;

			try
			{
				userName = (string) parameters[0];
				password = (string) parameters[1];
				account = (string) parameters[2];

			}
			catch
			{
				throw new ArgumentException("Parameter list must contain user name, password and account name", "parameters");
			}

			this.Authenticate(userName, password, account);
		}
		#endregion

		#region UploadFile

		/// <summary>
		/// Uploads the data from local Stream object to the file specified by remotePath.
		/// Uses the STOR command to write the file on the server.
		/// </summary>
		/// <param name="remotePath"> The remote path to the file.</param>
		/// <param name="sourceStream">ReadableObject is a Stream.</param>
		/// <exception cref="Quatezo.Net.FtpException">Local file not found.</exception>
		/// <exception cref="Quatezo.Net.FtpException">File transfer aborted.</exception>
		/// <exception cref="Quatezo.Net.FtpException">An FtpException occured.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.UploadFile: Object disposed.</exception>
		/// <exception cref="System.ObjectDisposedException">FileTransferObject.Dispose: Object disposed.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Canceled.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Failed to open local file.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Timeout.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> or <paramref name="sourceStream"/> is 'null'.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		/// <returns>The size of the file transferred in bytes.</returns>
		public long UploadFile(Stream sourceStream, string remotePath)
		{
			// The stream overloads pass true as the last argument and the path overloads pass
			// false. A length of -1 sends the source until its end.
			return this.StartTransfer("STOR", remotePath, remotePath, null, null, sourceStream, 0L, 0L, -1, true).Transferred;
		}

		/// <summary>
		/// Uploads the specified local file to the server.
		/// </summary>
		/// <param name="localPath"> The full path of the local file to upload.</param>
		/// <param name="remotePath"> The remote path to the file.</param>
		/// <exception cref="Quatezo.Net.FtpException">Local file not found.</exception>
		/// <exception cref="Quatezo.Net.FtpException">File transfer aborted.</exception>
		/// <exception cref="Quatezo.Net.FtpException">An FtpException occured.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.UploadFile: Object disposed.</exception>
		/// <exception cref="System.ObjectDisposedException">FileTransferObject.Dispose: Object disposed.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Canceled.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Failed to open local file.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Timeout.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> or <paramref name="localPath"/> is 'null'.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/> or <paramref name="localPath"/>.</exception>
		/// <returns>The size of the file transferred in bytes.</returns>
		public long UploadFile(string localPath, string remotePath)
		{
			return this.StartTransfer("STOR", remotePath, localPath, 0, 0, -1, false).Transferred;
		}

		/// <summary>
		/// Uploads the specified stream from the specified remote path on the server
		/// starting at the given local and remote offsets and length.
		/// </summary>
		/// <param name="sourceStream">Where to read the contents of the file.</param>
		/// <param name="remotePath"> The remote path of the file to be uploaded.</param>
		/// <param name="remoteOffset">The offset in the remote file where uploading should start.</param>
		/// <param name="length">The length to upload.</param>
		/// <exception cref="Quatezo.Net.FtpException">Local file not found.</exception>
		/// <exception cref="Quatezo.Net.FtpException">File transfer aborted.</exception>
		/// <exception cref="Quatezo.Net.FtpException">An FtpException occured.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.UploadFile: Object disposed.</exception>
		/// <exception cref="System.ObjectDisposedException">FileTransferObject.Dispose: Object disposed.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Canceled.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Failed to open local file.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Timeout.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> or <paramref name="sourceStream"/> is 'null'.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/>.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="remoteOffset"/> is out of range of valid values.</exception>
		/// <returns>The size of the file transferred in bytes.</returns>
		public long UploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
		{
			return this.StartTransfer("STOR", remotePath, remotePath, null, null, sourceStream, remoteOffset, 0L, length, true).Transferred;
		}

		/// <summary>
		/// Uploads the specified file from the local file system starting at the given local offset
		/// to the server using the given remote path and starting at the given remote offset.
		/// </summary>
		/// <param name="localPath"> The full path of the local file to upload.</param>
		/// <param name="remotePath"> The remote path of the file to be uploaded.</param>
		/// <param name="localOffset">The offset in the local file where uploading should start.</param>
		/// <param name="remoteOffset">The offset in the remote file where uploading should start.</param>
		/// <param name="length">The length to upload.</param>
		/// <exception cref="Quatezo.Net.FtpException">Local file not found.</exception>
		/// <exception cref="Quatezo.Net.FtpException">File transfer aborted.</exception>
		/// <exception cref="Quatezo.Net.FtpException">An FtpException occured.</exception>
		/// <exception cref="System.ObjectDisposedException">Ftp.UploadFile: Object disposed.</exception>
		/// <exception cref="System.ObjectDisposedException">FileTransferObject.Dispose: Object disposed.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Canceled.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Failed to open local file.</exception>
		/// <exception cref="Quatezo.Net.FtpException">Timeout.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="remotePath"/> or <paramref name="localPath"/> is 'null'.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="remotePath"/> or <paramref name="localPath"/>.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="remoteOffset"/> is out of range of valid values.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="localOffset"/> is out of range of valid values.</exception>
		/// <returns>The size of the file transferred in bytes.</returns>
		public long UploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length)
		{
			return this.StartTransfer("STOR", remotePath, localPath, remoteOffset, localOffset, length, false).Transferred;
		}
		#endregion
	}
}
