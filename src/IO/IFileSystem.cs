namespace Quatezo.IO
{
	/// <summary>
	/// A file system: the local disk (DiskFileSystem) or a remote one (Ftp). The members live on
	/// the abstract base FileSystem, which every implementation derives from.
	/// </summary>
	public interface IFileSystem
	{
	}
}
