namespace Quatezo.Security
{
	/// <summary>
	/// Hands a received server certificate to a handler, with the owner as sender.
	/// </summary>
	internal class ObserverOfCertificateReceivedEvent
	{
		private readonly object owner;
		private readonly CertificateReceivedEventHandler handler;

		internal ObserverOfCertificateReceivedEvent(object owner, CertificateReceivedEventHandler handler)
		{
			this.owner = owner;
			this.handler = handler;
		}

		internal void Notify(CertificateReceivedEventArgs e)
		{
			this.handler(this.owner, e);
		}
	}
}
