namespace Quatezo.Security
{
	/// <summary>
	/// A handler reads the server's certificate and sets Accept to keep or refuse it.
	/// </summary>
	public delegate void CertificateReceivedEventHandler(object sender, CertificateReceivedEventArgs e);
}
