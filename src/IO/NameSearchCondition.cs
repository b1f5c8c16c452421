using System;
using Quatezo.Net;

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
			return item != null && item.Name != null && _pattern.Like(item.Name);
		}
	}
}
