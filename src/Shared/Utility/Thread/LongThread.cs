/*
 * Starts named dedicated threads and returns handles for joining them. A lock-protected counter
 * numbers each start for trace logging only; that number is separate from the managed thread id.
 */
using System.Threading;
using Shared.Debug;

namespace Shared.Utility.Thread
{
    public static class LongThread
    {
        private static int _threadCount;
        private static readonly object ThreadCountLocker = new object();

        public static LongThreadHandle Run(ThreadStart func, string name)
        {
            int threadId;
            lock (ThreadCountLocker)
            {
                // Incremented under the lock so concurrent Run calls always get distinct numbers.
                threadId = ++_threadCount;
            }

            if (Log.IsTraceEnabled)
                Log.Trace($"Starting thread {name} (count #{threadId})");

            var thread = new System.Threading.Thread(func)
            {
                Name = name
            };
            thread.Start();

            if (Log.IsTraceEnabled)
                Log.Trace($"Started thread {name} (count #{threadId}, Id:{thread.ManagedThreadId})");

            return new LongThreadHandle(thread);
        }
    }
}
