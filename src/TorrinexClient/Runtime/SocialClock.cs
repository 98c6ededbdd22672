/*
 * Turns occasional server time readings into a running UTC Unix-seconds clock by adding locally
 * measured elapsed seconds. Synchronize starts a read only when Due, shares one in-flight task
 * between callers and sets the retry time.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>
    /// Projects authoritative UTC time from an occasional server observation plus
    /// locally elapsed time. After a successful read the next one is due in five
    /// minutes; after a failed read, in thirty seconds.
    /// </summary>
    public sealed class SocialClock
    {
        private readonly Func<Task<DateTime>> read;
        private readonly Func<double> elapsed;
        private Task pending;
        private double serverSeconds;
        private double receivedAt;
        private double retryAt;

        public bool Ready { get; private set; }
        /// <summary>
        /// Due is true when no read is running and the local clock has reached retryAt.
        /// </summary>
        public bool Due => (pending == null || pending.IsCompleted) && elapsed() >= retryAt;

        public long UnixSeconds
        {
            get
            {
                if (!Ready) { throw new InvalidOperationException("Server time is not available yet."); }
                // Math.Max keeps the clock from running backward if elapsed() reads below
                // receivedAt.
                return (long)Math.Floor(serverSeconds + Math.Max(0d, elapsed() - receivedAt));
            }
        }

        public SocialClock(Func<Task<DateTime>> read, Func<double> elapsed = null)
        {
            this.read = read;
            this.elapsed = elapsed ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
        }

        public Task Synchronize()
        {
            if (pending != null && !pending.IsCompleted) { return pending; }
            // Before the first success a not-due call returns a faulted task; after it, a
            // completed one.
            if (!Due) { return Ready ? Task.CompletedTask : Task.FromException(new InvalidOperationException("Server time could not be synchronized.")); }
            return pending = Read();
        }

        private async Task Read()
        {
            retryAt = elapsed() + 30;
            try
            {
                DateTime observed = await read();
                // The reading is treated as UTC whatever its Kind is.
                var server = new DateTimeOffset(DateTime.SpecifyKind(observed, DateTimeKind.Utc));
                serverSeconds = (server - DateTimeOffset.UnixEpoch).TotalSeconds;
                receivedAt = elapsed();
                Ready = true;
                retryAt = receivedAt + 300;
            }
            catch
            {
                retryAt = elapsed() + 30;
                // After the first success, failures are swallowed and the last reading keeps being
                // projected.
                if (!Ready) { throw; }
            }
        }
    }
}
