using UnityEngine;

namespace Torrinex
{
    // What kind of match a label names: practice alone, a bot, a local or online game of some kind.
    public enum MatchLabelKind { Practice, Bot, Local, Private, Quick, Ranked, Party, Cup }

    // The match screen used to show the size and venue as two unrelated chips; a player should
    // not have to reconstruct "what am I watching" from two fragments. This composes them into
    // one descriptive line, shared by the opening intro and the post-match result.
    public static class MatchLabel
    {
        /// <summary>
        /// Cup and practice ignore the size. A bot match shows the size only for teams. One-on-one
        /// it names the difficulty when known and otherwise reads as sparring.
        /// </summary>
        public static string Mode(MatchLabelKind kind, int teamSize,
                                  SparringDifficulty? bot = null)
        {
            string size = Size(teamSize);
            switch (kind)
            {
                case MatchLabelKind.Bot:
                    return teamSize > 1
                        ? size + Language.ModeBots1v1
                        : bot.HasValue
                            ? Language.ModeBotIs + bot.Value + Language.ModeBotOpponent
                            : Language.ModeSparring;
                case MatchLabelKind.Local: return Language.ModeLocalPlay + size;
                case MatchLabelKind.Private: return Language.ModePrivate + size;
                case MatchLabelKind.Quick: return Language.ModeQuickMatch + size;
                case MatchLabelKind.Ranked: return Language.ModeRanked + size;
                case MatchLabelKind.Party: return Language.ModePartyMatch + size;
                case MatchLabelKind.Cup: return Language.ModeFriendlyCup;
                default: return Language.ModePractice;
            }
        }

        public static string Size(int teamSize)
        {
            // Clamped to 1..3, so 0 is shown as size 1 and 5 as size 3.
            int t = teamSize < 1 ? 1 : teamSize > 3 ? 3 : teamSize;
            return t + Language.Times + t;
        }

        // A venue's name is the one thing about it worth showing.
        public static string Court(ArenaField field)
        {
            return ArenaFields.Name(field);
        }

        // Mode, size and venue read as one phrase.
        public static string Describe(MatchLabelKind kind, int teamSize, SparringDifficulty? bot,
                                      ArenaField field)
        {
            return Mode(kind, teamSize, bot) + Language.MatchLabelSep + Court(field);
        }

        // The present match, for screens that are not built from a result: the reprise of the
        // state just played, and the sheet asked for mid-match. Everything the description needs
        // is already on the world that is running, so nothing is guessed or remembered.
        public static MatchLabelKind Current(Courtyard world, out int teamSize,
                                             out SparringDifficulty? bot)
        {
            bot = null;
            // Fewer than three seats, or no world, count as two, so teamSize is at least 1. Five
            // seats give 2.
            int seats = world != null && world.Seats > 2 ? world.Seats : 2;
            teamSize = seats / 2;
            if (world == null)
                return MatchLabelKind.Practice;
            if (!world.Networked)
            {
                // Bot mode returns Bot even without a WizardBot on the second seat, and bot then
                // stays null.
                if (world.SecondPlayer == SecondPlayerMode.Bot)
                {
                    WizardBot magus = world.Second != null ? world.Second.GetComponent<WizardBot>() : null;
                    if (magus != null)
                        bot = magus.Difficulty;
                    return MatchLabelKind.Bot;
                }
                return world.SecondPlayer == SecondPlayerMode.Gamepad
                    ? MatchLabelKind.Local
                    : MatchLabelKind.Practice;
            }
            OnlineRoom room = OnlineRoom.Instance;
            RankedMatch.State state = RankedMatch.Status;
            // A cup runs through the same ranked match state, so it is named before ranked.
            bool backed = state == RankedMatch.State.Waiting || state == RankedMatch.State.Settled
                       || state == RankedMatch.State.Disputed;
            if (backed && RankedMatch.Mode == MatchModes.Cup)
                return MatchLabelKind.Cup;
            if (backed)
                return MatchLabelKind.Ranked;
            if (room != null && room.PartyRoom)
                return MatchLabelKind.Party;
            if (room != null && room.Quick)
                return MatchLabelKind.Quick;
            return MatchLabelKind.Private;
        }

        public static string DescribeCurrent(Courtyard world)
        {
            int ts;
            SparringDifficulty? bot;
            MatchLabelKind kind = Current(world, out ts, out bot);
            // Without trials the venue falls back to Classic.
            return Describe(kind, ts, bot, world != null && world.Trials != null
                ? world.Trials.Field : ArenaField.Classic);
        }
    }
}
