namespace Quatezo.Security
{
	/// <summary>
	/// Handler signature for events that carry CertificateRequiredEventArgs, in the usual
	/// sender-plus-args shape.
	/// </summary>
	public delegate void CertificateRequiredEventHandler(object sender, CertificateRequiredEventArgs e);
}
