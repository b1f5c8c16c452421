// Stand-in for the maker's licensing service, which can't be had here. It always refuses: no key,
// setting or date passes it, so every Ftp constructor (and Clone) ends in the licence refusal.
using System.ComponentModel;

namespace Quatezo.Licensing.Ftp
{
	internal static class UltimateLicenseManager
	{
		internal static void VerifyLicense()
		{
			throw new LicenseException(typeof(Quatezo.Net.Ftp));
		}
	}
}
