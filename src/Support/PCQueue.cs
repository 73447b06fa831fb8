/*
 * Hands items from any number of producing threads to one background worker thread, which passes
 * each to onDequeued in the order they were added. TryEnqueue refuses an item once Stop was called
 * or while capacity items are already waiting. Stop(true) lets the worker run what is queued and
 * then end, and Stop(false) ends it without running the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A bounded producer/consumer queue with one worker thread that hands each item to onDequeued.
    /// </summary>
    public class PCQueue<T>
    {
        public Action<T> onDequeued;
        public Action<string, Exception> onException;

        private readonly BlockingCollection<T> items;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            items = new BlockingCollection<T>(capacity);
            new Thread(run) { Name = name, Priority = priority, IsBackground = true }.Start();
        }

        public bool TryEnqueue(T item)
        {
            try
            {
                // TryAdd with no timeout returns false at once when the queue is full. After
                // CompleteAdding it throws InvalidOperationException, which gives false below.
                return !stop.IsCancellationRequested && items.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public bool TryTake(out T item)
        {
            return items.TryTake(out item);
        }

        /// <param name="drain">true: run what is queued before the worker ends</param>
        public void Stop(bool drain)
        {
            items.CompleteAdding();
            if (!drain)
                stop.Cancel();
        }

        private void run()
        {
            try
            {
                foreach (var item in items.GetConsumingEnumerable(stop.Token))
                {
                    try
                    {
                        onDequeued?.Invoke(item);
                    }
                    catch (Exception ex)
                    {
                        // A throwing handler is reported, and the worker goes on with the next
                        // item.
                        onException?.Invoke("PCQueue", ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
