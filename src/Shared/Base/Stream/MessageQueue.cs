/*
 * Blocking queue: Enqueue stores an item and signals an event, and Dequeue waits for that signal
 * while the queue is empty. Release, also called by Dispose, wakes one waiting Dequeue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Stream
{
    public class MessageQueue<T> : IDisposable
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly AutoResetEvent _takeEvent = new AutoResetEvent(false);

        public int Count => _queue.Count;

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            _takeEvent.Set();
        }

        public T Dequeue()
        {
            if (_queue.IsEmpty)
            {
                _takeEvent.WaitOne();
            }
            else
            {
                // An item is already there, so a pending signal is cleared; a stale signal could
                // otherwise let a later Dequeue on an empty queue skip its wait.
                _takeEvent.Reset();
            }

            T result;
            // If Release woke this call with nothing queued, TryDequeue fails and default(T) is
            // returned.
            _queue.TryDequeue(out result);
            return result;
        }

        public void Dispose()
        {
            Release();
        }

        public void Release()
        {
            _takeEvent.Set();
        }
    }
}
