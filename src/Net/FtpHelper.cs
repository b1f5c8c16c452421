using System;
using System.Text;

namespace Quatezo.Net
{
	/// <summary>
	/// Reply parsers beside those of ReplyParser: the STOU file name and the body of a multi-line reply.
	/// </summary>
	internal static class FtpHelper
	{
		/// <summary>
		/// The file name in a STOU reply text: RFC 1123 gives it as "FILE: name". Null when the text
		/// names no file.
		/// </summary>
		internal static string ParseUniqueFileName(string text)
		{
			int index = text == null ? -1 : text.IndexOf("FILE:", StringComparison.OrdinalIgnoreCase);
			if (index < 0)
			{
				return null;
			}
			return text.Substring(index + 5).Trim();
		}

		/// <summary>
		/// The lines of a reply without the codes and the closing line, trimmed and joined with
		/// "\n": "211-Features:\r\n MDTM\r\n SIZE\r\n211 End\r\n" gives "Features:\nMDTM\nSIZE". A
		/// one-line reply gives its text.
		/// </summary>
		internal static string GetMultilineText(FtpResponse response)
		{
			string[] lines = response.RawResponse.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length < 2)
			{
				return response.InfoText;
			}
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < lines.Length - 1; i++)
			{
				string line = lines[i];
				if (line.Length >= 4 && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]) && line[3] == '-')
				{
					line = line.Substring(4);
				}
				if (i > 0)
				{
					text.Append('\n');
				}
				text.Append(line.Trim());
			}
			return text.ToString();
		}
	}
}
