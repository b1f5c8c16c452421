namespace Quatezo.Net
{
	/// <summary>
	/// What went wrong in an FtpException.
	/// </summary>
	public enum FtpExceptionStatus
	{
		UnknownError,
		AsyncCallError,
		ConnectionClosed,
		ConnectionFailed,
		InvalidResponse,
		NotFinished,
		OperationFailed,
		ProtocolError,
		ReceiveFailed,
		SendFailed,
		SocketError,
		Timeout,
		UnknownHost
	}
}
