/*
 * Closes a GenerationTimingTracker entry on dispose by stamping its end time and writing it out;
 * with a null entry, both methods do nothing.
 */
using System;

namespace LanriNia
{
    public struct TimingHandle : IDisposable
    {
        private readonly GenerationTimingTracker.TimingEntry entry;
        public TimingHandle(GenerationTimingTracker.TimingEntry entry) => this.entry = entry;

        public void RecordAttempt()
        {
            if (entry != null)
                entry.Attempts++;
        }

        public void Dispose()
        {
            if (entry == null)
                return;

            entry.EndTime = DateTime.Now;
            GenerationTimingTracker.WriteEntryToFile(entry);
        }
    }
}
