namespace Quatezo.Net
{
	internal enum FtpState
	{
		/// <summary>
		/// The only defined state, so code that switches on it sees just this value.
		/// </summary>
		Idle
	}
}
