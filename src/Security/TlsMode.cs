using System;

namespace Quatezo.Security
{
	/// <summary>
	/// Session options of a TLS layer that CCC adds before it clears the control channel.
	/// </summary>
	[Flags]
	internal enum TlsMode
	{
		UseTicketResumption = 1,
		UseExtendedMasterSecretTls = 2
	}
}
