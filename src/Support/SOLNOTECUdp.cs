using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>UDP socket on a local port, joined to a multicast group; sends text to the group or any endpoint and raises what it receives.</summary>
  public class SOLNOTECUdp : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<IPEndPoint, string> onDataString;
    public bool traceRx;

    private readonly IPAddress group;
    private readonly int localPort;
    private UdpClient udp;

    /// <param name="group">multicast group address</param>
    /// <param name="localPort">local port that is bound; replies come back to it</param>
    /// <param name="exclusive">bind the port for this socket only</param>
    /// <param name="broadcast">allow sending to broadcast addresses</param>
    /// <param name="reuse">share the port with other sockets</param>
    /// <param name="join">join the multicast group</param>
    public SOLNOTECUdp(string group, int localPort, bool exclusive, bool broadcast, bool reuse, bool join)
    {
      this.group = join ? IPAddress.Parse(group) : null;
      this.localPort = localPort;
      udp = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = exclusive, EnableBroadcast = broadcast };
      udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuse);
    }

    /// <summary>Bind the local port, join the group and receive on a background thread.</summary>
    public void Start()
    {
      onConsole?.Invoke($"UDP.Start: port {localPort}");
      try
      {
        UdpClient client = udp ?? throw new ObjectDisposedException(nameof(SOLNOTECUdp));
        client.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
        if (group != null) client.JoinMulticastGroup(group);
        new Thread(() => Receive(client)) { IsBackground = true, Name = $"SOLNOTECUdp({localPort})" }.Start();
      }
      catch (Exception e)
      {
        onException?.Invoke("UDP.Start", e);
      }
    }

    public void Send(string text, IPEndPoint target)
    {
      onConsole?.Invoke($"UDP.Send: {target}");
      try
      {
        UdpClient client = udp ?? throw new ObjectDisposedException(nameof(SOLNOTECUdp));
        byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
        client.Send(bytes, bytes.Length, target);
      }
      catch (Exception e)
      {
        onException?.Invoke("UDP.Send", e);
      }
    }

    private void Receive(UdpClient client)
    {
      try
      {
        while (true)
        {
          IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
          byte[] bytes = client.Receive(ref from);
          if (udp != client) break; // closed by Dispose
          string text = Encoding.UTF8.GetString(bytes);
          if (traceRx) onConsole?.Invoke($"UDP.Rx {from}: {text}");
          try { onDataString?.Invoke(from, text); }
          catch (Exception e) { onException?.Invoke("UDP.onDataString", e); }
        }
      }
      catch (Exception e)
      {
        if (udp == client) onException?.Invoke("UDP.Receive", e);
      }
    }

    /// <summary>IPv4 addresses of the interfaces that are up; loopback ones only when asked.</summary>
    public static List<UnicastIPAddressInformation> localAddresses(bool loopback, Action<string> onConsole, Action<string, Exception> onException)
    {
      onConsole?.Invoke("UDP.localAddresses");
      List<UnicastIPAddressInformation> list = new List<UnicastIPAddressInformation>();
      try
      {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
          if (nic.OperationalStatus == OperationalStatus.Up && (loopback || nic.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
              if (info.Address.AddressFamily == AddressFamily.InterNetwork && (loopback || !IPAddress.IsLoopback(info.Address)))
                list.Add(info);
      }
      catch (Exception e)
      {
        onException?.Invoke("UDP.localAddresses", e);
      }
      return list;
    }

    public void Dispose()
    {
      onConsole?.Invoke("UDP.Dispose");
      UdpClient client = udp;
      udp = null;
      try { client?.Close(); }
      catch { }
    }
  }
}
