namespace Quatezo.Security
{
	/// <summary>
	/// The session options of a TLS layer. SslStream has no switch for them, so they are only
	/// recorded.
	/// </summary>
	internal class TlsConfiguration
	{
		private TlsMode mode;

		internal TlsMode TlsMode()
		{
			return this.mode;
		}

		internal void AddTlsMode(TlsMode mode)
		{
			this.mode |= mode;
		}

		internal void SetConfigMode(TlsMode mode)
		{
			this.mode = mode;
		}
	}
}
