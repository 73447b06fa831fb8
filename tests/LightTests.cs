/*
 * Tests for paired lights, relay lists and interlocked button lists, built on small device
 * subclasses whose actions only set or record state. Each test builds a bare platform, pairs a
 * device and runs the Create configuration step, after which the tests expect the entity's
 * properties to be filled. The tests then run commands by name and check both the device fields
 * and the entity's PropertyValues. Update, sync and refreshNames are called explicitly wherever a
 * change on the device has to show on the entity.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;

// Lights (native and relay as light), relay lists and interlocked button lists.
public class LightTests
{
    /// <summary>
    /// setOn changes isOn, while setLevel only records the value, so the test can see what the
    /// paired light sent.
    /// </summary>
    class TestLight : SOLNOTECLightDevice
    {
        public int sentLevel;
        public override void setOn(bool on) { isOn = on; }
        public override void setLevel(int value) { sentLevel = value; }
    }

    /// <summary>
    /// Opening a relay means off and closing it means on, which is how the relay list maps isOn to
    /// the state names.
    /// </summary>
    class TestRelay : SOLNOTECRelayDevice
    {
        public override void open() { isOn = false; }
        public override void close() { isOn = true; }
    }

    class TestButtons : SOLNOTECListButtonsDevice
    {
        public string pressed;
        public override void press(int index, string item) { pressed = item; }
    }

    /// <summary>
    /// The extension is its own Entity, so the commands and properties that the interlock list
    /// registers land on the owner itself.
    /// </summary>
    class Owner : CPLLCSDKPlatformExtension
    {
        public Owner(CPLLCSDKPlatform platform) : base(platform, "modes") { Entity = this; }
    }

    static CPLLCSDKPlatform platform() =>
        new CPLLCSDKPlatform(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice { ID = "p" }, "Test", "Test");

    /// <summary>
    /// Runs the Create step with step id "x" and no values.
    /// </summary>
    static void apply(ReflectedAttributeDriverEntity entity) =>
        entity.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "x", new Dictionary<string, DriverEntityValue?>());

    /// <summary>
    /// Commands take their argument under the key "value".
    /// </summary>
    static Dictionary<string, DriverEntityValue> value(object v) => new Dictionary<string, DriverEntityValue> { ["value"] = new DriverEntityValue(v) };

    [Fact]
    public void Light_shows_its_state_is_unlicensed_and_a_relay_light_follows_its_relay()
    {
        var p = platform();
        // A light that does not poll is initialised too.
        var light = new TestLight { ID = "l1", Name = "Lamp", isOn = true, isAvailable = true, isDimmable = true, isColor = true, isCCT = true, level = 40, color = "#FF8000", cct = 2700 };
        var paired = new CPLLCSDKPairedLight(p, light);
        p.establishPairedDevice(paired, light, DeviceUxCategory.Light);
        apply(paired);
        Assert.Equal(true, paired.PropertyValues["on"]);
        Assert.Equal(40, paired.PropertyValues["level"]);
        Assert.Equal("#FF8000", paired.PropertyValues["color"]);
        Assert.Equal(2700, paired.PropertyValues["cct"]);
        Assert.Equal(false, paired.PropertyValues["LIGHT_LICENSED"]);
        Assert.True(paired.InvokeCommand("setLevel", value(70)));
        Assert.Equal(70, light.sentLevel);
        light.isOn = false;
        // After the device turns itself off, the test expects Update to leave the shown "on" at
        // true.
        paired.Update();
        Assert.Equal(true, paired.PropertyValues["on"]);

        var relay = new TestRelay { ID = "r1", Name = "Porch", isOn = true, isAvailable = true };
        var relayLight = new SOLNOTECRelayAsLight(relay);
        var pairedRelay = new CPLLCSDKPairedLight(p, relayLight);
        p.establishPairedDevice(pairedRelay, relayLight, DeviceUxCategory.Light);
        apply(pairedRelay);
        Assert.Equal(true, pairedRelay.PropertyValues["on"]);
        // A relay as a light is not dimmable, so no level property exists.
        Assert.False(pairedRelay.PropertyValues.ContainsKey("level"));
        Assert.True(pairedRelay.InvokeCommand("setOn", value(false)));
        Assert.False(relay.isOn);
        relay.isOn = true;
        // sync copies the relay's isOn into the light.
        relayLight.sync();
        Assert.True(relayLight.isOn);
    }

    [Fact]
    public void Relay_list_shows_and_switches_each_slot_and_renames_raise_the_definition()
    {
        var p = platform();
        var device = new SOLNOTECBaseDevice { ID = "list", Name = "Relays", isAvailable = true };
        var paired = new CPLLCSDKPairedListRelays(p, device);
        var pump = new TestRelay { ID = "r1", Name = "Pump", isOn = true };
        var gate = new TestRelay { ID = "r2", Name = "Gate" };
        paired.setRelay(1, pump);
        paired.setRelay(2, gate);
        p.establishPairedDevice(paired, device, DeviceUxCategory.Other);
        // Version taken before the attribute request, to show that the request leaves it
        // unchanged.
        int requested = paired.DefinitionVersion;
        // The Request.Attributes step is given null values and is expected to answer null.
        Assert.Null(paired.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "Request.Attributes", null));
        Assert.Equal(requested, paired.DefinitionVersion);   // the attribute request sets nothing up
        apply(paired);
        Assert.Equal("Pump", paired.PropertyValues["name1"]);
        // Slots are numbered from 1; pump (isOn true) shows "CLOSE" and gate (isOn false) shows
        // "OPEN".
        Assert.Equal("CLOSE", paired.PropertyValues["state1"]);
        Assert.Equal("OPEN", paired.PropertyValues["state2"]);
        // Command names are the action followed by the slot number: "OPEN1" opens the pump.
        Assert.True(paired.InvokeCommand("OPEN1"));
        Assert.False(pump.isOn);
        // The shown state changes only after Update: "CLOSE" becomes "OPEN".
        paired.Update();
        Assert.Equal("OPEN", paired.PropertyValues["state1"]);

        int version = paired.DefinitionVersion;
        Assert.True(paired.setDeviceName(1, "Pool pump"));
        paired.refreshNames();
        Assert.Equal("Pool pump", paired.PropertyValues["name1"]);
        // One rename and one refreshNames raise the definition exactly once.
        Assert.Equal(version + 1, paired.DefinitionVersion);
    }

    [Fact]
    public void Interlocked_list_keeps_one_item_active()
    {
        var owner = new Owner(platform());
        var device = new TestButtons { Name = "Modes" };
        device.Items.AddRange(new[] { "Heat", "Cool", "Auto" });
        // Items are registered under the prefix "Mode" with 3 slots; nothing is current before a
        // press.
        var list = new CPLLCSDKDeviceListInterlock(owner, device, "Mode", 3);
        Assert.Equal(string.Empty, list.Current);

        // Command names are the prefix plus 100 plus the index: Mode101 is index 1, "Cool".
        Assert.True(owner.InvokeCommand("Mode101"));
        Assert.Equal("Cool", device.pressed);
        Assert.Equal("Cool", list.Current);
        // Only the pressed item is active; the other two are false.
        Assert.Equal(new object[] { false, true, false }, new[] { owner.PropertyValues["Mode100.active"], owner.PropertyValues["Mode101.active"], owner.PropertyValues["Mode102.active"] });

        // Choosing by item name moves the active flag to index 2 and clears the others.
        list.setMode("Auto");
        Assert.Equal("Auto", list.Current);
        Assert.Equal(new object[] { false, false, true }, new[] { owner.PropertyValues["Mode100.active"], owner.PropertyValues["Mode101.active"], owner.PropertyValues["Mode102.active"] });
    }
}
