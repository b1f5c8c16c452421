using System;

namespace Quatezo.IO
{
	/// <summary>
	/// A Begin… call has completed; pass AsyncResult to the matching End… method to get its
	/// result.
	/// </summary>
	public class AsyncMethodCompletedEventArgs : EventArgs
	{
		private readonly IAsyncResult _asyncResult;
		private readonly Exception _error;

		public AsyncMethodCompletedEventArgs(IAsyncResult asyncResult)
		{
			_asyncResult = asyncResult;
			FtpAsyncResult result = asyncResult as FtpAsyncResult;
			_error = result != null ? result.Error : null;
		}

		public IAsyncResult AsyncResult
		{
			get { return _asyncResult; }
		}

		/// <summary>
		/// The exception the operation ended with, or null when it succeeded.
		/// </summary>
		public Exception Error
		{
			get { return _error; }
		}
	}
}
