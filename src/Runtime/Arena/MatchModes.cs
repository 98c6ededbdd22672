/*
 * Fills a MatchReport from a running Courtyard and turns a report back into display text. Describe
 * resets the report, then takes one of two paths. Networked matches read mode, bot seats and
 * accounts from the OnlineRoom and may be counted for rewards. Offline matches are named Tutorial,
 * Local or Bots and are never counted. Label, Name, IsOnline and NoXpReason only read the mode
 * string and other report fields, so a report Describe never filled gets their fallback text.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    // One place owns the shape of a finished match: the kind, who played it, and whether it
    // counted.
    public static class MatchModes
    {
        /// <summary>
        /// These are the values Describe writes to report.mode and that every switch below compares
        /// against.
        /// </summary>
        public const string Ranked1v1 = "ranked-1v1";
        public const string Ranked2v2 = "ranked-2v2";
        public const string Ranked3v3 = "ranked-3v3";
        public const string Cup = "cup";
        public const string Quick1v1 = "quick-1v1";
        public const string Quick2v2 = "quick-2v2";
        public const string Party = "party";
        public const string Private = "private";
        public const string Bots = "bots";
        public const string Local = "local";
        public const string Tutorial = "tutorial";

        /// <summary>
        /// Bots, Local and Tutorial are left out; IsOnline adds PartyService.LocalMode on its own.
        /// </summary>
        public static readonly string[] Online =
            { Ranked1v1, Ranked2v2, Ranked3v3, Cup, Quick1v1, Quick2v2, Party, Private };

        // Fills in the mode, the accounts and bots that took part, and whether the match counts
        // for rewards.
        public static void Describe(Courtyard world, MatchReport report)
        {
            if (world == null || report == null)
                return;
            // Seat count is never below 2, even with no player array. Team size is half of it, at
            // least 1: 6 seats give 3 and 5 give 2.
            int count = Mathf.Max(2, report.players?.Length ?? 2);
            report.field = (int)world.Trials.Field;
            report.hoops = (int)world.Trials.Hoops;
            report.teamSize = Mathf.Max(1, count / 2);
            // The value -1 marks no forfeit and no bot difficulty; Label appends a difficulty only
            // when it is 0 or more.
            report.forfeit = -1;
            report.overtime = false;
            report.botDifficulty = -1;
            report.bots = 0;
            // Every seat starts as Language.Empty, so bot seats and seats with no known account
            // keep it.
            report.accounts = new string[count];
            for (int i = 0; i < count; i++)
                report.accounts[i] = Language.Empty;
            // A scripted course is one where a goal can end the match for a player, or where a
            // FirstSteps or Onboarding component is active. It is named Tutorial offline and
            // blocks counting online.
            bool authoredCourse = world.Trials.Match.GoalEndsMatchFor >= 0
                || (world.GetComponent<FirstSteps>()?.Active ?? false)
                || (world.GetComponent<Onboarding>()?.Active ?? false);
            if (world.Networked)
            {
                OnlineRoom room = OnlineRoom.Instance;
                int botMask = room.BotMask;
                report.bots = Teams.Count(botMask, count);
                if (report.bots > 0)
                    report.botDifficulty = (int)room.PartyBotDifficulty;
                bool teamRoom = room.TeamRoom;
                // A match room with teams is Cup if the party service reports a cup match,
                // otherwise Ranked3v3 at 6 seats and Ranked2v2 below that. Without teams it is
                // Ranked1v1. Outside match rooms, quick rooms split by teams, then party rooms
                // follow, and anything left is Private.
                report.mode = room.MatchRoom ? teamRoom
                    ? (PartyService.Instance != null && PartyService.Instance.CupMatch
                        ? MatchModes.Cup
                        : count == 6 ? Ranked3v3 : Ranked2v2)
                    : Ranked1v1
                    : room.Quick ? teamRoom ? Quick2v2 : Quick1v1 : room.PartyRoom ? Party : Private;
                for (int seat = 0; seat < count; seat++)
                {
                    if ((botMask & Teams.Bit(seat)) != 0)
                        continue;
                    // The local seat uses its own signed-in id; other seats take the room's
                    // record, and null becomes Language.Empty.
                    string player = seat == world.LocalSeat && PlayFabAccount.Instance.SignedIn
                        ? PlayFabAccount.Instance.PlayerId
                        : room.ParticipantAccount(seat);
                    report.accounts[seat] = player ?? Language.Empty;
                }
                // Rewards are settled from these rows. Only a match with a full set of distinct
                // valid accounts is counted.
                report.counted = !CollectorNetworkCheck.SuppressAccountRewards && !authoredCourse && report.bots == 0
                                 && !room.Tuned && !room.FreePlay
                                 && Array.TrueForAll(report.accounts, NetworkProtocol.ValidPlayFabId)
                                 && report.accounts.Distinct().Count() == count;
                return;
            }
            // A gamepad second player is Local; any other second-player setting counts as Bots.
            report.mode = authoredCourse ? Tutorial : world.SecondPlayer == SecondPlayerMode.Gamepad
                ? Local : Bots;
            for (int seat = 1; seat < count; seat++)
            {
                // Seat 0 is skipped. Each enabled WizardBot adds one bot, and the highest
                // difficulty among them is kept.
                WizardBot magus = world.Seat(seat)?.GetComponent<WizardBot>();
                if (magus != null && magus.enabled)
                {
                    report.bots++;
                    report.botDifficulty = Mathf.Max(report.botDifficulty, (int)magus.Difficulty);
                }
            }
            // If the setting is Bot but no enabled bot was found, every seat except seat 0 is
            // assumed to be a bot. The difficulty comes from the session, or from the selected
            // sparring opponent when the session has none.
            if (report.mode == Bots && report.bots == 0
                && world.SecondPlayer == SecondPlayerMode.Bot)
            {
                report.bots = count - 1;
                report.botDifficulty = (int)(GameSession.SessionDifficulty ?? SparringOpponents.Selected);
            }
            if (PlayFabAccount.Instance.SignedIn)
                report.accounts[0] = PlayFabAccount.Instance.PlayerId ?? Language.Empty;
            report.counted = false;
        }

        // What a result screen should call the match. Internal identifiers stay in code.
        public static string Label(MatchReport report)
        {
            if (report == null || string.IsNullOrEmpty(report.mode))
                return Language.MatchFriendly;
            // For teamSize 2 this gives "2", the Times text, "2". Only the party, private, bots
            // and local labels append it.
            string size = report.teamSize.ToString() + Language.Times + report.teamSize;
            switch (report.mode)
            {
                case Ranked1v1: return Language.ModeRankedOneVOne;
                case Ranked2v2: return Language.ModeRankedTwoVTwo;
                case Ranked3v3: return Language.ModeRankedThreeVThree;
                case Cup: return Language.ModeFriendlyCup;
                case Quick1v1: return Language.ModeQuickMatchOneVOne;
                case Quick2v2: return Language.ModeQuickMatchTwoVTwo;
                case Party: return Language.ModePartyMatch + size;
                case Private: return Language.ModePrivate + size;
                case Bots:
                    return Language.ModeBotsLabel + size + (report.botDifficulty >= 0
                        ? Language.MatchDifficultyOpen + SparringOpponents.Label((SparringDifficulty)report.botDifficulty)
                        : Language.Empty);
                case Local: return Language.ModeLocalPlay + size;
                case Tutorial: return Language.ModeTraining;
                default: return Language.MatchFriendly;
            }
        }

        // A noun, for the page title and the headline.
        public static string Name(string mode)
        {
            // Unlike Label, this names PartyService.LocalMode, and it returns free play rather
            // than friendly for any other string, null included.
            switch (mode)
            {
                case Ranked1v1: return Language.ModeRankedOneVOne;
                case Ranked2v2: return Language.ModeRankedTwoVTwo;
                case Ranked3v3: return Language.ModeRankedThreeVThree;
                case Cup: return Language.ModeFriendlyCup;
                case Quick1v1: return Language.ModeQuickMatchOneVOne;
                case Quick2v2: return Language.ModeQuickMatchTwoVTwo;
                case Party: return Language.ModePartyMatchLabel;
                case Private: return Language.ModePrivateMatch;
                case Bots: return Language.ModeBots;
                case Local: return Language.ModeLocal;
                case Tutorial: return Language.ModeTraining;
                case PartyService.LocalMode: return Language.ModeCrossPlatformParty;
                default: return Language.MatchFreePlay;
            }
        }

        // Whether the mode was played over the network, the cross-platform party's own mode included.
        public static bool IsOnline(string mode)
            { return Array.IndexOf(Online, mode) >= 0 || mode == PartyService.LocalMode; }

        /// <summary>
        /// The checks run in order, so a tutorial with bots gives the training reason.
        /// report.counted is not consulted.
        /// </summary>
        public static string NoXpReason(MatchReport report)
        {
            if (report == null)
                return Language.Empty;
            if (report.mode == Tutorial) return Language.RewardReasonTrainingMatches;
            if (report.mode == Local) return Language.RewardReasonLocalMatches;
            if (report.bots > 0) return Language.RewardReasonSparringMatches;
            if (!PlayFabAccount.Instance.SignedIn) return Language.RewardReasonSignedInAccounts;
            return Language.RewardReasonPlayFabRecords;
        }
    }
}
