using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests
{
	public class ProxyTests
	{
		static string Host => TestFtp.Env("FTP_HOST");
		/// <summary>
		/// int.Parse throws if the variable is missing or not a number.
		/// </summary>
		static int Port(string name) => int.Parse(TestFtp.Env(name));

		static FtpProxy Proxy(FtpProxyType type, string portVariable, string proxyPassword = null)
		{
			var proxy = new FtpProxy(type, Host, Port(portVariable));
			if (proxyPassword != null)
				proxy.Credentials = new NetworkCredential(TestFtp.Env("PROXY_USER"), proxyPassword);
			return proxy;
		}

		static Ftp ConnectThrough(FtpProxy proxy, string target, List<string> replies = null)
		{
			Ftp ftp = TestFtp.Create();
			if (replies != null)
				ftp.CommandResponse += (sender, e) => { if (e.Response != null) replies.Add(e.Response); };
			ftp.Proxy = proxy;
			// Passive mode lets the client open the data connection, so it can go through the
			// proxy too.
			ftp.Passive = true;
			try
			{
				ftp.Connect(target, Port("FTP_PORT"));
				ftp.Authenticate(TestFtp.Env("FTP_USER"), TestFtp.Env("FTP_PASS"));
				return ftp;
			}
			catch
			{
				ftp.Dispose();
				throw;
			}
		}

		// Connect and log in through the proxy, list a fresh directory and download the file in it.
		static void ListAndDownloadThrough(FtpProxy proxy, string target = null, List<string> replies = null)
		{
			string dir = TestFtp.NewRemoteDir();
			// The proxy's ToString goes into the content, so each case downloads different bytes.
			byte[] content = Encoding.ASCII.GetBytes("through " + proxy);
			// Substring(1) drops the leading slash so that Path.Combine keeps TestFtp.Root.
			File.WriteAllBytes(Path.Combine(TestFtp.Root, dir.Substring(1), "known.txt"), content);
			using (Ftp ftp = ConnectThrough(proxy, target ?? Host, replies))
			{
				var names = ((FtpFileInfoCollection)ftp.ListDirectory(dir)).Cast<FtpFileInfo>().Select(f => f.Name);
				Assert.Contains("known.txt", names);
				var data = new MemoryStream();
				ftp.DownloadFile(dir + "/known.txt", data);
				Assert.Equal(content, data.ToArray());
				Assert.Same(proxy, ftp.Proxy);
			}
		}

		[Theory]
		[InlineData(FtpProxyType.Socks4, "SOCKS_PORT", false)]      // dante
		[InlineData(FtpProxyType.Socks5, "SOCKS_PORT", false)]      // dante
		[InlineData(FtpProxyType.Socks5, "SOCKS5_AUTH_PORT", true)] // microsocks, user name and password
		[InlineData(FtpProxyType.HttpConnect, "HTTP_PROXY_PORT", false)]      // tinyproxy
		[InlineData(FtpProxyType.HttpConnect, "HTTP_PROXY_AUTH_PORT", true)]  // tinyproxy, Basic
		public void SocketProxyCarriesControlAndDataConnections(FtpProxyType type, string portVariable, bool credentials)
		{
			ListAndDownloadThrough(Proxy(type, portVariable, credentials ? TestFtp.Env("PROXY_PASS") : null));
		}

		[Fact]
		public void Socks4ASendsTheHostNameToTheProxy()
		{
			// ssh -D resolves the name; dante, which has no SOCKS4A, refuses the same request.
			IPAddress address;
			// An address is turned into a host name by reverse lookup, so a name, not an address,
			// reaches the proxy.
			string name = IPAddress.TryParse(Host, out address) ? Dns.GetHostEntry(address).HostName : Host;
			Assert.False(IPAddress.TryParse(name, out address));
			ListAndDownloadThrough(Proxy(FtpProxyType.Socks4A, "SOCKS4A_PORT"), name);
			// A proxy without SOCKS4A refuses the request, and this shows up as ConnectionFailed.
			var e = Assert.Throws<FtpException>(() => ConnectThrough(Proxy(FtpProxyType.Socks4A, "SOCKS_PORT"), name));
			Assert.Equal(FtpExceptionStatus.ConnectionFailed, e.Status);
		}

		[Theory]
		[InlineData(FtpProxyType.User, "FTPPROXY_USERHOST_PORT")] // proftpd mod_proxy: USER user@host:port
		[InlineData(FtpProxyType.Site, "FTP_SITE_PROXY_PORT")]    // stubs/relay/ftp-relay.py: SITE host:port
		[InlineData(FtpProxyType.Open, "FTP_OPEN_PROXY_PORT")]    // stubs/relay/ftp-relay.py: OPEN host:port
		public void FtpLevelProxyReachesTheServer(FtpProxyType type, string portVariable)
		{
			// USER user@host logs in only through the proxy; the relay shows itself by its banner.
			var replies = new List<string>();
			ListAndDownloadThrough(Proxy(type, portVariable), null, replies);
			if (type != FtpProxyType.User)
				Assert.StartsWith("220 FTP relay", replies[0]);
		}

		[Theory]
		[InlineData(FtpProxyType.Socks5, "SOCKS5_AUTH_PORT")]
		[InlineData(FtpProxyType.HttpConnect, "HTTP_PROXY_AUTH_PORT")]
		public void WrongProxyCredentialsFailTheConnect(FtpProxyType type, string portVariable)
		{
			var e = Assert.Throws<FtpException>(() => ConnectThrough(Proxy(type, portVariable, "wrong-" + TestFtp.Env("PROXY_PASS")), Host));
			Assert.Equal(FtpExceptionStatus.ConnectionFailed, e.Status);
			// A proxy failure is wrapped, with ProxySocketException as the inner exception.
			Assert.IsType<ProxySocketException>(e.InnerException);
		}

		[Fact]
		public void NtlmToAnHttpProxyIsRefusedClearly()
		{
			var proxy = Proxy(FtpProxyType.HttpConnect, "HTTP_PROXY_AUTH_PORT", TestFtp.Env("PROXY_PASS"));
			proxy.AuthenticationMethod = FtpProxyHttpConnectAuthMethod.Ntlm;
			var e = Assert.Throws<FtpException>(() => ConnectThrough(proxy, Host));
			Assert.Equal(FtpExceptionStatus.ConnectionFailed, e.Status);
			Assert.Contains("NTLM", e.Message);
		}

		[Fact]
		public void EachConnectUsesTheProxySettingsOfThatMoment()
		{
			var proxy = Proxy(FtpProxyType.Socks5, "SOCKS5_AUTH_PORT", TestFtp.Env("PROXY_PASS"));
			using (Ftp ftp = ConnectThrough(proxy, Host))
			{
				ftp.Disconnect();
				// The same proxy instance is read again on each Connect, so the changed password
				// takes effect.
				proxy.Password = "wrong-" + proxy.Password;
				Assert.Throws<FtpException>(() => ftp.Connect(Host, Port("FTP_PORT")));
			}
		}

		[Fact]
		public void BypassedHostConnectsDirectly()
		{
			// The proxy refuses its credentials, so only a direct connection succeeds. With a loopback
			// proxy and a loopback server FtpProxy lets BypassProxyOnLocal decide, not the bypass list
			// (the list is in BypassRules).
			var proxy = Proxy(FtpProxyType.Socks5, "SOCKS5_AUTH_PORT", "wrong-" + TestFtp.Env("PROXY_PASS"));
			proxy.BypassList = new[] { Regex.Escape(Host) };
			// The bypass list alone still sends this loopback connection through the proxy, which
			// refuses the wrong password.
			Assert.Throws<FtpException>(() => ConnectThrough(proxy, Host));
			proxy.BypassProxyOnLocal = true;
			using (Ftp ftp = ConnectThrough(proxy, Host))
			{
				Assert.True(ftp.IsConnected);
			}
		}

		[Fact]
		public void ToStringNamesTypeHostAndPort()
		{
			Assert.Equal("NONE", new FtpProxy().ToString());
			Assert.Equal("SOCKS5 proxy.example:1080", new FtpProxy(FtpProxyType.Socks5, "proxy.example", 1080).ToString());
			Assert.Equal("SOCKS4A 10.0.0.1:1081", new FtpProxy(FtpProxyType.Socks4A, "10.0.0.1", 1081).ToString());
			Assert.Equal("HTTP CONNECT 10.0.0.1:8080", new FtpProxy(FtpProxyType.HttpConnect, "10.0.0.1", 8080).ToString());
			// Port defaults to 21 when it is not given.
			Assert.Equal("FTP USER 10.0.0.1:21", new FtpProxy { ProxyType = FtpProxyType.User, Server = "10.0.0.1" }.ToString());
		}

		[Fact]
		public void PortMustBeFrom1To65535()
		{
			var proxy = new FtpProxy();
			Assert.Equal(21, proxy.Port);
			proxy.Port = 65535;
			// Rejected values leave the last valid port in place.
			Assert.Throws<ArgumentOutOfRangeException>(() => proxy.Port = 0);
			Assert.Throws<ArgumentOutOfRangeException>(() => proxy.Port = 65536);
			Assert.Throws<ArgumentOutOfRangeException>(() => new FtpProxy(FtpProxyType.Socks5, "10.0.0.1", 70000));
			Assert.Equal(65535, proxy.Port);
		}

		[Fact]
		public void BypassRules()
		{
			Assert.True(new FtpProxy().IsBypassed("192.0.2.10", 21));          // None: always direct
			var proxy = new FtpProxy(FtpProxyType.Socks5, "10.0.0.1", 1080, false, new[] { @"192\.0\.2\.\d+" }, null);
			Assert.True(proxy.IsBypassed("192.0.2.10", 21));
			Assert.False(proxy.IsBypassed("198.51.100.1", 21));
			// GetProxy returns the proxy URI for proxied hosts and the destination itself for
			// bypassed ones.
			Assert.Equal(new Uri("socks5://10.0.0.1:1080"), proxy.GetProxy(new Uri("ftp://198.51.100.1:21")));
			Assert.Equal(new Uri("ftp://192.0.2.10:21"), proxy.GetProxy(new Uri("ftp://192.0.2.10:21")));
			var local = new FtpProxy(FtpProxyType.Socks5, "127.0.0.1", 1080);   // loopback to loopback
			// A loopback target is not bypassed unless BypassProxyOnLocal is set.
			Assert.False(local.IsBypassed("127.0.0.1", 21));
			local.BypassProxyOnLocal = true;
			Assert.True(local.IsBypassed("127.0.0.1", 21));
			Assert.Throws<ArgumentNullException>(() => proxy.BypassList = null);
			// Only a NetworkCredential is accepted.
			Assert.Throws<NotSupportedException>(() => proxy.Credentials = new CredentialCache());
		}

		[Fact]
		public void SerializationRoundTripKeepsEverySetting()
		{
			var proxy = new FtpProxy(FtpProxyType.HttpConnect, FtpProxyHttpConnectAuthMethod.Ntlm, "10.0.0.1", 8080, true,
			                         new NetworkCredential("u", "p", "d")) { BypassList = new[] { @"192\.0\.2\.\d+" } };
			FtpProxy copy = RoundTrip(proxy);
			Assert.Equal(proxy.ToString(), copy.ToString());
			Assert.Equal(FtpProxyHttpConnectAuthMethod.Ntlm, copy.AuthenticationMethod);
			Assert.Equal(new[] { "u", "p", "d" }, new[] { copy.UserName, copy.Password, copy.Domain });
			Assert.True(copy.BypassProxyOnLocal);
			Assert.Equal(proxy.BypassList, copy.BypassList);
			Assert.True(copy.IsBypassed("192.0.2.10", 21));
			// A proxy without credentials round-trips to null credentials.
			Assert.Null(RoundTrip(new FtpProxy(FtpProxyType.Socks4, "10.0.0.1", 1080)).Credentials);
		}

		static FtpProxy RoundTrip(FtpProxy proxy)
		{
			var formatter = new BinaryFormatter();
			var stream = new MemoryStream();
			formatter.Serialize(stream, proxy);
			// The stream is rewound before it is read back.
			stream.Position = 0;
			return (FtpProxy)formatter.Deserialize(stream);
		}
	}
}
