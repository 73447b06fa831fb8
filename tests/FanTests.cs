/*
 * Runs fan, fireplace, shower and snow-melt paired devices on a CPLLCSDKPlatform against small
 * doubles of their device classes. Each double only records the calls it gets and sets isOn
 * itself, so the tests can compare what the tile shows with what the device was told. pair names
 * the device after its category, marks it available and establishes it on the platform. It then
 * applies the configuration with an auto-off time in seconds. Property values change only after
 * paired.Update(), so every test calls Update between a command and the check of what the tile
 * shows. One test turns on useNativeFans and drives the fan through the host's own commands.
 */
using System;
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

// Fans, fireplaces, showers and snow melt: closed is on and open is off on their tiles.
public class FanTests
{
    /// <summary>
    /// These texts are both the command names invoked and the "state" values shown.
    /// </summary>
    const string OPEN = SOLNOTECNodeS.textOpen, CLOSE = SOLNOTECNodeS.textClose;

    /// <summary>
    /// Records calls under a lock because the auto-off can call turnOff outside the test's thread
    /// while the test reads sent.
    /// </summary>
    class Fan : SOLNOTECFanDevice
    {
        public readonly List<string> sent = new List<string>();
        public override void turnOn() { lock (sent) sent.Add("on"); isOn = true; }
        public override void turnOff() { lock (sent) sent.Add("off"); isOn = false; }
        /// <summary>
        /// Changing the speed leaves isOn as it is.
        /// </summary>
        public override void setSpeed(int value) { lock (sent) sent.Add("speed " + value); }
    }

    /// <summary>
    /// Only flips isOn; the fireplace test checks nothing else.
    /// </summary>
    class FirePlace : SOLNOTECFirePlaceDevice
    {
        public override void turnOn() { isOn = true; }
        public override void turnOff() { isOn = false; }
    }

    /// <summary>
    /// No auto seconds are set for the shower, so every call comes from the test thread and needs
    /// no lock.
    /// </summary>
    class Shower : SOLNOTECShowerDevice
    {
        public readonly List<string> sent = new List<string>();
        public override void turnOn() { sent.Add("on"); isOn = true; }
        public override void turnOff() { sent.Add("off"); isOn = false; }
    }

    class SnowMelt : SOLNOTECSnowMeltDevice
    {
        public override void turnOn() { isOn = true; }
        public override void turnOff() { isOn = false; }
    }

    static CPLLCSDKPlatform platform(bool nativeFans = false)
    {
        // useNativeFans decides whether fans get the tile commands or the host's native fan
        // commands.
        return new CPLLCSDKPlatform(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "Test", "Test") { useNativeFans = nativeFans };
    }

