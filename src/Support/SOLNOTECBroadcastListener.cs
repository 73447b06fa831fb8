using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Supporting class for listening to broadcast messages from a remote server.
    /// </summary>
    public class SOLNOTECBroadcastListener : IDisposable
    {
        #region Members

        /// <summary>
        /// Delegate method to be invoked when a console debug message is to be sent.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Delegate method to be invoked when an exception occurs.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Delegate method to be invoked when a broadcast message is received.
        /// </summary>
        public Action<string> onMessageReceived;

        /// <summary>
        /// Delegate method to be invoked when a broadcast message is received, including the source endpoint.
        /// </summary>
        public Action<IPEndPoint, string> onMessageReceivedFrom;

        private readonly object lockSync = new object();
        private int mPort;
        private UdpClient mListener;
        private Thread mThread;
        private volatile bool mRunning;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize the listener over the specified port.
        /// </summary>
        /// <param name="port">The port number to listen on.</param>
        public SOLNOTECBroadcastListener(int port)
        {
            mPort = port;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Whether the listener thread is currently running.
        /// </summary>
        public bool IsRunning => mRunning;

        #endregion

        #region IDisposable

        /// <summary>
        /// Release the listener and its resources.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECBroadcastListener.Dispose()");
            Stop();
        }

        #endregion

        #region Start / Stop

        /// <summary>
        /// Begin listening for broadcast messages.
        /// </summary>
        public void Start()
        {
            UdpClient pListener = null;

            try
            {
                if (mRunning)
                    return;

                onConsole?.Invoke(String.Format("SOLNOTECBroadcastListener.Start(port: {0})", mPort));

                pListener = new UdpClient(AddressFamily.InterNetwork);
                pListener.ExclusiveAddressUse = false;
                pListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                pListener.Client.Bind(new IPEndPoint(IPAddress.Any, mPort));

                lock (lockSync)
                    mListener = pListener;

                mRunning = true;

                mThread = new Thread(delegate () { Receive(pListener); });
                mThread.IsBackground = true;
                mThread.Name = String.Format("SOLNOTECBroadcastListener({0})", mPort);
                mThread.Start();
            }
            catch (Exception pException)
            {
                mRunning = false;

                lock (lockSync)
                {
                    if (mListener == pListener)
                        mListener = null;
                }

                try { pListener?.Close(); }
                catch { }

                onException?.Invoke("SOLNOTECBroadcastListener.Start() Exception", pException);
            }
        }

        /// <summary>
        /// Stop listening for broadcast messages.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (!mRunning && mListener == null)
                    return;

                onConsole?.Invoke("SOLNOTECBroadcastListener.Stop()");
                mRunning = false;

                UdpClient pListener;
                lock (lockSync)
                {
                    pListener = mListener;
                    mListener = null;
                }

                // closing the client wakes the blocked Receive() with an exception or an empty datagram
                try { pListener?.Close(); }
                catch { }

                Thread pThread = mThread;
                mThread = null;

                if (pThread != null && !ReferenceEquals(pThread, Thread.CurrentThread))
                {
                    if (pThread.IsAlive && !pThread.Join(1500))
                        onConsole?.Invoke("SOLNOTECBroadcastListener.Stop() thread did not terminate and joined");
                }
            }
            catch (Exception pException)
            {
                onException?.Invoke("SOLNOTECBroadcastListener.Stop()", pException);
            }
        }

        #endregion

        #region Private Methods

        private void Receive(UdpClient pListener)
        {
            onConsole?.Invoke(String.Format("SOLNOTECBroadcastListener.Receive() started on port {0}", mPort));

            try
            {
                while (mRunning)
                {
                    IPEndPoint pEndpoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] bytes;

                    try
                    {
                        bytes = pListener.Receive(ref pEndpoint);
                        if (!mRunning)
                            break;
                    }
                    catch (ObjectDisposedException)
                    {
                        // listener closed during Stop(), exit cleanly
                        break;
                    }
                    catch (SocketException pSocketException)
                    {
                        if (!mRunning)
                            break;

                        // ignore transient connection resets from unreachable clients,
                        // keep listening for further datagrams
                        if (pSocketException.SocketErrorCode == SocketError.ConnectionReset)
                            continue;

                        onException?.Invoke("SOLNOTECBroadcastListener.Receive() SocketException", pSocketException);

                        // avoid a tight loop if the socket keeps faulting
                        Thread.Sleep(250);
                        continue;
                    }

                    try
                    {
                        string pMessage = Encoding.ASCII.GetString(bytes);

                        onConsole?.Invoke(String.Format("SOLNOTECBroadcastListener.Receive(\"{0}\" from {1})", pMessage, pEndpoint));
                        onMessageReceived?.Invoke(pMessage);
                        onMessageReceivedFrom?.Invoke(pEndpoint, pMessage);
                    }
                    catch (Exception pException)
                    {
                        onException?.Invoke("SOLNOTECBroadcastListener.Receive() message handler Exception", pException);
                    }
                }
            }
            catch (Exception pException)
            {
                if (mRunning)
                    onException?.Invoke("SOLNOTECBroadcastListener.Receive() Exception", pException);
            }
            finally
            {
                onConsole?.Invoke(String.Format("SOLNOTECBroadcastListener.Receive() stopped on port {0}", mPort));
            }
        }

        #endregion
    }
}
