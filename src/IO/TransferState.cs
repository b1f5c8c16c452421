namespace Quatezo.IO
{
	/// <summary>
	/// The stage a transfer is in, as reported by the Progress event.
	/// </summary>
	public enum TransferState
	{
		None,
		PreOperation,
		Download,
		ClientUpload,
		ClientUploadFinished,
		Upload,
		StartDownloadingFile,
		DownloadingFile,
		FileDownloaded,
		UploadingFile,
		StartUploadingFile,
		Uploading,
		FileUploaded,
		/// <summary>
		/// TransferFiles is about to rename a file within one file system (a move).
		/// </summary>
		StartMovingFile,
		/// <summary>
		/// TransferFiles has renamed a file within one file system (a move).
		/// </summary>
		FileMoved
	}
}
