/*
 * Runs the menu's per-frame work for the match replay page and for modal dialogs. It also picks
 * the backdrop art, applies the mouse-or-controller presentation and builds the home-screen
 * character. UpdateMatchReplay and UpdateDialog each return true when their page or dialog took
 * this frame's input, and false when it is not showing. Both read the shared gamepadHints flag
 * that UpdateMenuInputMode sets. BeginDialog and CloseDialog are a pair: BeginDialog first closes
 * any open dialog, then suspends the focus groups, pauses previews and blocks the surface
 * underneath, and CloseDialog undoes each of those steps and clears the dialog callbacks. Builders
 * such as ConfirmDialog and EditAccountText open a box with BeginDialog, add buttons through
 * DialogButton and set dialogBack or dialogSubmit.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.InferenceEngine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu
    {
        /// <summary>
        /// Returns false off the replay page or with no viewer, and true on every other path.
        /// Labels are refreshed every frame before input is read. During a foreground export it
        /// returns early, so no seeking, camera change or label refresh below runs while a clip
        /// renders.
        /// </summary>
        private bool UpdateMatchReplay()
        {
            if (Page != MenuPage.MatchReplay || matchViewer == null) return false;
            Keyboard keys = Keyboard.current;
            var pad = Gamepad.current;
            // The prompt strip and controller label are rewritten each frame, so a device change
            // shows up without extra bookkeeping.
            if (replayPrompts != null) replayPrompts.text = "Save  •  Esc or B Back";
            if (replayControllerIcons != null)
                replayControllerIcons.GetComponentInChildren<Text>(true).text =
                    "Controller " + InputPresentation.OverrideLabel;
            // Each camera choice gets the "on" marker only when its mode equals the viewer's
            // current mode.
            foreach ((Button button, string label, ReplayCameraMode mode) in replayCameraChoices)
                button.GetComponentInChildren<Text>(true).text = label +
                    (mode == matchViewer.Mode ? MenuArt.MarkerOn : MenuArt.MarkerOff);
            if (replayCameraHelp != null)
                replayCameraHelp.text = gamepadHints ? "Y Camera • Right Stick Look • LT / RT Rise & Descend"
                    : "[ Y ] camera  •  WASD move  •  Q / E rise & descend  •  Right-drag look  •  F unlock";
            // Visibility is swapped every frame: Cancel and the progress bar while exporting, Save
            // and the export summary otherwise.
            bool exporting = matchViewer.Exporting;
            replayCancel.gameObject.SetActive(exporting);
            replaySave.gameObject.SetActive(!exporting);
            replayProgress.gameObject.SetActive(exporting);
            replayExportSummary.gameObject.SetActive(!exporting);
            // Interactability and focus are recomputed only when export starts or stops, so they
            // are not reset on every frame.
            if (exporting != replayWasExporting)
            {
                replayWasExporting = exporting;
                // && binds tighter than ||. With no export, every button is enabled. During an
                // export, only Cancel stays enabled, plus the button named "Replay Record" when
                // the export runs in the background.
                foreach (Button control in replayClipPanel.GetComponentsInChildren<Button>(true))
                    control.interactable = !exporting || control == replayCancel ||
                                           matchViewer.BackgroundExport && control.name == "Replay Record";
                // Focus is only moved when the clip drawer is the open drawer, so another drawer
                // keeps its own selection.
                if (replayDrawer == replayClipPanel)
                    collectorFocus.Focus(exporting ? replayCancel : replaySave);
            }

            if (matchViewer.Exporting)
            {
                // Example: ExportProgress 0.437 sets the fill's right anchor to 0.437 and the
                // label to floor(43.7) = "43 %"; values outside 0–1 are pinned first.
                float progress = Mathf.Clamp01(matchViewer.ExportProgress);
                replayProgressFill.anchorMax = new Vector2(progress, 1f);
                replayProgressLabel.text = "Rendering " + matchViewer.ExportLabel + "…";
                replayProgressPercent.text = Mathf.FloorToInt(progress * 100f) + " %";
                replayNotice.text = matchViewer.BackgroundExport
                    ? "Recording clean footage outside the room. Esc stops it."
                    : (gamepadHints ? WizardInput.Button("Back") : "Esc") + " cancels — the clip isn't kept.";
                // In a foreground export, only cancelling is honoured: Escape, Back, or Confirm
                // while the clip drawer is open.
                if (!matchViewer.BackgroundExport)
                {
                    if (keys?.escapeKey.wasPressedThisFrame == true || MenuNavigation.Back)
                        matchViewer.CancelExport();
                    if (MenuNavigation.Confirm && replayDrawer == replayClipPanel)
                        matchViewer.CancelExport();
                    return true;
                }
            }

            // Back leaves the replay and ends the frame's handling, so no other key is acted on in
            // the same frame.
            if (keys?.escapeKey.wasPressedThisFrame == true || MenuNavigation.Back)
            {
                ReplayBack();
                return true;
            }
            if (keys?.hKey.wasPressedThisFrame == true) ToggleReplayHud();
            if (keys?.spaceKey.wasPressedThisFrame == true) ToggleReplay();
            // Digit keys pick a camera directly; note that 4 selects Broadcast and 5 selects
            // Ember.
            if (keys?.digit1Key.wasPressedThisFrame == true) matchViewer.SetCamera(ReplayCameraMode.FirstWizard);
            if (keys?.digit2Key.wasPressedThisFrame == true) matchViewer.SetCamera(ReplayCameraMode.SecondWizard);
            if (keys?.digit3Key.wasPressedThisFrame == true) matchViewer.SetCamera(ReplayCameraMode.Free);
            if (keys?.digit5Key.wasPressedThisFrame == true) matchViewer.SetCamera(ReplayCameraMode.Ember);
            if (keys?.digit4Key.wasPressedThisFrame == true) matchViewer.SetCamera(ReplayCameraMode.Broadcast);
            // J and L seek five seconds only while no drawer is open; the shoulder buttons below
            // seek regardless of drawers.
            if (replayDrawer == null && keys?.jKey.wasPressedThisFrame == true) matchViewer.Seek(matchViewer.Position - 5f);
            if (replayDrawer == null && keys?.lKey.wasPressedThisFrame == true) matchViewer.Seek(matchViewer.Position + 5f);
            // Cycles through five modes by integer value and wraps. Following the label table
            // further down, the order is Broadcast → Ember → first wizard → second wizard → Free →
            // Broadcast.
            if (pad?.buttonNorth.wasPressedThisFrame == true)
                matchViewer.SetCamera((ReplayCameraMode)(((int)matchViewer.Mode + 1) % 5));
            if (pad?.leftShoulder.wasPressedThisFrame == true) matchViewer.Seek(matchViewer.Position - 5f);
            if (pad?.rightShoulder.wasPressedThisFrame == true) matchViewer.Seek(matchViewer.Position + 5f);
            if (keys?.commaKey.wasPressedThisFrame == true) matchViewer.StepFrame(-1);
            if (keys?.periodKey.wasPressedThisFrame == true) matchViewer.StepFrame(1);
            if (pad?.selectButton.wasPressedThisFrame == true) ToggleReplayHud();

            // The first argument is false only with no drawer open and the Free camera active.
            // That is the case where the left stick also flies the camera below.
            Vector2Int menuMove = navigation.Read(replayDrawer != null || matchViewer.Mode != ReplayCameraMode.Free, true);
            // With the collector panel hidden, menu movement is dropped so it can't move an
            // invisible focus.
            if (!collectorPanel.gameObject.activeSelf) menuMove = Vector2Int.zero;
            if (menuMove != Vector2Int.zero) collectorFocus?.Move(menuMove);
            // Confirm activates the focused collector item when the panel is visible, otherwise it
            // toggles playback.
            if (MenuNavigation.Confirm)
            {
                if (collectorPanel.gameObject.activeSelf) collectorFocus?.Activate();
                else ToggleReplay();
            }
            // The stick look is scaled by frame time at 110 per second, while mouse look uses raw
            // delta × 0.16. Example: a full stick at 60 fps gives about 1.83 per frame.
            Vector2 look = pad != null ? pad.rightStick.ReadValue() * Time.unscaledDeltaTime * 110f : Vector2.zero;
            if (Mouse.current?.rightButton.isPressed == true)
                look += Mouse.current.delta.ReadValue() * 0.16f;
            Vector3 move = Vector3.zero;
            // Each axis is -1, 0 or 1: D minus A on x, E minus Q on y, W minus S on z.
            if (keys != null)
                move = new Vector3((keys.dKey.isPressed ? 1 : 0) - (keys.aKey.isPressed ? 1 : 0), (keys.eKey.isPressed ? 1 : 0) - (keys.qKey.isPressed ? 1 : 0),
                                   (keys.wKey.isPressed ? 1 : 0) - (keys.sKey.isPressed ? 1 : 0));
            // The pad adds the left stick on x/z and the triggers on y, only in Free mode. It adds
            // to the keyboard values, so the combined move can exceed 1 per axis.
            if (pad != null && matchViewer.Mode == ReplayCameraMode.Free)
            {
                Vector2 stick = pad.leftStick.ReadValue();
                move += new Vector3(stick.x, pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue(), stick.y);
            }
            // The camera only moves with every drawer closed, so drawer navigation never also
            // steers the view.
            if (replayDrawer == null) matchViewer.MoveCamera(look, move, Time.unscaledDeltaTime);
            // SetValueWithoutNotify keeps the slider in sync without raising its value-changed
            // event.
            matchTimeline.SetValueWithoutNotify(matchViewer.Position);
            replayTime.text = TimeLabel(matchViewer.Position) + " / " + TimeLabel(selectedReplay.Duration) +
                              " · " + matchViewer.Speed + "×";
            replayPlayIcon.symbol = matchViewer.Playing
                ? ReplayTransportIcon.Symbol.Pause
                : ReplayTransportIcon.Symbol.Play;
            // Marking the vertices dirty makes the icon rebuild its mesh so the new symbol is
            // drawn.
            replayPlayIcon.SetVerticesDirty();
            // replayExportQuality indexes ExportResolutionNames, so it must stay within that
            // array's bounds.
            replayExportSummary.text = "Recording " + (replayExportMov ? "MOV" : "MP4") + " • " +
                                       ExportResolutionNames[replayExportQuality] + " • " + replayExportFps + " fps";
            // The array is indexed by the mode's integer value, so its order must match
            // ReplayCameraMode. Only the two wizard modes add a first- or third-person suffix.
            replayCameraLabel.text = "Camera: " + new[] { "Broadcast", "Ember", ReplayName(0), ReplayName(1), "Free" }[(int)matchViewer.Mode] +
                (matchViewer.Mode is ReplayCameraMode.FirstWizard or ReplayCameraMode.SecondWizard
                    ? matchViewer.RecordedPerspective ? " • first-person" : " • third-person" : MenuArt.MarkerOff);
            replayScope.GetComponentInChildren<Text>(true).text = replayWholeMatch ? "✓ Whole match" : "Choose clip instead";
            (replayClipStart as Selectable).interactable = (replayClipEnd as Selectable).interactable =
                !replayWholeMatch;
            replayClipStart.gameObject.SetActive(!replayWholeMatch);
            replayClipEnd.gameObject.SetActive(!replayWholeMatch);
            replayClipRange.text = (replayWholeMatch ? "Will record " : "Will record ") +
                                   TimeLabel(ReplayExportFrom) + " – " + TimeLabel(ReplayExportTo);
            replaySave.GetComponentInChildren<Text>(true).text = replayWholeMatch ? "Record replay…" : "Record selected clip…";
            // The score line comes from the frame at the current playback position; in overtime,
            // "OVERTIME" replaces the clock.
            MatchFrame now = matchViewer.Current;
            replayScore.text = ReplayTeamName(0) + "  " + now.firstScore + " – " + now.secondScore + "  " +
                               ReplayTeamName(1) + "  " + (now.overtime ? "OVERTIME" : TimeLabel(now.remaining));
            // A non-empty viewer notice overrides the export notice written earlier this frame.
            if (!string.IsNullOrEmpty(matchViewer.Notice)) replayNotice.text = matchViewer.Notice;
            return true;
        }

        /// <summary>Backdrop art key for the current page's destination.</summary>
        public string DestinationArt { get; private set; } = "";
        /// <summary>
        /// Polls the input device each frame. When the controller device changes, every row's
        /// binding cells are redrawn, with only the selected row highlighted and none while the
        /// footer holds focus. In controller mode the cursor is hidden and the canvas raycaster is
        /// switched off, so pointer events no longer reach the UI.
        /// </summary>
        private void UpdateMenuInputMode()
        {
            InputPresentation.Poll();
            gamepadHints = InputPresentation.Controller;
            if (previousPromptDevice != InputPresentation.ControllerDevice)
            {
                previousPromptDevice = InputPresentation.ControllerDevice;
                foreach (var row in rows)
                    RefreshBindingCells(row, !footerSelected && rows.IndexOf(row) == Selection);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = !gamepadHints;
            if (Canvas != null) Canvas.GetComponent<GraphicRaycaster>().enabled = !gamepadHints;
        }

        /// <summary>
        /// Maps each page to a backdrop key, with any page not listed falling back to "tower". It
        /// then sets the illustrated backdrop, which is hidden while a session exists, and attaches
        /// the stage.
        /// </summary>
        private void UpdateDestination()
        {
            DestinationArt = Page switch
            {
                MenuPage.Home => "arcade",
                MenuPage.Oddments => "tower",
                MenuPage.Play or MenuPage.DuelSetup or MenuPage.Online or MenuPage.JoinRoom or MenuPage.Room or MenuPage.CreateRoom or MenuPage.Watch or MenuPage.Journey => "science",
                MenuPage.Training or MenuPage.FreePlay or MenuPage.Trials or MenuPage.TrialRanks or MenuPage.Guide or MenuPage.TrialHistory or MenuPage.TrialBestRuns => "mountain",
                _ => "tower"
            };
            // Only the page whose value is 0 gets the arcade backdrop; every other page shows the
            // courtyard.
            illustratedBackdrop.texture = MenuArt.Load((int)Page == 0 ? "backdrop-arcade" : "courtyard");
            illustratedBackdrop.gameObject.SetActive(!HasSession);
            MenuStage.Attach(gameObject, world, illustratedBackdrop, Page == MenuPage.Home);
            // The home character is torn down here and rebuilt by RefreshHomeCharacter. It is
            // deactivated first because Destroy only takes effect later in the frame.
            if (homeCharacter != null) { homeCharacter.SetActive(false); Destroy(homeCharacter); homeCharacter = null; }
        }

        /// <summary>
        /// Rebuilds the home character only when its look or identity changed or it lost its parent
        /// panel. The signature joins the wardrobe look and the player identity. It is null off
        /// page 0, without a panel or in a session, so the next visit always rebuilds.
        /// </summary>
        private void RefreshHomeCharacter()
        {
            // It follows whichever inventory is current, unsubscribing from the old store before
            // subscribing to the new one so changes don't trigger duplicate refreshes.
            if (!ReferenceEquals(homeInventory, OddmentStore.Current))
            {
                if (homeInventory != null) homeInventory.Changed -= RefreshHomeCharacter;
                homeInventory = OddmentStore.Current;
                homeInventory.Changed += RefreshHomeCharacter;
            }
            string expected = (int)Page == 0 && panel != null && !HasSession
                ? WardrobeLookSignature() + "|" + PlayerIdentity.Current
                : null;
            // Identical signature and still under the panel: keep the existing character and skip
            // the rebuild.
            if (homeCharacter != null && expected != null && expected == homeCharacterSignature &&
                homeCharacter.transform.parent == panel) return;
            homeCharacterSignature = expected;
            if (homeCharacter != null) { homeCharacter.SetActive(false); Destroy(homeCharacter); homeCharacter = null; }
            // Past this point the old character is gone; it is only recreated on page 0, with a
            // panel and no session.
            if ((int)Page != 0 || panel == null || HasSession) return;
            RectTransform actor = Rect("CharacterArt", panel, 935f, 142f, 560f, 650f);
            homeCharacter = actor.gameObject;
            // Moving the goal card last keeps it drawn above the new character.
            homeGoalCard?.SetAsLastSibling();
            // The pivot sits 0.0969 × 650 ≈ 63 px above the rect's bottom edge; the anchor then
            // pins that point to the backdrop's dais.
            actor.pivot = new Vector2(0.5f, 0.09692305f);
            MenuArtAnchor anchor = actor.gameObject.AddComponent<MenuArtAnchor>();
            anchor.backdrop = illustratedBackdrop;
            anchor.imagePoint = MenuArt.HomeDais;
            anchor.Apply();
            RawImage shadow = Rect("Shadow", actor, 35f, 541f, 490f, 92f).gameObject.AddComponent<RawImage>();
            shadow.texture = StorybookPresentation.GroundShadow;
            shadow.raycastTarget = false;
            OddmentPreview preview = actor.gameObject.AddComponent<OddmentPreview>();
            preview.Build(null, world.LocalWizard.appearance, 15, true, true, 0.86153847f,
                          false, null, false, true, true, null, HomeHeadroom, null, true);
            RawImage character = Rect("WizardArt", actor, 0f, 0f, 560f, 650f).gameObject.AddComponent<RawImage>();
            character.texture = preview.Texture;
            character.raycastTarget = false;
            FitHeadroom(character.rectTransform);
            MenuStage stage = GetComponent<MenuStage>();
            // When the stage can stand the preview, the flat image and shadow are hidden.
            // Otherwise the wardrobe is set up for the courtyard look.
            bool onStage = stage != null && stage.Stand(preview);
            if (onStage)
            {
                character.enabled = false; shadow.enabled = false;
            }
            else
            {
                preview.Wardrobe?.SetCourtyardPresentation();
            }
            string homeIdentity = PlayerIdentity.Current;
            // A name tag is added only for a valid identity. Its height comes from the preview's
            // top-of-look viewport: for example, a top of 0.9 gives (1 − 0.9) × 650 = 65 px before
            // the headroom mapping and the 8 px lift.
            if (PlayerIdentity.Valid(homeIdentity))
            {
                RectTransform name = FloatingName(actor, homeIdentity,
                    HeadroomFrameY((1f - preview.TopOfLookViewport()) * 650f) - 8f);
                if (onStage) stage.Follow(name, 587f);
            }
        }

        /// <summary>
        /// dialogSurface is the single marker of an open dialog; CloseDialog nulls it.
        /// </summary>
        public bool DialogOpen => dialogSurface != null;

        public bool ControllerMenus => gamepadHints;

        /// <summary>
        /// Opens a centred modal box and returns it for the caller to fill. Any open dialog is
        /// closed first, so only one exists. Focus groups are suspended, previews paused and the
        /// chosen underlay blocked until CloseDialog.
        /// </summary>
        private RectTransform BeginDialog(string title, string body, Action back,
            float width = 1080f, float height = 680f, bool standardHeader = true,
            bool menuRows = false)
        {
            CloseDialog();
            collectionFocus?.Suspend();
            collectionActions?.Suspend();
            shopFocus?.Suspend();
            collectorFocus?.Suspend();
            castingFocus?.Suspend();
            rotationFocus?.Suspend();
            if (shopFooter != null) shopFooter.SetActive(false);
            if (shopPagination != null) shopPagination.SetActive(false);
            // The menu's own previews pause while a dialog is up and resume when it closes.
            suspendedPreviews = surface.GetComponentsInChildren<OddmentPreview>();
            foreach (OddmentPreview preview in suspendedPreviews) preview.enabled = false;
            // Picks the surface to block in priority order: the rotation surface, the collection
            // or casting surface on their pages, the collector surface, the shop on the Oddments
            // page, and the panel otherwise.
            GameObject underlay = rotationSurface != null && rotationSurface.activeSelf
                ? rotationSurface
                : Page == MenuPage.Collection && collectionSurface != null ? collectionSurface
                : Page == MenuPage.Syrinoring && castingSurface != null ? castingSurface
                : collectorSurface != null && collectorSurface.activeSelf ? collectorSurface
                : Page == MenuPage.Oddments ? shopSurface : panel.gameObject;
            var underlayGroup = underlay.GetComponent<CanvasGroup>();
            // A CanvasGroup is added if missing, so the underlay can be made non-interactive and
            // stop raycasts.
            if (underlayGroup == null) underlayGroup = underlay.AddComponent<CanvasGroup>();
            underlayGroup.interactable = underlayGroup.blocksRaycasts = false;
            dialogSurface = Rect("DialogSurface", surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch(dialogSurface.transform as RectTransform);
            dialogSurface.AddComponent<Image>().color = MenuArt.Scrim;
            footerFocus.Suspend();
            // Rows are refreshed after the footer is suspended so their highlight reflects the
            // dialog taking focus.
            for (int i = 0; i < rows.Count; i++) RefreshRow(i);

            RectTransform box = Rect("DialogPanel", dialogSurface.transform, 0f, 0f, width, height);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;
            MenuArt.Panel(box, MenuArt.Surface, false);
            MenuArt.Frame(box, 0.22f);
            UiMotion.Enter(box, 0.14f, 8f, 0.97f);
            if (standardHeader)
            {
                Label(box, title, 32f, 26f, width - 64f, WardrobeTabsY, 34, Paper, true, TextAnchor.UpperLeft);
                Label(box, body, 32f, 88f, width - 64f, 80f, 18, Muted, false, TextAnchor.UpperLeft);
            }
            // The hint strip sits 43 px above the box's bottom edge; UpdateDialog rewrites its
            // text each frame.
            dialogHints = Label(box, MenuArt.MarkerOff, 32f, height - 43f, width - 64f, 28f, 15, Muted, false, TextAnchor.UpperLeft);
            dialogHints.gameObject.AddComponent<MenuPromptStrip>();
            dialogBack = back;
            // Row-style focus is used when asked or on the duel results page.
            dialogFocus = new MenuFocusGroup(menuRows || Page == MenuPage.DuelResults);
            dialogWorking = false;
            // Resetting navigation and stamping the frame drop any input carried over from before
            // the dialog opened.
            navigation.Reset();
            openedFrame = Time.frameCount;
            return box;
        }

        /// <summary>
        /// Adds a 52 px high button and registers it in dialogFocus so gamepad navigation can reach
        /// it. The primary colours apply only to an enabled button; a quiet button has a clear
        /// background.
        /// </summary>
        private Button DialogButton(RectTransform box, string name, string label, float x, float y,
            float width, Action action, bool enabled = true, bool primary = false, bool quiet = false)
        {
            Button button = Button(Rect(name, box, x, y, width, 52f), label, action, 19);
            button.interactable = enabled;
            if (primary && enabled)
            {
                button.image.color = MenuArt.Primary;
                button.GetComponentInChildren<Text>().color = MenuArt.Surface;
            }
            else if (quiet) button.image.color = Color.clear;
            dialogFocus.Add(button);
            return button;
        }

        /// <summary>
        /// Can run with no dialog open, since each reference is null-checked. It also re-enables
        /// the CanvasGroup of every known surface, not only the one BeginDialog blocked.
        /// </summary>
        private void CloseDialog()
        {
            // The widgets close with their parent; these references must not
            // outlive it.
            partyChatContent = null;
            partyChatScroll = null;
            partyChatStatus = null;
            if (dialogKeyboardField != null)
            {
                // The keyboard-entry field is deactivated before its reference is dropped, so it
                // stops taking keystrokes.
                dialogKeyboardField.DeactivateInputField();
                dialogKeyboardField = null;
            }
            shopPreviews?.Hide();
            shownShopItem = null;
            walletSheetActive = false;
            if (shopFooter != null) shopFooter.SetActive(true);
            if (shopPagination != null) shopPagination.SetActive(true);
            if (shopWalletGroup != null) shopWalletGroup.SetActive(true);
            if (dialogSurface != null)
            {
                dialogSurface.SetActive(false);
                Destroy(dialogSurface);
                dialogSurface = null;
            }
            // Previews destroyed while the dialog was up are skipped. Emptying the array
            // afterwards stops a second close from re-enabling them again.
            foreach (OddmentPreview preview in suspendedPreviews)
                if (preview != null) preview.enabled = true;
            suspendedPreviews = System.Array.Empty<OddmentPreview>();
            dialogRig = null;
            dialogBack = null;
            dialogSubmit = null;
            dialogUseController = null;
            dialogWorking = false;
            if (panel != null && panel.TryGetComponent<CanvasGroup>(out var cardGroup))
                cardGroup.interactable = cardGroup.blocksRaycasts = true;
            if (shopSurface != null && shopSurface.TryGetComponent<CanvasGroup>(out var shopGroup))
                shopGroup.interactable = shopGroup.blocksRaycasts = true;
            if (collectorSurface != null && collectorSurface.TryGetComponent<CanvasGroup>(out var collectorGroup))
                collectorGroup.interactable = collectorGroup.blocksRaycasts = true;
            if (castingSurface != null && castingSurface.TryGetComponent<CanvasGroup>(out var castingGroup))
                castingGroup.interactable = castingGroup.blocksRaycasts = true;
            if (collectionSurface != null && collectionSurface.TryGetComponent<CanvasGroup>(out var collectionGroup))
                collectionGroup.interactable = collectionGroup.blocksRaycasts = true;
            if (rotationSurface != null && rotationSurface.TryGetComponent<CanvasGroup>(out var rotationGroup))
                rotationGroup.interactable = rotationGroup.blocksRaycasts = true;
            rotationFocus?.Resume();
            collectionFocus?.Resume();
            collectionActions?.Resume();
            shopFocus?.Resume();
            collectorFocus?.Resume();
            castingFocus?.Resume();
            footerFocus.Resume();
            for (int i = 0; i < rows.Count; i++) RefreshRow(i);
            navigation.Reset();
            openedFrame = Time.frameCount;
        }

        /// <summary>
        /// Does nothing while the dialog is working. dialogBack is read before CloseDialog because
        /// closing nulls it.
        /// </summary>
        private void BackDialog()
        {
            if (dialogWorking) return;
            Action back = dialogBack;
            CloseDialog();
            back?.Invoke();
        }

        /// <summary>Gamepad navigation for the open dialog; true while one is up.</summary>
        private bool UpdateDialog()
        {
            // While working, only the hint text updates and every input is swallowed. A focused
            // InputField takes the whole frame: controller users are sent to the menu keyboard,
            // Enter submits and Tab leaves the field.
            if (!DialogOpen) return false;
            UpdatePartyChat();
            if (!DialogOpen) return false; // a chat command may have closed the sheet
            if (dialogHints != null)
                dialogHints.text = dialogWorking
                    ? "Please wait…"
                    : MenuArt.NavigateHints + (dialogRig != null ? "  •  Left Stick Rotate" : MenuArt.MarkerOff);
            if (dialogWorking) return true;
            if (MenuNavigation.Back || (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false))
            {
                BackDialog();
                return true;
            }
            if (UpdateMenuKeyboard()) return true;

            GameObject fielded = EventSystem.current?.currentSelectedGameObject;
            if (fielded != null && fielded.TryGetComponent(out InputField field) && field.isFocused)
            {
                if (gamepadHints && dialogUseController != null)
                {
                    dialogUseController();
                    return true;
                }
                if ((Keyboard.current?.enterKey.wasPressedThisFrame ?? false) && dialogSubmit != null)
                {
                    dialogSubmit();
                    return true;
                }
                // Tab steps out of the field.
                if (Keyboard.current?.tabKey.wasPressedThisFrame ?? false)
                {
                    field.DeactivateInputField();
                    EventSystem.current?.SetSelectedGameObject(null);
                }
                return true;
            }

            // Outside a text field, movement walks dialogFocus with a move sound, Confirm
            // activates the focused button and the left stick turns any preview rig.
            Vector2Int move = navigation.Read(true, true);
            if (move != Vector2Int.zero)
            {
                dialogFocus.Move(move);
                sound?.MenuMove();
            }
            if (MenuNavigation.Confirm) dialogFocus.Activate();
            if (dialogRig != null) OddmentPreviewDrag.RotateFromInput(dialogRig);
            return true;
        }

        /// <summary>
        /// Back only closes the box, because no back action is passed. The dialog is closed before
        /// the action runs, so the action starts from cleared dialog state and may open another
        /// dialog.
        /// </summary>
        private void ConfirmDialog(string title, string body, Action action, string confirmLabel = "Confirm")
        {
            RectTransform box = BeginDialog(title, body, null, 840f, 380f,
                true, Page == MenuPage.ConfigurationRelease);
            DialogButton(box, "cancel", "Cancel", 32f, 205f, 360f, BackDialog);
            DialogButton(box, "confirm", confirmLabel, 420f, 205f, 388f, () =>
            {
                CloseDialog();
                action();
            });
            dialogFocus.First();
        }

        /// <summary>
        /// The edited value goes into the matching field, then the account form is reopened with
        /// false.
        /// </summary>
        private void EditAccountCredential(bool password) =>
            EditAccountText(password ? "Password" : "Email", password ? accountPassword : accountEmail,
                password, value =>
                {
                    if (password) accountPassword = value; else accountEmail = value;
                    OpenAccountForm(false);
                });

        /// <summary>
        /// Controller players get the menu keyboard at once. Keyboard players get a dialog with an
        /// input field, where Enter saves through dialogSubmit and switching to a controller
        /// mid-edit hands the field's current text to the menu keyboard.
        /// </summary>
        private void EditAccountText(string title, string initial, bool secret, Action<string> save,
            bool publicEntry = false)
        {
            if (gamepadHints)
            {
                OpenMenuKeyboard(title, initial, secret, save, publicEntry, 254, null);
                return;
            }
            RectTransform box = BeginDialog(title,
                publicEntry ? "What others read when they find you = "
                    : "Press Enter to save this " + title.ToLowerInvariant() + "= ", null, 760f, 380f, true,
                false);
            InputField field = CredentialInput(box, title, 155f, initial, secret, _ => { });
            // Public entries switch off the credential content type and cap the text at 16
            // characters.
            if (publicEntry) { field.contentType = InputField.ContentType.Standard; field.characterLimit = 16; }
            DialogButton(box, "cancel", "Cancel", 24f, 260f, 300f, BackDialog);
            Button submit = DialogButton(box, "save", "Save", 344f, 260f, 300f, () => Submit(), true, true);
            dialogSubmit = () => Submit();
            dialogUseController = () => OpenMenuKeyboard(title, field.text, secret, save, publicEntry, 254, null);
            dialogFocus.Focus(submit); // a keyboard player's Enter/Esc are read raw
            field.ActivateInputField();
            field.Select();

            // The text is read before CloseDialog, because closing destroys the dialog that holds
            // the field.
            void Submit()
            {
                string value = field.text;
                CloseDialog();
                save(value);
            }
        }
    }
}
