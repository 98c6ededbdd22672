/*
 * Serializable data shapes for the forge: a job with its client and server status, error and
 * placement data; the session and availability replies; the saved draft, job list and request
 * options; and small start, look and error bodies. Their public fields are what Unity
 * serialization reads and writes, so renaming one changes the serialized field name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex
{
    [Serializable] public sealed class SyrinorJob
    {
        // Statuses and stages as the forge pages read them: the client's own (GameTerms), the failed ones and the server's refund states.
        public const string Queued = GameTerms.SyrinorForming, Live = "failed", Attached = "rejected";
        public const string ReadyForReveal = GameTerms.SyrinorComplete, HardFail = GameTerms.SyrinorRepeatedFailure;
        /// <summary>
        /// Unlike the client states above, these are literal strings rather than GameTerms
        /// constants.
        /// </summary>
        public const string ReadyForViewing = "ready_for_viewing", RefundPending = "refund_pending", RefundedVisible = "refunded", RefundDenied = "refund_denied";
        public string id, requestId, title, blurb, status, stage, error;
        public string serverStatus;
        public string artifactHash;
        public string errorCode, errorMessage;
        public bool hasMesh;
        public long created; public bool revealed; public CastingManifest manifest;
        public SyrinorPlacement placement; public CastingPlacementReply placementRequest;
        /// <summary>
        /// False for a null or empty errorCode without running the regex; otherwise Regex.IsMatch
        /// succeeds on a match anywhere in the code unless the pattern from CurrencyStore.En.BCQ()
        /// anchors itself.
        /// </summary>
        public bool HasErrorCode => !string.IsNullOrEmpty(errorCode) && Regex.IsMatch(errorCode, CurrencyStore.En.BCQ());
    }
    [Serializable] public sealed class SyrinorSession { public string token; public SyrinorJob[] items; public SyrinorAvailability availability; }
    /// <summary>
    /// busy is a string, not a flag, and no relation between attemptsUsed and maxNewAttempts is
    /// enforced here.
    /// </summary>
    [Serializable] public sealed class SyrinorAvailability { public bool canGenerate; public int maxNewAttempts, attemptsUsed; public string busy; }
    [Serializable] public sealed class SyrinorSave
    {
        /// <summary>
        /// Defaults come from field initializers, so a new save starts with this draft, an empty
        /// job list and readyEmail on.
        /// </summary>
        public string draft = CurrencyStore.En.E();
        public List<SyrinorJob> jobs = new();
        public string requestId, selectedId, failureSeenId;
        public bool readyEmail = true;
        public bool shortCeremony; public bool hasReadHallBook; public bool hasSeenHallStory;
        public int expectedPrice; public string termsVersion;
        public string requestBlurb; public string requestTestSource; public bool requestWithoutPayment; public bool requestPurchasedOnly;
    }
    [Serializable] public sealed class SyrinorStart { public string requestId, blurb; }
    [Serializable] public sealed class SyrinorLook { public string itemId; public SyrinorPlacement placement; }
    [Serializable] public sealed class SyrinorError { public string error; }
}
