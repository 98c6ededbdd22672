/*
 * Holds one locally chosen imported clip between two calls. Start records the clip, inventory,
 * spotlight window, seat, revision and start time. Sample hands back the clip and its elapsed time
 * while all of those still agree. Clear resets the state, and Sample reports nothing until a later
 * Start succeeds.
 */
using UnityEngine;

namespace Torrinex
{
    // Revalidates the clip, its ownership, the victory window, seat, revision
    // and elapsed time on every sample; any mismatch clears the playback.
    internal sealed class VictoryImportedPlayback
    {
        string id; IShopInventory inventory; CelebrationClip selected;
        VictorySpotlight.Window window; int actor, look; double startedAt;

        /// <summary>
        /// Refuses when networked or not ready, when the clip isn't found in the owned inventory,
        /// when the window is invalid or now is past its startedAt + 6, or when the seat isn't
        /// among the winners.
        /// </summary>
        public bool Start(string value, IShopInventory owned, VictorySpotlight.Window current,
            int seat, double now, int revision, bool ready, bool networked)
        {
            CelebrationClip clip = CelebrationLibrary.FindPlayerClip(value, owned);
            if (networked || !ready || clip == null || !VictorySpotlight.Valid(current, current.epoch, now, 6) ||
                now >= current.startedAt + 6 || !Teams.Occupied(VictorySpotlight.WinnerMask(current.winner,
                    current.participants), seat)) return false;
            id = value; inventory = owned; selected = clip; window = current;
            actor = seat; look = revision; startedAt = now; return true;
        }
        public bool Sample(VictorySpotlight.Window current, int seat, double now, int revision,
            bool ready, out CelebrationClip clip, out float elapsed)
        {
            clip = null; elapsed = 0;
            if (selected == null) return false;
            if (!ready || seat != actor || revision != look || current.epoch != window.epoch ||
                current.startedAt != window.startedAt || current.winner != window.winner ||
                current.participants != window.participants || double.IsNaN(now) || double.IsInfinity(now) ||
                now < startedAt || now >= window.startedAt + 6 ||
                CelebrationLibrary.FindPlayerClip(id, inventory) != selected)
            { Clear(); return false; }
            // Measured from Start's time, not from the window's start.
            elapsed = (float)(now - startedAt);
            CelebrationClip.Frame ignored; float phase;
            if (!selected.TrySample(elapsed, out ignored, out phase))
            { Clear(); elapsed = 0; return false; }
            clip = selected; return true;
        }
        /// <summary>
        /// actor and look stay set, but they are not read until Start overwrites them, because
        /// Sample exits early while selected is null.
        /// </summary>
        public void Clear()
        {
            id = null; inventory = null; selected = null;
            window = default(VictorySpotlight.Window); startedAt = 0;
        }
    }
}
