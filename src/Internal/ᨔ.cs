/// <summary>
/// Whether the server supports a command or a setting: ᜀ no, ᜁ yes, ᜂ not known yet.
/// </summary>
internal enum ᨔ
{
	ᜀ,
	ᜁ,
	ᜂ
}
