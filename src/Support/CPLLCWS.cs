/*
 * Keeps one WebSocket connection alive from a background loop that connects, receives until the
 * link drops, reports the drop and retries after a doubling delay. The callers' threads share the
 * current socket, the headers, the address and the stop flag with that loop through a lock. Open
 * starts the loop once. Close or CloseSocket ends it for good, because the stop flag and the
 * cancellation source are never reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A WebSocket client on ClientWebSocket. Link sets the address (the host setting of SOLNOTECHttp applied when
    /// connecting); Open connects in the background and keeps the link: after a drop it reports onClosed (the server
    /// closed) or onError (a failure), waits and connects again, firing onOpened each time, until Close.
    /// Close stops the reconnecting and leaves the socket open for a last Send; CloseSocket then closes the socket.
    /// </summary>
    public class CPLLCWS : IDisposable
    {
        /// <summary>
        /// Every instance connects through this one invoker unless UseOwnClient is set.
        /// </summary>
        private static readonly HttpMessageInvoker sharedClient = new HttpMessageInvoker(new SocketsHttpHandler());

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onOpened;
        public Action<string> onMessageReceived;
        public Action<byte[]> onBytesReceived;
        public Action onClosed;
        public Action<string> onError;

        /// <summary>the subprotocol to ask for ("mqtt"); none when empty</summary>
        public string SubProtocol = string.Empty;
        /// <summary>connect through a client of its own rather than the one all instances share</summary>
        public bool UseOwnClient;

        /// <summary>
        /// sync guards url, headers, socket and running. sending lets only one SendAsync run on a
        /// socket at a time.
        /// </summary>
        private readonly object sync = new object();
        private readonly object sending = new object();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cancelling this ends a pending connect, receive, send or retry delay.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private string url = string.Empty;
        private ClientWebSocket socket;
        private bool running;
        /// <summary>
        /// Volatile because the background loop reads it without taking the lock.
        /// </summary>
        private volatile bool stopped;

        /// <summary>A header sent with each connection request.</summary>
        public void SetRequestHeader(string name, string value)
        {
            lock (sync)
                headers[name] = value;
        }

        /// <summary>Sets the ws:// or wss:// address; connects on Open.</summary>
        public void Link(string url)
        {
            onConsole?.Invoke("CPLLCWS.Link: " + url);
            lock (sync)
                this.url = url ?? string.Empty;
        }

        public void Open()
        {
            onConsole?.Invoke("CPLLCWS.Open");
            lock (sync)
            {
                // A second Open while the loop runs does nothing, and so does an Open after a
                // close.
                if (running || stopped)
                    return;
                running = true;
            }
            Task.Run(run);
        }

        /// <summary>Stops reconnecting; the socket stays open until CloseSocket.</summary>
        public void Close()
        {
            onConsole?.Invoke("CPLLCWS.Close");
            // The token is not cancelled here, so the current connection keeps receiving. Messages
            // are dropped from now on, and the loop ends at the next drop.
            stopped = true;
        }

        /// <summary>Closes the socket (a close frame, then abort) without waiting.</summary>
        public void CloseSocket()
        {
            onConsole?.Invoke("CPLLCWS.CloseSocket");
            stopped = true;
            ClientWebSocket ws;
            lock (sync)
                ws = socket;
            // With no open socket there is nothing to close, so cancelling at once ends a pending
            // connect or retry delay.
            if (ws == null || ws.State != WebSocketState.Open)
            {
                stop.Cancel();
                return;
            }
            // Cancellation follows whether the close frame completes or the two-second wait times
            // out or fails. That cancellation ends the receive.
            ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(2))
                .ContinueWith(_ => stop.Cancel());
        }

        public void Dispose()
        {
            CloseSocket();
        }

        public void Send(string text)
        {
            send(Encoding.UTF8.GetBytes(text ?? string.Empty), WebSocketMessageType.Text);
        }

        public void Send(byte[] bytes)
        {
            send(bytes, WebSocketMessageType.Binary);
        }

        private void send(byte[] data, WebSocketMessageType type)
        {
            ClientWebSocket ws;
            lock (sync)
                ws = socket;
            // Sending is synchronous: it blocks the caller until the frame is sent, and it throws
            // between connections.
            if (ws == null || ws.State != WebSocketState.Open)
                throw new InvalidOperationException("CPLLCWS is not open");
            lock (sending)
                ws.SendAsync(new ArraySegment<byte>(data), type, true, stop.Token).GetAwaiter().GetResult();
        }

        private async Task run()
        {
            // Retry delays in seconds run 1, 2, 4, 8, 16, 32, then stay at 60, and a successful
            // connect resets them to 1.
            var delay = 1;
            while (!stopped)
            {
                string failure = null;
                var ws = new ClientWebSocket();
                try
                {
                    lock (sync)
                    {
                        // A fresh ClientWebSocket is built on each attempt, so headers or a
                        // subprotocol set between attempts apply to the next connect.
                        if (!string.IsNullOrEmpty(SubProtocol))
                            ws.Options.AddSubProtocol(SubProtocol);
                        foreach (var header in headers)
                            ws.Options.SetRequestHeader(header.Key, header.Value);
                    }
                    // The address is read again on each attempt, so a later Link takes effect on
                    // the next reconnect.
                    var uri = SOLNOTECHttp.local(url);
                    onConsole?.Invoke("CPLLCWS connect: " + uri);
                    if (UseOwnClient)
                        await ws.ConnectAsync(uri, stop.Token);
                    else
                        await ws.ConnectAsync(uri, sharedClient, stop.Token);
                    // The socket is published only after the connect succeeds, so Send throws
                    // until then.
                    lock (sync)
                        socket = ws;
                    delay = 1;
                    fire(onOpened, "onOpened");
                    await receive(ws);
                }
                catch (Exception ex)
                {
                    // The innermost exception's message is kept, which includes cancellation after
                    // CloseSocket. The stop check below then ends the loop without reporting it.
                    failure = ex.GetBaseException().Message;
                }
                // The socket is cleared before it is disposed, so a concurrent Send finds null and
                // throws instead of using a disposed socket.
                lock (sync)
                    socket = null;
                ws.Dispose();
                if (stopped)
                    break;
                onConsole?.Invoke("CPLLCWS dropped: " + (failure ?? "closed by the server"));
                // A null failure means receive returned on the server's close frame.
                if (failure == null)
                    fire(onClosed, "onClosed");
                else
                    fire(() => onError?.Invoke(failure), "onError");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(delay), stop.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                delay = Math.Min(delay * 2, 60);
            }
            onConsole?.Invoke("CPLLCWS stopped");
        }

        private async Task receive(ClientWebSocket ws)
        {
            // Fragments collect in the stream until EndOfMessage. For example, a 20000-byte
            // message arrives as 8192, 8192 and 3616 bytes and is delivered once.
            var buffer = new byte[8192];
            using (var message = new MemoryStream())
            {
                while (true)
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var data = message.ToArray();
                    // Resetting the length reuses the stream for the next message.
                    message.SetLength(0);
                    // After Close, messages are still read to keep the connection draining but are
                    // not delivered.
                    if (stopped)
                        continue;
                    if (result.MessageType == WebSocketMessageType.Text)
                        fire(() => onMessageReceived?.Invoke(Encoding.UTF8.GetString(data)), "onMessageReceived");
                    else
                        fire(() => onBytesReceived?.Invoke(data), "onBytesReceived");
                }
            }
        }

        /// <summary>
        /// Exceptions from a callback go to onException and never reach the loop, so a failing
        /// handler cannot stop receiving or reconnecting.
        /// </summary>
        private void fire(Action callback, string name)
        {
            try
            {
                callback?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCWS." + name, ex);
            }
        }
    }
}
