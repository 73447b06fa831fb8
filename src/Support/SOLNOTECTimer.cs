using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A one-shot or periodic timer that runs its callback on the thread pool and reports what it throws.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        public Action<string, Exception> onException;

        private readonly Timer timer;
        private readonly Action<object> callback;

        /// <param name="callback">run when the time is up</param>
        /// <param name="seconds">the delay, and the period when periodic</param>
        /// <param name="periodic">true: fire every <paramref name="seconds"/>; false: fire once</param>
        /// <param name="immediate">true: fire once at once, then as set</param>
        public SOLNOTECTimer(Action<object> callback, double seconds, bool periodic, bool immediate)
        {
            this.callback = callback;
            var due = TimeSpan.FromSeconds(Math.Max(0, seconds));
            timer = new Timer(fire, null, immediate ? TimeSpan.Zero : due, periodic ? due : Timeout.InfiniteTimeSpan);
        }

        private void fire(object state)
        {
            try
            {
                callback?.Invoke(state);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTimer", ex);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
