/*
 * Sends text as UDP datagrams to one fixed port, by default to the IPv4 limited broadcast address.
 * The constructor creates one socket that every Send reuses until Dispose nulls it. After Dispose,
 * a send fails through onException instead of throwing.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public class SOLNOTECBroadcast : IDisposable
    {
        private int broadcastPort;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onMessage;
        private System.Net.Sockets.UdpClient udp;
        public SOLNOTECBroadcast(int port)
        {
            broadcastPort = port;
            // The socket is IPv4 only. EnableBroadcast must be set, or sends to a broadcast
            // address are refused.
            udp = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork) { EnableBroadcast = true };
        } // END public SOLNOTECBroadcast(int port)

        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            // The field is nulled before closing, so later sends find no client. Close errors are
            // swallowed.
            System.Net.Sockets.UdpClient client = udp;
            udp = null;
            try { client?.Close(); }
            catch { }
        } // END public void Dispose()

        public void Send(string message)
        {
            Send(message, System.Net.IPAddress.Broadcast);
        } // END public void Send(string message)

        public void Send(string message, System.Net.IPAddress broadcastAddress)
        {
            try
            {
                // The local copy keeps the checked client and the one used the same, even if
                // Dispose runs in between.
                System.Net.Sockets.UdpClient client = udp
                    ?? throw new ObjectDisposedException(nameof(SOLNOTECBroadcast));
                if (broadcastAddress == null)
                    throw new ArgumentNullException(nameof(broadcastAddress));
                onConsole?.Invoke(String.Format("Send: {0}:{1} {2}", broadcastAddress, broadcastPort, message));
                // ASCII turns non-ASCII characters into '?'. A null message sends an empty
                // datagram.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(message ?? string.Empty);
                client.Send(bytes, bytes.Length, new System.Net.IPEndPoint(broadcastAddress, broadcastPort));
                onConsole?.Invoke(String.Format("Sent: {0}:{1}", broadcastAddress, broadcastPort));
            }
            catch (Exception e)
            {
                // Every failure, a null address included, ends here, so callers never see an
                // exception.
                onException?.Invoke("SOLNOTECBroadcast:onException", e);
            }
        } // END public void Send(string message, System.Net.IPAddress broadcastAddress)
    } // END public class SOLNOTECBroadcast
} // END namespace SOLNOTEC.Support
