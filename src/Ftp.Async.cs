using System;

using Quatezo.IO;

namespace Quatezo.Net
{
	public partial class Ftp
	{
		/// <summary>
		/// The Begin call in flight; set by ᜀ(AsyncCallback, …), cleared by EndCore and ᜅ().
		/// </summary>
		private global::__n8ee0807798f48b31ade4c1ab fc;

		// Backing fields of the …Completed events with explicit add/remove (ha, hc, hf are in Ftp.cs).
		private EventHandler<AsyncMethodCompletedEventArgs> eq;
		private EventHandler<AsyncMethodCompletedEventArgs> er;
		private EventHandler<AsyncMethodCompletedEventArgs> es;
		private EventHandler<AsyncMethodCompletedEventArgs> hb;
		private EventHandler<AsyncMethodCompletedEventArgs> hd;
		private EventHandler<AsyncMethodCompletedEventArgs> he;
		private EventHandler<AsyncMethodCompletedEventArgs> hg;
		private EventHandler<AsyncMethodCompletedEventArgs> hz;
		private EventHandler<AsyncMethodCompletedEventArgs> ia;
	}
}
