namespace Quatezo.IO
{
	/// <summary>
	/// Decides which items of a listing are taken.
	/// </summary>
	public abstract class SearchCondition
	{
		public abstract bool Matches(IFileInfo item);
	}
}