    static T pair<T>(CPLLCSDKPlatform platform, Func<CPLLCSDKPlatform, T> make, SOLNOTECBaseDevice device, DeviceUxCategory category, int autoSeconds = 0) where T : CPLLCSDKPlatformExtension
    {
        // The category name serves as both ID and Name, for example "Fan".
        device.ID = device.Name = category.ToString();
        device.isAvailable = true;
        T paired = make(platform);
        platform.establishPairedDevice(paired, device, category);
        // The auto-off time is passed as a double under actAutoS; 0 is the default.
        var values = new Dictionary<string, DriverEntityValue?> { [SOLNOTECNodeS.actAutoS] = new DriverEntityValue((double)autoSeconds) };
        // The configuration must raise no errors and give the device a definition version above
        // zero.
        Assert.Empty(paired.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Create, "x", values));
        Assert.True(paired.DefinitionVersion > 0);
        return paired;
    }

    static void shows(CPLLCSDKPlatformExtension paired, string state, string icon)
    {
        Assert.Equal(state, paired.PropertyValues["state"]);
        Assert.Equal(icon, paired.PropertyValues["icon"]);
    }

    [Fact]
    public void FanTileSwitchesTheFanRaisesEventsAndTurnsItOffByItself()
    {
        var fan = new Fan();
        using var p = platform();
        // The fan offers auto minutes; a second, sent as seconds, keeps the test short.
        var paired = pair(p, o => new CPLLCSDKPairedFan(o, fan, true), fan, DeviceUxCategory.Fan, 1);
        // The fan starts off, so the tile shows OPEN with the HIDE icon.
        shows(paired, OPEN, "HIDE");

        Assert.True(paired.InvokeCommand(CLOSE));
        Assert.True(fan.isOn);
        // Without Update the properties would still show the state from before the command.
        paired.Update();
        shows(paired, CLOSE, "SHOW");
        Assert.Equal("SHOW_CLOSE", paired.PropertyValues["ui"]);
        // The CLOSE event was raised exactly once.
        Assert.Equal(1, paired.EventCounts[CLOSE]);

        // defAuto (OPEN): off after the configured second.
        Assert.True(MessagingServers.Until(() => !fan.isOn, 4));
        // The auto-off is one second, and the wait allows up to 4.
        paired.Update();
        shows(paired, OPEN, "HIDE");
        Assert.Equal(1, paired.EventCounts[OPEN]);
        // The auto-off went through turnOff: the fan was told on once and off once, and nothing
        // else.
        Assert.Equal(new[] { "on", "off" }, fan.sent);
    }

    [Fact]
    public void NativeFanTakesTheHostsCommandsAndShowsNothingNewWhileUnlicensed()
    {
        // Three speeds, so the setSpeed value 2 below is in range.
        var fan = new Fan { speeds = 3 };
        using var p = platform(true);
        var paired = pair(p, o => new CPLLCSDKPairedFan(o, fan, true), fan, DeviceUxCategory.Fan);
        // In native mode there is no tile command for OPEN.
        Assert.False(paired.CommandHandlers.ContainsKey(OPEN));
        Assert.Equal(false, paired.PropertyValues["isOn"]);

        Assert.True(paired.InvokeCommand("on"));
        // The host's speed comes as a double and reaches the fan as the int 2.
        Assert.True(paired.InvokeCommand("setSpeed", new Dictionary<string, DriverEntityValue> { ["value"] = new DriverEntityValue(2.0) }));
        Assert.True(paired.InvokeCommand("off"));
        Assert.Equal(new[] { "on", "speed 2", "off" }, fan.sent);

        // The device now reports on, but the unlicensed tile must keep showing false after Update.
        fan.isOn = true;
        paired.Update();
        Assert.False(paired.isLicensed);
        Assert.Equal(false, paired.PropertyValues["isOn"]);

        // Expiry also sets the "licensed" property to false.
        paired.onLicenseExpired();
        Assert.Equal(false, paired.PropertyValues["licensed"]);
    }

    [Fact]
    public void FirePlaceLightsByItsActionAndGoesOutAfterTheConfiguredSeconds()
    {
        var fire = new FirePlace();
        using var p = platform();
        var paired = pair(p, o => new CPLLCSDKPairedFirePlace(o, fire, true), fire, DeviceUxCategory.Fireplace, 1);
        // The fireplace shows TOGGLE both while off and while lit.
        shows(paired, OPEN, "TOGGLE");

        Assert.True(paired.InvokeCommand(CLOSE));
        paired.Update();
        shows(paired, CLOSE, "TOGGLE");

        // Goes out by itself after the one configured second.
        Assert.True(MessagingServers.Until(() => !fire.isOn, 4));
        paired.Update();
        shows(paired, OPEN, "TOGGLE");
    }

    [Fact]
    public void ShowerTakesItsActionsRaisesItsEventsAndShowsItsTemperature()
    {
        var shower = new Shower { temperature = 40 };
        using var p = platform();
        var paired = pair(p, o => new CPLLCSDKPairedShower(o, shower, true), shower, DeviceUxCategory.Other);
        Assert.Equal(OPEN, paired.PropertyValues["state"]);
        Assert.Equal("F", paired.PropertyValues["scale"]);
        // 40 °C is shown as 40 × 9/5 + 32 = 104 °F.
        Assert.Equal(104.0, paired.PropertyValues["temperature"]);

        Assert.True(paired.InvokeCommand(CLOSE));
        paired.Update();
        Assert.Equal(CLOSE, paired.PropertyValues["state"]);
        // OPEN turns the shower off, so turnOn and turnOff were each called once, each with one
        // event.
        Assert.True(paired.InvokeCommand(OPEN));
        paired.Update();
        Assert.Equal(new[] { "on", "off" }, shower.sent);
        Assert.Equal(1, paired.EventCounts[CLOSE]);
        Assert.Equal(1, paired.EventCounts[OPEN]);
    }

    [Fact]
    public void SnowMeltSwitchesByItsActionsAndShowsItsTwoIcons()
    {
        var snow = new SnowMelt();
        using var p = platform();
        var paired = pair(p, o => new CPLLCSDKPairedSnowMelt(o, snow, true), snow, DeviceUxCategory.Other);
        // The two icons must differ for the checks below to tell the states apart.
        Assert.NotEqual(paired.Settings.iconOpen, paired.Settings.iconClose);
        shows(paired, OPEN, paired.Settings.iconOpen);

        Assert.True(paired.InvokeCommand(CLOSE));
        Assert.True(snow.isOn);
        paired.Update();
        shows(paired, CLOSE, paired.Settings.iconClose);

        Assert.True(paired.InvokeCommand(OPEN));
        Assert.False(snow.isOn);
        paired.Update();
        shows(paired, OPEN, paired.Settings.iconOpen);
    }
}
