using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.DaikinOne.Platform;
using SOLNOTEC.SDK.Platform;
using Thermostat;
using Xunit;

/// <summary>The Daikin One driver, from the host's side, against thermostat stand-ins.</summary>
[Collection("console")]
public class DaikinTests
{
    /// <summary>
    /// Shorthand for the action passed to every ApplyConfiguration call below.
    /// </summary>
    private static readonly DataDrivenConfigurationController.ApplyConfigurationAction Create = DataDrivenConfigurationController.ApplyConfigurationAction.Create;

    /// <summary>
    /// Leaves MdnsModel null unless a model is given, so Start opens only the HTTP listener and
    /// advertises nothing; the pairs go through Set before Start, so the first request already sees
    /// them.
    /// </summary>
    internal static ThermostatStandIn thermostat(string address, int port, string serial, string mdnsModel = null, params string[] state)
    {
        var t = new ThermostatStandIn(address, port, serial) { MdnsModel = mdnsModel };
        // Numeric text is stored as a double, so "units=0" replaces the int 1 with 0.0, and
        // "name=Hall" stays a string.
        foreach (var pair in state) t.Set(pair);
        t.Start();
        return t;
    }

    /// <summary>A platform with the settings applied, and its paired devices once the host has configured them.</summary>
    internal static (Platform, ConfigurationItemErrors) start(string ips, double polling = 30)
    {
        var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        // Errors come back keyed by item id, so a refused address shows up under "ipAddresses".
        var errors = platform.ConfigurationController.ApplyConfiguration(Create, "notImplemented", new Dictionary<string, DriverEntityValue?>
        {
            ["ipAddresses"] = new DriverEntityValue(ips), ["pollingSeconds"] = new DriverEntityValue(polling)
        });
        // Callers check the errors themselves, because some tests expect refusals.
        return (platform, errors);
    }

    internal static List<ReflectedAttributeDriverEntity> paired(Platform platform, int count)
    {
        // Fails the test if fewer than count devices have paired within the limit of 20 given to
        // Until.
        Assert.True(MessagingServers.Until(() => platform.PairedDevices.Count >= count, 20), "paired devices");
        var devices = platform.PairedDevices.OrderBy(d => d.ControllerId).ToList();
        foreach (var device in devices)
            configure(device);
        return devices;
    }

    internal static void configure(ReflectedAttributeDriverEntity device)
    {
        // Applies an empty set of values with the Create action to each paired device before its
        // properties are read.
        device.ConfigurationController.ApplyConfiguration(Create, "Start", new Dictionary<string, DriverEntityValue?>());
    }

    /// <summary>
    /// Returns null for a property that is not there yet, so polling lambdas such as
    /// 25d.Equals(value(...)) stay false instead of throwing.
    /// </summary>
    private static object value(ReflectedAttributeDriverEntity device, string name) { return device.PropertyValues.TryGetValue(name, out var v) ? v : null; }

    private static void command(ReflectedAttributeDriverEntity device, string name, object argument)
    {
        // Wraps the argument as the single "value" entry and requires InvokeCommand to return
        // true, even when the thermostat later refuses the POST.
        Assert.True(device.InvokeCommand(name, new Dictionary<string, DriverEntityValue> { ["value"] = new DriverEntityValue(argument) }));
    }

    [Fact]
    public void SettingsFormOffersAddressesPollingScaleAndLearnMore()
    {
        var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        var items = platform.ConfigurationController.Args.Definition.Items;
        Assert.Equal("string", items.Single(i => i.Id == "ipAddresses").Type);
        Assert.Equal("number", items.Single(i => i.Id == "pollingSeconds").Type);
        // The scale choices come in this order: Fahrenheit first, then Celsius.
        Assert.Equal(new[] { "F", "C" }, items.Single(i => i.Id == "tempScale").Choices);
        Assert.Equal("https://im.daikinone.com", items.Single(i => i.Type == "link").DefaultValue);
        platform.Dispose();
    }

