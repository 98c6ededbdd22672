using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>A change that every teammate must approve before it is applied.</summary>
    public enum ConfirmationAction { ControlModel }

    /// <summary>
    /// The teammates present on any transport (party, room, relay), by client id, as their transports report them.
    /// </summary>
    public static class PlayerPresence
    {
        const float Stale = 30f;
        static readonly Dictionary<ulong, (string name, float seen)> present = new Dictionary<ulong, (string, float)>();

        public static IReadOnlyCollection<ulong> Teammates => present.Keys;

        public static void Seen(ulong client, string name) => present[client] = (name, Time.realtimeSinceStartup);
        public static void Left(ulong client) => present.Remove(client);
        public static string Name(ulong client) => present.TryGetValue(client, out var entry) ? entry.name : null;

        /// <summary>Drops the teammates no transport has reported for a while.</summary>
        public static Task RefreshAllTransportsAsync()
        {
            float now = Time.realtimeSinceStartup;
            foreach (ulong client in present.Where(entry => now - entry.Value.seen > Stale).Select(entry => entry.Key).ToArray())
                present.Remove(client);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Asks the present teammates to approve an action and keeps whose approval is still missing. With nobody
    /// else present nothing is missing, so the action applies at once.
    /// </summary>
    public static class PlayerConfirmation
    {
        static readonly HashSet<ulong> approved = new HashSet<ulong>();

        public static ConfirmationAction? Action { get; private set; }
        /// <summary>Sent to the teammates when a request starts (transports listen).</summary>
        public static event Action<ConfirmationAction> Requested;

        public static bool Pending => Action != null && MissingApprovals().Length > 0;

        public static ulong[] MissingApprovals() => PlayerPresence.Teammates.Where(client => Action == null || !approved.Contains(client)).ToArray();

        public static string Name(ulong client) => PlayerPresence.Name(client) ?? "A teammate";

        public static Task Start(ConfirmationAction action)
        {
            Action = action;
            approved.Clear();
            Requested?.Invoke(action);
            return Task.CompletedTask;
        }

        /// <summary>A teammate's answer to the current request.</summary>
        public static void Answer(ulong client, ConfirmationAction action, bool approve)
        {
            if (Action != action) return;
            if (approve) approved.Add(client);
            else Action = null;
        }
    }
}
