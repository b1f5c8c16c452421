using System;

/// <summary>
/// The AUTH kind. ᜀ asks for AUTH TLS and retries a refused one as AUTH SSL; ᜁ is AUTH SSL.
/// Value 1, AUTH TLS alone, has no name: the code casts it.
/// </summary>
[Flags]
internal enum j
{
	ᜁ = 2,
	ᜀ = 3
}
