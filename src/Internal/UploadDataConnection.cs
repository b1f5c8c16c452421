using Quatezo.Net;

/// <summary>
/// The data connection of an upload (STOR, APPE, STOU). Close always ends the transfer normally:
/// the server takes the end of the connection as the end of the file.
/// </summary>
internal class UploadDataConnection : DataConnection
{
	private readonly string path;

	/// <param name="path">The remote path, for the size check after the transfer (null for
	/// STOU).</param>
	internal UploadDataConnection(Ftp ftp, DataConnection previous, string command, long offset, long length, string path)
		: base(ftp, previous, command, offset, length)
	{
		this.path = path;
	}

	protected override bool Complete
	{
		get { return true; }
	}

	/// <summary>
	/// What the remote file's size should be afterwards: the REST offset plus the bytes sent.
	/// </summary>
	protected override long ExpectedSize
	{
		get { return this.Offset + this.Transferred; }
	}

	protected override string RemotePath
	{
		get { return this.path; }
	}

	protected override void EndOfData()
	{
		this.WriteEofBlock();
	}
}
