/*
 * These tests pair tri-state and cover devices as shades, each on a fresh platform, with a
 * configuration pass that sets the auto delay. They then invoke commands, set device state
 * directly, call Update, and check the state, icon, ui and position properties, the registered
 * command handlers and the device's recorded calls. Without native mode, or with a device that is
 * not a cover, the command names are the text constants. A native cover uses "open", "close",
 * "stop" and "setPosition" instead. Shades are declared with using var so they are disposed when
 * each test ends.
 */
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Xunit;

public class ShadeTests
{
    class Gate : SOLNOTECTriStateDevice
    {
        public readonly List<string> sent = new List<string>();
        /// <summary>
        /// Each call sets the state that motion would report, so the shade then shows busy or stop
        /// text.
        /// </summary>
        public override void open() { lock (sent) sent.Add("open"); state = SOLNOTECTriState.Opening; }
        public override void close() { lock (sent) sent.Add("close"); state = SOLNOTECTriState.Closing; }
        public override void stop() { lock (sent) sent.Add("stop"); state = SOLNOTECTriState.Stopped; }
    }

    class Cover : SOLNOTECCoverDevice
    {
        public readonly List<string> sent = new List<string>();
        public override void open() { sent.Add("open"); }
        public override void close() { sent.Add("close"); }
        public override void stop() { sent.Add("stop"); }
        /// <summary>
        /// Records the requested position, so a setPosition of 70.0 is recorded as "position 70".
        /// </summary>
        public override void setPosition(int value) { sent.Add("position " + value); }
        public override void executeFavorite() { sent.Add("favorite"); }
        public override void saveFavorite() { sent.Add("save"); }
    }

    static CPLLCSDKPairedShade pair(SOLNOTECTriStateDevice device, bool native = false, bool position = false, int autoSeconds = 0)
    {
        // ID and Name are both "shade1"; the device is marked available before pairing.
        device.ID = device.Name = "shade1";
        device.isAvailable = true;
        var platform = new CPLLCSDKPlatform(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "Test", "Test");
        // The native and position flags are passed straight to the shade constructor.
        var shade = new CPLLCSDKPairedShade(platform, device, true, native, position);
        platform.establishPairedDevice(shade, device, DeviceUxCategory.Shade);
        apply(shade, autoSeconds);
        return shade;
    }

