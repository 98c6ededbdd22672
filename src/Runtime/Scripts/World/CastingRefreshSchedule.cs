/*
 * Schedules casting polls: one is due once time reaches next, and only while active or before the
 * first success.
 */
using System;

namespace Torrinex
{
    public sealed class CastingRefreshSchedule
    {
        bool synced;
        int failures;
        double next;
        public bool Due(double now, bool active) => (active || !synced) && now >= next;
        public void Completed(double now, bool success)
        {
            if (success) { synced = true; failures = 0; }
            else failures = Math.Min(failures + 1, 6);
            // Failures 1 to 6 wait 10, 20, 40, 80, 160, then 300 s, since 320 is capped.
            next = now + (success ? 10d : Math.Min(300d, 10d * Math.Pow(2d, failures - 1)));
        }
    }
}
