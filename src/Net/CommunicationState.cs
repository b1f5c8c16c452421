namespace Quatezo.Net
{
	/// <summary>
	/// The reply class a read expects; OpenConnection (0) takes any class.
	/// </summary>
	internal enum CommunicationState
	{
		OpenConnection = 0
	}
}
