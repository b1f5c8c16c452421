using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Quatezo.IO;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests
{
	public class IoTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own unique temp
		/// folder, and Dispose removes it with everything in it.
		/// </summary>
		readonly string _temp = Path.Combine(Path.GetTempPath(), "io-" + Guid.NewGuid().ToString("N"));

		public IoTests()
		{
			Directory.CreateDirectory(_temp);
		}

		public void Dispose()
		{
			Directory.Delete(_temp, true);
		}

		string Local(params string[] parts)
		{
			// The temp root goes first, so a call with no parts returns the temp root itself.
			return Path.Combine(new[] { _temp }.Concat(parts).ToArray());
		}

		static string OnDisk(string remote)
		{
			// The leading slash is trimmed because Path.Combine drops TestFtp.Root when the second
			// part is rooted.
			return Path.Combine(TestFtp.Root, remote.TrimStart('/'));
		}

		static void Write(string path, byte[] data)
		{
			// Missing parent folders are created first, so callers can write nested paths in one
			// call.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, data);
		}

		// tree/a.txt, tree/b.bin (200 KB, several blocks), tree/sub/c.txt, tree/sub/e.dat, tree/sub/deep/d.txt
		string MakeTree(string parent)
		{
			string root = Path.Combine(parent, "tree");
			// A fixed seed keeps b.bin identical on every run.
			var random = new Random(7);
			byte[] big = new byte[200 * 1024];
			random.NextBytes(big);
			Write(Path.Combine(root, "a.txt"), new byte[] { 97, 10 });
			Write(Path.Combine(root, "b.bin"), big);
			Write(Path.Combine(root, "sub", "c.txt"), new byte[] { 99 });
			// The empty file covers a zero-length transfer.
			Write(Path.Combine(root, "sub", "e.dat"), new byte[0]);
			Write(Path.Combine(root, "sub", "deep", "d.txt"), new byte[] { 100, 100 });
			return root;
		}

		static string[] Names(IFileInfoCollection listing)
		{
			// Ordinal sorting makes the check independent of the server's listing order and of
			// culture.
			return listing.Cast<IFileInfo>().Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
		}

		static void AssertSameTree(string expected, string actual)
		{
			// Each entry keeps its leading separator after the root is cut off. The trees are
			// compared by entry names first and then by file contents.
			Func<string, string[]> entries = root => Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
				.Select(p => p.Substring(root.Length)).OrderBy(p => p, StringComparer.Ordinal).ToArray();
			Assert.Equal(entries(expected), entries(actual));
			foreach (string file in Directory.GetFiles(expected, "*", SearchOption.AllDirectories))
			{
				// Appending works because the relative part starts with a separator.
				Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(actual + file.Substring(expected.Length)));
			}
		}

		[Fact]
		public void UploadDirectoryGivesTheTreeOnTheServerAndDownloadDirectoryBringsItBack()
		{
			string tree = MakeTree(Local("up"));
			string remote = TestFtp.NewRemoteDir();
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.UploadDirectory(tree, remote);

				// UploadDirectory puts the directory itself under remote, not just its contents,
				// hence /tree.
				Assert.Equal(new[] { "a.txt", "b.bin", "sub" }, Names(ftp.ListDirectory(remote + "/tree")));
				Assert.Equal(new[] { "c.txt", "deep", "e.dat" }, Names(ftp.ListDirectory(remote + "/tree/sub")));
				Assert.Equal(new[] { "d.txt" }, Names(ftp.ListDirectory(remote + "/tree/sub/deep")));
				// This reads the server's backing folder directly, not the FTP listing.
				AssertSameTree(tree, OnDisk(remote + "/tree"));

				ftp.DownloadDirectory(remote + "/tree", Local("down"));
				AssertSameTree(tree, Local("down", "tree"));

				// The non-recursive directory forms take the directory's own files only.
				ftp.DownloadFiles(remote + "/tree", Local("flat"));
				// sub is absent because only the top-level files are taken.
				Assert.Equal(new[] { "a.txt", "b.bin" }, Directory.GetFileSystemEntries(Local("flat")).Select(Path.GetFileName).OrderBy(n => n).ToArray());
				Assert.Equal(File.ReadAllBytes(Path.Combine(tree, "b.bin")), File.ReadAllBytes(Local("flat", "b.bin")));
			}
		}

		[Fact]
		public void UploadFilesWithASearchPatternTakesOnlyTheMatchingFiles()
		{
			string tree = MakeTree(Local());
			string remote = TestFtp.NewRemoteDir();
			using (Ftp ftp = TestFtp.Login())
			{
				// Only a.txt arrives, because this overload does not recurse and sub/c.txt and
				// sub/deep/d.txt are left out.
				ftp.UploadFiles(tree, remote, "*.txt");
				Assert.Equal(new[] { "a.txt" }, Names(ftp.ListDirectory(remote)));

				// true turns on recursion. Overwrite lets the a.txt from the first call be
				// replaced instead of failing.
				ftp.UploadFiles(tree, remote, true, FileExistsResolveAction.Overwrite, SymlinksResolveAction.CopyRecursively);
				Assert.Equal(new[] { "a.txt", "b.bin", "sub" }, Names(ftp.ListDirectory(remote)));
				AssertSameTree(tree, OnDisk(remote));
			}
		}

		[Fact]
		public void MoveFilesMovesTheFilesToAnotherRemoteDirectoryAndEmptiesTheSource()
		{
			string source = TestFtp.NewRemoteDir();
			// The target does not exist yet, so MoveFiles must create it.
			string target = TestFtp.NewRemoteDir() + "/new";
			Write(Path.Combine(OnDisk(source), "1.txt"), new byte[] { 1 });
			Write(Path.Combine(OnDisk(source), "2.txt"), new byte[] { 2, 2 });
			Write(Path.Combine(OnDisk(source), "3.bin"), new byte[] { 3, 3, 3 });
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.MoveFiles(source, target);

				// The source directory remains, but empty.
				Assert.Empty(Names(ftp.ListDirectory(source)));
				Assert.Equal(new[] { "1.txt", "2.txt", "3.bin" }, Names(ftp.ListDirectory(target)));
				Assert.Equal(new byte[] { 3, 3, 3 }, File.ReadAllBytes(Path.Combine(OnDisk(target), "3.bin")));
			}
		}

		[Fact]
		public void ProgressReportsTheStartAndEndOfEachFileAndAHandlerCanSkipOne()
		{
			string dir = Local("src");
			Write(Path.Combine(dir, "x.txt"), new byte[] { 1, 2, 3 });
			Write(Path.Combine(dir, "y.txt"), new byte[] { 4 });
			Write(Path.Combine(dir, "skip.txt"), new byte[] { 5 });
			string remote = TestFtp.NewRemoteDir();
			var seen = new List<string>();
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.Progress += (sender, e) =>
				{
					string name = Path.GetFileName(e.SourcePath);
					if (e.State == TransferState.StartUploadingFile || e.State == TransferState.StartDownloadingFile)
					{
						seen.Add("start " + name);
						// Skip set at the start event drops that file: no end event follows and it
						// never reaches the server.
						e.Skip = name == "skip.txt";
					}
					else if (e.State == TransferState.FileUploaded || e.State == TransferState.FileDownloaded)
					{
						seen.Add("end " + name + " " + e.BytesTransferred);
					}
				};

				ftp.UploadFiles(dir, remote);
				// The list is sorted because the order across files is not asserted; only
				// start-before-end for one file is checked next.
				Assert.Equal(new[] { "end x.txt 3", "end y.txt 1", "start skip.txt", "start x.txt", "start y.txt" }, seen.OrderBy(s => s, StringComparer.Ordinal));
				Assert.True(seen.IndexOf("start x.txt") < seen.IndexOf("end x.txt 3"));
				Assert.Equal(new[] { "x.txt", "y.txt" }, Names(ftp.ListDirectory(remote)));

				seen.Clear();
				ftp.DownloadFiles(remote, Local("back"));
				// skip.txt was never uploaded, so it does not come back.
				Assert.Equal(new[] { "end x.txt 3", "end y.txt 1", "start x.txt", "start y.txt" }, seen.OrderBy(s => s, StringComparer.Ordinal));
				Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Local("back", "x.txt")));
			}
		}

		[Fact]
		public void ThreadedTransfersCloneTheFtpAndSoMeetTheLicenceCheck()
		{
			string dir = Local("src");
			Write(Path.Combine(dir, "x.txt"), new byte[] { 1 });
			using (Ftp ftp = TestFtp.Login())
			{
				// The threaded overload clones the Ftp, and here that clone is expected to raise
				// LicenseException instead of transferring.
				Assert.Throws<LicenseException>(() => ftp.UploadFiles(dir, TestFtp.NewRemoteDir(), 2, true));
			}
		}

		[Fact]
		public void DiskTransfersWorkOnThreadsWithClonesAndMovesRemoveTheSource()
		{
			string tree = MakeTree(Local("a"));
			// MoveFiles starts false and is switched on for the second transfer.
			var options = new TransferOptions(true, true, false, null, FileExistsResolveAction.Overwrite, SymlinksResolveAction.CopyRecursively, false);
			// Two threads with cloning return two pairs, each with its own file systems rather
			// than the shared Default.
			SourceDestinationFileSystemsPair[] pairs = FileSystem.TransferFiles(DiskFileSystem.Default, Local("a"), new[] { "tree" }, DiskFileSystem.Default, Local("b"), options, 2, true);
			Assert.Equal(2, pairs.Length);
			Assert.All(pairs, p => Assert.NotSame(DiskFileSystem.Default, p.Source));
			AssertSameTree(tree, Local("b", "tree"));

			options.MoveFiles = true;
			FileSystem.TransferFiles(DiskFileSystem.Default, Local("b"), new[] { "tree" }, DiskFileSystem.Default, Local("c"), options, 0, false);
			AssertSameTree(tree, Local("c", "tree"));
			// A move removes the whole source tree, not just its files.
			Assert.False(Directory.Exists(Local("b", "tree")));
		}

		[Fact]
		public void AnExistingDestinationFileIsOverwrittenSkippedOrRefusedAsTheOptionsSay()
		{
			Write(Local("s", "f.txt"), new byte[] { 1 });
			Write(Local("d", "f.txt"), new byte[] { 9 });
			// A null name list takes the whole source folder. The same copy is rerun under each
			// action.
			Action<FileExistsResolveAction> copy = action => FileSystem.TransferFiles(DiskFileSystem.Default, Local("s"), (string[])null,
				DiskFileSystem.Default, Local("d"), new TransferOptions((SearchCondition)null, action, false), 0, false);

			copy(FileExistsResolveAction.Skip);
			Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Local("d", "f.txt")));
			// Throw reports FileExists and leaves the destination untouched.
			var ex = Assert.Throws<FileOperationException>(() => copy(FileExistsResolveAction.Throw));
			Assert.Equal(FileOperationExceptionStatus.FileExists, ex.Status);
			copy(FileExistsResolveAction.Overwrite);
			Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Local("d", "f.txt")));
		}

		[Fact]
		public void RemotePathRules()
		{
			// A trailing slash is dropped before splitting.
			FileSystemPath.SplitPath("/pub/data/", out string dir, out string name);
			Assert.Equal(("/pub", "data"), (dir, name));
			FileSystemPath.SplitPath("/data", out dir, out name);
			Assert.Equal(("/", "data"), (dir, name));
			FileSystemPath.SplitPath("data", out dir, out name);
			// A relative name has an empty directory part.
			Assert.Equal(("", "data"), (dir, name));

			Assert.Equal("/a/b", FileSystemPath.Combine("/a", "b"));
			Assert.Equal("/a/b", FileSystemPath.Combine("/a/", "b"));
			// A rooted second part replaces the first.
			Assert.Equal("/b", FileSystemPath.Combine("/a", "/b"));
			Assert.Equal("/", FileSystemPath.GetRemoteDirectoryName("/a"));
			Assert.Equal("/a", FileSystemPath.GetRemoteDirectoryName("/a/b/"));
			Assert.Equal("b", FileSystemPath.GetRemoteFileName("/a/b/"));
			// Backslashes become slashes, doubled and "." segments go away, ".." removes "c", and
			// the trailing slash is dropped.
			Assert.Equal("/a/b/d", FileSystemPath.NormalizePath("\\a//b/./c/../d/"));

			Assert.Throws<ArgumentNullException>(() => FileSystemPath.ValidateRemotePath(null, "p"));
			Assert.Throws<ArgumentException>(() => FileSystemPath.ValidateRemotePath("", "p"));
			// An embedded CR LF is refused, since it would let a path carry a second FTP command.
			Assert.Throws<ArgumentException>(() => FileSystemPath.ValidateRemotePath("a\r\nDELE b", "p"));
			FileSystemPath.ValidateRemotePathCanBeEmpty("", "p");
		}

		[Theory]
		[InlineData("*.txt", "a.txt", true)]
		[InlineData("*.txt", "a.txt.bak", false)]
		[InlineData("*.TXT", "a.txt", false)]
		[InlineData("a?c", "abc", true)]
		[InlineData("a?c", "ac", false)]
		[InlineData("a*b*c", "aXXbYbc", true)]
		[InlineData("*", "", true)]
		public void NameSearchConditionMatchesWildcards(string pattern, string name, bool matches)
		{
			IFileInfo item = DiskFileSystem.Default.CreateFileInfo("/x/" + name, FileAttributes.Normal, 0, DateTime.Now);
			// Matching is case-sensitive and covers the whole name: "*.txt" rejects "a.txt.bak",
			// and "*" accepts an empty name.
			Assert.Equal(matches, new NameSearchCondition(pattern).Matches(item));
		}
	}
}
