using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Quatezo.IO;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests
{
	public class DataTests
	{
		// Random bytes from 16 values (CR, LF, NUL among them): MODE Z halves them. (Data that turns
		// from repetitive to random mid-file makes the server's mod_deflate fail an upload with 451.)
		static readonly byte[] Alphabet = { 0, 10, 13, 32, 48, 65, 97, 122, 127, 128, 129, 160, 200, 240, 254, 255 };

		static byte[] Data(int size)
		{
			var data = new byte[size];
			new Random(size).NextBytes(data);
			for (int i = 0; i < size; i++)
				data[i] = Alphabet[data[i] & 15];
			return data;
		}

		static string Disk(string remotePath) => Path.Combine(TestFtp.Root, remotePath.TrimStart('/'));

		static List<string> Commands(Ftp ftp)
		{
			var commands = new List<string>();
			// Only commands are kept. Reply events, whose Command is null, are skipped.
			ftp.CommandResponse += (s, e) => { if (e.Command != null) commands.Add(e.Command); };
			return commands;
		}

		// J13/J14/J26/J27/J7: upload and download 300 KB in each data-connection set-up.
		[Theory]
		[InlineData(true, FtpTransferMode.Stream, false, "PASV")]
		[InlineData(false, FtpTransferMode.Stream, false, "PORT ")]
		[InlineData(true, FtpTransferMode.ZlibCompressed, false, "MODE Z")]
		[InlineData(false, FtpTransferMode.ZlibCompressed, false, "MODE Z")]
		[InlineData(true, FtpTransferMode.Stream, true, "PROT P")]
		[InlineData(false, FtpTransferMode.Stream, true, "PROT P")]
		public void RoundTrip300KB(bool passive, FtpTransferMode mode, bool tls, string expectedCommand)
		{
			byte[] data = Data(300 * 1024);
			string path = TestFtp.NewRemoteDir() + "/f.bin";
			using (Ftp ftp = TestFtp.Create())
			{
				TestFtp.TrustServerCertificate(ftp);
				ftp.Connect(TestFtp.Env("FTP_HOST"), int.Parse(TestFtp.Env("FTP_PORT")), tls ? SecurityMode.Explicit : SecurityMode.None);
				ftp.Authenticate(TestFtp.Env("FTP_USER"), TestFtp.Env("FTP_PASS"));
				ftp.Passive = passive;
				ftp.TransferMode = mode;
				// Recording starts after the settings, so the count below covers only the two
				// transfers: one PASV or PORT each.
				var commands = Commands(ftp);

				Assert.Equal(data.Length, ftp.UploadFile(new MemoryStream(data), path));
				Assert.Equal(data, File.ReadAllBytes(Disk(path)));
				var back = new MemoryStream();
				Assert.Equal(data.Length, ftp.DownloadFile(path, back));
				Assert.Equal(data, back.ToArray());

				Assert.Contains(commands, c => c.StartsWith(expectedCommand));
				Assert.Equal(2, commands.Count(c => c.StartsWith(passive ? "PASV" : "PORT ")));
			}
		}

		[Fact]
		public void DownloadFromRemoteOffsetGivesTheTail()
		{
			byte[] data = Data(50000);
			string path = TestFtp.NewRemoteDir() + "/f.bin";
			File.WriteAllBytes(Disk(path), data);
			using (Ftp ftp = TestFtp.Login())
			{
				var tail = new MemoryStream();
				// 50000 - 12345 = 37655 bytes come back, starting at byte 12345.
				Assert.Equal(50000 - 12345, ftp.DownloadFile(path, tail, 12345));
				Assert.Equal(data.Skip(12345).ToArray(), tail.ToArray());
			}
		}

		[Fact]
		public void AppendFileExtendsTheRemoteFile()
		{
			string path = TestFtp.NewRemoteDir() + "/a.txt";
			File.WriteAllText(Disk(path), "abc");
			using (Ftp ftp = TestFtp.Login())
			{
				var commands = Commands(ftp);
				Assert.Equal(3, ftp.AppendFile(new MemoryStream(Encoding.ASCII.GetBytes("def")), path));
				Assert.Equal("abcdef", File.ReadAllText(Disk(path)));
				Assert.Contains("APPE " + path, commands);
				// APPE sends the whole stream without a REST offset.
				Assert.DoesNotContain(commands, c => c.StartsWith("REST"));
			}
		}

		// J16: only the missing tail goes over; equal sizes give 0, a longer target -1.
		[Fact]
		public void ResumeSendsOnlyTheMissingTail()
		{
			byte[] data = Data(100000);
			string dir = TestFtp.NewRemoteDir();
			File.WriteAllBytes(Disk(dir + "/up.bin"), data.Take(30000).ToArray());
			File.WriteAllBytes(Disk(dir + "/down.bin"), data);
			string local = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(local, data.Take(70000).ToArray());
				using (Ftp ftp = TestFtp.Login())
				{
					// The remote file holds 30000 bytes, so only 70000 of the 100000 are sent.
					Assert.Equal(70000, ftp.ResumeUploadFile(new MemoryStream(data), dir + "/up.bin"));
					Assert.Equal(data, File.ReadAllBytes(Disk(dir + "/up.bin")));
					Assert.Equal(0, ftp.ResumeUploadFile(new MemoryStream(data), dir + "/up.bin"));
					// The 10-byte source is shorter than the 100000-byte remote file, so the
					// result is -1.
					Assert.Equal(-1, ftp.ResumeUploadFile(new MemoryStream(data, 0, 10), dir + "/up.bin"));

					// The local file holds 70000 bytes, so 30000 are fetched.
					Assert.Equal(30000, ftp.ResumeDownloadFile(dir + "/down.bin", local));
					Assert.Equal(data, File.ReadAllBytes(local));
				}
			}
			finally
			{
				File.Delete(local);
			}
		}

		// J17: the name comes from the server's reply ("150 FILE: name").
		[Fact]
		public void UploadUniqueFileReturnsTheNameTheServerChose()
		{
			string dir = TestFtp.NewRemoteDir();
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.SetCurrentDirectory(dir);
				string name = ftp.UploadUniqueFile(new MemoryStream(Encoding.ASCII.GetBytes("unique")));
				Assert.False(string.IsNullOrEmpty(name));
				// GetFileName keeps only the name, whatever path the reply carried.
				Assert.Equal("unique", File.ReadAllText(Disk(dir + "/" + Path.GetFileName(name))));
			}
		}

		// J18: the returned streams move the data; closing them ends the transfer and frees the object.
		[Theory]
		[InlineData(FtpTransferMode.Stream)]
		[InlineData(FtpTransferMode.ZlibCompressed)]
		public void UploadAndDownloadStreams(FtpTransferMode mode)
		{
			byte[] data = Data(200000);
			string path = TestFtp.NewRemoteDir() + "/s.bin";
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.TransferMode = mode;
				using (Stream up = ftp.GetUploadStream(path))
					up.Write(data, 0, data.Length);
				Assert.Equal(data, File.ReadAllBytes(Disk(path)));

				var back = new MemoryStream();
				using (Stream down = ftp.GetDownloadStream(path))
					down.CopyTo(back);
				Assert.Equal(data, back.ToArray());

				// End minus 100 starts at byte 199900 of 200000, giving the last 100 bytes.
				using (Stream down = ftp.GetDownloadStream(path, SeekOrigin.End, -100))
				{
					back = new MemoryStream();
					down.CopyTo(back);
				}
				Assert.Equal(data.Skip(data.Length - 100).ToArray(), back.ToArray());
				// A command after the streams are closed shows the object is free again.
				Assert.Equal(data.Length, ftp.GetFileLength(path));
			}
		}

		// A download stream closed before its end aborts the transfer; the connection goes on.
		[Fact]
		public void ClosingADownloadStreamEarlyAborts()
		{
			string path = TestFtp.NewRemoteDir() + "/big.bin";
			// 8 << 20 = 8388608 bytes, far more than the 1000 read before the stream is closed.
			File.WriteAllBytes(Disk(path), Data(8 << 20));
			using (Ftp ftp = TestFtp.Login())
			{
				var commands = Commands(ftp);
				using (Stream down = ftp.GetDownloadStream(path))
					Assert.True(down.Read(new byte[1000], 0, 1000) > 0);
				Assert.Contains("ABOR", commands);
				// The connection still answers after ABOR, and the remote file is untouched.
				Assert.Equal(8 << 20, ftp.GetFileLength(path));
			}
		}

		// A download that fails before its data flows leaves the object free: a missing file, an
		// offset before the start, a local file that can't be made.
		[Fact]
		public void FailedDownloadStartsLeaveTheObjectFree()
		{
			string path = TestFtp.NewRemoteDir() + "/f.bin";
			File.WriteAllBytes(Disk(path), Data(100));
			using (Ftp ftp = TestFtp.Login())
			{
				Assert.Throws<FtpException>(() => ftp.GetDownloadStream(path + ".none"));
				Assert.False(ftp.IsBusy);
				// -101 from the end of a 100-byte file lies before its start.
				Assert.Throws<FtpException>(() => ftp.GetDownloadStream(path, SeekOrigin.End, -101));
				Assert.False(ftp.IsBusy);
				// The Guid directory doesn't exist, so the local file can't be created.
				Assert.ThrowsAny<IOException>(() => ftp.DownloadFile(path, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "f.bin")));
				Assert.False(ftp.IsBusy);
				Assert.Equal(100, ftp.GetFileLength(path));
			}
		}

		// J13: a download to a stream reports its start, its blocks and its end as a download.
		[Fact]
		public void DownloadToAStreamReportsProgressAsADownload()
		{
			byte[] data = Data(300 * 1024);
			string path = TestFtp.NewRemoteDir() + "/p.bin";
			File.WriteAllBytes(Disk(path), data);
			using (Ftp ftp = TestFtp.Login())
			{
				var states = new List<TransferState>();
				long last = 0;
				ftp.Progress += (s, e) => { states.Add(e.State); last = e.BytesTransferred; };
				ftp.DownloadFile(path, new MemoryStream());
				Assert.Equal(TransferState.PreOperation, states.First());
				Assert.Contains(TransferState.Download, states);
				Assert.Equal(TransferState.FileDownloaded, states.Last());
				Assert.Equal(data.Length, last);
			}
		}

		// J12/J25: SIZE, MDTM and MFMT agree with the file on the server's disk.
		[Fact]
		public void LengthAndTimesAgreeWithTheServer()
		{
			string path = TestFtp.NewRemoteDir() + "/t.bin";
			File.WriteAllBytes(Disk(path), Data(4321));
			using (Ftp ftp = TestFtp.Login())
			{
				Assert.Equal(4321, ftp.GetFileLength(path));
				Assert.Equal(File.GetLastWriteTimeUtc(Disk(path)), ftp.GetLastWriteTime(path), TimeSpan.FromSeconds(1));

				var when = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
				ftp.SetLastWriteTime(path, when);
				Assert.Equal(when, File.GetLastWriteTimeUtc(Disk(path)));
				// The time is converted to UTC before comparing.
				Assert.Equal(when, ftp.GetLastWriteTime(path).ToUniversalTime());

				TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
				// Expected within two minutes of this machine's own UTC offset.
				Assert.InRange(ftp.GetServerTimeDifference(), offset - TimeSpan.FromMinutes(2), offset + TimeSpan.FromMinutes(2));
			}
		}

		// J30: Cancel from a Progress handler ends the transfer with FileOperationException.
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void CancelFromProgressStopsTheTransfer(bool upload)
		{
			byte[] data = Data(4 << 20);
			string path = TestFtp.NewRemoteDir() + "/c.bin";
			if (!upload)
				File.WriteAllBytes(Disk(path), data);
			using (Ftp ftp = TestFtp.Login())
			{
				long seen = 0;
				ftp.Progress += (s, e) =>
				{
					// The assignment records the last count. The transfer is cancelled at 262144
					// bytes.
					if ((e.State == TransferState.Uploading || e.State == TransferState.Download) && (seen = e.BytesTransferred) >= 256 * 1024)
						ftp.Cancel();
				};
				Assert.Throws<FileOperationException>(() =>
				{
					if (upload)
						ftp.UploadFile(new MemoryStream(data), path);
					else
						ftp.DownloadFile(path, new MemoryStream());
				});
				// Stopping below 4194304 bytes shows the transfer ended early.
				Assert.InRange(seen, 256 * 1024, data.Length - 1);
			}
		}

		// J27: TYPE A lets the server turn CRLF into its own line ends and back.
		[Fact]
		public void AsciiTypeConvertsLineEnds()
		{
			string path = TestFtp.NewRemoteDir() + "/a.txt";
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.TransferType = FtpTransferType.Ascii;
				ftp.UploadFile(new MemoryStream(Encoding.ASCII.GetBytes("a\r\nb\r\n")), path);
				// The server stores LF line ends and sends CRLF back.
				Assert.Equal("a\nb\n", File.ReadAllText(Disk(path)));
				var back = new MemoryStream();
				ftp.DownloadFile(path, back);
				Assert.Equal("a\r\nb\r\n", Encoding.ASCII.GetString(back.ToArray()));
			}
		}

		// J26/J28: active mode listens in SetLocalPortRange's range; the speed limits hold.
		[Fact]
		public void PortRangeAndSpeedLimits()
		{
			byte[] data = Data(150 * 1024);
			string path = TestFtp.NewRemoteDir() + "/p.bin";
			using (Ftp ftp = TestFtp.Login())
			{
				var commands = Commands(ftp);
				ftp.Passive = false;
				// Ten ports, 47100 to 47109.
				ftp.SetLocalPortRange(47100, 47109);
				ftp.MaxUploadSpeed = 100;
				ftp.MaxDownloadSpeed = 100;
				var watch = System.Diagnostics.Stopwatch.StartNew();
				ftp.UploadFile(new MemoryStream(data), path);
				// Under these limits, 150 KB must take at least a second each way.
				Assert.InRange(watch.ElapsedMilliseconds, 1000, 20000);
				watch.Restart();
				ftp.DownloadFile(path, new MemoryStream());
				Assert.InRange(watch.ElapsedMilliseconds, 1000, 20000);
				foreach (string port in commands.Where(c => c.StartsWith("PORT ")))
				{
					int[] v = port.Substring(5).Split(',').Select(int.Parse).ToArray();
					// The last two numbers are the port's high and low bytes: 5,1 gives 5*256+1 =
					// 1281.
					Assert.InRange(v[4] * 256 + v[5], 47100, 47109);
				}
			}
		}

		// J22: KeepAliveDuringTransfer sends a NOOP during a download longer than KeepAliveInterval
		// (the server's 226 comes long before the client has read its buffered data); the NOOP
		// reply is not taken for the next command's.
		[Fact]
		public void KeepAliveDuringTransferSendsNoop()
		{
			byte[] data = Data(3200 * 1024);
			string path = TestFtp.NewRemoteDir() + "/k.bin";
			File.WriteAllBytes(Disk(path), data);
			using (Ftp ftp = KeepAlive())
			{
				ftp.MaxDownloadSpeed = 100;
				var commands = Commands(ftp);
				var back = new MemoryStream();
				ftp.DownloadFile(path, back);
				Assert.Contains("NOOP", commands);
				Assert.Equal(data, back.ToArray());
				Assert.Equal(data.Length, ftp.GetFileLength(path));
			}
		}

		// A NOOP sent by the last write of an upload stream: its reply, before or after the 226,
		// is taken for neither the transfer's nor the next command's.
		[Fact]
		public void KeepAliveReplyDueAtTheEndOfATransferIsDropped()
		{
			byte[] data = Data(1000);
			string path = TestFtp.NewRemoteDir() + "/k.bin";
			using (Ftp ftp = KeepAlive())
			{
				var commands = Commands(ftp);
				using (Stream up = ftp.GetUploadStream(path))
				{
					up.Write(data, 0, 500);
					// 31 s is past the KeepAliveInterval of 30, so the next write sends the NOOP.
					System.Threading.Thread.Sleep(31000);
					up.Write(data, 500, 500);
				}
				// Nothing is sent after the NOOP, so GetFileLength's SIZE is still answered by its
				// own reply.
				Assert.Equal("NOOP", commands.Last());
				Assert.Equal(data.Length, ftp.GetFileLength(path));
				Assert.Equal(data, File.ReadAllBytes(Disk(path)));
			}
		}

		static Ftp KeepAlive()
		{
			Ftp ftp = TestFtp.Login();
			ftp.KeepAliveDuringTransfer = true;
			ftp.KeepAliveInterval = 30;
			return ftp;
		}

		// PWD: a quoted path with doubled quotes inside.
		[Fact]
		public void CurrentDirectoryWithQuotesIsUnquoted()
		{
			// The quotes in the name come back doubled inside PWD's quoted path.
			string dir = TestFtp.NewRemoteDir() + "/a \"b\" c";
			Directory.CreateDirectory(Disk(dir));
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.SetCurrentDirectory(dir);
				Assert.Equal(dir, ftp.GetCurrentDirectory());
			}
		}

		// The reply parsers (ReplyParser) on the forms the loopback server doesn't send.
		static object Parse(string name, Type[] types, params object[] args)
		{
			// ReplyParser is looked up in the global namespace among non-public static methods.
			MethodInfo m = typeof(Ftp).Assembly.GetType("ReplyParser").GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic, null, types, null);
			// Unwrapping lets Assert.Throws see the parser's own FtpException.
			try { return m.Invoke(null, args); }
			catch (TargetInvocationException x) { throw x.InnerException; }
		}

		[Fact]
		public void ReplyParsers()
		{
			var pasv = new[] { typeof(IPEndPoint), typeof(string), typeof(string) };
			var control = new IPEndPoint(IPAddress.Parse("::1"), 21);
			// 5*256+1 = 1281. PASV takes its address from the reply, so the control endpoint can
			// be null.
			Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.5"), 1281), Parse("ParsePassiveReply", pasv, null, "PASV", "227 Entering Passive Mode (10,0,0,5,5,1).\r\n"));
			// EPSV gives only a port. The address comes from the control endpoint.
			Assert.Equal(new IPEndPoint(IPAddress.Parse("::1"), 30002), Parse("ParsePassiveReply", pasv, control, "EPSV", "229 Entering Extended Passive Mode (|||30002|)\r\n"));
			Assert.Throws<FtpException>(() => Parse("ParsePassiveReply", pasv, control, "EPSV", "229 ok\r\n"));

			var endPoint = new[] { typeof(EndPoint) };
			Assert.Equal("PORT 10,0,0,5,5,1", Parse("FormatPortCommand", endPoint, new IPEndPoint(IPAddress.Parse("10.0.0.5"), 1281)));
			// An IPv6 endpoint is sent as EPRT with family 2.
			Assert.Equal("EPRT |2|::1|5001|", Parse("FormatPortCommand", endPoint, new IPEndPoint(IPAddress.IPv6Loopback, 5001)));

			var text = new[] { typeof(string) };
			// The fraction .25 becomes 250 ms.
			Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, 250, DateTimeKind.Utc), Parse("ParseMdtm", text, "213 20240102030405.25\r\n"));
			Assert.Equal(123456789012L, Parse("ParseSize", text, "213 123456789012\r\n"));
			Assert.Throws<FtpException>(() => Parse("ParseSize", text, "213 unknown\r\n"));
			Assert.Equal("/a \"b\"", Parse("ParseQuotedPath", text, "257 \"/a \"\"b\"\"\" is the current directory.\r\n"));
			// An unquoted path gives null.
			Assert.Null(Parse("ParseQuotedPath", text, "257 /a is the current directory.\r\n"));
			// The fact line comes back without its leading space.
			Assert.Equal("type=file;size=3; /x", Parse("ParseMlstFacts", text, "250-Listing /x\r\n type=file;size=3; /x\r\n250 End\r\n"));
		}

		// RFC 1950 framing: header 78 9C, the deflate data, the Adler-32 of the data big-endian.
		[Theory]
		[InlineData(0)]
		[InlineData(100000)]
		public void ZlibFramingRoundTrip(int size)
		{
			Type zlib = typeof(Ftp).Assembly.GetType("Quatezo.Net.ZlibCompressedStream");
			Func<Stream, CompressionMode, Stream> open = (s, m) => (Stream)Activator.CreateInstance(zlib, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { s, m, true }, null);
			byte[] data = Data(size);
			var packed = new MemoryStream();
			using (Stream z = open(packed, CompressionMode.Compress))
				z.Write(data, 0, data.Length);
			byte[] bytes = packed.ToArray();
			Assert.Equal(new byte[] { 0x78, 0x9C }, bytes.Take(2));
			uint a = 1, b = 0;
			// Adler-32 starts with a=1 and b=0, modulo 65521. For empty data the trailer is 00 00
			// 00 01.
			foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
			Assert.Equal(new[] { (byte)(b >> 8), (byte)b, (byte)(a >> 8), (byte)a }, bytes.Skip(bytes.Length - 4));

			var back = new MemoryStream();
			using (Stream z = open(new MemoryStream(bytes), CompressionMode.Decompress))
				z.CopyTo(back);
			Assert.Equal(data, back.ToArray());
		}
	}
}
