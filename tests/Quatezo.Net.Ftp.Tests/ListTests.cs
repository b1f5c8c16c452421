using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quatezo.IO;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests
{
	public class ListTests
	{
		static readonly DateTime OldUtc = new DateTime(2020, 3, 4, 5, 6, 7, DateTimeKind.Utc);
		/// <summary>
		/// The value is cut to whole minutes because LIST shows only minutes for recent entries.
		/// Two days back keeps it inside the window where no year is printed.
		/// </summary>
		static readonly DateTime RecentUtc = new DateTime(DateTime.UtcNow.AddDays(-2).Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute, DateTimeKind.Utc);

		// A fresh remote directory holding a.txt (6 bytes, 2020), b.txt (2 bytes, two days ago) and sub/.
		static string MakeTree()
		{
			string dir = TestFtp.NewRemoteDir();
			// The files are written straight into the server's backing folder.
			string local = Path.Combine(TestFtp.Root, dir.TrimStart('/'));
			File.WriteAllText(Path.Combine(local, "a.txt"), "hello\n");
			File.WriteAllText(Path.Combine(local, "b.txt"), "b\n");
			Directory.CreateDirectory(Path.Combine(local, "sub"));
			File.SetLastWriteTimeUtc(Path.Combine(local, "a.txt"), OldUtc);
			File.SetLastWriteTimeUtc(Path.Combine(local, "b.txt"), RecentUtc);
			return dir;
		}

		static FtpFileInfoCollection Parse(FtpListingCommand command, params string[] lines)
		{
			// The lines are parsed as a reply to the given command, with no connection.
			return new FtpFileInfoCollection(lines, command);
		}

		[Fact]
		public void UnixLinesGiveTypeSizeOwnerPermissionsTimeAndLinkTarget()
		{
			FtpFileInfoCollection c = Parse(FtpListingCommand.List,
				"total 12",
				"-rwxr-x---   1 ftpuser  ftpgroup        6 Mar  4  2020 old file.bin",
				"drwxr-xr-x   2 ftpuser  ftpgroup     4096 Jan  2 03:04 sub",
				"lrwxrwxrwx   1 ftpuser  ftpgroup        5 Jan  2 03:04 link -> a.txt",
				"drwxr-xr-x   2 ftpuser  ftpgroup     4096 Jan  2 03:04 ..");
			// The "total" line and ".." are dropped. A name with spaces stays whole, and a link
			// name ends before " -> ".
			Assert.Equal(new[] { "old file.bin", "sub", "link" }, c.Cast<FtpFileInfo>().Select(f => f.Name));

			FtpFileInfo old = c["old file.bin"];
			Assert.True(old.IsFile);
			Assert.Equal(6, old.Length);
			// A line with a year but no time gives midnight.
			Assert.Equal(new DateTime(2020, 3, 4), old.LastWriteTime);
			Assert.Equal("ftpuser", old.Owner);
			Assert.Equal("ftpgroup", old.Group);
			Assert.Equal("-rwxr-x---", old.FilePermissions);
			// The enum keeps one octal digit per hex nibble, so rwxr-x--- reads as 0x750.
			Assert.Equal("750", Convert.ToString((int)old.FilePermissionsEnum, 16));

			// No year: this year, unless that is in the future.
			DateTime sub = c["sub"].LastWriteTime;
			Assert.True(c["sub"].IsDirectory);
			Assert.Equal(new DateTime(sub.Year, 1, 2, 3, 4, 0), sub);
			Assert.True(sub <= DateTime.Now.AddDays(1) && sub > DateTime.Now.AddYears(-1));

			Assert.True(c["link"].IsSymlink);
			Assert.Equal("a.txt", c["link"].SymlinkPath);
		}

		[Fact]
		public void DosLinesGiveDirectoriesSizesAndTimes()
		{
			FtpFileInfoCollection c = Parse(FtpListingCommand.List,
				"12-14-26  01:22PM       <DIR>          dos dir",
				"01-02-2019  14:05                 1234 file.txt");
			Assert.True(c["dos dir"].IsDirectory);
			// A two-digit year goes into the 2000s, and PM turns 01:22 into 13:22.
			Assert.Equal(new DateTime(2026, 12, 14, 13, 22, 0), c["dos dir"].LastWriteTime);
			Assert.True(c["file.txt"].IsFile);
			Assert.Equal(1234, c["file.txt"].Length);
			Assert.Equal(new DateTime(2019, 1, 2, 14, 5, 0), c["file.txt"].LastWriteTime);
		}

		[Fact]
		public void MlsdFactsGiveTypeSizeUtcTimeAndMode()
		{
			FtpFileInfoCollection c = Parse(FtpListingCommand.Mlsd,
				"modify=20261214121857;perm=flcdmpe;type=cdir;UNIX.mode=0755; .",
				"modify=20200304050607;perm=adfrw;size=6;type=file;UNIX.mode=0640;UNIX.ownername=ftpuser; a b.txt",
				"Modify=20200304050607.5;Type=dir;UNIX.mode=0750; sub");
			// The cdir "." entry is dropped.
			Assert.Equal(2, c.Count);
			FtpFileInfo f = c["a b.txt"];
			Assert.True(f.IsFile);
			Assert.Equal(6, f.Length);
			// MLSD modify times are UTC and come back as local time.
			Assert.Equal(OldUtc.ToLocalTime(), f.LastWriteTime);
			Assert.Equal("-rw-r-----", f.FilePermissions);
			Assert.Equal("ftpuser", f.Owner);
			Assert.True(c["sub"].IsDirectory);
			// Fact names match without regard to case ("Type", "Modify"), and fractional seconds
			// are accepted.
			Assert.Equal("drwxr-x---", c["sub"].FilePermissions);
		}

		[Fact]
		public void MatchesTakesWildcards()
		{
			FtpFileInfo f = Parse(FtpListingCommand.List, "-rw-r--r-- 1 u g 6 Mar  4  2020 Report.TXT")[0];
			// Matching is case-sensitive unless the second argument is true, and the pattern must
			// cover the whole name.
			Assert.True(f.Matches("*.TXT"));
			Assert.True(f.Matches("R?port*"));
			Assert.False(f.Matches("*.txt"));
			Assert.True(f.Matches("*.txt", true));
			Assert.False(f.Matches("*.TX"));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ListDirectoryShowsNamesSizesTypesAndTimes(bool mlsd)
		{
			string dir = MakeTree();
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.UseMlst = mlsd;
				FtpFileInfoCollection c = (FtpFileInfoCollection)ftp.ListDirectory(dir);
				Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, c.Cast<FtpFileInfo>().Select(f => f.Name).OrderBy(n => n));
				Assert.Equal(6, c["a.txt"].Length);
				Assert.True(c["a.txt"].IsFile);
				Assert.True(c["sub"].IsDirectory);
				Assert.Equal(dir + "/a.txt", c["a.txt"].FullName);
				// LIST shows the server's (GMT) clock: a day for old entries, minutes for recent ones.
				Assert.Equal(mlsd ? OldUtc.ToLocalTime() : OldUtc.Date, c["a.txt"].LastWriteTime);
				Assert.Equal(mlsd ? RecentUtc.ToLocalTime() : RecentUtc, c["b.txt"].LastWriteTime);

				ftp.SetCurrentDirectory(dir);
				// With no argument, the current directory is listed.
				Assert.Equal(3, ftp.ListDirectory().Count);
			}
		}

		[Fact]
		public void ListNameAndListRawNameGiveNamesAndRawLines()
		{
			string dir = MakeTree();
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.SetCurrentDirectory(dir);
				Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, ftp.ListName().OrderBy(n => n));
				string[] raw = ftp.ListRawName();
				// ListRawName returns the server's lines unparsed.
				Assert.Contains(raw, l => l.StartsWith("-rw-") && l.EndsWith(" a.txt"));
				Assert.Contains(raw, l => l.StartsWith("d") && l.EndsWith(" sub"));
			}
		}

		[Fact]
		public void SearchPatternFiltersAndKeepsDirectoriesWhenAsked()
		{
			string dir = MakeTree();
			using (Ftp ftp = TestFtp.Login())
			{
				var pattern = new NameSearchCondition("a*");
				Assert.Equal(new[] { "a.txt" }, ((FtpFileInfoCollection)ftp.ListDirectory(dir, pattern)).Cast<FtpFileInfo>().Select(f => f.Name));
				// The third argument keeps directories whatever the pattern.
				Assert.Equal(new[] { "a.txt", "sub" }, ((FtpFileInfoCollection)ftp.ListDirectory(dir, pattern, true)).Cast<FtpFileInfo>().Select(f => f.Name).OrderBy(n => n));
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ExistsAndGetFileInfoTellFilesDirectoriesAndMissingPaths(bool mlst)
		{
			string dir = MakeTree();
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.UseMlst = mlst;
				Assert.True(ftp.FileExists(dir + "/a.txt"));
				Assert.False(ftp.FileExists(dir + "/sub"));
				Assert.False(ftp.FileExists(dir + "/none"));
				Assert.True(ftp.DirectoryExists(dir + "/sub"));
				Assert.False(ftp.DirectoryExists(dir + "/a.txt"));
				Assert.False(ftp.DirectoryExists(dir + "/none"));

				FtpFileInfo file = (FtpFileInfo)ftp.GetFileInfo(dir + "/a.txt");
				Assert.True(file.IsFile);
				Assert.Equal("a.txt", file.Name);
				Assert.Equal(6, file.Length);
				Assert.True(((FtpFileInfo)ftp.GetFileInfo(dir + "/sub")).IsDirectory);
				// A missing path gives null, not an exception.
				Assert.Null(ftp.GetFileInfo(dir + "/none"));
			}
		}

		[Fact]
		public void SetFilePermissionsSendsTheOctalModeTheListingShows()
		{
			string dir = MakeTree();
			// rwxr-x--- as the listing parser reads it goes back as SITE CHMOD 750.
			FtpFilePermissions perms = Parse(FtpListingCommand.List, "-rwxr-x--- 1 u g 6 Mar  4  2020 x")[0].FilePermissionsEnum;
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.SetFilePermissions(dir + "/a.txt", perms);
				// The string overload takes the octal mode as text; both forms must show the same
				// listing format.
				ftp.SetFilePermissions(dir + "/b.txt", "640");
				FtpFileInfoCollection c = (FtpFileInfoCollection)ftp.ListDirectory(dir);
				Assert.Equal("-rwxr-x---", c["a.txt"].FilePermissions);
				Assert.Equal(perms, c["a.txt"].FilePermissionsEnum);
				Assert.Equal("-rw-r-----", c["b.txt"].FilePermissions);
			}
		}

		// Without changing directory, the files of a directory that is not the current one are
		// changed; a failure reaches the caller.
		[Fact]
		public void SetMultipleFilesPermissionsChangesTheFilesOfAnotherDirectory()
		{
			string dir = MakeTree();
			using (Ftp ftp = TestFtp.Login())
			{
				// With no directory change before listing, the current directory stays "/", as
				// checked below.
				ftp.ChangeDirectoryBeforeListing = false;
				ftp.SetMultipleFilesPermissions(dir, "750", false);
				FtpFileInfoCollection c = (FtpFileInfoCollection)ftp.ListDirectory(dir);
				Assert.Equal("-rwxr-x---", c["a.txt"].FilePermissions);
				Assert.Equal("-rwxr-x---", c["b.txt"].FilePermissions);
				Assert.Equal("/", ftp.GetCurrentDirectory());
				Assert.Throws<FtpException>(() => ftp.SetMultipleFilesPermissions(dir + "/none", "750", false));
			}
		}

		// A caller holding SyncRoot keeps the collection's own changes out until it lets go.
		[Fact]
		public void SyncRootIsTheLockTheCollectionTakes()
		{
			FtpFileInfoCollection c = Parse(FtpListingCommand.List, "-rw-r--r-- 1 u g 6 Mar  4  2020 a", "-rw-r--r-- 1 u g 6 Mar  4  2020 b");
			Task remove;
			lock (c.SyncRoot)
			{
				// Remove must wait for SyncRoot, so the short wait times out and the count is
				// unchanged.
				remove = Task.Run(() => c.Remove("a"));
				Assert.False(remove.Wait(300));
				Assert.Equal(2, c.Count);
			}
			// Once the lock is released, Remove finishes; the long timeout only guards against a
			// hang.
			Assert.True(remove.Wait(10000));
			Assert.Single(c);
		}

		[Fact]
		public void ListingEventCanSkipAnEntryOrCancelTheRest()
		{
			string dir = MakeTree();
			using (Ftp ftp = TestFtp.Login())
			{
				int seen = 0;
				// The handler sees every entry, skipped ones included.
				FtpListingEventHandler skip = (s, e) => { seen++; e.Skip = e.File.Name == "b.txt"; };
				ftp.Listing += skip;
				FtpFileInfoCollection c = (FtpFileInfoCollection)ftp.ListDirectory(dir);
				Assert.Equal(3, seen);
				Assert.Equal(new[] { "a.txt", "sub" }, c.Cast<FtpFileInfo>().Select(f => f.Name).OrderBy(n => n));
				ftp.Listing -= skip;

				seen = 0;
				// Cancel on the first entry keeps that entry and stops the rest: one entry, one
				// event.
				ftp.Listing += (s, e) => { seen++; e.Cancel = true; };
				Assert.Single(ftp.ListDirectory(dir));
				Assert.Equal(1, seen);
			}
		}
	}
}
