/*
 * Covers the shared support helpers: the event scheduler, P-256 signing, the string and copy
 * parsers, and the hex dump. The scheduler test starts the scheduler, then changes its private
 * wallClock and active fields by reflection to make it look as if the clock jumped. The P-256 test
 * checks in both directions against .NET's ECDsa, so each side verifies the other's signatures and
 * keys. The last test checks the parsing rules with inputs that include malformed parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

public class HelperTests
{
    [Fact]
    public void SchedulerFiresOnceReportsPastMissedAndClockJump()
    {
        var fired = new List<string>(); var missed = new List<string>(); var jumps = new List<TimeSpan>(); var console = new List<string>();
        using var s = new SOLNOTECScheduler();
        s.onEventFired = e => { lock (fired) fired.Add(e.name); };
        s.onEventMissed = e => { lock (missed) missed.Add(e.name); };
        s.onClockChanged = d => { lock (jumps) jumps.Add(d); };
        s.onConsole = l => { lock (console) console.Add(l); };
        // The scheduler is started before any event is added.
        s.scheduleStart();
        // An event already in the past is not queued; only a console line reports it.
        s.scheduleEvent("past", DateTime.UtcNow.AddMinutes(-1));
        s.scheduleEvent("soon", DateTime.UtcNow.AddMilliseconds(300));
        Assert.True(MessagingServers.Until(() => fired.Count > 0, 5));
        // Gives any event that fires late time to show up before checking that only "soon" fired.
        Thread.Sleep(700);
        Assert.Equal(new[] { "soon" }, fired);
        Assert.Contains("scheduleEvent(past) IS IN THE PAST AND WILL NOT BE CALLED!", console);
        Assert.Empty(missed); Assert.Empty(jumps);

        // The clock jumps 10 minutes forward while an event 4 minutes ahead waits: what the scheduler
        // remembers (its last wall-clock reading and the event's time) is moved back instead.
        s.scheduleEvent("jumped", DateTime.UtcNow.AddSeconds(1));
        // wallClock and active are private, so they are reached by reflection.
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        var wall = typeof(SOLNOTECScheduler).GetField("wallClock", flags);
        // The scheduler now believes its last reading was 10 minutes earlier than it was.
        var remembered = ((DateTime)wall.GetValue(s)).AddMinutes(-10);
        wall.SetValue(s, remembered);
        ((List<SOLNOTECScheduleEvent>)typeof(SOLNOTECScheduler).GetField("active", flags).GetValue(s))[0].datetime = remembered.AddMinutes(4);
        // The event is now at remembered + 4 min, which is about 6 minutes before the real time,
        // so it must be reported as missed and not fired.
        Assert.True(MessagingServers.Until(() => jumps.Count > 0, 5));
        Assert.Equal(new[] { "jumped" }, missed);
        // The detected jump is about the 10 minutes taken off wallClock.
        Assert.InRange(jumps[0].TotalMinutes, 9.9, 10.5);
        Assert.Equal(new[] { "soon" }, fired);
    }

    [Fact]
    public void P256SignsVerifiesAndRestoresWithDotNet()
    {
        var data = Encoding.UTF8.GetBytes("payload");
        var key = CPLLCP256.create();
        var signature = key.sign(data);
        Assert.True(CPLLCP256.verify(key.x, key.y, data, signature));
        // Public key rebuilt from x and y; VerifyData takes the signature in .NET's default fixed
        // r‖s format.
        using (var ours = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = key.x, Y = key.y } }))
            Assert.True(ours.VerifyData(data, signature, HashAlgorithmName.SHA256));
        // Restoring from the private key string gives the same public point.
        var restored = CPLLCP256.fromPrivate(key.privateKey);
        Assert.Equal(key.x, restored.x); Assert.Equal(key.y, restored.y);

        using var net = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var p = net.ExportParameters(true);
        Assert.True(CPLLCP256.verify(p.Q.X, p.Q.Y, data, net.SignData(data, HashAlgorithmName.SHA256)));
        // The private scalar of a .NET key, in base64url, restores to the same x.
        Assert.Equal(p.Q.X, CPLLCP256.fromPrivate(CPLLCP256.base64Url(p.D)).x);

        // Flipping one bit of the data must make verification fail.
        data[0] ^= 1;
        Assert.False(CPLLCP256.verify(key.x, key.y, data, signature));
        // Text that cannot be a private key gives null, not an exception.
        Assert.Null(CPLLCP256.fromPrivate("abc"));
        Assert.Null(CPLLCP256.fromPrivate(CPLLCP256.base64Url(new byte[32])));
    }

    [Fact]
    public void StringCopyAndDumpParseAsTheirCommentsSay()
    {
        // Surrounding spaces are trimmed; hours or minutes out of range, or empty input, give
        // null.
        Assert.Equal(new TimeSpan(7, 5, 9), SOLNOTECString.toTimeSpan(" 07:05:09 "));
        Assert.Null(SOLNOTECString.toTimeSpan("25:99"));
        Assert.Null(SOLNOTECString.toTimeSpan(""));
        // Each \xHH is decoded: \x41 is "A" and \x7e is "~"; a short or non-hex escape makes the
        // whole result null.
        Assert.Equal("AA~", SOLNOTECString.toString(@"A\x41\x7e"));
        Assert.Null(SOLNOTECString.toString(@"A\x4"));
        Assert.Null(SOLNOTECString.toString(@"\xZZ"));
        // "?1" still gives 1; ranges are expanded; "x", "3-", "1-2-3" and empty items are dropped.
        Assert.Equal(new[] { 1, 2, 4, 5, 6, 7, 10 }, SOLNOTECString.toEvents("?1,2,4-7,x,3-,1-2-3,,10"));
        // With limits 2 and 8, the 9 and the 1 fall outside and drop out, the repeated 7 is kept
        // once, and order of appearance is kept.
        Assert.Equal(new[] { 5, 6, 7, 8, 3 }, SOLNOTECString.toEvents("5-9,1,7,3", 2, 8));
        // The fourth argument caps the list at two entries.
        Assert.Equal(new[] { 5, 6 }, SOLNOTECString.toEvents("5-9,3", 2, 8, 2));
        Assert.Null(SOLNOTECString.toEvents(null));

        // Each byte becomes the char with the same code.
        Assert.Equal("A\u00ff\0", SOLNOTECCopy.BytesToString(new byte[] { 0x41, 0xff, 0 }));
        Assert.Equal(new byte[] { 0x41, 0xff, 0x41 }, SOLNOTECCopy.StringToBytes("A\u00ff\u0141"));
        // Valid \xHH escapes are decoded; invalid or short ones stay as typed.
        Assert.Equal("aA\u00f8" + @"\xZZ\x4", SOLNOTECCopy.ToBinaryString(@"a\x41\xf8\xZZ\x4"));

        // the example of the file's own comment
        Assert.Equal("PARSE << 02 55 00 f8 00 de 71 03", SOLNOTECDump.Hex("PARSE <<", "\x02\x55\x00\xf8\x00\xde\x71\x03"));
        // Twenty bytes per line, then "\r\n" before the 21st; an empty prefix adds no leading
        // space.
        Assert.Equal(string.Join(" ", Enumerable.Repeat("00", 20)) + "\r\n00", SOLNOTECDump.Hex("", new byte[21]));
        // A null array gives just the prefix.
        Assert.Equal("x", SOLNOTECDump.Hex("x", (byte[])null));
    }
}
