using System;

/// <summary>
/// The attribute on Ftp.ValidateMethods; it carries nothing.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
internal sealed class __n5aa97cfb8c3627fed0e5a8c9Attribute : Attribute
{
}
