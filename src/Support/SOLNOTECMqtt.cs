/*
 * Runs an MQTT client session over either a WebSocket created by Link or a caller-supplied byte
 * transport registered by LinkTransport. Each connection gets its own LinkState, and every
 * callback carries that object and is ignored once link no longer refers to it, so a superseded
 * socket cannot disturb a newer session. When the socket or transport opens, State_Opened sends
 * CONNECT. State_Received then reassembles packets from the buffered byte stream and hands them to
 * Packet_Parser, which handles CONNACK, PUBLISH, SUBACK and PINGRESP. An accepted CONNACK sets
 * ready, which Subscribe and Publish require, and starts the keep-alive timer. Done tears the link
 * down once and reports the reason through onClosed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support {
    public partial class SOLNOTECMqtt : IDisposable {
        /// <summary>
        /// Per-connection state. Link sets only ws and transportOpened sets only send, so exactly
        /// one of the two is non-null. buffer holds received bytes that do not yet form a complete
        /// packet.
        /// </summary>
        private sealed class LinkState {
            public CPLLCWS ws;               // Attached WebSocket, or null when writing over a transport
            public Func<byte[], bool> send;  // Transport write callback, or null when on a websocket
            public Action dropped;           // Invoked after the transport has been dropped
            public readonly MemoryStream buffer = new MemoryStream();
        }

        /// <summary>
        /// Guards link, the state flags, the transport callbacks, the keep-alive timer and the
        /// packet id. Writes and user callbacks are mostly made after it is released.
        /// </summary>
        private readonly object locker = new object();
        private LinkState link;
        private Func<byte[], bool> transportSend;
        private Action transportDrop;
        private SOLNOTECTimer keepAliveTimer;
        /// <summary>
        /// ready means CONNACK was accepted on the current link. refused makes Done run at most
        /// once per link and is set by Close too. closeRequested stops transportOpened from
        /// starting a session after Close.
        /// </summary>
        private bool ready;
        private bool refused;
        private bool closeRequested;
        private bool transportActive;
        /// <summary>
        /// The last packet identifier issued, cycling through 1..65535.
        /// </summary>
        private int lastPacketId;
        /// <summary>
        /// Refreshed on CONNACK and PINGRESP. KeepAlive drops the link once this timestamp gets too
        /// old.
        /// </summary>
        private DateTime lastPacketTime = DateTime.UtcNow;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, string> onMessage;
        public Action<string> onRefused;
        public Action<string> onError;
        public Action<string> onClosed;

        public bool useOwnClient;
        public bool skipRetained;

        public string clientId = string.Empty;
        public string username = string.Empty;
        public string password = string.Empty;
        public int keepAlive = 60;
        public bool cleanSession = true;

        public string willTopic = string.Empty;
        public string willPayload = string.Empty;
        public int willQos = 1;

        public bool isReady => ready;

        /// <summary>
        /// Close runs first, so the previous link is torn down, with a DISCONNECT if it was ready,
        /// before the flags are reset. The closures capture st so that later socket events can be
        /// checked against link.
        /// </summary>
        public void Link(string url) {
            onConsole?.Invoke("Link: " + url);
            Close();

            lock (locker) {
                ready = false;
                refused = false;
                closeRequested = false;
                transportActive = false;
                transportSend = null;
                transportDrop = null;

                var ws = new CPLLCWS {
                    onConsole = onConsole,
                    onException = onException,
                    SubProtocol = "mqtt",
                    UseOwnClient = useOwnClient
                };
                var st = new LinkState {
                    ws = ws
                };
                ws.onOpened = () => State_Opened(st);
                ws.onBytesReceived = bytes => State_Received(st, bytes);
                ws.onClosed = () => State_Closed(st);
                ws.onError = _ => State_Closed(st);
                ws.Link(url);
                link = st;
            }
        }

        /// <summary>
        /// Builds an AWS Signature Version 4 presigned wss URL for the IoT device gateway service
        /// and then connects with it through Link.
        /// </summary>
        public void LinkAws(string host, string region, string accessKey, string secretKey, string sessionToken = "") {
            onConsole?.Invoke("LinkAws: " + host + ", " + region + ", " + accessKey);

            try {
                var req = DateTime.UtcNow;
                var date = req.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                var time = req.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);

                // The credential scope is date/region/service/aws4_request. The query parameters
                // are written in sorted order because the same string is used verbatim as the
                // canonical query string.
                var scope = date + "/" + region + "/iotdevicegateway/aws4_request";
                var credential = "X-Amz-Algorithm=AWS4-HMAC-SHA256&X-Amz-Credential=" + Uri.EscapeDataString(accessKey + "/" + scope)
                                 + "&X-Amz-Date=" + time + "&X-Amz-Expires=86400&X-Amz-SignedHeaders=host";

                // Canonical request fields: method, path, query, the single host header, a blank
                // line that ends the headers, the signed-header list, and the SHA-256 of an empty
                // body.
                var canonicalRequest = "GET\n/mqtt\n" + credential + "\nhost:" + host + "\n\nhost\n" + Hex(Sha(string.Empty));
                var stringToSign = "AWS4-HMAC-SHA256\n" + time + "\n" + scope + "\n" + Hex(Sha(canonicalRequest));

                // The signing key is derived by chaining HMAC-SHA256 over the date, region,
                // service and terminator, starting from "AWS4" plus the secret key.
                var signingKey = Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), date), region), "iotdevicegateway"), "aws4_request");
                var signature = Hex(Hmac(signingKey, stringToSign));

                var url = "wss://" + host + "/mqtt?" + credential + "&X-Amz-Signature=" + signature;
                // The session token is appended after the signature, so it is not part of the
                // signed query string.
                if (!string.IsNullOrEmpty(sessionToken)) {
                    url += "&X-Amz-Security-Token=" + Uri.EscapeDataString(sessionToken);
                }

                Link(url);
            }
            catch (Exception ex) {
                onException?.Invoke("LinkAws", ex);
            }
        }

        /// <summary>
        /// Only stores the callbacks. Nothing is sent until the owner reports the transport open
        /// through transportOpened.
        /// </summary>
        public void LinkTransport(Func<byte[], bool> send, Action drop = null) {
            onConsole?.Invoke("LinkTransport");
            Close();

            lock (locker) {
                transportSend = send;
                transportDrop = drop;
                ready = false;
                refused = false;
                closeRequested = false;
                transportActive = false;
            }
        }

        /// <summary>
        /// Starts a transport-backed session. It does nothing if no transport is registered or if
        /// Close ran after LinkTransport. The old timer is disposed outside the lock.
        /// </summary>
        public void transportOpened() {
            onConsole?.Invoke("transportOpened");
            LinkState st;
            SOLNOTECTimer timer;

            lock (locker) {
                if (transportSend == null || closeRequested) {
                    return;
                }

                timer = keepAliveTimer;
                keepAliveTimer = null;
                ready = false;
                refused = false;
                transportActive = false;

                st = new LinkState {
                    send = transportSend,
                    dropped = transportDrop
                };
                link = st;
            }

            timer?.Dispose();
            State_Opened(st);
        }

        /// <summary>
        /// Ignored while no link exists or while the current link is a WebSocket one.
        /// </summary>
        public void transportReceived(byte[] bytes) {
            onConsole?.Invoke("transportReceived: " + (bytes?.Length).ToString());
            LinkState st;
            lock (locker) {
                st = link;
            }
            if (st == null || st.ws != null || bytes == null) {
                return;
            }
            State_Received(st, bytes);
        }

        /// <summary>
        /// dropped is cleared first so that Done does not call back into a transport that has just
        /// reported itself closed.
        /// </summary>
        public void transportClosed(string why = "connection lost") {
            onConsole?.Invoke("transportClosed: " + why);
            LinkState st;
            lock (locker) {
                st = link;
            }
            if (st == null || st.ws != null) {
                return;
            }
            st.dropped = null;
            Done(st, why);
        }

        /// <summary>
        /// Only a WebSocket link needs an explicit open. Transport links start through
        /// transportOpened instead.
        /// </summary>
        public void Open() {
            onConsole?.Invoke("Open");
            lock (locker) {
                var st = link;
                if (st == null) {
                    return;
                }
                st.ws?.Open();
            }
        }

        /// <summary>
        /// Detaches the link and timer under the lock and does the I/O afterwards. Because link is
        /// set to null, later callbacks for st fail their ReferenceEquals checks and become no-ops.
        /// </summary>
        public void Close() {
            onConsole?.Invoke("Close");

            LinkState st;
            SOLNOTECTimer timer;
            bool wasReady;
            lock (locker) {
                st = link;
                timer = keepAliveTimer;
                wasReady = ready;

                link = null;
                keepAliveTimer = null;
                ready = false;
                closeRequested = true;
                refused = true;
            }

            timer?.Dispose();
            if (st == null) {
                return;
            }

            st.ws?.Close();
            try {
                if (wasReady) {
                    // MQTT DISCONNECT, sent only when the link had received an accepted CONNACK.
                    Write(st, new byte[] { 0xE0, 0x00 });
                }
                st.ws?.CloseSocket();
            }
            catch (Exception ex) {
                onException?.Invoke("Close", ex);
            }
        }

        /// <summary>
        /// onClosed is cleared before Close so that no close notification reaches the owner during
        /// or after disposal.
        /// </summary>
        public void Dispose() {
            onConsole?.Invoke("Dispose");
            onClosed = null;
            Close();
            lock (locker) {
                transportSend = null;
                transportDrop = null;
            }
        }

        /// <summary>
        /// Returns false without sending unless the link is ready. The 0x82 header carries the
        /// reserved flag bits that SUBSCRIBE requires. The body holds a packet id, one filter and a
        /// requested QoS of 0 or 1, so any qos above 0 is requested as 1.
        /// </summary>
        public bool Subscribe(string topic, int qos = 1) {
            onConsole?.Invoke(string.Format("Subscribe: {0} {1}", topic, qos));

            try {
                LinkState st;
                lock (locker) {
                    st = ready ? link : null;
                }
                if (st == null) {
                    return false;
                }

                using (var payload = new MemoryStream()) {
                    Append(payload, PacketId());
                    Utf(payload, topic);
                    payload.WriteByte((byte)(qos > 0 ? 0x01 : 0x00));
                    Write(st, Packet(0x82, payload.ToArray()));
                }
                return true;
            }
            catch (Exception ex) {
                onException?.Invoke("Subscribe", ex);
            }
            return false;
        }

        public bool Publish(string topic, string payload, int qos = 1, bool retain = false) {
            onConsole?.Invoke(string.Format("Publish: {0} ({1}) {2}", topic, qos, payload));
            try {
                LinkState st;
                lock (locker) {
                    st = ready ? link : null;
                }
                if (st == null) {
                    return false;
                }

                // 0x30 is PUBLISH, 0x02 requests QoS 1 and 0x01 sets retain. Any qos above 0 is
                // therefore sent as QoS 1, and a packet id is written only in that case.
                var flags = 0x30 | (qos > 0 ? 0x02 : 0x00) | (retain ? 0x01 : 0x00);

                using (var body = new MemoryStream()) {
                    Utf(body, topic);
                    if (qos > 0) {
                        Append(body, PacketId());
                    }

                    var content = Encoding.UTF8.GetBytes(payload ?? string.Empty);
                    body.Write(content, 0, content.Length);
                    Write(st, Packet((byte)flags, body.ToArray()));
                }
                return true;
            }
            catch (Exception ex) {
                onException?.Invoke("Publish", ex);
            }
            return false;
        }

        /// <summary>
        /// Standard MQTT filter matching: '+' matches exactly one level, and '#' matches the
        /// remaining levels only when it is the last level of the filter. A wildcard in the first
        /// level never matches a topic that starts with '$'. Example: "a/#" matches "a" and
        /// "a/b/c", and "a/+/c" matches "a/x/c".
        /// </summary>
        public static bool topicMatches(string filter, string topic) {
            if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(topic)) {
                return false;
            }

            var fp = filter.Split('/');
            var tp = topic.Split('/');
            var system = topic[0] == '$';

            for (var i = 0; i < fp.Length; i++) {
                if (fp[i] == "#") {
                    return i == fp.Length - 1 && !(i == 0 && system);
                }
                if (i >= tp.Length) {
                    return false;
                }
                if (fp[i] == "+") {
                    if (i == 0 && system) {
                        return false;
                    }
                }
                else if (fp[i] != tp[i]) {
                    return false;
                }
            }
            // Without '#', the levels must correspond one for one, so "a/b" does not match
            // "a/b/c".
            return fp.Length == tp.Length;
        }

        private void State_Opened(LinkState st) {
            onConsole?.Invoke(string.Format("State_Opened: {0} ({1})", clientId, keepAlive));

            try {
                lock (locker) {
                    // Opens from a superseded link are ignored. transportActive records that the
                    // current link reached the open state.
                    if (!ReferenceEquals(link, st)) {
                        return;
                    }
                    transportActive = true;
                }

                var hasWill = !string.IsNullOrEmpty(willTopic);
                // CONNECT flags: 0x02 for clean session, 0x04 for a will, bit 3 for will QoS 1,
                // 0x80 for a username, and 0x40 for a password, which is sent only when a username
                // is also present.
                var flags = cleanSession ? 0x02 : 0x00;
                if (hasWill) {
                    flags |= 0x04 | (willQos > 0 ? 1 : 0) << 3;
                }
                if (!string.IsNullOrEmpty(username)) {
                    flags |= 0x80;
                }
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password)) {
                    flags |= 0x40;
                }

                using (var body = new MemoryStream()) {
                    Utf(body, "MQTT");
                    // Protocol level byte, followed by the flags and a two-byte keep-alive. A
                    // value of 0 tells the broker not to expect pings.
                    body.WriteByte(4);
                    body.WriteByte((byte)flags);
                    Append(body, keepAlive <= 0 ? 0 : KeepAliveSeconds());
                    Utf(body, clientId);
                    if (hasWill) {
                        Utf(body, willTopic);
                        Utf(body, willPayload);
                    }
                    if (!string.IsNullOrEmpty(username)) {
                        Utf(body, username);
                    }
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password)) {
                        Utf(body, password);
                    }

                    Write(st, Packet(0x10, body.ToArray()));
                }
            }
            catch (Exception ex) {
                onException?.Invoke("State_Opened", ex);
            }
        }

        /// <summary>
        /// Clamps the configured value to 10..65535 seconds. For example, 5 gives 10 and 100000
        /// gives 65535.
        /// </summary>
        private int KeepAliveSeconds() {
            return Math.Min(ushort.MaxValue, Math.Max(keepAlive, 10));
        }

        private void KeepAlive(LinkState st) {
            onConsole?.Invoke("KeepAlive");
            // The timer runs every half period, and the link is dropped after 1.5 periods without
            // a CONNACK or PINGRESP. Example: with keepAlive 60, a PINGREQ goes out every 30 s and
            // the link is abandoned once more than 90 s pass without a response.
            if ((DateTime.UtcNow - lastPacketTime).TotalSeconds > KeepAliveSeconds() * 1.5) {
                Done(st, "keep-alive timeout");
                return;
            }

            try {
                // PINGREQ with a zero remaining length.
                Write(st, new byte[] { 0xC0, 0x00 });
            }
            catch (Exception ex) {
                onException?.Invoke("KeepAlive", ex);
            }
        }

        private int PacketId() {
            onConsole?.Invoke("PacketId");
            lock (locker) {
                // Wraps from 65535 back to 1, so the identifier is never 0.
                lastPacketId = lastPacketId >= ushort.MaxValue ? 1 : lastPacketId + 1;
                return lastPacketId;
            }
        }

        /// <summary>
        /// Writes the UTF-8 bytes behind a 2-byte big-endian length prefix, using the low 16 bits
        /// of the byte count.
        /// </summary>
        private static void Utf(MemoryStream stream, string value) {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            Append(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void Append(MemoryStream stream, int value) {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        /// <summary>
        /// The remaining length is written 7 bits per byte, low group first, with the top bit set
        /// while more bytes follow. Example: 321 gives 65 | 0x80 = 0xC1, then 2 = 0x02.
        /// </summary>
        private static byte[] Packet(byte header, byte[] payload) {
            using (var stream = new MemoryStream()) {
                stream.WriteByte(header);
                var remaining = payload.Length;
                do {
                    var encoded = remaining % 128;
                    remaining /= 128;
                    if (remaining > 0) {
                        encoded |= 128;
                    }
                    stream.WriteByte((byte)encoded);
                }
                while (remaining > 0);
                stream.Write(payload, 0, payload.Length);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Appends the new bytes to the leftovers and splits off as many complete packets as are
        /// present. A trailing partial packet stays in st.buffer for the next call.
        /// </summary>
        private void State_Received(LinkState st, byte[] bytes) {
            onConsole?.Invoke(string.Format("State_Received: ({0})", bytes.Length));
            try {
                lock (locker) {
                    if (!ReferenceEquals(link, st)) {
                        return;
                    }
                }

                var parsed = new List<KeyValuePair<byte, byte[]>>();
                lock (st.buffer) {
                    st.buffer.Write(bytes, 0, bytes.Length);
                    var all = st.buffer.ToArray();
                    var pos = 0;
                    while (all.Length - pos >= 2) {
                        var idx = pos + 1;
                        var remaining = 0;
                        var multiplier = 1;
                        var complete = false;
                        // idx - pos counts the header byte plus the length bytes read so far, so
                        // at most four length bytes are examined.
                        while (idx < all.Length && idx - pos <= 4) {
                            var digit = all[idx++];
                            remaining += (digit & 127) * multiplier;
                            multiplier *= 128;
                            if ((digit & 128) == 0) {
                                complete = true;
                                break;
                            }
                        }
                        // A fourth length byte that still has its continuation bit set is
                        // malformed. The exception reaches the catch block, which ends the link
                        // with "protocol error".
                        if (!complete && idx - pos > 4) {
                            throw new IOException("invalid packet length");
                        }
                        // If the length or the body is incomplete, parsing stops and the bytes
                        // from pos onward are kept.
                        if (!complete || all.Length - idx < remaining) {
                            break;
                        }

                        var body = new byte[remaining];
                        Array.Copy(all, idx, body, 0, remaining);
                        parsed.Add(new KeyValuePair<byte, byte[]>(all[pos], body));
                        pos = idx + remaining;
                    }

                    st.buffer.SetLength(0);
                    st.buffer.Write(all, pos, all.Length - pos);
                }

                // Packets are dispatched after the buffer lock is released, so handlers can write
                // while another receive is buffering.
                foreach (var frame in parsed) {
                    Packet_Parser(st, frame.Key, frame.Value);
                }
            }
            catch (Exception ex) {
                onException?.Invoke("State_Received", ex);
                Done(st, "protocol error");
            }
        }

        private void Packet_Parser(LinkState st, byte header, byte[] body) {
            onConsole?.Invoke(string.Format("Packet_Parser: {0} ({1})", (header >> 4), body.Length));
            switch (header >> 4) {
                case 0x02: {
                    // The CONNACK return code is body byte 1. A body that is too short is treated
                    // as 0xFF, so it counts as a refusal.
                    var returnCode = body.Length > 1 ? body[1] : 0xFF;
                    if (returnCode != 0x00) {
                        var reason = ConnectReturnCode(returnCode);
                        try { onRefused?.Invoke(reason); }
                        catch (Exception ex) { onException?.Invoke("onRefused", ex); }
                        Done(st, "refused: " + reason);
                        break;
                    }

                    lock (locker) {
                        if (!ReferenceEquals(link, st)) {
                            return;
                        }
                        ready = true;
                        lastPacketTime = DateTime.UtcNow;
                        keepAliveTimer?.Dispose();
                        // Schedules KeepAlive at half of KeepAliveSeconds and replaces any earlier
                        // timer, all while still holding the lock.
                        keepAliveTimer = new SOLNOTECTimer(_ => KeepAlive(st), KeepAliveSeconds() / 2.0, true, false);
                    }

                    try { onReady?.Invoke(); }
                    catch (Exception ex) { onException?.Invoke("onReady", ex); }
                    break;
                }
                case 0x03: {
                    // QoS comes from header bits 1-2. For QoS 1 and 2 a packet id follows the
                    // topic. Only QoS 1 is acknowledged, with a PUBACK that echoes the id; for QoS
                    // 2 the id is only skipped.
                    var qos = (header >> 1) & 0x03;
                    var length = (body[0] << 8) | body[1];
                    var topic = Encoding.UTF8.GetString(body, 2, length);
                    var offset = 2 + length;
                    if (qos > 0) {
                        if (qos == 1) {
                            Write(st, new byte[] { 0x40, 0x02, body[offset], body[offset + 1] });
                        }
                        offset += 2;
                    }

                    var message = Encoding.UTF8.GetString(body, offset, body.Length - offset);
                    // Header bit 0 is the retain flag. With skipRetained set, retained messages
                    // are logged but not passed to onMessage.
                    if ((header & 0x01) != 0 && skipRetained) {
                        onConsole?.Invoke("Skipped retained: " + topic + ", " + message);
                    } else {
                        onConsole?.Invoke("Received: " + topic + ", " + message);
                        try { onMessage?.Invoke(topic, message); }
                        catch (Exception ex) { onException?.Invoke("onMessage", ex); }
                    }
                    break;
                }
                case 0x09:
                    // A SUBACK body is the packet id followed by one return code per filter. 0x80
                    // marks a refused filter.
                    for (var i = 2; i < body.Length; i++) {
                        if (body[i] == 0x80) {
                            try { onError?.Invoke("Subscribe refused for packet " + ((body[0] << 8) | body[1])); }
                            catch (Exception ex) { onException?.Invoke("onError", ex); }
                        }
                    }
                    break;
                case 0x0D:
                    // PINGRESP refreshes the timestamp that KeepAlive checks.
                    lastPacketTime = DateTime.UtcNow;
                    break;
            }
        }

        private string ConnectReturnCode(int code) {
            onConsole?.Invoke("ConnectReturnCode: " + code);
            switch (code) {
                case 0x01: {
                    return "unacceptable protocol version";
                }
                case 0x02: {
                    return "identifier rejected";
                }
                case 0x03: {
                    return "server unavailable";
                }
                case 0x04: {
                    return "bad username or password";
                }
                case 0x05: {
                    return "not authorized";
                }
                default: {
                    return "return code " + code;
                }
            }
        }

        private void Fail(LinkState st, string why) {
            onConsole?.Invoke("Fail: " + why);
            bool active;
            lock (locker) {
                active = transportActive;
            }
            if (!active) {
                Done(st, "closed: " + why);
            }
        }

        /// <summary>
        /// Tears a link down at most once. It returns early if st is no longer current or teardown
        /// already ran, then disposes the timer, closes the socket, calls the transport's dropped
        /// action and reports through onClosed, in that order.
        /// </summary>
        private void Done(LinkState st, string why) {
            onConsole?.Invoke("Done: " + why);
            SOLNOTECTimer timer;
            lock (locker) {
                if (!ReferenceEquals(link, st) || refused) {
                    return;
                }

                refused = true;
                ready = false;
                timer = keepAliveTimer;
                keepAliveTimer = null;
                link = null;
            }

            timer?.Dispose();
            st.ws?.Close();
            try {
                st.ws?.CloseSocket();
            }
            catch (Exception ex) {
                onException?.Invoke("CloseSocket", ex);
            }

            try { st.dropped?.Invoke(); }
            catch (Exception ex) { onException?.Invoke("dropped", ex); }

            try { onClosed?.Invoke(why); }
            catch (Exception ex) { onException?.Invoke("onClosed", ex); }
        }

        private byte[] Sha(string value) {
            onConsole?.Invoke("Sha");
            using (var sha = SHA256.Create()) {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
        }

        private byte[] Hmac(byte[] key, string value) {
            onConsole?.Invoke("Hmac");
            using (var hmac = new HMACSHA256(key)) {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
        }

        /// <summary>
        /// Lowercase hex, the form Signature Version 4 expects for hashes and signatures.
        /// </summary>
        private string Hex(byte[] bytes) {
            onConsole?.Invoke("Hex");
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) {
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
