namespace Quatezo.IO
{
	/// <summary>
	/// What TransferFiles does when a destination file already exists.
	/// </summary>
	public enum FileExistsResolveAction
	{
		/// <summary>
		/// The destination file is replaced.
		/// </summary>
		Overwrite,
		/// <summary>
		/// The file is not transferred (and, when moving, its source is kept).
		/// </summary>
		Skip,
		/// <summary>
		/// The transfer stops with a FileOperationException of status FileExists.
		/// </summary>
		Throw
	}
}
