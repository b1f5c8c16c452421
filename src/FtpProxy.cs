using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Permissions;
using UltimateFtp;

namespace Quatezo.Net
{
	/// <summary>
	///     Represents the proxy server settings used to connect to an FTP server.
	///     Implements the <see cref="System.Runtime.Serialization.ISerializable" /> and <see cref="IWebProxy" />.
	/// </summary>
	[Serializable]
	public class FtpProxy : IWebProxy, ISerializable
	{
		private FtpProxyHttpConnectAuthMethod _authenticationMethod;
		private NetworkCredential _credentials;
		private string _host;
		/// <summary>
		/// 21 is used when no port is given; the Port setter rejects values outside 1 to 65535.
		/// </summary>
		private int _port = 21;
		/// <summary>
		/// Holds the address, bypass list and local-bypass flag; its Address is rebuilt from type,
		/// host and port on every bypass check.
		/// </summary>
		private readonly WebProxy _proxy;
		private FtpProxyType _proxyType;
		#region Constructors

		/// <summary>
		///     Creates a new instance of a <see cref="FtpProxy" />.
		/// </summary>
		public FtpProxy()
		{
			_proxy = new WebProxy();
		}

		/// <summary>
		///     Initializes a new instance of the <see cref="FtpProxy" /> class with serialized data.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter = true)]
		public FtpProxy(SerializationInfo info, StreamingContext context)
		{
			_proxy = new WebProxy();

			// GetObjectData writes a null userName when there are no credentials, so null here
			// means no credentials were stored.
			var userName = info.GetString("userName");
			if (userName != null)
			{
				_credentials = new NetworkCredential(userName, info.GetString("password"),
				                                     info.GetString("domain"));
			}

			_proxyType = (FtpProxyType) info.GetValue("type", typeof (FtpProxyType));
			_authenticationMethod =
				(FtpProxyHttpConnectAuthMethod) info.GetValue("authentication", typeof (FtpProxyHttpConnectAuthMethod));

			_host = info.GetString("host");
			_port = info.GetInt32("port");

			// Replaces the WebProxy created above with the deserialized one, which carries the
			// bypass settings.
			_proxy = (WebProxy) info.GetValue("proxy", typeof (WebProxy));
		}

		/// <summary>
		///     Instantiates an object with the specified FTP proxy type, host and port.
		/// </summary>
		/// <param name="proxyType">Type of the proxy.</param>
		/// <param name="host">Specifies the host name or IP of the proxy server.</param>
		/// <param name="port">Specifies the port number of the proxy server.</param>
		public FtpProxy(FtpProxyType proxyType, string host, int port)
		{
			_proxy = new WebProxy();

			// Setting through the properties applies their checks, so an undefined type or a port
			// outside 1 to 65535 throws here.
			ProxyType = proxyType;
			Server = host;
			Port = port;
		}

		/// <summary>
		///     Instantiates an object with the specified FTP proxy type, host, port and user credentials.
		/// </summary>
		/// <param name="proxyType">Type of the proxy.</param>
		/// <param name="host">Specifies the host name or IP of the proxy server.</param>
		/// <param name="port">Specifies the port number of the proxy server.</param>
		/// <param name="credentials">The <see cref="ICredentials" /> to use when authenticating the proxy.</param>
		public FtpProxy(FtpProxyType proxyType, string host, int port, NetworkCredential credentials)
		{
			_proxy = new WebProxy();

			ProxyType = proxyType;
			Server = host;
			Port = port;
			Credentials = credentials;
		}

		/// <summary>
		///     Instantiates an object with the specified FTP proxy type, host, port and user credentials.
		/// </summary>
		/// <param name="proxyType">Type of the proxy.</param>
		/// <param name="host">Specifies the host name or IP of the proxy server.</param>
		/// <param name="port">Specifies the port number of the proxy server.</param>
		/// <param name="username">The user name to use when authenticating the proxy.</param>
		public FtpProxy(FtpProxyType proxyType, string host, int port, string username)
		{
			_proxy = new WebProxy();

			ProxyType = proxyType;
			Server = host;
			Port = port;
			// Creates credentials with only a user name and an empty password.
			Credentials = new NetworkCredential(username, string.Empty);
		}

		/// <summary>
		///     Instantiates an object with the specified FTP proxy type, host, port and user credentials.
		/// </summary>
		/// <param name="proxyType">Type of the proxy.</param>
		/// <param name="host">Specifies the host name or IP of the proxy server.</param>
		/// <param name="port">Specifies the port number of the proxy server.</param>
		/// <param name="bypassOnLocal">
		///     If <b>true</b>, this proxy will not be used for local (e.g. LAN) connections.
		/// </param>
		/// <param name="credentials">The <see cref="ICredentials" /> to use when authenticating the proxy.</param>
		public FtpProxy(FtpProxyType proxyType, string host, int port, bool bypassOnLocal, NetworkCredential credentials)
		{
			_proxy = new WebProxy();

			ProxyType = proxyType;
			Server = host;
			Port = port;
			BypassProxyOnLocal = bypassOnLocal;
			Credentials = credentials;
		}

