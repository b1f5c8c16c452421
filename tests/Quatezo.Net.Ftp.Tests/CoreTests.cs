using System;
using System.Collections.Generic;
using System.Net;
using Quatezo.IO;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests
{
	public class CoreTests
	{
		static string Host => TestFtp.Env("FTP_HOST");
		static int Port => int.Parse(TestFtp.Env("FTP_PORT"));

		// J2/J3/J4: the values Connect and Authenticate set are the ones Server, Port, UserName,
		// State and the end points read; Disconnect clears them.
		[Fact]
		public void ConnectionFactsFollowConnectAuthenticateDisconnect()
		{
			using (Ftp ftp = TestFtp.Create())
			{
				Assert.Equal(RemoteFileSystemState.Disconnected, ftp.State);
				Assert.False(ftp.IsConnected);
				Assert.False(ftp.IsBusy);

				ftp.Connect(Host, Port);
				Assert.Equal(RemoteFileSystemState.Connected, ftp.State);
				Assert.Equal(Host, ftp.Server);
				Assert.Equal(Port, ftp.Port);
				Assert.Null(ftp.UserName);
				Assert.True(ftp.IsConnected);
				Assert.False(ftp.IsBusy);
				var remote = Assert.IsType<IPEndPoint>(ftp.RemoteEndPoint);
				var local = Assert.IsType<IPEndPoint>(ftp.LocalEndPoint);
				Assert.Equal(Port, remote.Port);
				Assert.Equal(IPAddress.Parse(Host), remote.Address);
				Assert.True(IPAddress.IsLoopback(local.Address));
				Assert.NotEqual(Port, local.Port);

				ftp.Authenticate(TestFtp.Env("FTP_USER"), TestFtp.Env("FTP_PASS"));
				Assert.Equal(TestFtp.Env("FTP_USER"), ftp.UserName);
				Assert.Equal(RemoteFileSystemState.Connected, ftp.State);
				Assert.Equal(Host, ftp.Server);
				Assert.False(ftp.IsBusy);

				ftp.Disconnect();
				Assert.Equal(RemoteFileSystemState.Disconnected, ftp.State);
				Assert.False(ftp.IsConnected);
				Assert.Null(ftp.Server);
				Assert.Equal(0, ftp.Port);
				Assert.Null(ftp.UserName);
				Assert.Throws<InvalidOperationException>(() => ftp.RemoteEndPoint);
			}
		}

		// The engine's states during Connect and a QUIT: the welcome message is awaited like any reply.
		[Fact]
		public void StateChangesOfConnectAndDisconnect()
		{
			var states = new List<RemoteFileSystemState>();
			using (Ftp ftp = TestFtp.Create())
			{
				ftp.StateChanged += (s, e) => states.Add(e.NewState);
				ftp.Connect(Host, Port);
				Assert.Equal(new[] { RemoteFileSystemState.Connecting, RemoteFileSystemState.AwaitingData, RemoteFileSystemState.Connected }, states.ToArray());
				states.Clear();
				ftp.Disconnect();
				Assert.Equal(new[] { RemoteFileSystemState.Sending, RemoteFileSystemState.AwaitingData, RemoteFileSystemState.Connected, RemoteFileSystemState.Disconnected }, states.ToArray());
			}
		}

		// J21: SendCommand leaves the reply to ReadResponse; the state says a reply is awaited.
		[Fact]
		public void SendCommandNoopThenReadResponse()
		{
			using (Ftp ftp = TestFtp.Login())
			{
				var commands = new List<string>();
				var responses = new List<string>();
				ftp.CommandResponse += (s, e) => { if (e.Command != null) commands.Add(e.Command); else responses.Add(e.Response); };

				ftp.SendCommand("NOOP");
				Assert.Equal(RemoteFileSystemState.AwaitingData, ftp.State);
				Assert.True(ftp.IsBusy);
				FtpResponse reply = ftp.ReadResponse();
				Assert.Equal(200, reply.Code);
				Assert.Equal(RemoteFileSystemState.Connected, ftp.State);
				Assert.False(ftp.IsBusy);
				Assert.Equal(new[] { "NOOP" }, commands);
				Assert.Single(responses);
			}
		}

		// Flush gives null when no reply comes within the time limit, idle or awaiting a reply
		// after a 3xx, and reads a reply that is due.
		[Fact]
		public void FlushReadsADueReplyOrGivesNull()
		{
			string dir = TestFtp.NewRemoteDir();
			using (Ftp ftp = TestFtp.Login())
			{
				Assert.Null(ftp.Flush(100));
				ftp.SendCommand("NOOP");
				Assert.Equal(200, ftp.Flush(5000).Code);
				ftp.SendCommand("RNFR " + dir);
				Assert.Equal(350, ftp.ReadResponse().Code);
				Assert.Null(ftp.Flush(200));
				Assert.Equal(RemoteFileSystemState.Connected, ftp.State);
				ftp.SendCommand("RNTO " + dir + "-renamed");
				Assert.Equal(250, ftp.ReadResponse().Code);
			}
		}

		// A command may not be sent while the reply to the last one is still awaited; that reply
		// can still be read afterwards.
		[Fact]
		public void SecondCommandBeforeReplyIsRefused()
		{
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.SendCommand("NOOP");
				Assert.Throws<InvalidOperationException>(() => ftp.SendCommand("NOOP"));
				Assert.Equal(200, ftp.ReadResponse().Code);
				ftp.SendCommand("NOOP");
				Assert.Equal(200, ftp.ReadResponse().Code);
			}
		}

		// A 3xx reply leaves AwaitingCommand, from which the next command may be sent.
		[Fact]
		public void IntermediateReplyAwaitsNextCommand()
		{
			string dir = TestFtp.NewRemoteDir();
			using (Ftp ftp = TestFtp.Login())
			{
				ftp.SendCommand("RNFR " + dir);
				Assert.Equal(350, ftp.ReadResponse().Code);
				Assert.Equal(RemoteFileSystemState.AwaitingCommand, ftp.State);
				ftp.SendCommand("RNTO " + dir + "-renamed");
				Assert.Equal(250, ftp.ReadResponse().Code);
				Assert.Equal(RemoteFileSystemState.Connected, ftp.State);
				Assert.True(ftp.DirectoryExists(dir + "-renamed"));
			}
		}

		// Commands need a connection; a disconnected object says so.
		[Fact]
		public void CommandWithoutConnectionIsRefused()
		{
			using (Ftp ftp = TestFtp.Create())
			{
				var x = Assert.Throws<InvalidOperationException>(() => ftp.SendCommand("NOOP"));
				Assert.Equal("Not connected to the server.", x.Message);
				Assert.Equal(RemoteFileSystemState.Disconnected, ftp.State);
			}
		}
	}
}
