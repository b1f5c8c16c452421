namespace Quatezo.Security
{
	/// <summary>
	/// Asks a handler for a client certificate, with the owner as sender.
	/// </summary>
	internal class ObserverOfClientCertificateRequiredEvent
	{
		private readonly object owner;
		private readonly CertificateRequiredEventHandler handler;

		internal ObserverOfClientCertificateRequiredEvent(object owner, CertificateRequiredEventHandler handler)
		{
			this.owner = owner;
			this.handler = handler;
		}

		internal void Notify(CertificateRequiredEventArgs e)
		{
			this.handler(this.owner, e);
		}
	}
}
