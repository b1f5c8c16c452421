using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Quatezo.IO;

namespace Quatezo.Net
{
    public partial class Ftp
    {
        #region Methods

        #region ClearCommandChannel

        /// <summary>Begins an asynchronous clear of the command channel.</summary>
        /// <param name="callback">The method to be called when the asynchronous clear of the command channel operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous clear of the command channel.</returns>
        /// <seealso cref="EndClearCommandChannel"/>
        public IAsyncResult BeginClearCommandChannel(AsyncCallback callback, Object state)
        {
            // The delegate cast only selects which ClearCommandChannel overload is handed to
            // BeginInvokeMethod as a MethodInfo; it does not call it. The empty array matches that
            // overload's lack of parameters.
            return BeginInvokeMethod(callback, state, ((Action)ClearCommandChannel).Method, new Object[0]);
        }

        /// <summary>Begins an asynchronous clear of the command channel.</summary>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous clear of the command channel.</returns>
        /// <seealso cref="EndClearCommandChannel"/>
        public IAsyncResult BeginClearCommandChannel(Object state)
        {
            // Overloads without a callback pass OnClearCommandChannelCompleted, so these are the
            // ones that raise ClearCommandChannelCompleted. A caller supplying its own callback
            // gets no event unless that callback raises it.
            return BeginClearCommandChannel(OnClearCommandChannelCompleted, state);
        }

        /// <summary>Begins an asynchronous clear of the command channel.</summary>
        /// <returns>An IAsyncResult that references the asynchronous clear of the command channel.</returns>
        /// <seealso cref="EndClearCommandChannel"/>
        public IAsyncResult BeginClearCommandChannel()
        {
            // This is the same event-raising path with a null state object.
            return BeginClearCommandChannel(OnClearCommandChannelCompleted, null);
        }

        /// <summary>Ends a pending asynchronous clear of the command channel.</summary>
        /// <param name="asyncResult">An IAsyncResult that references the pending asynchronous clear of the command channel.</param>
        /// <seealso cref="BeginClearCommandChannel()"/>
        public void EndClearCommandChannel(IAsyncResult asyncResult)
        {
            // The method has no return value to pass back. Calling this still lets EndInvokeMethod
            // finish the pending operation for the caller.
            EndInvokeMethod(asyncResult, ((Action)ClearCommandChannel).Method);
        }

