namespace Quatezo.Security
{
	/// <summary>
	/// The TLS parameters the public Connect builds: <see cref="global::SslParameters"/> with the certificate
	/// observers added.
	/// </summary>
	internal class SslTlsParameter : global::SslParameters
	{
		internal void AddObserver(object observer)
		{
			this.observers.Add(observer);
		}
	}
}
