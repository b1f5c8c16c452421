using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Quatezo.Net;
using Quatezo.Security;

/// <summary>
/// The TLS parameters of a connection: the host name the server's certificate is issued for, the
/// protocol choice, and the observers that judge the server's certificate and supply a client
/// certificate. The control connection and every data connection shake hands with them.
/// </summary>
internal class SslParameters
{
	internal readonly List<object> observers = new List<object>();

	/// <summary>
	/// The server name sent in the handshake and checked against the certificate.
	/// </summary>
	internal string TargetHost { get; set; }

	internal SslProtocolType SecurityProtocol { get; set; }

	internal SslParameters Clone()
	{
		SslParameters copy = new SslParameters();
		copy.TargetHost = this.TargetHost;
		copy.SecurityProtocol = this.SecurityProtocol;
		copy.observers.AddRange(this.observers);
		return copy;
	}

	/// <summary>
	/// Performs the client handshake over <paramref name="inner"/> and returns the authenticated
	/// stream. TLS 1.2 (any TLS version for PctOrSsl). The server's certificate goes to the
	/// CertificateReceived observers (without observers it must pass the system's validation);
	/// a client certificate comes from the CertificateRequired observers. A failed handshake
	/// or a refused certificate throws <see cref="SecureSocketException"/>.
	/// </summary>
	internal SslStream AuthenticateClient(Stream inner)
	{
		SslProtocols protocols = this.SecurityProtocol == SslProtocolType.PctOrSsl
			? SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12
			: SslProtocols.Tls12;
		bool refused = false;
		SslStream ssl = new SslStream(inner, false, delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			refused = !this.ValidateServerCertificate(certificate, chain, errors);
			return !refused;
		}, this.SelectClientCertificate);
		try
		{
			ssl.AuthenticateAsClient(this.TargetHost ?? "", new X509CertificateCollection(), protocols, false);
		}
		catch (AuthenticationException x)
		{
			throw new SecureSocketException(refused ? "The server's certificate was not accepted." : x.Message, x);
		}
		catch (IOException x)
		{
			throw new SecureSocketException(x.Message, x);
		}
		return ssl;
	}

	private bool ValidateServerCertificate(X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
	{
		CertificateReceivedEventArgs e = null;
		foreach (object observer in this.observers)
		{
			ObserverOfCertificateReceivedEvent received = observer as ObserverOfCertificateReceivedEvent;
			if (received != null)
			{
				if (e == null)
				{
					X509Certificate2 certificate2 = certificate == null ? null : new X509Certificate2(certificate.GetRawCertData());
					e = new CertificateReceivedEventArgs(certificate2, chain, errors);
				}
				received.Notify(e);
			}
		}
		if (e == null)
		{
			return errors == SslPolicyErrors.None;
		}
		return e.Accept;
	}

	private X509Certificate SelectClientCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
	{
		CertificateRequiredEventArgs e = new CertificateRequiredEventArgs();
		foreach (object observer in this.observers)
		{
			ObserverOfClientCertificateRequiredEvent required = observer as ObserverOfClientCertificateRequiredEvent;
			if (required != null)
			{
				required.Notify(e);
			}
		}
		return e.Certificate;
	}
}
