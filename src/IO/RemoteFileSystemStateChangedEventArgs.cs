using System;

namespace Quatezo.IO
{
	/// <summary>
	/// The state of a remote file system changed from OldState to NewState.
	/// </summary>
	public class RemoteFileSystemStateChangedEventArgs : EventArgs
	{
		private readonly RemoteFileSystemState _oldState;
		private readonly RemoteFileSystemState _newState;

		public RemoteFileSystemStateChangedEventArgs(RemoteFileSystemState oldState, RemoteFileSystemState newState)
		{
			_oldState = oldState;
			_newState = newState;
		}

		public RemoteFileSystemState OldState
		{
			get { return _oldState; }
		}

		public RemoteFileSystemState NewState
		{
			get { return _newState; }
		}
	}

	public delegate void RemoteFileSystemStateChangedEventHandler(object sender, RemoteFileSystemStateChangedEventArgs e);
}
