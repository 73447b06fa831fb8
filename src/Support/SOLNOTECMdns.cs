/*
 * Finds the instances of a DNS-SD service type on the local network. It multicasts a PTR query
 * twice and collects every answer and additional record that arrives for the given seconds. It
 * then joins the records by name: each PTR gives an instance, its SRV the port and target host,
 * that host's A record the IPv4 address, and its TXT records key=value pairs. Errors go to
 * onException, and Browse returns the list as far as it got.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Makaretu.Dns;

namespace SOLNOTEC.Support
{
  /// <summary>mDNS (DNS-SD) browsing: which services of a type answer on the local network.</summary>
  public class SOLNOTECMdns : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;

    /// <summary>Asks for the instances of a service type ("_http._tcp") and collects the answers for the given seconds.</summary>
    public List<SOLNOTECMdnsService> Browse(string serviceType, int seconds)
    {
      onConsole?.Invoke($"mDNS.Browse: {serviceType} for {seconds}s");
      List<SOLNOTECMdnsService> list = new List<SOLNOTECMdnsService>();
      List<ResourceRecord> records = new List<ResourceRecord>();
      try
      {
        // A bare type such as "_http._tcp" becomes "_http._tcp.local"; one already ending in
        // ".local" is kept as it is.
        DomainName service = new DomainName(serviceType.EndsWith(".local") ? serviceType : serviceType + ".local");
        using (MulticastService mdns = new MulticastService() { UseIpv6 = false })
        {
          mdns.AnswerReceived += (sender, e) =>
          {
            // Answers may arrive on another thread than Browse, so records is locked here and when
            // it is read below.
            lock (records) records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
          };
          mdns.Start();
          mdns.SendQuery(service, DnsClass.IN, DnsType.PTR);
          // The query is sent twice, half a second apart. With seconds at 0 or below, the wait
          // after the second query is still one second.
          Thread.Sleep(500);
          mdns.SendQuery(service, DnsClass.IN, DnsType.PTR);
          Thread.Sleep(Math.Max(1, seconds) * 1000);
          mdns.Stop();
        }

        lock (records)
        {
          // Repeated replies can carry the same PTR record, so PTRs are grouped by instance name
          // and each instance is listed once.
          foreach (PTRRecord ptr in records.OfType<PTRRecord>().Where(r => r.Name == service).GroupBy(r => r.DomainName).Select(g => g.First()))
          {
            SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == ptr.DomainName);
            // Without an SRV record there is no target host to look up, so Address stays empty and
            // Port stays 0.
            ARecord a = srv == null ? null : records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target && r.Address.AddressFamily == AddressFamily.InterNetwork);
            SOLNOTECMdnsService found = new SOLNOTECMdnsService
            {
              Name = ptr.DomainName.ToString(),
              Address = a?.Address.ToString() ?? string.Empty,
              Port = srv?.Port ?? 0
            };
            foreach (string text in records.OfType<TXTRecord>().Where(r => r.Name == ptr.DomainName).SelectMany(r => r.Strings))
            {
              int i = text.IndexOf('=');
              // Entries with no '=' or starting with '=' are skipped. A later entry with the same
              // key, compared ignoring case, overwrites an earlier one.
              if (i > 0) found.Txt[text.Substring(0, i)] = text.Substring(i + 1);
            }
            list.Add(found);
          }
        }
      }
      catch (Exception e)
      {
        onException?.Invoke("Browse", e);
      }
      onConsole?.Invoke($"mDNS.Browse: {list.Count} found");
      return list;
    }

    public void Dispose()
    {
      onConsole?.Invoke("mDNS.Dispose");
    }
  }

  /// <summary>One service instance that answered a browse.</summary>
  public class SOLNOTECMdnsService
  {
    /// <summary>The instance name, e.g. "AB12._http._tcp.local".</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>IPv4 address text, empty when no A record came.</summary>
    public string Address { get; set; } = string.Empty;
    /// <summary>0 when no SRV record came.</summary>
    public int Port { get; set; }
    public Dictionary<string, string> Txt { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  }
}
