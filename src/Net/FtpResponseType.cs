namespace Quatezo.Net
{
	// Both enums take the first digit of the reply code as their value.

	/// <summary>
	/// The class of an FTP reply.
	/// </summary>
	public enum FtpInfoType
	{
		Unknown = 0,
		Preliminary = 1,
		Completed = 2,
		TransientError = 4,
		Error = 5
	}

	/// <summary>
	/// The positive classes of an FTP reply.
	/// </summary>
	public enum FtpResponseType
	{
		PreliminaryPositive = 1,
		CompletePositive = 2,
		PositiveCompletion = 2,
		IntermediatePositive = 3
	}
}
