using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Matches items by name against a wildcard pattern: '*' stands for any run of characters
	/// (also none), '?' for exactly one character; every other character stands for itself.
	/// The comparison is case-sensitive.
	/// </summary>
	public class NameSearchCondition : SearchCondition
	{
		private readonly string _pattern;

		public NameSearchCondition(string name)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			_pattern = name;
		}

		public string Pattern
		{
			get { return _pattern; }
		}

		public override bool Matches(IFileInfo item)
		{
			return item != null && IsMatch(_pattern, item.Name);
		}

		internal static bool IsMatch(string pattern, string name)
		{
			if (name == null)
			{
				return false;
			}
			int p = 0;
			int n = 0;
			int star = -1;
			int mark = 0;
			while (n < name.Length)
			{
				if (p < pattern.Length && (pattern[p] == '?' || (pattern[p] != '*' && pattern[p] == name[n])))
				{
					p++;
					n++;
				}
				else if (p < pattern.Length && pattern[p] == '*')
				{
					// Remember the star and first let it stand for nothing.
					star = p++;
					mark = n;
				}
				else if (star >= 0)
				{
					// Let the last star take one more character and retry from there.
					p = star + 1;
					n = ++mark;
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
	}
}
