using System;
using System.Net;
using System.Net.Sockets;

namespace UltimateFtp
{
	internal static class UltimateHelpers
	{
		/// <summary>
		/// Resolves a host name or IP literal and a port to an end point, an IPv4 address first.
		/// Returns null when the name does not resolve.
		/// </summary>
		internal static IPEndPoint GetEP(string host, int port)
		{
			IPAddress address;
			if (!IPAddress.TryParse(host, out address))
			{
				IPAddress[] addresses;
				try
				{
					addresses = Dns.GetHostAddresses(host);
				}
				catch (SocketException)
				{
					return null;
				}
				address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
				if (address == null)
				{
					if (addresses.Length == 0)
					{
						return null;
					}
					address = addresses[0];
				}
			}
			return new IPEndPoint(address, port);
		}
	}
}
