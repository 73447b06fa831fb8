using System;
using System.IO;

namespace SOLNOTEC.Support {
    public partial class SOLNOTECMqtt {
        // Sends one packet over the link's websocket (binary frame) or the caller's transport; throws when it cannot.
        private void Write(LinkState st, byte[] bytes) {
            onConsole?.Invoke("Write: " + bytes.Length);
            if (st.ws != null) {
                st.ws.Send(bytes);
                return;
            }
            if (st.send == null || !st.send(bytes)) {
                throw new IOException("transport write failed");
            }
        }

        // The websocket closed or failed: ends the session unless it was up, when CPLLCWS reconnects by itself.
        private void State_Closed(LinkState st) {
            onConsole?.Invoke("State_Closed");
            Fail(st, "websocket closed");
        }
    }
}
