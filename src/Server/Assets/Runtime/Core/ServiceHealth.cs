/*
 * Counts failures of outside services, keyed by service, operation, kind and detail, with at most
 * 64 keys between drains. PlayFab and Exception turn a PlayFab error or a caught exception into a
 * kind and detail and pass them to Report. Report updates the tally and logs a warning the first
 * time a key is seen. Drain sends each tally as a dictionary, adds a row for keys dropped by the
 * cap, and empties the pending state. The warning set is cleared only by Reset at startup, so each
 * key warns at most once per run.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PlayFab;
using UnityEngine;

namespace Torrinex
{
    public static class ServiceHealth
    {
        /// <summary>
        /// Error is the catch-all used when no other kind applies.
        /// </summary>
        public enum Kind { RateLimited, Timeout, Unavailable, Error }
        public const string Event = "service_problem";
        public const int MaxKinds = 64;

        private sealed class Tally
        {
            public string service, operation, kind, detail, requestId, itemId;
            public int count;
            public long firstAt, lastAt;
        }

        /// <summary>
        /// Shared static state: callers must run on one thread, since the dictionary and set are
        /// not locked.
        /// </summary>
        private static readonly Dictionary<string, Tally> pending = new Dictionary<string, Tally>();
        /// <summary>
        /// Keys already warned about. Drain does not clear this, so a key warns only once until
        /// Reset.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>
        /// Count of Report calls whose new key was refused by the cap.
        /// </summary>
        private static int omitted;

        /// <summary>
        /// Errors caused by the player's own input or account state are dropped before counting.
        /// </summary>
        private static readonly HashSet<PlayFabErrorCode> PlayerMistakes = new HashSet<PlayFabErrorCode>
        {
            PlayFabErrorCode.InvalidEmailOrPassword,
            PlayFabErrorCode.AccountNotFound,
            PlayFabErrorCode.EmailAddressNotAvailable,
            PlayFabErrorCode.NameNotAvailable,
            PlayFabErrorCode.InvalidPassword,
            PlayFabErrorCode.InvalidParams,
            PlayFabErrorCode.UsernameNotAvailable,
            PlayFabErrorCode.InvalidEmailAddress,
            PlayFabErrorCode.AccountBanned,
            PlayFabErrorCode.LobbyDoesNotExist,
            PlayFabErrorCode.LobbyPlayerNotPresent,
            PlayFabErrorCode.UsersAlreadyFriends,
            PlayFabErrorCode.AccountAlreadyLinked,
            PlayFabErrorCode.LinkedAccountAlreadyClaimed
        };

        // Static state survives play sessions without a domain reload; clear it at startup.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            pending.Clear();
            logged.Clear();
            omitted = 0;
        }

        /// <summary>What the player is told when an account call failed outside PlayFab's own error codes.</summary>
        public static string Message() => ShopText.ServiceUnavailable;

        /// <summary>
        /// Stable text for each kind, used both inside the key and as the reported kind. Any value
        /// not listed maps to the Error text.
        /// </summary>
        public static string Name(Kind kind)
        {
            switch (kind)
            {
                case Kind.RateLimited: return caa.eei.bjO();
                case Kind.Timeout: return caa.eei.bGA();
                case Kind.Unavailable: return caa.eei.bdv();
                default: return caa.eei.bjo();
            }
        }

        // Low-cardinality counters only. Never put Exception.Message, user-controlled IDs, room codes,
        // URLs, authenticated blob URLs, display names, or raw PlayFab error bodies in here.
        public static void Report(string service, string operation, Kind kind,
            string detail = null, string requestId = null, string itemId = null)
        {
            try
            {
                // A null detail concatenates as empty, so null and an empty detail share one key.
                string key = service + caa.eei.cZ() + operation + caa.eei.cZ() + Name(kind) + caa.eei.cZ() + detail;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (!pending.TryGetValue(key, out Tally tally))
                {
                    // Existing keys keep counting at the cap; only brand-new keys are dropped.
                    if (pending.Count >= MaxKinds) { omitted++; return; }
                    pending[key] = tally = new Tally
                    {
                        service = service, operation = operation, kind = Name(kind), detail = detail ?? caa.eei.E(),
                        firstAt = now
                    };
                }
                tally.count++;
                tally.lastAt = now;
                // Keeps the latest item ID that passes the length and pattern check. An invalid
                // one leaves the earlier value.
                if (itemId != null && itemId.Length <= 100 && Regex.IsMatch(itemId, caa.eei.bjP())) tally.itemId = itemId;
                // A missing or unparsable request ID leaves any earlier ID in place.
                if (Guid.TryParse(requestId, out Guid id)) tally.requestId = id.ToString(caa.eei.agL());
                // logged.Add runs only while under the cap, so past 64 logged keys no further
                // warnings are written.
                if (logged.Count < MaxKinds && logged.Add(key))
                    Debug.LogWarning(caa.eei.bjp() + service + caa.eei.Bq() + operation + caa.eei.Bq() + Name(kind) +
                        (string.IsNullOrEmpty(detail) ? caa.eei.E() : caa.eei.Bq() + detail));
            }
            catch (Exception) { }
        }

        public static void PlayFab(PlayFabError error, string itemId = null)
        {
            if (error == null || PlayerMistakes.Contains(error.Error)) return;
            string endpoint = error.ApiEndpoint ?? caa.eei.E();
            // For example "/Client/GetUserData" trims to "Client/GetUserData", which splits into
            // two parts. The service is then a prefix plus "client" and the operation is
            // "GetUserData".
            string[] parts = endpoint.Trim('/').Split('/');
            string service = parts.Length >= 2 ? caa.eei.bjq() + parts[0].ToLowerInvariant() : caa.eei.bjQ();
            string operation = parts.Length >= 2 ? parts[parts.Length - 1] : endpoint;
            string text = error.Error.ToString();
            // Checked in order: rate limiting first, then timeout, then unavailable. So an HTTP
            // 504 counts as a timeout, not unavailable. An HttpCode of 0 counts as unavailable.
            Kind kind = error.Error == PlayFabErrorCode.APIClientRequestRateLimitExceeded ||
                        text.Contains(caa.eei.bjR()) || text.Contains(caa.eei.bjr()) || error.HttpCode == 429
                ? Kind.RateLimited
                : text.Contains(caa.eei.bjS()) || text.Contains(caa.eei.bjs()) || error.HttpCode == 408 || error.HttpCode == 504
                    ? Kind.Timeout
                    : error.Error == PlayFabErrorCode.ServiceUnavailable ||
                      error.Error == PlayFabErrorCode.ConnectionError || error.HttpCode >= 500 || error.HttpCode == 0
                        ? Kind.Unavailable
                        : Kind.Error;
            // Detail is the error code's enum name, which is a fixed set.
            Report(service, operation, kind, text, itemId: itemId);
        }

        public static void Exception(string service, string operation, Exception e)
        {
            if (e == null) return;
            // Lower-cased so the substring tests below ignore case.
            string text = (e.GetType().Name + caa.eei.Bq() + e.Message).ToLowerInvariant();
            // Exceptions whose text contains this marker are not counted at all.
            if (text.Contains(caa.eei.bjT())) return;
            Kind kind = text.Contains(caa.eei.bjt()) || text.Contains(caa.eei.bjU()) ||
                        text.Contains(caa.eei.bju()) || text.Contains(caa.eei.bjV()) ? Kind.RateLimited
                    : text.Contains(caa.eei.bGA()) || text.Contains(caa.eei.bjv())
                        ? Kind.Timeout
                        : text.Contains(caa.eei.bdv()) || text.Contains(caa.eei.bjW()) || text.Contains(caa.eei.bjw()) ||
                          text.Contains(caa.eei.bjX()) || text.Contains(caa.eei.bjx())
                            ? Kind.Unavailable
                            : Kind.Error;
            // Only the exception type name is passed as detail; the message is used only for
            // classification.
            Report(service, operation, kind, e.GetType().Name);
        }

        public static void Drain(Action<Dictionary<string, object>> send)
        {
            // Nothing pending and nothing omitted means no rows are sent.
            if (pending.Count == 0 && omitted == 0) return;
            foreach (Tally tally in pending.Values)
                send(new Dictionary<string, object>
                {
                    [caa.eei.bjY()] = tally.service, [caa.eei.bjy()] = tally.operation, [caa.eei.bJu()] = tally.kind,
                    [caa.eei.bjZ()] = tally.detail, [caa.eei.bJY()] = tally.count, [caa.eei.bJy()] = tally.firstAt,
                    [caa.eei.bJZ()] = tally.lastAt, [caa.eei.bho()] = tally.requestId ?? caa.eei.E(),
                    [caa.eei.bjz()] = tally.itemId ?? caa.eei.E()
                });
            pending.Clear();
            // Summary row with fixed service, operation and kind labels that carries only the
            // omitted count.
            if (omitted > 0) send(new Dictionary<string, object>
            {
                [caa.eei.bjY()] = caa.eei.bKA(), [caa.eei.bjy()] = caa.eei.bKa(), [caa.eei.bJu()] = caa.eei.bja(), [caa.eei.bJY()] = omitted
            });
            // Reset after sending, so the next cycle starts with a fresh cap.
            omitted = 0;
        }
    }
}
