namespace Quatezo.Net
{
	/// <summary>
	/// The option and quirk switches of an Ftp object (its sessionOptions field). The switches that have a
	/// property (KeepAliveDuringTransfer, SendAbortCommand, SendTelnetInterruptSignal) start at
	/// their DefaultValue; the others have no setting anywhere and keep the default behaviour.
	/// </summary>
	internal sealed class FtpSession
	{
		private bool serverKeepAlive;
		private bool suppressAbortCommand;
		private bool suppressTelnetInterrupt;

		/// <summary>
		/// KeepAliveDuringTransfer: NOOPs are sent while a transfer runs (default false).
		/// </summary>
		internal bool GetServerKeepAlive()
		{
			return this.serverKeepAlive;
		}

		internal void SetServerKeepAlive(bool value)
		{
			this.serverKeepAlive = value;
		}

		/// <summary>
		/// The inverse of SendAbortCommand (default true, so false here). While set, an aborted
		/// download sends no ABOR and reads no ABOR reply.
		/// </summary>
		internal bool GetSuppressAbortCommand()
		{
			return this.suppressAbortCommand;
		}

		internal void SetSuppressAbortCommand(bool value)
		{
			this.suppressAbortCommand = value;
		}

		/// <summary>
		/// The inverse of SendTelnetInterruptSignal (default true, so false here).
		/// </summary>
		internal bool GetSuppressTelnetInterrupt()
		{
			return this.suppressTelnetInterrupt;
		}

		internal void SetSuppressTelnetInterrupt(bool value)
		{
			this.suppressTelnetInterrupt = value;
		}

		/// <summary>
		/// Always rewrite the PASV address to the control connection's address. No setting: false,
		/// so the private/public address test decides.
		/// </summary>
		internal bool IsPasvAddressAlwaysRewritten()
		{
			return false;
		}

		/// <summary>
		/// Never rewrite the PASV address. No setting: false.
		/// </summary>
		internal bool IsPasvAddressNeverRewritten()
		{
			return false;
		}

		/// <summary>
		/// Whether a background operation may start now. Nothing marks the session busy: true.
		/// </summary>
		internal bool CanStartOperation()
		{
			return true;
		}

		/// <summary>
		/// Whether FEAT is never sent. No setting: false.
		/// </summary>
		internal bool IsFeatureDetectionDisabled()
		{
			return false;
		}

		/// <summary>
		/// Whether commands are pipelined (sent before earlier replies are read). No setting: false.
		/// </summary>
		internal bool IsPipelined()
		{
			return false;
		}

		/// <summary>
		/// Whether a data transfer keeps the control connection's timeout off. No setting: false.
		/// </summary>
		internal bool IsTransferActive()
		{
			return false;
		}
	}
}
