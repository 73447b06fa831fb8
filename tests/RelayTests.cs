/*
 * Each test builds a relay that only counts its calls, pairs it with one paired extension (outlet,
 * switch, input boolean, person or zone) on a test platform, and applies one configuration pass.
 * It then invokes commands, calls Update and checks the pushed properties, the per-text event
 * counts and the relay's open, close and poll counts. The pair helper must run first, because it
 * establishes the device and asserts that the pass returned no errors and set DefinitionVersion to
 * 1. The outlet's auto action runs on real time, so that test polls the relay's counters instead
 * of calling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Configuration;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Xunit;

/// <summary>Relay devices (input boolean, outlet, person, switch, zone) through the host stand-in.</summary>
public class RelayTests
{
    class Relay : SOLNOTECRelayDevice
    {
        /// <summary>
        /// These counters are how a test sees which device calls the paired extension made. Open
        /// sets isOn to false and close sets it to true, so "open" means off.
        /// </summary>
        public int polls, opens, closes;
        public override void open() { opens++; isOn = false; }
        public override void close() { closes++; isOn = true; }
        public override void pollingUpdate() { polls++; }
    }

    /// <summary>A platform whose relays may also be shown as lights when <c>light</c>.</summary>
    class TestPlatform : CPLLCSDKPlatform
    {
        private readonly bool light;
        public TestPlatform(bool light = false)
            : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "Test", "Test") { this.light = light; }
        /// <summary>
        /// When this returns true, outlets and switches also push Polling.lightOn, and a switch
        /// offers one more configuration field than it does on a platform that returns false.
        /// </summary>
        public override bool relaysAsLights() { return light; }
    }

    static Relay relay(bool on = false, bool polls = false)
    {
        // A polling relay gets ID "r2" and a quiet one "r1", so the two relays paired on one
        // platform in the polling test have distinct IDs.
        return new Relay { ID = polls ? "r2" : "r1", Name = "Relay", isAvailable = true, isOn = on, hasPolling = polls };
    }

    /// <summary>Pairs the device as the platform does, then applies one configuration pass as the host does.</summary>
    static T pair<T>(T paired, CPLLCSDKPlatform platform, Relay device, params (string id, object value)[] values) where T : CPLLCSDKPlatformExtension
    {
        platform.establishPairedDevice(paired, device, paired.UxCategory);
        // Each (id, value) becomes a nullable DriverEntityValue keyed by field id. ToDictionary
        // throws on a repeated id, and no values gives an empty dictionary.
        var applied = values.ToDictionary(v => v.id, v => (DriverEntityValue?)new DriverEntityValue(v.value));
        // An empty error collection from the Create pass means every supplied value was accepted.
        Assert.Empty(paired.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "x", applied));
        Assert.Equal(1, paired.DefinitionVersion);
        return paired;
    }

    static bool offers(CPLLCSDKPlatformExtension paired, string field)
    {
        // A field counts as offered only if the current configuration definition contains an item
        // with that id.
        return paired.ConfigurationController.Args.Definition.Items.Any(i => i.Id == field);
    }

    static object prop(CPLLCSDKPlatformExtension paired, string name)
    {
        // Returns null for a property that was never pushed, so an assertion against null also
        // catches a missing property.
        return paired.PropertyValues.TryGetValue(name, out object value) ? value : null;
    }

    [Fact]
    public void OutletSwitchesShowsRaisesEventsRunsAutoAndTakesAsLight()
    {
        var platform = new TestPlatform(light: true);
        var device = relay();
        var outlet = pair(new CPLLCSDKPairedOutlet(platform, device), platform, device,
            (SOLNOTECNodeS.actAutoS, 1.0), (SOLNOTECNodeS.stateId, true));
        Assert.True(offers(outlet, SOLNOTECNodeS.stateId));
        Assert.Equal(SOLNOTECNodeS.textOpen, prop(outlet, "state"));
        Assert.Equal(SOLNOTECNodeS.statOpen, prop(outlet, "icon"));
        Assert.Equal(true, prop(outlet, SOLNOTECNodeS.stateId));
        // The relay starts off, so on this light-capable platform lightOn is pushed as false.
        Assert.Equal(false, prop(outlet, Polling.lightOn));

        // The close text doubles as the command name. InvokeCommand returns true because a handler
        // exists.
        Assert.True(outlet.InvokeCommand(SOLNOTECNodeS.textClose));
        outlet.Update();
        Assert.Equal(1, device.closes);
        Assert.Equal(SOLNOTECNodeS.textClose, prop(outlet, "state"));
        Assert.Equal(SOLNOTECNodeS.statClose, prop(outlet, "icon"));
        // EventCounts is keyed by the state text, so one close makes the close entry 1.
        Assert.Equal(1, outlet.EventCounts[SOLNOTECNodeS.textClose]);
        Assert.Equal(true, prop(outlet, Polling.lightOn));

        // defAuto (open) after the configured second in the closed state.
        for (int i = 0; i < 50 && device.opens == 0; i++) Thread.Sleep(100);
        // The loop above waits at most 50 × 100 ms = 5 s for the one-second auto open.
        Assert.Equal(1, device.opens);
        outlet.Update();
        Assert.Equal(1, outlet.EventCounts[SOLNOTECNodeS.textOpen]);
        outlet.Dispose();
    }

    [Fact]
    public void SwitchSwitchesAndShowsItsLightViewWhenTheAsLightFieldIsSet()
    {
        // Builds a throwaway switch on the given platform only to list the ids of its
        // configuration fields.
        IEnumerable<string> fields(TestPlatform on) => new CPLLCSDKPairedSwitch(on, relay()).ConfigurationController.Args.Definition.Items.Select(i => i.Id);
        var platform = new TestPlatform(light: true);
        var device = relay(on: true);
        // Only one field id differs between the light-capable and plain platforms. Single fails if
        // there are none or several, and that field is the as-light option.
        var asLight = fields(platform).Except(fields(new TestPlatform())).Single();
        var sw = pair(new CPLLCSDKPairedSwitch(platform, device), platform, device, (asLight, true));
        Assert.Equal(SOLNOTECNodeS.textClose, prop(sw, "state"));
        Assert.Equal(true, prop(sw, Polling.lightOn));

        Assert.True(sw.InvokeCommand(SOLNOTECNodeS.textOpen));
        sw.Update();
        Assert.Equal(SOLNOTECNodeS.textOpen, prop(sw, "state"));
        Assert.Equal(1, sw.EventCounts[SOLNOTECNodeS.textOpen]);
        Assert.Equal(false, prop(sw, Polling.lightOn));

        // The click option is on by default: a tile click toggles the relay.
        Assert.True(sw.InvokeCommand(CPLLCSDKDevice.click));
        Assert.Equal(1, device.closes);
        sw.Dispose();
    }

    [Fact]
    public void InputBooleanIsASensorTileWithActionsAndAuto()
    {
        var platform = new TestPlatform();
        var device = relay(on: true);
        var input = pair(new CPLLCSDKPairedInputBoolean(platform, device), platform, device);
        Assert.Equal(DeviceUxCategory.Sensor, input.UxCategory);
        Assert.Equal("INPUT BOOLEAN", prop(input, "title"));
        Assert.True(offers(input, SOLNOTECNodeS.actAutoM) && offers(input, SOLNOTECNodeS.actAutoS));
        Assert.Equal("LABEL", prop(input, "icon"));

        // The input boolean takes the upper-case "OPEN" and "CLOSE" commands, and opening switches
        // its icon from LABEL to CHECK.
        Assert.True(input.InvokeCommand("OPEN"));
        input.Update();
        Assert.Equal(1, device.opens);
        Assert.Equal("CHECK", prop(input, "icon"));
        Assert.True(input.InvokeCommand("CLOSE"));
        Assert.Equal(1, device.closes);
    }

    [Fact]
    public void PersonShowsPresenceWithEventsAndNoActions()
    {
        var platform = new TestPlatform();
        var device = relay(on: true);
        var person = pair(new CPLLCSDKPairedPerson(platform, device), platform, device);
        Assert.Equal("present", prop(person, "icon"));
        Assert.Equal(person.Settings.textClose, prop(person, "state"));
        Assert.Equal("person", prop(person, "ui"));
        // A person registers no open or close handlers, so InvokeCommand returns false. Click is
        // handled, but it calls neither open nor close on the relay.
        Assert.False(person.InvokeCommand(SOLNOTECNodeS.textOpen));
        Assert.False(person.InvokeCommand(SOLNOTECNodeS.textClose));
        Assert.True(person.InvokeCommand(CPLLCSDKDevice.click));
        Assert.Equal(0, device.opens + device.closes);

        // The change comes from the device side; Update reads isOn and raises the open-text event
        // once.
        device.isOn = false;
        person.Update();
        Assert.Equal("absent", prop(person, "icon"));
        Assert.Equal(person.Settings.textOpen, prop(person, "state"));
        Assert.Equal(1, person.EventCounts[person.Settings.textOpen]);
    }

    [Fact]
    public void ZoneShowsItsTextsWithEventsAndNoActions()
    {
        var platform = new TestPlatform();
        var device = relay();
        var zone = pair(new CPLLCSDKPairedZone(platform, device), platform, device);
        Assert.Equal(DeviceUxCategory.Sensor, zone.UxCategory);
        Assert.Equal(zone.Settings.textOpen, prop(zone, "state"));
        // Click is the zone's only command handler.
        Assert.Equal(new[] { CPLLCSDKDevice.click }, zone.CommandHandlers.Keys.ToArray());

        device.isOn = true;
        zone.Update();
        Assert.Equal(zone.Settings.textClose, prop(zone, "state"));
        Assert.Equal(zone.Settings.iconClose, prop(zone, "icon"));
        Assert.Equal(zone.Settings.uiCloseFeedback, prop(zone, "ui"));
        Assert.Equal(1, zone.EventCounts[zone.Settings.textClose]);
        // Only the change to closed counts. The open state the zone started in gives an entry of
        // 0.
        Assert.Equal(0, zone.EventCounts[zone.Settings.textOpen]);
    }

    [Fact]
    public void OnlyAPollingDeviceIsPolledOnceAfterACompletePassAndOffersThePollingPrompt()
    {
        var platform = new TestPlatform();
        var polling = relay(polls: true);
        var quiet = relay();
        var a = pair(new CPLLCSDKPairedOutlet(platform, polling), platform, polling);
        var b = pair(new CPLLCSDKPairedOutlet(platform, quiet), platform, quiet);
        // Pairing alone leads to exactly one poll of the polling relay and none of the quiet one,
        // and only the polling device offers the polling field.
        Assert.Equal(1, polling.polls);
        Assert.Equal(0, quiet.polls);
        Assert.True(offers(a, CPLLCSDKDevice.polling));
        Assert.False(offers(b, CPLLCSDKDevice.polling));
    }
}
