using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        void BuildGiftPage(ref string title, ref string sub)
        {
            title = Words.GiftDrop;
            sub = giftError ?? (!giftsLoaded ? Words.CheckingGifts
                : playerGifts.Length == 0 ? Words.NoGifts : Words.NewMessages);
            foreach (PlayerGift gift in playerGifts)
                Add(gift.name, gift.message, () => ShowGift(gift), gift.readAt == 0 ? Words.New : "");
            Add(checkingGifts ? Words.CheckingGifts : Words.CheckGifts, "", CheckGifts, "", checkingGifts);
        }

        void ShowGift(PlayerGift gift)
        {
            RectTransform card = BeginDialog("", "", null, 1000, 730, false, false);
            giftDialog = dialogSurface;
            dialogFocus = new MenuFocusGroup(true);
            Label(card, Words.GiftReceived, 40, 32, 920, 60, 36, Paper, true);
            RectTransform picture = Rect("Gift picture", card, 40, 140, 360, 360);
            if (gift.type == PlayerGift.CurrencyReward)
                CurrencyIcon(picture, 40, 40, gift.currency == "gold", 280);
            else
            {
                Oddment item = OddmentStore.Current.Find(gift.itemId);
                if (item != null)
                {
                    OddmentPreview preview = picture.gameObject.AddComponent<OddmentPreview>();
                    preview.Build(item, world.LocalWizard.appearance, 19, false, false, 1f, false, null, false, true, true, null, 0f, null, true);
                    RawImage image = picture.gameObject.AddComponent<RawImage>();
                    image.texture = preview.Texture;
                    image.raycastTarget = false;
                }
                else
                {
                    Text waiting = Label(picture, "Loading picture", 16, 140, 328, 80, 20, Muted, false, TextAnchor.MiddleCenter);
                    picture.gameObject.AddComponent<GiftPicture>().Load(gift.image, waiting);
                }
            }
            Text title = Label(card, gift.name, 448, 140, 512, 100, 32, Paper, true, TextAnchor.UpperLeft);
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 22;
            title.resizeTextMaxSize = 32;
            float messageTop = 140 + Mathf.Max(50, Mathf.Min(100, title.preferredHeight)) + 24;
            Text message = Label(card, gift.message, 448, messageTop, 512, 500 - messageTop, 21, Paper, false, TextAnchor.UpperLeft);
            message.resizeTextForBestFit = true;
            message.resizeTextMinSize = 16;
            message.resizeTextMaxSize = 21;
            Text date = Label(card, gift.type == PlayerGift.CurrencyReward
                ? "Received as a currency bonus" : Words.SharedToYou, 448,
                520, 512, 55, 18, Muted, false, TextAnchor.UpperLeft);
            DialogButton(card, Words.OpenCollection, Words.Collection, 448, 605, 300, () =>
            {
                CloseDialog();
                OpenCollection();
            });
            DialogButton(card, Words.Back, Words.CloseReading, 772, 605, 188, () =>
            {
                CloseDialog();
                RefreshGiftMenu();
            });
            dialogFocus.First();
            // The overlay inherits the gift page's keyboard focus; hide that stale page highlight.
            foreach (Row background in rows)
            {
                if (background.background != null) background.background.color = Color.clear;
                if (background.accent != null) background.accent.color = Color.clear;
                if (background.label != null) background.label.color = Paper;
                if (background.shown != null) background.shown.color = Teal;
            }
            dialogBack = () => RefreshGiftMenu();
            if (gift.readAt == 0 && !Application.isBatchMode) AbortGift(gift, date);
        }

#if LEFT_OUT_DUPLICATE // another copy of the mark-gift-read job (MarkGiftRead, unreferenced): the build keeps Assets/Scripts/Core/GameMenu.cs's AbortGift
        async void MarkGiftRead(PlayerGift gift, Text status)
        {
            if (await GameBackend.MarkGiftRead(gift))
            {
                gift.readAt = 240000000000 + DateTime.UtcNow.Ticks / 10000000;
                string remaining = string.Join(",", System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(playerGifts, g => g.id),
                    id => id != gift.id));
                Persistence.SaveGifts(remaining);
                if (status) status.text = "Read";
            }
            else if (status) status.text = Words.GiftReadLater;
        }
