using System.Diagnostics;

namespace Quatezo.Diagnostics
{
	/// <summary>
	/// Writes the component's trace lines to the System.Diagnostics trace listeners, as
	/// "[category] #id message".
	/// </summary>
	internal static class XTrace
	{
		internal static readonly TraceSource Source = new TraceSource("Quatezo", SourceLevels.All);

		internal static void WriteLine(object context, object source, TraceEventType eventType, int uniqueId, string message, string category)
		{
			Source.TraceEvent(eventType, uniqueId, "[{0}] #{1} {2}", category, uniqueId, message);
		}

		internal static void WriteLine(object context, object source, TraceEventType eventType, string category, int uniqueId, string format, object[] args)
		{
			// Format only when arguments are given, so a message containing literal braces and no
			// arguments is written as is instead of making string.Format throw.
			WriteLine(context, source, eventType, uniqueId, args == null || args.Length == 0 ? format : string.Format(format, args), category);
		}

		internal static void WriteLine(object context, object source, TraceEventType eventType, int uniqueId, string message, string category, byte[] data, int offset, int count)
		{
			// The bytes are appended as dash-separated hex pairs, so bytes 0x0A and 0xFF give
			// "message 0A-FF".
			WriteLine(context, source, eventType, uniqueId, message + " " + System.BitConverter.ToString(data, offset, count), category);
		}
	}
}
