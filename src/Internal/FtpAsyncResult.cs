using System;
using System.Reflection;
using System.Threading;
using Quatezo.Net;

/// <summary>
/// The IAsyncResult of every Ftp Begin call. Start() runs the method on the owner with the given
/// arguments on a background thread; when it ends the wait handle is set and then the callback
/// is called. WaitForResult(Ftp, MethodInfo) waits and hands back the value or the exception.
/// </summary>
internal sealed class FtpAsyncResult : IAsyncResult
{
	private readonly object owner;
	private readonly MethodInfo method;
	private readonly AsyncCallback callback;
	private readonly object state;
	private readonly object[] args;
	private readonly ManualResetEvent done = new ManualResetEvent(false);
	private volatile bool completed;
	private object value;
	private Exception error;

	internal FtpAsyncResult(object owner, MethodInfo method, AsyncCallback callback, object state, object[] args)
	{
		this.owner = owner;
		this.method = method;
		this.callback = callback;
		this.state = state;
		this.args = args;
	}

	public object AsyncState
	{
		get { return state; }
	}

	public WaitHandle AsyncWaitHandle
	{
		get { return done; }
	}

	public bool CompletedSynchronously
	{
		get { return false; }
	}

	public bool IsCompleted
	{
		get { return completed; }
	}

	/// <summary>
	/// The exception the method ended with (null while running or after success).
	/// </summary>
	internal Exception Error
	{
		get { return error; }
	}

	internal void Start()
	{
		Thread worker = new Thread(Run);
		worker.IsBackground = true;
		worker.Start();
	}

	private void Run()
	{
		try
		{
			value = method.Invoke(owner, args);
		}
		catch (TargetInvocationException ex)
		{
			error = ex.InnerException ?? ex;
		}
		catch (Exception ex)
		{
			error = ex;
		}
		completed = true;
		done.Set();
		// The callback runs once, after the wait handle is set, so it may call End itself.
		if (callback != null)
		{
			callback(this);
		}
	}

	/// <summary>
	/// The End methods of one family pass one key for all its Begin overloads, so the recorded
	/// method is matched by owner and name.
	/// </summary>
	internal object WaitForResult(Ftp ftp, MethodInfo endMethod)
	{
		if (ftp != owner || endMethod.Name != method.Name)
		{
			throw new ArgumentException(string.Format("The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", endMethod.Name), "asyncResult");
		}
		done.WaitOne();
		return error ?? value;
	}
}
