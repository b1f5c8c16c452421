using System.Collections;

namespace Quatezo.IO
{
	/// <summary>
	/// A listing: the IFileInfo items a file system returned.
	/// </summary>
	public interface IFileInfoCollection : ICollection
	{
		/// <summary>
		/// The number of items before a search condition filtered them.
		/// </summary>
		int UnfilteredCount { get; }
	}
}
