/*
 * Finds devices by sending SSDP M-SEARCH requests over UDP and collecting the replies for a fixed
 * wait. Search sends the request to the multicast group and to any listed unicast addresses twice,
 * 500 ms apart, then sleeps while the UDP receive callback wraps each reply in a
 * SOLNOTECSsdpDevice, appends it to a shared list and raises onFound. Search therefore blocks its
 * caller for at least 1.5 seconds. SOLNOTECSsdpDevice keeps the sender address and raw reply text
 * and reads each header from that text on demand.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>UDP multicast discovery (239.255.255.250:1900).</summary>
  public class SOLNOTECSsdp : IDisposable
  {
    public const string group = "239.255.255.250";
    public const int port = 1900;
    public const string all = "ssdp:all";

    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<SOLNOTECSsdpDevice> onFound;

    public SOLNOTECSsdp()
    {
    }

    /// <summary>Discover devices answering an M-SEARCH with the given search target for the given seconds.</summary>
    public List<SOLNOTECSsdpDevice> Search(string st = all, int seconds = 3, IEnumerable<string> addresses = null)
    {
      onConsole?.Invoke($"SSDP.Search: {st} for {seconds}s");
      List<SOLNOTECSsdpDevice> list = new List<SOLNOTECSsdpDevice>();
      try
      {
        if (string.IsNullOrEmpty(st)) st = all;
        // Random local port from 49152 to 64999, since the upper bound of Random.Next is
        // exclusive.
        int ephemeral = new Random().Next(49152, 65000);
        // MX is fixed at 3 whatever the seconds argument is.
        string request = $"M-SEARCH * HTTP/1.1\r\nHOST: {group}:{port}\r\nMAN: \"ssdp:discover\"\r\nMX: 3\r\nST: {st}\r\nUSER-AGENT: SOLNOTEC DaikinOne/1.0 SSDP/1.0\r\n\r\n";
        List<IPEndPoint> targets = new List<IPEndPoint>();
        targets.Add(new IPEndPoint(IPAddress.Parse(group), port));
        // Entries that do not parse as IP addresses are skipped; each valid one adds a unicast
        // target on port 1900.
        foreach (string text in addresses ?? new string[0])
          if (IPAddress.TryParse((text ?? "").Trim(), out IPAddress unicast))
            targets.Add(new IPEndPoint(unicast, port));
        // The using block disposes the socket when the wait ends, and replies stop being collected
        // then.
        using (SOLNOTECUdp udp = new SOLNOTECUdp(group, ephemeral, false, false, true, true))
        {
          udp.traceRx = false;
          udp.onConsole = text => onConsole?.Invoke(text);
          udp.onException = (text, e) => onException?.Invoke(text, e);
          udp.onDataString = (ep, text) =>
          {
            SOLNOTECSsdpDevice device = new SOLNOTECSsdpDevice(ep?.Address.ToString(), text);
            // Replies arrive from the receive callback, so the list is locked; nothing removes
            // duplicates, and a device answering both sends appears twice.
            lock (list) list.Add(device);
            // onFound runs from the receive callback, before Search returns.
            onFound?.Invoke(device);
          };
          udp.Start();
          foreach (IPEndPoint target in targets)
            udp.Send(request, target);
          Thread.Sleep(500);
          foreach (IPEndPoint target in targets)
            udp.Send(request, target);
          // A zero or negative wait is raised to 1 second.
          Thread.Sleep(Math.Max(1, seconds) * 1000);
        }
      }
      catch (Exception e)
      {
        // Errors are reported and swallowed, and whatever was collected is still returned.
        onException?.Invoke("Search", e);
      }
      onConsole?.Invoke($"SSDP.Search: {list.Count} found");
      // A copy is returned so later callbacks cannot change the caller's list.
      lock (list) return new List<SOLNOTECSsdpDevice>(list);
    }

    public void Dispose()
    {
      onConsole?.Invoke("SSDP.Dispose");
      // Clears only onFound; a running Search keeps its own socket.
      onFound = null;
    }
  }

  /// <summary>One device that answered a search; exposes the response headers, e.g. LOCATION.</summary>
  public class SOLNOTECSsdpDevice
  {
    private string address;
    private string reply;

    public SOLNOTECSsdpDevice(string address, string reply)
    {
      SetAddress(address);
      SetReply(reply ?? "");
    }

    public string Address
    {
      get => address;
    }
    private void SetAddress(string text) { address = text; }

    public string Reply
    {
      get => reply;
    }
    private void SetReply(string text) { reply = text; }

    public string ST => Header("ST");
    public string USN => Header("USN");
    public string Location => Header("LOCATION");
    public string Server => Header("SERVER");

    /// <summary>Case insensitive response header text, empty if not present.</summary>
    public string Header(string name)
    {
      Match m = Regex.Match(Reply, @"^" + Regex.Escape(name) + @"\s*:\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
      return m.Success ? m.Groups[1].Value.Trim() : "";
    }
  }
}
