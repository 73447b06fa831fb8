/*
 * Stand-in for a Daikin One thermostat, which cannot be had here. It is a device: it serves the
 * thermostat's local HTTP API from its own state (GET / the device record, GET /thermostat, POST
 * /deviceRecord with "k=v:k=v" bodies that change that state; temperatures always in °C, "units"
 * chooses the display: 1 Celsius, else Fahrenheit) and answers mDNS for _http._tcp with TXT
 * serialNumber and model, on the loopback interface only.
 *
 *   dotnet stubs/Thermostat/bin/Debug/net10.0/Thermostat.dll ADDRESS PORT SERIAL [k=v ...]
 *
 * k=v sets a state key (units=0, name=Hall, tempIndoor=19.5) or an option: mdnsModel=ct80,
 * dealerAssist=1, silent=1 (stops answering), refuse=403 (POSTs get that status). The same lines
 * typed on standard input change it while it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Thermostat
{
    public class ThermostatStandIn : IDisposable
    {
        public readonly string Address;
        public readonly int Port;
        public readonly string Serial;

        /// <summary>TXT model sent over mDNS (craig, ct80 and splitcore are thermostats); null: no mDNS.</summary>
        public string MdnsModel = "craig";
        /// <summary>GET /thermostat and POSTs answer dealerAssist: true.</summary>
        public bool DealerAssist;
        /// <summary>Connections are dropped unanswered.</summary>
        public bool Silent;
        /// <summary>Non-zero: POSTs are answered with this HTTP status and change nothing.</summary>
        public int Refuse;

        /// <summary>GET / (the device record).</summary>
        public readonly Dictionary<string, object> Record = new Dictionary<string, object>
        {
            ["apiVersion"] = 1, ["brand"] = "Daikin", ["model"] = "t4h_wall1", ["fwVersion"] = "3.2.19", ["type"] = "thermostat"
        };

        /// <summary>GET /thermostat; "model" is the list of available modes. Temperatures in °C.</summary>
        public readonly Dictionary<string, object> State = new Dictionary<string, object>
        {
            ["name"] = "Living Room", ["units"] = 1, ["model"] = new[] { 1, 2, 3, 4 }, ["mode"] = 3, ["fan"] = 0,
            ["tempIndoor"] = 21.3, ["humIndoor"] = 45, ["hspActive"] = 20, ["cspActive"] = 24, ["deadband"] = 2,
            ["hspMin"] = 10, ["hspMax"] = 32, ["cspMin"] = 10, ["cspMax"] = 32, ["tstate"] = 5, ["fanIsRunning"] = 0
        };

        /// <summary>The bodies POSTed to /deviceRecord, in order.</summary>
        public readonly List<string> Posts = new List<string>();

        public Action<string> onConsole;

        private HttpListener listener;
        private MulticastService mdns;
        private ServiceDiscovery sd;

        public ThermostatStandIn(string address = "127.0.0.1", int port = 8081, string serial = "SN0001")
        {
            Address = address;
            Port = port;
            Serial = serial;
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add($"http://{Address}:{Port}/");
            listener.Start();
            Task.Run(Serve);
            if (MdnsModel == null) return;
            mdns = new MulticastService(nics => nics.Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)) { UseIpv6 = false };
            sd = new ServiceDiscovery(mdns);
            ServiceProfile profile = new ServiceProfile(Serial, "_http._tcp", (ushort)Port, new[] { IPAddress.Parse(Address) });
            profile.AddProperty("serialNumber", Serial);
            profile.AddProperty("model", MdnsModel);
            sd.Advertise(profile);
            mdns.Start();
        }

        public void Stop()
        {
            sd?.Dispose();
            mdns?.Dispose();
            sd = null;
            mdns = null;
            try { listener?.Close(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Sets a state key or an option from "k=v"; numbers are stored as numbers.</summary>
        public void Set(string pair)
        {
            int i = pair.IndexOf('=');
            if (i <= 0) return;
            string key = pair.Substring(0, i).Trim(), text = pair.Substring(i + 1).Trim();
            bool number = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
            switch (key)
            {
                case "mdnsModel": MdnsModel = text; return;
                case "dealerAssist": DealerAssist = value != 0; return;
                case "silent": Silent = value != 0; return;
                case "refuse": Refuse = (int)value; return;
            }
            lock (State) State[key] = number ? value : (object)text;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e) { onConsole?.Invoke($"{Address}:{Port} {e.Message}"); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Trim('/');
            onConsole?.Invoke($"{Address}:{Port} {request.HttpMethod} /{path}");
            if (Silent)
            {
                context.Response.Abort();
                return;
            }
            int status = 200;
            object reply;
            if (request.HttpMethod == "POST" && path == "deviceRecord")
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                onConsole?.Invoke($"{Address}:{Port} body {body}");
                lock (Posts) Posts.Add(body);
                if (Refuse != 0) { status = Refuse; reply = null; }
                else if (DealerAssist) reply = new Dictionary<string, object> { ["dealerAssist"] = true, ["reason"] = "dealer lock" };
                else
                {
                    foreach (string pair in body.Split(':')) Set(pair);
                    reply = new Dictionary<string, object>();
                }
            }
            else if (request.HttpMethod == "GET" && path == "")
                reply = Record;
            else if (request.HttpMethod == "GET" && path == "thermostat")
                lock (State) reply = DealerAssist ? new Dictionary<string, object>(State) { ["dealerAssist"] = true } : new Dictionary<string, object>(State);
            else { status = 404; reply = null; }

            byte[] bytes = Encoding.UTF8.GetBytes(reply == null ? "" : JsonSerializer.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Thermostat ADDRESS PORT SERIAL [k=v ...]");
                return;
            }
            ThermostatStandIn thermostat = new ThermostatStandIn(args[0], int.Parse(args[1]), args[2]) { onConsole = Console.WriteLine };
            foreach (string pair in args.Skip(3)) thermostat.Set(pair);
            thermostat.Start();
            Console.WriteLine($"Thermostat {thermostat.Serial} on http://{thermostat.Address}:{thermostat.Port}/ (mDNS model {thermostat.MdnsModel}); type k=v to change it");
            string line;
            while ((line = Console.ReadLine()) != null)
                thermostat.Set(line);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
