using System;
using System.Collections.Generic;

namespace Torrinex {
    /// <summary>The one display rule for hype moments — played top right, at most three
    /// stacked, each read a few seconds before it leaves. Arrivals keep a minimum gap
    /// so the stream pops rather than flashing.</summary>
    public sealed class AccoladeStream {
        public sealed class Entry {
            public MatchMoment moment;
            public float appeared;
        }

        public const int VisibleLimit = 3;
        public const float ReadSeconds = 3.6f;
        public const float ArrivalGap = 0.3f;

        readonly Queue<MatchMoment> pending = new Queue<MatchMoment>();
        readonly List<Entry> visible = new List<Entry>();
        float clock, nextArrival;

        public IReadOnlyList<Entry> Visible => visible;
        public int PendingCount => pending.Count;

        /// <summary>Seconds since the current draw began.</summary>
        public float Clock { get => clock; private set => clock = value; }

        /// <summary>Queue a moment for display.</summary>
        public void Enqueue(MatchMoment moment) { if (moment != null) pending.Enqueue(moment); }

        /// <summary>Drop every pending and visible moment — abandoning a draw.</summary>
        public void Clear() { pending.Clear(); visible.Clear(); Clock = nextArrival = 0; }

        /// <summary>Expire read entries, then admit the next pending one if there is room
        /// and the gap has passed.</summary>
        public void Tick(float dt, Action<MatchMoment> appeared = null) {
            Clock += Math.Max(0f, dt);
            visible.RemoveAll(e => Clock - e.appeared >= ReadSeconds);
            if (visible.Count >= VisibleLimit || pending.Count == 0 || Clock < nextArrival)
                return;
            var next = pending.Dequeue();
            visible.Add(new Entry { moment = next, appeared = Clock });
            nextArrival = Clock + ArrivalGap;
            appeared?.Invoke(next);
        }
    }
}
