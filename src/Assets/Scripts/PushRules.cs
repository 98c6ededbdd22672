/*
 * Turns a push-availability snapshot into on-screen text. The fields hold the checked kind and the
 * numbers behind it. FeedbackMessage gives a fixed label for each kind. Message first tries a
 * variant that formats those numbers, then falls back to that fixed label.
 */
using UnityEngine;

namespace Torrinex
{
    /// <summary>Shared push availability result. It carries no input, physics, NetworkList, or RPC lifetime.</summary>
    public sealed class PushAvailability
    {
        public PushFeedbackKind kind;
        public WizardMotor target;
        public float energy, cost, range, cooldown, distance, charge;
        /// <summary>
        /// Any kind not listed here maps to an empty string, including Ready, OutOfRange and
        /// OpponentDown; those three get text only through Message.
        /// </summary>
        public static string FeedbackMessage(PushFeedbackKind kind) => kind switch
        {
            PushFeedbackKind.Rearm => "REARM",
            PushFeedbackKind.Cooldown => "PUSH COOLDOWN",
            PushFeedbackKind.Charging => "LUNGE",
            PushFeedbackKind.Armed => "LUNGE ARMED",
            PushFeedbackKind.Feint => "FEINT",
            PushFeedbackKind.Lunge => "PUSH",
            PushFeedbackKind.Hit => "HIT",
            PushFeedbackKind.Miss => "MISS",
            PushFeedbackKind.Expired => "LUNGE EXPIRED",
            PushFeedbackKind.Energy => "NO ENERGY",
            PushFeedbackKind.Airborne => "NO JUMP PUSH",
            PushFeedbackKind.Disabled => "WIZARD DISABLED",
            PushFeedbackKind.Recovering => "RECOVERING",
            PushFeedbackKind.Obstructed => "BLOCKED",
            _ => "",
        };
        /// <summary>
        /// With kind Energy, cost 25 and energy 12.34 this yields "NEED 25 · HAVE 12.3 / 25". Cost
        /// and range are shown with no decimals and cooldown with one, so a cooldown of 1.24 gives
        /// "READY IN 1.2S".
        /// </summary>
        public string Message => kind switch
        {
            PushFeedbackKind.Ready => $"PUSH READY (-{cost:0})",
            PushFeedbackKind.Hit => "HIT",
            PushFeedbackKind.Cooldown => $"READY IN {cooldown:0.0}S",
            PushFeedbackKind.Energy => $"NEED {cost:0} · HAVE {energy:0.0} / {cost:0}",
            PushFeedbackKind.Airborne => "GROUNDED ONLY",
            PushFeedbackKind.Recovering => "RECOVERING",
            PushFeedbackKind.OutOfRange => $"RANGE {range:0}M",
            PushFeedbackKind.Obstructed => "BLOCKED",
            PushFeedbackKind.OpponentDown => "OPPONENT DOWN",
            PushFeedbackKind.Disabled => "WIZARD DISABLED",
            _ => FeedbackMessage(kind)
        };
    }
}
