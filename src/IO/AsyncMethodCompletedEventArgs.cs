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
			: this(asyncResult, null)
		{
		}

		internal AsyncMethodCompletedEventArgs(IAsyncResult asyncResult, Exception error)
		{
			_asyncResult = asyncResult;
			_error = error;
		}

		public IAsyncResult AsyncResult
		{
			get { return _asyncResult; }
		}

		/// <summary>
		/// The exception the operation ended with, when the one who raised the event knew it;
		/// otherwise null (End… rethrows it in any case).
		/// </summary>
		public Exception Error
		{
			get { return _error; }
		}
	}
}
