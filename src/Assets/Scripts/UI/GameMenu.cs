/*
 * Runs and builds several pages of the game menu. It drives the match-highlight viewer frame by
 * frame, including batched exports. The display page follows a draft, trial-apply, then
 * keep-or-revert cycle, and the name-tag and input-overlay pages edit their preferences directly.
 * It also handles the input device diagram, the four-page hall story book, and a one-time notice
 * about a rated match decided without this client. Graphics edits collect in graphicsDraft;
 * ApplyGraphicsDraft previews them and parks the prior settings in graphicsPrevious, which
 * TickGraphicsConfirmation, GuardGraphics and GraphicsUnsaved all read as the sign that a trial is
 * pending. The hall story shares castingStoryOpen and castingStoryPage across its build, refresh,
 * advance and back handlers. The Update methods return true when they have taken this frame's
 * input.
 */
using System;
using Unity.Collections;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using Unity.Services.Qos;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using Root = caa.eei;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Returns false only when the highlights page is not showing or the collector surface is
        /// missing; otherwise it returns true so the caller treats input as used.
        /// </summary>
        private bool UpdateMatchHighlights()
        {
            if (Page != MenuPage.MatchHighlights || collectorSurface == null) return false;
            var keyboard = Keyboard.current;
            if (highlightViewer != null)
            {
                // highlightWasExporting holds last frame's value, so the block below runs once on
                // the frame an export starts or stops, not on every frame while it runs.
                bool exporting = highlightViewer.Exporting;
                if (exporting != highlightWasExporting)
                {
                    highlightWasExporting = exporting;
                    SetHighlightExporting(exporting);
                    // Focus goes to the cancel button while exporting and returns to the save
                    // button when it ends.
                    collectorFocus.Focus(exporting ? highlightCancel : highlightSave);
                    if (!exporting)
                    {
                        // A finished export counts as saved only when the viewer reports a path; a
                        // null path is read as a failure.
                        if (highlightViewer.LastExportPath != null) highlightSaved++;
                        bool failed = highlightViewer.LastExportPath == null;
                        // In a batch, each success starts the next queued item at once and ends
                        // the frame, so the summary notice and sound wait until the queue runs dry
                        // or an export fails.
                        if (!failed && highlightQueue.Count > 0)
                        {
                            ExportHighlight(highlightQueue.Dequeue());
                            return true;
                        }
                        // A failure shows the viewer's own notice, a batch larger than one shows a
                        // saved-out-of-total count, and a single export shows the viewer's notice.
                        highlightNotice.text = failed ? highlightViewer.Notice :
                            highlightBatch > 1 ? highlightSaved + Root.bz() + highlightBatch + Root.OA() :
                            highlightViewer.Notice;
                        // Clearing the queue and batch ends the run, and resetting highlightTime
                        // restarts the preview from its first frame.
                        highlightQueue.Clear(); highlightBatch = 0;
                        highlightTime = 0; PlayHighlightSound();
                    }
                }
                if (exporting)
                {
                    // Progress is clamped to 0..1 and sets the fill's right anchor; for example
                    // 0.374 gives a fill at 37.4% width and a label of 37 after flooring.
                    float progress = Mathf.Clamp01(highlightViewer.ExportProgress);
                    highlightProgressFill.anchorMax = new Vector2(progress, 1);
                    // In a batch the item under way is numbered highlightSaved + 1, so after one
                    // save out of three the label shows 2 of 3.
                    highlightProgressLabel.text = highlightBatch > 1 ? Root.OB() + (highlightSaved + 1) + Root.bz() + highlightBatch : Root.Oa() + highlightViewer.ExportLabel;
                    highlightProgressPercent.text = Mathf.FloorToInt(progress * 100) + Root.BV();
                    highlightNotice.text = (gamepadHints ? WizardInput.Button(Root.OC()) : Root.Ob()) + Root.Oc();
                    // Returning true below keeps Back from also leaving the page while an export
                    // runs; here Back cancels the export instead.
                    if (keyboard?.escapeKey.wasPressedThisFrame == true || MenuNavigation.Back) CancelHighlights();
                    else if (MenuNavigation.Confirm) collectorFocus?.Activate();
                    return true;
                }
                if (highlightPreview != null)
                {
                    // The preview voice follows the court audio's mute and effects level each
                    // frame; without a CourtAudio it is muted at zero volume.
                    if (highlightVoice != null)
                    {
                        var audio = world.GetComponent<CourtAudio>();
                        highlightVoice.mute = audio == null || audio.Muted;
                        highlightVoice.volume = audio != null ? audio.EffectsLevel : 0;
                    }
                    // Unscaled time keeps the preview playing even when game time is slowed or
                    // paused.
                    highlightTime += Time.unscaledDeltaTime;
                    // Looping: once time passes the clip length plus HomeHeadroom, playback
                    // restarts at zero and the voice clip replays.
                    if (highlightTime > highlightPreview.Duration + HomeHeadroom)
                    {
                        highlightTime = 0;
                        if (highlightVoice != null && highlightVoice.clip != null) highlightVoice.Play();
                    }
                    // Time is held just under Duration, so the last frame stays on screen during
                    // the headroom. A render error shows its message in the caption and drops the
                    // preview, so it is not retried every frame.
                    try { highlightViewer.RenderCinematicFrame(highlightPreview, Mathf.Min(highlightTime, highlightPreview.Duration - 0.0001f)); }
                    catch (Exception error) { highlightCaption.text = error.Message; highlightPreview = null; }
                }
            }
            // This Back only runs when no export is running, so it leaves the page.
            if (keyboard?.escapeKey.wasPressedThisFrame == true || MenuNavigation.Back) { Back(); return true; }
            Vector2Int nav = navigation.Read(); if (nav != Vector2Int.zero) collectorFocus?.Move(nav);
            if (MenuNavigation.Confirm) collectorFocus?.Activate();
            return true;
        }

        // Whether the parked panel differs from what's applied, judged by value; cheap enough to
        // ask every frame, and the way the Back guard knows a press means something.
        public bool GraphicsUnsaved => graphicsDraft != null && graphicsPrevious == null &&
                                       JsonUtility.ToJson(graphicsDraft) != JsonUtility.ToJson(DisplayPreferences.Current);

        // The leave-unsaved-graphics guard, shared by Back and every way off the page:
        // close without saving, or save and then leave. False once there's no page to guard.
        private bool GuardGraphics(Action leave)
        {
            // Returning false tells the caller to go ahead and leave, because nothing is being
            // guarded or there is nothing unsaved.
            if (!IsOpen || Page != MenuPage.Display) return false;
            if (graphicsPrevious != null) RevertGraphics();       // a trial waiting on confirmation is no changes
            if (!GraphicsUnsaved) return false;
            // The dialog offers three choices: leave with the draft applied but not saved, apply
            // and confirm before leaving, or close the dialog and stay on the page.
            var card = BeginDialog(Root.OD(), Root.Od(),
                                   null, 840, 506);
            // The draft is previewed without Save and then re-read from the committed settings.
            // After leave runs, the page is rebuilt only if the menu is still open.
            DialogButton(card, Root.OE(), Root.Oe(), 32, 210, 776, () =>
            { DisplayPreferences.Preview(graphicsDraft); graphicsDraft = DisplayPreferences.Current.Copy();
              CloseDialog(); leave();                                      // close, not a revert: the
              if (IsOpen) BuildPage(); });                                 // figures stay on screen
            // leave is parked in graphicsAfterKeep, so it runs only if the user confirms Keep in
            // ApplyGraphicsDraft's dialog; a revert clears it and the user stays on the page.
            DialogButton(card, Root.OF(), Root.Of(), 32, 274, 776, () =>
            { DisplayPreferences.Preview(graphicsDraft);                   // applied, kept for this visit
              graphicsDraft = DisplayPreferences.Current.Copy(); graphicsAfterKeep = leave;
              ApplyGraphicsDraft(); });
            DialogButton(card, Root.OG(), Root.de(), 32, 338,
                         776, CloseDialog);
            dialogFocus.First();
            return true;
        }

        /// <summary>
        /// Steps through values and wraps at both ends, and a current value not in the array counts
        /// as index 0. With the frame caps {30…360, 0}, current 0 (index 8) plus 1 gives (8+1+9)%9
        /// = 0, which is 30. Current 45 minus 1 gives (0-1+9)%9 = 8, which is 0. direction is
        /// expected to be no larger in size than values.Length.
        /// </summary>
        private static T CycleGraphics<T>(T[] values, T current, int direction)
        {
            int position = Array.IndexOf(values, current);
            return values[(Mathf.Max(0, position) + direction + values.Length) % values.Length];
        }

        /// <summary>
        /// Each row reads and writes graphicsDraft through closures. The draft is created only when
        /// missing, so rebuilding the page keeps edits that have not been applied.
        /// </summary>
        private void BuildGraphicsRows()
        {
            if (graphicsDraft == null) graphicsDraft = DisplayPreferences.Current.Copy();
            Section(Root.Og());
            // Exclusive fullscreen is offered only in the Windows player. Every row refreshes
            // because the resolution row's availability depends on the mode.
            Choice(Root.OH(), Root.Oh(), () => DisplayPreferences.ModeName(graphicsDraft.mode), direction =>
            { var modes = Application.platform == RuntimePlatform.WindowsPlayer
                  ? new[] { (int)FullScreenMode.FullScreenWindow, (int)FullScreenMode.ExclusiveFullScreen, (int)FullScreenMode.Windowed }
                  : new[] { (int)FullScreenMode.FullScreenWindow, (int)FullScreenMode.Windowed };
              graphicsDraft.mode = CycleGraphics(modes, graphicsDraft.mode, direction);
              for (int i = 0; i < rows.Count; i++) RefreshRow(i); });
            // In fullscreen-window mode the row shows the desktop size and cycling does nothing.
            // Other modes show and cycle the draft's width and height through the supported
            // resolutions.
            Choice(Root.OI(), Root.Oi(), () =>
            { var size = graphicsDraft.mode == (int)FullScreenMode.FullScreenWindow
                  ? DisplayPreferences.Desktop : new Vector2Int(graphicsDraft.width, graphicsDraft.height);
              return size.x + Root.oC() + size.y + Root.Dg() + DisplayPreferences.Aspect(size.x, size.y); }, direction =>
            { if (graphicsDraft.mode == (int)FullScreenMode.FullScreenWindow) return;
              var size = CycleGraphics(DisplayPreferences.Resolutions(),
                                       new Vector2Int(graphicsDraft.width, graphicsDraft.height), direction);
              graphicsDraft.width = size.x; graphicsDraft.height = size.y; });
            // rows[rows.Count - 1] is the row Choice just added, so this greys out the resolution
            // row in fullscreen-window mode.
            rows[rows.Count - 1].unavailable = () => graphicsDraft.mode == (int)FullScreenMode.FullScreenWindow;
            Section(Root.OJ());
            Choice(Root.Oj(), Root.OK(), () =>
                graphicsDraft.auto ? Root.adV() : Root.adu(), direction =>
            { graphicsDraft.auto = !graphicsDraft.auto;
              for (int i = 0; i < rows.Count; i++) RefreshRow(i); });
            // Quality is an index 0..3 that wraps through the +4. Changing quality, scale or MSAA
            // by hand turns auto off, and all rows refresh so the auto row shows it.
            Choice(Root.Ok(), Root.OL(),
                   () => new[] { Root.adx(), Root.aEe(), Root.aEF(), Root.aEf() }[graphicsDraft.quality], direction =>
            { graphicsDraft.quality = (graphicsDraft.quality + direction + 4) % 4; graphicsDraft.auto = false;
              for (int i = 0; i < rows.Count; i++) RefreshRow(i); });
            // Scale is shown as a rounded percent, so 0.67 reads as 67.
            Choice(Root.Ol(), Root.OM(), () =>
                Mathf.RoundToInt(graphicsDraft.scale * 100) + Root.BV(), direction =>
            { graphicsDraft.scale = CycleGraphics(new[] { .5f, .67f, .75f, .85f, 1f, 1.25f, 1.5f }, graphicsDraft.scale, direction);
              graphicsDraft.auto = false; for (int i = 0; i < rows.Count; i++) RefreshRow(i); });
            // MSAA of 1 uses the same off text as the auto row; other values show the sample
            // count.
            Choice(Root.Om(), Root.ON(), () => graphicsDraft.msaa == 1 ? Root.adu() : graphicsDraft.msaa + Root.aEG(),
                   direction =>
            { graphicsDraft.msaa = CycleGraphics(new[] { 1, 2, 4, 8 }, graphicsDraft.msaa, direction);
              graphicsDraft.auto = false; for (int i = 0; i < rows.Count; i++) RefreshRow(i); });
            Range(Root.On(), Root.OO(), () => graphicsDraft.exposure,
                  value => graphicsDraft.exposure = value, -1, 1.5f, .1f, Root.Oo(), Root.bn());
            // Motion blur is stored as 0..1 but edited as 0..100 in steps of 5, so a slider value
            // of 35 stores 0.35.
            Range(Root.OP(), Root.Op(), () => graphicsDraft.motionBlur * 100,
                  value => graphicsDraft.motionBlur = value / 100, 0, 100, 5, Root.BV(), Root.Cd());
            Section(Root.OQ());
            // Vsync refreshes every row because the frame cap row below is unavailable while vsync
            // is on.
            Choice(Root.Oq(), Root.OR(), () => graphicsDraft.vsync ? Root.adV() : Root.adu(), direction =>
            { graphicsDraft.vsync = !graphicsDraft.vsync;
              for (int i = 0; i < rows.Count; i++) RefreshRow(i); });
            // The cap list ends with 0, shown as an uncapped text. While vsync is on the row shows
            // vsync text instead of the number.
            Choice(Root.Or(), Root.OS(), () => graphicsDraft.vsync ? Root.aEh() : graphicsDraft.fps == 0 ? Root.aEH() : graphicsDraft.fps + Root.aEg(),
                   direction => graphicsDraft.fps = CycleGraphics(new[] { 30, 60, 90, 120, 144, 165, 240, 360, 0 },
                       graphicsDraft.fps, direction));
            rows[rows.Count - 1].unavailable = () => graphicsDraft.vsync;
            // The apply row's value switches with GraphicsUnsaved, and TickGraphicsConfirmation
            // refreshes it each frame by matching its title.
            Add(Root.Os(), Root.OT(), ApplyGraphicsDraft, Root.E());
            rows[rows.Count - 1].value = () => GraphicsUnsaved ? Root.aEI() : Root.Et();
        }

        /// <summary>
        /// Unlike graphics, these rows write straight to NameTagPreferences with no draft. Size and
        /// opacity are edited as percents and greyed out while tags are hidden.
        /// </summary>
        private void BuildNameTagRows()
        {
            Section(Root.Ot());
            Choice(Root.Ot(), Root.OU(), () => NameTagPreferences.Shown ? Root.buh() : Root.buH(),
                   direction =>
            { NameTagPreferences.Shown = !NameTagPreferences.Shown;
              for (int i = 0; i < rows.Count; i++) RefreshRow(i); });
            Range(Root.Ou(), Root.OV(), () => NameTagPreferences.Size * 100, value => NameTagPreferences.Size = value / 100, 50, 150, 10, Root.BV(), Root.Cd());
            rows[rows.Count - 1].unavailable = () => !NameTagPreferences.Shown;
            Range(Root.Ov(), Root.OW(), () => NameTagPreferences.Opacity * 100, value => NameTagPreferences.Opacity = value / 100, WardrobeRefreshAfterSeconds, 100, 10, Root.BV(), Root.Cd());
            rows[rows.Count - 1].unavailable = () => !NameTagPreferences.Shown;
        }

        /// <summary>
        /// Snapshots the committed settings into graphicsPrevious, previews the draft, and starts a
        /// 15-second window on the real-time clock. A non-null graphicsPrevious marks the trial as
        /// pending.
        /// </summary>
        private void ApplyGraphicsDraft()
        {
            graphicsPrevious = DisplayPreferences.Current.Copy();
            DisplayPreferences.Preview(graphicsDraft);
            graphicsDeadline = Time.realtimeSinceStartupAsDouble + 15;
            // RevertGraphics is the dialog's dismiss action, so closing the card without Keep
            // undoes the trial.
            var card = BeginDialog(Root.Ow(), Root.OX(), RevertGraphics, 940, 430);
            graphicsCountdown = Label(card, Root.E(), 32, 174, 876, 42, 22, Gold, true);
            DialogButton(card, Root.Ox(), Root.OY(), 32, 263, 426, RevertGraphics);
            // Keep clears graphicsPrevious first so later RevertGraphics calls return at once. The
            // parked leave action is taken and cleared before the dialog closes, then run instead
            // of rebuilding the page.
            DialogButton(card, Root.Oy(), Root.OZ(), 482, 263, 426, () =>
            { graphicsPrevious = null; DisplayPreferences.Save(); graphicsDraft = DisplayPreferences.Current.Copy();
              var carry = graphicsAfterKeep; graphicsAfterKeep = null;
              CloseDialog();
              if (carry != null) carry(); else BuildPage(); }, true, true);
            dialogFocus.First();
        }

        private void RevertGraphics()
        {
            // Clearing graphicsPrevious before any other step makes repeat calls return at once.
            // The page is rebuilt only while the menu still shows the Display page.
            if (graphicsPrevious == null) return;
            var old = graphicsPrevious; graphicsPrevious = null; graphicsAfterKeep = null;
            graphicsDraft = old.Copy(); DisplayPreferences.Preview(old);
            CloseDialog(); if (IsOpen && Page == MenuPage.Display) BuildPage();
        }

        /// <summary>
        /// On each frame with the Display page open and no dialog, this updates the subtitle and
        /// the apply row's status. During a trial it then reverts or updates the countdown.
        /// </summary>
        private void TickGraphicsConfirmation()
        {
            if (IsOpen && Page == MenuPage.Display && !DialogOpen && subtitle != null)
            {
                subtitle.text = GraphicsStatus();
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].title == Root.Os()) RefreshRow(i);
            }
            if (graphicsPrevious == null) return;
            // A closed dialog while graphicsPrevious is still set means the card went away without
            // Keep, so that counts as a revert just like the deadline.
            if (!DialogOpen || Time.realtimeSinceStartupAsDouble >= graphicsDeadline)
                RevertGraphics();                          // Back dismissed the card, or the clock ended
            else if (graphicsCountdown != null)
                graphicsCountdown.text = Root.Oz() + Mathf.CeilToInt((float)(graphicsDeadline - Time.realtimeSinceStartupAsDouble)) + Root.oA();
        }

        /// <summary>
        /// Builds the status line from the live screen size and aspect, and the desktop size. When
        /// nothing is unsaved it adds the committed autoNote, or the mode name when that note is
        /// empty.
        /// </summary>
        private string GraphicsStatus()
        {
            var desktop = DisplayPreferences.Desktop;
            var committed = DisplayPreferences.Current;
            string apply = string.IsNullOrEmpty(committed.autoNote)
                ? Root.od() + DisplayPreferences.ModeName(committed.mode) : committed.autoNote;
            // GraphicsUnsaved picks the leading text, and also drops the apply detail at the end
            // while edits are pending.
            return (GraphicsUnsaved ? Root.oB() : Root.oa()) + Root.ob() + Screen.width +
                   Root.oC() + Screen.height + Root.oc() + DisplayPreferences.Aspect(Screen.width, Screen.height) +
                   Root.oD() + desktop.x + Root.oC() + desktop.y +
                   (GraphicsUnsaved ? Root.E() : Root.Ej() + apply);
        }

        // The hall as a destination: a card that resumes the visit.
        private Button HallDiscovery(Transform parent, MenuFocusGroup focus,
                                     float x, float y, float width)
        {
            // Below 800 wide the card stacks its text and uses a 316-wide image, otherwise 520. At
            // width 700 the image starts at x 384 and the text is 700 - 316 - 48 = 336 wide.
            var card = Rect(Root.oE(), parent, x, y, width, 176);
            var image = MenuArt.Panel(card, MenuArt.Inset, true);
            string hall = Root.oF();
            float imageWidth = width < 800 ? 316 : 520;
            MenuArt.Backdrop(Rect(Root.oe(), card, width - imageWidth, 0, imageWidth, 176),
                             hall, 1);
            bool stacked = width < 800;
            float textX = 24, textWidth = width - imageWidth - 48;
            var title = Label(card, stacked ? Root.JI() : Root.Fq(), textX,
                              WardrobeRefreshAfterSeconds, textWidth, stacked ? 66 : 48,
                              stacked ? 30 : 36, MenuArt.Text);
            // Labels take no raycasts, so clicks fall through to the card's panel image, which the
            // Button uses as its target.
            title.font = BookFont; title.raycastTarget = false;
            Label(card, Root.of(), textX, stacked ? 88 : 76, textWidth,
                  42, stacked ? 18 : 21, MenuArt.Muted).raycastTarget = false;
            Label(card, Root.oG(), textX, 136, textWidth, 26, 20,
                  MenuArt.Text, true).raycastTarget = false;
            // The whole card is the button, and clicking it resumes the visit.
            var button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(ResumeSyrinoring);
            focus.AddTeal(button);
            return button;
        }

        // Opening a room for the first time is diegetic: read a painting on the wall beside the
        // Castingboard, then begin. The record remembers having stepped past the prompt.
        private void PrepareHallStory()
        {
            // The story opens by itself only when the save has not recorded it as seen, and it
            // always starts on the first page.
            castingStoryOpen = !Syrinoring.Instance.Save.hasSeenHallStory;
            castingStoryPage = 0;
        }

        private void BuildHallStory()
        {
            // The surface reference is cleared first, so RefreshHallStory does nothing when the
            // story is closed and no surface is built.
            castingStorySurface = null;
            if (!castingStoryOpen) return;
            // A stretched, nearly opaque layer over castingSurface hides the hall behind it, with
            // a fixed 1600x900 panel centred on it.
            var surface = Rect(Root.og(), castingSurface.transform, 0, 0, 0, 0);
            Stretch(surface);
            castingStorySurface = surface.gameObject;
            surface.gameObject.AddComponent<Image>().color = new Color(.055f, .071f, .086f, .97f);
            var storyPanel = Rect(Root.oH(), surface, 0, 0, 1600, 900);
            storyPanel.anchorMin = storyPanel.anchorMax = storyPanel.pivot = new Vector2(.5f, .5f);
            storyPanel.anchoredPosition = Vector2.zero;
            Label(storyPanel, Root.oh(), 72, ChipHeight, 1400, 62, 40, HallInk).font = BookFont;
            var picture = Rect(Root.oI(), storyPanel, 430, 168, 740, 451.22f);
            castingStoryPicture = picture.gameObject.AddComponent<RawImage>();
            castingStoryPicture.raycastTarget = false;
            castingStoryPicture.uvRect = HallStoryArt.CanvasUV;
            // An oak board frames the picture as a hanging painting.
            var frame = Rect(Root.oi(), storyPanel, 380, 118, 840, 551.22f);
            frame.gameObject.AddComponent<HallPaintingFrame>().raycastTarget = false;
            castingStoryTitle = Label(storyPanel, Root.E(), 240, 695, 1120, SkinRowHeight, 42, HallInk, false, TextAnchor.MiddleCenter);
            castingStoryTitle.font = BookFont;
            castingStoryDetail = Label(storyPanel, Root.E(), 220, 761, 1160, ChipHeight, 23, HallInk, false,
                                       TextAnchor.MiddleCenter);
            // The story has its own focus group, so moving and confirming only reach its two
            // buttons while it is open.
            castingStoryFocus = new MenuFocusGroup(false);
            castingStoryPrevious = Button(Rect(Root.oJ(), storyPanel,
                                               320, 826, 180, 52), Root.ck(), PreviousHallStory, 23);
            castingStoryNext = Button(Rect(Root.oj(), storyPanel,
                                           1100, 826, 180, 52), Root.oK(), AdvanceHallStory, 23);
            // These actions sit over the dark oak painting frame, so they take the hall's ink
            // rather than a fill.
            foreach (var button in new[] { castingStoryPrevious, castingStoryNext })
            {
                button.image.color = Color.clear;
                button.GetComponentInChildren<Text>().color = HallInk;
                castingStoryFocus.AddTeal(button);
            }
            castingStoryCounter = Label(storyPanel, Root.E(), 700, 830, 200, WardrobeTabHeight, 20, HallInk, false, TextAnchor.MiddleCenter);
            // Fill in the first page before focusing Next; resetting navigation keeps a direction
            // already held from carrying into the new group.
            RefreshHallStory();
            castingStoryFocus.Focus(castingStoryNext);
            navigation.Reset();
        }

        /// <summary>
        /// The book has four fixed pages, 0 to 3. Previous is disabled on page 0, and Next changes
        /// its label on page 3, where pressing it closes the book.
        /// </summary>
        private void RefreshHallStory()
        {
            if (castingStorySurface == null) return;
            castingStoryPicture.texture = HallStoryArt.Texture(castingStoryPage);
            castingStoryTitle.text = HallStoryArt.Titles[castingStoryPage];
            castingStoryDetail.text = HallStoryArt.Details[castingStoryPage];
            // The counter shows the 1-based page against 4, so page 2 reads as 3 of 4.
            castingStoryCounter.text = (castingStoryPage + 1) + Root.bz() + 4;
            castingStoryPrevious.interactable = castingStoryPage > 0;
            castingStoryNext.GetComponentInChildren<Text>().text = castingStoryPage == 3 ? Root.ok() : Root.oK();
        }

        private void PreviousHallStory()
        {
            if (castingStoryPage <= 0) return;
            castingStoryPage--; RefreshHallStory(); castingStoryFocus.Focus(castingStoryNext);
        }

        /// <summary>
        /// On the last page this records the story as seen, closes it, and removes the surface; on
        /// earlier pages it just turns the page.
        /// </summary>
        private void AdvanceHallStory()
        {
            if (!castingStoryOpen) return;
            if (castingStoryPage < 3)
            {
                castingStoryPage++; RefreshHallStory(); castingStoryFocus.Focus(castingStoryNext);
                return;
            }
            Syrinoring.Instance.MarkHallStorySeen();
            castingStoryOpen = false;
            if (castingStorySurface != null)
            {
                castingStorySurface.SetActive(false);
                // Destroy is deferred to the end of the frame, so the surface is hidden at once.
                Destroy(castingStorySurface);
            }
            castingStorySurface = null;
            // The next row belongs to the stage behind the guide, not to the surface just closed.
            castingStoryFocus.Clear();
            // Visibility is recomputed after the story closes so the visit's own controls come
            // back.
            navigation.Reset(); SetCastingVisitVisibility();
        }

        private void ReadHallPainting()
        {
            // A painting can be read only while walking up to the hall, standing on ground, with
            // no story already open.
            if (castingStoryOpen || castingHall == null || !castingHall.VisitGrounded ||
                castingHall.Current != SyrinoringHall.Phase.Approach) return;
            // A negative index means no painting is near enough, and nothing opens.
            int painting = HallStoryArt.Nearby(castingHall.StandingPoint);
            if (painting < 0) return;
            castingStoryOpen = true;
            // Until the story has been seen once, any painting opens it at the first page;
            // afterwards it opens at that painting's page.
            castingStoryPage = Syrinoring.Instance.Save.hasSeenHallStory ? painting : 0;
            BuildHallStory(); SetCastingVisitVisibility();
        }

        /// <summary>
        /// Returns false when no story is open so the caller handles input. Back steps a page back,
        /// and on the first page asks to confirm leaving the hall with no follow-up action.
        /// </summary>
        private bool UpdateHallStory(bool back)
        {
            if (!castingStoryOpen) return false;
            if (back)
            {
                if (castingStoryPage > 0) PreviousHallStory();
                else ConfirmHallDeparture(null);
                return true;
            }
            // The local variable hides the field of the same name, so the field is reached through
            // this.
            Vector2Int navigation = this.navigation.Read();
            if (navigation != Vector2Int.zero) castingStoryFocus?.Move(navigation);
            if (MenuNavigation.Confirm) castingStoryFocus?.Activate();
            return true;
        }

        /// <summary>
        /// The page's title and subtitle come back through the ref parameters, and each row writes
        /// straight to InputOverlayPreferences.
        /// </summary>
        private void BuildInputOverlay(ref string title, ref string sub)
        {
            title = Root.kZ();
            sub = Root.oL();
            Choice(Root.ol(), Root.oM(), () =>
                InputOverlayPreferences.Shown ? Root.adV() : Root.adu(),
                _ => InputOverlayPreferences.Shown = !InputOverlayPreferences.Shown);
            // Template and corner both cycle through four values with a +4 wrap, so corner 0
            // stepped by -1 gives (0-1+4)%4 = 3.
            Choice(Root.om(), Root.oN(), () => InputOverlayPreferences.TemplateName(InputOverlayPreferences.Template),
                   direction => InputOverlayPreferences.Template = (InputOverlayTemplate)
                       (((int)InputOverlayPreferences.Template + direction + 4) % 4));
            Choice(Root.on(), Root.oO(), () => InputOverlayPreferences.CornerName(InputOverlayPreferences.Corner),
                   direction => InputOverlayPreferences.Corner = (InputOverlayCorner)
                       (((int)InputOverlayPreferences.Corner + direction + 4) % 4));
            // Size is edited as 65–140% and opacity as 35–100%, both in steps of 5, and stored as
            // fractions.
            Range(Root.gj(), Root.oo(), () => InputOverlayPreferences.Size * 100,
                  value => InputOverlayPreferences.Size = value / 100, 65, 140, 5, Root.BV(), Root.Cd());
            Range(Root.oP(), Root.op(), () => InputOverlayPreferences.Opacity * 100,
                  value => InputOverlayPreferences.Opacity = value / 100, 35, 100, 5, Root.BV(), Root.Cd());
        }

        /// <summary>
        /// The diagram shows on the Bindings and InputOverlay pages only. Its card is built the
        /// first time it is needed and afterwards only shown or hidden.
        /// </summary>
        private void RefreshInputDiagram()
        {
            bool interactiveBindings = IsOpen && Page == MenuPage.Bindings;
            bool interactiveOverlay = IsOpen && Page == MenuPage.InputOverlay;
            bool visible = interactiveBindings || interactiveOverlay;
            if (inputDiagramCard == null && visible)
            {
                inputDiagramCard = Rect(Root.oQ(), panel, 884, 218, 628, 300);
                MenuArt.Panel(inputDiagramCard, MenuArt.Surface, false).raycastTarget = false;
                inputDiagramTitle = Label(inputDiagramCard, Root.E(), 24, 14, 580, 28, 18, Teal, true);
                inputDiagramHint = Label(inputDiagramCard, Root.E(), 24, 268, 580, 23, 17, MenuArt.Text);
                var diagram = Rect(Root.oq(), inputDiagramCard, CollectionGap, WardrobeTabHeight, 596, 224);
                inputDiagram = diagram.gameObject.AddComponent<InputDeviceDiagram>();
            }
            if (inputDiagramCard == null) return;
            inputDiagramCard.gameObject.SetActive(visible);
            if (!visible) return;

            // Reuse WizardInput's existing device selection. The preferences page has its own
            // saved preview device; Controls always follows the action's active input type.
            InputPresentation.Poll();
            // The Bindings page follows bindingPad, using the active controller or the keyboard.
            // The overlay page uses its saved preview device.
            PromptDevice device = interactiveBindings
                ? bindingPad ? InputPresentation.ControllerDevice : PromptDevice.Keyboard
                : InputOverlayPreferences.Device;
            inputDiagram.Configure(device);
            string highlight = Root.E();
            // The selected row's binding path is shortened for the diagram, so "<Keyboard>/space"
            // becomes "k/space" and the gamepad prefix is dropped entirely.
            if (interactiveBindings && Selection < rows.Count && rows[Selection].bindingAction.HasValue)
                highlight = ControlBindings.Path(rows[Selection].bindingAction.Value, bindingPad)
                    .Replace("<Keyboard>/", "k/").Replace("<Mouse>/", "m/").Replace("<Gamepad>/", "");
            // The title picks a text by device family: keyboard, a Sony pad, an Xbox pad, or any
            // other controller.
            inputDiagramTitle.text = device == PromptDevice.Keyboard ? Root.os()
                : InputPresentation.Sony(device) ? Root.oS()
                : device == PromptDevice.Xbox ? Root.@or() : Root.oR();
            // Hint order on Bindings: a capture in progress comes first; then, with no highlight,
            // whether the selected row has an action; otherwise the highlight hint. The overlay
            // page has one fixed hint.
            inputDiagramHint.text = interactiveBindings
                ? capturingBinding.HasValue
                    ? Root.oV()
                    : string.IsNullOrEmpty(highlight)
                        ? Selection < rows.Count && rows[Selection].bindingAction.HasValue ? Root.ou() : Root.oU()
                        : Root.ot()
                : Root.oT();
            // The second argument is true only on the overlay page. The live gamepad, keyboard and
            // mouse are passed as they are and may be null.
            inputDiagram.Refresh(highlight, !interactiveBindings,
                                 Gamepad.current, Keyboard.current, Mouse.current);
        }

        private string LeavePenaltyText
        {
            get
            {
                // There are three texts: a rated match in progress for a verified admin, a rated
                // match for anyone else, and any other case.
                if (RankedMatch.RatedInProgress)
                    return PlayFabAccount.Instance.VerifiedAdmin
                        ? Root.oW()
                        : Root.ov();
                return Root.ow();
            }
        }

        // One notice, once back in the menu, about how a rated match was decided without this
        // client's say-so and what it did to the rating.
        private void TickForfeitNotice()
        {
            // Waits until the menu is open with no dialog, no online room and no results page, so
            // the notice never covers another screen.
            if (!RankedMatch.ForfeitNotice || !IsOpen || DialogOpen || OnlineRoom.Active
                || Page == MenuPage.DuelResults)
                return;  // never over a loss report's own actions
            var verdict = RankedMatch.Status;
            if (verdict == RankedMatch.State.Waiting && !RankedMatch.PollingDone)
                return;  // the desk is still deciding whether to leave the seat held
            // The flag is cleared before the dialog is built, so the notice shows only once.
            RankedMatch.ClearForfeitNotice();
            bool byMe = RankedMatch.ForfeitedByMe;
            bool settled = verdict == RankedMatch.State.Settled && RankedMatch.Change != null;
            // A settled match with a rating change gets a win or loss heading; Void and Disputed
            // share one heading, and any other state gets another.
            string heading = settled
                ? RankedMatch.Won ? Root.oy() : Root.oY()
                : verdict == RankedMatch.State.Void || verdict == RankedMatch.State.Disputed
                    ? Root.ox() : Root.oX();
            // An admin's own forfeit gets its own text. Otherwise the outcome text is followed by
            // the rating's before and after values and a sign chosen by delta with its absolute
            // value, so a delta of -12 uses the negative sign text and then 12.
            string body = byMe && PlayFabAccount.Instance.VerifiedAdmin
                ? Root.PD()
                : (settled ? (RankedMatch.Won ? Root.oZ()
                                              : Root.oz()) : (byMe ? Root.oz() : Root.oZ()))
                  + (settled ? Root.Ej() + RankedMatch.RatingName + Root.nL() + RankedMatch.Change.before.ToString(Root.Bf())
                                   + Root.PB() + RankedMatch.Change.after.ToString(Root.Bf()) + Root.Pb() + (RankedMatch.Change.delta >= 0 ? Root.hJ() : Root.PC()) + Mathf.Abs(RankedMatch.Change.delta) + Root.Pc()
                             : Root.PA() + RankedMatch.RatingName
                                   + Root.Pa());
            // For any state that is not settled, the body built above is replaced: Void and
            // Disputed get one text, anything else another.
            if (!settled)
                body = verdict == RankedMatch.State.Void
                       || verdict == RankedMatch.State.Disputed
                    ? Root.PE()
                    : Root.Pd();
            var card = BeginDialog(heading, body,
                                   CloseDialog, 840, 330);
            DialogButton(card, Root.Pe(), Root.EV(), 32, 205, 776,
                         CloseDialog, true, true);
            dialogFocus.First();
        }

        private void OpenLeaderboard()
        {
            // The page index is reset before navigating, so the leaderboard always opens on its
            // first page before loading.
            leaderboardPage = 0;
            Navigate(MenuPage.Leaderboard, 0);
            LoadLeaderboard();
        }
    }
}
