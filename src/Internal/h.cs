using System;

/// <summary>
/// The server's feature bits, in the layout of Quatezo.Net.FtpFeature; ᜀ is none.
/// </summary>
[Flags]
internal enum h : long
{
	ᜀ = 0
}
