/*
 * Builds the replay pages of the game menu and the full-screen match replay viewer. The menu pages
 * (court secrets, manage, delete) fill rows through Add, while file actions go through
 * MatchArchive and report failures through replayLibraryNotice or a re-shown dialog.
 * BuildMatchReplay hides the normal menu panel and builds a viewer surface with a timeline slider,
 * highlight markers, transport buttons and two right-hand drawers for export and camera choice.
 * The drawer, HUD and export-options methods then toggle visibility, interactability and focus on
 * those shared fields, so BuildMatchReplay must run before any of them.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu
    {
        // MARK: - Match records

        private void BuildCourtSecretsPage(ref string title, ref string sub)
        {
            // The Forest region has six secrets, so the subtitle reads "found / 6" and adds the
            // legend suffix only at six of six.
            title = "Court secrets";
            var record = CourtSecretsRecord.Shared;
            int found = record.Count(ArenaField.Forest);
            sub = "FOREST REGION · " + found + " / " + 6 +
                  (found == 6 ? " — court legend" : "");
            for (int index = 0; index < 6; index++)
            {
                // The loop index is cast straight to the secret id, so ids 0 to 5 are the ones
                // listed, in enum order.
                var id = (CourtSecret)index;
                // Found secrets show their name and story; unfound ones show a placeholder with no
                // action.
                if (record.Has(ArenaField.Forest, id)) Add(CourtSecretText.Name(id), CourtSecretText.Story(id), null, "");
                else Add("???", "Unfound — find it to learn the story.", null, "");
            }
        }

        private void BuildManageReplays(ref string title, ref string sub)
        {
            title = "Manage replays";
            sub = replayLibraryNotice;
            // The restore entry appears only when the restore service reports it is available; the
            // other three entries always appear.
            if (ReplayRestoreService.Available) Add("Restore PlayFab", "Download your retained replay copies.", () => Navigate(MenuPage.ReplayRestore), "");
            Add("Delete replay", "Open a replay and confirm its removal.", () => Navigate(MenuPage.DeleteReplay), "");
            Add("Import file", "Copy a replay file into the game.", ImportReplay, "");
            Add("Open folder", "Reveal replay files on this device.", OpenReplayFolder, "");
        }

        private void BuildDeleteReplays(ref string title, ref string sub)
        {
            title = "Delete replay";
            sub = "Choose a replay, then confirm deletion.";
            string[] files;
            // If the folder cannot be read, the page keeps only this message as its subtitle and
            // adds no rows.
            try { files = MatchArchive.Files(); }
            catch (IOException) { sub = "Could not read the replay folder."; return; }
            foreach (string path in files)
            {
                // Each row falls back to the bare file name with an empty date line, so a file
                // whose summary cannot be read can still be chosen and deleted.
                string date = "", name = Path.GetFileNameWithoutExtension(path);
                try
                {
                    var summary = MatchArchive.Summary(path);
                    name = summary.first + " " + summary.firstScore + " — " + summary.secondScore + " " + summary.second;
                    // Example: a 125.7 second match that did not finish shows "<created> · 2:05 ·
                    // partial".
                    date = summary.createdUtc + " · " + TimeLabel(summary.duration) + (summary.complete ? "" : " · partial");
                }
                catch (Exception exception) when (exception is IOException || exception is ArgumentException) { }
                // The lambda captures this path, so each row confirms deletion of its own file.
                string chosen = path;
                Add(name, date, () => ConfirmDeleteReplay(chosen), "");
            }
            // An empty folder gets a single placeholder row instead of an empty list.
            if (files.Length == 0) Add("No replays", "Finish an online versus match to record one.", null, "");
            // A pending library notice, such as a failed open, replaces the default subtitle.
            if (!string.IsNullOrEmpty(replayLibraryNotice)) sub = replayLibraryNotice;
        }

        private void RedrawReplayNames()
        {
            // The this != null check uses Unity's destroyed-object comparison, so a callback
            // arriving after the menu is destroyed does nothing; the page is rebuilt only while
            // the replay library is showing and no dialog covers it.
            if (this != null && IsOpen && Page == MenuPage.ReplayLibrary && !DialogOpen) BuildPage();
        }

        private string ReplayTeamName(int team)
        {
            // With more than two players, labels use team names; in a two-player match each side
            // is named by its player.
            return selectedReplay.PlayerCount > 2 ? Teams.TeamName(team) : ReplayName(team);
        }

        private string ReplayName(int slot)
        {
            // The account comes from the participant record and the identity from the match report
            // names, both indexed by the same slot; ReplayNames.Display decides which one is
            // shown.
            string remote = selectedReplay.Participant(slot).account;
            string identity = selectedReplay.report.names[slot];
            return ReplayNames.Display(remote, identity);
        }

        private void OpenReplayFile(string path)
        {
            try
            {
                // Load and open happen in one step, so a file that fails to load never reaches the
                // viewer.
                OpenMatchReplay(MatchArchive.Load(path));
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is UnauthorizedAccessException)
            {
                // The notice is rebuilt into the current page, where BuildDeleteReplays and
                // similar pages show it as their subtitle.
                replayLibraryNotice = "This replay could not be opened.";
                BuildPage();
            }
        }
        /// <summary>
        /// Fractions are truncated rather than rounded, and seconds are padded to two digits: 59.9
        /// gives "0:59" and 125.7 gives "2:05".
        /// </summary>
        private static string TimeLabel(float seconds) { int total = (int)seconds; return total / 60 + ":" + (total % 60).ToString("00"); }
        private void OpenReplayFolder()
        {
            // The folder is created first so the opened location exists even before any replay is
            // saved.
            Directory.CreateDirectory(MatchArchive.Folder);
            // The trailing separator makes the Uri refer to the folder itself, and AbsoluteUri
            // gives a file URI that OpenURL can hand to the system file browser.
            Application.OpenURL(new Uri(MatchArchive.Folder + Path.DirectorySeparatorChar).AbsoluteUri);
        }

        private void ImportReplay()
        {
            // The import dialog starts with an empty path and the default prompt.
            ShowReplayImport("", "Paste a path to a 'wizreplay' file.");
        }

        private void ShowReplayImport(string path, string message)
        {
            // On failure this method calls itself again with the typed path and an error message,
            // so the dialog reappears with the user's text kept for editing.
            var panel = BeginDialog("Import replay", message, null, 960f, 420f, true);
            var file = CredentialInput(panel, "Replay file path", 164f, path, false, _ => { });
            file.contentType = InputField.ContentType.Standard;
            file.characterLimit = 1024;
            var dialogCancelButton = DialogButton(panel, "Cancel", "Choose another file", 32f, 292f, 426f, BackDialog, true);
            var confirm = DialogButton(panel, "Import", "Import file", 482f, 292f, 446f, () =>
            {
                // Whitespace and surrounding quotes are stripped, since paths copied from a file
                // browser are often quoted.
                string typed = (file.text ?? "").Trim().Trim('"');
                try
                {
                    // The file is copied into the archive first; the dialog closes only after the
                    // copy succeeds, and the replay then opens from the archived copy.
                    var reference = MatchArchive.CopyToArchive(typed);
                    BackDialog();
                    OpenMatchReplay(reference);
                }
                catch (Exception exception) when (exception is IOException || exception is ArgumentException ||
                                                  exception is UnauthorizedAccessException || exception is InvalidOperationException)
                {
                    // IO, argument, access and invalid-operation errors all lead back to the same
                    // dialog; other exceptions are not caught here.
                    ShowReplayImport(typed, "Could not import this replay. Check the path, then try again.");
                }
            }, true, true);
            // Submitting the dialog runs the same handler as clicking Import.
            dialogSubmit = () => confirm.onClick.Invoke();
            // In controller mode the text field gives up input so the gamepad drives focus on the
            // Import button instead of typing.
            dialogUseController = () => { file.DeactivateInputField(); dialogFocus.Focus(confirm); };
            dialogFocus.Focus(confirm);
            if (gamepadHints) dialogUseController();
            else { file.ActivateInputField(); file.Select(); }
        }

        private void BuildMatchReplay()
        {
            // The normal menu panel is hidden while the viewer is open; the collector surface
            // covers the whole menu surface instead.
            panel.gameObject.SetActive(false);
            collectorFocus = new MenuFocusGroup(false);
            collectorSurface = Rect("Match collector", surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch((RectTransform)collectorSurface.transform);
            collectorSurface.AddComponent<Image>().color = ReplayPanelColor;

            var frame = Rect("Replay frame", collectorSurface.transform, 0f, 0f, 0f, 0f);
            Stretch(frame);
            // The viewer renders the selected replay into a texture, and CreatePicture shows that
            // texture behind the controls, which are laid out on a centered 1600 by 900 panel.
            matchViewer = frame.gameObject.AddComponent<MatchReplayViewer>();
            matchViewer.Build(selectedReplay, world);
            MatchReplayViewer.CreatePicture(frame.gameObject, matchViewer.Texture);
            collectorPanel = Rect("Collector match panel", collectorSurface.transform, 0f, 0f, 1600f, 900f);
            collectorPanel.pivot = new Vector2(0.5f, 0.5f);
            collectorPanel.anchorMin = collectorPanel.anchorMax = new Vector2(0.5f, 0.5f);
            collectorPanel.anchoredPosition = Vector2.zero;

            AddReplayTray("Collector match", 430f, 28f, 740f, TrayRow);
            CollectorButton("Back", "Back to search results", 48f, ChipHeight, 148f, ReplayBack, false);
            replayScore = Label(collectorPanel, "", 454f, 33f, 692f, 46f, 22, ReplayCream, true, TextAnchor.MiddleCenter);
            CollectorButton("Recording", "Review how this replay file is stored.", 1196f, ChipHeight, 188f, () => ShowReplayRecording(), false);
            CollectorButton("Options", "Hide controls and match notices.", 1404f, ChipHeight, 148f, ToggleReplayHud, false).GetComponentInChildren<Text>().gameObject.AddComponent<MenuPromptStrip>().Centered = true;
            replayScore.resizeTextForBestFit = true;
            replayScore.resizeTextMinSize = 14;
            replayScore.resizeTextMaxSize = 22;
            AddReplayBoostHud(collectorPanel, () => matchViewer, 1f, 112f);

            AddReplayTray("Transport tray", 180f, 764f, 1240f, 132f);
            replayCameraLabel = Label(collectorPanel, "", CollectionCardWidth, 770f, 540f, 24f, 18, ReplayCream);
            for (int team = 0; team < 2; team++)
            {
                string kind = team == 0 ? "ball" : "coin";
                var icon = Rect(kind + " icon", collectorPanel, 790 + team * 110, 774f, CollectionGap, CollectionGap).gameObject.AddComponent<MatchStatIcon>();
                icon.kind = kind;
                icon.color = ReplayCream;
                icon.raycastTarget = false;
                Label(collectorPanel, team == 0 ? "SCORE" : "GOLD", 814 + team * 110, 770f, 78f, 24f, 15, ReplayCream);
            }
            replayTime = Label(collectorPanel, "", 1054f, 770f, 334f, 24f, 18, ReplayCream, false, TextAnchor.MiddleRight);
            var timelineTrack = Rect("Duration timeline", collectorPanel, CollectionCardWidth, 784f, 1176f, 28f);
            timelineTrack.gameObject.AddComponent<Image>().color = Color.clear;
            var timelineLine = Rect("Timeline guideline", timelineTrack, 0f, WatchResultSeconds, 1176f, 6f).gameObject.AddComponent<Image>();
            timelineLine.color = MenuArt.Line;
            timelineLine.raycastTarget = false;
            matchTimeline = timelineTrack.gameObject.AddComponent<Slider>();
            // The slider runs from zero to the replay duration in seconds, so its value is the
            // playback position.
            matchTimeline.maxValue = selectedReplay.Duration;
            var timelineArea = Rect("Timeline area", timelineTrack, 0f, 14f, 1176f, 0f);
            var timelineHandle = Rect("Timeline handle", timelineArea, 0f, 0f, WatchResultSeconds, CollectionGap);
            timelineHandle.gameObject.AddComponent<Image>().color = ReplayAmber;
            timelineHandle.anchorMin = timelineHandle.anchorMax = new Vector2(0f, 0.5f);
            timelineHandle.pivot = new Vector2(0.5f, 0.5f);
            timelineHandle.anchoredPosition = Vector2.zero;
            matchTimeline.handleRect = timelineHandle;
            matchTimeline.targetGraphic = timelineHandle.GetComponent<Image>();
            matchTimeline.navigation = new Navigation { mode = Navigation.Mode.None };
            matchTimeline.onValueChanged.AddListener(seconds =>
            {
                // Dragging the slider seeks the viewer and then refreshes labels and buttons to
                // the new position.
                matchViewer.Seek(seconds);
                UpdateReplayControls();
            });
            var highlights = ReplayHighlights.From(selectedReplay);
            for (int index = 0; index < highlights.events.Length; index++)
            {
                ReplayHighlight highlight = highlights.events[index];
                var marker = Rect(highlight.Label + " marker", timelineTrack, 0f, 0f, 28f, 28f);
                // Each marker is anchored horizontally at its fraction of the match: an event at
                // 30 s in a 120 s replay sits at 0.25. The 0.01 floor avoids dividing by zero for
                // a zero-length replay, and the clamp keeps late events on the track.
                marker.anchorMin = marker.anchorMax = new Vector2(Mathf.Clamp01(highlight.time / Mathf.Max(0.01f, selectedReplay.Duration)), 0.5f);
                marker.pivot = new Vector2(0.5f, 0.5f);
                marker.anchoredPosition = Vector2.zero;
                var button = Button(marker, "", () => SeekReplay(highlight.time), 10);
                button.image.color = Color.clear;
                var markerIcon = Rect(highlight.Label + " icon", marker, 6f, 6f, CollectionGap, CollectionGap).gameObject.AddComponent<MatchStatIcon>();
                markerIcon.kind = highlight.kind;
                // The icon takes the color of the team of the player who caused the event.
                markerIcon.color = PlayerNameTags.TeamColor(Teams.TeamOf(highlight.player));
                markerIcon.raycastTarget = false;
                var hint = button.gameObject.AddComponent<ReplayButtonHint>();
                hint.Hint = highlight.Label + " · " + TimeLabel(highlight.time) + " · " + highlight.playerName;
                // The hint text is only written when the focus group reports this button focused.
                hint.Show = (message) => replayHint.text = message;
                collectorFocus.Add(button);
            }
            // Moving the handle area to the last sibling makes the handle draw above the highlight
            // markers, since later UI siblings render on top.
            timelineArea.SetAsLastSibling();

            // Rewind and forward step 10 seconds and clamp to the start and the replay duration
            // respectively.
            TransportButton("Rewind 10 seconds", "Rewind", CollectionCardWidth, ReplayTransportIcon.Symbol.Rewind, () => matchViewer.Seek(Mathf.Max(0f, matchViewer.Position - 10f)), false);
            replayPlayButton = TransportButton("Pause replay", "Pause", 300f, ReplayTransportIcon.Symbol.Pause, ToggleReplay, true);
            replayPlayIcon = replayPlayButton.GetComponentInChildren<ReplayTransportIcon>();
            TransportButton("Forward 10 seconds", "Forward", 388f, ReplayTransportIcon.Symbol.Forward, () => matchViewer.Seek(Mathf.Min(selectedReplay.Duration, matchViewer.Position + 10f)), false);
            var restart = CollectorButton("Restart replay", "Restart", 484f, 812f, 84f, () => matchViewer.Seek(0f), false);
            restart.image.color = ReplayPanelColor;
            restart.GetComponentInChildren<Text>().color = MatchMenuTheme.Muted;
            // Speed cycles 0.5, 1, 1.5, 2 and back to 0.5; any other current value also jumps to
            // 0.5.
            CollectorButton("Replay speed", "1×", 580f, 812f, 84f, () => matchViewer.Speed = matchViewer.Speed == 0.5f ? 1f : matchViewer.Speed == 1f ? 1.5f : matchViewer.Speed == 1.5f ? 2f : 0.5f, false);
            replayHint = Label(collectorPanel, "", 684f, 812f, 210f, 46f, 15, MatchMenuTheme.Muted);
            replayCameraOpener = CollectorButton("Choose camera", "Choose camera", 912f, 812f, 220f, () => OpenReplayDrawer(replayCameraPanel, replayCameraOpener, ReplayName(0)), false);
            replayClipOpener = CollectorButton("Export replay", "Export", 1156f, 812f, 232f, () => OpenReplayDrawer(replayClipPanel, replayClipOpener, "Whole match"), true);
            // CollectorButton takes no parent argument, so collectorPanel is reassigned to
            // whichever drawer or group is being filled, and g keeps the main panel so it can be
            // restored afterward.
            RectTransform g = collectorPanel;
            replayClipPanel = Rect("Replay export drawer", g, 940f, 214f, 480f, 510f);
            MenuArt.Panel(replayClipPanel, ReplayPanelColor, false);
            collectorPanel = replayClipPanel;
            // A fresh view proposes the first ten seconds as the clip, or the whole replay if it
            // is shorter.
            clipIn = 0f; clipOut = Mathf.Min(10f, selectedReplay.Duration);
            Label(collectorPanel, "Export replay video", 24f, WardrobeRefreshAfterSeconds, 330f, 36f, 25, ReplayCream, true);
            CollectorButton("Hide export drawer", "Hide", 372f, CollectionGap, 84f, CloseReplayDrawer, false);
            replayWholeMatch = true;
            replayScope = CollectorButton("Whole match", "Choose whether to export the whole replay or a clip.", 24f, 66f, 432f, () => SetReplayScope(!replayWholeMatch));
            replayClipRange = Label(collectorPanel, "", 24f, 118f, 432f, 24f, 18, Gold);
            // The start is clamped to at least 0.25 s before the current end, so the clip never
            // becomes empty: with the end at 10 s, a position of 12 s sets the start to 9.75 s.
            replayClipStart = CollectorButton("Set start", "Start the selected clip at the current playback moment.", 24f, 150f, 208f, () => { clipIn = Mathf.Clamp(matchViewer.Position, 0f, clipOut - 0.25f); matchViewer.Seek(clipIn); UpdateReplayClip(); UpdateReplayControls(); });
            // The end is likewise kept at least 0.25 s after the start and never past the replay
            // duration.
            replayClipEnd = CollectorButton("Set end", "End the selected clip at the current playback moment.", 248f, 150f, 208f, () => { clipOut = Mathf.Clamp(matchViewer.Position, clipIn + 0.25f, selectedReplay.Duration); matchViewer.Seek(clipOut); UpdateReplayClip(); UpdateReplayControls(); });
            // These are not remembered settings — each export starts at 60 fps high-quality MP4.
            replayExportQuality = 1;
            replayExportFps = 60;
            replayExportMov = false;
            replaySave = CollectorButton("Export video", "Export", 24f, CollectionCardWidth, 432f, () => SaveReplayClip(), true);
            replayExportSummary = Label(collectorPanel, "", 24f, 268f, 432f, ChipHeight, 16, MatchMenuTheme.Muted);
            replayOptionsButton = CollectorButton("Quality options", "Quality options", 24f, 320f, 208f, () => ToggleReplayExportOptions(false));
            replayOtherButton = CollectorButton("Format", "Format", 248f, 320f, 208f, () => ToggleReplayExportOptions(true));
            CollectorButton("Close export drawer", "Close", 24f, 378f, 432f, CloseReplayDrawer);
            // Both option groups share the same rectangle below the export buttons;
            // ToggleReplayExportOptions shows at most one of them.
            replayOptions = Rect("Export quality options", collectorPanel, 0f, 436f, 480f, 116f);
            replayOther = Rect("Export format options", collectorPanel, 0f, 436f, 480f, 116f);
            collectorPanel = replayOptions;
            // Each button is declared before it is assigned so its click handler can pass the
            // button itself, letting the menu it opens anchor to it.
            Button format = null;
            format = CollectorButton("Frame rate", "Choose the exported frame rate", 24f, 0f, 432f, () => ShowReplayFormatMenu(format));
            Button resolution = null;
            resolution = CollectorButton("Resolution", "Choose the export resolution", 24f, 58f, 208f, () => ShowReplayResolutionMenu(resolution));
            Button rate = null;
            rate = CollectorButton("Quality", "Choose the export quality", 248f, 58f, 208f, () => ShowReplayRateMenu(rate));
            collectorPanel = replayOther;
            // The container button toggles the format flag and then lets EnsureReplayExportFits
            // adjust the other settings before the controls refresh.
            CollectorButton("MP4 — 8-bit", "Choose the export container", 24f, 0f, 432f, () => { replayExportMov = !replayExportMov; EnsureReplayExportFits(); UpdateReplayControls(); });
            Label(collectorPanel, "Uses temporal denoising and AAC at more than 600 kbps.", 24f, 50f, 432f, 22f, 15, MatchMenuTheme.Muted);
            CollectorButton("Match archive", "Open the retained and downloadable replays", 24f, 80f, 432f, () => OpenReplayLibrary(null));
            collectorPanel = replayClipPanel;
            // The cancel button and the progress area start hidden and sit in the export drawer
            // alongside the export controls.
            replayCancel = CollectorButton("Cancel", "Stop the current export.", 24f, CollectionCardWidth, 432f, CancelReplayClip);
            replayCancel.gameObject.SetActive(false);
            replayProgress = Rect("Export progress", collectorPanel, 24f, 264f, 432f, 48f);
            collectorPanel = replayProgress;
            replayProgressLabel = Label(collectorPanel, "", 0f, 0f, 340f, 28f, 16, ReplayCream, false, TextAnchor.LowerLeft);
            replayProgressPercent = Label(collectorPanel, "", 340f, 0f, 92f, 30f, 24, ReplayCream, true, TextAnchor.LowerRight);
            var progressTrack = Rect("Progress track", collectorPanel, 0f, 34f, 432f, 10f);
            progressTrack.gameObject.AddComponent<Image>().color = MenuArt.Line;
            replayProgressFill = Rect("Progress fill", progressTrack, 0f, 0f, 0f, 0f);
            Stretch(replayProgressFill);
            replayProgressFill.gameObject.AddComponent<Image>().color = ReplayAmber;
            // Progress graphics ignore raycasts so they never block clicks on buttons beneath
            // them.
            foreach (var graphic in replayProgress.GetComponentsInChildren<Graphic>()) graphic.raycastTarget = false;
            collectorPanel = replayClipPanel;
            replayProgress.gameObject.SetActive(false);
            // The notice depends on whether any recorded frame carries visual data.
            replayNotice = Label(collectorPanel, selectedReplay.frames.Any(f => f.hasVisuals) ? "If blocks drop from the export, use Quality options to switch 60 to 30 fps." : "Recording is preserved. Live terrain snapshots require game build 501.", 24f, 450f, 432f, 50f, 16, MatchMenuTheme.Muted);
            replayOptions.gameObject.SetActive(false);
            replayOther.gameObject.SetActive(false);
            collectorPanel = g;
            replayClipPanel.gameObject.SetActive(false);

            replayCameraPanel = Rect("Replay camera drawer", g, 180f, 286f, 480f, 438f);
            MenuArt.Panel(replayCameraPanel, ReplayPanelColor, false);
            collectorPanel = replayCameraPanel;
            Label(collectorPanel, "Replay camera", 28f, 22f, 320f, ChipHeight, 25, ReplayCream, true);
            CollectorButton("Hide camera drawer", "Hide", 372f, 18f, 84f, CloseReplayDrawer, false);
            // The camera choice list is cleared before the five Camera rows are added, so a
            // rebuild does not keep rows from an earlier view.
            replayCameraChoices.Clear();
            Camera("Your perspective", ReplayName(0), 78f, ReplayCameraMode.FirstWizard);
            Camera("Second wizard session", ReplayName(1), 134f, ReplayCameraMode.SecondWizard);
            Camera("Free camera", "Free camera", CollectionCardHeight, ReplayCameraMode.Free);
            Camera("Broadcast view", "A balanced cinematic angle for the whole court.", 246f, ReplayCameraMode.Broadcast);
            Camera("See Ember", "Frame the golden Ember arrival point.", 302f, ReplayCameraMode.Ember);
            replayCameraHelp = Label(collectorPanel, "", 28f, 360f, 424f, 66f, 16, MatchMenuTheme.Muted);
            collectorPanel = g;
            replayCameraPanel.gameObject.SetActive(false);

            // This button sits on the surface rather than the panel so it stays reachable when the
            // HUD panel is hidden.
            replayShowControls = Button(Rect("Show replay controls", collectorSurface.transform, 24f, 24f, 180f, 46f), "Show controls", ToggleReplayHud, 18);
            replayShowControls.image.color = ReplayPanelColor;
            replayShowControls.gameObject.SetActive(false);
            replayPrompts = Label(g, "", CollectionCardWidth, 861f, 914f, 32f, 14, ReplayCream);
            replayPrompts.gameObject.AddComponent<MenuPromptStrip>();
            replayControllerIcons = Button(Rect("Controller help", g, 1144f, 859f, 244f, 32f), "View controller icons", ShowReplayControllerIcons, 14);
            replayControllerIcons.image.color = Color.clear;
            collectorFocus.Add(replayControllerIcons);
            // The export-state tracker is reset so a new view does not carry over a previous
            // export.
            replayWasExporting = false;
            FinishCollectorFocus();
            // When a button gains focus, a ReplayButtonHint on it (if any) receives the button's
            // visible label; buttons without a hint show nothing.
            collectorFocus.OnFocused = button => button.GetComponent<ReplayButtonHint>()?.Show(button.GetComponentInChildren<Text>().text);
            collectorFocus.Focus(replayPlayButton);
        }

        // Clip bounds persist while the scope changes; the whole match ignores them.
        private float ReplayExportFrom => replayWholeMatch ? 0f : clipIn;
        /// <summary>
        /// For the whole match the export always spans zero to the full duration.
        /// </summary>
        private float ReplayExportTo => replayWholeMatch ? selectedReplay.Duration : clipOut;

        private void ShowReplayControllerIcons()
        {
            // Playback pauses while the dialog is open; both the dialog's close action and Back
            // restore the earlier playing state and return focus to the controller-help button.
            bool wasPlaying = matchViewer.Playing;
            matchViewer.Playing = false;
            var panel = BeginDialog("View controller icons",
                                    "Choose a nearby supported controller. The same authoritative viewer is advanced.",
                                    () => { matchViewer.Playing = wasPlaying; dialogPendingFocus = replayControllerIcons; }, 900f, 510f);
            // The viewer's focus group is emptied so only the dialog's buttons take controller
            // focus.
            collectorFocus.Clear();
            // devices and names are paired by row, so reordering one array requires reordering the
            // other.
            int[] devices = { 0, 2, 1, 4, 3, 5 };
            string[] names = { "Xbox", "PlayStation", "Nintendo Switch", "Steam Controller", "Generic Controller", "Meta Controller" };
            Button current = null;
            for (int row = 0; row < devices.Length; row++)
            {
                int device = devices[row];
                // Buttons fill two columns: x is 32 + (row % 2) × 426 and y is 184 + (row / 2) ×
                // 66, so row 3 lands at 458, 250.
                var choice = DialogButton(panel, "Show replay buttons for " + names[row], names[row],
                                          32 + row % 2 * 426, 184 + row / 2 * 66, 410,
                                          () => ShowReplayControllerIcons(device, wasPlaying));
                // The button matching the current input override receives focus; if none matches,
                // current stays null.
                if (device == InputPresentation.Override) current = choice;
            }
            DialogButton(panel, "Back to replay", "Restore your previous input prompts", 550f, 407f, 318f, () =>
            {
                matchViewer.Playing = wasPlaying;
                dialogPendingFocus = replayControllerIcons;
            });
            dialogFocus.Focus(current);
        }

        // MARK: - Right-hand drawers and export

        // Exactly one drawer is visible, so controller focus steps through the drawer alone.
        private void OpenReplayDrawer(RectTransform drawer, Button opener, string first)
        {
            // Closing first restores every button before this drawer disables the ones outside it.
            CloseReplayDrawer();
            navigation.Reset();
            replayDrawer = drawer;
            replayDrawerOpener = opener;
            drawer.gameObject.SetActive(true);
            foreach (var button in collectorPanel.GetComponentsInChildren<Button>(true))
            {
                // Inactive buttons are included, so every button outside the drawer is disabled
                // whether or not it is currently shown.
                button.interactable = button.transform.IsChildOf(drawer);
            }
            matchTimeline.interactable = false;
            // Focus goes to the first drawer button whose label contains first, ignoring case, or
            // the first button if first is empty; First throws if no button matches.
            collectorFocus.Focus(drawer.GetComponentsInChildren<Button>().First(b => string.IsNullOrEmpty(first) || Label(b).IndexOf(first, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void CloseReplayDrawer()
        {
            // Calling this with no drawer open does nothing, which lets other methods call it
            // unconditionally.
            if (replayDrawer == null) return;
            navigation.Reset();
            replayDrawer.gameObject.SetActive(false);
            replayDrawer = null;
            // All buttons are re-enabled, including those inactive at the time.
            foreach (var button in collectorPanel.GetComponentsInChildren<Button>(true)) button.interactable = true;
            matchTimeline.interactable = true;
            // Focus returns to the button that opened the drawer.
            collectorFocus.Focus(replayDrawerOpener);
        }

        /// <summary>
        /// Back closes an open drawer first, then shows a hidden HUD, and only otherwise leaves the
        /// viewer.
        /// </summary>
        private void ReplayBack() { if (replayDrawer != null) CloseReplayDrawer(); else if (!collectorPanel.gameObject.activeSelf) ToggleReplayHud(); else Back(); }

        private void ToggleReplayHud()
        {
            // Any drawer is closed first so hiding the HUD never leaves buttons disabled.
            CloseReplayDrawer();
            collectorPanel.gameObject.SetActive(!collectorPanel.gameObject.activeSelf);
            // The show-controls button is visible exactly when the HUD panel is hidden.
            replayShowControls.gameObject.SetActive(!collectorPanel.gameObject.activeSelf);
            if (collectorPanel.gameObject.activeSelf) collectorFocus.Focus(replayPlayButton);
        }

        // The export drawer grows to show one options group at a time.
        private void ToggleReplayExportOptions(bool other)
        {
            var target = other ? replayOther : replayOptions;
            // Choosing the group that is already open hides it, leaving both groups closed.
            bool show = !target.gameObject.activeSelf;
            replayOptions.gameObject.SetActive(false);
            replayOther.gameObject.SetActive(false);
            target.gameObject.SetActive(show);
            float extra = show ? 116f : 0f;
            replayClipPanel.sizeDelta = new Vector2(480, 510 + extra);
            // The drawer grows downward by the group height and its top is moved up by the same
            // amount: with a group shown it is 480 by 626 at y −98, and the notice moves to −566.
            replayClipPanel.anchoredPosition = new Vector2(940f, -(214f - extra));
            replayNotice.rectTransform.anchoredPosition = new Vector2(24f, -(450f + extra));
        }

        private void ToggleReplay()
        {
            // At the end of the replay, pressing play restarts from zero before toggling.
            if (matchViewer.Position >= selectedReplay.Duration) matchViewer.Seek(0f);
            matchViewer.Playing = !matchViewer.Playing;
        }
    }
}