		/// <summary>
		///     Instantiates an object with the specified HTTP CONNECT proxy server information, host, port and user credentials.
		/// </summary>
		/// <param name="proxyType">Type of the proxy.</param>
		/// <param name="authenticationMethod">The authentication method used with the HTTP CONNECT proxy.</param>
		/// <param name="host">Specifies the host name or IP of the proxy server.</param>
		/// <param name="port">Specifies the port number of the proxy server.</param>
		/// <param name="bypassOnLocal">
		///     If <b>true</b>, this proxy will not be used for local (e.g. LAN) connections.
		/// </param>
		/// <param name="credentials">The <see cref="ICredentials" /> to use when authenticating the proxy.</param>
		public FtpProxy(FtpProxyType proxyType, FtpProxyHttpConnectAuthMethod authenticationMethod, string host, int port,
		                bool bypassOnLocal, NetworkCredential credentials)
		{
			_proxy = new WebProxy();

			ProxyType = proxyType;
			AuthenticationMethod = authenticationMethod;
			Server = host;
			Port = port;
			BypassProxyOnLocal = bypassOnLocal;
			Credentials = credentials;
		}

		/// <summary>
		///     Instantiates an object with the specified FTP proxy type, host, port, bypass list and user credentials.
		/// </summary>
		/// <param name="proxyType">Type of the proxy.</param>
		/// <param name="host">Specifies the host name or IP of the proxy server.</param>
		/// <param name="port">Specifies the port number of the proxy server.</param>
		/// <param name="bypassOnLocal">
		///     If <b>true</b>, this proxy will not be used for local (e.g. LAN) connections.
		/// </param>
		/// <param name="bypassList">
		///     Array of hosts or IP addresses for which the proxy server should not be used.
		/// </param>
		/// <param name="credentials">The <see cref="ICredentials" /> to use when authenticating the proxy.</param>
		public FtpProxy(FtpProxyType proxyType, string host, int port, bool bypassOnLocal, string[] bypassList,
		                NetworkCredential credentials)
		{
			_proxy = new WebProxy();

			ProxyType = proxyType;
			Server = host;
			Port = port;
			BypassProxyOnLocal = bypassOnLocal;
			BypassList = bypassList;
			Credentials = credentials;
		}

		internal FtpProxy Copy()
		{
			var proxy = new FtpProxy();

			proxy.ProxyType = ProxyType;
			proxy.AuthenticationMethod = AuthenticationMethod;

			proxy.Server = Server;
			proxy.Port = Port;
			proxy.BypassProxyOnLocal = BypassProxyOnLocal;
			// The bypass array and the credentials object are shared with the source, not copied,
			// so later changes to them show in both.
			proxy.BypassList = BypassList;
			proxy.Credentials = Credentials;

			return proxy;
		}

		internal ProxyInfo CreateProxyInfo(ProxyConnectOptions options)
		{
			global::Quatezo.Net.ProxyType value;

			switch (_proxyType)
			{
				case FtpProxyType.Socks4:
					value = global::Quatezo.Net.ProxyType.Socks4;
					break;

				case FtpProxyType.Socks4A:
					value = global::Quatezo.Net.ProxyType.Socks4A;
					break;

				case FtpProxyType.Socks5:
					value = global::Quatezo.Net.ProxyType.Socks5;
					break;

				case FtpProxyType.HttpConnect:
					value = global::Quatezo.Net.ProxyType.HttpConnect;
					break;

				default:
					value = global::Quatezo.Net.ProxyType.None;
					break;
			}


			string username = null;
			string password = null;
			string domain = null;

			// No credentials are passed when the type is None or is one of the FTP-level types,
			// which fall to None in the switch above.
			if (value != global::Quatezo.Net.ProxyType.None && _credentials != null)
			{
				username = _credentials.UserName;
				password = _credentials.Password;
				domain = _credentials.Domain;
			}

			// Any method other than Ntlm is sent to the connection layer as Basic.
			ProxyHttpConnectAuthMethod authenticationMethod = _authenticationMethod == FtpProxyHttpConnectAuthMethod.Ntlm
			                                                  	? ProxyHttpConnectAuthMethod.NtlmAuth
			                                                  	: ProxyHttpConnectAuthMethod.Basic;
			var proxy = new WebProxyEx(value, authenticationMethod, _host, _port, username, password, domain);
			proxy.SetConnectOptions(options);
			IProxyInfoSource source = proxy;
			
			return source.GetProxyInfo();
		}

