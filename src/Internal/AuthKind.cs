using System;

/// <summary>
/// The AUTH kind. TlsOrSsl asks for AUTH TLS and retries a refused one as AUTH SSL; Ssl is AUTH SSL.
/// Value 1, AUTH TLS alone, has no name: the code casts it.
/// </summary>
[Flags]
internal enum AuthKind
{
	Ssl = 2,
	TlsOrSsl = 3
}
