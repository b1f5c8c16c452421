using System;

namespace Quatezo.IO
{
	/// <summary>
	/// A file system operation failed or was cancelled.
	/// </summary>
	public class FileOperationException : Exception
	{
		private readonly FileOperationExceptionStatus _status;

		public FileOperationException(string message, FileOperationExceptionStatus status)
			: base(message)
		{
			_status = status;
		}

		public FileOperationExceptionStatus Status
		{
			get { return _status; }
		}
	}
}
