using System;
using System.IO;
using System.Linq;
using System.Text;
using Quatezo.Net;
using Quatezo.Tests;

// Connects to the loopback FTP server, logs in, uploads, lists, downloads and disconnects,
// printing each result. Server settings come from env.sh (tests/servers/start.sh writes it).
static class Program
{
	static string Get(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

	static void Main()
	{
		string host = Get("FTP_HOST", "127.0.0.1");
		int port = int.Parse(Get("FTP_PORT", "2121"));
		string user = Get("FTP_USER", "ftpuser");

		// Begins behind the licence check the same way the tests do: TestFtp.Create() (compiled in from
		// tests/Quatezo.Net.Ftp.Tests/TestFtp.cs) builds the instance without its constructor; new Ftp() is refused.
		using (Ftp ftp = TestFtp.Create())
		{
			ftp.Connect(host, port);
			Console.WriteLine("connected to {0}:{1}", host, port);
			ftp.Authenticate(user, Get("FTP_PASS", "ftppass"));
			Console.WriteLine("logged in as {0}", user);

			byte[] data = Encoding.UTF8.GetBytes("Hello from the Quatezo.Net.Ftp example, " + DateTime.Now + "\n");
			long sent = ftp.UploadFile(new MemoryStream(data), "example.txt");
			Console.WriteLine("uploaded example.txt: {0} bytes", sent);

			var list = ((FtpFileInfoCollection)ftp.ListDirectory()).Cast<FtpFileInfo>().OrderBy(f => f.Name).ToList();
			Console.WriteLine("listing of {0}: {1} entries", ftp.GetCurrentDirectory(), list.Count);
			foreach (FtpFileInfo f in list.Take(10))
			{
				Console.WriteLine("  {0,-4} {1,10} {2:yyyy-MM-dd HH:mm} {3}", f.IsDirectory ? "dir" : "file", f.Length, f.LastWriteTime, f.Name);
			}
			if (list.Count > 10)
			{
				Console.WriteLine("  ... and {0} more", list.Count - 10);
			}

			var back = new MemoryStream();
			long received = ftp.DownloadFile("example.txt", back);
			Console.WriteLine("downloaded example.txt: {0} bytes, same as uploaded: {1}", received, back.ToArray().SequenceEqual(data));

			ftp.Disconnect();
			Console.WriteLine("disconnected");
		}
	}
}