    [Fact]
    public void InvalidAddressIsRefusedOnItsFieldAndEmptyMeansMdnsOnly()
    {
        // 300 is outside an IPv4 octet's 0–255 range, so the whole field is refused even though
        // the first address is valid.
        var (platform, errors) = start("127.0.0.1, 300.1.2.3");
        Assert.Equal(SOLNOTEC.SDK.IM.DaikinOne.DEVICE_UNSUPPORTED, errors["ipAddresses"]);
        // Applying an empty address list gives no errors; the device is then left to mDNS.
        Assert.Empty(platform.ConfigurationController.ApplyConfiguration(Create, "notImplemented", new Dictionary<string, DriverEntityValue?> { ["ipAddresses"] = new DriverEntityValue("") }));
        // An address with a port is accepted.
        Assert.Empty(start("127.0.0.9:8081").Item2);
        platform.Dispose();
    }

    [Fact]
    public void AddressesArePairedWithTheirReadingsInCelsiusAndFahrenheit()
    {
        using (var celsius = thermostat("127.0.0.1", 8081, "AB:01"))
        using (var fahrenheit = thermostat("127.0.0.2", 80, "AB:02", null, "units=0", "name=Hall", "tstate=3"))
        {
            var (platform, errors) = start("127.0.0.1 127.0.0.2");
            Assert.Empty(errors);
            var devices = paired(platform, 2);
            // Devices paired by typed address use that address as their ControllerId.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, devices.Select(d => d.ControllerId));
            var c = devices[0];
            var f = devices[1];
            Assert.Equal(("Living Room", "One+ Thermostat", "Daikin One", "3.2.19"), ((string)value(c, "name"), (string)value(c, "model"), (string)value(c, "manufacturer"), (string)value(c, "firmware")));
            // autoSetPoint 22 matches the midpoint of the heat and cool set points, 20 and 24.
            Assert.Equal((21.3, 45d, 20d, 24d, 22d), ((double)value(c, "temperature"), (double)value(c, "humidity"), (double)value(c, "heatSetPoint"), (double)value(c, "coolSetPoint"), (double)value(c, "autoSetPoint")));
            Assert.Equal(new[] { 10, 32, 0.5 }, value(c, "heatRange"));
            Assert.Equal(("Auto", "Circulate", "C"), ((string)value(c, "mode"), (string)value(c, "fanMode"), (string)value(c, "scale")));
            // °C converted to °F: 21.3 gives 70.34, shown as 70.3; 20 gives 68; 24 gives 75.2,
            // shown as 75; auto 22 gives 71.6, shown as 72.
            Assert.Equal(("Hall", 70.3, 68d, 75d, 72d, "F"), ((string)value(f, "name"), (double)value(f, "temperature"), (double)value(f, "heatSetPoint"), (double)value(f, "coolSetPoint"), (double)value(f, "autoSetPoint"), (string)value(f, "scale")));
            // The range in °F: 10 °C is 50 °F; 32 °C is 89.6 °F, but the expected maximum is 89;
            // the step is 1 instead of 0.5.
            Assert.Equal(new[] { 50d, 89, 1 }, value(f, "heatRange"));
            // Reaches the driver's thermostat object through the platform extension to check that
            // tstate 3 maps to cStateHeating.
            Assert.Equal(DaikinOneThermostat.cStateHeating, ((DaikinOneThermostat)((CPLLCSDKPlatformExtension)f).Device).state);
            platform.Dispose();
        }
    }

    [Fact]
    public void MdnsFindsOnlyTheThermostatModelsWithNoAddressTyped()
    {
        // Advertised over mDNS with the model "craig"; its serial holds colons and "-2".
        using (var craig = thermostat("127.0.0.3", 8081, "AB:CD-2:03", "craig", "mode=0"))
        using (var other = thermostat("127.0.0.4", 8081, "AB:CD:04", "other"))
        {
            var (platform, _) = start("");
            var devices = paired(platform, 1);
            // Gives the second advertisement time to be seen, so Single below shows it was ignored
            // and not just late.
            Thread.Sleep(1000);
            // The serial "AB:CD-2:03" is expected to become the ControllerId "ABCD03".
            Assert.Equal("ABCD03", platform.PairedDevices.Single().ControllerId);
            Assert.Equal("Living Room", value(devices[0], "name"));
            Assert.Equal("Off", value(devices[0], "mode"));            // mode 0 is off
            platform.Dispose();
        }
    }

