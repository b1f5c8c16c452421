using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Quatezo.Net;

/// <summary>
/// Parsers for server replies (given as the raw reply text) and the PORT/EPRT command text.
/// </summary>
internal static class ReplyParser
{
	/// <summary>
	/// MLST reply → its fact line: the first line that is not a reply line, without the leading
	/// space ("250-Listing x\r\n type=file;size=3; x\r\n250 End" gives "type=file;size=3; x"); a
	/// one-line reply gives its text.
	/// </summary>
	internal static string ParseMlstFacts(string reply)
	{
		string[] lines = Lines(reply);
		for (int i = 1; i < lines.Length; i++)
		{
			if (!IsReplyLine(lines[i]))
			{
				return lines[i].StartsWith(" ") ? lines[i].Substring(1) : lines[i];
			}
		}
		return Text(reply);
	}

	/// <summary>
	/// MDTM reply → the time it gives, in UTC (RFC 3659): "213 20240102030405" or with fractions
	/// of a second, "213 20240102030405.123".
	/// </summary>
	internal static DateTime ParseMdtm(string reply)
	{
		Match m = Regex.Match(Text(reply), @"^\s*(\d{14})(?:\.(\d+))?");
		DateTime time;
		if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
		{
			throw Invalid("MDTM");
		}
		if (m.Groups[2].Success)
		{
			time = time.AddTicks((long)(double.Parse("0." + m.Groups[2].Value, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
		}
		return time;
	}

	/// <summary>
	/// SIZE reply → the size: "213 1024" gives 1024.
	/// </summary>
	internal static long ParseSize(string reply)
	{
		Match m = Regex.Match(Text(reply), @"^\s*(\d+)");
		long size;
		if (!m.Success || !long.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out size))
		{
			throw Invalid("SIZE");
		}
		return size;
	}

	/// <summary>
	/// PWD/MKD reply → the quoted path, with doubled quotes made single: '257 "/a ""b""" is the
	/// current directory' gives '/a "b"'. Null when there is no quoted path.
	/// </summary>
	internal static string ParseQuotedPath(string reply)
	{
		int start = reply.IndexOf('"');
		if (start < 0)
		{
			return null;
		}
		StringBuilder path = new StringBuilder();
		for (int i = start + 1; i < reply.Length; i++)
		{
			if (reply[i] == '"')
			{
				if (i + 1 < reply.Length && reply[i + 1] == '"')
				{
					path.Append('"');
					i++;
				}
				else
				{
					return path.ToString();
				}
			}
			else
			{
				path.Append(reply[i]);
			}
		}
		return null;
	}

	/// <summary>
	/// PASV reply "227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)" → h1.h2.h3.h4:p1*256+p2; EPSV
	/// reply "229 Entering Extended Passive Mode (|||port|)" → the control connection's address
	/// with that port (RFC 2428).
	/// </summary>
	internal static IPEndPoint ParsePassiveReply(IPEndPoint control, string command, string reply)
	{
		string text = Text(reply);
		if (command == "EPSV")
		{
			Match e = Regex.Match(text, @"\((.)\1\1(\d{1,5})\1\)");
			int port;
			if (!e.Success || !int.TryParse(e.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port > IPEndPoint.MaxPort)
			{
				throw Invalid(command);
			}
			return new IPEndPoint(control.Address, port);
		}
		Match m = Regex.Match(text, @"(\d{1,3}),(\d{1,3}),(\d{1,3}),(\d{1,3}),(\d{1,3}),(\d{1,3})");
		int[] v = new int[6];
		for (int i = 0; i < 6; i++)
		{
			if (!m.Success || (v[i] = int.Parse(m.Groups[i + 1].Value, CultureInfo.InvariantCulture)) > 255)
			{
				throw Invalid(command);
			}
		}
		return new IPEndPoint(new IPAddress(new byte[] { (byte)v[0], (byte)v[1], (byte)v[2], (byte)v[3] }), v[4] * 256 + v[5]);
	}

	/// <summary>
	/// The active-mode command for a local end point: "PORT h1,h2,h3,h4,p1,p2" for IPv4,
	/// "EPRT |2|address|port|" for IPv6.
	/// </summary>
	internal static string FormatPortCommand(EndPoint endPoint)
	{
		IPEndPoint ep = (IPEndPoint)endPoint;
		if (ep.AddressFamily == AddressFamily.InterNetwork)
		{
			byte[] a = ep.Address.GetAddressBytes();
			return string.Format(CultureInfo.InvariantCulture, "PORT {0},{1},{2},{3},{4},{5}", a[0], a[1], a[2], a[3], ep.Port >> 8, ep.Port & 255);
		}
		return string.Format(CultureInfo.InvariantCulture, "EPRT |2|{0}|{1}|", new IPAddress(ep.Address.GetAddressBytes()), ep.Port);
	}

	private static string[] Lines(string reply)
	{
		return reply.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
	}

	private static bool IsReplyLine(string line)
	{
		return line.Length >= 4 && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]) && (line[3] == ' ' || line[3] == '-');
	}

	/// <summary>
	/// The text after the code on the last line of a reply.
	/// </summary>
	private static string Text(string reply)
	{
		string[] lines = Lines(reply);
		string last = lines.Length == 0 ? "" : lines[lines.Length - 1];
		return IsReplyLine(last) ? last.Substring(4) : last;
	}

	private static FtpException Invalid(string command)
	{
		return new FtpException(string.Format("Unable to parse server response to {0} command.", command), FtpExceptionStatus.InvalidResponse);
	}
}
