/*
 * Two tests of switches that read global state and print to the Crestron console. The first test
 * points file flags at a fresh temporary folder, pairs one thermostat and then creates and deletes
 * the debug flag file. It checks that logging, and a console delegate handed out earlier, follow
 * the flag, and that debugAtStart turns debug on while a platform is being built. The second test
 * sets what the control system answers to SW4 and follows the version reads through retries, the
 * once-a-minute limit, caching and comparison.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp;
using SOLNOTEC.SDK.DaikinOne.Platform;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

/// <summary>
/// xUnit runs tests of the same collection one at a time; both tests here replace process-wide
/// static console hooks, so they must not overlap with other tests that use those hooks.
/// </summary>
[Collection("console")]
public class LicenseTests
{
    [Fact]
    public void DriverDebugFollowsItsFlagFileAndDriverStart()
    {
        var lines = new ConcurrentQueue<string>();
        var previous = CrestronConsole.output;
        // Lines are queued and also passed on to the earlier output, so the console still shows
        // them; a concurrent queue lets lines come from other threads while the test reads them.
        CrestronConsole.output = l => { lines.Enqueue(l); previous?.Invoke(l); };
        var folder = Directory.CreateTempSubdirectory("flags").FullName;
        SOLNOTECFileFlag.defaultFolder = folder;
        try
        {
            // The flag file is named after the assembly that holds SOLNOTECDebugSwitch; an empty
            // file is enough to turn debug on, as the next steps show.
            var flag = Path.Combine(folder, typeof(SOLNOTECDebugSwitch).Assembly.GetName().Name);
            using var thermostat = DaikinTests.thermostat("127.0.0.7", 8081, "AB:07");
            var (platform, _) = DaikinTests.start("127.0.0.7");
            var device = DaikinTests.paired(platform, 1)[0];
            // A device paired while debug is off logs exactly while it is on.
            bool configureLogs()
            {
                lines.Clear();
                DaikinTests.configure(device);
                return lines.Any(l => l.StartsWith("Daikin One ") && l.EndsWith(" configuration step Start"));
            }
            File.WriteAllText(flag, "");
            Assert.True(MessagingServers.Until(() => lines.Contains("Daikin One setConsole"), 5));
            Assert.Contains(lines, l => l.StartsWith("Daikin One ") && l.EndsWith(" debug on"));
            Assert.True(configureLogs());
            // Keep the console delegate handed out while debug is on, so it can be called again
            // after debug is off.
            var held = platform.toConsole;
            File.Delete(flag);
            Assert.True(MessagingServers.Until(() => lines.Any(l => l.StartsWith("Daikin One ") && l.EndsWith(" debug off")), 5));
            Assert.False(configureLogs());
            held("held");                                   // debug off stops the logger: a console handed on earlier is silent
            Assert.DoesNotContain(lines, l => l.EndsWith("held"));
            platform.Dispose();

            // debugAtStart is on only while this platform is built, so platforms built later start
            // with debug off; "debug on from driver start" must already be printed when the
            // constructor returns, with no flag file present.
            CPLLCSDKPlatform.debugAtStart = true;
            lines.Clear();
            platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            CPLLCSDKPlatform.debugAtStart = false;
            Assert.Contains(lines, l => l.StartsWith("Daikin One ") && l.EndsWith("debug on from driver start"));
            Assert.True(MessagingServers.Until(() => lines.Contains("Daikin One setConsole"), 5));
            platform.Dispose();
        }
        finally
        {
            CrestronConsole.output = previous;
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Writes a private static field of SOLNOTECHomeVersion through reflection, used to age the
    /// last read attempt or clear the cached version.
    /// </summary>
    static void setVersionState(string field, object value) =>
        typeof(SOLNOTECHomeVersion).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    [Fact]
    public void FirmwareVersionIsReadRetriedAndCompared()
    {
        var reads = new List<string>();
        // Only lines that start with "SW4 read" are kept, so reads.Count counts read attempts.
        SOLNOTECHomeVersion.onConsole = l => { if (l.StartsWith("SW4 read")) reads.Add(l); };
        CrestronConsole.firmware = "Bad or Incomplete Command";
        Assert.Equal("", SOLNOTECHomeVersion.version());
        // With the third argument true, an unknown version counts as meeting the minimum; without
        // it, it does not.
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 0, true));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 0));

        // three free attempts, then at most one a minute
        CrestronConsole.firmware = "sw_version=v2.7.0.100\r\nsw4_version=v4.09.0014.13873\r\n";
        // The answer now holds a version, yet the calls above have used up the three free
        // attempts, so this call reads nothing and still gives an empty string.
        Assert.Equal("", SOLNOTECHomeVersion.version());
        Assert.Equal(3, reads.Count);
        // Moves the last attempt 60001 ms back, one millisecond more than a minute, so the next
        // call may read again.
        setVersionState("lastAttempt", Environment.TickCount - 60001);
        // The sw4_version line is chosen over sw_version and its leading "v" is dropped:
        // "v4.09.0014.13873" gives "4.09.0014.13873".
        Assert.Equal("4.09.0014.13873", SOLNOTECHomeVersion.version());
        // The first two parts are compared as numbers: 4.09 meets (4, 9), and it meets (3, 99)
        // because 4 is greater than 3, but it does not meet (4, 10) or (5, 0).
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 9) && SOLNOTECHomeVersion.atLeast(3, 99));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 10) || SOLNOTECHomeVersion.atLeast(5, 0));
        // The version is cached once it has been read, so the four atLeast calls above add no
        // read: the count goes from 3 to 4 only.
        Assert.Equal(4, reads.Count);

        setVersionState("firmware", "");
        setVersionState("lastAttempt", Environment.TickCount - 60001);
        CrestronConsole.firmware = "sw_version=v2.7.0.100";
        // With the cache cleared and the limit passed, an answer that has only sw_version falls
        // back to that line.
        Assert.Equal("2.7.0.100", SOLNOTECHomeVersion.version());
        SOLNOTECHomeVersion.onConsole = null;
    }
}
