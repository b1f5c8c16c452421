namespace Quatezo.IO
{
	/// <summary>
	/// The state of the control connection of a remote file system.
	/// </summary>
	/// <remarks>
	/// The command engine moves through these states: Disconnected -> Connecting (Connect) ->
	/// AwaitingData (waiting for the welcome message) -> Connected. A command goes Sending ->
	/// AwaitingData; a 1xx reply keeps AwaitingData, a 3xx reply gives AwaitingCommand (the next
	/// command must follow) and any other reply gives Connected. A command may be sent only from
	/// Connected or AwaitingCommand. Closing gives Disconnected, Dispose gives Disposed, which is
	/// final. Disconnected is the default value, so a new object is disconnected.
	/// </remarks>
	public enum RemoteFileSystemState
	{
		Disconnected,
		Connecting,
		Connected,
		Sending,
		AwaitingData,
		AwaitingCommand,
		Disposed
	}
}
