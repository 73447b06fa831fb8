/*
 * Runs the caller's onTimedout callback on an interval that doubles after failures. Runs go
 * through a PCQueue shared by every instance with the same scope, or run inline when lowPriority
 * is false. Start, PollNow, Failed and Succeeded reach apply, which replaces the SOLNOTECTimer and
 * bumps timerEpoch, so fire ignores callbacks from replaced timers. Every firing passes through
 * requestTimedout: the requested flag lets only one run be pending or executing, and the reported
 * flag makes that run repeat once for a forced request that arrived meanwhile. The static states
 * dictionary, guarded by statesGate, holds each scope's queue and swaps out a queue busy on one
 * action for stuckSeconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// SOLNOTECPolling tracks interval start/failure/success (per scope) and schedules the next start
    /// of the interval. Has onConsole and onException reporting plus tracing.
    /// </summary>
     public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        /// <summary>
        /// Upper bound in seconds for the doubled interval; backoffSeconds raises it to the
        /// starting interval when that is larger.
        /// </summary>
        public int backoffMaximum = 300;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// When true, runs are queued on the scope's PCQueue and stuck-queue recovery is checked;
        /// when false, runTimedout runs on the firing or PollNow thread.
        /// </summary>
        public bool lowPriority = true;
        /// <summary>
        /// Smallest positive interval Start accepts, and the backoff starting point when Start was
        /// given zero or less.
        /// </summary>
        public int minimum = 30;
        /// <summary>
        /// Read from the constructing thread's ambient value, so an instance created inside
        /// onTimedout inherits the running instance's scope.
        /// </summary>
        public object scope = SOLNOTECPolling.ambient;

        [ThreadStatic]
        public static object ambient;
        public static int stuckSeconds = 300;

        private static readonly object statesGate = new object();
        private static readonly object nullScope = new object();
        private static readonly Dictionary<object, ScopeState> states = new Dictionary<object, ScopeState>();
        /// <summary>
        /// Scopes passed to release; the ConditionalWeakTable does not keep them alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> storageScopes = new ConditionalWeakTable<object, object>();

        private SOLNOTECTimer once;
        /// <summary>
        /// Incremented by every cancel; fire drops callbacks whose captured epoch no longer
        /// matches.
        /// </summary>
        private int timerEpoch;
        private int requested;
        /// <summary>
        /// Set by a forced request that found a run in progress, telling that run to request again
        /// when it finishes.
        /// </summary>
        private int reported;
        private int baseSeconds;
        private int currentSeconds;
        /// <summary>
        /// Consecutive failures, capped at 16 by Failed.
        /// </summary>
        private int failures;
        private volatile bool started;
        private readonly object gate = new object();

        public void Start(int seconds)
        {
            onConsole?.Invoke("Start(" + seconds + ")");

            // Example: Start(10) with minimum 30 gives 30; zero and negatives pass through and
            // leave no regular timer.
            if (seconds > 0 && seconds < minimum)
                seconds = minimum;

            lock (gate)
            {
                // Restarting without a regular interval while failures are pending keeps the
                // count, so retries continue on the backoff schedule.
                var keepBackoff = started && seconds <= 0 && failures > 0;
                baseSeconds = seconds;
                started = true;

                if (!keepBackoff)
                    failures = 0;

                apply(keepBackoff ? backoffSeconds() : seconds);
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("Stop()");

            lock (gate)
            {
                started = false;
                cancel();
            }

            Volatile.Write(ref reported, 0);
        }

        public void Dispose()
        {
            onConsole?.Invoke("Dispose()");
            Stop();
        }

        public void PollNow()
        {
            onConsole?.Invoke("PollNow()");

            lock (gate)
            {
                if (!started)
                    return;

                // Re-applying the interval restarts its countdown, so the next timed run comes a
                // full interval after this forced one.
                apply(currentSeconds);
            }

            ThreadPool.QueueUserWorkItem(pollNowCallback);
        }

        /// <summary>
        /// Null and released scopes map to nullScope and share its queue; any other scope is its
        /// own key.
        /// </summary>
        private static object storageScope(object scope)
        {
            object value;
            return scope != null && !SOLNOTECPolling.storageScopes.TryGetValue(scope, out value) ? scope : SOLNOTECPolling.nullScope;
        }

        private static ScopeState getScopeState(
            object scope)
        {
            lock (SOLNOTECPolling.statesGate)
            {
                ScopeState state;
                var key = storageScope(scope);

                if (SOLNOTECPolling.states.TryGetValue(key, out state))
                    return state;

                state = new ScopeState();

                // While the queue is constructed, ambient holds the scope (null for the shared
                // key) and is restored even if construction throws.
                var savedScope = SOLNOTECPolling.ambient;
                SOLNOTECPolling.ambient = key == SOLNOTECPolling.nullScope ? null : scope;

                try
                {
                    state.queue = new PCQueue<Action>(
                        "SOLNOTECPolling", ThreadPriority.BelowNormal, 1000);
                }
                finally
                {
                    SOLNOTECPolling.ambient = savedScope;
                }

                // The start tick and running flag written around each action let
                // recoverStuckScopeIfNeeded measure how long the current action has run.
                state.queue.onDequeued = delegate (Action action)
                {
                    Volatile.Write(ref state.startTicks, Environment.TickCount);
                    Volatile.Write(ref state.isRunning, 1);

                    try
                    {
                        action();
                    }
                    finally
                    {
                        Volatile.Write(ref state.isRunning, 0);
                    }
                };
                SOLNOTECPolling.states[key] = state;

                return state;
            }
        }

        /// <summary>
        /// Holding statesGate across lookup and enqueue keeps recovery or release from swapping the
        /// state in between; Monitor locks are reentrant.
        /// </summary>
        private static bool tryEnqueue(object scope, Action action)
        {
            lock (SOLNOTECPolling.statesGate)
                return getScopeState(scope).queue.TryEnqueue(action);
        }

        /// <summary>
        /// Later lookups for a released scope fall back to nullScope; its own queue, if any, is
        /// removed and stopped.
        /// </summary>
        public static void release(object scope)
        {
            if (scope == null)
                return;

            lock (SOLNOTECPolling.statesGate)
            {
                object value;

                if (!SOLNOTECPolling.storageScopes.TryGetValue(scope, out value))
                    SOLNOTECPolling.storageScopes.Add(scope, SOLNOTECPolling.nullScope);

                ScopeState state;

                if (!SOLNOTECPolling.states.TryGetValue(scope, out state))
                    return;

                SOLNOTECPolling.states.Remove(scope);
                state.queue.Stop(false);
            }
        }

        /// <summary>
        /// Example: an action started 301000 ms ago gives 301, not below the default 300, so the
        /// state is replaced, pending actions move to the fresh queue in order, and the old queue
        /// is stopped.
        /// </summary>
        private static bool recoverStuckScopeIfNeeded(object scope)
        {
            lock (SOLNOTECPolling.statesGate)
            {
                var key = storageScope(scope);
                ScopeState state;

                if (!SOLNOTECPolling.states.TryGetValue(key, out state) ||
                    Volatile.Read(ref state.isRunning) == 0 ||
                    (Environment.TickCount - Volatile.Read(ref state.startTicks)) / 1000 < SOLNOTECPolling.stuckSeconds)
                {
                    return false;
                }

                SOLNOTECPolling.states.Remove(key);

                var freshState = getScopeState(scope);

                Action staleAction;

                while (state.queue.TryTake(out staleAction))
                    freshState.queue.TryEnqueue(staleAction);

                state.queue.Stop(false);

                return true;
            }
        }

        public void Failed()
        {
            onConsole?.Invoke("Failed()");

            lock (gate)
            {
                if (failures < 16) failures++;

                reschedule();
            }
        }

        public void Succeeded()
        {
            onConsole?.Invoke("Succeeded()");

            lock (gate)
            {
                failures = 0;
                reschedule();
            }
        }

        private void reschedule()
        {
            onConsole?.Invoke("reschedule() failures=" + failures);

            if (!started)
                return;

            var seconds = backoffSeconds();

            // Leaving an unchanged interval alone avoids restarting the countdown, which would
            // push the next run back on every success.
            if (seconds == currentSeconds)
                return;

            onConsole?.Invoke("reschedule() seconds=" + seconds);
            apply(seconds);
        }

        /// <summary>
        /// Doubles the start once per failure after the first, capped at maximum. Example:
        /// baseSeconds 60, failures 4, backoffMaximum 300 gives 60, 120, 240, 300. With baseSeconds
        /// 0 and no failures it returns 0.
        /// </summary>
        private int backoffSeconds()
        {
            onConsole?.Invoke("backoffSeconds()");

            var backoffDisabled = baseSeconds <= 0;

            if (backoffDisabled && failures == 0)
                return 0;

            var minimumSeconds = backoffDisabled ? minimum : baseSeconds;

            var maximum = Math.Max(minimumSeconds, backoffMaximum);
            var seconds = minimumSeconds;

            for (var failure = 1; failure < failures && seconds < maximum; failure++)
                seconds = Math.Min(maximum, seconds * 2);

            return seconds;
        }

        private int apply(int seconds)
        {
            onConsole?.Invoke("apply(" + seconds + ")");
            cancel();
            currentSeconds = seconds;

            // Zero or less leaves no timer running.
            if (seconds <= 0)
                return timerEpoch;

            var epoch = timerEpoch;
            once = new SOLNOTECTimer(delegate { fire(epoch); }, seconds, true, false);

            return epoch;
        }

        private void cancel()
        {
            timerEpoch++;

            if (once != null)
                once.Dispose();

            once = null;
        }

        private void fire(int epoch)
        {
            if (epoch != Volatile.Read(ref timerEpoch))
                return;

            requestTimedout(false);
        }

        private void requestTimedout(bool forced)
        {
            if (!started)
                return;

            if (lowPriority && recoverStuckScopeIfNeeded(scope) && onException != null)
                onException("SOLNOTECPolling", new TimeoutException("Recovered polling scope stuck for more than " + SOLNOTECPolling.stuckSeconds + " seconds."));

            for (; ; )
            {
                // Whoever swaps requested from 0 to 1 performs the run; others only record or
                // return.
                if (Interlocked.Exchange(ref requested, 1) == 0)
                    break;

                if (forced)
                {
                    Volatile.Write(ref reported, 1);

                    // If the busy run finished between the Exchange and setting reported, it may
                    // have missed the flag; reclaiming reported and looping lets this caller take
                    // the run itself.
                    if (Volatile.Read(ref requested) == 0 &&
                        Interlocked.Exchange(ref reported, 0) == 1)
                    {
                        continue;
                    }
                }

                onConsole?.Invoke("requestTimedout(" + forced + ")");
                return;
            }

            if (!lowPriority)
            {
                runTimedout();
                return;
            }

            if (tryEnqueue(scope, runTimedout))
                return;

            // When the queue rejects a forced or reported request, it runs on the current thread
            // instead.
            if (forced || Volatile.Read(ref reported) == 1)
            {
                onConsole?.Invoke("Executing timedout action directly because the priority queue is full.");
                runTimedout();
                return;
            }

            onConsole?.Invoke("requestTimedout() queue is full over the next timeout interval.");
            // Releasing requested lets the next firing try again; a forced request that arrived
            // meanwhile is served at once.
            Volatile.Write(ref requested, 0);

            if (Interlocked.Exchange(ref reported, 0) == 1)
                requestTimedout(true);
        }

        private void runTimedout()
        {
            var savedScope = SOLNOTECPolling.ambient;
            SOLNOTECPolling.ambient = scope;

            try
            {
                if (!started)
                    return;

                onConsole?.Invoke("runTimedout() invoking onTimedout();");

                onTimedout?.Invoke();
            }
            catch (Exception exception)
            {
                onException?.Invoke("runTimedout", exception);
            }
            finally
            {
                SOLNOTECPolling.ambient = savedScope;
                // Cleared in finally so a throwing callback does not block later runs.
                Volatile.Write(ref requested, 0);
            }

            // A forced request that arrived while onTimedout ran is served now.
            if (Interlocked.Exchange(ref reported, 0) == 1)
                requestTimedout(true);
        }

        private void pollNowCallback(object state)
        {
            requestTimedout(true);
        }

        private sealed class ScopeState
        {
            public PCQueue<Action> queue;
            public int isRunning;
            public int startTicks;
        }
    }
}
