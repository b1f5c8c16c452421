using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Quatezo.Net
{
	/// <summary>
	/// Turns one listing line into an <see cref="FtpFileInfo"/>: UNIX "ls -l" and DOS/IIS lines for
	/// LIST, RFC 3659 fact lines for MLSD/MLST.
	/// </summary>
	internal static class FtpParseProvider
	{
		// type+permissions, [links], owner, [group], size, "Mon dd hh:mm" or "Mon dd yyyy", name.
		private static readonly Regex s_unix = new Regex(
			@"^(?<type>[-dlbcpsD])(?<perm>[-rwxsStTlL]{9})\S*\s+(?:\d+\s+)?(?<owner>\S+)\s+(?:(?<group>\S+)\s+)?(?<size>\d+)\s+" +
			@"(?<month>[A-Za-z]{3})\s+(?<day>\d{1,2})\s+(?:(?<hour>\d{1,2}):(?<minute>\d{2})|(?<year>\d{4}))\s+(?<name>.+)$",
			RegexOptions.Compiled);

		private static readonly string[] s_months =
		{
			"jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"
		};

		// "12-14-26  12:22PM  <DIR>  name" or "12-14-2026  14:22  1234 name".
		private static readonly Regex s_dos = new Regex(
			@"^(?<date>\d{1,2}-\d{1,2}-(?:\d{4}|\d{2}))\s+(?<time>\d{1,2}:\d{2})\s*(?<ampm>[AaPp][Mm])?\s+(?:(?<dir><DIR>)|(?<size>\d+))\s+(?<name>.+)$",
			RegexOptions.Compiled);

		/// <summary>
		/// Parses <paramref name="line"/> as a line of <paramref name="listingCommand"/>. Returns null
		/// for lines that describe no entry ("total 12", ".", "..", blank) or that match no format.
		/// FullName is the name as listed (the path, for MLST).
		/// </summary>
		public static FtpFileInfo GetFileInfo(Ftp conn, string line, FtpListingCommand listingCommand)
		{
			if (line == null)
			{
				return null;
			}
			if (listingCommand == FtpListingCommand.Mlsd)
			{
				return ParseMlsx(conn, line);
			}
			return ParseUnix(conn, line) ?? ParseDos(conn, line);
		}

		private static FtpFileInfo ParseUnix(Ftp conn, string line)
		{
			Match m = s_unix.Match(line);
			if (!m.Success)
			{
				return null;
			}
			string name = m.Groups["name"].Value;
			string symlinkPath = null;
			FtpFileType type = FtpFileType.File;
			char kind = m.Groups["type"].Value[0];
			if (kind == 'd' || kind == 'D')
			{
				type = FtpFileType.Directory;
			}
			else if (kind == 'l')
			{
				int arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
				if (arrow > 0 && arrow + 4 < name.Length)
				{
					symlinkPath = name.Substring(arrow + 4);
					name = name.Substring(0, arrow);
					type = FtpFileType.Symlink;
				}
			}
			if (name == "." || name == "..")
			{
				return null;
			}

			int month = Array.IndexOf(s_months, m.Groups["month"].Value.ToLowerInvariant()) + 1;
			int day = int.Parse(m.Groups["day"].Value, CultureInfo.InvariantCulture);
			if (month == 0 || day < 1 || day > 31)
			{
				return null;
			}
			DateTime time;
			if (m.Groups["year"].Success)
			{
				time = SafeDate(int.Parse(m.Groups["year"].Value, CultureInfo.InvariantCulture), month, day, 0, 0);
			}
			else
			{
				// ls leaves the year out for entries of the last six months: the date is in the
				// current year unless that puts it in the future, then it is last year's.
				DateTime now = DateTime.Now;
				int hour = int.Parse(m.Groups["hour"].Value, CultureInfo.InvariantCulture);
				int minute = int.Parse(m.Groups["minute"].Value, CultureInfo.InvariantCulture);
				time = SafeDate(now.Year, month, day, hour, minute);
				if (time > now.AddDays(1))
				{
					time = SafeDate(now.Year - 1, month, day, hour, minute);
				}
			}

			string permissions = m.Groups["type"].Value + m.Groups["perm"].Value;
			string group = m.Groups["group"].Success ? m.Groups["group"].Value : null;
			return Create(conn, line, name, name, long.Parse(m.Groups["size"].Value, CultureInfo.InvariantCulture),
				type, time, symlinkPath, group, m.Groups["owner"].Value, permissions);
		}

		private static FtpFileInfo ParseDos(Ftp conn, string line)
		{
			Match m = s_dos.Match(line);
			if (!m.Success)
			{
				return null;
			}
			string name = m.Groups["name"].Value;
			if (name == "." || name == "..")
			{
				return null;
			}
			string text = m.Groups["date"].Value + " " + m.Groups["time"].Value;
			string[] formats;
			if (m.Groups["ampm"].Success)
			{
				text += m.Groups["ampm"].Value.ToUpperInvariant();
				formats = new string[] { "M-d-yy h:mmtt", "M-d-yyyy h:mmtt" };
			}
			else
			{
				formats = new string[] { "M-d-yy H:mm", "M-d-yyyy H:mm" };
			}
			DateTime time;
			if (!DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
			{
				return null;
			}
			bool isDirectory = m.Groups["dir"].Success;
			long size = isDirectory ? 0 : long.Parse(m.Groups["size"].Value, CultureInfo.InvariantCulture);
			return Create(conn, line, name, name, size, isDirectory ? FtpFileType.Directory : FtpFileType.File,
				time, null, null, null, null);
		}

		/// <summary>
		/// "fact=value;fact=value; name". Fact names are case-insensitive; times are UTC
		/// (yyyyMMddHHmmss[.fff]) and are given back as local time.
		/// </summary>
		private static FtpFileInfo ParseMlsx(Ftp conn, string line)
		{
			// The MLST reply indents its fact line with one space.
			string text = line.TrimStart(' ');
			int space = text.IndexOf(' ');
			if (space <= 0 || space == text.Length - 1)
			{
				return null;
			}
			string path = text.Substring(space + 1);
			Dictionary<string, string> facts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string fact in text.Substring(0, space).Split(';'))
			{
				int eq = fact.IndexOf('=');
				if (eq > 0)
				{
					facts[fact.Substring(0, eq)] = fact.Substring(eq + 1);
				}
			}

			string value;
			FtpFileType type = FtpFileType.File;
			string symlinkPath = null;
			if (facts.TryGetValue("type", out value))
			{
				string kind = value.ToLowerInvariant();
				if (kind == "cdir" || kind == "pdir")
				{
					return null;
				}
				if (kind == "dir")
				{
					type = FtpFileType.Directory;
				}
				else if (kind.StartsWith("os.unix=slink:", StringComparison.Ordinal) && value.Length > 14)
				{
					// The target is only known in this form; a bare "OS.unix=symlink" stays a file.
					type = FtpFileType.Symlink;
					symlinkPath = value.Substring(14);
				}
			}

			long size = 0;
			if (facts.TryGetValue("size", out value) || facts.TryGetValue("sizd", out value))
			{
				long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out size);
			}

			DateTime time = DateTime.MinValue;
			if (facts.TryGetValue("modify", out value))
			{
				DateTime utc;
				if (DateTime.TryParseExact(value, new string[] { "yyyyMMddHHmmss", "yyyyMMddHHmmss.FFF" },
					CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc))
				{
					time = utc.ToLocalTime();
				}
			}

			string permissions = null;
			if (facts.TryGetValue("UNIX.mode", out value))
			{
				permissions = ModeToString(value, type);
			}
			string owner;
			if (!facts.TryGetValue("UNIX.ownername", out owner))
			{
				facts.TryGetValue("UNIX.owner", out owner);
			}
			string group;
			if (!facts.TryGetValue("UNIX.groupname", out group))
			{
				facts.TryGetValue("UNIX.group", out group);
			}

			// MLSD gives a bare name, MLST the path that was asked for.
			string name = path;
			int slash = path.TrimEnd('/').LastIndexOf('/');
			if (slash >= 0 && slash < path.TrimEnd('/').Length - 1)
			{
				name = path.TrimEnd('/').Substring(slash + 1);
			}
			if (name == "." || name == "..")
			{
				return null;
			}
			return Create(conn, line, path, name, size, type, time, symlinkPath, group, owner, permissions);
		}

		/// <summary>
		/// Octal UNIX.mode ("0750") to the "drwxr-x---" form that FtpFileInfo reads.
		/// </summary>
		private static string ModeToString(string mode, FtpFileType type)
		{
			int bits;
			try
			{
				bits = Convert.ToInt32(mode, 8);
			}
			catch (FormatException)
			{
				return null;
			}
			StringBuilder sb = new StringBuilder(10);
			sb.Append(type == FtpFileType.Directory ? 'd' : type == FtpFileType.Symlink ? 'l' : '-');
			for (int shift = 6; shift >= 0; shift -= 3)
			{
				sb.Append((bits >> shift & 4) != 0 ? 'r' : '-');
				sb.Append((bits >> shift & 2) != 0 ? 'w' : '-');
				sb.Append((bits >> shift & 1) != 0 ? 'x' : '-');
			}
			return sb.ToString();
		}

		private static DateTime SafeDate(int year, int month, int day, int hour, int minute)
		{
			// Feb 29 in a year that has none, or an out-of-range hour, gives no time rather than
			// an exception.
			try
			{
				return new DateTime(year, month, day, hour, minute, 0);
			}
			catch (ArgumentOutOfRangeException)
			{
				return DateTime.MinValue;
			}
		}

		private static FtpFileInfo Create(Ftp conn, string line, string fullName, string name, long size, FtpFileType type,
			DateTime time, string symlinkPath, string group, string owner, string permissions)
		{
			FtpFileInfo info = new FtpFileInfo(conn, line, FtpFileOs.Unknown, fullName, name, size, type, time,
				symlinkPath, group, owner, permissions);
			// The internal constructor leaves FullName as "!".
			info.FullName = fullName;
			return info;
		}
	}
}
