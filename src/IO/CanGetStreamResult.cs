namespace Quatezo.IO
{
	/// <summary>
	/// Whether a file system can hand out a stream over one of its files.
	/// </summary>
	public enum CanGetStreamResult
	{
		No,
		/// <summary>
		/// The stream reads or writes the file itself, with no intermediate copy.
		/// </summary>
		ZeroCopy
	}
}
