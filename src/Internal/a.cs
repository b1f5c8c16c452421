/// <summary>
/// The result of the MDTM "." and SIZE "." probes: ᜀ the server answered 550, ᜁ it answered 2xx,
/// ᜂ not probed yet, ᜃ the command is not supported.
/// </summary>
internal enum a
{
	ᜀ,
	ᜁ,
	ᜂ,
	ᜃ
}
