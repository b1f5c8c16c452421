/// <summary>
/// The category a trace line is written under; its name shows in the log.
/// </summary>
internal enum TraceCategory
{
	Info,
	Command,
	Response
}
