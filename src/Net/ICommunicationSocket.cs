namespace Quatezo.Net
{
	/// <summary>
	/// The transport under the control connection.
	/// </summary>
	internal interface ICommunicationSocket
	{
		SocketConnectionState GetState();
	}
}
