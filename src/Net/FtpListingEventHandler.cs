namespace Quatezo.Net
{
	/// <summary>
	/// Handles the <see cref="Ftp.Listing"/> event, raised once for each listed entry.
	/// </summary>
	public delegate void FtpListingEventHandler(object sender, FtpListingEventArgs e);
}
