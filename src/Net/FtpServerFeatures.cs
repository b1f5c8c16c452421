namespace Quatezo.Net
{
	/// <summary>
	/// What the server needs from the TLS layer. Only CCC asks it.
	/// </summary>
	internal class FtpServerFeatures
	{
		/// <summary>
		/// Whether the server requires the control channel's TLS session to be reused. No reply
		/// tells that, so it is false.
		/// </summary>
		internal bool RequiresSessionReuse()
		{
			return false;
		}
	}
}
