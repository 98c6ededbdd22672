using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Torrinex
{
    /// <summary>
    /// The performance audit: time spent per measured scope and the packet timeline of the online
    /// match. It records only while Active (a tool or check turns it on); otherwise every call is free.
    /// </summary>
    public static class PerformanceAudit
    {
        public enum SanctuaryScope { MatchClock = 100 }

        public static bool Active { get; set; }

        static readonly Dictionary<int, double> milliseconds = new Dictionary<int, double>();
        static readonly Dictionary<int, int> samples = new Dictionary<int, int>();
        static readonly List<string> packets = new List<string>();

        /// <summary>Measured time of one scope, summed since the audit began.</summary>
        public static double Milliseconds(int scope) => milliseconds.TryGetValue(scope, out double total) ? total : 0d;
        public static int Samples(int scope) => samples.TryGetValue(scope, out int count) ? count : 0;
        public static IReadOnlyList<string> Packets => packets;

        public static Measurement Measure(int scope) => new Measurement(scope, Active);
        public static Measurement Measure(PerformanceMetric metric) => Measure((int)metric);
        public static Measurement Measure(SanctuaryScope scope) => Measure((int)scope);

        /// <summary>One packet on the audit timeline: its label, sequence, send time and a value (age, reason).</summary>
        public static void PacketEvent(string label, uint sequence, double sentAt, double value)
        {
            if (!Active) return;
            if (packets.Count >= 100000) packets.RemoveAt(0);
            packets.Add(label + "\t" + sequence + "\t" + sentAt.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                + "\t" + value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }

        public static void Clear()
        {
            milliseconds.Clear();
            samples.Clear();
            packets.Clear();
        }

        public readonly struct Measurement : IDisposable
        {
            readonly int scope;
            readonly long started;

            internal Measurement(int scope, bool active)
            {
                this.scope = scope;
                started = active ? Stopwatch.GetTimestamp() : 0;
            }

            public void Dispose()
            {
                if (started == 0 || !Active) return;
                double elapsed = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
                milliseconds[scope] = Milliseconds(scope) + elapsed;
                samples[scope] = Samples(scope) + 1;
            }
        }
    }
}
