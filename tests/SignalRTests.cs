/*
 * The test starts one web server with a SignalR hub at /hub and a raw WebSocket endpoint at /drop,
 * then connects SOLNOTECSignalR clients to each. On /hub, connecting sends the caller "hello" with
 * the access_token query value and 7; aborting that connection on the server side must fire
 * onClosed. On /drop, the server answers the handshake and then closes the socket without a close
 * message, and that must also reach onClosed and clear isReady.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
using Xunit;

public class SignalRTests
{
    public class Hub1 : Hub
    {
        /// <summary>
        /// The hub keeps the most recent connection context so the test can abort that connection
        /// from outside.
        /// </summary>
        public static HubCallerContext last;

        public override Task OnConnectedAsync()
        {
            last = Context;
            // The client's token comes back as the first argument, which shows it travels as the
            // access_token query parameter.
            return Clients.Caller.SendAsync("hello", Context.GetHttpContext().Request.Query["access_token"].ToString(), 7);
        }
    }

    // A hub's invocation reaches onInvocation with its arguments and the token; its close message, onClosed;
    // so does a socket that the server closes after the handshake with no close message.
    [Fact]
    public void InvocationTokenAndClose()
    {
        var (app, local) = MessagingServers.Web(b => b.Services.AddSignalR(), app =>
        {
            app.MapHub<Hub1>("/hub");
            app.Map("/drop", async ctx =>
            {
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                await ws.ReceiveAsync(new byte[256], default);     // the handshake
                // "{}" followed by the 0x1e record separator is an empty, successful SignalR
                // handshake reply.
                await ws.SendAsync(Encoding.UTF8.GetBytes("{}\u001e"), WebSocketMessageType.Text, true, default);
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
            });
        });
        // A three-part token whose middle part is unpadded base64 JSON carrying an exp claim.
        var token = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":4102444800}")).TrimEnd('=') + ".sig";
        var sr = new SOLNOTECSignalR();
        try
        {
            string target = null, closed = null;
            JArray args = null;
            sr.onInvocation = (t, a) => { args = a; target = t; };
            sr.onClosed = why => closed = why;
            sr.Link(local.Replace("ws://", "http://") + "/hub", token);
            sr.Open();
            Assert.True(MessagingServers.Until(() => target != null));
            Assert.Equal("hello", target);
            Assert.Equal(token, (string)args[0]);
            Assert.Equal(7, (int)args[1]);

            Hub1.last.Abort();
            Assert.True(MessagingServers.Until(() => closed != null));
            Assert.StartsWith("closed", closed);

            closed = null;
            // silentSeconds is set to 0 here; the client is then left to notice the server's
            // close.
            var dropped = new SOLNOTECSignalR { silentSeconds = 0, onClosed = why => closed = why };
            dropped.Link(local.Replace("ws://", "http://") + "/drop", token);
            dropped.Open();
            Assert.True(MessagingServers.Until(() => closed != null));
            Assert.False(dropped.isReady);
            dropped.Dispose();
        }
        finally
        {
            sr.Dispose();
            app.StopAsync().GetAwaiter().GetResult();
        }
    }
}
