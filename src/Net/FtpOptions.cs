using System;

namespace Quatezo.Net
{
	// The client options and the server features share one bit layout, one bit a FEAT keyword in
	// the order LoadFeatures reads them: MLST 1, MFMT 2, SSCN 4, PRET 8, XCRC 16, XMD5 32, XSHA1 64,
	// HOST 128, MODE Z 256, UTF8 512. The engine masks the server's features with the client's
	// options, so a feature is used only when both have its bit.

	/// <summary>
	/// The features the client may use when the server offers them.
	/// </summary>
	[Flags]
	public enum FtpOptions
	{
		Mlst = 1,
		Utf8 = 512
	}

	/// <summary>
	/// The features the server announced in its FEAT reply.
	/// </summary>
	[Flags]
	public enum FtpFeature
	{
		None = 0,
		ListingV2_MLST = 1,
		SetLastWriteTime = 2,
		SslSessionReuse = 4,
		PreTransfer = 8,
		DirectChecksum = 16,
		DirectMd5 = 32,
		DirectSha1 = 64,
		Virtual = 128,
		ModeZ = 256,
		UnicodeSupport = 512
	}

	/// <summary>
	/// The server features that Connect and ListDirectory test.
	/// </summary>
	[Flags]
	public enum FtpSupport
	{
		Mlsx = 1,
		Host = 128
	}
}
