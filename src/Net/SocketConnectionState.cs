namespace Quatezo.Net
{
	/// <summary>
	/// Whether the socket of a connection is still connected.
	/// </summary>
	internal enum SocketConnectionState
	{
		NotConnected,
		Connected
	}
}
