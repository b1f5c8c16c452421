namespace Quatezo.Net.Internal
{
	/// <summary>
	/// The local port range for active-mode data connections (Ftp.SetLocalPortRange). A range with
	/// Min &lt;= 0 or Max &lt; Min lets the system pick the port.
	/// </summary>
	internal class DataChannelList
	{
		/// <summary>
		/// Any port.
		/// </summary>
		internal static readonly DataChannelList Default = new DataChannelList(-1, -1);

		internal readonly int Min;
		internal readonly int Max;

		internal DataChannelList(int min, int max)
		{
			this.Min = min;
			this.Max = max;
		}
	}
}
