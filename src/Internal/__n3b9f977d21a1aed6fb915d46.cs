using System;

/// <summary>
/// The helper of Ftp.ValidateMethods, which nothing calls. It decodes nothing.
/// </summary>
internal static class __n3b9f977d21a1aed6fb915d46
{
	internal static string ᜀ(Type type)
	{
		throw new NotSupportedException();
	}
}
