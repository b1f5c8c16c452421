namespace Quatezo.Net
{
	/// <summary>
	/// The callback Ftp.SetTransferCallback stores; nothing calls it.
	/// </summary>
	internal delegate void TransferCallback();
}
