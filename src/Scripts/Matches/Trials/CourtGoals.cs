/*
 * Passes the local wizard's court events, goals, saves and match result to a GoalTracker, but only
 * on a court that counts, meaning a duel on a field that UsesBowl accepts. Begin builds a fresh
 * tracker on the shared record and subscribes to its Done event, so each completed goal is stored
 * as Recent along with the time. Until Begin runs, or after the tracker's Finished clears Began,
 * every input is dropped. MatchFinished turns the match report into a MatchOutcome, and the static
 * helpers read the saved record for banner text.
 */
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Watches the court's events for the local wizard and feeds them to a <see cref="GoalTracker"/>.
    /// </summary>
    public sealed class CourtGoals : MonoBehaviour
    {
        public Courtyard world;
        private GoalTracker tracker;
        private CourtFeedback feedback;

        /// <summary>The latest thing done, for the plate.</summary>
        public CourtGoal? Recent { get; private set; }
        public float RecentAt { get; private set; } = -100f;
        public const float PlateSeconds = 4f;
        public const float PlateDelay = 1.8f;

        public GoalTracker Tracker => tracker;

        /// <summary>Counts on the flats court, and nowhere else.</summary>
        public static bool Counts(Courtyard world) => world != null && world.Trials != null
                                                      && world.Trials.Duel && ArenaFields.UsesBowl(world.Trials.Field);

        private void Start()
        {
            feedback = world.GetComponent<CourtFeedback>();
            // The handler is removed again in OnDestroy. If the world has no CourtFeedback, no
            // moment events arrive, but Scored, Saved and MatchFinished still work when they are
            // called.
            if (feedback != null) feedback.Raised += On;
        }

        private void OnDestroy()
        {
            if (feedback != null) feedback.Raised -= On;
        }

        /// <summary>A match begins; a fresh tracker starts when the court counts.</summary>
        public void Begin()
        {
            // On a court that doesn't count, tracker becomes null, so every handler below returns
            // early until the next Begin.
            if (!Counts(world)) { tracker = null; return; }
            tracker = new GoalTracker(world.Trials.Field, CourtGoalsRecord.Shared);
            tracker.Done += Announce;
            tracker.Begin();
        }

        private void Announce(CourtGoal g) { Recent = g; RecentAt = Time.time; }

        private void On(CourtEvent e)
        {
            if (tracker == null || !tracker.Began) return;
            var local = world.LocalWizard;
            if (e.who == null || e.who != local) return;                 // Yours only.
            // Landings go to Landed with the crash flag, glide-held flag and fall strength. Every
            // other kind goes to Moment with the grounded state and the current time, which the
            // tracker compares against earlier dash and held-strike times.
            if (e.kind == CourtMoment.Land) tracker.Landed(local.LastLandingCrashed, local.input.FreeAirRollHeld, e.strength);
            else tracker.Moment(e.kind, local.Grounded, Time.time);
        }

        /// <summary>A goal was scored.</summary>
        public void Scored(int team, int scorerSeat, bool carried, bool aerial)
        {
            if (tracker == null || !tracker.Began) return;
            int mine = world.TeamOf(world.LocalWizard);
            bool byMe = scorerSeat == world.SeatOf(world.LocalWizard);
            // The score indexes assume exactly two teams, so 1 - mine picks the other side: mine 0
            // gives index 1.
            tracker.Scored(byMe, carried, aerial, world.Trials.DuelScore[mine], world.Trials.DuelScore[1 - mine], Time.time);
        }

        public void Saved(int slot)
        {
            // Only a save from the local wizard's own seat counts.
            if (tracker != null && tracker.Began && slot == world.SeatOf(world.LocalWizard)) tracker.Saved();
        }

        /// <summary>The match is over.</summary>
        public void MatchFinished(MatchReport report, bool forfeit)
        {
            if (tracker == null || !tracker.Began || report == null) return;
            var me = world.GetComponent<MatchExperience>();
            int mySlot = me != null ? me.LocalSlot : 0;
            int myTeam = Teams.TeamOf(mySlot), theirs = 0;
            bool humanOnTheirTeam = false;
            int botTier = -1;
            var room = OnlineRoom.Instance;
            for (int i = 0; i < report.players.Length; i++)
            {
                if (Teams.TeamOf(i) == myTeam) continue;
                theirs += report.GoldenTouches(i);
                // A zero bit in BotMask marks a human seat. One human on the other team is enough
                // to make the match count as human and to keep botTier from being set below.
                if (world.Networked && room != null && (room.BotMask & Teams.Bit(i)) == 0) humanOnTheirTeam = true;
            }
            // Offline bot matches take the session difficulty, or Adept when none is set, clamped.
            // In every other case botTier stays -1.
            if (!world.Networked && world.SecondPlayer == SecondPlayerMode.Bot)
                botTier = (int)SparringOpponents.Clamp((int)(GameSession.SessionDifficulty ?? SparringDifficulty.Adept));
            else if (world.Networked && !humanOnTheirTeam)
                botTier = (int)SparringDifficulty.Adept;                                  // Networked bots count as Adept.
            // A forfeit never counts as complete. Both scores fall back to 0 unless the report
            // holds exactly two entries.
            tracker.Finished(new MatchOutcome
            {
                complete = report.complete && !forfeit, won = report.Won(mySlot), human = humanOnTheirTeam, botTier = botTier,
                myScore = report.score != null && report.score.Length == 2 ? report.score[myTeam] : 0,
                theirScore = report.score != null && report.score.Length == 2 ? report.score[1 - myTeam] : 0,
                theirTouches = theirs,
            });
        }

        /// <summary>The banner's line.</summary>
        public static string Line(ArenaField field)
        {
            if (!ArenaFields.UsesBowl(field)) return "";
            var rec = CourtGoalsRecord.Shared;
            int n = rec.Count(field);
            var left = rec.Next(field);
            // For example, 7 goals done with goal X next gives "7/N GOALS  :  X", where N is
            // CourtGoalText.Count.
            return $"{n}/{CourtGoalText.Count} GOALS" + (left.HasValue ? $"  :  {CourtGoalText.Name(left.Value)}" : "  :  ALL DONE");
        }

        /// <summary>The first unfinished goal on either field, Forest first, then Kingdom.</summary>
        public static (ArenaField, CourtGoal)? NextAnywhere()
        {
            foreach (var f in new[] { ArenaField.Forest, ArenaField.Kingdom })
                if (CourtGoalsRecord.Shared.Next(f) is { } g) return (f, g);
            // Reached only when neither field has an unfinished goal.
            return null;
        }
    }
}
