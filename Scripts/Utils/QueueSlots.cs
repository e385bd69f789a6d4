using System;
using System.Threading.Tasks;

namespace Utils
{
    /// <summary>
    /// Provides a mechanism to limit the number of concurrent tasks accessing a resource (spawn queue or generation queue).
    /// </summary>
    public class QueueSlots
    {
        private readonly int maxConcurrentTasks;
        private readonly string queueName;
        /// <summary>
        /// Written only through Interlocked; reads in GetSlot and ActiveTaskCount are plain reads.
        /// </summary>
        private int activeTaskCount;

        public int ActiveTaskCount => activeTaskCount;
        public int MaxConcurrentTasks => maxConcurrentTasks;

        public QueueSlots(int maxConcurrentTasks, string queueName = "Queue")
        {
            this.maxConcurrentTasks = maxConcurrentTasks;
            this.queueName = queueName;
        }

        /// <summary>
        /// Waits for and acquires a queue slot. Returns a QueueSlot that must be disposed when done.
        /// </summary>
        public async Task<QueueSlot> GetSlot(Action<float, string>? setProgress = null)
        {
            // Polls once a second. The check and the increment in the QueueSlot constructor are
            // separate steps, so concurrent waiters can all pass and exceed the limit. With a
            // limit of zero or less this loop never ends.
            while (activeTaskCount >= maxConcurrentTasks)
            {
                // The progress message repeats every second while waiting, for example "Queue at
                // capacity with 3/3 active tasks."
                setProgress?.Invoke(0f, $"{queueName} at capacity with {activeTaskCount}/{maxConcurrentTasks} active tasks. Waiting in queue.");
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
            
            // The slot is counted from here on, so the caller must dispose it or the capacity
            // leaks permanently.
            return new QueueSlot(this);
        }

        private void IncrementCount() => System.Threading.Interlocked.Increment(ref activeTaskCount);
        private void DecrementCount() => System.Threading.Interlocked.Decrement(ref activeTaskCount);

        public class QueueSlot : IDisposable
        {
            private readonly QueueSlots parent;
            private bool disposed;

            internal QueueSlot(QueueSlots parent)
            {
                this.parent = parent;
                parent.IncrementCount();
            }

            public void Dispose()
            {
                // Repeated Dispose calls release the slot only once.
                if (!disposed)
                {
                    parent.DecrementCount();
                    disposed = true;
                }
            }
        }
    }
}