    static ConfigurationItemErrors apply(CPLLCSDKPairedShade shade, int autoSeconds = 0)
    {
        // Only actAutoS is set, as a double. It defaults to 0 seconds.
        var values = new Dictionary<string, DriverEntityValue?> { [SOLNOTECNodeS.actAutoS] = new DriverEntityValue((double)autoSeconds) };
        // The errors are returned rather than asserted, and apply can run again on a paired shade
        // to start a new pass.
        return shade.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "x", values);
    }

    [Fact]
    public void TriStateShadeShowsItsStatesTakesItsActionsAndClosesByItself()
    {
        var gate = new Gate { hasStop = true, state = SOLNOTECTriState.Closed };
        using var shade = pair(gate, autoSeconds: 1);
        Assert.True(shade.DefinitionVersion > 0);
        Assert.Equal(SOLNOTECNodeS.textClose, shade.PropertyValues["state"]);

        Assert.True(shade.InvokeCommand(SOLNOTECNodeS.textOpen));
        shade.Update();
        // A shade in the Opening state shows the busy text.
        Assert.Equal(SOLNOTECNodeS.textBusy, shade.PropertyValues["state"]);
        Assert.True(shade.InvokeCommand(SOLNOTECNodeS.textStop));
        shade.Update();
        Assert.Equal(SOLNOTECNodeS.textStop, shade.PropertyValues["state"]);
        Assert.Equal(SOLNOTECNodeS.statStop, shade.PropertyValues["icon"]);

        // Setting the state directly acts as the end of motion; Update then pushes the open text
        // and the actOpen ui.
        gate.state = SOLNOTECTriState.Open;
        shade.Update();
        Assert.Equal(SOLNOTECNodeS.textOpen, shade.PropertyValues["state"]);
        Assert.Equal(SOLNOTECNodeS.actOpen, shade.PropertyValues["ui"]);
        // The auto action (close by default) after the configured second.
        Assert.True(MessagingServers.Until(() => gate.state == SOLNOTECTriState.Closing, 4));
        // Open and stop came from commands; close came from the one-second auto action.
        Assert.Equal(new[] { "open", "stop", "close" }, gate.sent);
    }

    [Fact]
    public void CoverGetsFavoriteAndSaveActionsAndPlainDeviceDoesNot()
    {
        var cover = new Cover { hasFavorite = true, hasSaveFavorite = true, state = SOLNOTECTriState.Open };
        using var shade = pair(cover);
        Assert.True(shade.InvokeCommand(SOLNOTECNodeS.favAct));
        Assert.True(shade.InvokeCommand(SOLNOTECNodeS.saveAct));
        Assert.Equal(new[] { "favorite", "save" }, cover.sent);

        // A cover that lost its favourite loses the action at the next pass.
        cover.hasFavorite = false;
        // The second pass reads hasFavorite again and drops the favorite action. The save action
        // stays because hasSaveFavorite is unchanged.
        apply(shade);
        Assert.False(shade.CommandHandlers.ContainsKey(SOLNOTECNodeS.favAct));
        Assert.True(shade.CommandHandlers.ContainsKey(SOLNOTECNodeS.saveAct));

        // A Gate has no favourite capability, so neither action is ever registered.
        using var plain = pair(new Gate { state = SOLNOTECTriState.Closed });
        Assert.False(plain.CommandHandlers.ContainsKey(SOLNOTECNodeS.favAct));
        Assert.False(plain.CommandHandlers.ContainsKey(SOLNOTECNodeS.saveAct));
    }

    [Fact]
    public void NativeShadeSendsCommandsToTheCoverAndPushesNothingWhileUnlicensed()
    {
        var cover = new Cover { hasStop = true, state = SOLNOTECTriState.Open, position = 40 };
        using var shade = pair(cover, native: true, position: true);
        // A native cover shows the plain "Open" state and its numeric position.
        Assert.Equal("Open", shade.PropertyValues["state"]);
        Assert.Equal(40, shade.PropertyValues["position"]);
        // In native mode the tri-state text commands are not registered.
        Assert.False(shade.CommandHandlers.ContainsKey(SOLNOTECNodeS.textOpen));

        foreach (var command in new[] { "close", "stop", "open" })
            Assert.True(shade.InvokeCommand(command));
        // setPosition reads the "value" argument 70.0 and the cover records "position 70".
        Assert.True(shade.InvokeCommand("setPosition", new Dictionary<string, DriverEntityValue> { ["value"] = new DriverEntityValue(70.0) }));
        Assert.Equal(new[] { "close", "stop", "open", "position 70" }, cover.sent);

        cover.state = SOLNOTECTriState.Closed;
        cover.position = 0;
        shade.Update();
        shade.onUpdate();
        shade.onIsLicensed();
        Assert.False(shade.isLicensed);
        // While unlicensed, Update, onUpdate and onIsLicensed leave the pushed properties at their
        // first values, Open and 40, even though the device changed.
        Assert.Equal("Open", shade.PropertyValues["state"]);
        Assert.Equal(40, shade.PropertyValues["position"]);
    }

    [Fact]
    public void PlainDeviceWithNativeRequestedIsATriStateShade()
    {
        // Without a stop, the stop prompt and action are not offered either.
        using var shade = pair(new Gate { state = SOLNOTECTriState.Closed }, native: true);
        Assert.True(shade.CommandHandlers.ContainsKey(SOLNOTECNodeS.textOpen));
        Assert.False(shade.CommandHandlers.ContainsKey(SOLNOTECNodeS.textStop));
        // A Gate is not a cover, so native mode falls back to the text commands; "open" is absent
        // and textOpen is present.
        Assert.False(shade.CommandHandlers.ContainsKey("open"));
        Assert.Equal(SOLNOTECNodeS.textClose, shade.PropertyValues["state"]);
    }
}
