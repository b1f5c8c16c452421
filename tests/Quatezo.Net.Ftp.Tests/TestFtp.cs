using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Quatezo.Net;

namespace Quatezo.Tests
{
	/// <summary>
	/// Makes Ftp instances for the tests behind the licence check: the instance is created
	/// without running its constructor, FileSystem's constructor is run on it, the Ftp field initialisers
	/// are applied, and then what Initialize() does after the check. The check itself stays in force:
	/// new Ftp() and Clone() still end in the licence refusal. Reads the servers from env.sh (tests/run.sh).
	/// </summary>
	public static class TestFtp
	{
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		// What the Ftp field initialisers in src/Ftp*.cs give (GetUninitializedObject skips them).
		// The argument is the field's type. Create() refuses to run while a field that the Ftp
		// constructor initialises is missing here, or a name here is no Ftp field.
		static readonly (string Name, Func<Type, object> Value)[] Initialisers =
		{
			("m_waitTimeout", t => 3000),
			("m_readBuffer", t => new byte[65536]),
			("m_writeBuffer", t => new byte[65536]),
			("m_state", t => Enum.Parse(t, "Idle")),
			("m_transferMode", t => Enum.Parse(t, "Stream")),
			("m_options", t => Enum.ToObject(t, 2046)),
			("m_encoding", t => Encoding.Default),
			("m_dataTimeout", t => 600000),
			("m_features", New),
			("m_passive", t => true),
			("m_ftpProxy", New),
			("m_useTls12", t => true),
			("m_syncObjectCancel", New),
			("m_responseTimeout", t => 60000),
			("m_receiveBufferSize", t => 65536),
			("m_sendBufferSize", t => 65536),
			("m_autoReconnect", t => true),
			("secureDataTransfers", t => true),
			("syncObject", New),
			("ftpProxy", t => null),
			("currentTransferBytesTransfered", t => 0),
		};

		static readonly object Counter = new object();
		static bool s_checked;

		/// <summary>An Ftp made behind the licence check, not connected.</summary>
		public static Ftp Create()
		{
			if (!s_checked)
			{
				CheckInitialisers();
				s_checked = true;
			}
			Ftp ftp = (Ftp)FormatterServices.GetUninitializedObject(typeof(Ftp));
			typeof(Ftp).BaseType.GetConstructor(Any, null, Type.EmptyTypes, null).Invoke(ftp, null);
			foreach (var init in Initialisers)
			{
				FieldInfo f = Field(init.Name);
				f.SetValue(ftp, init.Value(f.FieldType));
			}
			// Initialize() after the licence check: restartOffset = 0, instanceNumber = ++instanceCount, InternalInitialize().
			Field("restartOffset").SetValue(ftp, Convert.ChangeType(0, Field("restartOffset").FieldType));
			lock (Counter)
			{
				FieldInfo instanceCount = Field("instanceCount");
				int n = (int)instanceCount.GetValue(null) + 1;
				instanceCount.SetValue(null, n);
				Field("instanceNumber").SetValue(ftp, n);
			}
			try
			{
				typeof(Ftp).GetMethod("InternalInitialize", Any, null, Type.EmptyTypes, null).Invoke(ftp, null);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
			return ftp;
		}

		/// <summary>Create() + Connect(FTP_HOST, FTP_PORT) + Authenticate(FTP_USER, FTP_PASS).</summary>
		public static Ftp Login()
		{
			Ftp ftp = Create();
			try
			{
				ftp.Connect(Env("FTP_HOST"), int.Parse(Env("FTP_PORT")));
				ftp.Authenticate(Env("FTP_USER"), Env("FTP_PASS"));
				return ftp;
			}
			catch
			{
				ftp.Dispose();
				throw;
			}
		}

		/// <summary>Accepts the test servers' own self-signed certificate (FTP_TLS_CERT), which the system's validation refuses.</summary>
		public static void TrustServerCertificate(Ftp ftp)
		{
			string thumbprint = new X509Certificate2(Env("FTP_TLS_CERT")).Thumbprint;
			ftp.CertificateReceived += (s, e) => e.Accept = e.Certificate.Thumbprint == thumbprint;
		}

		/// <summary>An environment variable from env.sh (tests/run.sh exports them).</summary>
		public static string Env(string name)
		{
			return Environment.GetEnvironmentVariable(name)
				?? throw new InvalidOperationException(name + " is not set: run the tests with tests/run.sh (it starts the servers and exports their settings)");
		}

		/// <summary>FTP_ROOT: the server's root directory on local disk.</summary>
		public static string Root => Env("FTP_ROOT");

		/// <summary>Makes a fresh empty directory under Root and returns its remote path ("/t-&lt;guid&gt;").</summary>
		public static string NewRemoteDir()
		{
			string name = "t-" + Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(Path.Combine(Root, name));
			return "/" + name;
		}

		static object New(Type t) => Activator.CreateInstance(t, true);

		static FieldInfo Field(string name)
		{
			return typeof(Ftp).GetField(name, Any | BindingFlags.DeclaredOnly)
				?? throw new MissingFieldException("Ftp", name);
		}

		// Reads (does not run) the IL of new Ftp(): every field stored (or its address taken) before the
		// base constructor call is a field initialiser, and each must be in Initialisers.
		static void CheckInitialisers()
		{
			var ops = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
				.Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => (ushort)o.Value);
			Module module = typeof(Ftp).Module;
			byte[] il = typeof(Ftp).GetConstructor(Type.EmptyTypes).GetMethodBody().GetILAsByteArray();
			var missing = new List<string>();
			for (int i = 0; i < il.Length; )
			{
				OpCode op = il[i] == 0xFE ? ops[(ushort)(0xFE00 | il[i + 1])] : ops[il[i]];
				i += op.Size;
				if (op == OpCodes.Call && module.ResolveMethod(BitConverter.ToInt32(il, i)) is ConstructorInfo c && c.DeclaringType != typeof(Ftp) && c.DeclaringType.IsAssignableFrom(typeof(Ftp)))
					break;
				if (op == OpCodes.Stfld || op == OpCodes.Ldflda)
				{
					string name = module.ResolveField(BitConverter.ToInt32(il, i)).Name;
					if (!Initialisers.Any(x => x.Name == name))
						missing.Add(name);
				}
				switch (op.OperandType)
				{
					case OperandType.InlineNone: break;
					case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: i += 1; break;
					case OperandType.InlineVar: i += 2; break;
					case OperandType.InlineI8: case OperandType.InlineR: i += 8; break;
					case OperandType.InlineSwitch: i += 4 + 4 * BitConverter.ToInt32(il, i); break;
					default: i += 4; break;
				}
			}
			if (missing.Count > 0)
				throw new InvalidOperationException("TestFtp.Initialisers lacks the Ftp field initialiser(s): " + string.Join(", ", missing));
			foreach (var init in Initialisers)
				Field(init.Name);
		}
	}
}
