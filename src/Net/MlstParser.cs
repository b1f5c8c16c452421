using System;

namespace Quatezo.Net
{
	/// <summary>
	/// Reads the facts of an MLST/MLSD line ("type=file;size=3; name", RFC 3659).
	/// </summary>
	internal static class MlstParser
	{
		/// <summary>
		/// The value of the "type" fact in lower case ("file", "dir", "cdir" …), or null.
		/// </summary>
		internal static string GetEntryType(string factLine)
		{
			int space = factLine.IndexOf(' ');
			string facts = space < 0 ? factLine : factLine.Substring(0, space);
			foreach (string fact in facts.Split(';'))
			{
				int equals = fact.IndexOf('=');
				if (equals > 0 && string.Equals(fact.Substring(0, equals), "type", StringComparison.OrdinalIgnoreCase))
				{
					return fact.Substring(equals + 1).ToLowerInvariant();
				}
			}
			return null;
		}
	}
}
