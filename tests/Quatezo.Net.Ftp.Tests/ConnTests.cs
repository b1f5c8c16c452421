using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Quatezo.IO;
using Quatezo.Net;
using Quatezo.Security;
using Xunit;

namespace Quatezo.Tests
{
	public class ConnTests
	{
		/// <summary>
		/// The certificate is trusted before connecting, because the TLS ports serve a self-signed
		/// one.
		/// </summary>
		static Ftp Connect(string portVariable, SecurityMode mode)
		{
			Ftp ftp = TestFtp.Create();
			TestFtp.TrustServerCertificate(ftp);
			ftp.Connect(TestFtp.Env("FTP_HOST"), int.Parse(TestFtp.Env(portVariable)), mode);
			return ftp;
		}

		// J2/J3/J4: plain, explicit (optional and required TLS) and implicit; login; QUIT.
		[Theory]
		[InlineData("FTP_PORT", SecurityMode.None)]
		[InlineData("FTP_PORT", SecurityMode.Explicit)]
		[InlineData("FTP_TLS_REQUIRED_PORT", SecurityMode.Explicit)]
		[InlineData("FTPS_IMPLICIT_PORT", SecurityMode.Implicit)]
		public void ConnectLogInAndDisconnect(string portVariable, SecurityMode mode)
		{
			var commands = new List<string>();
			using (Ftp ftp = Connect(portVariable, mode))
			{
				Assert.Equal(mode != SecurityMode.None, ftp.IsConnectionSecured);
				// Subscribed after Connect, so only commands from login onward are recorded.
				ftp.CommandResponse += (s, e) => commands.Add(e.Command);
				ftp.Authenticate(TestFtp.Env("FTP_USER"), TestFtp.Env("FTP_PASS"));
				Assert.Equal("/", ftp.GetCurrentDirectory());
				ftp.Disconnect();
				Assert.Contains("QUIT", commands);
				// Once disconnected, the property throws instead of returning false.
				Assert.Throws<InvalidOperationException>(() => ftp.IsConnectionSecured);
			}
		}

		// A plain FTP server on the implicit port: the handshake fails and the server's reply tells why.
		[Fact]
		public void ImplicitTlsAgainstPlainServerSaysUseExplicit()
		{
			using (Ftp ftp = TestFtp.Create())
			{
				var x = Assert.Throws<FtpException>(() => ftp.Connect(TestFtp.Env("FTP_HOST"), int.Parse(TestFtp.Env("FTP_PORT")), SecurityMode.Implicit));
				Assert.Contains("Explicit security mode", x.Message);
			}
		}

		[Theory]
		[InlineData("FTP_PORT", SecurityMode.Explicit)]
		[InlineData("FTPS_IMPLICIT_PORT", SecurityMode.Implicit)]
		public void CertificateReceivedShowsServerCertificateAndRefusalFailsConnect(string portVariable, SecurityMode mode)
		{
			var expected = new X509Certificate2(TestFtp.Env("FTP_TLS_CERT"));
			// Without a handler the system's validation decides, and it refuses the self-signed certificate.
			using (Ftp ftp = TestFtp.Create())
				Assert.Throws<SecureSocketException>(() => ftp.Connect(TestFtp.Env("FTP_HOST"), int.Parse(TestFtp.Env(portVariable)), mode));
			using (Ftp ftp = TestFtp.Create())
			{
				X509Certificate2 seen = null;
				ftp.CertificateReceived += (s, e) =>
				{
					seen = e.Certificate;
					// Refusing the certificate makes Connect fail with SecureSocketException.
					e.Accept = false;
				};
				Assert.Throws<SecureSocketException>(() => ftp.Connect(TestFtp.Env("FTP_HOST"), int.Parse(TestFtp.Env(portVariable)), mode));
				Assert.Equal(expected.Thumbprint, seen.Thumbprint);
				Assert.Throws<InvalidOperationException>(() => ftp.IsConnectionSecured);

				// The same object accepts it on the next try.
				ftp.CertificateReceived += (s, e) => e.Accept = true;
				ftp.Connect(TestFtp.Env("FTP_HOST"), int.Parse(TestFtp.Env(portVariable)), mode);
				Assert.True(ftp.IsConnectionSecured);
			}
		}

