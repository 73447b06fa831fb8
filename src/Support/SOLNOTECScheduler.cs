/*
 * Fires named events at given times through one System.Threading.Timer re-armed for the earliest
 * pending event. Events are kept sorted by UTC time in scheduled, the registered set, and active,
 * the events still in the future since scheduleStart. While the scheduler runs, scheduleEvent adds
 * to both. The callback compares UTC now with a Stopwatch-based prediction to detect clock jumps,
 * then fires due events and reports those skipped by a forward jump as missed. It raises all
 * handlers outside the lock. Clear, reset, start and dispose each increment epoch, which stops an
 * in-flight callback from delivering more events or re-arming.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// SOLNOTECScheduleEvent contains the information about a simple time-based event in a schedule.
    /// </summary>
    public class SOLNOTECScheduleEvent
    {
        public string name;
        /// <summary>
        /// Compared after conversion to UTC; ToUniversalTime treats Unspecified as local time.
        /// </summary>
        public DateTime datetime;
    }

    /// <summary>
    /// SOLNOTECScheduler is an event scheduler that can be used to perform events at a time of day or periodically.
    /// </summary>
    public class SOLNOTECScheduler : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Receives the event time truncated to the minute, keeping its Kind.
        /// </summary>
        public Action<DateTime> onEventTriggered;
        public Action<SOLNOTECScheduleEvent> onEventFired;
        public Action<SOLNOTECScheduleEvent> onEventMissed;
        public Action<TimeSpan> onClockChanged;

        /// <summary>
        /// Created by the first scheduleStart and kept until Dispose; scheduleClear only stops it.
        /// </summary>
        private Timer timer;
        private bool isRunning;
        private bool isDisposed;
        /// <summary>
        /// A callback that sees a different value than at its snapshot stops delivering and does
        /// not re-arm.
        /// </summary>
        private int epoch;
        /// <summary>
        /// With stopwatchAtWallClock, the baseline from which callback predicts the current UTC
        /// time.
        /// </summary>
        private DateTime wallClock;
        private TimeSpan stopwatchAtWallClock;
        private readonly object gate = new object();
        /// <summary>
        /// Fired events are removed from this list; missed ones and ones added in the past stay.
        /// </summary>
        private readonly List<SOLNOTECScheduleEvent> scheduled = new List<SOLNOTECScheduleEvent>();
        /// <summary>
        /// Sorted so index 0 is always the next due event.
        /// </summary>
        private readonly List<SOLNOTECScheduleEvent> active = new List<SOLNOTECScheduleEvent>();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Caps each wait so a clock change is noticed within 30 seconds even when the next event
        /// is far off.
        /// </summary>
        private static readonly TimeSpan maximumTimerDelay = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Both the clock-jump threshold and the lateness beyond which a jumped-over event counts
        /// as missed.
        /// </summary>
        private static readonly TimeSpan maximumOccurrenceDrift = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Removes every event and stops firing until scheduleStart; the timer is paused, not
        /// disposed.
        /// </summary>
        public void scheduleClear()
        {
            onConsole?.Invoke("scheduleClear()");

            lock (gate)
            {
                scheduled.Clear();
                active.Clear();
                isRunning = false;
                epoch++;

                var currentTimer = timer;

                if (currentTimer == null)
                    return;

                currentTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Keeps isRunning, so events added afterwards arm at once; arm stops the timer because
        /// active is now empty.
        /// </summary>
        public void scheduleReset()
        {
            onConsole?.Invoke("scheduleReset()");

            try
            {
                lock (gate)
                {
                    if (isDisposed)
                        return;

                    scheduled.Clear();
                    active.Clear();
                    epoch++;
                    arm();
                }
            }
            catch (Exception exception)
            {
                if (onException != null)
                    onException("SOLNOTECScheduler.scheduleReset", exception);
            }
        }

        public void scheduleEvent(string name, DateTime datetime)
        {
            onConsole?.Invoke("scheduleEvent(" + name + " " + datetime + ")");

            try
            {
                lock (gate)
                {
                    if (isDisposed)
                        return;

                    var item = new SOLNOTECScheduleEvent { name = name, datetime = datetime };
                    // Recorded even while stopped, so a later scheduleStart activates it if it is
                    // still in the future then.
                    addEvent(scheduled, item);

                    if (!isRunning)
                        return;

                    // While running, a past time stays only in scheduled and never fires.
                    if (absoluteTime(datetime) <= DateTime.UtcNow)
                    {
                        onConsole?.Invoke("scheduleEvent(" + name + ") IS IN THE PAST AND WILL NOT BE CALLED!");
                        return;
                    }

                    addEvent(active, item);
                    // Re-arming follows a new event that sorts ahead of the current first one.
                    arm();
                }
            }
            catch (Exception exception)
            {
                if (onException != null)
                    onException("SOLNOTECScheduler.scheduleEvent", exception);
            }
        }

        /// <summary>
        /// Rebuilds active from future events in scheduled, resets the clock baseline, creates the
        /// timer on first use and arms it; calling again restarts from the current list.
        /// </summary>
        public void scheduleStart()
        {
            try
            {
                lock (gate)
                {
                    if (isDisposed)
                        return;

                    epoch++;
                    active.Clear();

                    var skipped = 0;
                    var now = DateTime.UtcNow;

                    foreach (var item in scheduled)
                    {
                        if (absoluteTime(item.datetime) > now)
                            active.Add(item);
                        else
                            skipped++;
                    }

                    captureWallClock(now);
                    onConsole?.Invoke("scheduleStart() active=" + active.Count + ", skipped=" + skipped);
                    isRunning = true;

                    if (timer == null)
                        timer = new Timer(callback, null, Timeout.Infinite, Timeout.Infinite);

                    arm();
                }
            }
            catch (Exception exception)
            {
                if (onException != null)
                    onException("SOLNOTECScheduler.scheduleStart", exception);
            }
        }

        public void Dispose()
        {
            try
            {
                onConsole?.Invoke("Dispose()");

                lock (gate)
                {
                    if (isDisposed)
                        return;

                    isDisposed = true;
                    isRunning = false;
                    epoch++;

                    if (timer != null)
                        timer.Dispose();

                    timer = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets a single due time with no period: the delay to active[0] clamped to 0–30 s.
        /// Example: an event 5 minutes away gives 30 s, after which callback finds nothing due and
        /// arms again.
        /// </summary>
        private void arm()
        {
            if (timer == null)
                return;

            if (active.Count == 0)
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                onConsole?.Invoke("arm() no future events");
                return;
            }

            var delay = absoluteTime(active[0].datetime) - DateTime.UtcNow;

            if (delay < TimeSpan.Zero)
                delay = TimeSpan.Zero;
            if (delay > maximumTimerDelay)
                delay = maximumTimerDelay;

            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        private void callback(object stateObject)
        {
            try
            {
                List<SOLNOTECScheduleEvent> events = null;
                List<SOLNOTECScheduleEvent> missedEvents = null;
                var driftDelta = TimeSpan.Zero;
                int startedEpoch;

                lock (gate)
                {
                    if (isDisposed || !isRunning)
                        return;

                    startedEpoch = epoch;
                    var now = DateTime.UtcNow;
                    // Example: baseline 10:00:00 plus 30 s of stopwatch gives 10:00:30; if UtcNow
                    // reads 10:05:30, driftDelta is +5 minutes.
                    var expectedWallClock = wallClock + (stopwatch.Elapsed - stopwatchAtWallClock);

                    // The baseline moves to now on every callback, so each jump is reported once.
                    captureWallClock(now);

                    if ((now - expectedWallClock) > maximumOccurrenceDrift || (expectedWallClock - now) > maximumOccurrenceDrift)
                        driftDelta = now - expectedWallClock;

                    while (active.Count > 0 && absoluteTime(active[0].datetime) <= now)
                    {
                        var schedule = active[0];
                        var absoluteDate = absoluteTime(schedule.datetime);

                        active.RemoveAt(0);

                        // Missed only when the event lies after the predicted time, so only a
                        // forward jump made it due, and is over 2 minutes late. In the example,
                        // 10:03:00 is missed while 10:00:20 fires.
                        if (absoluteDate > expectedWallClock && (now - absoluteDate) > maximumOccurrenceDrift)
                        {
                            onConsole?.Invoke("event " + schedule.name + " at " + schedule.datetime + " IS MISSED.");

                            if (missedEvents == null)
                                missedEvents = new List<SOLNOTECScheduleEvent>();

                            missedEvents.Add(schedule);
                        }
                        else
                        {
                            scheduled.Remove(schedule);

                            if (events == null)
                                events = new List<SOLNOTECScheduleEvent>();

                            events.Add(schedule);
                        }
                    }
                }

                // Each delivery rechecks epoch, so a clear or reset from a handler or another
                // thread stops the rest.
                if (events != null)
                {
                    foreach (var item in events)
                    {
                        if (startedEpoch != Volatile.Read(ref epoch))
                            break;

                        raiseEvent(item);
                    }
                }

                if (missedEvents != null)
                {
                    foreach (var item in missedEvents)
                    {
                        if (startedEpoch != Volatile.Read(ref epoch))
                            break;

                        try
                        {
                            if (onEventMissed != null)
                                onEventMissed(item);
                        }
                        catch (Exception exception)
                        {
                            if (onException != null)
                                onException("SOLNOTECScheduler.onEventMissed." + item.name, exception);
                        }
                    }
                }

                if (driftDelta != TimeSpan.Zero)
                {
                    onConsole?.Invoke("clock changed by " + driftDelta);

                    try
                    {
                        if (onClockChanged != null)
                            onClockChanged(driftDelta);
                    }
                    catch (Exception exception)
                    {
                        if (onException != null)
                            onException("SOLNOTECScheduler.onClockChanged", exception);
                    }
                }

                lock (gate)
                {
                    // If epoch moved, whichever call moved it has already set the timer.
                    if (!isDisposed && isRunning && startedEpoch == epoch)
                        arm();
                }
            }
            catch (Exception exception)
            {
                if (onException != null)
                    onException("SOLNOTECScheduler.callback", exception);
            }
        }

        /// <summary>
        /// Example: 14:05:37.250 is passed to onEventTriggered as 14:05:00; each handler is guarded
        /// separately so one throwing does not skip the other.
        /// </summary>
        private void raiseEvent(SOLNOTECScheduleEvent rep)
        {
            onConsole?.Invoke("raising event " + rep.name + " at " + rep.datetime);

            var date = rep.datetime;

            try
            {
                if (onEventTriggered != null)
                    onEventTriggered(new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, date.Kind));
            }
            catch (Exception exception)
            {
                if (onException != null)
                    onException("SOLNOTECScheduler.onEventTriggered." + rep.name, exception);
            }

            try
            {
                if (onEventFired != null)
                    onEventFired(rep);
            }
            catch (Exception exception)
            {
                if (onException != null)
                    onException("SOLNOTECScheduler.onEventFired." + rep.name, exception);
            }
        }

        /// <summary>
        /// Walks back from the end to keep UTC order; an equal time goes after existing ones, so
        /// ties keep insertion order.
        /// </summary>
        private static void addEvent(List<SOLNOTECScheduleEvent> list, SOLNOTECScheduleEvent item)
        {
            var absoluteDate = absoluteTime(item.datetime);
            var index = list.Count;

            while (index > 0 && absoluteTime(list[index - 1].datetime) > absoluteDate)
                index--;

            list.Insert(index, item);
        }

        private void captureWallClock(DateTime now)
        {
            wallClock = now;
            stopwatchAtWallClock = stopwatch.Elapsed;
        }

        private static DateTime absoluteTime(DateTime value)
        {
            return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        }
    }
}
