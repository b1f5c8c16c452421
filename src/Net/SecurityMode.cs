namespace Quatezo.Net
{
	/// <summary>
	/// How the control connection is secured: not at all, with AUTH TLS after the welcome message
	/// (explicit), or with TLS from the first byte (implicit).
	/// </summary>
	public enum SecurityMode
	{
		None,
		Explicit,
		Implicit
	}
}
