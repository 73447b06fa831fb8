/*
 * Acts as a console host for the driver platform. It sets the debug flag, builds the platform, and
 * applies the IP, polling and scale settings taken from the command line. It then reads commands
 * until end of input or "quit". Each paired device the platform reports gets a 1-based number, an
 * empty "Start" configuration and a line of state that is printed again whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.DaikinOne.Platform;
using SOLNOTEC.SDK.Platform;

namespace Host
{
    /// <summary>
    /// The host's part, as Crestron Home plays it: creates the platform, applies the settings given on
    /// the command line, configures each paired HVAC device it is handed, prints its state and takes
    /// typed commands for it.
    ///   Host [ipAddresses] [pollingSeconds] [F|C] [--debug]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Paired devices in pairing order; a device's number is its index plus one, and pair and
        /// the "list" command use the list under its lock.
        /// </summary>
        private static readonly List<ReflectedAttributeDriverEntity> devices = new List<ReflectedAttributeDriverEntity>();

        public static int Main(string[] args)
        {
            // Set before the platform is built, and "--debug" is then dropped so that it can
            // appear anywhere without shifting the positional arguments.
            CPLLCSDKPlatform.debugAtStart = args.Contains("--debug");
            var values = args.Where(a => a != "--debug").ToArray();
            var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Console.WriteLine("Settings: " + string.Join(", ", platform.ConfigurationController.Args.Definition.Items.Select(i => $"{i.Id} ({i.Type})")));
            // Subscribed before the settings are applied, so every definition change from here on,
            // including any raised while applying, reaches pair.
            platform.DefinitionChanged += () => pair(platform);

            // Missing positions fall back to no address, 30 seconds and "F"; a second argument
            // that is not a number makes double.Parse throw.
            var settings = new Dictionary<string, DriverEntityValue?>
            {
                ["ipAddresses"] = new DriverEntityValue(values.Length > 0 ? values[0] : string.Empty),
                ["pollingSeconds"] = new DriverEntityValue(values.Length > 1 ? double.Parse(values[1], CultureInfo.InvariantCulture) : 30d),
                ["tempScale"] = new DriverEntityValue(values.Length > 2 ? values[2] : "F")
            };
            // The refusals come back as field id to text and are only printed; the loop still
            // starts.
            var errors = platform.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "notImplemented", settings);
            foreach (var error in errors)
                Console.WriteLine($"Refused {error.Key}: {error.Value}");

            Console.WriteLine("Commands: list | N mode NAME | N fan NAME | N heat T | N cool T | N auto T | N sync | quit");
            string line;
            // The limit of 3 keeps the rest of the line as one value, so "1 mode Heat Only" gives
            // ["1", "mode", "Heat Only"].
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                run(line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries));
            platform.Dispose();
            return 0;
        }

        private static void pair(ReflectedAttributeDriverEntity platform)
        {
            lock (devices)
            {
                // ToList takes the new devices before any are added, because Add would otherwise
                // change devices while Except still reads it.
                foreach (var device in platform.PairedDevices.Except(devices).ToList())
                {
                    devices.Add(device);
                    // Captured by the handler below, so each device keeps the number it was given
                    // here.
                    int n = devices.Count;
                    device.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "Start", new Dictionary<string, DriverEntityValue?>());
                    device.PropertyChanged += (name, value) => show(n, device);
                    show(n, device);
                }
            }
        }

        private static readonly Dictionary<int, string> shown = new Dictionary<int, string>();

        private static void show(int n, ReflectedAttributeDriverEntity device)
        {
            var p = device.PropertyValues;
            // Missing properties show as "-", and a double[] shows as a range: [60, 90, 1] prints
            // "[60..90 step 1]".
            string text(string name) => p.TryGetValue(name, out var v) ? (v is double[] r ? $"[{r[0]}..{r[1]} step {r[2]}]" : Convert.ToString(v, CultureInfo.InvariantCulture)) : "-";
            string line = $"{n}: {text("name")} ({text("manufacturer")} {text("model")} {text("firmware")}) online={text("online")} " +
                $"mode={text("mode")} fan={text("fanMode")} temp={text("temperature")}°{text("scale")} humidity={text("humidity")} " +
                $"heat={text("heatSetPoint")}{text("heatRange")} cool={text("coolSetPoint")} auto={text("autoSetPoint")}";
            lock (shown)
            {
                // A line is printed only when it differs from the last one printed for that
                // number, so repeated PropertyChanged events stay quiet.
                if (shown.TryGetValue(n, out var last) && last == line) return;
                shown[n] = line;
            }
            Console.WriteLine(line);
        }

        private static readonly Dictionary<string, string> commands = new Dictionary<string, string>
        {
            ["mode"] = "setMode", ["fan"] = "setFanMode", ["heat"] = "setHeatSetPoint", ["cool"] = "setCoolSetPoint", ["auto"] = "setAutoSetPoint", ["sync"] = "sync"
        };

        private static void run(string[] words)
        {
            if (words.Length == 1 && words[0] == "list")
            {
                // Removing each number's last line first makes show print every device even when
                // nothing has changed.
                lock (devices) for (int i = 0; i < devices.Count; i++) { shown.Remove(i + 1); show(i + 1, devices[i]); }
                return;
            }
            // Numbers outside 1..devices.Count and words not in commands give "?"; the command
            // name sent is the mapped one, e.g. "heat" sends "setHeatSetPoint".
            if (words.Length < 2 || !int.TryParse(words[0], out int n) || n < 1 || n > devices.Count || !commands.TryGetValue(words[1], out string command))
            {
                Console.WriteLine("?");
                return;
            }
            var arguments = new Dictionary<string, DriverEntityValue>();
            // The value is passed as text and only when a third word exists, so "2 sync" sends no
            // arguments.
            if (words.Length > 2) arguments["value"] = new DriverEntityValue(words[2]);
            devices[n - 1].InvokeCommand(command, arguments);
        }
    }
}
