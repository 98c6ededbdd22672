/*
 * Records heartbeat sequence numbers in a ring of 128 slots and estimates packet loss from them.
 * Observe moves the newest sequence forward and restarts the window on the first packet or on a
 * jump of more than the capacity. Read checks up to 40 sequences that end 8 before the newest and
 * counts the ones not received. It returns an empty sample when the newest has not advanced within
 * the last 3 seconds.
 */
using System;

namespace Torrinex
{
    /// <summary>
    /// Sequence accounting for the diagnostic heartbeat. Keeps the recent sequence
    /// numbers seen and estimates packet loss over a window that trails the newest
    /// one by a grace gap, so late packets are not counted as lost.
    /// </summary>
    internal sealed class DiagnosticPacketWindow
    {
        internal const int Capacity = 128;
        internal const int Window = 40;
        internal const int Grace = 8;
        internal const int MinimumSamples = 8;

        readonly uint[] stamps = new uint[Capacity];
        readonly bool[] received = new bool[Capacity];
        uint first;
        uint newest;
        float advancedAt;
        bool started;

        public void Reset()
        {
            started = false;
            // The stamps are left as they are, because a slot only counts when its received flag
            // is set again.
            Array.Clear(received, 0, received.Length);
        }

        public void Observe(uint sequence, float now)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)) return;
            // The unsigned difference cast to int gives a signed distance across wraparound. For
            // example, newest 0xFFFFFFFE and sequence 1 give ahead 3.
            int ahead = started ? (int)(sequence - newest) : 0;
            if (!started || ahead > Capacity)
            {
                Reset();
                started = true;
                first = sequence;
                newest = sequence;
                advancedAt = now;
            }
            else if (ahead <= -Capacity)
            {
                return;
            }
            else
            {
                if (ahead > 0)
                {
                    newest = sequence;
                    advancedAt = now;
                }
                // After a restart, packets older than the first one are not stored.
                if ((int)(sequence - first) < 0) return;
            }
            int slot = (int)(sequence % (uint)Capacity);
            // The full sequence is kept so that Read can tell a slot written for n from one left
            // over from n-128.
            stamps[slot] = sequence;
            received[slot] = true;
        }

        public Sample Read(float now)
        {
            if (!started || float.IsNaN(now) || float.IsInfinity(now)
                || now - advancedAt > 3f || now < advancedAt)
                return default(Sample);
            uint span = newest - first + 1u;
            if (span <= (uint)Grace) return default(Sample);
            int samples = (int)Math.Min((uint)Window, span - (uint)Grace);
            int missing = 0;
            // Example: first 100 and newest 159 give span 60 and samples min(40, 52) = 40, so
            // sequences 112 to 151 are checked.
            uint start = newest - (uint)Grace - (uint)samples + 1u;
            for (int i = 0; i < samples; i++)
            {
                uint n = start + (uint)i;
                int slot = (int)(n % (uint)Capacity);
                if (!received[slot] || stamps[slot] != n) missing++;
            }
            return new Sample(samples, missing);
        }

        internal readonly struct Sample
        {
            public readonly int samples;
            public readonly int missing;

            public Sample(int samples, int missing)
            {
                this.samples = samples;
                this.missing = missing;
            }

            /// <summary>
            /// The result is rounded. For example, 3 missing of 40 gives (3000+20)/40 = 75.
            /// </summary>
            public int Permille =>
                samples >= MinimumSamples
                    ? ((missing * 1000) + (samples / 2)) / samples
                    : -1;
        }
    }
}
