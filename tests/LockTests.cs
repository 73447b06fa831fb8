/*
 * Tests for a paired lock and for type definitions registered on it. pairedLock builds a platform
 * and a lock device with hasStop set, pairs it as a Lock and runs the Create configuration step.
 * Both tests start from that setup. The first test drives commands, state updates and named
 * events. The second test builds type definitions from an enum and from typed properties, checks
 * what the entity holds under each reference, and removes one of them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Xunit;

public class LockTests
{
    class TestLock : SOLNOTECLockDevice
    {
        public override void sendLockCommand() { isLocked = true; }
        public override void sendUnlockCommand() { isLocked = false; }
    }

    /// <summary>
    /// The expected values are the camel-cased name "heatCool" for the plain member and "em-heat"
    /// taken from EnumMember.
    /// </summary>
    enum TestMode { HeatCool, [EnumMember(Value = "em-heat")] EmergencyHeat }

    static (CPLLCSDKPlatform, TestLock, CPLLCSDKPairedLock) pairedLock()
    {
        var platform = new CPLLCSDKPlatform(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice { Name = "Test" }, "Test", "Test");
        var device = new TestLock { ID = "L1", Name = "Front door", isAvailable = true, hasStop = true };
        var paired = new CPLLCSDKPairedLock(platform, device, true);
        platform.establishPairedDevice(paired, device, DeviceUxCategory.Lock);
        paired.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "x", new Dictionary<string, DriverEntityValue?>());
        return (platform, device, paired);
    }

    [Fact]
    public void LockShowsStateTakesActionsAndTriggersEventsByName()
    {
        var (platform, device, paired) = pairedLock();
        // The test expects pairing to leave hasStop false, although the device was built with it
        // true.
        Assert.False(device.hasStop);
        // Setup raises the definition exactly once.
        Assert.Equal(1, paired.DefinitionVersion);
        Assert.Equal("unlocked", paired.PropertyValues["lockState"]);

        Assert.True(paired.InvokeCommand("lock"));
        Assert.True(device.isLocked);
        // onUpdate carries the device's isLocked into lockState.
        platform.onUpdate(device);
        Assert.Equal("locked", paired.PropertyValues["lockState"]);
        Assert.True(paired.InvokeCommand("unlock"));
        Assert.False(device.isLocked);

        paired.Trigger("Locked");
        // An unknown event name is expected to be ignored, with no count added for it; Unlocked is
        // expected to be registered with a count of 0.
        paired.Trigger("nobody");
        Assert.Equal(1, paired.EventCounts["Locked"]);
        Assert.Equal(0, paired.EventCounts["Unlocked"]);
        Assert.False(paired.EventCounts.ContainsKey("nobody"));
    }

    [Fact]
    public void TypeDefinitionsFromEnumAndPropertiesRegisterAndRemove()
    {
        var (_, _, paired) = pairedLock();
        var console = new List<string>();

        // Create registers the definition under "lock:Mode"; onConsole collects the trace lines.
        var modes = new SOLNOTECTypeDefinition<string>(paired, "lock:Mode") { onConsole = console.Add };
        modes.AddEnumAvailableValues<TestMode>();
        modes.Create();
        var log = new SOLNOTECTypeDefinition<object>(paired, "lock:Log") { onConsole = console.Add };
        // A LockEvent property becomes a reference to "lock:Event" with no inline type,
        // ICollection<DayOfWeek> becomes an array of strings, and long becomes Integer.
        log.AddProperty<LockEvent>("last");
        log.AddProperty<ICollection<DayOfWeek>>("days");
        log.AddProperty<long>("count");
        log.Create();

        var mode = paired.TypeReferences["lock:Mode"].Definition;
        Assert.Equal(DriverEntityValueType.String, mode.Type);
        Assert.Equal(new[] { "heatCool", "em-heat" }, mode.AvailableValues.Select(v => v.Value));
        var props = paired.TypeReferences["lock:Log"].Definition.Properties;
        Assert.Equal("lock:Event", props["last"].TypeRef);
        Assert.Null(props["last"].Type);
        Assert.Equal(DriverEntityValueType.Array, props["days"].Type.Type);
        Assert.Equal(DriverEntityValueType.String, props["days"].Type.ItemType);
        Assert.Equal(DriverEntityValueType.Integer, props["count"].Type.Type);
        // The trace line prints each value under its own label.
        Assert.Contains("TypeDef{lock:Log}.AddProperty last:Object/Uninitialized typeRef=lock:Event   itemTypeRef=", console);

        // Remove drops only its own reference, so "lock:Log" stays.
        modes.Remove();
        Assert.False(paired.TypeReferences.ContainsKey("lock:Mode"));
        Assert.True(paired.TypeReferences.ContainsKey("lock:Log"));
    }
}
