namespace Quatezo.IO
{
	/// <summary>
	/// The operating system a remote file system runs on.
	/// </summary>
	public enum RemoteServerOs
	{
		Unknown
	}
}
