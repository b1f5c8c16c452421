namespace Quatezo.Net
{
	/// <summary>
	/// The command a directory listing was read with.
	/// </summary>
	public enum FtpListingCommand
	{
		/// <summary>LIST: one "ls -l" (UNIX) or DOS/IIS line per entry.</summary>
		List,
		/// <summary>MLSD (and MLST): machine-readable fact lines (RFC 3659).</summary>
		Mlsd,
		/// <summary>NLST: names only.</summary>
		Nlst
	}
}
