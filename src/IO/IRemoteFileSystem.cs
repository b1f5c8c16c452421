namespace Quatezo.IO
{
	/// <summary>
	/// A file system reached over a connection. TransferFiles uses the connection members to
	/// connect and log in the clones it makes for threaded transfers.
	/// </summary>
	public interface IRemoteFileSystem : IFileSystem
	{
		RemoteServerOs ServerOs { get; set; }

		object[] GetConnectionParameters();

		object[] GetAuthenticationParameters();

		void Connect(object[] parameters);

		void Authenticate(object[] parameters);
	}
}
