using System;

namespace Quatezo.Net
{
	internal static class HostnameHelper
	{
		/// <summary>
		/// True for a DNS name, an IPv4 address or an IPv6 address.
		/// </summary>
		internal static bool IsValidHostname(string hostname)
		{
			return Uri.CheckHostName(hostname) != UriHostNameType.Unknown;
		}
	}
}
