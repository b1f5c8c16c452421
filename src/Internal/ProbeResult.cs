/// <summary>
/// The result of the MDTM "." and SIZE "." probes: Rejected, the server answered 550; Accepted, it answered 2xx;
/// NotProbed, not probed yet; NotSupported, the command is not supported.
/// </summary>
internal enum ProbeResult
{
	Rejected,
	Accepted,
	NotProbed,
	NotSupported
}
