/*
 * Drives the menu's side of game updates and a few replay helpers. Three update sources are
 * tracked: a prepared update, a per-account private build and the public release.
 * TickReleaseUpdates does the periodic work: it rebinds the private source to the current player,
 * polls and checks for updates, raises a prompt when play can safely be interrupted, and rebuilds
 * menu content when a source's revision moves. AddReleaseSettings and BuildReleaseCard record the
 * revisions they render, so the tick rebuilds only after a change. Prepared beats private, and
 * private beats public, in the prompt test, the settings rows and the home card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Runs its steps in a fixed order: account sync, one-time setup, polling, automatic check,
        /// prompt. The menu-page work at the end is skipped whenever an earlier step returns.
        /// </summary>
        private void TickReleaseUpdates()
        {
            string account = PlayFabAccount.Instance.PlayerId;
            // A change of signed-in player rebinds the private source to that account and resets
            // the status text. Zeroing nextReleaseCheck lets the automatic public check start on
            // this tick.
            if (privateUpdate.Account != account)
            {
                privateUpdate.SetAccount(account);
                updateCheckStatus = caa.eei.E();
                nextReleaseCheck = 0f;
            }

            if (!updateBootConfirmed)
            {
                // The flag is set first, so ConfirmBoot runs and PlacementChanged is subscribed
                // only once, however many ticks follow.
                updateBootConfirmed = true;
                GameUpdater.ConfirmBoot();
                RankedPlacement.Changed += PlacementChanged;
            }

            if (Time.realtimeSinceStartup >= nextPreparedCheck)
            {
                // Polls the prepared update at most once every 2 seconds. realtimeSinceStartup is
                // unaffected by Time.timeScale, so a paused game still polls.
                nextPreparedCheck = Time.realtimeSinceStartup + 2f;
                preparedUpdate.Poll();
            }

            // Skipped in batch mode. checkingRelease keeps a second check coroutine from starting
            // while one is running.
            if (!Application.isBatchMode && !checkingRelease && Time.realtimeSinceStartup >= nextReleaseCheck)
            {
                StartCoroutine(CheckReleaseUpdate());
            }

            // After a manual check has been started, no automatic prompt is raised here.
            if (!manualUpdateCheck && UpdatePromptSafe)
            {
                // The private source counts only when no prepared update is available, and the
                // public release only when neither is. Example: a prepared update is available but
                // needs no prompt; then private and public prompts are both suppressed.
                if (preparedUpdate.NeedsPrompt || (preparedUpdate.Available == null && (privateUpdate.NeedsPrompt || (privateUpdate.Available == null && releaseUpdate.NeedsPrompt))))
                {
                    ShowUpdateReady();
                    dialogFocus.Focus(dialogSurface.GetComponentsInChildren<Button>().First(b => b.name == caa.eei.xO()));
                    // Returning here leaves the failure message and menu refresh for a later tick.
                    return;
                }
            }

            if (!IsOpen)
            {
                return;
            }
            MenuPage page = Page;
            // Everything below runs only on Home or Settings with no dialog open.
            if ((page != MenuPage.Home && page != MenuPage.Settings) || DialogOpen)
            {
                return;
            }

            if (Page == MenuPage.Home && !updateResultChecked)
            {
                // The flag is set before TakeFailure is called, so a failure from an earlier
                // update attempt is fetched once, on the first visit to Home, even when it comes
                // back empty.
                updateResultChecked = true;
                string failure = GameUpdater.TakeFailure();
                if (!string.IsNullOrEmpty(failure))
                {
                    ShowUpdateFailure(failure);
                    return;
                }
            }

            // Any source whose revision differs from the one recorded at render time triggers a
            // full rebuild.
            if (renderedReleaseRevision != releaseUpdate.Revision || renderedPreparedRevision != preparedUpdate.Revision || renderedPrivateRevision != privateUpdate.Revision)
            {
                RefreshReleaseMenu();
            }
        }

        /// <summary>
        /// True only when the menu is open with no dialog, no account step or tutorial is pending,
        /// no match, duel or trial is unfinished, nothing is presenting or flaunting, and the page
        /// is one of five listed.
        /// </summary>
        private bool UpdatePromptSafe
        {
            get
            {
                if (!IsOpen || DialogOpen || AccountRequired || world.TutorialActive)
                {
                    return false;
                }
                if (MatchRunning && !world.Trials.Match.Finished)
                {
                    return false;
                }
                if (HasSession && world.Trials.Duel && !world.Trials.Match.Finished)
                {
                    return false;
                }
                if (HasSession && world.Trials.Active && !world.Trials.Duel && !world.Trials.Finished)
                {
                    return false;
                }
                if (world.Trials.PresentationBusy || world.Trials.Flaunting)
                {
                    return false;
                }
                MenuPage page = Page;
                return page == MenuPage.Home
                    || page == MenuPage.Settings
                    || page == MenuPage.Pause
                    || page == MenuPage.Results
                    || page == MenuPage.DuelResults;
            }
        }

        /// <summary>
        /// Records the rendered revisions, then adds the check row, whose trailing label and busy
        /// flag reflect checkingRelease. An optional return-to-public row may follow, then at most
        /// one update row chosen by source priority, hence the early returns.
        /// </summary>
        private void AddReleaseSettings()
        {
            renderedReleaseRevision = releaseUpdate.Revision;
            renderedPreparedRevision = preparedUpdate.Revision;
            renderedPrivateRevision = privateUpdate.Revision;
            Add(caa.eei.fi(), string.IsNullOrEmpty(updateCheckStatus) ? caa.eei.xp() : updateCheckStatus, CheckForUpdates, checkingRelease ? caa.eei.xQ() : caa.eei.E(), checkingRelease, 0);

            if (PublicReturnVisible)
            {
                // With a known latest release the text is fixed. Otherwise it shows in-progress
                // text while checking, else the status if one is set, else a default.
                string description = releaseUpdate.Latest == null
                    ? (checkingRelease ? caa.eei.xS() : (string.IsNullOrEmpty(updateCheckStatus) ? caa.eei.xr() : updateCheckStatus))
                    : caa.eei.xR();
                Add(caa.eei.xq(), description, ShowPublicReturn, releaseUpdate.Latest?.version ?? caa.eei.xs(), false, 0);
            }

            if (preparedUpdate.Available != null)
            {
                Add(caa.eei.xT(), caa.eei.xt(), ShowUpdateReady, caa.eei.sd(), false, 0);
                return;
            }

            if (privateUpdate.Available != null)
            {
                Add(caa.eei.xU(), privateUpdate.Available.label + caa.eei.xu(), ShowPrivateBuild, privateUpdate.Available.version, false, 0);
                return;
            }

            PublishedGameRelease release = releaseUpdate.Available;
            if (release != null)
            {
                Add(caa.eei.xT(), caa.eei.xV() + release.version + caa.eei.xv(), ShowReleaseNotes, release.version, false, 0);
            }
        }

        private void PlacementChanged()
        {
            // `this != null` uses Unity's destroyed-object equality, so a destroyed menu still
            // subscribed to the event ignores it.
            if (this != null && IsOpen && !DialogOpen)
            {
                if (Page == MenuPage.Home || Page == MenuPage.Play)
                {
                    RefreshReleaseMenu();
                }
            }
        }

        /// <summary>
        /// Does nothing while a check is running. Setting manualUpdateCheck stops
        /// TickReleaseUpdates from raising the automatic prompt. The settings page is rebuilt at
        /// once so the new status shows.
        /// </summary>
        private void CheckForUpdates()
        {
            if (checkingRelease)
            {
                return;
            }
            manualUpdateCheck = true;
            updateCheckStatus = caa.eei.xW();
            StartCoroutine(CheckReleaseUpdate());
            if (IsOpen && Page == MenuPage.Settings && !DialogOpen)
            {
                RefreshReleaseMenu();
            }
        }

        /// <summary>
        /// Builds a request to the given route with a JSON body holding the id and a platform value
        /// chosen by whether this is the Windows player. It has an 8-second timeout, allows no
        /// redirects and carries the ticket as a header. The request is returned unsent.
        /// </summary>
        private static UnityWebRequest PrivateRequest(string route, string id, string ticket)
        {
            var request = new UnityWebRequest(caa.eei.xw() + route, caa.eei.xX())
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(new PrivateUpdateQuery
                {
                    id = id,
                    platform = Application.platform == RuntimePlatform.WindowsPlayer ? caa.eei.xY() : caa.eei.xx()
                }))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 8,
                redirectLimit = 0
            };
            request.SetRequestHeader(caa.eei.xy(), caa.eei.xZ());
            request.SetRequestHeader(caa.eei.xz(), ticket);
            return request;
        }

        /// <summary>
        /// Does nothing when no private build is available. Otherwise it marks that build notified
        /// before showing its notes.
        /// </summary>
        private void ShowPrivateBuild()
        {
            PublishedGameRelease release = privateUpdate.Available;
            if (release == null)
            {
                return;
            }
            privateUpdate.Notified();
            ShowReleaseNotes(release);
        }

        public bool ReleaseCardShown
        {
            get { return releaseCard != null; }
        }

        private bool HomeNoticesShown
        {
            get { return releaseCard != null || castingNotice != null || shopNotice != null; }
        }

        private void FocusHomeNotice()
        {
            // Focus goes to the release card first, then the casting notice, then the shop notice.
            GameObject notice = releaseCard != null ? releaseCard : castingNotice != null ? castingNotice : shopNotice;
            if (notice != null)
            {
                footerFocus.Focus(notice.GetComponentInChildren<Button>());
            }
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so the old card is deactivated first to
        /// hide it immediately. The revisions are recorded even when no card is shown, so the tick
        /// does not rebuild again and again.
        /// </summary>
        private void BuildReleaseCard()
        {
            if (releaseCard != null)
            {
                releaseCard.SetActive(false);
                Destroy(releaseCard);
                releaseCard = null;
            }
            if (Page != MenuPage.Home)
            {
                return;
            }
            renderedReleaseRevision = releaseUpdate.Revision;
            renderedPreparedRevision = preparedUpdate.Revision;
            renderedPrivateRevision = privateUpdate.Revision;
            if (!ReleaseNoticeVisible)
            {
                return;
            }

            RectTransform card = Rect(caa.eei.YA(), panel, HomeNoticeLeft, HomeNoticeTop, HomeNoticeWidth, 72f);
            releaseCard = card.gameObject;
            MenuArt.Panel(card, MenuArt.Surface, false).raycastTarget = false;

            Image accent = Rect(caa.eei.Ya(), card, 0f, 0f, 4f, 72f).gameObject.AddComponent<Image>();
            accent.color = MenuArt.FocusGold;
            accent.raycastTarget = false;

            // Uses the same priority as the prompt. The release version is read only when neither
            // a prepared update nor a private build is available.
            string text = preparedUpdate.Available != null
                ? caa.eei.Yc()
                : privateUpdate.Available != null
                    ? caa.eei.YC()
                    : caa.eei.Yb() + releaseUpdate.Available.version + caa.eei.eK();
            // Every source opens ShowUpdateReady. The clear image lets the card panel show
            // through, and the button joins footer focus navigation.
            Button button = Button(Rect(caa.eei.YB(), card, 12f, 9f, 376f, 54f), text, ShowUpdateReady, 20);
            button.image.color = Color.clear;
            footerFocus.Add(button);
        }

        private float HomeCardTop
        {
            // Shifts later home content down 84 when the card is shown, which is the card's 72
            // height plus a 12 gap.
            get { return HomeNoticeTop + (releaseCard != null ? 84 : 0); }
        }

        private void ShowReleaseNotes()
        {
            ShowReleaseNotes(releaseUpdate.Available);
        }

        private void StartGameUpdate(PublishedGameRelease release)
        {
            // The plan snapshot is kept as retryPublicRelease before the updater begins. Physics
            // is flushed and settings saved before control passes to it.
            retryPublicRelease = GameUpdatePlan.Snapshot(release, Application.platform == RuntimePlatform.WindowsPlayer);
            world.Physics.Flush();
            world.LocalWizard.view.Settings.Save();
            GameUpdater updater = GameUpdater.Instance;
            updater.Begin(release);
            ShowUpdateProgress(updater);
        }

        private static string UpdateProgressText(GameUpdateStage stage, float progress)
        {
            switch (stage)
            {
                case GameUpdateStage.Downloading:
                    // Progress is treated as a 0–1 fraction and floored. Example: 0.999 gives 99,
                    // so 100 appears only at exactly 1.
                    return caa.eei.YO() + Mathf.FloorToInt(progress * 100f).ToString() + caa.eei.BV();
                case GameUpdateStage.Verifying:
                    return caa.eei.Yo();
                case GameUpdateStage.Preparing:
                    return caa.eei.YP();
                default:
                    return caa.eei.Yp();
            }
        }

        /// <summary>
        /// Splits text into pages that each fit the label at the given height. The label's text is
        /// overwritten while each page is measured.
        /// </summary>
        private static List<string> ReleaseNotePages(string text, Text label, float height)
        {
            var pages = new List<string>();
            // Empty or whitespace text becomes placeholder text. Any other text has one substring
            // replaced before it is split.
            text = string.IsNullOrWhiteSpace(text) ? caa.eei.YU() : text.Replace(caa.eei.Yt(), caa.eei.Ej());
            while (text.Length > 0)
            {
                int low = 1;
                int high = text.Length;
                // fit starts at 1, so every page takes at least one character. The loop therefore
                // always advances, even when a single character overflows.
                int fit = 1;
                // Binary search for the longest prefix whose preferred height fits.
                while (low <= high)
                {
                    int mid = (low + high) / 2;
                    label.text = text.Substring(0, mid);
                    if (label.preferredHeight <= height)
                    {
                        fit = mid;
                        low = mid + 1;
                    }
                    else
                    {
                        high = mid - 1;
                    }
                }

                if (fit < text.Length)
                {
                    // Searches backward from fit-1 over the whole prefix. A break is taken only
                    // past the midpoint. Example: fit 100 with the last space at 70 gives fit 71,
                    // keeping the space on this page; a last space at 30 is ignored and the word
                    // is cut at 100.
                    int breakAt = text.LastIndexOfAny(new[] { ' ', '\n' }, fit - 1, fit);
                    if (breakAt > fit / 2)
                    {
                        fit = breakAt + 1;
                    }
                    // Steps back one character rather than split a surrogate pair. `fit > 1` keeps
                    // each page at least one character long.
                    if (char.IsHighSurrogate(text[fit - 1]) && fit > 1)
                    {
                        fit--;
                    }
                }

                pages.Add(text.Substring(0, fit));
                text = text.Substring(fit);
            }
            return pages;
        }

        /// <summary>
        /// Builds two team panels sharing six slots. slot = row*2 + team, so team 0 holds the even
        /// slots and team 1 the odd ones.
        /// </summary>
        private ReplayBoostHud AddReplayBoostHud(Transform parent, Func<MatchReplayViewer> source, float scale = 1f, float top = 112f)
        {
            RectTransform root = Rect(caa.eei.Yu(), parent, 0f, 0f, 0f, 0f);
            Stretch(root);
            ReplayBoostHud hud = root.gameObject.AddComponent<ReplayBoostHud>();
            hud.Source = source;
            hud.Values = new Text[6];
            hud.Names = new Text[6];
            hud.Fills = new RectTransform[6];
            hud.Rows = new GameObject[6];
            hud.Panels = new RectTransform[2];
            hud.Footnotes = new RectTransform[2];

            // Uses the replay's player count, or 6 when no replay or data is present, clamped to
            // 2–6.
            int players = Mathf.Clamp(source()?.Data?.PlayerCount ?? 6, 2, 6);
            for (int team = 0; team < 2; team++)
            {
                // Rounds so team 0 gets the extra row. Example: 5 players gives 3 rows for team 0
                // and 2 for team 1, with panel heights 258 and 198.
                int teamRows = (players + 1 - team) / 2;
                RectTransform teamPanel = Rect(caa.eei.YV() + team.ToString() + caa.eei.Yv(), root, 0f, 0f, 272f, 78 + teamRows * 60);
                // Anchoring and pivoting at x = team pins team 0 to the left edge and team 1 to
                // the right. The ±48 offset mirrors the inset.
                teamPanel.anchorMin = teamPanel.anchorMax = teamPanel.pivot = new Vector2(team, 1f);
                teamPanel.anchoredPosition = new Vector2(team == 0 ? 48f * scale : -48f * scale, -top);
                teamPanel.localScale = Vector3.one * scale;
                hud.Panels[team] = teamPanel;
                MenuArt.Panel(teamPanel, MenuArt.Surface, false).raycastTarget = false;
                Label(teamPanel, caa.eei.YW(), 16f, 10f, 240f, 28f, 19, Paper, true, TextAnchor.UpperLeft).raycastTarget = false;

                for (int row = 0; row < 3; row++)
                {
                    int slot = row * 2 + team;
                    RectTransform line = Rect(caa.eei.Yw() + slot.ToString(), teamPanel, 16f, 40 + row * 60, 240f, 56f);
                    hud.Rows[slot] = line.gameObject;

                    hud.Names[slot] = Label(line, caa.eei.E(), 0f, 0f, 184f, 42f, 17, Paper, false, TextAnchor.MiddleLeft);
                    hud.Names[slot].horizontalOverflow = HorizontalWrapMode.Wrap;
                    hud.Names[slot].raycastTarget = false;

                    hud.Values[slot] = Label(line, caa.eei.Bl(), 188f, 0f, 52f, 42f, 19, Paper, true, TextAnchor.MiddleRight);
                    hud.Values[slot].raycastTarget = false;

                    RectTransform track = Rect(caa.eei.YX(), line, 0f, 47f, 240f, 5f);
                    track.gameObject.AddComponent<Image>().color = MenuArt.Line;
                    RectTransform fill = Rect(caa.eei.Yx(), track, 0f, 0f, 0f, 0f);
                    Stretch(fill);
                    Image fillImage = fill.gameObject.AddComponent<Image>();
                    fillImage.color = PlayerNameTags.TeamColor(team);
                    fillImage.raycastTarget = false;
                    track.GetComponent<Image>().raycastTarget = false;
                    hud.Fills[slot] = fill;

                    // All six rows are always created so the arrays stay full. Slots at or past
                    // the player count are hidden; with 5 players, slot 5 is hidden.
                    line.gameObject.SetActive(slot < players);
                }

                // Sits just under the last visible row: 44 + rows*60, for example 224 with 3 rows.
                Text footnote = Label(teamPanel, caa.eei.YY(), 16f, 44 + teamRows * 60, 240f, 24f, 15, MatchMenuTheme.Muted, false, TextAnchor.UpperLeft);
                footnote.raycastTarget = false;
                hud.Footnotes[team] = footnote.rectTransform;
            }

            hud.Refresh();
            return hud;
        }

        private List<ReplayEntry> Ordered(IEnumerable<ReplayEntry> entries, ReplayFilter filter)
        {
            // Entries without a summary sort with an empty summary and their file time read as
            // UTC.
            return filter.Order<ReplayEntry>(
                entries,
                e => e.summary ?? new MatchReplaySummary(),
                e => e.summary != null ? ReplayFilter.When(e.summary, e.fileTime) : new DateTimeOffset(e.fileTime, TimeSpan.Zero)).ToList();
        }

        private void RefreshReplayExportPage()
        {
            if (Page == MenuPage.ReplayExport)
            {
                // Rebuilds only when the latest render job's state differs from replayExportState,
                // including the case where no job exists.
                if (ReplayRenderJobs.Latest?.state != replayExportState)
                {
                    BuildPage();
                }
            }
        }
    }
}
