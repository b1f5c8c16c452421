using Quatezo.Net.Internal;

namespace Quatezo.Net
{
	public partial class Ftp
	{
		/// <summary>
		/// The stream over the data connection currentDataChannel while a transfer runs (speed limits, timeouts);
		/// MaxDownloadSpeed/MaxUploadSpeed change its limits on the fly.
		/// </summary>
		private global::TransferStream transferStream;

		/// <summary>
		/// The local port range for active mode (SetLocalPortRange); null = any port.
		/// </summary>
		internal DataChannelList localPortRange;

		/// <summary>
		/// MaxDownloadSpeed and MaxUploadSpeed in KB/s; 0 = unlimited.
		/// </summary>
		internal int maxDownloadSpeed;
		internal int maxUploadSpeed;

		/// <summary>
		/// Bytes moved by the last data connection, kept when sizes are verified.
		/// </summary>
		private long lastTransferInfo;

		/// <summary>
		/// Set by SetTransferCallback.
		/// </summary>
		private TransferCallback transferCallback;
	}
}
