/*
 * Discovers devices by multicasting an SDDP search request and collecting replies during a fixed
 * listening window. Search builds the request from this host's LAN address and a random high port,
 * then sends it twice through a SOLNOTECUdp bound to that port. It turns each payload into a
 * SOLNOTECSddpDevice, optionally filtered by a substring. SOLNOTECSddpDevice keeps the sender
 * address and raw reply and reads header fields from it on demand.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// SOLNOTECSddp contains Search() to search for SDDP devices on the local network.
    /// </summary>
    public class SOLNOTECSddp : IDisposable
    {
        public const string group = "239.255.255.250";
        public const int port = 1902;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECSddpDevice> onFound;

        /// <summary>
        /// Blocks about 0.5 + seconds, 3.5 s with the default, and returns a copy of the matching
        /// replies; after an exception it still returns what had arrived.
        /// </summary>
        public List<SOLNOTECSddpDevice> Search(string match = null, int seconds = 3)
        {
            onConsole?.Invoke("Search(" + match + ", " + seconds + ")");

            var devices = new List<SOLNOTECSddpDevice>();

            try
            {
                // Next excludes its upper bound, so the port is 49152 to 64999; the Host header
                // names it.
                var localPort = new Random().Next(49152, 65000);
                var request = "SDDP M-SEARCH * HTTP/1.1\r\nHost: " + GetLocalLanIp() + ":" + localPort + "\r\n\r\n";
                var discovery = new IPEndPoint(IPAddress.Parse(group), port);

                using (var udp = new SOLNOTECUdp(group, localPort, false, false, true, true))
                {
                    udp.traceRx = false;

                    udp.onConsole = delegate (string message)
                    {
                        onConsole?.Invoke(message);
                    };

                    udp.onException = delegate (string message, Exception exception)
                    {
                        onConsole?.Invoke(message);

                        onException?.Invoke(message, exception);
                    };

                    udp.onDataString = delegate (IPEndPoint endpoint, string payload)
                    {
                        onConsole?.Invoke(devices.Count + ": \"" + payload + "\" from " + endpoint);

                        var address = endpoint != null && endpoint.Address != null ? endpoint.Address.ToString() : string.Empty;
                        var device = new SOLNOTECSddpDevice(address, payload);

                        // With a match, a reply is kept only if it contains that text anywhere,
                        // ignoring case.
                        if (!string.IsNullOrEmpty(match) && device.Reply.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0)
                            return;

                        // Locked because the receive callback adds while Search copies the list at
                        // the end.
                        lock (devices)
                        {
                            devices.Add(device);
                        }

                        onFound?.Invoke(device);
                    };

                    udp.Start();
                    udp.Send(request, discovery);
                    // The request goes out twice, 500 ms apart; the following sleep is the
                    // listening window.
                    Thread.Sleep(500);
                    udp.Send(request, discovery);
                    Thread.Sleep(seconds * 1000);
                }
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECSddp.Search", exception);
            }

            onConsole?.Invoke("Search() found " + devices.Count + " devices.");

            lock (devices)
            {
                return new List<SOLNOTECSddpDevice>(devices);
            }
        }

        /// <summary>
        /// Uses the first address from localAddresses, or loopback when none is found.
        /// </summary>
        private string GetLocalLanIp()
        {
            onConsole?.Invoke("GetLocalLanIp()");

            var addresses = SOLNOTECUdp.localAddresses(false, onConsole, onException);

            if (addresses.Count <= 0)
                return "127.0.0.1";

            return addresses[0].Address.ToString();
        }

        /// <summary>
        /// Only detaches onFound; Search disposes its socket before returning.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Dispose()");
            onFound = null;
        }
    }

    /// <summary>
    /// SOLNOTECSddpDevice contains information from discovered SDDP messages.
    /// </summary>
    public class SOLNOTECSddpDevice
    {
        private string address;
        private string reply;

        public SOLNOTECSddpDevice(string address, string reply)
        {
            setAddress(address);
            // A null reply is stored as empty, so Header and the match filter never see null.
            setReply(reply ?? string.Empty);
        }

        public string Address
        {
            get { return address; }
        }

        private void setAddress(string value)
        {
            address = value;
        }

        public string Reply
        {
            get { return reply; }
        }

        private void setReply(string value)
        {
            reply = value;
        }

        public string Type
        {
            get { return Header("Device-Type"); }
        }

        public string Manufacturer
        {
            get { return Header("Device-Man"); }
        }

        public string Model
        {
            get { return Header("Device-Model"); }
        }

        public string Driver
        {
            get { return Header("Device-Driver"); }
        }

        public string Host
        {
            get { return Header("X-CLIENT-ADDR"); }
        }

        public string PrimaryProxy
        {
            get { return Header("Primary-Proxy"); }
        }

        /// <summary>
        /// Returns the trimmed value of the first line starting with the name and a colon, ignoring
        /// case; 'Device-Model:  M1 ' gives 'M1', and a missing header gives an empty string.
        /// </summary>
        public string Header(string name)
        {
            var match = Regex.Match(Reply, "^" + Regex.Escape(name) + ":\\s*(.+?)\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            if (!match.Success)
                return string.Empty;

            return match.Groups[1].Value.Trim();
        }
    }
}
