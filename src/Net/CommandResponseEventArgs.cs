using System;

namespace Quatezo.Net
{
	/// <summary>
	/// A command sent to the server, or a reply line received from it.
	/// </summary>
	public class CommandResponseEventArgs : EventArgs
	{
		private readonly string _command;
		private readonly string _response;

		public CommandResponseEventArgs(string command, string response)
		{
			_command = command;
			_response = response;
		}

		/// <summary>
		/// The command sent, or null for a reply.
		/// </summary>
		public string Command
		{
			get { return _command; }
		}

		/// <summary>
		/// The reply received, or null for a command.
		/// </summary>
		public string Response
		{
			get { return _response; }
		}
	}

	public delegate void CommandResponseEventHandler(object sender, CommandResponseEventArgs e);
}
