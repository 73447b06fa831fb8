using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void DebugSwitchFollowsTheDriverFlagFileAndDriverStart()
    {
        var lines = new ConcurrentQueue<string>();
        var previous = CrestronConsole.output;
        CrestronConsole.output = l => { lines.Enqueue(l); previous?.Invoke(l); };
        var folder = Directory.CreateTempSubdirectory("flags").FullName;
        SOLNOTECFileFlag.defaultFolder = folder;
        try
        {
            var assembly = typeof(SOLNOTECDebugSwitch).Assembly;
            var changes = new BlockingCollection<bool>();
            using (var debug = new SOLNOTECDebugSwitch(assembly, "DaikinOne", false) { onChanged = changes.Add })
            {
                debug.Start();
                debug.Log("while off");
                var flag = Path.Combine(folder, assembly.GetName().Name);
                File.WriteAllText(flag, "");
                Assert.True(changes.TryTake(out var on, 5000) && on && debug.isOn);
                debug.Log("hello");
                File.Delete(flag);
                Assert.True(changes.TryTake(out var off, 5000) && !off && !debug.isOn);
                Assert.Equal(new[] { $"DaikinOne {debug.driverVersion} debug on", "DaikinOne hello", $"DaikinOne {debug.driverVersion} debug off" },
                    lines.Where(l => l.StartsWith("DaikinOne ")));
            }

            using (var atStart = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "AtStart", true))
            {
                atStart.Start();
                atStart.Log("hi");
                Assert.True(atStart.isOn);
                Assert.Equal(new[] { $"AtStart {atStart.driverVersion} debug on from driver start", "AtStart hi" }, lines.Where(l => l.StartsWith("AtStart ")));
            }
        }
        finally
        {
            CrestronConsole.output = previous;
            Directory.Delete(folder, true);
        }
    }

    static void setVersionState(string field, object value) =>
        typeof(SOLNOTECHomeVersion).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    [Fact]
    public void FirmwareVersionIsReadRetriedAndCompared()
    {
        var reads = new List<string>();
        SOLNOTECHomeVersion.onConsole = l => { if (l.StartsWith("SW4 read")) reads.Add(l); };
        CrestronConsole.firmware = "Bad or Incomplete Command";
        Assert.Equal("", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 0, true));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 0));

        // three free attempts, then at most one a minute
        CrestronConsole.firmware = "sw_version=v2.7.0.100\r\nsw4_version=v4.09.0014.13873\r\n";
        Assert.Equal("", SOLNOTECHomeVersion.version());
        Assert.Equal(3, reads.Count);
        setVersionState("lastAttempt", Environment.TickCount - 60001);
        Assert.Equal("4.09.0014.13873", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 9) && SOLNOTECHomeVersion.atLeast(3, 99));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 10) || SOLNOTECHomeVersion.atLeast(5, 0));
        Assert.Equal(4, reads.Count);

        setVersionState("firmware", "");
        setVersionState("lastAttempt", Environment.TickCount - 60001);
        CrestronConsole.firmware = "sw_version=v2.7.0.100";
        Assert.Equal("2.7.0.100", SOLNOTECHomeVersion.version());
        SOLNOTECHomeVersion.onConsole = null;
    }
}
