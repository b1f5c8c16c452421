/// <summary>
/// Whether the server supports a command or a setting: No, Yes, or Unknown (not known yet).
/// </summary>
internal enum TriState
{
	No,
	Yes,
	Unknown
}