#endif

        // Shows the full-screen goal replay overlay and returns the picture it renders into.
        public RectTransform GoalReplayPicture()
        {
            EnsureGoalOverlay();
            goalOverlay.gameObject.SetActive(true);
            goalPicture.gameObject.SetActive(true);
            return goalPicture;
        }

        public void ShowGoalReplayTexture(Texture texture)
        {
            EnsureGoalOverlay();
            goalPicture.GetComponent<RawImage>().texture = texture;
        }

        void EnsureGoalOverlay()
        {
            if (goalOverlay != null) return;
            EnsureSurface();
            goalOverlay = Rect("Goal replay overlay", Canvas.transform, 0, 0, 0, 0);
            Stretch(goalOverlay);
            goalOverlay.SetAsFirstSibling();
            goalPicture = Rect("Goal replay picture", goalOverlay, 0, 0, 0, 0);
            Stretch(goalPicture);
            MatchReplayViewer.CreatePicture(goalPicture.gameObject, null);
            AddReplayBoostHud(goalPicture, () => world.GoalReplays?.Viewer, 1f, 112f);
            goalBar = Rect("Banner", goalOverlay, 0, 0, 0, 72);
            goalBar.anchorMin = Vector2.zero;
            goalBar.anchorMax = new Vector2(1, 0);
            goalBar.pivot = Vector2.zero;
            goalBar.anchoredPosition = Vector2.zero;
            goalBar.gameObject.AddComponent<Image>().color = MenuArt.Surface;
            RectTransform gold = Rect("Accent", goalBar, 0, 0, 0, 3);
            gold.anchorMin = new Vector2(0, 1);
            gold.anchorMax = Vector2.one;
            gold.offsetMin = new Vector2(0, -3);
            gold.offsetMax = Vector2.zero;
            gold.gameObject.AddComponent<Image>().color = MenuArt.Line;
            goalProgress = Rect("Progress", gold, 0, 0, 0, 0);
            Stretch(goalProgress);
            goalProgress.gameObject.AddComponent<Image>().color = MenuArt.Gold;
            goalTitle = Label(goalBar, Words.GoalReplay, 40, 15, 150, 42, 21, Paper, true);
            goalPip = Rect("Score pip", goalBar, 176, 25, 22, 22).gameObject.AddComponent<MatchStatIcon>();
            goalPip.kind = MatchMoment.Goal;
            goalPip.raycastTarget = false;
            goalScorer = Label(goalBar, "", 208, 15, 820, 42, 21, Paper, false, TextAnchor.MiddleLeft);
            goalScorer.alignment = TextAnchor.MiddleLeft;
            RectTransform scorerRect = (RectTransform)goalScorer.transform;
            scorerRect.anchorMin = Vector2.zero;
            scorerRect.anchorMax = Vector2.right;
            scorerRect.offsetMin = new Vector2(208, 15);
            scorerRect.offsetMax = new Vector2(-504, 57);
            goalScorer.resizeTextForBestFit = true;
            goalScorer.resizeTextMinSize = 16;
            goalScorer.resizeTextMaxSize = 21;
            RectTransform content = Rect("Content", goalBar, 0, 14, 440, 44);
            content.anchorMin = content.anchorMax = Vector2.one;
            content.pivot = Vector2.one;
            content.anchoredPosition = new Vector2(-40, -14);
            goalSkip = Button(content, Words.Skip, () => world.GoalReplays?.Skip(), 18);
            goalSkipText = goalSkip.GetComponentInChildren<Text>();
            goalSkipText.gameObject.AddComponent<MenuPromptStrip>().Centered = true;
            goalWaiting = Rect("Waiting notice", goalOverlay, 0, 0, 640, 48);
            goalWaiting.anchorMin = goalWaiting.anchorMax = goalWaiting.pivot = new Vector2(.5f, 0);
            goalWaiting.anchoredPosition = new Vector2(0, 104);
            MenuArt.Panel(goalWaiting, MenuArt.Surface).raycastTarget = false;
            goalWaitingText = Label(goalWaiting, "", 0, 0, 640, 48, 18, Paper, false, TextAnchor.MiddleCenter);
            goalOverlay.gameObject.SetActive(false);
        }

        public void UpdateGoalReplayOverlay(GoalReplay replay)
        {
            bool playing = replay.Showing;
            bool waiting = !playing && replay.WaitingForOpponent;
            if (goalOverlay == null)
            {
                if (!playing && !waiting) return;
                EnsureGoalOverlay();
            }
            goalOverlay.gameObject.SetActive(playing || waiting);
            if (!playing && !waiting) return;
            goalBar.gameObject.SetActive(playing);
            goalWaiting.gameObject.SetActive(waiting);
            goalPicture.gameObject.SetActive(playing);
            if (playing)
            {
                goalOverlay.SetAsFirstSibling();
                goalProgress.anchorMax = new Vector2(Mathf.Clamp01(replay.PlayTime / Mathf.Max(.01f, replay.Plan.Duration)), 1);
                goalPip.color = PlayerNameTags.TeamColor(Teams.TeamOf(replay.Scorer));
                string scorer = Words.ScoredBy + replay.ScorerName
                    + (replay.GoalSpeed > 0 ? "   •   " + GoalSpeedText.Format(replay.GoalSpeed, world.LocalWizard.view.Settings.goalSpeedMph) : "");
                if (goalScorer.text != scorer) goalScorer.text = scorer;
                string skip = replay.SkipLabel;
                if (goalSkipText.text != skip) goalSkipText.text = skip;
                goalSkip.interactable = !replay.SkipVoted;
            }
            else goalWaitingText.text = Words.Celebrating + " " + replay.OpponentName + " ...";
        }

        // --- Own-match flair reel ---

        bool highlightVertical => HighlightSizes[highlightFormatIndex].y > HighlightSizes[highlightFormatIndex].x;

        // Opens the highlights gallery for a finished match replay.
        public void OpenHighlights(MatchReplayData data)
        {
            if (data == null || data.frames.Count < 2) return;
            if (!ValidateReplayForMenu(data)) return;
            selectedReplay = data;
            highlightIndex = highlightPage = 0;
            Navigate(MenuPage.MatchHighlights, 0);
        }

        static int HighlightSeedIndex(ReplayHighlight[] events, int index)
        {
            // Goal seeds count the goals up to this one; anything else gets a
            // fixed offset so no two highlights in a reel collide.
            return events[index].kind == MatchMoment.Goal
                ? events.Take(index + 1).Count(e => e.kind == MatchMoment.Goal)
                : 1000 + index;
        }

        // The same camera plan the sideline goal replay uses, recut into {size}.
        ReplayCinematic HighlightPlan(int index, Vector2Int size)
        {
            ReplayHighlight e = highlightEvents[index];
            GoalReplayScene scene = GoalReplayDirector.Scene(selectedReplay, e, HighlightSeedIndex(highlightEvents, index),
                size.x, size.y, 60);
            scene.extraLead = world.tuning.goalReplayExtraLead;
            ReplayCinematic plan = GoalReplayDirector.Plan(selectedReplay, scene, highlightViewer.Contain,
                GoalReplay.ClearTest(world, selectedReplay));
            plan.Validate(selectedReplay.Duration);
            return plan;
        }

        void BuildMatchHighlights()
        {
            // Hide the menu column so the reel can use the full width without a second panel.
            panel.gameObject.SetActive(false);
            collectorFocus = new MenuFocusGroup(false);
            highlightEvents = ReplayHighlights.From(selectedReplay).events;
            highlightIndex = Mathf.Clamp(highlightIndex, 0, Mathf.Max(0, highlightEvents.Length - 1));
            collectorSurface = Rect("Highlights page", surface.transform, 0, 0, 0, 0).gameObject;
            Stretch((RectTransform)collectorSurface.transform);
            collectorSurface.AddComponent<Image>().color = ReplayPanelColor;
            collectorPanel = Rect("Highlights panel", collectorSurface.transform, 0, 0, 1600, 900);
            collectorPanel.anchorMin = collectorPanel.anchorMax = collectorPanel.pivot = new Vector2(.5f, .5f);
            collectorPanel.anchoredPosition = Vector2.zero;
            Label(collectorPanel, Words.GoalReel, 72, 52, 700, 58, 40, Paper, true);
            Label(collectorPanel, ReplayTeamName(0) + "  " + selectedReplay.report.score[0] + Words.ScoreSeparator + selectedReplay.report.score[1] + "  " + ReplayTeamName(1), 72, 112, 700, 30, 19, MatchMenuTheme.Muted, false, TextAnchor.UpperLeft);
            highlightNotice = Label(collectorPanel, "", 72, 836, 900, 30, 16, MatchMenuTheme.Muted, false, TextAnchor.UpperLeft);
            Button back = CollectorButton(Words.BackKeys, Words.Back, 72, 776, 200, Back);
            if (highlightEvents.Length == 0)
            {
                Label(collectorPanel, Words.NoGoalsThisTime, 72, CollectionCardHeight, 700, ChipHeight, 21, Paper, false);
                FinishCollectorFocus();
                collectorFocus.Focus(back);
                return;
            }
            // Several goals share one game, so the catalog has to page instead of merely
            // squeezing its rows down the screen.
            highlightPage = Mathf.Clamp(highlightPage, 0, (highlightEvents.Length - 1) / 7);
            for (int slot = 0; slot < 7; slot++)
            {
                int index = highlightPage * 7 + slot;
                if (index >= highlightEvents.Length) break;
                ReplayHighlight e = highlightEvents[index];
                Button row = CollectorButton("Highlight " + index, "", 72, 168 + slot * 64, MenuRowWidth, () => SelectHighlight(index));
                MatchStatIcon mark = Rect("Highlight type", row.transform, 18, 15, CollectionGap, CollectionGap).gameObject.AddComponent<MatchStatIcon>();
                mark.kind = e.kind;
                mark.color = PlayerNameTags.TeamColor(Teams.TeamOf(e.player));
                mark.raycastTarget = false;
                Label(row.transform, e.Label + "   •   " + ReplayName(e.player), 48, 0, 270, 46, 18, Paper, index == highlightIndex, TextAnchor.MiddleLeft);
                Label(row.transform, TimeLabel(e.time), 318, 0, ChipHeight * 2, 46, 16, MatchMenuTheme.Muted, false, TextAnchor.MiddleRight);
                if (index == highlightIndex)
                {
                    Image selected = Rect("Selected color", row.transform, 0, 0, 4, 46).gameObject.AddComponent<Image>();
                    selected.color = MenuArt.Gold;
                    selected.raycastTarget = false;
                }
            }
            if (highlightEvents.Length > 7)
            {
                int pages = (highlightEvents.Length + 7 - 1) / 7;
                CollectorButton(Words.PreviousPage, Words.PageText + (highlightPage + 1) + Words.PageSeparator + pages,
                    72, 616, MenuRowWidth, () =>
                    {
                        if (highlightViewer != null && highlightViewer.Exporting) return;
                        highlightPage = (highlightPage + pages - 1) % pages;
                        BuildPage();
                    });
            }
            highlightFrame = Rect("Video frame", collectorPanel, 560, 168, 968, 545);
            highlightFrame.gameObject.AddComponent<Image>().color = MenuArt.Ink;
            highlightPicture = Rect("Video picture", highlightFrame, 0, 0, 968, 545);
            highlightViewer = highlightPicture.gameObject.AddComponent<MatchReplayViewer>();
            highlightViewer.Build(selectedReplay, world);
            highlightViewer.Directed = true;
            MatchReplayViewer.CreatePicture(highlightPicture.gameObject, highlightViewer.Texture);
            highlightCaption = Label(collectorPanel, "", 560, 722, 968, 28, 16, MatchMenuTheme.Muted, false, TextAnchor.UpperLeft);
            highlightFormat = CollectorButton(Words.VideoFormat, "", 560, 776, 300,
                () => { highlightFormatIndex = (highlightFormatIndex + 1) % HighlightSizes.Length; LayoutHighlightPreview(); });
            highlightSave = CollectorButton(Words.SaveGoal, Words.BrowserDownload, 876, 776, 300, () => ExportHighlight(highlightIndex));
            highlightAll = CollectorButton(Words.SaveAll, Words.BrowserBatch + highlightEvents.Length, 1192, 776, 336, ExportAllHighlights);
            highlightCancel = CollectorButton(Words.Cancel, Words.ExportRendering, 876, 776, 300, CancelHighlights);
            CollectorButton(Words.Open, Words.WaitingSyncs, 288, 776, 200, () => highlightViewer.OpenExportsFolder());
            highlightProgress = Rect("Progress", collectorPanel, 1192, 772, 336, 52);
            highlightProgressLabel = Label(highlightProgress, "", 0, 0, 250, 26, 15, Paper, false, TextAnchor.LowerLeft);
            highlightProgressPercent = Label(highlightProgress, "", 250, 0, 86, 28, 22, Paper, true, TextAnchor.LowerRight);
            RectTransform track = Rect("Progress track", highlightProgress, 0, 34, 336, 10);
            track.gameObject.AddComponent<Image>().color = MenuArt.Line;
            highlightProgressFill = Rect("Progress fill", track, 0, 0, 0, 0);
            Stretch(highlightProgressFill);
            highlightProgressFill.gameObject.AddComponent<Image>().color = MenuArt.Primary;
            foreach (Graphic graphic in highlightProgress.GetComponentsInChildren<Graphic>()) graphic.raycastTarget = false;
            highlightWasExporting = false;
            SetHighlightExporting(false);
            LayoutHighlightPreview();
            FinishCollectorFocus();
            collectorFocus.Focus(System.Linq.Enumerable.FirstOrDefault(collectorPanel.GetComponentsInChildren<Button>(),
                b => b.name == "Highlight " + highlightIndex) ?? highlightSave);
        }

        void SelectHighlight(int index)
        {
            if (highlightViewer != null && highlightViewer.Exporting) return;
            highlightIndex = index;
            BuildPage();
        }

        void LayoutHighlightPreview()
        {
            Vector2Int size = HighlightSizes[highlightFormatIndex];
            highlightFormat.GetComponentInChildren<Text>().text = (highlightVertical ? Words.VideoVertical : Words.VideoLandscape) + size.x + "×" + size.y;
            float w = highlightVertical ? 545f * (9f / 16f) : 968;
            highlightPicture.sizeDelta = new Vector2(w, 545);
            highlightPicture.anchoredPosition = new Vector2((968 - w) / 2, 0);
            try
            {
                highlightPreview = HighlightPlan(highlightIndex, size);
                highlightTime = 0;
                ReplayHighlight e = highlightEvents[highlightIndex];
                highlightCaption.text = e.Label + (Words.HighlightFromClock) + ReplayName(e.player) + "   •   " + TimeLabel(e.time) + "   •   " + highlightPreview.Duration.ToString(Words.FormatOneDecimalAndS)
                    + "   •   " + string.Join(" → ", highlightPreview.shots.Select(s => s.name));
                PlayHighlightSound();
            }
            catch (Exception e)
            {
                highlightPreview = null;
                highlightCaption.text = Words.ThisOneTo + e.Message;
            }
        }

        // Plays the preview's mixed soundtrack from the collector surface, following the
        // court's mute and effects level.
        void PlayHighlightSound()
        {
            CourtAudio audio = world.GetComponent<CourtAudio>();
            if (highlightVoice == null)
            {
                highlightVoice = collectorSurface.AddComponent<AudioSource>();
                highlightVoice.playOnAwake = false;
                highlightVoice.spatialBlend = 0;
            }
            if (highlightVoice.clip != null)
            {
                AudioClip old = highlightVoice.clip;
                highlightVoice.clip = null;
                Destroy(old);
            }
            if (audio == null || audio.Muted || highlightPreview == null) return;
            float[] samples = ReplaySoundtrack.MixCinematic(selectedReplay, ReplaySoundtrack.Build(selectedReplay), audio, highlightPreview, -1);
            if (samples.Length < 4) return;
            highlightVoice.clip = AudioClip.Create(Words.AudioConfig, samples.Length / 2, 2, 48000, false);
            highlightVoice.clip.SetData(samples, 0);
            highlightVoice.mute = audio.Muted;
            highlightVoice.volume = audio.EffectsLevel;
            highlightVoice.Play();
        }

        void ExportHighlight(int index)
        {
            if (highlightViewer == null || highlightViewer.Exporting) return;
            if (highlightQueue.Count == 0 && highlightBatch == 0) { highlightBatch = 1; highlightSaved = 0; }
            try
            {
                highlightViewer.ExportCinematic(HighlightPlan(index, HighlightSizes[highlightFormatIndex]));
            }
            catch (Exception e)
            {
                highlightNotice.text = Words.ExportFailedPrefix + e.Message;
                highlightQueue.Clear();
                highlightBatch = 0;
                return;
            }
            if (!highlightViewer.Exporting)
            {
                // Nothing to write: the viewer explains, and no progress bar should appear.
                highlightNotice.text = highlightViewer.Notice;
                highlightQueue.Clear();
                highlightBatch = 0;
                return;
            }
            if (highlightVoice != null) highlightVoice.Stop();
        }

        void ExportAllHighlights()
        {
            if (highlightViewer == null || highlightViewer.Exporting) return;
            highlightQueue.Clear();
            for (int i = 0; i < highlightEvents.Length; i++) highlightQueue.Enqueue(i);
            highlightBatch = highlightEvents.Length;
            highlightSaved = 0;
            ExportHighlight(highlightQueue.Dequeue());
        }

        void CancelHighlights()
        {
            highlightQueue.Clear();
            highlightViewer?.CancelExport();
        }

        void SetHighlightExporting(bool exporting)
        {
            highlightCancel.gameObject.SetActive(exporting);
            highlightSave.gameObject.SetActive(!exporting);
            highlightAll.gameObject.SetActive(!exporting);
            highlightProgress.gameObject.SetActive(exporting);
            highlightFormat.interactable = !exporting;
            // The catalog rows are locked too, so a render in progress keeps its highlight.
            foreach (Button row in collectorPanel.GetComponentsInChildren<Button>(true))
                if (row.name.StartsWith("Highlight ", StringComparison.Ordinal)) row.interactable = !exporting;
        }
    }
}
