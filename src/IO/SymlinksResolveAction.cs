namespace Quatezo.IO
{
	/// <summary>
	/// What TransferFiles does with a symbolic link found in the source.
	/// </summary>
	public enum SymlinksResolveAction
	{
		/// <summary>
		/// Links are left out.
		/// </summary>
		Skip,
		/// <summary>
		/// Links are followed: a link to a file is copied as that file, a link to a directory is
		/// transferred as that directory (with its content, as the recursion options say).
		/// </summary>
		CopyRecursively
	}
}