        /// <summary>Raises the <see cref="ClearCommandChannelCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous clear of the command channel operation.</param>
        protected virtual void OnClearCommandChannelCompleted(IAsyncResult asyncResult)
        {
            // Building the event arguments is skipped when no handler is attached.
            if (clearCommandChannelCompleted != null)
            {
                if (SynchronizingObject != null)
                {
                    // With a synchronizing object set, the handler call is posted through its
                    // BeginInvoke, with sender and arguments packed into an object array. This
                    // method returns without waiting, and the handler runs on that object's
                    // thread.
                    SynchronizingObject.BeginInvoke(clearCommandChannelCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                }
                else
                {
                    // Without a synchronizing object, the handler runs synchronously on whichever
                    // thread calls this method.
                    clearCommandChannelCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        #endregion

        #region Connect

        /// <summary>Occurs after a <see cref="Ftp.BeginConnect(String, Object)"/> call has been completed.</summary>
        [Description("Occurs after a BeginConnect call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ConnectCompleted;

        /// <summary>Raises the <see cref="ConnectCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous connect operation.</param>
        protected virtual void OnConnectCompleted(IAsyncResult asyncResult)
        {
            // This uses the same raise pattern as the other completion methods. Handlers are
            // marshalled through SynchronizingObject when one is set, and otherwise called
            // directly.
            if (ConnectCompleted != null)
            {
                if (SynchronizingObject != null)
                {
                    // The post is asynchronous, so by the time the handler runs this method may
                    // have long returned. The argument object is created per raise and wraps this
                    // asyncResult.
                    SynchronizingObject.BeginInvoke(ConnectCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                }
                else
                {
                    ConnectCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <remarks>The remote port is defaulted to 21.</remarks>
        /// <seealso cref="BeginConnect(String, Int32, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, SecurityMode, Object)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, Object state)
        {
            // Host validation happens in the callback overload this forwards to, so the same
            // exceptions come out of this call. The port is DefaultPort.
            return BeginConnect(serverName, OnConnectCompleted, state);
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <remarks>The remote port is defaulted to 21.</remarks>
        /// <seealso cref="BeginConnect(String, Int32)"/>
        /// <seealso cref="BeginConnect(String, Int32, SecurityMode)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName)
        {
            // The completion event is raised through OnConnectCompleted, and the state passed
            // along is null.
            return BeginConnect(serverName, OnConnectCompleted, null);
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="callback">The method to be called when the asynchronous connect operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <remarks>The remote port is defaulted to 21.</remarks>
        /// <seealso cref="BeginConnect(String, Int32, AsyncCallback, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, SecurityMode, AsyncCallback, Object)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, AsyncCallback callback, Object state)
        {
            // Null is tested before Trim. A null host then raises ArgumentNullException instead of
            // a NullReferenceException from calling Trim on null.
            if (serverName == null)
            {
                throw new ArgumentNullException("serverName", "Hostname cannot be null.");
            }

            // Whitespace-only names such as "   " are rejected as empty. A name that passes is
            // forwarded untrimmed, so " host " keeps its spaces.
            if (serverName.Trim().Length == 0)
            {
                throw new ArgumentException("Hostname cannot be empty.", "serverName");
            }

            // Only the host name is checked here. DefaultPort does not go through the 1 to 65535
            // test that the explicit-port overloads apply, so it has to hold a valid port already.
            return BeginInvokeMethod(callback, state, ((Action<String, Int32>)Connect).Method, new Object[] { serverName, DefaultPort });
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="serverPort">An <see cref="Int32"/> value that specifies the remote port.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverPort"/> is less than one (1).
        /// 
        /// -or-
        /// 
        /// <paramref name="serverPort"/> is greater than 65535.
        /// </exception>
        /// <seealso cref="BeginConnect(String, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, SecurityMode, Object)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, Int32 serverPort, Object state)
        {
            // Host and port checks run in the callback overload, so an out-of-range port throws
            // from this call.
            return BeginConnect(serverName, serverPort, OnConnectCompleted, state);
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="serverPort">An <see cref="Int32"/> value that specifies the remote port.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverPort"/> is less than one (1).
        /// 
        /// -or-
        /// 
        /// <paramref name="serverPort"/> is greater than 65535.
        /// </exception>
        /// <seealso cref="BeginConnect(String)"/>
        /// <seealso cref="BeginConnect(String, Int32, SecurityMode)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, Int32 serverPort)
        {
            // This is the same checks and event wiring as the state overload, with a null state.
            return BeginConnect(serverName, serverPort, OnConnectCompleted, null);
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="serverPort">An <see cref="Int32"/> value that specifies the remote port.</param>
        /// <param name="callback">The method to be called when the asynchronous connect operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverPort"/> is less than one (1).
        /// 
        /// -or-
        /// 
        /// <paramref name="serverPort"/> is greater than 65535.
        /// </exception>
        /// <seealso cref="BeginConnect(String, AsyncCallback, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, SecurityMode, AsyncCallback, Object)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, Int32 serverPort, AsyncCallback callback, Object state)
        {
            // All argument checks in the Begin methods run synchronously and throw from the Begin
            // call itself. Bad arguments never reach BeginInvokeMethod or become a pending operation.
            if (serverName == null)
            {
                throw new ArgumentNullException("serverName", "Hostname cannot be null.");
            }

            // Trimming is used only for the emptiness test. The value handed to Connect is the
            // caller's original string.
            if (serverName.Trim().Length == 0)
            {
                throw new ArgumentException("Hostname cannot be empty.", "serverName");
            }

            // TCP ports are 16-bit and 0 is not a usable remote port, so the accepted range is 1
            // to 65535. Both 0 and 65536 throw here, on the caller's thread.
            if (serverPort < 1 || serverPort > 65535)
            {
                throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");
            }

            // The array is positional and must list host then port, matching Connect(String,
            // Int32) as selected by the cast.
            return BeginInvokeMethod(callback, state, ((Action<String, Int32>)Connect).Method, new Object[] { serverName, serverPort });
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="serverPort">An <see cref="Int32"/> value that specifies the remote port.</param>
        /// <param name="security">One of the <see cref="SecurityMode"/> values that specifies how to secure the transmission data.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverPort"/> is less than one (1).
        /// 
        /// -or-
        /// 
        /// <paramref name="serverPort"/> is greater than 65535.
        /// </exception>
        /// <seealso cref="BeginConnect(String, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, Object)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, Int32 serverPort, SecurityMode security, Object state)
        {
            // All validation lives in the callback overload. This one only supplies
            // OnConnectCompleted so ConnectCompleted is raised.
            return BeginConnect(serverName, serverPort, security, OnConnectCompleted, state);
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="serverPort">An <see cref="Int32"/> value that specifies the remote port.</param>
        /// <param name="security">One of the <see cref="SecurityMode"/> values that specifies how to secure the transmission data.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverPort"/> is less than one (1).
        /// 
        /// -or-
        /// 
        /// <paramref name="serverPort"/> is greater than 65535.
        /// </exception>
        /// <seealso cref="BeginConnect(String)"/>
        /// <seealso cref="BeginConnect(String, Int32)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, Int32 serverPort, SecurityMode security)
        {
            // The behaviour is as above with a null state.
            return BeginConnect(serverName, serverPort, security, OnConnectCompleted, null);
        }

        /// <summary>Begins an asynchronous connect to a server.</summary>
        /// <param name="serverName">A string that specifies a hostname.</param>
        /// <param name="serverPort">An <see cref="Int32"/> value that specifies the remote port.</param>
        /// <param name="security">One of the <see cref="SecurityMode"/> values that specifies how to secure the transmission data.</param>
        /// <param name="callback">The method to be called when the asynchronous connect operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An <see cref="IAsyncResult"/> that references the asynchronous connect.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverName"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="serverPort"/> is less than one (1).
        /// 
        /// -or-
        /// 
        /// <paramref name="serverPort"/> is greater than 65535.
        /// </exception>
        /// <seealso cref="BeginConnect(String, AsyncCallback, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, AsyncCallback, Object)"/>
        /// <seealso cref="EndConnect"/>
        public IAsyncResult BeginConnect(String serverName, Int32 serverPort, SecurityMode security, AsyncCallback callback, Object state)
        {
            // The checks repeat those of the two-argument overload in the same order: null host,
            // blank host, then port range.
            if (serverName == null)
            {
                throw new ArgumentNullException("serverName", "Hostname cannot be null.");
            }

            if (serverName.Trim().Length == 0)
            {
                throw new ArgumentException("Hostname cannot be empty.", "serverName");
            }

            // This is the same port range as the two-argument overload, from 1 to 65535 inclusive.
            // The security value itself is passed on unchecked.
            if (serverPort < 1 || serverPort > 65535)
            {
                throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");
            }

            // The cast selects the three-parameter Connect, and the array supplies host, port and
            // security in that order. The array is positional, so its order must follow that
            // overload's parameters.
            return BeginInvokeMethod(callback, state, ((Action<String, Int32, SecurityMode>)Connect).Method, new Object[] { serverName, serverPort, security });
        }

        /// <summary>Ends a pending asynchronous connect.</summary>
        /// <param name="asyncResult">An <see cref="IAsyncResult"/> that references the pending asynchronous connect.</param>
        /// <seealso cref="BeginConnect(String, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, Object)"/>
        /// <seealso cref="BeginConnect(String, Int32, SecurityMode, Object)"/>
        public void EndConnect(IAsyncResult asyncResult)
        {
            EndInvokeMethod(asyncResult, ((Action<String, Int32>)Connect).Method);
        }

        #endregion

        #region Disconnect

        /// <summary>Occurs after a <see cref="Ftp.BeginDisconnect()"/> call has been completed.</summary>
        [Description("Occurs after a BeginDisconnect call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> DisconnectCompleted;

        /// <summary>Raises the <see cref="DisconnectCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous disconnect operation.</param>
        protected virtual void OnDisconnectCompleted(IAsyncResult asyncResult)
        {
            // This is the same raise pattern as the other completion methods, posted through
            // SynchronizingObject when set.
            if (DisconnectCompleted != null)
            {
                if (SynchronizingObject != null)
                {
                    SynchronizingObject.BeginInvoke(DisconnectCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                }
                else
                {
                    DisconnectCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        /// <summary>Begins an asynchronous disconnect from the server.</summary>
        /// <param name="callback">The method to be called when the asynchronous disconnect operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous disconnect.</returns>
        /// <seealso cref="EndDisconnect"/>
        public IAsyncResult BeginDisconnect(AsyncCallback callback, Object state)
        {
            // The empty array matches the parameterless Disconnect the cast selects. Disconnect
            // has no arguments to validate, so nothing is checked before queuing.
            return BeginInvokeMethod(callback, state, ((Action)Disconnect).Method, new Object[0]);
        }

        /// <summary>Begins an asynchronous disconnect from the server.</summary>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous disconnect.</returns>
        /// <seealso cref="EndDisconnect"/>
        public IAsyncResult BeginDisconnect(Object state)
        {
            // Routing through OnDisconnectCompleted is what makes DisconnectCompleted fire. An
            // explicit callback bypasses the event.
            return BeginDisconnect(OnDisconnectCompleted, state);
        }

        /// <summary>Begins an asynchronous disconnect from the server.</summary>
        /// <returns>An IAsyncResult that references the asynchronous disconnect.</returns>
        /// <seealso cref="EndDisconnect"/>
        public IAsyncResult BeginDisconnect()
        {
            // The event path is used with a null state object.
            return BeginDisconnect(OnDisconnectCompleted, null);
        }

        /// <summary>Ends a pending asynchronous disconnect.</summary>
        /// <param name="asyncResult">An IAsyncResult that references the pending asynchronous disconnect.</param>
        /// <seealso cref="BeginDisconnect()"/>
        public void EndDisconnect(IAsyncResult asyncResult)
        {
            // There is no result to return, since Disconnect is an Action.
            EndInvokeMethod(asyncResult, ((Action)Disconnect).Method);
        }

        #endregion

        #region GetCurrentDirectory

        /// <summary>Occurs after a <see cref="Ftp.BeginGetCurrentDirectory(Object)"/> call has been completed.</summary>
        [Description("Occurs after a BeginGetCurrentDirectory call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetCurrentDirectoryCompleted;

        /// <summary>Raises the <see cref="GetCurrentDirectoryCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous get operation.</param>
        protected virtual void OnGetCurrentDirectoryCompleted(IAsyncResult asyncResult)
        {
            // This is the same raise pattern. The event argument wraps the asyncResult the
            // operation completed with.
            if (GetCurrentDirectoryCompleted != null)
            {
                if (SynchronizingObject != null)
                {
                    SynchronizingObject.BeginInvoke(GetCurrentDirectoryCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                }
                else
                {
                    GetCurrentDirectoryCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        /// <summary>Begins an asynchronous get of the current working directory name.</summary>
        /// <param name="callback">The method to be called when the asynchronous get of the current working directory name operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous get of the current working directory name.</returns>
        /// <seealso cref="EndGetCurrentDirectory"/>
        public IAsyncResult BeginGetCurrentDirectory(AsyncCallback callback, Object state)
        {
            // The cast selects the parameterless GetCurrentDirectory that returns a String, and
            // the empty array matches it.
            return BeginInvokeMethod(callback, state, ((Func<String>)GetCurrentDirectory).Method, new Object[0]);
        }

        /// <summary>Begins an asynchronous get of the current working directory name.</summary>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous get of the current working directory name.</returns>
        /// <seealso cref="EndGetCurrentDirectory"/>
        public IAsyncResult BeginGetCurrentDirectory(Object state)
        {
            // The event-raising path is used here. A custom callback passed to the other overload
            // skips GetCurrentDirectoryCompleted.
            return BeginGetCurrentDirectory(OnGetCurrentDirectoryCompleted, state);
        }

        /// <summary>Begins an asynchronous get of the current working directory name.</summary>
        /// <returns>An IAsyncResult that references the asynchronous get of the current working directory name.</returns>
        /// <seealso cref="EndGetCurrentDirectory"/>
        public IAsyncResult BeginGetCurrentDirectory()
        {
            // The event-raising path is used with a null state.
            return BeginGetCurrentDirectory(OnGetCurrentDirectoryCompleted, null);
        }

        /// <summary>Ends a pending asynchronous get of the current working directory name.</summary>
        /// <param name="asyncResult">An IAsyncResult that references the pending asynchronous get of the current working directory name.</param>
        /// <returns>A String containing the current directory name.</returns>
        /// <seealso cref="BeginGetCurrentDirectory()"/>
        public String EndGetCurrentDirectory(IAsyncResult asyncResult)
        {
            // A String cast passes a null result through as null. Any non-string result throws
            // InvalidCastException here instead of inside the caller.
            return (String)EndInvokeMethod(asyncResult, ((Func<String>)GetCurrentDirectory).Method);
        }

        #endregion

        #region GetDownloadStream

        /// <summary>
        /// Completion is reported through the supplied callback, and no completion event is raised
        /// by this method.
        /// </summary>
        public IAsyncResult BeginGetDownloadStream(String remotePath, SeekOrigin origin, Int64 offset, AsyncCallback callback, Object state)
        {
            // Only the path is validated. The SeekOrigin and offset are forwarded exactly as
            // given, with no range test like the one the DownloadFile offset overloads perform.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // The cast picks the GetDownloadStream overload taking path, origin and offset. The
            // array must follow that parameter order.
            return BeginInvokeMethod(callback, state, ((Func<String, SeekOrigin, Int64, Stream>)GetDownloadStream).Method, new Object[] { remotePath, origin, offset });
        }

        public Stream EndGetDownloadStream(IAsyncResult asyncResult)
        {
            // Unlike every other End method in this partial class, this one passes true as a third
            // argument to EndCore. The result is cast to Stream, so a null result comes back as
            // null.
            return (Stream)EndCore(asyncResult, ((Func<String, SeekOrigin, Int64, Stream>)GetDownloadStream).Method, true);
        }

        #endregion

        #region DownloadFile

        /// <summary>Occurs after a <see cref="Ftp.BeginDownloadFile(String, Stream, Object)"/> call has been completed.</summary>
        [Description("Occurs after a BeginDownloadFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> DownloadFileCompleted;

        /// <summary>Raises the <see cref="DownloadFileCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous download operation.</param>
        protected virtual void OnDownloadFileCompleted(IAsyncResult asyncResult)
        {
            // This is the same raise pattern, posted to SynchronizingObject when one is set and
            // called inline otherwise.
            if (DownloadFileCompleted != null)
            {
                if (SynchronizingObject != null)
                {
                    SynchronizingObject.BeginInvoke(DownloadFileCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                }
                else
                {
                    DownloadFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        /// <summary>Begins an asynchronous download of the specified remote file to an stream.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="outputStream">The <see cref="Stream"/> that receives the file contents.</param>
        /// <param name="callback">The method to be called when the asynchronous download operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="outputStream"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, Stream outputStream, AsyncCallback callback, Object state)
        {
            // The remote path is validated before the stream. When both are bad, the path error is
            // the one the caller sees.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream", "Stream cannot be null.");
            }

            // The 0 fills the remoteOffset slot of the three-parameter DownloadFile. This overload
            // therefore behaves like the remoteOffset overload called with 0, reading the remote
            // file from its first byte.
            return BeginInvokeMethod(callback, state, ((Func<String, Stream, Int64, Int64>)DownloadFile).Method, new Object[] { remotePath, outputStream, 0 });
        }

        /// <summary>Begins an asynchronous download of the specified remote file to an stream.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="outputStream">The <see cref="Stream"/> that receives the file contents.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="outputStream"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64, Object)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, Stream outputStream, Object state)
        {
            // Validation of path and stream happens in the callback overload, so it throws from
            // here as well.
            return BeginDownloadFile(remotePath, outputStream, OnDownloadFileCompleted, state);
        }

        /// <summary>Begins an asynchronous download of the specified remote file to an stream.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="outputStream">The <see cref="Stream"/> that receives the file contents.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="outputStream"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, Stream outputStream)
        {
            // DownloadFileCompleted is raised on completion, and the state is null.
            return BeginDownloadFile(remotePath, outputStream, OnDownloadFileCompleted, null);
        }

        /// <summary>Begins an asynchronous download of the specified remote file to a local file.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="callback">The method to be called when the asynchronous download operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, Stream)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, String localPath, AsyncCallback callback, Object state)
        {
            // The remote path is checked before the local path. The first bad one determines the
            // exception.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");

            // Both offsets are 0, so the remote file is read from its first byte and writing into
            // the local file begins at byte 0. This matches the four-offset overload called with 0
            // and 0.
            return BeginInvokeMethod(callback, state, ((Func<String, String, Int64, Int64, Int64>)DownloadFile).Method, new Object[] { remotePath, localPath, 0, 0 });
        }

        /// <summary>Begins an asynchronous download of the specified remote file to a local file.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, Stream, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64, Object)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, String localPath, Object state)
        {
            // Both paths are validated in the callback overload this forwards to.
            return BeginDownloadFile(remotePath, localPath, OnDownloadFileCompleted, state);
        }

        /// <summary>Begins an asynchronous download of the specified remote file to a local file.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, Stream)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, String localPath)
        {
            // The event-raising path is used with a null state.
            return BeginDownloadFile(remotePath, localPath, OnDownloadFileCompleted, null);
        }

        /// <summary>Begins an asynchronous download of the specified remote file to an stream.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="outputStream">The <see cref="Stream"/> that receives the file contents.</param>
        /// <param name="remoteOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="remotePath"/>.</param>
        /// <param name="callback">The method to be called when the asynchronous download operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="outputStream"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="remoteOffset"/> is less than zero (0).
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, Stream outputStream, Int64 remoteOffset, AsyncCallback callback, Object state)
        {
            // The order is path, then stream, then offset. The first failing check decides the
            // exception.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream", "Stream cannot be null.");
            }
            // An offset of 0 is allowed, and there is no upper bound here. An offset beyond the
            // end of the remote file is not detected at this point.
            if (remoteOffset < 0)
            {
                throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
            }

            // The validated offset takes the same array slot the callback-less default fills with
            // 0.
            return BeginInvokeMethod(callback, state, ((Func<String, Stream, Int64, Int64>)DownloadFile).Method, new Object[] { remotePath, outputStream, remoteOffset });
        }

        /// <summary>Begins an asynchronous download of the specified remote file to an stream.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="outputStream">The <see cref="Stream"/> that receives the file contents.</param>
        /// <param name="remoteOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="remotePath"/>.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="outputStream"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="remoteOffset"/> is less than zero (0).
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64, Object)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, Stream outputStream, Int64 remoteOffset, Object state)
        {
            // Offset and path checks run in the callback overload, and completion raises
            // DownloadFileCompleted.
            return BeginDownloadFile(remotePath, outputStream, remoteOffset, OnDownloadFileCompleted, state);
        }

        /// <summary>Begins an asynchronous download of the specified remote file to an stream.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="outputStream">The <see cref="Stream"/> that receives the file contents.</param>
        /// <param name="remoteOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="remotePath"/>.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="outputStream"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="remoteOffset"/> is less than zero (0).
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream)"/>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, Stream outputStream, Int64 remoteOffset)
        {
            // This is the same path as above with a null state.
            return BeginDownloadFile(remotePath, outputStream, remoteOffset, OnDownloadFileCompleted, null);
        }

        /// <summary>Begins an asynchronous download of the specified remote file to a local file.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remoteOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="remotePath"/>.</param>
        /// <param name="localOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="localPath"/>.</param>
        /// <param name="callback">The method to be called when the asynchronous download operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="remoteOffset"/> is less than zero (0).
        /// 
        /// -or-
        /// 
        /// <paramref name="localOffset"/> is less than zero (0).
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, String localPath, Int64 remoteOffset, Int64 localOffset, AsyncCallback callback, Object state)
        {
            // The order is remote path, local path, remote offset, local offset. The caller sees
            // the first failure only.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            // The remote offset must be zero or more. Zero means the first byte, and no upper
            // limit is enforced here.
            if (remoteOffset < 0)
            {
                throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
            }
            // The local offset has the same rule, zero or more, with no check against the local
            // file's current length.
            if (localOffset < 0)
            {
                throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
            }

            // The array order of remote path, local path, remote offset and local offset must
            // match the DownloadFile overload chosen by the cast.
            return BeginInvokeMethod(callback, state, ((Func<String, String, Int64, Int64, Int64>)DownloadFile).Method, new Object[] { remotePath, localPath, remoteOffset, localOffset });
        }

        /// <summary>Begins an asynchronous download of the specified remote file to a local file.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remoteOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="remotePath"/>.</param>
        /// <param name="localOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="localPath"/>.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="remoteOffset"/> is less than zero (0).
        /// 
        /// -or-
        /// 
        /// <paramref name="localOffset"/> is less than zero (0).
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Object)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64, Object)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, String localPath, Int64 remoteOffset, Int64 localOffset, Object state)
        {
            // All four arguments are validated in the callback overload.
            return BeginDownloadFile(remotePath, localPath, remoteOffset, localOffset, OnDownloadFileCompleted, state);
        }

        /// <summary>Begins an asynchronous download of the specified remote file to a local file.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remoteOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="remotePath"/>.</param>
        /// <param name="localOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="localPath"/>.</param>
        /// <returns>An IAsyncResult that references the asynchronous download.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="localPath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="remoteOffset"/> is less than zero (0).
        /// 
        /// -or-
        /// 
        /// <paramref name="localOffset"/> is less than zero (0).
        /// </exception>
        /// <seealso cref="BeginDownloadFile(String, String)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64)"/>
        /// <seealso cref="EndDownloadFile"/>
        public IAsyncResult BeginDownloadFile(String remotePath, String localPath, Int64 remoteOffset, Int64 localOffset)
        {
            // DownloadFileCompleted fires on completion, and the state is null.
            return BeginDownloadFile(remotePath, localPath, remoteOffset, localOffset, OnDownloadFileCompleted, null);
        }

        /// <summary>Ends a pending asynchronous download of a file from the server.</summary>
        /// <param name="asyncResult">An IAsyncResult that references the pending download of the file from the server.</param>
        /// <returns>An <see cref="Int64"/> value that represents the number of bytes transferred.</returns>
        /// <seealso cref="BeginDownloadFile(String, String, Int64, Int64)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream)"/>
        /// <seealso cref="BeginDownloadFile(String, Stream, Int64)"/>
        public Int64 EndDownloadFile(IAsyncResult asyncResult)
        {
            // The Int64 cast unboxes the result. The boxed value must be exactly an Int64, and a
            // null result throws NullReferenceException rather than yielding 0.
            return (Int64)EndInvokeMethod(asyncResult, ((Func<String, String, Int64, Int64, Int64>)DownloadFile).Method);
        }

        #endregion

        #region AppendFile

        /// <summary>Occurs after a <see cref="Ftp.BeginAppendFile(String, String, Object)"/> call has been completed.</summary>
        [Description("Occurs after a BeginAppendFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> AppendFileCompleted;

        /// <summary>Raises the <see cref="AppendFileCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous upload operation.</param>
        protected virtual void OnAppendFileCompleted(IAsyncResult asyncResult)
        {
            // This is the same raise pattern as the other completion methods.
            if (AppendFileCompleted != null)
            {
                if (SynchronizingObject != null)
                {
                    SynchronizingObject.BeginInvoke(AppendFileCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
                }
                else
                {
                    AppendFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
                }
            }
        }

        /// <summary>Begins an asynchronous upload of the specified stream to a remote file.</summary>
        /// <param name="sourceStream">The <see cref="Stream"/> that contains the file contents.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="callback">The method to be called when the asynchronous upload operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="sourceStream"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginAppendFile(String, String)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(Stream sourceStream, String remotePath, AsyncCallback callback, Object state)
        {
            // The stream is checked before the path, the reverse of the download overloads. When
            // both are null, the ArgumentNullException for sourceStream is the one thrown.
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
            }
            // The path is checked after the stream in every AppendFile stream overload.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // The -1 is the lowest length the length-taking overloads accept, and this overload
            // passes it as its default. It fills the length slot of the three-parameter
            // AppendFile.
            return BeginInvokeMethod(callback, state, ((Func<Stream, String, Int64, Int64>)AppendFile).Method, new Object[] { sourceStream, remotePath, -1 });
        }

        /// <summary>Begins an asynchronous upload of the specified stream to a remote file.</summary>
        /// <param name="sourceStream">The <see cref="Stream"/> that contains the file contents.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="sourceStream"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginAppendFile(String, String, Object)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64, Object)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64, Object)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(Stream sourceStream, String remotePath, Object state)
        {
            // Checks run in the callback overload, and AppendFileCompleted is raised on
            // completion.
            return BeginAppendFile(sourceStream, remotePath, OnAppendFileCompleted, state);
        }

        /// <summary>Begins an asynchronous upload of the specified stream to a remote file.</summary>
        /// <param name="sourceStream">The <see cref="Stream"/> that contains the file contents.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="sourceStream"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <seealso cref="BeginAppendFile(String, String)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(Stream sourceStream, String remotePath)
        {
            // This is the same as above with a null state.
            return BeginAppendFile(sourceStream, remotePath, OnAppendFileCompleted, null);
        }

        /// <summary>Begins an asynchronous upload of the specified local file to a remote path.</summary>
        /// <param name="localPath">A string that specifies the file to upload.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="callback">The method to be called when the asynchronous upload operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <remarks>
        /// Upload will append the remote file with the local file.
        /// </remarks>
        /// <seealso cref="BeginAppendFile(Stream, String)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(String localPath, String remotePath, AsyncCallback callback, Object state)
        {
            // The local path is validated before the remote path, the reverse of the
            // download-to-file overloads. With both bad, the localPath error wins.
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            // The remote path is validated second. A bad local path is reported first.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // The 0 is the local offset, so reading starts at the first byte of the local file.
            // The -1 is the same default length the stream overload passes.
            return BeginInvokeMethod(callback, state, ((Func<String, String, Int64, Int64, Int64>)AppendFile).Method, new Object[] { localPath, remotePath, 0, -1 });
        }

        /// <summary>Begins an asynchronous upload of the specified local file to a remote path.</summary>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <remarks>
        /// Upload will append the remote file with the local file.
        /// </remarks>
        /// <seealso cref="BeginAppendFile(Stream, String, Object)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64, Object)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64, Object)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(String localPath, String remotePath, Object state)
        {
            // Both paths are validated in the callback overload, and completion raises
            // AppendFileCompleted.
            return BeginAppendFile(localPath, remotePath, OnAppendFileCompleted, state);
        }

        /// <summary>Begins an asynchronous upload of the specified local file to a remote path.</summary>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <remarks>
        /// Upload will append the remote file with the local file.
        /// </remarks>
        /// <seealso cref="BeginAppendFile(Stream, String)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(String localPath, String remotePath)
        {
            // This is the event-raising path with a null state.
            return BeginAppendFile(localPath, remotePath, OnAppendFileCompleted, null);
        }

        /// <summary>Begins an asynchronous upload of the specified stream to a remote file.</summary>
        /// <param name="sourceStream">The <see cref="Stream"/> that contains the file contents.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="length">An <see cref="Int64"/> value that specifies the number of bytes to upload.</param>
        /// <param name="callback">The method to be called when the asynchronous upload operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="sourceStream"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="length"/> is less than negative one (-1).
        /// </exception>
        /// <seealso cref="BeginAppendFile(String, String)"/>
        /// <seealso cref="BeginAppendFile(Stream, String)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(Stream sourceStream, String remotePath, Int64 length, AsyncCallback callback, Object state)
        {
            // As in the other stream overload, the stream is tested first, then the path, then the
            // length. The first failing check decides which exception the caller gets.
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
            }
            // The path check sits between the stream check and the length check.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            // The bound is -1, not 0. Lengths of -1 and every non-negative length pass, and -2 or
            // below throws ArgumentOutOfRangeException before anything is queued.
            if (length < -1)
            {
                throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");
            }

            // The validated length goes into the slot the two-argument stream overload fills with
            // -1.
            return BeginInvokeMethod(callback, state, ((Func<Stream, String, Int64, Int64>)AppendFile).Method, new Object[] { sourceStream, remotePath, length });
        }

        /// <summary>Begins an asynchronous upload of the specified stream to a remote file.</summary>
        /// <param name="sourceStream">The <see cref="Stream"/> that contains the file contents.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="length">An <see cref="Int64"/> value that specifies the number of bytes to upload.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="sourceStream"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="length"/> is less than negative one (-1).
        /// </exception>
        /// <seealso cref="BeginAppendFile(String, String, Object)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Object)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64, Object)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(Stream sourceStream, String remotePath, Int64 length, Object state)
        {
            // The length floor of -1 is enforced in the callback overload this forwards to.
            return BeginAppendFile(sourceStream, remotePath, length, OnAppendFileCompleted, state);
        }

        /// <summary>Begins an asynchronous upload of the specified stream to a remote file.</summary>
        /// <param name="sourceStream">The <see cref="Stream"/> that contains the file contents.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="length">An <see cref="Int64"/> value that specifies the number of bytes to upload.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="sourceStream"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="length"/> is less than negative one (-1).
        /// </exception>
        /// <seealso cref="BeginAppendFile(String, String)"/>
        /// <seealso cref="BeginAppendFile(Stream, String)"/>
        /// <seealso cref="BeginAppendFile(String, String, Int64, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(Stream sourceStream, String remotePath, Int64 length)
        {
            // This is the same as above with a null state.
            return BeginAppendFile(sourceStream, remotePath, length, OnAppendFileCompleted, null);
        }

        /// <summary>Begins an asynchronous upload of the specified local file to a remote path.</summary>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="localPath"/>.</param>
        /// <param name="length">An <see cref="Int64"/> value that specifies the number of bytes to upload.</param>
        /// <param name="callback">The method to be called when the asynchronous upload operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="localOffset"/> is less than zero (0).
        /// 
        /// -or-
        /// 
        /// <paramref name="length"/> is less than negative one (-1).
        /// </exception>
        /// <seealso cref="BeginAppendFile(Stream, String)"/>
        /// <seealso cref="BeginAppendFile(String, String)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(String localPath, String remotePath, Int64 localOffset, Int64 length, AsyncCallback callback, Object state)
        {
            // The local path is validated first, matching the two-path append overload.
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            // The local offset must be zero or more, with no check against the local file's length
            // before the call is queued.
            if (localOffset < 0)
            {
                throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
            }
            // This is the same -1 floor as the stream overload: -1 and any non-negative length
            // pass, and -2 throws.
            if (length < -1)
            {
                throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");
            }

            // The array order of local path, remote path, offset and length must match the
            // four-parameter AppendFile picked by the cast.
            return BeginInvokeMethod(callback, state, ((Func<String, String, Int64, Int64, Int64>)AppendFile).Method, new Object[] { localPath, remotePath, localOffset, length });
        }

        /// <summary>Begins an asynchronous upload of the specified local file to a remote path.</summary>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="localPath"/>.</param>
        /// <param name="length">An <see cref="Int64"/> value that specifies the number of bytes to upload.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="localOffset"/> is less than zero (0).
        /// 
        /// -or-
        /// 
        /// <paramref name="length"/> is less than negative one (-1).
        /// </exception>
        /// <seealso cref="BeginAppendFile(Stream, String, Object)"/>
        /// <seealso cref="BeginAppendFile(String, String, Object)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64, Object)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(String localPath, String remotePath, Int64 localOffset, Int64 length, Object state)
        {
            // All four checks run in the callback overload.
            return BeginAppendFile(localPath, remotePath, localOffset, length, OnAppendFileCompleted, state);
        }

        /// <summary>Begins an asynchronous upload of the specified local file to a remote path.</summary>
        /// <param name="localPath">A string that specifies the local file path.</param>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="localOffset">An <see cref="Int64"/> value that specifies the byte offset in <paramref name="localPath"/>.</param>
        /// <param name="length">An <see cref="Int64"/> value that specifies the number of bytes to upload.</param>
        /// <returns>An IAsyncResult that references the asynchronous upload.</returns>
        /// <exception cref="ArgumentNullException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is null.
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The following conditions will cause an exception:
        /// <paramref name="localPath"/> is an empty string ("").
        /// 
        /// -or-
        /// 
        /// <paramref name="remotePath"/> is an empty string ("").
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The following conditions will cause an exception:
        /// <paramref name="localOffset"/> is less than zero (0).
        /// 
        /// -or-
        /// 
        /// <paramref name="length"/> is less than negative one (-1).
        /// </exception>
        /// <seealso cref="BeginAppendFile(Stream, String)"/>
        /// <seealso cref="BeginAppendFile(String, String)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64)"/>
        /// <seealso cref="EndAppendFile"/>
        public IAsyncResult BeginAppendFile(String localPath, String remotePath, Int64 localOffset, Int64 length)
        {
            // AppendFileCompleted is raised on completion, and the state is null.
            return BeginAppendFile(localPath, remotePath, localOffset, length, OnAppendFileCompleted, null);
        }

        /// <summary>Ends a pending asynchronous upload of a file to the server.</summary>
        /// <param name="asyncResult">An IAsyncResult that references the pending upload of the file to the server.</param>
        /// <returns>An <see cref="Int64"/> value that represents the number of bytes transferred.</returns>
        /// <seealso cref="BeginAppendFile(Stream, String)"/>
        /// <seealso cref="BeginAppendFile(String, String)"/>
        /// <seealso cref="BeginAppendFile(Stream, String, Int64)"/>
        public Int64 EndAppendFile(IAsyncResult asyncResult)
        {
            // As with EndDownloadFile, the cast unboxes. The result must be a boxed Int64, and
            // null throws NullReferenceException instead of giving a byte count of 0.
            return (Int64)EndInvokeMethod(asyncResult, ((Func<String, String, Int64, Int64, Int64>)AppendFile).Method);
        }

        #endregion

        #region SetFilePermissions

        /// <summary>Occurs after a <see cref="Ftp.BeginSetFilePermissions(String, FtpFilePermissions, Object)"/> call has been completed.</summary>
        [Description("Occurs after a BeginSetFilePermissions call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SetFilePermissionsCompleted;

        /// <summary>Raises the <see cref="SetFilePermissionsCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous set file permissions operation.</param>
        protected virtual void OnSetFilePermissionsCompleted(IAsyncResult asyncResult)
        {
            // An early return when no handler is attached has the same effect as the nested checks
            // in the other raisers.
            if (SetFilePermissionsCompleted == null)
            {
                return;
            }

            // The handler is posted through SynchronizingObject when one is set, so it runs on
            // that object's thread and this method does not wait.
            if (SynchronizingObject != null)
            {
                SynchronizingObject.BeginInvoke(SetFilePermissionsCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
            }
            else
            {
                // Otherwise the handler runs inline on the thread calling this method.
                SetFilePermissionsCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">An <see cref="FtpFilePermissions"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <param name="callback">The method to be called when the asynchronous set file permissions operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, String)"/>
        /// <seealso cref="BeginSetFilePermissions(String, Int32)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, FtpFilePermissions permissions, AsyncCallback callback, Object state)
        {
            // Only the path is validated. The permissions value is forwarded unchecked, and C#
            // lets an enum hold values outside its named members, so such values reach
            // SetFilePermissions too.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // The delegate cast only picks which SetFilePermissions overload is passed as a
            // MethodInfo. Nothing is invoked at this point.
            return BeginInvokeMethod(callback, state, ((Action<String, FtpFilePermissions>)SetFilePermissions).Method, new Object[] { remotePath, permissions });
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">An <see cref="FtpFilePermissions"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, String, Object)"/>
        /// <seealso cref="BeginSetFilePermissions(String, Int32, Object)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, FtpFilePermissions permissions, Object state)
        {
            // The path is validated in the callback overload, and SetFilePermissionsCompleted is
            // raised on completion.
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, state);
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">An <see cref="FtpFilePermissions"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, String)"/>
        /// <seealso cref="BeginSetFilePermissions(String, Int32)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, FtpFilePermissions permissions)
        {
            // This is the same as above with a null state.
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, null);
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">An <see cref="Int32"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <param name="callback">The method to be called when the asynchronous set file permissions operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, String)"/>
        /// <seealso cref="BeginSetFilePermissions(String, FtpFilePermissions)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, Int32 permissions, AsyncCallback callback, Object state)
        {
            // The Int32 permissions value is not range-checked here. Any value, negatives
            // included, is handed to SetFilePermissions.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // The cast picks the Int32 overload of SetFilePermissions, with path and number in
            // that order.
            return BeginInvokeMethod(callback, state, ((Action<String, Int32>)SetFilePermissions).Method, new Object[] { remotePath, permissions });
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">An <see cref="Int32"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, String, Object)"/>
        /// <seealso cref="BeginSetFilePermissions(String, FtpFilePermissions, Object)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, Int32 permissions, Object state)
        {
            // Completion raises SetFilePermissionsCompleted through the shared raiser.
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, state);
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">An <see cref="Int32"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, String)"/>
        /// <seealso cref="BeginSetFilePermissions(String, FtpFilePermissions)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, Int32 permissions)
        {
            // This is the event path with a null state.
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, null);
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">A <see cref="String"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <param name="callback">The method to be called when the asynchronous set file permissions operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, Int32)"/>
        /// <seealso cref="BeginSetFilePermissions(String, FtpFilePermissions)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, String permissions, AsyncCallback callback, Object state)
        {
            // The permissions string is not checked. Null, empty or whitespace strings are
            // forwarded as they are.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // The cast picks the String overload, and the array order is path then permissions
            // text.
            return BeginInvokeMethod(callback, state, ((Action<String, String>)SetFilePermissions).Method, new Object[] { remotePath, permissions });
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">A <see cref="String"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, Int32, Object)"/>
        /// <seealso cref="BeginSetFilePermissions(String, FtpFilePermissions, Object)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, String permissions, Object state)
        {
            // This uses the same event wiring as the other permission overloads.
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, state);
        }

        /// <summary>Begins an asynchronous set of file permissions.</summary>
        /// <param name="remotePath">A string that specifies the remote file path.</param>
        /// <param name="permissions">A <see cref="String"/> value that specifies <paramref name="remotePath"/> permissions.</param>
        /// <returns>An IAsyncResult that references the asynchronous set file permissions operation.</returns>
        /// <seealso cref="BeginSetFilePermissions(String, Int32)"/>
        /// <seealso cref="BeginSetFilePermissions(String, FtpFilePermissions)"/>
        /// <seealso cref="EndSetFilePermissions"/>
        public IAsyncResult BeginSetFilePermissions(String remotePath, String permissions)
        {
            // This is the event path with a null state.
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, null);
        }

        /// <summary>Ends a pending asynchronous set file permissions operation.</summary>
        /// <param name="asyncResult">An IAsyncResult that references the pending asynchronous set file permissions operation.</param>
        /// <seealso cref="BeginSetFilePermissions(String, String)"/>
        /// <seealso cref="BeginSetFilePermissions(String, Int32)"/>
        /// <seealso cref="BeginSetFilePermissions(String, FtpFilePermissions)"/>
        public void EndSetFilePermissions(IAsyncResult asyncResult)
        {
            // SetFilePermissions returns nothing, so there is no result to hand back.
            EndInvokeMethod(asyncResult, ((Action<String, FtpFilePermissions>)SetFilePermissions).Method);
        }

        #endregion

        #region GetServerTimeDifference

        /// <summary>Occurs after a <see cref="Ftp.BeginGetServerTimeDifference(Object)"/> call has been completed.</summary>
        [Description("Occurs after a BeginGetServerTimeDifference call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetServerTimeDifferenceCompleted;

        /// <summary>Raises the <see cref="GetServerTimeDifferenceCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous get server time difference operation.</param>
        protected virtual void OnGetServerTimeDifferenceCompleted(IAsyncResult asyncResult)
        {
            // The early return skips building event arguments when nobody is listening.
            if (GetServerTimeDifferenceCompleted == null)
            {
                return;
            }

            if (SynchronizingObject != null)
            {
                // The post is asynchronous, so the handler runs later on the synchronizing
                // object's thread.
                SynchronizingObject.BeginInvoke(GetServerTimeDifferenceCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
            }
            else
            {
                GetServerTimeDifferenceCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        /// <summary>Begins an asynchronous get of the time difference between the client and server.</summary>
        /// <param name="callback">The method to be called when the asynchronous get server time difference operation is completed.</param>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous get of the server time difference.</returns>
        /// <seealso cref="EndGetServerTimeDifference"/>
        public IAsyncResult BeginGetServerTimeDifference(AsyncCallback callback, Object state)
        {
            // The empty array matches the parameterless GetServerTimeDifference that returns a
            // TimeSpan, as selected by the cast.
            return BeginInvokeMethod(callback, state, ((Func<TimeSpan>)GetServerTimeDifference).Method, new Object[0]);
        }

        /// <summary>Begins an asynchronous get of the time difference between the client and server.</summary>
        /// <param name="state">An object containing state information for this asynchronous request.</param>
        /// <returns>An IAsyncResult that references the asynchronous get of the server time difference.</returns>
        /// <seealso cref="EndGetServerTimeDifference"/>
        public IAsyncResult BeginGetServerTimeDifference(Object state)
        {
            // GetServerTimeDifferenceCompleted is raised on completion. A caller-supplied callback
            // to the other overload replaces the event.
            return BeginGetServerTimeDifference(OnGetServerTimeDifferenceCompleted, state);
        }

        /// <summary>Begins an asynchronous get of the time difference between the client and server.</summary>
        /// <returns>An IAsyncResult that references the asynchronous get of the server time difference.</returns>
        /// <seealso cref="EndGetServerTimeDifference"/>
        public IAsyncResult BeginGetServerTimeDifference()
        {
            // This is the event path with a null state.
            return BeginGetServerTimeDifference(OnGetServerTimeDifferenceCompleted, null);
        }

        /// <summary>Ends an asynchronous get of the time difference between the client and server.</summary>
        /// <param name="asyncResult">An IAsyncResult that references the pending asynchronous get of the server time difference.</param>
        /// <returns>A TimeSpan containing the server time difference.</returns>
        /// <seealso cref="BeginGetServerTimeDifference()"/>
        public TimeSpan EndGetServerTimeDifference(IAsyncResult asyncResult)
        {
            // The cast unboxes a TimeSpan. A null result throws NullReferenceException rather than
            // producing TimeSpan.Zero.
            return (TimeSpan)EndInvokeMethod(asyncResult, ((Func<TimeSpan>)GetServerTimeDifference).Method);
        }

        #endregion

        #region SetMultipleFilesPermissions

        /// <summary>Occurs after a <see cref="Ftp.BeginSetMultipleFilesPermissions(String, FtpFilePermissions, Object)"/> call has been completed.</summary>
        [Description("Occurs after a BeginSetMultipleFilesPermissions call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SetMultipleFilesPermissionsCompleted;

        /// <summary>Raises the <see cref="SetMultipleFilesPermissionsCompleted"/> event.</summary>
        /// <param name="asyncResult">The result of the asynchronous set multiple files permissions operation.</param>
        protected virtual void OnSetMultipleFilesPermissionsCompleted(IAsyncResult asyncResult)
        {
            // This raiser uses the same early-return pattern as the permission and time-difference
            // raisers.
            if (SetMultipleFilesPermissionsCompleted == null)
            {
                return;
            }

            if (SynchronizingObject != null)
            {
                // Handlers are posted through SynchronizingObject when set, and called inline
                // otherwise.
                SynchronizingObject.BeginInvoke(SetMultipleFilesPermissionsCompleted, new Object[] { this, new AsyncMethodCompletedEventArgs(asyncResult) });
            }
            else
            {
                SetMultipleFilesPermissionsCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
            }
        }

        #endregion

        #endregion
    }
}
