/*
 * Works out how far behind the newest snapshot a spectator should replay. Each Arrive records the
 * tick gap between local time and the snapshot and keeps the smallest gap of the last 90 as a
 * baseline, Target. A lower minimum lowers Target at once, while a higher one raises it by at most
 * one tick per second. The result is the current gap above that baseline, clamped from 0 to
 * MaxReplay.
 */
using System;

namespace Torrinex
{
    public sealed class SpectatorClock
    {
        public const int MaxReplay = 16;
        const int Window = 90;
        readonly int[] offsets = new int[Window];
        int count;
        int next;
        float lastSlew;
        public bool Started { get; private set; }
        public int Target { get; private set; }

        public void Reset()
        {
            count = next = 0;
            Started = false;
            Target = 0;
            lastSlew = 0;
        }

        public int Arrive(uint snapshotTick, uint localTick, float now)
        {
            // unchecked keeps the subtraction well defined when the uint ticks wrap around.
            int current = unchecked((int)(localTick - snapshotTick));
            offsets[next] = current;
            next = (next + 1) % Window;
            count = Math.Min(Window, count + 1);
            int minimum = int.MaxValue;
            for (int i = 0; i < count; i++) minimum = Math.Min(minimum, offsets[i]);
            if (!Started)
            {
                Started = true;
                Target = minimum;
                lastSlew = now;
            }
            else if (minimum < Target) Target = minimum;
            else if (minimum > Target && now - lastSlew >= 1)
            {
                Target++;
                lastSlew = now;
            }
            else if (minimum == Target) lastSlew = now;
            // Example: with Target 3, a current gap of 7 returns 4, and a gap of 25 returns 16.
            return Math.Min(MaxReplay, Math.Max(0, current - Target));
        }
    }
}
