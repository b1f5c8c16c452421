using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quatezo.IO;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests
{
	public class AsyncTests
	{
		/// <summary>
		/// TrimStart is needed because Path.Combine drops TestFtp.Root when the second part is
		/// rooted, as "/dir/x" would be.
		/// </summary>
		static string Disk(string remotePath) => Path.Combine(TestFtp.Root, remotePath.TrimStart('/'));

		static byte[] Data(int size)
		{
			var data = new byte[size];
			// Seeding with the size gives the same bytes for the same size, so every copy of a
			// test's data is identical.
			new Random(size).NextBytes(data);
			return data;
		}

		static string Mode(string remotePath)
		{
			// stat -c %a prints the octal permission bits, such as 640. The quotes keep paths with
			// spaces whole.
			var p = Process.Start(new ProcessStartInfo("stat", "-c %a \"" + Disk(remotePath) + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
			string mode = p.StandardOutput.ReadToEnd().Trim();
			p.WaitForExit();
			return mode;
		}

		// Posts every handler call through BeginInvoke, as a form would, and counts them.
		class Sync : ISynchronizeInvoke
		{
			public int Posts;
			/// <summary>
			/// Always true, so each Completed raise has to go through BeginInvoke and is counted.
			/// </summary>
			public bool InvokeRequired => true;
			/// <summary>
			/// Runs the delegate at once on the caller's thread. Interlocked covers raises that
			/// come from worker threads.
			/// </summary>
			public IAsyncResult BeginInvoke(Delegate method, object[] args) { Interlocked.Increment(ref Posts); method.DynamicInvoke(args); return null; }
			public object EndInvoke(IAsyncResult result) => null;
			public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
		}

		// J33: Connect, Authenticate, GetCurrentDirectory and Disconnect through Begin/End leave the
		// same state and give the same value as their synchronous twins.
		[Fact]
		public void SessionBeginEndMatchesSync()
		{
			string host = TestFtp.Env("FTP_HOST"), user = TestFtp.Env("FTP_USER"), pass = TestFtp.Env("FTP_PASS");
			int port = int.Parse(TestFtp.Env("FTP_PORT"));
			using (Ftp sync = TestFtp.Create())
			using (Ftp async = TestFtp.Create())
			{
				sync.Connect(host, port);
				// End right after Begin waits for the call, so the State compared next is final.
				async.EndConnect(async.BeginConnect(host, port, null, null));
				Assert.Equal(sync.State, async.State);

				sync.Authenticate(user, pass);
				async.EndAuthenticate(async.BeginAuthenticate(user, pass, null, null));
				Assert.Equal(sync.State, async.State);

				Assert.Equal(sync.GetCurrentDirectory(), async.EndGetCurrentDirectory(async.BeginGetCurrentDirectory(null, null)));

				sync.Disconnect();
				async.EndDisconnect(async.BeginDisconnect(null, null));
				Assert.Equal(sync.State, async.State);
			}
		}

		// UploadFile, DownloadFile and ResumeDownloadFile through Begin/End return the same count and
		// move the same bytes as the synchronous calls.
		[Fact]
		public void TransfersBeginEndMatchSync()
		{
			byte[] data = Data(200 * 1024);
			string dir = TestFtp.NewRemoteDir();
			using (Ftp ftp = TestFtp.Login())
			{
				long syncUp = ftp.UploadFile(new MemoryStream(data), dir + "/s.bin");
				long asyncUp = ftp.EndUploadFile(ftp.BeginUploadFile(new MemoryStream(data), dir + "/a.bin", null, null));
				Assert.Equal(syncUp, asyncUp);
				Assert.Equal(data, File.ReadAllBytes(Disk(dir + "/a.bin")));

				var syncDown = new MemoryStream();
				var asyncDown = new MemoryStream();
				// s.bin and a.bin were both uploaded from the same data, so the two downloads must
				// match byte for byte.
				Assert.Equal(ftp.DownloadFile(dir + "/s.bin", syncDown), ftp.EndDownloadFile(ftp.BeginDownloadFile(dir + "/a.bin", asyncDown, null, null)));
				Assert.Equal(syncDown.ToArray(), asyncDown.ToArray());

				string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
				try
				{
					// Both local files start with the first 50000 of the 204800 bytes, so each
					// resume must bring the remaining 154800.
					File.WriteAllBytes(local + ".s", data.Take(50000).ToArray());
					File.WriteAllBytes(local + ".a", data.Take(50000).ToArray());
					long syncResumed = ftp.ResumeDownloadFile(dir + "/s.bin", local + ".s");
					long asyncResumed = ftp.EndResumeDownloadFile(ftp.BeginResumeDownloadFile(dir + "/a.bin", local + ".a", null, null));
					Assert.Equal(syncResumed, asyncResumed);
					Assert.Equal(data, File.ReadAllBytes(local + ".a"));
				}
				finally
				{
					File.Delete(local + ".s");
					File.Delete(local + ".a");
				}
			}
		}

		// UploadFiles (src/Ftp.Lifecycle.cs) and SetFilePermissions (src/Ftp-async.cs) through Begin/End.
		[Fact]
		public void UploadFilesAndPermissionsBeginEndMatchSync()
		{
			string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(local);
			try
			{
				File.WriteAllText(Path.Combine(local, "a.txt"), "alpha");
				File.WriteAllText(Path.Combine(local, "b.txt"), "beta");
				File.WriteAllText(Path.Combine(local, "c.dat"), "gamma");
				string syncDir = TestFtp.NewRemoteDir(), asyncDir = TestFtp.NewRemoteDir();
				using (Ftp ftp = TestFtp.Login())
				{
					// The pattern takes a.txt and b.txt and leaves c.dat behind, on both paths.
					ftp.UploadFiles(local, syncDir, "*.txt");
					ftp.EndUploadFiles(ftp.BeginUploadFiles(local, asyncDir, "*.txt", null, null));
					Func<string, string[]> names = d => Directory.GetFiles(Disk(d)).Select(Path.GetFileName).OrderBy(n => n).ToArray();
					Assert.Equal(new[] { "a.txt", "b.txt" }, names(syncDir));
					Assert.Equal(names(syncDir), names(asyncDir));
					Assert.Equal("beta", File.ReadAllText(Disk(asyncDir + "/b.txt")));

					ftp.SetFilePermissions(syncDir + "/a.txt", "640");
					ftp.EndSetFilePermissions(ftp.BeginSetFilePermissions(asyncDir + "/a.txt", "640", null, null));
					Assert.Equal("640", Mode(syncDir + "/a.txt"));
					Assert.Equal(Mode(syncDir + "/a.txt"), Mode(asyncDir + "/a.txt"));
				}
			}
			finally
			{
				Directory.Delete(local, true);
			}
		}

		// A Begin overload without a callback raises its Completed event once per call, through
		// SynchronizingObject when one is set; the event's AsyncResult ends the call.
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CompletedFiresOncePerCall(bool synchronized)
		{
			using (Ftp ftp = TestFtp.Login())
			{
				var sync = new Sync();
				if (synchronized)
					ftp.SynchronizingObject = sync;
				int raised = 0;
				AsyncMethodCompletedEventArgs last = null;
				var done = new AutoResetEvent(false);
				ftp.GetCurrentDirectoryCompleted += (s, e) => { Interlocked.Increment(ref raised); last = e; done.Set(); };
				string expected = ftp.GetCurrentDirectory();
				for (int call = 1; call <= 2; call++)
				{
					IAsyncResult ar = ftp.BeginGetCurrentDirectory();
					// The 30 s limit makes a lost event fail the test instead of hanging it.
					Assert.True(done.WaitOne(30000));
					Assert.Same(ar, last.AsyncResult);
					Assert.Null(last.Error);
					Assert.Equal(expected, ftp.EndGetCurrentDirectory(last.AsyncResult));
					// The pause gives a duplicate raise time to arrive before the count is
					// checked.
					Thread.Sleep(200);
					Assert.Equal(call, raised);
				}
				// One post per Begin call when synchronized. The synchronous GetCurrentDirectory
				// before the loop posts nothing.
				Assert.Equal(synchronized ? 2 : 0, sync.Posts);
			}
		}

		// A failed call: End rethrows the FtpException the synchronous twin throws, and the Completed
		// event carries it as Error.
		[Fact]
		public void FailedCallEndRethrowsFtpException()
		{
			string host = TestFtp.Env("FTP_HOST"), user = TestFtp.Env("FTP_USER");
			int port = int.Parse(TestFtp.Env("FTP_PORT"));
			using (Ftp sync = TestFtp.Create())
			using (Ftp async = TestFtp.Create())
			{
				sync.Connect(host, port);
				// Two separate connections, so the synchronous failure cannot disturb the
				// asynchronous call.
				async.Connect(host, port);
				FtpException expected = Assert.Throws<FtpException>(() => sync.Authenticate(user, "wrong-password"));

				AsyncMethodCompletedEventArgs completed = null;
				var done = new ManualResetEvent(false);
				async.AuthenticateCompleted += (s, e) => { completed = e; done.Set(); };
				IAsyncResult ar = async.BeginAuthenticate(user, "wrong-password");
				Assert.True(done.WaitOne(30000));
				FtpException actual = Assert.Throws<FtpException>(() => async.EndAuthenticate(ar));
				// Status is compared, not the message text.
				Assert.Equal(expected.Status, actual.Status);
				Assert.IsType<FtpException>(completed.Error);
			}
		}

		// End accepts only what the Begin method of its own family returned.
		[Fact]
		public void EndWithAnotherBeginsResultThrowsArgumentException()
		{
			using (Ftp ftp = TestFtp.Login())
			{
				IAsyncResult ar = ftp.BeginGetCurrentDirectory(null, null);
				// ar is ended first, so the throws below can only come from the family check.
				ftp.EndGetCurrentDirectory(ar);
				Assert.Throws<ArgumentException>(() => ftp.EndUploadFile(ar));
				Assert.Throws<ArgumentException>(() => ftp.EndDisconnect(ar));
				// A Task is an IAsyncResult that no Begin method of this object returned.
				Assert.Throws<ArgumentException>(() => ftp.EndDisconnect(Task.FromResult(0)));
				// The connection is still usable afterwards.
				Assert.Equal(ftp.GetCurrentDirectory(), ftp.EndGetCurrentDirectory(ftp.BeginGetCurrentDirectory(null, null)));
			}
		}
	}
}