		/// <summary>
		///     Populates a <see cref="SerializationInfo" /> with the data needed to serialize the target object.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo" /> to populate with data.</param>
		/// <param name="context">The destination for this serialization (see <see cref="StreamingContext" />).</param>
		[SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter = true)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (_credentials != null)
			{
				info.AddValue("userName", _credentials.UserName);
				info.AddValue("password", _credentials.Password);
				info.AddValue("domain", _credentials.Domain);
			}
			else
			{
				// An entry is written even when there are no credentials, because the
				// deserializing constructor always reads userName.
				info.AddValue("userName", null);
			}

			info.AddValue("type", _proxyType);
			info.AddValue("authentication", _authenticationMethod);

			info.AddValue("host", _host);
			info.AddValue("port", _port);

			info.AddValue("proxy", _proxy);
		}

		/// <summary>
		///     Returns the URI of a proxy.
		/// </summary>
		/// <param name="destination">A Uri representing the request resource.</param>
		/// <returns>
		///     A Uri representing the proxy instance.
		/// </returns>
		public Uri GetProxy(Uri destination)
		{
			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}

			if (IsBypassed(destination))
			{
				// When bypassed, the destination itself is returned, which is the IWebProxy
				// convention for connecting directly.
				return destination;
			}

			return _proxy.Address;
		}

		/// <summary>
		///     Indicates whether the proxy should not be used for the specified host.
		/// </summary>
		/// <param name="host">A Uri representing the host to test for proxy bypass.</param>
		/// <returns>
		///     <b>true</b> if the <paramref name="host" /> should bypass the proxy server; otherwise, <b>false</b>.
		/// </returns>
		public bool IsBypassed(Uri host)
		{
			if (host == null)
			{
				throw new ArgumentNullException("host");
			}

			// Rebuilds the address from the current fields first, because type, host and port can
			// change after construction.
			UpdateProxyAddress();
			if (_proxy.Address == null)
			{
				//proxy is turned off
				return true;
			}
			// WebProxy on its own may ignore the local-bypass flag for loopback targets, so the
			// flag decides here when both ends are loopback.
			if (_proxy.Address.IsLoopback && host.IsLoopback)
			{
				//special case for loopback
				return _proxy.BypassProxyOnLocal;
			}
			return _proxy.IsBypassed(host);
		}

		/// <summary>
		///     Returns true if a request can bypass a proxy.
		/// </summary>
		/// <param name="hostName">IP OR DNS hostname.</param>
		/// <param name="port">Port.</param>
		/// <returns>
		///     <b>true</b> if the host should bypass the proxy server; otherwise, <b>false</b>.
		/// </returns>
		public bool IsBypassed(string hostName, int port)
		{
			Uri uri;
			System.Net.IPEndPoint ep = UltimateHelpers.GetEP(hostName, port);
			// If the host does not resolve, or resolves to IPv4, it is used as it stands;
			// otherwise it is wrapped in brackets so an IPv6 address forms a valid URI.
			if (ep == null || ep.AddressFamily == AddressFamily.InterNetwork)
			{
				uri = new Uri("ftp://" + hostName + ":" + port);
			}
			else
			{
				uri = new Uri("ftp://[" + hostName + "]:" + port);
			}

			return IsBypassed(uri);
		}

		private void UpdateProxyAddress()
		{
			string proxyProtocol;
			switch (_proxyType)
			{
				case FtpProxyType.None:
					_proxy.Address = null;
					return;
				case FtpProxyType.Socks4:
					proxyProtocol = "socks4";
					break;
				case FtpProxyType.Socks4A:
					proxyProtocol = "socks4a";
					break;
				case FtpProxyType.Socks5:
					proxyProtocol = "socks5";
					break;
				case FtpProxyType.HttpConnect:
					proxyProtocol = "http";
					break;
				default:
					// The FTP-level proxy types get an "ftp" scheme; this address is only used for
					// bypass checks and by GetProxy.
					proxyProtocol = "ftp";
					break;
			}

			System.Net.IPEndPoint ep = UltimateHelpers.GetEP(_host, _port);

			if (ep == null || ep.AddressFamily == AddressFamily.InterNetwork)
			{
				_proxy.Address = new Uri(proxyProtocol + "://" + _host + ":" + _port);
			}
			else
			{
				_proxy.Address = new Uri(proxyProtocol + "://[" + _host + "]:" + _port);
			}
		}

		///<summary>
		///     Returns the proxy information as a string.
		///</summary>
		///
		///<returns>
		/// The proxy string.
		///</returns>
		///
		public override string ToString()
		{
			string proxyProtocol;
			switch (_proxyType)
			{
				case FtpProxyType.None:
					return "NONE";
				case FtpProxyType.Socks4:
					proxyProtocol = "SOCKS4";
					break;
				case FtpProxyType.Socks4A:
					proxyProtocol = "SOCKS4A";
					break;
				case FtpProxyType.Socks5:
					proxyProtocol = "SOCKS5";
					break;
				case FtpProxyType.HttpConnect:
					proxyProtocol = "HTTP CONNECT";
					break;
				case FtpProxyType.Site:
					proxyProtocol = "FTP SITE";
					break;
				case FtpProxyType.User:
					proxyProtocol = "FTP USER";
					break;
				case FtpProxyType.Open:
					proxyProtocol = "FTP OPEN";
					break;
				default:
					proxyProtocol = "UNKNOWN";
					break;
			}

			return string.Format("{0} {1}:{2}", proxyProtocol, _host, _port);
		}

		#endregion

		#region Properties

		/// <summary>
		///     Gets or sets the <see cref="FtpProxyHttpConnectAuthMethod" /> for the <see cref="FtpProxy" />.
		/// </summary>
		public FtpProxyHttpConnectAuthMethod AuthenticationMethod
		{
			get { return _authenticationMethod; }
			set
			{
				if (!Enum.IsDefined(typeof (FtpProxyHttpConnectAuthMethod), value))
				{
					throw new ArgumentOutOfRangeException("value", value,
					                                      "Argument is out of range of valid values.");
				}

				_authenticationMethod = value;
			}
		}

		/// <summary>
		///     Gets the bypass list as an <see cref="System.Collections.ArrayList" /> object.
		/// </summary>
		public System.Collections.ArrayList BypassArrayList
		{
			get { return _proxy.BypassArrayList; }
		}

		/// <summary>
		///     Gets or sets a list of addresses that does not use the proxy server.
		/// </summary>
		public string[] BypassList
		{
			get { return _proxy.BypassList; }
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				_proxy.BypassList = value;
			}
		}

		/// <summary>
		///     Gets or sets a Boolean indicating whether the FTP proxy will be used for local computer connections.
		/// </summary>
		public bool BypassProxyOnLocal
		{
			get { return _proxy.BypassProxyOnLocal; }
			set { _proxy.BypassProxyOnLocal = value; }
		}

		/// <summary>
		///     Gets or sets an <see cref="ICredentials" /> for the proxy server.
		/// </summary>
		public ICredentials Credentials
		{
			get { return _credentials; }
			set
			{
				// Only NetworkCredential is supported, because the user name, password and domain
				// are read from it when connecting and when serializing.
				if (value != null && !(value is NetworkCredential))
				{
					throw new NotSupportedException("Unsupported credential type.");
				}
				_credentials = (NetworkCredential) value;
			}
		}

		/// <summary>
		///     Gets or sets the host name or IP address of the proxy server.
		/// </summary>
		public string Server
		{
			get { return _host; }
			set { _host = value; }
		}

		/// <summary>
		///     Gets or sets the password in the credentials object associated with this <see cref="FtpProxy" />.
		/// </summary>
		public string Password
		{
			get
			{
				if (_credentials == null)
				{
					return null;
				}
				return _credentials.Password;
			}
			set
			{
				if (_credentials == null)
				{
					// Setting any single credential part creates an empty credential first, so
					// setting only Password also turns on an empty user name.
					_credentials = new NetworkCredential();
				}
				_credentials.Password = value;
			}
		}

		/// <summary>
		///     Gets or sets the port number of the proxy server.
		/// </summary>
		public int Port
		{
			get { return _port; }
			set
			{
				if (value < 1 || value > 65535)
				{
					throw new ArgumentOutOfRangeException("value", value,
					                                      "Port is out of range of valid values.");
				}
				_port = value;
			}
		}

		/// <summary>
		///     Gets or sets the FTP proxy type.
		/// </summary>
		public FtpProxyType ProxyType
		{
			get { return _proxyType; }
			set
			{
				if (!Enum.IsDefined(typeof (FtpProxyType), value))
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}

				_proxyType = value;
			}
		}

		/// <summary>
		///     Gets or sets the user name of the user that is authenticating the proxy on the external (public) connection.
		/// </summary>
		public string UserName
		{
			get
			{
				if (_credentials == null)
				{
					return null;
				}
				return _credentials.UserName;
			}
			set
			{
				if (_credentials == null)
				{
					_credentials = new NetworkCredential();
				}
				_credentials.UserName = value;
			}
		}

		/// <summary>
		///     Gets or sets the domain of the user, used only in NTLM authentication.
		/// </summary>
		public string Domain
		{
			get
			{
				if (_credentials == null)
				{
					return null;
				}
				return _credentials.Domain;
			}
			set
			{
				if (_credentials == null)
				{
					_credentials = new NetworkCredential();
				}
				_credentials.Domain = value;
			}
		}

		#endregion
	}
}
