using Quatezo.IO;

namespace Quatezo.Net
{
	public partial class Ftp
	{
		#region Connection and identity

		/// <summary>
		/// The user name of the last login (UserName); null while disconnected.
		/// </summary>
		private string validUser;

		/// <summary>
		/// The arguments of the last Connect (host, port, security mode): GetConnectionParameters.
		/// </summary>
		private object[] connectParams;

		/// <summary>
		/// The arguments of the last Authenticate (user, password, account): GetAuthenticationParameters.
		/// </summary>
		private object[] authenticateParams;

		/// <summary>
		/// The server version taken from the banner (Gene6 from 32 on gets MLST); 0 when unknown.
		/// </summary>
		private int serverVersion;

		/// <summary>
		/// Set once Connect has passed the welcome message (or implicit TLS); cleared by the reset.
		/// IsConnected polls the socket only while it is set.
		/// </summary>
		private bool connected;

		#endregion

		#region State, lock, nesting

		/// <summary>
		/// The sync root of the object (the operation slot, the state, the transfer state). It is
		/// made with the object: Dispose takes it even when the constructor failed.
		/// </summary>
		private readonly object syncObject = new object();

		/// <summary>
		/// Set while a caller holds the operation slot (BeginOperation sets it, EndOperation clears it).
		/// </summary>
		private bool operationLocked;

		/// <summary>
		/// Set around a nested call made while the slot is held: BeginOperation, EndOperation and ProcessException then
		/// return at once.
		/// </summary>
		private bool nestedCall;

		/// <summary>
		/// Set while a reply is being read elsewhere: every command but NOOP waits for it to clear.
		/// Nothing sets it.
		/// </summary>
		private bool readingResponse;

		/// <summary>
		/// Set while a background worker runs; KeepAlive is skipped then. No worker is started in
		/// this class.
		/// </summary>
		private bool inWorkingThread;

		/// <summary>
		/// Set for an operation started in the background (CheckNotBusy). Nothing sets it.
		/// </summary>
		private bool backgroundOperation;

		/// <summary>
		/// Set while KeepAlive's NOOP is in flight.
		/// </summary>
		private bool isKeepAliveCommand;

		#endregion

		#region Features and probes

		/// <summary>
		/// The FEAT reply without its first line; null until FEAT has been read.
		/// </summary>
		private string featureList;

		/// <summary>
		/// Set once FEAT has been read on this connection.
		/// </summary>
		private bool featuresLoaded;

		/// <summary>
		/// Reset with the connection; nothing reads them.
		/// </summary>
		private object ey;
		private object fq;

		/// <summary>
		/// The result of the "MDTM ." probe (ProbeResult.NotProbed: not probed yet).
		/// </summary>
		private ProbeResult mdtmProbeResult;

		/// <summary>
		/// The result of the "SIZE ." probe (ProbeResult.NotProbed: not probed yet).
		/// </summary>
		private ProbeResult sizeProbeResult;

		/// <summary>
		/// Whether the server supports PRET (TriState.Unknown: not known yet).
		/// </summary>
		private TriState pretSupported;

		/// <summary>
		/// Whether the server supports SIZE (TriState.Unknown: not known yet).
		/// </summary>
		private TriState sizeSupported;

		/// <summary>
		/// Whether the size is checked again after a transfer that ended with an error reply.
		/// </summary>
		private FeatureState sizeVerification;

		/// <summary>
		/// How DirectoryExists and FileExists ask the server.
		/// </summary>
		private CompatibilityMode directoryCheckMode;
		private CompatibilityMode fileCheckMode;

		/// <summary>
		/// The option and quirk switches.
		/// </summary>
		private FtpSession sessionOptions;

		#endregion

		#region Transfer settings

		/// <summary>
		/// The MODE set on the server now (m_transferMode is the one wanted).
		/// </summary>
		private FtpTransferMode transferMode;

		/// <summary>
		/// The TYPE set on the server now as int (1 = Binary); -1 when unknown.
		/// </summary>
		private int currentTransferType;

		#endregion

		#region Timeouts and keep-alive

		/// <summary>
		/// The tick of the last control activity; it stays frozen while a cancel is pending.
		/// </summary>
		private int lastActivityTick;

		/// <summary>
		/// The interval between keep-alive NOOPs during a transfer, in ms (KeepAliveInterval * 1000).
		/// </summary>
		private int keepAliveIntervalMs;

		/// <summary>
		/// The tick of the last keep-alive NOOP.
		/// </summary>
		private int lastKeepAliveTick;

		/// <summary>
		/// The keep-alive NOOP replies still expected.
		/// </summary>
		private int pendingKeepAliveReplies;

		/// <summary>
		/// 1 when waiting for the reply to ABOR timed out.
		/// </summary>
		private int _timeoutAborted;

		#endregion

		#region Listing behaviour and instance bookkeeping

		/// <summary>
		/// ChangeDirectoryBeforeListing.
		/// </summary>
		private bool changeDirectoryBeforeListing;

		/// <summary>
		/// ChangeDirectoryBeforeFileOperation.
		/// </summary>
		private bool changeDirectoryBeforeFileOperation;

		/// <summary>
		/// The number of this object.
		/// </summary>
		private int instanceNumber;

		#endregion

		/// <summary>
		/// The initialisation after the licence check: the switches, the DefaultValue of
		/// ChangeDirectoryBeforeListing (true) and KeepAliveInterval (600 s), and then the
		/// per-connection reset ResetConnectionState.
		/// </summary>
		private void InternalInitialize()
		{
			this.sessionOptions = new FtpSession();
			this.changeDirectoryBeforeListing = true;
			this.keepAliveIntervalMs = 600 * 1000;
			this.ResetConnectionState();
		}

		/// <summary>
		/// Takes the operation slot for a span of calls that take and release it themselves
		/// (SetMultipleFilesPermissions' loop, CCC): while nestedCall is set they leave the slot alone, so
		/// EndLoop still finds it held.
		/// </summary>
		private void BeginLoop()
		{
			this.BeginOperation();
			this.nestedCall = true;
		}

		/// <summary>
		/// Ends the span of BeginLoop and releases the slot.
		/// </summary>
		private void EndLoop()
		{
			this.nestedCall = false;
			this.EndOperation();
		}

		/// <summary>
		/// Stops a loop of operations once Cancel has been called, as the other file systems do.
		/// (VerifyCancel is not it: that one closes the connection of a running operation.)
		/// </summary>
		private void CheckForCancelation()
		{
			if (this.IsCancelling())
			{
				throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.Cancelled);
			}
		}

		/// <summary>
		/// Called before each foreground operation to end the background worker's claim on the
		/// object. No worker thread is started in this class, so only the flag is cleared.
		/// </summary>
		private void TerminateWorkingThread()
		{
			this.inWorkingThread = false;
		}

		/// <summary>
		/// The finalizer's path (Dispose(false)): no QUIT and no call into the connection objects,
		/// which are finalized on their own; only the references are dropped.
		/// </summary>
		private void AbandonConnection()
		{
			this.controlConnection = null;
			this.currentDataChannel = null;
		}

		/// <summary>
		/// The form of a path sent with MLST, MDTM, SIZE, MFMT and MKD. No rule for another form is
		/// given, so it is the path as the caller gave it (the existence checks compare it with the
		/// cached working directory, so it must stay in the caller's form).
		/// </summary>
		private string ResolvePath(string remotePath)
		{
			return remotePath;
		}

		/// <summary>
		/// The step before an upload creates its data connection: the object must be connected.
		/// </summary>
		private void PrepareUpload()
		{
			this._AssertConnection();
		}
	}
}
