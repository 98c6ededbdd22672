/*
 * Builds the post-match screen from the local MatchExperience report and shows the step chosen by
 * postPhase: result, contribution, rewards or scoreboard. BuildPostMatch tears down and rebuilds
 * the whole layout on each call, so changing phase means calling it again. The step builders place
 * labels on collectorPanel and keep some of them (postTotal, postProgress, postRankedChange,
 * postProgressFill) in shared fields for code that updates them later. The reward step picks one
 * of three layouts from RankedMatch state and exp.CloudCareer. The two dialog methods re-read the
 * report from the world each time they open.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Calling Complete() before reading Report means the screen is built from whatever report
        /// Complete leaves in place. A new report id sends the flow back to the Result step, while
        /// rebuilding for the same id keeps the current step.
        /// </summary>
        void BuildPostMatch()
        {
            var experience = world.GetComponent<MatchExperience>();
            experience.Complete();
            var match = experience.Report;
            if (postMatchId != match?.id) { postMatchId = match?.id; postPhase = PostMatchPhase.Result; }
            postConfirmed = match?.complete == true;
            postBegan = Time.unscaledTime;
            rewardSoundAt = postBegan;
            // Label and fill references from an earlier build are cleared so that only the builder
            // run in this pass can set them again.
            postXpTitle = postXpLine = postTotal = postProgress = postStatus = postRankedChange = null;
            postProgressFill = null;
            postLandingAction = null;
            panel.gameObject.SetActive(false);
            // A new focus group is created on every build, so no focus entries survive from the
            // previous layout.
            collectorFocus = new MenuFocusGroup(true);
            collectorStage = null;
            // The surface is created at zero size and then stretched to fill its parent. The
            // content inside is a fixed 1600×900 rect centred on it, and every coordinate below is
            // measured within that rect.
            collectorSurface = Rect("PostMatch", surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch((RectTransform)collectorSurface.transform);
            collectorSurface.AddComponent<Image>().color = PostCard;
            MenuArt.Backdrop(collectorSurface.transform, MenuArt.KingdomBackdrop);
            collectorPanel = Rect("PostMatchContent", collectorSurface.transform, 0, 0, 1600, 900);
            collectorPanel.anchorMin = collectorPanel.anchorMax = collectorPanel.pivot = new Vector2(.5f, .5f);
            collectorPanel.anchoredPosition = Vector2.zero;
            // The sigil and title only appear on the contribution and reward steps. The result
            // step and the scoreboard step leave this header area empty.
            if (postPhase == PostMatchPhase.Contribution || postPhase == PostMatchPhase.Rewards)
            {
                var sigil = Rect("Sigil", collectorPanel, 64, 803, 52, 58).gameObject.AddComponent<EmberSigil>();
                sigil.color = Gold; sigil.raycastTarget = false;
                PostLabel("Last Ember Standing", 132, 809, 340, 46, 30, Paper, true);
            }
            // The notice chip starts hidden. It is shown after the step builder runs, and only if
            // the builder put text into collectorNotice.
            var notice = Rect("Notice", collectorPanel, 264, 733, 1072, ChipHeight);
            MenuArt.Panel(notice, PostCard, false);
            postNoticeBacking = notice.gameObject;
            postNoticeBacking.SetActive(false);
            collectorNotice = PostLabel("", 280, 735, 1030, 36, 17, Paper, false);
            // A null report or an incomplete one both land here. The exit action depends on
            // whether the world is networked, and the method returns before any step builder runs.
            if (match?.complete != true)
            {
                PostCardAt("NoMatch", 220, 215, 740, 455);
                PostLabel("No match to display.", 276, 270, 628, 90, 40, Paper, true);
                PostLabel("The shared scorekeeper did not receive a completed match report.", 276, 400, 628, 70, 24, PostMuted, false);
                PostButton("ExitButton", world.Networked ? "Leave Courtyard" : "Return Home", 1270, 813, 250,
                    () => { if (world.Networked) LeaveRoomByChoice(); else ReturnHome(); });
                FinishCollectorFocus();
                return;
            }
            // Default covers the Scoreboard step and any phase not listed.
            switch (postPhase)
            {
                case PostMatchPhase.Result: BuildResultReveal(experience, match); break;
                case PostMatchPhase.Contribution: BuildContribution(experience, match); break;
                case PostMatchPhase.Rewards: BuildProgression(experience, match); break;
                default: BuildPostScoreboard(experience, match); break;
            }
            notice.gameObject.SetActive(!string.IsNullOrEmpty(collectorNotice.text));
            if (postPhase == PostMatchPhase.Contribution || postPhase == PostMatchPhase.Rewards)
            {
                // The Scoreboard shortcut appears only on the contribution step. On the reward
                // step, Next sits further right, at 1290 instead of 1054, to fill the space it
                // leaves.
                if (postPhase != PostMatchPhase.Rewards)
                    PostButton("ScoreboardButton", "Scoreboard", 1330, 813, 210, () => SetPostPhase(PostMatchPhase.Scoreboard));
                // Next moves to postPhase + 1, so it depends on the PostMatchPhase values being
                // declared in step order.
                var next = PostButton("NextButton", postPhase == PostMatchPhase.Result ? "See Contribution" :
                    postPhase == PostMatchPhase.Contribution ? "See Rewards" : "Play Again",
                    postPhase == PostMatchPhase.Rewards ? 1290 : 1054, 813, 250, () => SetPostPhase(postPhase + 1));
                // FinishCollectorFocus runs before Focus, so the button is already registered in
                // the group when it gets focus.
                FinishCollectorFocus();
                collectorFocus.Focus(next);
            }
            else
            {
                FinishCollectorFocus();
                // postLandingAction was reset to null earlier, so focus is set here only if this
                // pass's builder assigned one.
                if (postLandingAction != null) collectorFocus.Focus(postLandingAction);
            }
        }
        /// <summary>
        /// The result step draws the same layout as the scoreboard step.
        /// </summary>
        void BuildResultReveal(MatchExperience exp, MatchReport report)
        {
            BuildPostScoreboard(exp, report);
        }
        void BuildContribution(MatchExperience exp, MatchReport report)
        {
            PostCardAt("ContributionCard", 250, 124, 710, 596);
            PostLabel("Points contributed", 310, 156, 590, 46, 25, PostMuted, false);
            // The total label starts at "0" and is kept in postTotal, so the figure shown is
            // whatever later code writes into it.
            postTotal = PostLabel("0", 310, 211, 590, 120, 106, Paper, true);
            PostLabel("by you", 310, 334, 590, 48, 32, Paper, false);
            PostRule(310, 405, 590);
            // grouped is read by index 0–2, in the same order as rows and kinds. The "Support" row
            // uses the Magic icon.
            var grouped = report.ContributionPoints(exp.LocalSlot);
            var rows = new[] { "Damage", "Defense", "Support" };
            var kinds = new[] { MatchMeasurements.Damage, MatchMeasurements.Defense, MatchMeasurements.Magic };
            for (int i = 0; i < rows.Length; i++)
            {
                // Each row is placed TrayRow + 20 units below the last one, starting at y 425.
                float y = 425 + i * (TrayRow + 20);
                PostIcon(314, y + 7, kinds[i]);
                PostLabel(rows[i], 390, y, 335, TrayRow, 29, Paper, true);
                PostLabel("+" + grouped[i].ToString("N0"), 744, y, 156, TrayRow, 30, Paper, true, TextAnchor.MiddleRight);
            }
            PostButton("BreakdownButton", "Where it came from", 300, 658, 400, ShowPointBreakdown);
        }
        /// <summary>
        /// Opens a receipt dialog over the current screen. It rebuilds its figures from
        /// report.moments rather than reusing the values shown on the card.
        /// </summary>
        void ShowPointBreakdown()
        {
            var exp = world.GetComponent<MatchExperience>();
            var match = exp.Report;
            var panel = BeginDialog("Score Receipt", "The animal's detailed contribution sheet.", CloseDialog, width: 1120, height: 700);
            PostDialogPanel(panel);
            // Moments worth zero points are dropped, and the rest are grouped by kind, titled by
            // the group's first moment and sorted by total points, highest first. For Support, the
            // count shown is the point total divided by 20, so 60 support points display as ×3.
            // Every other kind shows the number of moments.
            var grouped = match.moments.Where(m => m.points != 0).GroupBy(m => m.kind)
                .Select(g => new { Title = g.First().title, Points = g.Sum(m => m.points), Count = g.Key == MatchMeasurements.Support ? g.Sum(m => m.points) / 20 : g.Count() })
                .OrderByDescending(g => g.Points).ToArray();
            for (int i = 0; i < grouped.Length; i++)
            {
                var g = grouped[i];
                // Entries fill a column of six and then move to the next one. For example, entry i
                // = 7 is in column 1, row 1, so it is drawn at x = 580, y = 216.
                float x = 40 + i / 6 * 540; float y = 152 + (i % 6) * 64;
                // With six or fewer entries a single full-width column is used; with more, each
                // column is narrowed to 500.
                float width = grouped.Length <= 6 ? 1040 : 500;
                // The title is lowercased and then title-cased with invariant culture, so "SHIELD
                // BASH" appears as "Shield Bash".
                Label(panel, CultureInfo.InvariantCulture.TextInfo.ToTitleCase(g.Title.ToLowerInvariant()) + "   ×" + g.Count, x, y, width - 118, 52, 21, Paper, false, TextAnchor.MiddleLeft);
                Label(panel, "+" + g.Points.ToString(), x + width - 102, y, 102, 52, 24, Gold, true, TextAnchor.MiddleRight);
            }
            if (grouped.Length == 0) Label(panel, "No scored moments were earned.", 40, 200, 1000, 65, 27, Paper, false, TextAnchor.UpperLeft);
            Label(panel, "TOTAL", 40, 548, 700, 44, 25, Paper, true, TextAnchor.UpperLeft);
            // The total adds up the grouped sums, which is the same as the sum of every nonzero
            // moment. With no entries it shows 0.
            Label(panel, grouped.Sum(e => e.Points).ToString("N0"), 840, 548, 240, 44, 28, Gold, true, TextAnchor.MiddleRight);
            Label(panel, "Repeated local actions are grouped so one turn creates one readable decision, not a forgotten stack of tiny bonuses.", 40, 597, 1040, 26, 17, PostMuted, false, TextAnchor.UpperLeft);
            PostDialogButton(panel, "Return to Match End", "Close this same-scene receipt; the earned match result remains intact.", 760, 625, 320, CloseDialog);
        }
        void BuildProgression(MatchExperience exp, MatchReport report)
        {
            PostCardAt("ProgressCard", 250, 180, 790, 500);
            // The ranked result applies only when RankedMatch refers to this same report and is
            // not Unrated. Otherwise the ranked data belongs to a different match and is ignored.
            bool alphaSettlement = RankedMatch.MatchId == report.id && RankedMatch.Status != RankedMatch.State.Unrated;
            // A rated result takes priority over everything else and returns early. This also
            // skips the save notice set at the end of the method.
            if (alphaSettlement && RankedMatch.Rated) { BuildAlphaMmr(); return; }
            if (exp.CloudCareer)
            {
                // Account XP needs both the account-XP flag and ranked data for this match.
                // Without both, the generic waiting card below is shown.
                if (exp.AccountXp && alphaSettlement) { BuildAccountXp(exp); return; }
                PostLabel("Progress Waiting in Your Account", 310, 222, 670, 72, 42, Paper, true);
                PostIcon(315, 345, MatchMeasurements.Hearth);
                // Uncounted reports show the reason from MatchModes.NoXpReason instead of the
                // deposit line.
                PostLabel(report.counted ? "Hearth Shells will deposit once" : MatchModes.NoXpReason(report), 382, 330, 580, 66, 29, Paper, true);
                PostLabel(report.counted
                    ? "The match result is already saved. Catalogue unlocks, country scores, and free Claws/Teeth skins settle on the account layer once at most two match-progress claim attempts stay offline."
                    : "This match stays complete and fair, but it cannot change Service seasons, Hearth Shells, unlocks, or country placement.", 310, 435, 670, 100, 25, PostMuted, false);
                PostButton("PayoutButton", "View Payout Details", 300, 577, 420, ShowRewardBreakdown);
                if (world.tuning.hearth || world.tuning.impulse)
                    PostButton("HearthNotesButton", "How earn works", 740, 577, 240, ShowHearthNotes);
            }
            else
            {
                PostLabel("Progress is Waiting", 310, 222, 670, 72, 42, Paper, true);
                PostLabel("PlayFab login is not available on this device.", 310, 320, 670, 42, 23, PostMuted, false);
                // In the offline layout, the total, progress label and fill bar start empty or at
                // zero width and are kept in shared fields, so what they show depends on what
                // later code writes into them.
                postTotal = PostLabel("", 310, 375, 350, 86, 43, Paper, true);
                postReward = CurrencyAmount(Rect("Status", collectorPanel, 690, 389, 290, 54), false, "0", 34, Paper);
                postProgress = PostLabel("", 310, 493, 670, 46, 23, Paper, false);
                var bar = Rect("OfflineBar", collectorPanel, 310, 553, 670, WatchResultSeconds);
                bar.gameObject.AddComponent<Image>().color = MenuArt.Line;
                postProgressFill = Rect("OfflineFill", bar, 0, 0, 0, WatchResultSeconds).gameObject.AddComponent<Image>();
                postProgressFill.color = MenuArt.Primary;
                PostButton("OfflinePayoutButton", "View Payout Details", 300, 594, 420, ShowRewardBreakdown);
                if (world.tuning.hearth || world.tuning.impulse)
                    PostButton("HearthNotesButton", "How earn works", 740, 594, 240, ShowHearthNotes);
            }
            // The career error takes priority over the save notice. This line is reached only on
            // the two layouts that do not return early.
            collectorNotice.text = exp.Career.Error ?? exp.SaveNotice;
        }
        void BuildAccountXp(MatchExperience exp)
        {
            // postRankedShown records which ranked state this layout was built for.
            postRankedShown = RankedMatch.Status;
            PostLabel("Claw Progress", 310, 222, 670, 72, 42, Paper, true);
            // The award is read only in the Settled state. In every other state the switch below
            // shows a status message instead.
            var award = RankedMatch.Status == RankedMatch.State.Settled ? RankedMatch.Career : null;
            if (award != null)
            {
                postTotal = PostLabel("", 310, 320, 670, 86, 52, Paper, true);
                postProgress = PostLabel("", 310, 430, 670, 46, 24, Paper, true);
                var bar = Rect("OfflineBar", collectorPanel, 310, 490, 670, WatchResultSeconds);
                bar.gameObject.AddComponent<Image>().color = MenuArt.Line;
                postProgressFill = Rect("OfflineFill", bar, 0, 0, 0, WatchResultSeconds).gameObject.AddComponent<Image>();
                postProgressFill.color = MenuArt.Primary;
                // A zero award is treated as already counted. Otherwise the footnote depends on
                // whether career stats were saved as well.
                PostLabel(award.xp == 0 ? "Already counted. Experience has not changed."
                    : award.stats ? "Career stats were also saved." : "A separately sworn profile still earns experience.", 310, 515, 670, 50, 21, PostMuted, false);
            }
            else switch (RankedMatch.Status)
            {
                // This case is reached only when the status is Settled but RankedMatch.Career is
                // null.
                case RankedMatch.State.Settled:
                    PostLabel("Progress Waiting in Your Account", 310, CollectionGridY, 670, SkinRowHeight, 36, Paper, true);
                    PostLabel("Unlocks and prestige already use this result.", 310, 410, 670, 90, 25, PostMuted, false); break;
                case RankedMatch.State.Void:
                    PostLabel("Match Was No Longer Counted", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("Progress does not change for an inactive or abandoned seat.", 310, 410, 670, 90, 25, PostMuted, false); break;
                case RankedMatch.State.Disputed:
                    PostLabel("Saved Match, Account Review Needed", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("The match history is complete; ask a developer to check this account.", 310, 410, 670, 90, 25, PostMuted, false); break;
                case RankedMatch.State.Offline:
                    PostLabel("Saved Locally. Progress Sync Pending.", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("You can keep playing; the account accepts one future claim attempt.", 310, 410, 670, 90, 25, PostMuted, false); break;
                default:
                    PostLabel("Saving Official Progress", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("You can start the next match while this settles.", 310, 410, 670, 90, 25, PostMuted, false); break;
            }
            PostButton("PayoutButton", "View Payout Details", 300, 577, 420, ShowRewardBreakdown);
        }
        /// <summary>
        /// Writes one progress line at the given height; it does nothing when there is no career
        /// award. If the level reached after the award is higher than the level before it, the line
        /// ends with "unlocked." and turns teal. For example, going from level 4 to level 5 reads
        /// "+1,200 progress · Rank 5 unlocked."
        /// </summary>
        void AccountXpLine(float y)
        {
            var award = RankedMatch.Career;
            if (award == null) return;
            var (level, _, _) = CareerLevels.Progress(award.after);
            bool up = CareerLevels.Level(award.before) < level;
            PostLabel("+" + award.xp.ToString("N0") + " progress · Rank "
                + level + (up ? " unlocked." : ""), 310, y, 670, ChipHeight, 23, up ? Teal : Paper, true);
        }
        void BuildAlphaMmr()
        {
            postRankedShown = RankedMatch.Status;
            // change is non-null only when the status is Settled, so in every other state the
            // title falls back to RatingName.
            var change = RankedMatch.Status == RankedMatch.State.Settled ? RankedMatch.Change : null;
            PostLabel(change != null && change.Placing ? "Placement Complete" :
                change != null && change.placementComplete ? "Rating Ready" : RankedMatch.RatingName,
                310, 222, 670, 72, 42, Paper, true);
            switch (RankedMatch.Status)
            {
                case RankedMatch.State.Settled:
                    // RankedMatch.Change is read again here. The branches below then go in order:
                    // no known placement, still placing, placement complete, and otherwise a
                    // before value shown next to a delta.
                    change = RankedMatch.Change;
                    if (change == null || !change.PlacementKnown)
                    {
                        PostLabel("Progress Waiting in Your Account", 310, CollectionGridY, 670, SkinRowHeight, 36, Paper, true);
                        PostLabel("This match did not leave a public placement time.", 310, 410, 670, 90, 25, PostMuted, false);
                    }
                    else if (change.Placing)
                    {
                        PostLabel(RankedChange.RemainingLabel(change.Remaining), 310, CollectionGridY, 670, SkinRowHeight, 36, Paper, true);
                        PostLabel("A clear first result makes your rating ready.", 310, 410, 670, 90, 25, PostMuted, false);
                    }
                    else if (change.placementComplete)
                    {
                        PostLabel(change.after.ToString("N0"), 310, 318, 670, 110, 86, Paper, true);
                        PostLabel("Rating placement is complete.", 310, 446, 670, 70, 25, PostMuted, false);
                    }
                    else
                    {
                        // postTotal starts at the rating before the match, and the change is kept
                        // separately in postRankedChange.
                        postTotal = PostLabel(change.before.ToString("N0"), 310, 318, 330, 110, 86, Paper, true);
                        // The sign is added by hand and the magnitude uses Mathf.Abs, with a
                        // Unicode minus for losses. A delta of -12 shows "−12" in the muted
                        // colour, and 0 shows "+0" in gold.
                        postRankedChange = PostLabel((change.delta >= 0 ? "+" : "−") + Mathf.Abs(change.delta).ToString("N0"),
                            660, 340, 320, 70, 48, change.delta >= 0 ? Gold : PostMuted, true);
                        PostLabel(RankedMatch.Won ? "Your rating rose after this result" :
                            "This result changed your rating by the published amount", 310, 446, 670, 50, 25, PostMuted, false);
                    }
                    break;
                case RankedMatch.State.Void:
                    PostLabel("Match Was No Longer Counted", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("No rating change was applied to this account.", 310, 410, 670, 90, 25, PostMuted, false); break;
                case RankedMatch.State.Disputed:
                    PostLabel("Saved Match, Account Review Needed", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("Your match history is complete; ask a developer to check this rating.", 310, 410, 670, 90, 25, PostMuted, false); break;
                case RankedMatch.State.Offline:
                    PostLabel("Saved Locally. Claim Pending.", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("You can keep playing while the account finishes updating.", 310, 410, 670, 90, 25, PostMuted, false); break;
                default:
                    PostLabel("Saving Your Rating", 310, CollectionGridY, 670, SkinRowHeight, 29, Paper, true);
                    PostLabel("You can keep playing while the account finishes updating.", 310, 410, 670, 90, 25, PostMuted, false); break;
            }
            // The account XP line is added under every rating state. It stays empty if
            // RankedMatch.Career is null.
            AccountXpLine(520);
            if (world.tuning.hearth || world.tuning.impulse)
                PostButton("HearthNotesButton", "How earn works", 300, 577, 420, ShowHearthNotes);
        }
        /// <summary>
        /// The dialog's title and contents depend on exp.CloudCareer: account level progress in one
        /// case, or a three-row Hearth Shell table in the other.
        /// </summary>
        void ShowRewardBreakdown()
        {
            var exp = world.GetComponent<MatchExperience>();
            var report = exp.Report;
            var panel = BeginDialog(exp.CloudCareer ? "Account Payout" : "Reward Breakdown",
                exp.CloudCareer ? "Account progress, catalogue unlocks, and country score" : "Hearth Shells", CloseDialog, width: 1050, height: 640);
            PostDialogPanel(panel);
            if (exp.CloudCareer)
            {
                // The amount shown is toNext minus current. For example, with current 300 and
                // toNext 1000 the text reads 700 to the next level.
                var (level, current, toNext) = CareerLevels.Progress(PlayFabCareer.Instance.Profile.xp);
                Label(panel, "Level " + level + ": " + (toNext - current).ToString("N0") +
                    " claw\nprogress to Level " + (level + 1) + ".", 40, 170, 970, 330, 24, Paper, false, TextAnchor.UpperLeft);
            }
            else
            {
            // score is an int, so the divisions below truncate.
            int score = report.players[exp.LocalSlot].points; bool won = report.Won(exp.LocalSlot);
            Label(panel, "Source", 40, 148, 490, 42, 21, PostMuted, false, TextAnchor.UpperLeft);
            Label(panel, "Value", 590, 148, 130, 42, 21, PostMuted, false, TextAnchor.MiddleRight);
            Label(panel, "Status", 750, 148, 250, 42, 21, PostMuted, false, TextAnchor.MiddleRight);
            var names = new[] { "Your final match board", won ? "Victory bonus" : "Completion bonus", "Bank share" };
            // The bank share is half the score, capped at 500, and the shell rate is a twentieth
            // of the score, capped at 50. With a score of 640 and a win, the values are 100, 75
            // and 320, and the rates are 25, 25 and 32.
            var values = new[] { 100, won ? 75 : 0, Mathf.Min(500, score / 2) };
            var rates = new[] { 25, won ? 25 : 0, Mathf.Min(50, score / 20) };
            for (int i = 0; i < 3; i++)
            {
                float y = 208 + i * 68;
                Label(panel, names[i], 40, y, 530, 54, 24, Paper, false, TextAnchor.MiddleLeft);
                Label(panel, "+" + values[i].ToString(), 590, y, 130, 54, 27, Gold, true, TextAnchor.MiddleRight);
                CurrencyAmount(Rect("ShellAmount" + i, panel, 750, y, 250, 54), false, rates[i].ToString("N0"), 27, Paper);
            }
            Label(panel, "Loyalty ranks, wealth, high score, and account Service history are separate from this match's first-grant total.", 40, 437, 960, 80, 21, PostMuted, false, TextAnchor.UpperLeft);
            }
            // The button only closes the dialog.
            PostDialogButton(panel, "I Disagree", "Matches remain completely fair.", 740, 548, 270, CloseDialog);
        }
    }
}