    [Fact]
    public void CommandsReachTheThermostatKeepingTheDeadbandAndRefusalsAreReported()
    {
        // Collects the driver's console lines and still passes each one on to the previous output;
        // the finally block restores it.
        var lines = new ConcurrentQueue<string>();
        var previous = CrestronConsole.output;
        CrestronConsole.output = l => { lines.Enqueue(l); previous?.Invoke(l); };
        try
        {
            using (var t = thermostat("127.0.0.5", 8081, "AB:05"))
            {
                var (platform, _) = start("127.0.0.5");
                var device = paired(platform, 1)[0];
                // Heat 23.5 with deadband 2 pushes cool from 24 to 25.5 in the same POST.
                command(device, "setHeatSetPoint", 23.5);
                // Cool 21 pulls heat down to 21 − 2 = 19.
                command(device, "setCoolSetPoint", 21);
                // Auto 22 sets heat to 22 − 2 = 20 and cool to 22 + 2 = 24.
                command(device, "setAutoSetPoint", 22);
                command(device, "setMode", "Off");
                command(device, "setMode", "Heat");
                command(device, "setFanMode", "On");
                // One POST body per command, in order. Modes map Off to 0 and Heat to 1, and fan
                // On to 2.
                Assert.Equal(new[] { "hspActive=23.5:cspActive=25.5", "hspActive=19:cspActive=21", "hspActive=20:cspActive=24", "mode=0", "mode=1", "fan=2" }, t.Posts);
                // Set stores the POSTed values as doubles, hence 1d.
                Assert.Equal(1d, t.State["mode"]);

                t.DealerAssist = true;
                command(device, "setMode", "Cool");
                t.DealerAssist = false;
                // A 403 refusal is logged with its status and body; Circulate is fan=0.
                t.Refuse = 403;
                command(device, "setFanMode", "Circulate");
                Assert.Contains(lines, l => l.Contains("Living Room rejected") && l.Contains("mode=2"));
                Assert.Contains(lines, l => l.Contains("PostCommand rejected 403 fan=0"));
                // Neither refused POST changed the state, so fan stays at 2 from the earlier On
                // command.
                Assert.Equal(2d, t.State["fan"]);

                int posts = t.Posts.Count;
                platform.Dispose();
                t.Refuse = 0;
                command(device, "setMode", "Cool");
                Assert.Equal(posts, t.Posts.Count);
            }
        }
        finally
        {
            CrestronConsole.output = previous;
        }
    }

    [Fact]
    public void SilentThermostatGoesOfflineAfterMissedPollsBacksOffAndUnloadStopsPolling()
    {
        using (var t = thermostat("127.0.0.6", 8081, "AB:06"))
        {
            var polls = new List<DateTime>();
            t.onConsole = l => { if (l.Contains(" GET /thermostat")) lock (polls) polls.Add(DateTime.UtcNow); };
            int count() { lock (polls) return polls.Count; }
            // Polling every 30 seconds by default.
            var (platform, _) = start("127.0.0.6");
            var device = paired(platform, 1)[0];
            t.Set("tempIndoor=25");
            // Waits up to 40, longer than one 30-second poll interval.
            Assert.True(MessagingServers.Until(() => 25d.Equals(value(device, "temperature")), 40), "a poll shows the new reading");
            t.Silent = true;
            Assert.True(MessagingServers.Until(() => false.Equals(value(device, "online")), 75), "offline after two missed polls");
            int missed = count();
            t.Silent = false;
            Assert.True(MessagingServers.Until(() => true.Equals(value(device, "online")), 75), "back when it answers");
            // The last two silent polls are still about 30 seconds apart (< 45), and the next gap
            // is over 45, matching the doubling to 60.
            lock (polls) Assert.True((polls[missed - 1] - polls[missed - 2]).TotalSeconds < 45 && (polls[missed] - polls[missed - 1]).TotalSeconds > 45, "the interval doubled while none answered");
            platform.Dispose();
            int after = count();
            // 35 seconds is longer than one 30-second interval, so an unchanged count shows that
            // polling stopped.
            Thread.Sleep(35000);
            Assert.Equal(after, count());
        }
    }
}
