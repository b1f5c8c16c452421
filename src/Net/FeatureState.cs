namespace Quatezo.Net
{
	/// <summary>
	/// Whether the server supports a command, as found out by trying it.
	/// </summary>
	internal enum FeatureState
	{
		Supported,
		Unsupported
	}
}
