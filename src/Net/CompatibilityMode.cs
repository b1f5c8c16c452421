namespace Quatezo.Net
{
	/// <summary>
	/// How the existence checks ask the server.
	/// </summary>
	internal enum CompatibilityMode
	{
		None,
		Standard
	}
}
