using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using PlayFab;
using PlayFab.ClientModels;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Networking;
#nullable enable
namespace Torrinex
{
    public sealed class AnalyticsActivityClock
    {
        /// <summary>Engaged seconds accumulated by this clock.</summary>
        public double Seconds { get; private set; }
        /// <summary>Seconds not yet drained.</summary>
        public double Pending { get; private set; }
        /// <summary>
        /// Starting at the 30-second limit means no time is credited until the first input.
        /// </summary>
        double idle = 30d;
        /// <summary>
        /// Accumulates eligible time. Input resets the idle window; time is
        /// credited only until 30 seconds have passed without input.
        /// </summary>
        public bool Tick(double dt, bool eligible, bool input)
        {
            // Ineligible or non-finite ticks return early without advancing idle, so the idle
            // window pauses rather than expiring.
            if (!eligible || dt <= 0d || double.IsNaN(dt) || double.IsInfinity(dt))
                return false;
            if (input) idle = 0d;
            // A tick that crosses the limit is credited only in part: idle 25 and dt 10 credit 5.
            double credited = Math.Min(dt, Math.Max(0d,
                30d - idle));
            idle += dt;
            Seconds += credited;
            Pending += credited;
            return credited > 0d;
        }
        /// <summary>
        /// Returns and clears the currently pending time.
        /// </summary>
        public double Drain()
        {
            double result = Pending;
            Pending = 0d;
            return result;
        }
    }
    /// <summary>
    /// Pure identity state for PostHog. The SDK ID is deliberately isomorphic
    /// to the PlayFab ID; each non-empty change must pass through reset before
    /// the next identify or aliasing call.
    /// </summary>
    public sealed class AnalyticsPlayerIdentity
    {
        public const string Prefix = "playfab:";
        public string? PlayerId { get; private set; }
        string playerName = "", email = "", aliasedEmail = ""; bool isInternal, initialized;
        public void Synchronize(string? sdkId, string? id, string? name, string? address,
            bool admin, Action reset,
            Action<string, Dictionary<string, object>> identify,
            Action<string>? merge = null)
        {
            id = string.IsNullOrWhiteSpace(id) ? null : id;
            // When signed out, the name, email and admin flag are blanked so stale values are
            // neither compared nor sent.
            name = id == null ? "" : name ?? "";
            address = id == null ? "" : address ?? "";
            admin = id != null && admin;
            string? next = id == null ? null : Prefix + id;
            // An unprefixed SDK ID is kept on a first sign-in, so identify runs on it without a
            // reset. A prefixed ID, or any change after a player was known, is reset first.
            if (sdkId != next && (PlayerId != null || sdkId?.StartsWith(Prefix, StringComparison.Ordinal) == true))
                reset();
            bool changed = !initialized || PlayerId != id || playerName != name ||
                email != address || isInternal != admin || sdkId != next;
            PlayerId = id; playerName = name; email = address; isInternal = admin;
            if (id != null && changed)
            {
                // Cleared before identify and set again only at the end, so if identify throws,
                // the next call sees a change and identifies again.
                initialized = false;
                identify(next!, new Dictionary<string, object>
                {
                    [AnalyticsKeys.PlayfabId] = id,
                    ["name"] = name,
                    [AnalyticsKeys.Email] = address,
                    [AnalyticsKeys.IsInternal] = admin
                });
            }
            string? key = MergeKey(address);
            if (id != null && merge != null && key != null && (changed || key != aliasedEmail))
            { merge(key); aliasedEmail = key; }
            // Signing out forgets the merged key, so signing in again with the same email merges
            // again.
            if (id == null) aliasedEmail = null;
            initialized = true;
        }
        public static string? MergeKey(string? address)
        {
            string? key = address?.Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(key) || key.IndexOf('@') <= 0 ||
                key.IndexOf('@') >= key.Length - 1 || key.Contains(' ') ? null : key;
        }
        public PostHogUnity.PostHogEvent Enrich(PostHogUnity.PostHogEvent e)
        {
            bool p = PlayerId != null;
            e.Properties[AnalyticsKeys.Authenticated] = e.Properties[AnalyticsKeys.PlayfabLoggedIn] = p;
            if (p)
            {
                e.Properties[AnalyticsKeys.PlayfabId] = PlayerId!;
                e.Properties[AnalyticsKeys.PlayerName] = playerName;
                e.Properties[AnalyticsKeys.Email] = email;
            }
            // This is only ever set to true, never written as false.
            if (isInternal) e.Properties[AnalyticsKeys.IsInternal] = true;
            return e;
        }
    }
    /// <summary>Canonical appearance identity for a set of items.</summary>
    static class AppearanceIdentity
    {
        /// <summary>
        /// Includes the authored-data revision, the active content cache and
        /// its revision, and each item's serialized data and content package.
        /// </summary>
        public static string Key(IEnumerable<Oddment?> items)
        {
            var s = new StringBuilder();
            // The identity hash tells a replaced cache instance apart even when its revision
            // number matches.
            s.Append(CollectionAsset.AuthoringRevision).Append('|')
                .Append(RuntimeHelpers.GetHashCode(ContentCache.Shared)).Append('|')
                .Append(ContentCache.Shared.Revision).Append('|');
            foreach (var o in items)
                if (o != null)
                {
                    string json = JsonUtility.ToJson(o);
                    string context = o.contentPackage == null ? "" : JsonUtility.ToJson(o.contentPackage);
                    // Each piece is length-prefixed so different item lists cannot concatenate to
                    // the same key, e.g. "ab"+"c" versus "a"+"bc". Null items are skipped, so they
                    // do not change the key.
                    s.Append(json.Length).Append(':').Append(json)
                        .Append(context.Length).Append(':').Append(context);
                }
            return s.ToString();
        }
    }
    /// <summary>
    /// Arena dressing flags for lights and pennants.
    /// </summary>
    public sealed class ArenaDressing : MonoBehaviour
    {
        public bool light, pennant;
        public const float FlushLimit = .05f;
    }
    /// <summary>
    /// Feet-above-floor reachability rule.
    /// </summary>
    public static class ArenaReach
    {
        /// <summary>
        /// Allowance added above the highest reachable feet position.
        /// </summary>
        public const float BodyReach = 2.3f;
        /// <summary>
        /// Sum of every speed contribution available at launch.
        /// </summary>
        public static float LaunchSpeed(MagicTuning t) =>
            t.moveSpeed * t.sprintSpeedMultiplier + t.freestyleJumpSpeed +
            t.freestyleAirJumpSpeed + t.emberBounceSpeed +
            t.momentumTransferGain * t.maxEmberSpeed;
        /// <summary>
        /// Peak feet height under gravity for a launch. When thrust exceeds
        /// gravity, sustained thrust is added for as long as concentration lasts.
        /// </summary>
        public static float HighestFeet(MagicTuning t)
        {
            // Gravity is floored at 0.1 so the division stays finite.
            float g = Mathf.Max(.1f, t.freestyleGravity), v = LaunchSpeed(t);
            float limit = v * v / (2f * g);
            if (t.sprintCost > 0f && t.freestyleThrust > g)
            {
                // The thrust phase lasts capacity / cost. Example: v 10, g 10, thrust 15 gives a 5
                // and fuel 2, so 20 + 10 + 400/20 = 50. Without thrust the same launch peaks at 5.
                float fuel = t.ConcentrationCapacity / t.sprintCost, a = t.freestyleThrust - g;
                float vAtCap = v + a * fuel;
                limit = v * fuel + a * fuel * fuel * .5f + vAtCap * vAtCap / (2f * g);
            }
            return limit;
        }
        public static bool Reachable(ArenaShape shape, float highestFeet, Vector3 local) =>
            shape.Clearance(local) > 0f && local.y < highestFeet + BodyReach;
    }
    /// <summary>Arena fields: names, descriptions and selection helpers.</summary>
    public static class ArenaFields
    {
        public const int Count = 3;
        public static bool OnlineAllowed(ArenaField field) => UsesBowl(field);
        /// <summary>Matchmaking alternates between bowl arenas; otherwise the preferred one is used when allowed online.</summary>
        public static ArenaField OnlineChoice(ArenaField preferred, bool matchmaking,
            int draw) => matchmaking ? draw % 2 == 0 ? ArenaField.Forest : ArenaField.Kingdom
            : OnlineAllowed(preferred) ? preferred : ArenaField.Forest;
        public static bool UsesBowl(ArenaField field) =>
            field == ArenaField.Forest || field == ArenaField.Kingdom;
        public static string Name(ArenaField field) => field switch
        {
            ArenaField.Kingdom => "Kingdom", ArenaField.Forest => "Echoing Forest",
            _ => "Small Courtyard"
        };
        public static string Description(ArenaField field) => field switch
        {
            ArenaField.Kingdom => "Ivy Ring Green, territorial ladders, and hidden stone lifts from the Crown Stair's lower ring.",
            ArenaField.Forest => "Lamplit canopy canyon with tapered trunks, tropical green leaves, golden fireflies, and an owl patrol.",
            _ => "Three-point hardwood: no baskets, half-height teams, half-length lose play, or maximum 4."
        };
        /// <summary>
        /// Any out-of-range value falls back to Court.
        /// </summary>
        public static ArenaField Clamp(int value) => value is >= 0 and < Count
            ? (ArenaField)value : ArenaField.Court;
        public static ArenaField Cycle(ArenaField field, int direction) =>
            (ArenaField)(((int)field + direction % Count + Count) % Count);
    }
}
