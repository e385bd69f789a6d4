using System;

namespace Utils
{
    /// <summary>
    /// Reference-counting lock supporting re-entrant acquisition. Each Lock() increments
    /// the counter and returns a disposable that decrements it on Dispose — safe to
    /// acquire from multiple overlapping coroutines / async ops without order-sensitive
    /// cleanup. Use for "something is in progress" markers where try/finally alone can't
    /// handle the lock crossing awaits from different call sites.
    /// </summary>
    public class RefCountLock
    {
        /// <summary>
        /// Counts outstanding handles. Handles are not tied to callers, so any handle may be
        /// released in any order.
        /// </summary>
        int count;

        public bool IsLocked => count > 0;

        public IDisposable Lock()
        {
            count++;
            return new Handle(this);
        }

        class Handle : IDisposable
        {
            RefCountLock owner;
            public Handle(RefCountLock owner) { this.owner = owner; }
            public void Dispose()
            {
                // Disposing the same handle twice decrements only once, because the owner is
                // cleared on the first call.
                if (owner == null) return;
                owner.count--;
                owner = null;
            }
        }
    }
}