		[Fact]
		public void WrongPasswordGivesTheServers530()
		{
			using (Ftp ftp = Connect("FTP_PORT", SecurityMode.Explicit))
			{
				var x = Assert.Throws<FtpException>(() => ftp.Authenticate(TestFtp.Env("FTP_USER"), "wrong-password"));
				Assert.Equal(FtpExceptionStatus.ProtocolError, x.Status);
				Assert.Equal(530, x.Response.Code);
				// The message ends with the reply code in parentheses.
				Assert.EndsWith("(530).", x.Message);
			}
		}

		// J7: PBSZ 0 / PROT P before the transfers; the TLS-required port refuses clear data.
		[Fact]
		public void ListingAndDownloadRunOverProtP()
		{
			string dir = TestFtp.NewRemoteDir();
			File.WriteAllText(Path.Combine(TestFtp.Root, dir.TrimStart('/'), "p.txt"), "protected\n");
			var commands = new List<string>();
			using (Ftp ftp = Connect("FTP_TLS_REQUIRED_PORT", SecurityMode.Explicit))
			{
				ftp.Authenticate(TestFtp.Env("FTP_USER"), TestFtp.Env("FTP_PASS"));
				// Subscribed after login, so the PBSZ and PROT P found below were sent for the
				// transfers.
				ftp.CommandResponse += (s, e) => commands.Add(e.Command);
				Assert.True(ftp.SecureDataTransfers);

				IFileInfoCollection list = ftp.ListDirectory(dir);
				Assert.Contains("p.txt", list.Cast<IFileInfo>().Select(f => f.Name));
				var data = new MemoryStream();
				ftp.DownloadFile(dir + "/p.txt", data);
				Assert.Equal("protected\n", Encoding.ASCII.GetString(data.ToArray()));

				Assert.Contains("PBSZ 0", commands);
				// One PROT P serves both the listing and the download.
				Assert.Equal(1, commands.Count(c => c == "PROT P"));
			}
		}

		// CCC: the control channel goes on in plain text, and data stays protected.
		[Fact]
		public void ClearCommandChannelLeavesWorkingPlainControlChannel()
		{
			string dir = TestFtp.NewRemoteDir();
			File.WriteAllText(Path.Combine(TestFtp.Root, dir.TrimStart('/'), "c.txt"), "ccc");
			using (Ftp ftp = Connect("FTP_PORT", SecurityMode.Explicit))
			{
				ftp.Authenticate(TestFtp.Env("FTP_USER"), TestFtp.Env("FTP_PASS"));
				ftp.ClearCommandChannel();
				Assert.False(ftp.IsConnectionSecured);
				Assert.Equal("/", ftp.GetCurrentDirectory());
				var data = new MemoryStream();
				ftp.DownloadFile(dir + "/c.txt", data);
				Assert.Equal("ccc", Encoding.ASCII.GetString(data.ToArray()));
				ftp.Disconnect();
			}
		}

		[Fact]
		public void ClearCommandChannelWithoutTlsThrows()
		{
			using (Ftp ftp = TestFtp.Login())
			{
				// CCC on a connection without TLS throws, and the connection still answers.
				Assert.Throws<InvalidOperationException>(() => ftp.ClearCommandChannel());
				Assert.Equal("/", ftp.GetCurrentDirectory());
			}
		}

		// J22: KeepAlive sends NOOP and reads its reply.
		[Fact]
		public void KeepAliveSendsNoop()
		{
			var lines = new List<string>();
			using (Ftp ftp = TestFtp.Login())
			{
				// Command is null on a reply event, so this list holds both the commands and the
				// replies.
				ftp.CommandResponse += (s, e) => lines.Add(e.Command ?? e.Response);
				ftp.KeepAlive();
				Assert.Equal("NOOP", lines.First());
				// "200 " with a space is the final line of the reply.
				Assert.StartsWith("200 ", lines.Last());
			}
		}

		// A multi-line reply is one response: FEAT through SendCommand/ReadResponse.
		[Fact]
		public void MultiLineReplyIsReadAsOne()
		{
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.SendCommand("FEAT");
				FtpResponse r = ftp.ReadResponse();
				Assert.Equal(211, r.Code);
				Assert.StartsWith("211-", r.RawResponse);
				// A feature line appears inside the raw text, after a line break and a leading
				// space.
				Assert.Contains("\r\n MLST ", r.RawResponse);
				Assert.EndsWith("211 End\r\n", r.RawResponse);
				// The NOOP reply would be wrong if any FEAT line had been left unread.
				ftp.SendCommand("NOOP");
				Assert.Equal(200, ftp.ReadResponse().Code);
			}
		}
	}
}
