using System;

namespace Quatezo.Net
{
	/// <summary>
	/// The kind of a listed entry.
	/// </summary>
	public enum FtpFileType
	{
		File,
		Directory,
		Symlink
	}

	/// <summary>
	/// The operating system whose listing format an entry came in.
	/// </summary>
	public enum FtpFileOs
	{
		Unknown
	}

	/// <summary>
	/// UNIX permission bits, one 4-bit slot a class, so the hex digits read as the octal mode:
	/// owner r/w/x = 0x400/0x200/0x100, group 0x40/0x20/0x10, others 4/2/1.
	/// </summary>
	[Flags]
	public enum FtpFilePermissions
	{
	}
}
