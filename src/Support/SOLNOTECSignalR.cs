/*
 * Connects to an ASP.NET SignalR hub over a CPLLCWS socket with the JSON protocol, framing
 * messages with the 0x1E separator. Link builds the socket and URL, and Open connects. openedAsync
 * sends the handshake and starts a silence watchdog. arrived treats the first reply as the
 * handshake result, then dispatches invocations, answers pings and handles close messages. Each
 * socket callback carries its socket and is ignored unless it is still current and not stopped.
 * Errors, silence and server close end in restart, which tears the socket down and reports once
 * through onClosed; nothing here opens a new connection.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support {
    /// <summary>
    /// SOLNOTECSignalR wraps CPLLCWS and implements a minimal ASP.NET SignalR JSON client protocol.
    /// </summary>
    public class SOLNOTECSignalR : IDisposable
    {
        public const char cSeparator = (char)0x1E;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, JArray> onInvocation;
        public Action<string> onClosed;

        private CPLLCWS socket;
        private SOLNOTECTimer keepAliveTimer;
        private bool ready, stopped, handshakeSent;
        private readonly object gate = new object();
        private DateTime lastMessage = DateTime.UtcNow;
        private DateTime expiresAt = DateTime.MaxValue;
        /// <summary>
        /// Silence limit with a floor of 10 seconds in use; zero or less starts no watchdog.
        /// </summary>
        public int silentSeconds = 60;

        public bool isReady { get { return ready; } }

        /// <summary>
        /// From the token's exp claim, or 55 minutes after Link without one; nothing in this class
        /// acts on it.
        /// </summary>
        public DateTime expires { get { return expiresAt; } }

        private void setExpires(DateTime value)
        {
            expiresAt = value;
        }

        /// <summary>
        /// Closes any current connection and registers handlers bound to the new socket; Open must
        /// be called afterwards to connect.
        /// </summary>
        public void Link(string url, string accessToken)
        {
            onConsole?.Invoke("Link()");
            Close();

            var wsaURL = (url ?? string.Empty).Replace("https://", "wss://").Replace("http://", "ws://");

            if (!string.IsNullOrEmpty(accessToken))
                wsaURL += (wsaURL.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(accessToken);

            // exp counts seconds since the Unix epoch; a missing claim gives 0.
            var expSeconds = ((long?)SOLNOTECAzureB2C.claims(accessToken)["exp"]) ?? 0L;
            var ws = new CPLLCWS();

            ws.onConsole = onConsole;
            ws.onException = onException;
            ws.onOpened = delegate { openedAsync(ws); };
            ws.onMessageReceived = delegate (string data) { arrived(ws, data); };
            ws.onClosed = delegate { closedAsync(ws, null); };
            ws.onError = delegate (string error) { closedAsync(ws, error); };
            ws.Link(wsaURL);

            lock (gate)
            {
                setExpires(expSeconds > 0 ?
                    DateTime.UnixEpoch.AddSeconds(expSeconds)
                    : DateTime.UtcNow.AddMinutes(55));

                // Until socket is set here, arrived, closed and restart treat ws as stale.
                ready = false;
                stopped = false;
                handshakeSent = false;
                socket = ws;
            }
        }

        public void Open()
        {
            onConsole?.Invoke("Open()");

            lock (gate)
            {
                if (socket == null)
                    return;

                socket.Open();
            }
        }

        /// <summary>
        /// Swaps state out under gate and disposes outside it; detaching onClosed and onError first
        /// keeps disposal from reaching restart and onClosed.
        /// </summary>
        public void Close()
        {
            onConsole?.Invoke("Close()");
            CPLLCWS ws;
            SOLNOTECTimer keepAlive;

            lock (gate)
            {
                ws = socket;
                keepAlive = keepAliveTimer;
                socket = null;
                keepAliveTimer = null;
                ready = false;
                stopped = true;
            }

            if (keepAlive != null)
                keepAlive.Dispose();

            if (ws == null)
                return;

            ws.onClosed = null;
            ws.onError = null;

            try
            {
                ws.Dispose();
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECSignalR.Close", exception);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("Dispose()");
            onClosed = null;
            Close();
        }

        /// <summary>
        /// The watchdog timer uses half the silence limit, 30 s for the default 60; a timer built
        /// for a socket no longer current is disposed instead of installed.
        /// </summary>
        private void openedAsync(CPLLCWS ws)
        {
            onConsole?.Invoke("openedAsync()");
            SOLNOTECTimer keepAlive = null;
            SOLNOTECTimer interval = null;

            if (silentSeconds > 0)
            {
                interval = new SOLNOTECTimer(delegate { intervalElapsed(ws); }, Math.Max(silentSeconds, 10) / 2.0d, true, false);
                interval.onException = onException;
            }

            lock (gate)
            {
                if (ws != socket || stopped)
                {
                    keepAlive = interval;
                }
                else
                {
                    handshakeSent = true;
                    lastMessage = DateTime.UtcNow;
                    keepAlive = keepAliveTimer;
                    keepAliveTimer = interval;
                }
            }

            if (keepAlive != null)
                keepAlive.Dispose();

            // Requests JSON protocol version 1; the reply is handled as the first record in
            // arrived.
            send(ws, new JObject { { "protocol", "json" }, { "version", 1 } });
        }

        private void intervalElapsed(CPLLCWS ws)
        {
            onConsole?.Invoke("intervalElapsed()");
            DateTime messageReceived;

            lock (gate)
            {
                messageReceived = lastMessage;
            }

            var seconds = (DateTime.UtcNow - messageReceived).TotalSeconds;

            onConsole?.Invoke("intervalElapsed(" + seconds + " seconds)");

            // Example: silentSeconds 4 still waits for more than 10 seconds of silence.
            if (seconds > Math.Max(silentSeconds, 10))
                restart(ws, "silence " + seconds);
        }

        private void send(CPLLCWS ws, JObject message)
        {
            try
            {
                if (ws != null)
                    ws.Send(message.ToString(Formatting.None) + cSeparator);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECSignalR.send", exception);
            }
        }

        private void closedAsync(CPLLCWS ws, string reason)
        {
            onConsole?.Invoke("closedAsync(" + reason + ")");
            bool isConnected;

            lock (gate)
            {
                isConnected = handshakeSent;
            }

            // Only the reason text differs: whether the handshake had been sent.
            if (!isConnected)
                restart(ws, "no handshake " + reason);
            else
                restart(ws, "closed " + reason);
        }

        /// <summary>
        /// Ignored for a stale socket; otherwise detaches close handlers, reports through closed,
        /// then disposes the socket.
        /// </summary>
        private void restart(CPLLCWS ws, string reason)
        {
            onConsole?.Invoke("restart(" + reason + ")");

            lock (gate)
            {
                if (ws != socket)
                    return;
            }

            ws.onClosed = null;
            ws.onError = null;
            closed(ws, reason);

            try
            {
                ws.Dispose();
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECSignalR.restart", exception);
            }
        }

        /// <summary>
        /// The stopped check lets only the first close of the current socket stop the watchdog and
        /// call onClosed.
        /// </summary>
        private void closed(CPLLCWS ws, string reason)
        {
            onConsole?.Invoke("closed(" + reason + ")");
            SOLNOTECTimer keepAlive;

            lock (gate)
            {
                if (ws != socket || stopped)
                    return;

                stopped = true;
                ready = false;

                keepAlive = keepAliveTimer;
                keepAliveTimer = null;
            }

            if (keepAlive != null)
                keepAlive.Dispose();

            try
            {
                if (onClosed != null)
                    onClosed(reason);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECSignalR.onClosed", exception);
            }
        }

        /// <summary>
        /// Handles every record in a frame; each record, pings included, refreshes lastMessage for
        /// the watchdog.
        /// </summary>
        private void arrived(CPLLCWS ws, string data)
        {
            var values = (data ?? string.Empty).Split(cSeparator);

            for (var x = 0; x < values.Length; x++)
            {
                var record = values[x].Trim();

                if (record.Length == 0)
                    continue;

                bool wasReady;

                lock (gate)
                {
                    if (ws != socket || stopped)
                        break;

                    lastMessage = DateTime.UtcNow;
                    wasReady = ready;
                }

                JObject message = null;

                try
                {
                    message = JObject.Parse(record);
                }
                catch (Exception)
                {
                    onConsole?.Invoke("SOLNOTECSignalR.arrived() bad message: '" + record + "'");
                    continue;
                }

                // Until ready, the record is the handshake reply: an error restarts the
                // connection, anything else marks it ready and raises onReady.
                if (!wasReady)
                {
                    var error = (string)message["error"];

                    if (!string.IsNullOrEmpty(error))
                    {
                        onConsole?.Invoke("SOLNOTECSignalR.arrived() error: " + error);
                        restart(ws, "handshake " + error);
                        break;
                    }

                    lock (gate)
                    {
                        if (ws != socket || stopped)
                            break;

                        ready = true;
                    }

                    onConsole?.Invoke("SOLNOTECSignalR.onReady()");

                    try
                    {
                        if (onReady != null)
                            onReady();
                    }
                    catch (Exception exception)
                    {
                        onException?.Invoke("SOLNOTECSignalR.onReady", exception);
                    }

                    // A handshake reply without type has nothing to dispatch; one with a type
                    // falls through to the switch.
                    if (message["type"] == null)
                        continue;
                }

                // A missing type becomes 0 and, like other unlisted types, is ignored.
                var type = ((int?)message["type"]) ?? 0;

                switch (type)
                {
                    // Invocation: target and arguments default to an empty string and an empty
                    // array.
                    case 1:
                        try
                        {
                            if (onInvocation != null)
                                onInvocation((string)message["target"] ?? string.Empty, message["arguments"] as JArray ?? new JArray());
                        }
                        catch (Exception exception)
                        {
                            onException?.Invoke("SOLNOTECSignalR.onInvocation", exception);
                        }

                        break;
                    // Ping: answered with a ping.
                    case 6:
                        send(ws, new JObject { { "type", 6 } });
                        break;
                    // Close: restart ends the connection, so any records left in the frame are
                    // skipped.
                    case 7:
                        restart(ws, "closed " + (string)message["error"]);
                        return;
                }
            }

            return;
        }
    }
}
