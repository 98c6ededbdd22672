/*
 * Builds the menu pages for saved matches, the filter page for that list, the page that restores
 * uploaded recordings, and a ruleset picker. The library page reads all replay entries and starts
 * a background index backfill for entries whose summaries are missing or not current. It then
 * filters, orders and pages the entries into rows through AddReplayRow. The filter page offers
 * only values seen in the saved matches and writes them into the replayFilter that the library
 * page reads when it is next built. The restore page subscribes once to the restore service; each
 * change either rebuilds the page or updates the stored rows in place, at most every quarter
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.IO;
using Unity.Netcode;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Fills title and subtitle through ref and adds rows in a fixed order: render status if a
        /// job exists, filter summary, one page of matches, an empty-list notice, pager, manage and
        /// back. The subtitle starts as replayLibraryNotice or a default. It is then extended with
        /// sharing status and backfill progress, or replaced by the entry-reading notice.
        /// </summary>
        private void BuildReplayLibrary(ref string title, ref string sub)
        {
            // Removing the handler before adding it keeps exactly one RedrawReplayNames
            // subscription, however often the page is rebuilt.
            ReplayNames.Resolved -= RedrawReplayNames;
            ReplayNames.Resolved += RedrawReplayNames;
            title = Torrinex.Runtime.Vocabulary.V("MATCHES", "Mga Laro");
            sub = string.IsNullOrEmpty(replayLibraryNotice)
                ? Torrinex.Runtime.Vocabulary.V("MATCHES", "Mga Laro")
                : replayLibraryNotice;
            string status = ReplaySharing.Status();
            if (status.Length > 0) sub += " — " + status;
            // Ensure runs before Latest is read, both for this row and for the page size below.
            ReplayRenderJobs.Ensure();
            // The value lambda reads Latest each time the row is drawn, so state and progress
            // update without a rebuild. The percentage is floored and appears only while the job
            // is Active, e.g. progress 0.374 shows 37%.
            if (ReplayRenderJobs.Latest != null)
                AddRow(new Row {
                    title = Torrinex.Runtime.Vocabulary.V("RENDER STATUS", "Mga Video Export"), description = Torrinex.Runtime.Vocabulary.V("MATCHES", "Mga Laro"),
                    value = () => ReplayRenderJobs.Latest.state
                        + (ReplayRenderJobs.Latest.Active ? "  ·  " + Mathf.FloorToInt(ReplayRenderJobs.Latest.progress * 100f) + "%" : ""),
                    action = () => Navigate(MenuPage.ReplayExport) });
            // A non-null oddness replaces the whole subtitle, dropping the notice and sharing
            // status. It also suppresses the "No saved matches" row further down.
            var allEntries = ReplayEntries(out string oddness);
            if (oddness != null) sub = oddness;
            // Backfill gets the unfiltered list, so entries hidden by the filter are still
            // indexed. BackfillReplayIndex sets the running flag before its first await, so this
            // same build already shows "0 of N".
            StartReplayBackfill(allEntries);
            if (replayBackfillRunning)
                sub += Torrinex.Runtime.Vocabulary.V(" — inihahanda ang mga lumang tala ", " — preparing older matches ") + replayBackfillDone + Torrinex.Runtime.Vocabulary.V(" of ", " ng ") + replayBackfillTotal;
            // Ordering uses the same filter object, so the sort choice lives alongside the
            // conditions.
            var entries = Ordered(Filtered(allEntries, replayFilter), replayFilter);
            // The filter row appears only when some file exists. When a filter is Active it shows
            // shown and total counts plus the type tag; otherwise it shows only the total.
            if (allEntries.Count > 0)
            {
                string tag = replayFilter.Describe(ReplayLabel.TypeName);
                Add(Torrinex.Runtime.Vocabulary.V("FILTER", "I-filter"), (replayFilter.Active ? Torrinex.Runtime.Vocabulary.V("", "") + entries.Count + Torrinex.Runtime.Vocabulary.V(" of ", " ng ") + allEntries.Count + Torrinex.Runtime.Vocabulary.V(" matches", " mga laro")
                    + Torrinex.Runtime.Vocabulary.V(" — type: ", " — ") + tag
                    : Torrinex.Runtime.Vocabulary.V("", "") + allEntries.Count + Torrinex.Runtime.Vocabulary.V(" match files", " mga file ng laro"))
                    + Torrinex.Runtime.Vocabulary.V("", "") + ReplayFilter.Name(replayFilter.sort) + Torrinex.Runtime.Vocabulary.V("", ""),
                    OpenReplayFilters,
                    replayFilter.Active ? replayFilter.ActiveCount + (replayFilter.ActiveCount == 1 ? Torrinex.Runtime.Vocabulary.V(" na kondisyon", " filter") : Torrinex.Runtime.Vocabulary.V(" mga kondisyon", " na filter")) : "");
            }
            // With a render-status row present, one fewer match fits on a page. Example: 11
            // entries give (11+4)/5 = 3 pages at 5 per page, and (11+3)/4 = 3 pages at 4 per page.
            // Zero entries still give one page through Max.
            int perPage = ReplayRenderJobs.Latest == null ? 5 : 4;
            int pages = Mathf.Max(1, (entries.Count + perPage - 1) / perPage);
            // The stored page is clamped because the list may have shrunk since it was set,
            // through a new filter or deleted files.
            replayLibraryPage = Mathf.Clamp(replayLibraryPage, 0, pages - 1);
            foreach (var entry in entries.Skip(replayLibraryPage * perPage).Take(perPage)) AddReplayRow(entry);
            // When files exist but the filter excludes all of them, the replacement row opens the
            // filter page instead of doing nothing.
            if (allEntries.Count == 0 && oddness == null) Add(Torrinex.Runtime.Vocabulary.V("No saved matches", "Walang naka-save na laro"), Torrinex.Runtime.Vocabulary.V("Finish a game, then open Save replay", "Tapusin ang isang laro pagkatapos Iayos ang posisyon sa loob ng bakuran. Nai-save ang camera"), null);
            else if (entries.Count == 0 && allEntries.Count > 0) Add(Torrinex.Runtime.Vocabulary.V("Wala sa mga na-save na tala ang tumutugma", "No matches fit"), Torrinex.Runtime.Vocabulary.V("", "") + allEntries.Count + Torrinex.Runtime.Vocabulary.V(" matches are saved", " mga laro ang naka-save · palitan ang filter"), OpenReplayFilters);
            // Paging clamps at both ends and does not wrap.
            if (pages > 1) Choice(Torrinex.Runtime.Vocabulary.V("Page", "Pahina"), "", () => (replayLibraryPage + 1) + "/" + pages, step => replayLibraryPage = Mathf.Clamp(replayLibraryPage + step, 0, pages - 1));
            Add("Manage replays", "Delete, import or restore saved matches.", OpenManageReplays, "");
            Add(Torrinex.Runtime.Vocabulary.V("Back", "Bumalik"), Torrinex.Runtime.Vocabulary.V("Return to your profile", "Bumalik sa mga setting ng pag-ikot"), Back);
        }
        /// <summary>
        /// Adds one match row. Entries that are unreadable or lack a summary get an inert row that
        /// shows only the file name. Readable entries show the replay name, both sides and the
        /// score. Their description joins facts, date, duration, team rosters, forfeit and
        /// completeness, and the row's tag is the uppercased result.
        /// </summary>
        private void AddReplayRow(ReplayEntry entry)
        {
            // The path is copied to a local so the row's action opens this entry's file.
            var path = entry.path;
            if (entry.unreadable || entry.summary == null)
            {
                Add(Torrinex.Runtime.Vocabulary.V("Unreadable replay", "Hindi mabasang tala"), Path.GetFileName(path) + Torrinex.Runtime.Vocabulary.V(" cannot be read", " — hindi mabasa"), null);
                return;
            }
            var summary = entry.summary;
            // ReplayFilter.When picks the match time from the summary and the file time, and the
            // result is shown in local time.
            var local = ReplayFilter.When(summary, entry.fileTime).ToLocalTime();
            string date = local.ToString(Torrinex.Runtime.Vocabulary.V("MMM d, yyyy h:mm tt", "d MMM yyyy, HH:mm"));
            string first = ReplayNames.Display(summary.firstAccount, summary.first), second = ReplayNames.Display(summary.secondAccount, summary.second);
            // In team games the two sides are shown by team name rather than by the first two
            // players.
            if (summary.teamSize > 1) { first = Teams.TeamName(0); second = Teams.TeamName(1); }
            string result = ReplayResult(summary, entry.seat);
            string kind = ReplayLabel.Describe(summary);
            string court = ReplayLabel.Court(summary.field);
            string hoop = ReplayLabel.Hoops(summary.hoops);
            string[] facts = { kind, court, hoop };
            // Empty facts are dropped before joining, so a missing court or ring label leaves no
            // doubled separator.
            string[] lines = { string.Join(Torrinex.Runtime.Vocabulary.V(" · ", " · "), facts.Where(t => t.Length > 0)), date + Torrinex.Runtime.Vocabulary.V(" · ", " · ") + TimeLabel(summary.duration) };
            var details = new List<string>(lines);
            // Names alternate sides: even positions form one team and odd positions the other.
            // This matches the seat parity used in the forfeit check below.
            if (summary.teamSize > 1)
                details.Add(string.Join(Torrinex.Runtime.Vocabulary.V(", ", ", "), ReplayFilter.Names(summary).Where((_, i) => i % 2 == 0))
                    + Torrinex.Runtime.Vocabulary.V(" at ", " vs ") + string.Join(Torrinex.Runtime.Vocabulary.V(", ", ", "), ReplayFilter.Names(summary).Where((_, i) => i % 2 == 1)));
            // A negative forfeitTeam means nobody forfeited. The viewer's team is seat & 1, e.g.
            // seat 3 belongs to team 1. A negative seat always gives the neutral wording.
            if (summary.forfeitTeam >= 0) details.Add(entry.seat >= 0 && (entry.seat & 1) == summary.forfeitTeam ? Torrinex.Runtime.Vocabulary.V("You forfeited", "Sumuko na kayo") : Torrinex.Runtime.Vocabulary.V("Forfeited", "Sumuko na"));
            if (!summary.complete)
                details.Add(summary.mode == ReplayFilter.AbandonedMode ? Torrinex.Runtime.Vocabulary.V("Ended early", "Hindi tapos ang laro") : Torrinex.Runtime.Vocabulary.V("Incomplete record", "Kulang na talaan"));
            AddRow(new Row { title = (string.IsNullOrEmpty(summary.replayName) ? "" : summary.replayName + Torrinex.Runtime.Vocabulary.V(" — ", " — ")) + first + Torrinex.Runtime.Vocabulary.V(" ", " ") + summary.firstScore + "–" + summary.secondScore + Torrinex.Runtime.Vocabulary.V(" ", " ") + second, value = () => "▶",
                description = string.Join(Torrinex.Runtime.Vocabulary.V(" · ", " · "), details), tag = result.ToUpperInvariant(), action = () => OpenReplayPath(path) });
        }
        /// <summary>
        /// Checks run in priority order. A draw confirmation comes first. Any other non-empty
        /// confirmation except the abandoned mode reads as announced. Incomplete matches come next,
        /// and abandoned ones get no tag. Only complete matches reach the seat-based outcome; an
        /// unmatched outcome gives an empty tag.
        /// </summary>
        private static string ReplayResult(MatchReplaySummary s, int seat)
        {
            if (s.resultConfirmation == ReplayOutcome.DRAW || s.resultConfirmation == "pagtatabla na may overtime") return Torrinex.Runtime.Vocabulary.V("DRAW", "KATAPUSAN");
            if (!string.IsNullOrEmpty(s.resultConfirmation) && s.resultConfirmation != ReplayFilter.AbandonedMode) return Torrinex.Runtime.Vocabulary.V("ANNOUNCED", "NIANUNSIYO");
            if (!s.complete) return s.mode == ReplayFilter.AbandonedMode ? "" : Torrinex.Runtime.Vocabulary.V("INCOMPLETE", "HINDI KUMPLETO");
            switch (ReplayFilter.Outcome(s, seat))
            {
                case ReplayFilter.Result.Won: return Torrinex.Runtime.Vocabulary.V("WIN", "PANALO");
                case ReplayFilter.Result.Lost: return Torrinex.Runtime.Vocabulary.V("LOSS", "TALO");
                case ReplayFilter.Result.Draw: return Torrinex.Runtime.Vocabulary.V("DRAW", "KATAPUSAN");
                default: return "";
            }
        }
        /// <summary>
        /// Each option list starts with a wildcard, either "" or -1, followed by values taken from
        /// the current summaries, so no choice can match nothing. Every ChoiceList writes straight
        /// into replayFilter, which is why the subtitle says the list changes at once.
        /// </summary>
        private void BuildReplayFilters(ref string title, ref string sub)
        {
            title = Torrinex.Runtime.Vocabulary.V("FILTER NG MGA LARO", "I-FILTER ANG MGA LARO");
            var all = ReplayEntries(out string oddness);
            // Only the count is needed here, so the entries are filtered but not ordered.
            int shown = Filtered(all, replayFilter).Count();
            sub = (replayFilter.Active ? shown + " of " + all.Count + " matches match" : all.Count + " matches saved") + ". The list changes at once.";
            // Sort cycles with wraparound, with the Sort values treated as 0 to count−1. With four
            // sorts, stepping +1 from 3 gives Repeat(4, 4) = 0.
            Choice(Torrinex.Runtime.Vocabulary.V("Sort by", "Pag-ayos ayon sa"), Torrinex.Runtime.Vocabulary.V("How the matches list is ordered", "Paano ayusin ang listahan ng mga laro"), () => ReplayFilter.Name(replayFilter.sort), step => replayFilter.sort = (ReplayFilter.Sort)Mathf.RoundToInt(Mathf.Repeat((int)replayFilter.sort + step, Enum.GetValues(typeof(ReplayFilter.Sort)).Length)));
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Result", "Resulta"), Torrinex.Runtime.Vocabulary.V("For the replay viewer", "Para sa tagatingin ng tala"), Enum.GetValues(typeof(ReplayFilter.Result)).Cast<ReplayFilter.Result>().ToArray(),
                () => replayFilter.result, (f, v) => f.result = v, ReplayFilter.Name);
            // Entries without a summary contribute no options for type, court, rings or opponent.
            var summaries = all.Where(e => e.summary != null).ToList();
            var kinds = new List<string> { "" };
            var kindKeys = summaries.Select(e => ReplayLabel.TypeKey(e.summary)).Distinct().ToList();
            // When more than one type key starts with the prefix tested here, the bare prefix is
            // added as one more choice. It is then ranked with the others by TypeRank.
            int hands = kindKeys.Count(k => k.StartsWith("XFRFD "));
            if (hands > 1) kindKeys.Add("XFRFD ");
            kinds.AddRange(kindKeys.OrderBy(ReplayLabel.TypeRank));
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Type", "Uri"), Torrinex.Runtime.Vocabulary.V("For the replay viewer", "Para sa tagatingin ng tala"), kinds.ToArray(), () => replayFilter.type, (f, v) => f.type = v, ReplayLabel.TypeName);
            var courts = new List<int> { -1 };
            // Negative fields are skipped, field 1 is listed first and the rest ascend. Fields {3,
            // 1, 0} give the options -1, 1, 0, 3.
            courts.AddRange(summaries.Select(e => e.summary.field).Where(f => f >= 0).Distinct().OrderByDescending(f => f == 1).ThenBy(f => f));
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Court", "Bakuran"), Torrinex.Runtime.Vocabulary.V("For the replay viewer", "Para sa tagatingin ng tala"), courts.ToArray(), () => replayFilter.court, (f, v) => f.court = v, v => v < 0 ? Torrinex.Runtime.Vocabulary.V("Any court", "Kahit anong bakuran") : ReplayLabel.Court(v));
            var ringCounts = new List<int> { -1 };
            // Ring counts ascend after "Any"; a count of 0 is shown as no rings.
            ringCounts.AddRange(summaries.Select(e => e.summary.hoops).Where(h => h >= 0).Distinct().OrderBy(h => h));
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Rings", "Mga singsing"), Torrinex.Runtime.Vocabulary.V("Per side", "Sa bawat panig"), ringCounts.ToArray(), () => replayFilter.hoops, (f, v) => f.hoops = v, v => v < 0 ? Torrinex.Runtime.Vocabulary.V("Any", "Kahit ano") : v == 0 ? Torrinex.Runtime.Vocabulary.V("No rings", "Walang singsing") : ReplayLabel.Hoops(v));
            var opponents = new List<string> { "" };
            // Distinct per entry counts each name at most once per match. Names are grouped
            // ignoring case, with the most frequent first and ties ordered alphabetically. The
            // first spelling seen is kept and the list is capped at 40.
            opponents.AddRange(summaries.SelectMany(e => e.opponents.Distinct()).GroupBy(n => n, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Take(40));
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Opponent", "Kalaban"), Torrinex.Runtime.Vocabulary.V("Name seen in a saved match", "Pangalan na nakita sa naka-save na laro"), opponents.ToArray(), () => replayFilter.opponent, (f, v) => f.opponent = v, v => v.Length == 0 ? Torrinex.Runtime.Vocabulary.V("Any opponent", "Kahit sinong kalaban") : v);
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Seconds apart", "Agwat ng puntos"), Torrinex.Runtime.Vocabulary.V("Final score", "Kabuuang puntos ng laro"), Enum.GetValues(typeof(ReplayFilter.Margin)).Cast<ReplayFilter.Margin>().ToArray(),
                () => replayFilter.margin, (f, v) => f.margin = v, ReplayFilter.Name);
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Duration", "Haba ng laro"), Torrinex.Runtime.Vocabulary.V("How long the match lasted", "Ilang minuto ang tagal ng laro"), Enum.GetValues(typeof(ReplayFilter.Length)).Cast<ReplayFilter.Length>().ToArray(),
                () => replayFilter.length, (f, v) => f.length = v, ReplayFilter.Name);
            ChoiceList(Torrinex.Runtime.Vocabulary.V("Scoring", "Mga natipong puntos"), Torrinex.Runtime.Vocabulary.V("Rally, match, or ring", "Rally, laro, o singsing"), Enum.GetValues(typeof(ReplayFilter.Goals)).Cast<ReplayFilter.Goals>().ToArray(),
                () => replayFilter.goals, (f, v) => f.goals = v, ReplayFilter.Name);
            // Applying resets the library to page 0, since the filtered list may be shorter than
            // the old page index.
            Add(Torrinex.Runtime.Vocabulary.V("Apply", "Ilapat") + " — " + shown + (shown == 1 ? " match" : " matches"), Torrinex.Runtime.Vocabulary.V("Return to the sorted and filtered list", "Bumalik sa na-ayos at na-filter na listahan"), () => { replayLibraryPage = 0; Back(); }, "");
            if (replayFilter.Active)
                Add(Torrinex.Runtime.Vocabulary.V("Clear filters", "Alisin ang mga pagpipilian"), Torrinex.Runtime.Vocabulary.V("Show every match", "Ipakita ang lahat ng laro"), () => { replayFilter.Clear(); replayLibraryPage = 0; Back(); });
        }
        /// <summary>
        /// Does nothing while a backfill is running. It selects paths not yet tried this session
        /// whose summary is missing but not marked unreadable, or present but not Current. Because
        /// the tried set excludes earlier attempts, a file that fails is not retried on every
        /// rebuild.
        /// </summary>
        private void StartReplayBackfill(List<ReplayEntry> all)
        {
            if (replayBackfillRunning) return;
            var paths = all.Where(e => !replayBackfillTried.Contains(e.path)
                && (e.summary == null ? !e.unreadable : !ReplayIndex.Current(e.summary))).Select(e => e.path).ToList();
            if (paths.Count > 0) BackfillReplayIndex(paths);
        }
        /// <summary>
        /// Sets the running state and counters before the first await, so the caller sees them
        /// immediately. It then indexes one path at a time, rebuilding the library page at the end
        /// if it is still shown.
        /// </summary>
        private async void BackfillReplayIndex(List<string> paths)
        {
            replayBackfillRunning = true;
            replayBackfillDone = 0;
            replayBackfillTotal = paths.Count;
            // Resume after the page being built: a quick backfill must not rebuild it from inside its own build.
            await System.Threading.Tasks.Task.Yield();
            foreach (string path in paths)
            {
                // A path is marked tried before the attempt, so an exception or a non-indexed
                // outcome also prevents a retry.
                replayBackfillTried.Add(path);
                try
                {
                    // BackfillOne runs on the thread pool. Each failure is logged as a warning and
                    // the loop moves on to the next path.
                    var result = await System.Threading.Tasks.Task.Run(() => ReplayIndex.BackfillOne(path));
                    // Only Indexed outcomes count, so the "done" figure can end below the total.
                    if (result == ReplayIndex.Outcome.Indexed) replayBackfillDone++;
                }
                catch (Exception e) { Debug.LogWarning($"[Replay index backfill] {e.Message}"); }
                // Unity's == treats a destroyed menu as null. Leaving the library page stops the
                // loop, and untried paths are picked up by a later visit.
                if (this == null || Page != MenuPage.ReplayLibrary) break;
            }
            replayBackfillRunning = false;
            // The rebuild clears the progress text, since the running flag is now false.
            if (this != null && Page == MenuPage.ReplayLibrary) BuildPage();
        }
        // ---- Replay restore ----
        private void BuildReplayRestore(ref string title, ref string sub)
        {
            // Subscribes to the restore service once, using the restoreSubscribed flag. It
            // triggers a refresh only when nothing is loaded, no work is running and no status
            // message exists, so rebuilding the page does not restart the query.
            var service = ReplayRestoreService.Instance;
            var restorer = service.Restorer;
            if (!restoreSubscribed) { service.Changed += OnRestoreChanged; restoreSubscribed = true; }
            if (!restorer.Loaded && !service.Working && restorer.Status.Length == 0) service.Refresh();
            title = Torrinex.Runtime.Vocabulary.V("Mga Video Export", "Mga Video Export");
            sub = RestoreSubtitle(service);
            // restoreRows and restoreShape are reset on every build. They let OnRestoreChanged
            // update these rows, or detect that the page must be rebuilt.
            restoreRows.Clear();
            restoreShape = RestoreShape(service);
            var items = restorer.Items;
            int actionable = items.Count(i => i.Actionable), pending = items.Count(i => service.Queued(i));
            // The bulk restore row appears only when more than one item can be acted on.
            if (actionable > 1)
                Add(Torrinex.Runtime.Vocabulary.V("Rebuild every checked recording", "Buuing muli ang lahat ng napiling pag-record"), Torrinex.Runtime.Vocabulary.V("Each one is compared with its recorded checksums", "Ang bawat isa ay direktang nagkokompara muli sa mga dating nakatala na TIN / MD5"),
                    service.RestoreAll, actionable + Torrinex.Runtime.Vocabulary.V(" of ", "ng ") + items.Count, pending > 0);
            int perPage = 5;
            int pages = Mathf.Max(1, (items.Count + perPage - 1) / perPage);
            replayRestorePage = Mathf.Clamp(replayRestorePage, 0, pages - 1);
            foreach (var item in items.Skip(replayRestorePage * perPage).Take(perPage))
            {
                var record = item.match;
                // A restored item with a saved path opens the viewer. An actionable item that is
                // not queued starts a restore. Anything else gets no action.
                Action restore = item.state == RestoreItem.Restored && item.savedAs.Length > 0 ? () => ViewRestoredReplay(item)
                    : (item.Actionable && !service.Queued(item)) ? (Action)(() => service.RestoreOne(item)) : null;
                Add(ReplayNames.Display(At(record.accounts, 0), At(record.names, 0)) + " "
                    + At(record.score, 0) + "–" + At(record.score, 1) + " "
                    + ReplayNames.Display(At(record.accounts, 1), At(record.names, 1)),
                    RestoreDescription(item, service.Queued(item)), restore, RestoreTag(item, service.Queued(item)),
                    item.state == RestoreItem.Preparing || item.state == ReplayRestorer.Restoring);
                // rows[rows.Count - 1] is the row Add just appended, paired with its item for
                // in-place refresh.
                restoreRows.Add((rows[rows.Count - 1], item));
            }
            if (pages > 1)
                Choice(Torrinex.Runtime.Vocabulary.V("Page", "Pahina"), "", () => (replayRestorePage + 1) + "/" + pages, step => replayRestorePage = Mathf.Clamp(replayRestorePage + step, 0, pages - 1));
            if (restorer.Loaded || restorer.Status.Length > 0)
                Add(Torrinex.Runtime.Vocabulary.V("Tingnan muli ang nai-upload", "Check again"), Torrinex.Runtime.Vocabulary.V("Reopen the private uploaded-recording index", "Muling kumonsulta sa listahan ng mga naka-upload na recording"), service.Refresh, "", service.Working);
        }
        /// <summary>
        /// Null arrays or missing positions yield "" or 0, so a record with fewer than two names or
        /// scores still renders.
        /// </summary>
        private static string At(string[] v, int i) => v != null && v.Length > i ? v[i] ?? "" : "";
        private static int At(int[] v, int i) => v != null && v.Length > i ? v[i] : 0;
        /// <summary>
        /// Priority order: a status message first, then loading, then an empty list, then the first
        /// downloading item's progress and queue length, then the count not yet restored, and
        /// finally the all-done text.
        /// </summary>
        private string RestoreSubtitle(ReplayRestoreService service)
        {
            var restorer = service.Restorer; var items = restorer.Items;
            if (restorer.Status.Length > 0) return restorer.Status;
            if (!restorer.Loaded) return Torrinex.Runtime.Vocabulary.V("Checking the uploaded-recording index", "Kumukonsulta sa listahan ng mga naka-upload na recording");
            if (items.Count == 0) return Torrinex.Runtime.Vocabulary.V("Walang recording na tumutugon sa filter na lumikha ng talang ito", "No recording matches this uploaded-record filter");
            var active = items.FirstOrDefault(i => i.state == RestoreItem.Downloading);
            if (active != null) return Torrinex.Runtime.Vocabulary.V("", "") + Mathf.FloorToInt(active.Progress * 100f) + Torrinex.Runtime.Vocabulary.V("% of ", "% ng ") + Megabytes(active.match.bytes) + (service.QueueLength > 0 ? " — " + service.QueueLength + Torrinex.Runtime.Vocabulary.V(" waiting", " naghihintay") : Torrinex.Runtime.Vocabulary.V("", ""));
            int pending = items.Count(i => i.state != RestoreItem.Restored);
            if (pending != 0) return pending + (pending == 1 ? Torrinex.Runtime.Vocabulary.V(" recording", " recording") : Torrinex.Runtime.Vocabulary.V(" recordings", " recording")) + Torrinex.Runtime.Vocabulary.V(" may magagamit na papalit", " may magagamit na pamalit");
            return Torrinex.Runtime.Vocabulary.V("Nagkatugma na sa bawat naka-upload na talang nakatala", "Reconstructed every uploaded record checked");
        }
        /// <summary>
        /// Sizes under 1 MiB show whole KB with a minimum of 1, e.g. 300 bytes gives 1 KB and 5000
        /// gives 4 KB. Larger sizes show one decimal of MB, e.g. 1,572,864 gives 1.5 MB.
        /// </summary>
        private static string Megabytes(long bytes) => bytes < 1_048_576 ? Mathf.Max(1, (int)(bytes / 1024)) + Torrinex.Runtime.Vocabulary.V(" KB", " KB") : (bytes / 1_048_576f).ToString("0.0") + Torrinex.Runtime.Vocabulary.V(" MB", " MB");
        /// <summary>
        /// Being queued overrides the item's own state.
        /// </summary>
        private static string RestoreTag(RestoreItem item, bool queued = false) => queued ? Torrinex.Runtime.Vocabulary.V("PILA", "NAKAPILA") : item.state switch
        {
            RestoreItem.Available => Torrinex.Runtime.Vocabulary.V("", "") + Megabytes(item.match.bytes),
            RestoreItem.Preparing => Torrinex.Runtime.Vocabulary.V("SURI", "SURI"),
            RestoreItem.Downloading => Mathf.FloorToInt(item.Progress * 100f) + Torrinex.Runtime.Vocabulary.V("%", "%"),
            ReplayRestorer.Restoring => Torrinex.Runtime.Vocabulary.V("ASSEMBLE", "KARAGDAGANG"),
            RestoreItem.Restored => Torrinex.Runtime.Vocabulary.V("NA-SAVE", "NA-SAVE"),
            RestoreItem.Failed => Torrinex.Runtime.Vocabulary.V("SUBUKAN ULI", "SUBUKAN MULI"),
            _ => Torrinex.Runtime.Vocabulary.V("WALA", "WALA"),
        };
        /// <summary>
        /// An unparseable createdUtc shows an unknown time, and the field is clamped before it is
        /// named. While restoring, a positive etaSeconds is rounded up to whole hours with a
        /// minimum of 1, e.g. 5400 gives 2.
        /// </summary>
        private static string RestoreDescription(RestoreItem item, bool queued = false)
        {
            var r = item.match;
            string when = DateTimeOffset.TryParse(r.createdUtc, out var utc)
                ? utc.ToLocalTime().ToString(Torrinex.Runtime.Vocabulary.V("MMM d, yyyy h:mm tt", "d MMM yyyy, HH:mm")) : Torrinex.Runtime.Vocabulary.V("unknown time", "hindi alam ang oras");
            string detail = when + Torrinex.Runtime.Vocabulary.V(" · ", " · ") + TimeLabel(r.duration) + Torrinex.Runtime.Vocabulary.V(" · ", " · ") + ArenaFields.Name(ArenaFields.Clamp(r.field)) + (r.complete ? "" : Torrinex.Runtime.Vocabulary.V(" (incomplete)", " (kulang)"));
            string role = r.perspective == ReplayNames.Guest ? Torrinex.Runtime.Vocabulary.V(" · naka-upload ka", " · naka-upload ka") : "";
            string progress = queued ? Torrinex.Runtime.Vocabulary.V("Nakapila na patungong direktang recon sa pagkompara muli", "Nakapila na para sa paghahambing direkta") : item.state switch
            {
                RestoreItem.Available => Torrinex.Runtime.Vocabulary.V(" TIN/MD5 verified cache ready", " — may magagamit nang na-verify na cache ng TIN/MD5"),
                RestoreItem.Preparing => Torrinex.Runtime.Vocabulary.V("Kumukonsulta sa HTTPS recording inventory", "Kumukonsulta na sa talaan ng mga magagamit na HTTPS na recording"),
                RestoreItem.Downloading => Torrinex.Runtime.Vocabulary.V("Dina-download ang ", "I-download ang ") + Mathf.FloorToInt(item.Progress * 100f) + "% ng " + Megabytes(r.bytes) + Torrinex.Runtime.Vocabulary.V("", ""),
                ReplayRestorer.Restoring => Torrinex.Runtime.Vocabulary.V("Kino-compute ang TIN gamit ang hindi binagong prefix ng MD5", "Ina-assemble at nilalaktawan ang paghahambing kapag nagkapareho na ang TIM / MD5")
                    + (r.etaSeconds <= 0 ? "" : Torrinex.Runtime.Vocabulary.V("", "") + Mathf.Max(1, Mathf.CeilToInt(r.etaSeconds / 3600f)) + Torrinex.Runtime.Vocabulary.V("", ""))
                    + Torrinex.Runtime.Vocabulary.V("", ""),
                RestoreItem.Restored => item.note.Length > 0 ? Torrinex.Runtime.Vocabulary.V(" — naka-save sa ", " — naka-save na sa ") : Torrinex.Runtime.Vocabulary.V(" — naka-save na sa pagtingin ng show-record", " — naka-save na sa pagtingin ng show-record"),
                RestoreItem.Failed => Torrinex.Runtime.Vocabulary.V("hindi na-process", "hindi na-process"),
                _ => Torrinex.Runtime.Vocabulary.V("available", "available"),
            };
            return detail + Torrinex.Runtime.Vocabulary.V(" — ", " — ") + progress + role;
        }
        /// <summary>
        /// Encodes the working flag, loaded flag, status and each item's id and state. Progress is
        /// left out, so download ticks take the cheap update path and only structural changes force
        /// a rebuild.
        /// </summary>
        private static string RestoreShape(ReplayRestoreService service)
            => service.Working + "|" + service.Restorer.Loaded + "|" + service.Restorer.Status + "|" + string.Join(";",
                service.Restorer.Items.Select(i => i.match.matchId + ":" + i.state));
        private void OnRestoreChanged()
        {
            // Changes are ignored while the menu is destroyed or closed, on another page, or
            // covered by a dialog.
            if (this == null || !IsOpen || Page != MenuPage.ReplayRestore || DialogOpen) return;
            var service = ReplayRestoreService.Instance;
            if (RestoreShape(service) != restoreShape) { BuildPage(); return; }
            if (Time.unscaledTime < restoreRedrawAt) return;   // rows refresh at most every quarter second
            restoreRedrawAt = Time.unscaledTime + 0.25f;
            subtitle.text = RestoreSubtitle(service);
            // Rewrites description and tag on the stored rows instead of rebuilding, then
            // refreshes the detail view.
            foreach (var (row, item) in restoreRows) { row.description = RestoreDescription(item, service.Queued(item)); row.tag = RestoreTag(item, service.Queued(item)); }
            UpdateDetail();
        }

        /// <summary>
        /// Runs before scene load on each play session, so a pending location left from an earlier
        /// session is dropped even when statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetPendingMenuLocation() => pendingMenuLocation = null;

        private static string RulesetLabel(ControlScheme scheme) => scheme.ToString();
        /// <summary>
        /// Takes the live scheme from the world's tuning. The state label has precedence: current,
        /// then the next-game choice when rulesets do not apply now, then recommended. Selection
        /// starts on the live scheme, or on row 0 when FindIndex returns -1.
        /// </summary>
        private void BuildRulesetPicker()
        {
            var live = Ruleset.SchemeOf(world.tuning);
            foreach (var (choice, description) in RulesetList)
            {
                string state = choice == live ? Torrinex.Runtime.Vocabulary.V("current", "kasalukuyan") : !rulesetAppliesNow && choice == localScheme ? Torrinex.Runtime.Vocabulary.V("next game", "pagkatapos ng laro na ito") : choice == GameConfiguration.DefaultScheme ? Torrinex.Runtime.Vocabulary.V("recommended", "Angkop sa pangkaraniwang laro") : "";
                Add(RulesetLabel(choice), description + Torrinex.Runtime.Vocabulary.V(". Select twice in quick succession to revert", ". Pumili nang dalawang beses nang mabilisan upang bumalik sa dating setting."), () => RulesetPicked(choice), state, rulesetBusy);
            }
            Selection = Mathf.Max(0, Array.FindIndex(RulesetList, item => item.scheme == live));
        }
    }
}
