/*
 * Runs a Socket.IO session over a websocket wrapper. Link builds the endpoint URL, creates a fresh
 * socket whose callbacks each carry that socket instance, and stores it; Open then starts it.
 * Incoming text goes first to OnPacket, which switches on the Engine.IO type character, and
 * message packets go on to OnSocketIOPacket, which switches on the Socket.IO type character. The
 * open packet sizes the ping timer and sends the namespace CONNECT with the token, and the CONNECT
 * acknowledgement sets ready so Emit can send "42" event frames. Every handler first compares its
 * socket with the current websocket under sync, so traffic from a replaced or closed socket is
 * dropped, and the failure paths end in OnConnectionFailed, which raises onClosed at most once per
 * Link.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// Minimal Socket.IO client (engineio v4 / socket.io v5 over a WebSocket).
  /// Handles the handshake, namespace connection, ping/pong keep-alive, bearer
  /// authentication and event emit / receive. Connections drop, so callers are
  /// expected to Close() and Link() again on the onClosed callback.
  /// </summary>
  public class SOLNOTECSocketIO : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    /// <summary>Fires once the server has accepted the connection (CONNECT ack).</summary>
    public Action onReady;
    /// <summary>All server events; args are the event payload.</summary>
    public Action<string, JArray> onEvent;
    /// <summary>CONNECT_ERROR (authentication refused); string is the server's message.</summary>
    public Action<string> onRefused;
    /// <summary>The connection has failed or closed after having been opened.</summary>
    public Action<string> onClosed;

    /// <summary>
    /// Guards websocket, pingTimer and the three flags; disposal and owner callbacks run outside
    /// the lock.
    /// </summary>
    private readonly object sync = new object();
    private CPLLCWS websocket;
    private SOLNOTECTimer pingTimer;
    private string authToken = "";
    private bool ready;
    private bool closed;
    private bool opened;
    /// <summary>
    /// 45 is the sum of the 25000 ms and 20000 ms fallbacks used when the open packet omits its
    /// fields, and Link resets it.
    /// </summary>
    private double keepAlive = 45; // seconds: pingInterval + pingTimeout from the server open packet

    public SOLNOTECSocketIO()
    {
    }

    /// <summary>True once the server has acknowledged the Engine.IO + Socket.IO connection.</summary>
    public bool isReady { get { return ready; } }

    /// <summary>Connect to a url such as ws://host:3001 or http://host:3001/socket.io (scheme is adapted).</summary>
    public void Link(string url, string token = "")
    {
      onConsole?.Invoke("SocketIO.Link: " + url);
      // Detaches and disposes any previous socket and timer first; Close leaves closed true, which
      // is reset below for the new link.
      Close();
      lock (sync)
      {
        string host = (url ?? "").Replace("http://", "ws://").Replace("https://", "wss://").TrimEnd('/');
        if (!host.Contains("/socket.io")) host += "/socket.io";
        if (host.EndsWith("/socket.io")) host += "/";
        host = host + (host.Contains("?") ? "&" : "?") + "EIO=4&transport=websocket";
        authToken = token ?? "";
        ready = false;
        closed = false;
        opened = false;
        keepAlive = 45;
        CPLLCWS socket = new CPLLCWS();
        socket.onConsole = onConsole;
        socket.onException = onException;
        // Each lambda captures this particular socket so the handlers can tell whether it is still
        // the current one.
        socket.onOpened = () => OnOpened(socket);
        socket.onMessageReceived = m => OnPacket(socket, m);
        socket.onClosed = () => OnClosed(socket);
        socket.onError = e => OnError(socket, e);
        // The token goes out twice: as this header and again in the CONNECT payload after the open
        // packet.
        if (authToken.Length > 0) socket.SetRequestHeader("Authorization", "Bearer " + authToken);
        socket.Link(host);
        websocket = socket;
      }
    }

    /// <summary>Optional extra request headers, set before Open().</summary>
    public void SetRequestHeader(string name, string value)
    {
      onConsole?.Invoke("SocketIO.SetRequestHeader: " + name);
      lock (sync)
      {
        // Link replaces the socket, so headers must be set after Link and before Open to reach the
        // transport.
        if (websocket == null) return;
        websocket.SetRequestHeader(name, value);
      }
    }

    /// <summary>Start the transport; the Engine.IO handshake then follows automatically.</summary>
    public void Open()
    {
      onConsole?.Invoke("SocketIO.Open");
      lock (sync)
      {
        if (websocket == null) return;
        websocket.Open();
      }
    }

    /// <summary>Stop the transport and cancel the ping timer. Safe to call repeatedly.</summary>
    public void Close()
    {
      onConsole?.Invoke("SocketIO.Close");
      CPLLCWS originalWebsocket;
      SOLNOTECTimer originalTimer;
      // The fields are swapped out under the lock, and disposal happens after it is released.
      lock (sync)
      {
        originalWebsocket = websocket;
        originalTimer = pingTimer;
        websocket = null;
        pingTimer = null;
        ready = false;
        closed = true;
      }
      originalTimer?.Dispose();
      if (originalWebsocket == null) return;
      // Handlers are cleared so that disposing the socket does not feed back into the failure
      // path.
      originalWebsocket.onClosed = null;
      originalWebsocket.onError = null;
      try { originalWebsocket.Dispose(); }
      catch (Exception e) { onException?.Invoke("SocketIO.Close", e); }
    }

    public void Dispose()
    {
      onConsole?.Invoke("SocketIO.Dispose");
      // Cleared before Close so the owner receives no close notification once Dispose has run.
      onClosed = null;
      Close();
    }

    /// <summary>Emit an event with siml-ish arguments (null, string, number/bool or any JSON-serialisable object). Returns false if not connected.</summary>
    public bool Emit(string name, params object[] args)
    {
      onConsole?.Invoke("SocketIO.Emit: " + name);
      try
      {
        CPLLCWS originalWebsocket;
        // Sends only after the CONNECT acknowledgement; before that, or after any close, Emit
        // returns false.
        lock (sync) originalWebsocket = ready ? websocket : null;
        if (originalWebsocket == null) return false;
        JArray data = new JArray { name };
        if (args != null)
          foreach (object argument in args)
            data.Add(argument == null ? new JValue((object) null) : JToken.FromObject(argument));
        // Example: Emit("set", 1, "a") sends 42["set",1,"a"], where 4 is the Engine.IO message
        // type and 2 the Socket.IO event type; a null argument becomes JSON null.
        originalWebsocket.Send("42" + data.ToString(Formatting.None));
        return true;
      }
      catch (Exception e)
      {
        onException?.Invoke("Emit", e);
        return false;
      }
    }

    private void SendRaw(CPLLCWS originalWebsocket, string data)
    {
      try { originalWebsocket?.Send(data); }
      catch (Exception e) { onException?.Invoke("send", e); }
    }

    private void RestartPingTimer(CPLLCWS originalWebsocket)
    {
      // The timer sends an Engine.IO ping "2" after keepAlive seconds; it is replaced whenever the
      // server pings, so it fires only after that long without a server ping.
      SOLNOTECTimer solnotecTimer = new SOLNOTECTimer(elapsed => SendRaw(originalWebsocket, "2"), keepAlive, false, false);
      solnotecTimer.onException = onException;
      SOLNOTECTimer originalTimer;
      lock (sync)
      {
        // For a stale socket or a closed link the new timer is not installed but disposed straight
        // away.
        if (originalWebsocket != websocket || closed) { originalTimer = solnotecTimer; }
        else
        {
          originalTimer = pingTimer;
          pingTimer = solnotecTimer;
        }
      }
      originalTimer?.Dispose();
    }

    private void OnOpened(CPLLCWS originalWebsocket)
    {
      onConsole?.Invoke("Websocket onOpened");
      // opened decides how OnError reacts: an error before the transport opened fails the link,
      // and one after it is only logged.
      lock (sync) { if (originalWebsocket != websocket) return; opened = true; }
      RestartPingTimer(originalWebsocket);
    }

    private void OnError(CPLLCWS originalWebsocket, string error)
    {
      onConsole?.Invoke("Websocket onError:" + error);
      bool wasOpened;
      lock (sync) { wasOpened = opened; }
      // After opening, errors do not close the link; the end of the connection arrives through
      // OnClosed.
      if (!wasOpened) ConnectionFailed(originalWebsocket, "Not opened: " + error);
    }

    private void OnClosed(CPLLCWS originalWebsocket)
    {
      onConsole?.Invoke("Websocket onClosed");
      ConnectionFailed(originalWebsocket, "Noone knows");
    }

    private void ConnectionFailed(CPLLCWS originalWebsocket, string message)
    {
      onConsole?.Invoke("Websocket connectionFailed: " + message);
      // Only the current socket may fail the link; late events from a replaced socket stop here.
      lock (sync) { if (originalWebsocket != websocket) return; }
      // Handlers are detached before Dispose so the disposal cannot re-enter this method.
      originalWebsocket.onClosed = null;
      originalWebsocket.onError = null;
      OnConnectionFailed(originalWebsocket, message);
      try { originalWebsocket.Dispose(); }
      catch (Exception e) { onException?.Invoke("connectionFailed", e); }
    }

    private void OnConnectionFailed(CPLLCWS originalWebsocket, string message)
    {
      onConsole?.Invoke("Websocket onConnectionFailed: " + message);
      SOLNOTECTimer originalTimer;
      lock (sync)
      {
        // The closed check lets onClosed fire at most once per Link; a manual Close also sets
        // closed, so it suppresses the callback.
        if (originalWebsocket != websocket || closed) return;
        closed = true;
        ready = false;
        originalTimer = pingTimer;
        pingTimer = null;
      }
      originalTimer?.Dispose();
      // Owner exceptions are routed to onException so they do not escape into the transport's
      // callback.
      try { onClosed?.Invoke(message); }
      catch (Exception e) { onException?.Invoke("onClosed", e); }
    }

    /// <summary>Engine.IO packets: 0 open, 1 close, 2 ping, 3 pong, 4 message (with a socket.io payload).</summary>
    private void OnPacket(CPLLCWS originalWebsocket, string data)
    {
      try
      {
        // Drops packets from a replaced socket or from after a close.
        lock (sync) { if (originalWebsocket != websocket || closed) return; }
        if (string.IsNullOrEmpty(data)) return;
        switch (data[0])
        {
          case '0':
            // Example: 0{"sid":"x","pingInterval":25000,"pingTimeout":20000} gives keepAlive =
            // 45000 / 1000.0 = 45 seconds.
            JObject open = JObject.Parse(data.Substring(1));
            long pingInterval = (long?) open["pingInterval"] ?? 25000;
            long pingTimeout = (long?) open["pingTimeout"] ?? 20000;
            keepAlive = (pingInterval + pingTimeout) / 1000.0;
            onConsole?.Invoke($"SocketIO.keep-alive: {keepAlive}");
            // Produces "40" without a token or 40{"token":"…"} with one.
            string auth = authToken.Length > 0 ? new JObject { ["token"] = authToken }.ToString(Formatting.None) : "";
            SendRaw(originalWebsocket, "40" + auth); // socket.io CONNECT to the default namespace
            RestartPingTimer(originalWebsocket);
            break;
          case '1':
            ConnectionFailed(originalWebsocket, "Websocket asked to close");
            break;
          case '2':
            // Answers the server ping with pong "3", then pushes the client ping timer back.
            SendRaw(originalWebsocket, "3");
            RestartPingTimer(originalWebsocket);
            break;
          // Other packet types, such as a pong "3", fall through and are ignored.
          case '4':
            OnSocketIOPacket(originalWebsocket, data.Substring(1));
            break;
        }
      }
      catch (Exception e) { onException?.Invoke("packet", e); }
    }

    private void OnSocketIOPacket(CPLLCWS originalWebsocket, string payload)
    {
      if (payload.Length == 0) return;
      // The payload without its type character; events and refusals parse it.
      string code = payload.Substring(1);
      switch (payload[0])
      {
        case '0':
          // ready is set only here, which is what enables Emit.
          lock (sync) { if (originalWebsocket != websocket || closed) return; ready = true; }
          onConsole?.Invoke("SocketIO connected");
          try { onReady?.Invoke(); } catch (Exception e) { onException?.Invoke("onReady", e); }
          break;
        case '1':
          ConnectionFailed(originalWebsocket, "SocketIO disconnected by server");
          break;
        case '2':
        {
          // Any text before '[', such as a namespace or an acknowledgement id, is skipped; payload
          // 2["status",{"on":1}] yields the name "status" and the arguments [{"on":1}].
          int index = code.IndexOf('[');
          if (index < 0) return;
          JArray array = JArray.Parse(code.Substring(index));
          if (array.Count == 0) return;
          string name = (string) array[0] ?? "";
          // The name is removed so onEvent receives only the arguments.
          array.RemoveAt(0);
          try { onEvent?.Invoke(name, array); } catch (Exception e) { onException?.Invoke("onEvent " + name, e); }
          break;
        }
        case '3':
          // Acknowledgement packet - unused.
          break;
        case '4':
        {
          // Namespace connection refused (CONNECT_ERROR).
          string message = code;
          // The refusal is usually {"message":"…"}; if it is not JSON or has no message, the raw
          // text is kept.
          try { message = (string) JObject.Parse(code)["message"] ?? code; } catch { }
          onConsole?.Invoke("SocketIO refused: " + message);
          try { onRefused?.Invoke(message); } catch (Exception e) { onException?.Invoke("onRefused", e); }
          // A refusal also ends the link, so onClosed follows onRefused.
          ConnectionFailed(originalWebsocket, "Connection refused: " + message);
          break;
        }
      }
    }
  }
}
