namespace Quatezo.IO
{
	/// <summary>
	/// Why a file operation failed.
	/// </summary>
	public enum FileOperationExceptionStatus
	{
		NotSupported,
		Cancelled,
		/// <summary>
		/// The same outcome as Cancelled, under the name the download loop uses.
		/// </summary>
		OperationCancelled = Cancelled,
		/// <summary>
		/// A file or directory to transfer does not exist.
		/// </summary>
		NotFound,
		/// <summary>
		/// The destination file exists and the transfer options say to stop.
		/// </summary>
		FileExists
	}
}
