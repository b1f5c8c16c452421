using System;

using Quatezo.IO;

namespace Quatezo.Net
{
	public partial class Ftp
	{
		/// <summary>
		/// The Begin call in flight; set by BeginInvokeMethod, cleared by EndCore and ResetConnectionState().
		/// </summary>
		private global::FtpAsyncResult pendingAsyncResult;

		// Backing fields of the …Completed events with explicit add/remove (keepAliveCompleted, uploadFileCompleted, sendCommandCompleted are in Ftp.cs).
		private EventHandler<AsyncMethodCompletedEventArgs> uploadFilesCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> downloadFilesCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> moveFilesCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> authenticateCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> uploadUniqueFileCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> readResponseCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> clearCommandChannelCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> resumeUploadFileCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> resumeDownloadFileCompleted;
	}
}
