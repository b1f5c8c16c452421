using System.Collections;
using System.Collections.Generic;

namespace Quatezo.Net
{
	/// <summary>
	/// Wildcard matching for names and a typed view of a plain enumerator.
	/// </summary>
	internal static class FtpExtensions
	{
		/// <summary>
		/// Case-sensitive form of <see cref="Like(string, string, bool)"/>.
		/// </summary>
		public static bool Like(this string pattern, string value)
		{
			return Like(pattern, value, false);
		}

		/// <summary>
		/// Returns true when <paramref name="value"/> matches the wildcard <paramref name="pattern"/>:
		/// '*' stands for zero or more characters and '?' for exactly one.
		/// </summary>
		public static bool Like(this string pattern, string value, bool ignoreCase)
		{
			int p = 0;
			int v = 0;
			// Where the last '*' was seen and the value position it was tried against; on a
			// mismatch the star takes one more character and matching goes on from there.
			int star = -1;
			int starValue = 0;
			while (v < value.Length)
			{
				if (p < pattern.Length && pattern[p] == '*')
				{
					star = p++;
					starValue = v;
				}
				else if (p < pattern.Length && (pattern[p] == '?' || Same(pattern[p], value[v], ignoreCase)))
				{
					p++;
					v++;
				}
				else if (star != -1)
				{
					p = star + 1;
					v = ++starValue;
				}
				else
				{
					return false;
				}
			}
			while (p < pattern.Length && pattern[p] == '*')
			{
				p++;
			}
			return p == pattern.Length;
		}

		private static bool Same(char a, char b, bool ignoreCase)
		{
			return a == b || ignoreCase && char.ToUpperInvariant(a) == char.ToUpperInvariant(b);
		}

		/// <summary>
		/// Yields the items of a non-generic enumerator cast to <typeparamref name="T"/>.
		/// </summary>
		public static IEnumerator<T> ToGeneric<T>(this IEnumerator enumerator)
		{
			while (enumerator.MoveNext())
			{
				yield return (T)enumerator.Current;
			}
		}
	}
}
