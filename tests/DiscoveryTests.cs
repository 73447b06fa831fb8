using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

// SSDP, SDDP and broadcast; multicast and broadcast are sent only inside stubs/isolated.
public class DiscoveryTests
{
    /// <summary>
    /// Fails the test instead of skipping it when the variable is missing.
    /// </summary>
    static void Isolated() => Assert.True(Environment.GetEnvironmentVariable("SOLNOTEC_ISOLATED") == "1", "run inside stubs/isolated");

    // A device on lo: answers each datagram it receives with the replies of answer().
    static UdpClient Responder(IPAddress bind, int port, bool join, Func<string, string[]> answer)
    {
        var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(bind, port));
        if (join) udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Receive fills in the sender, so every reply goes back to the endpoint that
                    // asked.
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    foreach (string reply in answer(Encoding.UTF8.GetString(udp.Receive(ref from))))
                        udp.Send(Encoding.UTF8.GetBytes(reply), Encoding.UTF8.GetByteCount(reply), from);
                }
            }
            catch { } // closed by the test
        }) { IsBackground = true }.Start();
        return udp;
    }

    static Func<string, string[]> Ssdp(string st, string usn) => request =>
    {
        // Reads the ST header's value from any line of the request; an empty string if there is
        // none.
        string want = Regex.Match(request, @"^ST:\s*(.*?)\s*$", RegexOptions.Multiline).Groups[1].Value;
        // Answers only an M-SEARCH asking for this target or for SOLNOTECSsdp.all; any other
        // request gets an empty array, so nothing is sent.
        return request.StartsWith("M-SEARCH") && (want == st || want == SOLNOTECSsdp.all)
            ? new[] { $"HTTP/1.1 200 OK\r\nST: {st}\r\nUSN: {usn}\r\nLOCATION: http://127.0.0.1:8080/d.xml\r\nSERVER: Linux UPnP/1.0 T/1\r\n\r\n" }
            : new string[0];
    };

    [Fact]
    public void SsdpSearchAsksGroupAndGivenAddresses()
    {
        Isolated();
        const string st = "urn:schemas-upnp-org:device:Thermostat:1";
        using var group = Responder(IPAddress.Any, SOLNOTECSsdp.port, true, Ssdp(st, "uuid:group"));
        using var direct = Responder(IPAddress.Parse("127.0.0.2"), SOLNOTECSsdp.port, false, Ssdp(st, "uuid:direct"));
        var found = new List<SOLNOTECSsdpDevice>();
        using var ssdp = new SOLNOTECSsdp { onFound = d => { lock (found) found.Add(d); } };

        var list = ssdp.Search(st, 1, new[] { "127.0.0.2" });

        // Keyed by USN, so the checks hold however many replies each responder sent.
        var byUsn = list.GroupBy(d => d.USN).ToDictionary(g => g.Key, g => g.First());
        Assert.Equal(new[] { "uuid:direct", "uuid:group" }, byUsn.Keys.OrderBy(k => k));
        Assert.Equal("127.0.0.2", byUsn["uuid:direct"].Address);
        var device = byUsn["uuid:group"];
        Assert.Equal((st, "http://127.0.0.1:8080/d.xml", "Linux UPnP/1.0 T/1"), (device.ST, device.Location, device.Server));
        // onFound is called once for each device in the returned list.
        lock (found) Assert.Equal(list.Count, found.Count);
        // Both responders stay silent for another target, so the search returns nothing.
        Assert.Empty(ssdp.Search("urn:other", 1));
    }

    [Fact]
    public void SddpSearchKeepsRepliesWithMatch()
    {
        Isolated();
        // Sends two replies to each SDDP search: a Daikin thermostat and a light.
        using var devices = Responder(IPAddress.Any, SOLNOTECSddp.port, true, request => request.StartsWith("SDDP M-SEARCH") ? new[]
        {
            "SDDP/1.0 200 OK\r\nX-CLIENT-ADDR: 127.0.0.1\r\nPrimary-Proxy: thermostat\r\nDevice-Type: daikin:thermostat\r\nDevice-Man: Daikin\r\nDevice-Model: ONE+\r\nDevice-Driver: daikin_one.c4z\r\n",
            "SDDP/1.0 200 OK\r\nX-CLIENT-ADDR: 127.0.0.1\r\nPrimary-Proxy: light\r\nDevice-Type: acme:light\r\n",
        } : new string[0]);
        using var sddp = new SOLNOTECSddp();

        // Only replies matching "daikin" are kept, so every entry must be the thermostat; NotEmpty
        // stops Assert.All from passing on an empty list.
        var list = sddp.Search("daikin", 1);

        Assert.NotEmpty(list);
        Assert.All(list, d => Assert.Equal(("daikin:thermostat", "Daikin", "ONE+", "daikin_one.c4z", "127.0.0.1", "thermostat"),
            (d.Type, d.Manufacturer, d.Model, d.Driver, d.Host, d.PrimaryProxy)));
    }

    [Fact]
    public void BroadcastArrivesUntilListenerStops()
    {
        Isolated();
        var got = new List<(IPEndPoint from, string text)>();
        // The listener and the sender share port 47808.
        using var listener = new SOLNOTECBroadcastListener(47808) { onMessageReceivedFrom = (ep, m) => { lock (got) got.Add((ep, m)); } };
        using var sender = new SOLNOTECBroadcast(47808);
        listener.Start();

        sender.Send("hello");

        // Waits up to 2000 ms for exactly one message.
        Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count == 1; }, 2000));
        Assert.Equal("hello", got[0].text);
        // The sender's endpoint comes with the message, including a real source port.
        Assert.NotEqual(0, got[0].from.Port);
        listener.Stop();
        Assert.False(listener.IsRunning);
        // Sent after Stop; the 300 ms wait gives a late delivery time to show up, and there must
        // still be only one message.
        sender.Send("late");
        Thread.Sleep(300);
        lock (got) Assert.Single(got);
    }
}
