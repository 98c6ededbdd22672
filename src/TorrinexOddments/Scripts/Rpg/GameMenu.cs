/*
 * Builds and drives the casting hall menu. BuildSyrinoring tears down and recreates the whole UI
 * from the Syrinoring service state, and chooses one content page from the selected draft, the
 * selected item and shared flags such as castingHistory, castingHistoryDetail and castingFit. The
 * navigation methods only change those flags or call the hall object, then rebuild, so each screen
 * is derived again rather than patched. Before a view that holds text input is left, the typed
 * text is cleaned and stored as the service draft. SetCastingVisitVisibility switches three
 * CanvasGroup layers by hall phase: the walk-up overlay, the menu chrome and the offering
 * controls.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using L = Torrinex.Wording.L;
namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds every casting control from scratch and is called again after almost any button
        /// press, so all state must live in fields or the service, never in the controls
        /// themselves.
        /// </summary>
        void BuildSyrinoring()
        {
	            // The measurement stays open until the method returns, so it covers the whole
	            // rebuild, including the nested CastPreview that reports under the same label.
	            using var trace = Hitches.Measure("ui.casting.rebuild");
	            // While the ceremony flag is set, no rebuild happens and the existing surface
	            // stays untouched.
	            if (castingCeremony) return;
            // Refresh keeps the person on the same control while only the
            // authoritative service result changes around them.
            var restoreFocus = castingFocus?.Current != null ? castingFocus.Current.name : null;
            // Object.Destroy only takes effect at the end of the frame, so the old surface is
            // deactivated first to hide it at once and keep it from overlapping the new one.
            if (castingSurface != null) { castingSurface.SetActive(false); UnityEngine.Object.Destroy(castingSurface); }
            panel.gameObject.SetActive(false);
            castingFocus = new MenuFocusGroup();
            castingAdjustments.Clear();
            castingPreview = null;
            castingInput = null;
            castingSurface = Rect("Syrinoring Surface", surface.transform, 0, 0, 0, 0).gameObject;
            Stretch((UnityEngine.RectTransform)castingSurface.transform);
            castingHall = SyrinoringHall.Attach(gameObject, world);
            castingHall.Show(castingSurface.transform);
            castingPanel = Rect("Syrinoring Hall Offering", castingSurface.transform, 0, 0, 1600, 900);
            castingPanel.anchorMin = castingPanel.anchorMax = castingPanel.pivot = new UnityEngine.Vector2(.5f, .5f);
            castingPanel.anchoredPosition = UnityEngine.Vector2.zero;
            castingSheet = Rect("Visible Offering Sheet", castingPanel, 0, 0, 1600, 900);
            castingPage = ((UnityEngine.Component)castingSheet).gameObject.AddComponent<CanvasGroup>();
            // While the hall is still playing its arrival, the sheet starts fully transparent;
            // SetCastingVisitVisibility also drops its input until arrival ends.
            castingPage.alpha = castingHall.Arriving ? 0 : 1;
            var service = Syrinoring.Instance;
            var draft = service.Selected;
	            var selectedItem = service.SelectedItem;
            // The first flag is true only when nothing is drafted, selected or running. The second
            // is true while a delivery is unresolved, queued or waiting to be revealed, the same
            // test that picks the waiting page below.
            castingHall.SetOfferingState(draft == null && selectedItem == null && !service.Active,
                service.Unresolved || draft?.status == SyrinorJob.Queued || draft?.status == SyrinorJob.ReadyForReveal);
            // The manual page is shown for history, or for an idle hall with no fit view, no
            // selection, no draft and nothing unresolved, provided the feature is enabled or
            // HallReview is set.
            castingBookPage = castingHistory || (!castingFit && selectedItem == null && draft == null && !service.Unresolved && (Syrinoring.Enabled || HallReview));
            if (castingBookPage) Rect("Open Offerer's Manual", castingSheet, 62, 218, 846, 594).gameObject.AddComponent<HallBookGraphic>().raycastTarget = false;
            else
            {
                var left = Rect("Collection Card", castingSheet, 72, 150, 520, 676);
                MenuArt.Panel(left, MenuArt.Surface);
                var leftSpine = Rect("Collection Spine", left, 0, 0, 14, 676).gameObject.AddComponent<Image>();
                leftSpine.color = new Color(.49f,.33f,.2f,.22f); leftSpine.raycastTarget = false;

            }
            // Exactly one content branch runs, in this priority: history, feature disabled, fit
            // view, received item, selected but not yet received item, pending delivery, failed
            // request, then the ordinary draft editor.
            if (castingHistory) { BuildCastingHistory(); }
            else if (!Syrinoring.Enabled && !HallReview)
            {
                CastText(L.CastingEmberTitle, CollectionCardWidth, 90f, 30, true);
                CastText(L.CastingEmberBody, 326, 170, 22);
                CastButton(L.CastingJoin, L.CastingJoin, 680, OpenOddments, true);
                // A null item clears the hall preview, so no outfit stands on this page.
                CastPreview(null);
            }
            else if (castingFit && selectedItem != null) BuildCastingFit(selectedItem);
            else if (selectedItem != null && service.Received(draft))
                BuildCastingItem(selectedItem);
            else if (selectedItem != null)
            {
                CastText(L.CastingReceivedTitle, CollectionCardWidth, 85, 32, true);
                CastText(L.CastingReceivedBody, 326, 100, 23);
                CastButton(L.CastingEquip, L.CastingEquip, 536, BeginCastingReveal, true);
                CastButton(L.CastingKeep, L.CastingKeep, 604, FinishCastingReveal);
                CastText(L.CastingCompositeNote, 691, 55, 18);
                CastPreview(null, true);
            }
            else if (service.Unresolved || draft?.status == SyrinorJob.Queued || draft?.status == SyrinorJob.ReadyForReveal)
            {
                // Title choice: offline or unresolved shows the unconfirmed title; a job ready for
                // reveal shows the failed or delivered title depending on HardFail; anything else,
                // such as a queued job, shows the listening title.
                CastText(!service.Connected || service.Unresolved ? L.CastingDeliveryUnconfirmedTitle : draft?.status == SyrinorJob.ReadyForReveal ? draft.stage == SyrinorJob.HardFail ? L.CastingFailedTitle : L.CastingDeliveredTitle : L.CastingListeningTitle, CollectionCardWidth, 105, 31, true);
                // The body is chosen independently of the title. Offline wins over unresolved, and
                // a HardFail job that is ready for reveal falls through to the listening body, not
                // the delivered one.
                CastText(!service.Connected ? L.CastingSignInBody : service.Unresolved ? L.CastingDeliveryLocalBody : draft?.status == SyrinorJob.ReadyForReveal && draft.stage != SyrinorJob.HardFail ? L.CastingDeliveredBody : L.CastingListeningBody, 350, 160, 23);
                CastButton(L.CastingStartOver, L.CastingStartOver, 536, ReturnFromCasting, true);
                // An unresolved delivery gets a recovery attempt; otherwise the button only
                // refreshes without costing an attempt. Both actions rebuild so the new service
                // state is drawn at once.
                if (service.Unresolved) CastButton(L.CastingRetry, L.CastingRetry, 604, () => { service.Recover(); BuildSyrinoring(); });
                else CastButton(L.CastingCheckAgain, L.CastingCheckAgain, 604, () => { service.Refresh(costsAttempt:false); BuildSyrinoring(); });
                CastPreview(null, true);
                // This starts the hall's casting presentation for every waiting or unconfirmed
                // state.
                castingHall?.BeginCasting();
            }
	            else if (draft?.status == SyrinorJob.Live || draft?.status == SyrinorJob.Attached)
	            {
	                CastText(draft.serverStatus == SyrinorJob.RefundedVisible? L.CastingRejectedTitle : draft.serverStatus == SyrinorJob.RefundDenied? L.CastingNotRejectedTitle : L.CastingRequestFailed, CollectionCardWidth, 100, 31, true);
	                // The server's own message is shown only when an error code exists and the
	                // message is non-empty and at most 120 characters; otherwise the generic
	                // rejection body is used.
	                bool specificError = draft.HasErrorCode && !string.IsNullOrEmpty(draft.errorMessage) && draft.errorMessage.Length <= 120;
	                CastText(specificError ? draft.errorMessage : L.CastingRejectBody, 348, 100, 23);
	                // Refund outcomes take priority over the job's error text, and the
	                // refunded-embers note is shown only when no error text exists.
	                CastText(draft.serverStatus == SyrinorJob.RefundedVisible? L.CastingRefundUpdated : draft.serverStatus == SyrinorJob.RefundDenied? L.CastingRefundPooled : draft.error?? L.CastingEmbersRefunded, 472, 110, 18);
	                // Only the two final refund outcomes are marked as seen; other failures remain
	                // unacknowledged.
	                if (draft.serverStatus == SyrinorJob.RefundedVisible || draft.serverStatus == SyrinorJob.RefundDenied) service.MarkFailureSeen(draft.id);
	                if (draft.HasErrorCode)
	                {
	                    // Rich text is off so the code string is shown literally, whatever
	                    // characters it contains.
	                    var support = Label(castingSheet, L.CastingSupportCode +draft.errorCode +L.CastingCopy, 80, 548, 442, 32, 17, Paper); support.name = "support code"; support.supportRichText = false;
	                }
	                // Another finished job counts only when the service has a pending job ready
	                // for reveal with a different id from the draft on screen.
	                var ready = service.Pending; bool another = ready != null && ready.status == SyrinorJob.ReadyForReveal && ready.id != draft.id;
	                if (another) CastButton(L.CastingContentReady, L.CastingReceivedTitle, 596, () => { service.SelectPendingPreview(); BuildSyrinoring(); }, true);
	                // When the extra button takes the 596 row, the dismiss button moves down from
	                // 648 to 660 and stops being primary.
	                float startY = another ? 660 : 648;
	                // For settled refunds, dismissing only saves and redraws; in every other case
	                // the unconfirmed draft is discarded first.
	                if (draft.serverStatus==SyrinorJob.RefundedVisible || draft.serverStatus==SyrinorJob.RefundDenied) CastButton(L.CastingDismiss, L.CastingStartOver, startY, () => { Save(); BuildSyrinoring(); }, !another);
	                else CastButton(L.CastingDiscardContinue, L.CastingStartOver, startY, () => { service.DiscardBeforeConfirmation(); Save(); BuildSyrinoring(); }, !another);
	                CastPreview(null, true);
	            }
	            else BuildCastingDraft();
            // History always shows the placeholder text here. Other pages show the service error
            // when there is one. The label is wider on the book page and taller in the fit view,
            // where best fit can shrink the text down to 12 points.
            var status = castingMessage = Label(castingSheet, castingHistory ? L.CastingFitPage : service.Error ?? L.CastingFitPage,
                castingBookPage ? 512 : 112, castingFit ? 730 : 746, castingBookPage ? 326 : 440, castingFit ? 76 : 30, 15, Muted);
            castingMessage.resizeTextForBestFit = true; castingMessage.resizeTextMinSize = 12;
            // Buttons are named after their Rect, so a disabled send button created by the draft
            // page is found by name and given a hint explaining why it cannot be pressed.
            var send = System.Linq.Enumerable.FirstOrDefault(castingSurface.GetComponentsInChildren<Button>(), b => b.name == L.CastingSend && !b.interactable);
            if (send != null) { var hint = send.gameObject.AddComponent<MenuDisabledHint>(); hint.label = status; hint.message = service.Connected ? L.CastingDraftHint : L.CastingSignInHint; }
            castingChrome = Rect(L.CollectionChrome, castingPanel, 0, 0, 1600, 900).gameObject.AddComponent<CanvasGroup>();
            // On the manual page, outside history, the back control is widened from 88 to 270 to
            // hold the manual label instead of the short back text.
            var back = Button(Rect(L.CastingBack, castingChrome.transform, 72, WardrobeTabsY, castingBookPage && !castingHistory ? 270 : 88, WardrobeTabHeight),
                castingBookPage && !castingHistory ? L.CastingManual : L.CastingBackText, CastingBack, 19); back.image.color = Color.clear; back.GetComponentInChildren<Text>().color = HallInk; castingFocus.AddTeal(back);
            // Wardrobe tabs appear only off the manual page. Each tab is built through this
            // callback so it gets the same clear style and joins the focus group.
            if (!castingBookPage) WardrobeTabs(castingChrome.transform, (id, text, x, y, width, action) => { var tab = Button(Rect(L.Casting + id, castingChrome.transform, x, y, width, WardrobeTabHeight), text, action, 19); tab.image.color = Color.clear; tab.GetComponentInChildren<Text>().color = HallInk; castingFocus.AddTeal(tab); return tab; });
            // The history entry point is hidden while the history list or a history detail is
            // already open.
            if (!castingHistory && !castingHistoryDetail)
            {
                var history = Button(Rect(L.CastingHistoryTitle, castingChrome.transform, 744, WardrobeTabsY, 252, WardrobeTabHeight), L.CastingHistoryTitle, ShowCastingHistory, 19); history.image.color = Color.clear; history.GetComponentInChildren<Text>().color = HallInk; castingFocus.AddTeal(history);
            }
            castingNavigationPrompt = Label(castingChrome.transform, castingFit ? L.CastingFitPrompt : castingHistory || castingHistoryDetail ? L.CastingHistoryPrompt : L.CastingBookPrompt, 72, 845, 900, 34, 16, HallInk);
            castingNavigationPrompt.gameObject.AddComponent<MenuPromptStrip>();
            if (!SyrinorCloud.Enabled) Label(castingChrome.transform, L.CastingProductionOpenNote, 1030, 843, 495, 32, 16, HallInk, false, TextAnchor.MiddleRight);
            // The walk-up overlay has its own CanvasGroup, so SetCastingVisitVisibility can show
            // it during arrival while the chrome is hidden.
            var visit = Rect("Hall Action Prompt", castingPanel, 0, 0, 1600, 900);
            castingVisit = visit.gameObject.AddComponent<CanvasGroup>();
            Label(visit, L.CastingKicTitle, 72, 62, 700, 62, 42, HallInk).font = BookFont;
            castingVisitPrompt = Label(visit, L.CastingFitPage, 72, 839, 1110, 40, 16, HallInk);
            castingVisitPrompt.gameObject.AddComponent<MenuPromptStrip>();
            castingVisitAction = Button(Rect(L.CastingInteract, visit, 1190, 828, 338, WardrobeTabsY),
                L.CastingVisit, VisitHallObject, 19);
            castingVisitAction.image.color = Color.clear;
            castingVisitAction.GetComponentInChildren<Text>().color = HallInk;
            var leaveVisit = Button(Rect(L.CastingLeave, visit, 1408, 58, 120, WardrobeTabHeight), L.CastingClose, () => ConfirmHallDeparture(), 19);
            leaveVisit.image.color = Color.clear;
            leaveVisit.GetComponentInChildren<Text>().color = HallInk;
            // This group holds only the controls used in the Offering phase and is toggled as one
            // object.
            castingOfferingControls = Rect("Hall Adjustment Controls", castingPanel, 0, 0, 1600, 900).gameObject;
            var stopOffering = Button(Rect(L.CastingStopOffering, castingOfferingControls.transform, 1408, 58, 120, WardrobeTabHeight), L.CastingClose, StopCastingOffering, 19);
            stopOffering.image.color = Color.clear;
            stopOffering.GetComponentInChildren<Text>().color = HallInk;
            var finishOffering = Button(Rect("Finish World Adjustment", castingOfferingControls.transform, 1270, 826, 260, 52), L.CastingFinishAdjustment, FinishCastingOffering, 19);
            finishOffering.image.color = Color.clear; finishOffering.GetComponentInChildren<Text>().color = HallInk;
            SetCastingVisitVisibility();
            // The signature is taken after all controls for this state exist.
            castingSignature = CastSignature();
            // Focus is restored by control name. If several buttons share the name, the first one
            // wins. A disabled or missing match falls back to the first focusable control.
            var focus = System.Linq.Enumerable.FirstOrDefault(castingSurface.GetComponentsInChildren<Button>(), button => button.name == restoreFocus);
            if (focus != null && focus.interactable) castingFocus.Focus(focus);
            else castingFocus.First();
            navigation.Reset();
            // Created after the panel, so it sits above it in draw order. It starts clear and
            // ignores raycasts, so it blocks nothing until it is used.
            var exitShadeRect = Rect("Leaving Shade", castingSurface.transform, 0, 0, 0, 0);
            Stretch(exitShadeRect); castingExitShade = exitShadeRect.gameObject.AddComponent<Image>();
            castingExitShade.color = Color.clear; castingExitShade.raycastTarget = false;
            BuildHallStory();
            // Visibility is applied again after BuildHallStory, so the final layer state reflects
            // the story state as it stands at the end of the rebuild.
            SetCastingVisitVisibility();
        }

        /// <summary>
        /// Unwinds one level at a time: story page, fit view, history detail, history list, open
        /// book at the cauldron or during casting, and only then asks to leave the hall.
        /// </summary>
        void CastingBack()
        {
            if (castingStoryOpen) { if (castingStoryPage > 0) PreviousHallStory(); else ConfirmHallDeparture(); return; }
            if (castingFit) { castingFit = false; BuildSyrinoring(); return; }
            if (castingHistoryDetail) { ShowCastingHistory(); return; }
            if (castingHistory) { CloseCastingHistory(); return; }
            if (castingHall?.Current == SyrinoringHall.Phase.AtCauldron ||
                castingHall?.Current == SyrinoringHall.Phase.Casting) { CloseCastingBook(); return; }
            ConfirmHallDeparture();
        }
        /// <summary>
        /// The approval flag is true only for the duration of Back(); finally clears it even if
        /// Back throws, so a later Back is not treated as approved.
        /// </summary>
        void LeaveCastingHall() { castingDepartureApproved = true; try { Back(); } finally { castingDepartureApproved = false; } }
        void ConfirmHallDeparture(Action leave = null)
        {
            // Returns while any dialog is open, so repeated presses do not stack confirmation
            // dialogs.
            if (DialogOpen) return;
            // The typed text is stored before the dialog appears, so leaving does not lose it.
            if (castingInput != null) Syrinoring.Instance.Draft(CollectorRecipes.Clean(castingInput.text));
            var dialog = BeginDialog(L.CastingStep, L.CastingLeaveEditor, null, 840, 380, true, true);
            DialogButton(dialog, L.CastingStay, L.CastingStay, 32, 205, 360, CloseDialog, true, false, false);
            // The dialog closes before the leave action runs. Without a caller-supplied action,
            // leaving goes through LeaveCastingHall.
            DialogButton(dialog, L.CastingLeave, L.CastingClose, 420, 205, 388, () => { CloseDialog(); (leave?? LeaveCastingHall)(); }, true, false, false);
            dialogFocus.First();
        }
        void ShowCastingHistory()
        {
            var service = Syrinoring.Instance;
            if (castingInput != null) service.Draft(CollectorRecipes.Clean(castingInput.text));
            // The return selection, page and focus are captured only on first entry. Coming back
            // from a detail view keeps the same page and lets focus return to the entry just
            // viewed.
            if (!castingHistory && !castingHistoryDetail)
            {
                castingHistoryReturnId = service.Save.selectedId;
                castingHistoryPage = 0;
                castingHistoryFocus = null;
            }
            castingHistory = true; castingHistoryDetail = false; castingFit = false; BuildSyrinoring();
            // Entry buttons are named with the restore prefix plus the job id, so this finds the
            // entry that opened the detail. When castingHistoryFocus is null, usually nothing
            // matches and focus stays where the rebuild put it.
            var restore = System.Linq.Enumerable.FirstOrDefault(castingSurface.GetComponentsInChildren<Button>(), b => b.name == L.CastingHistoryRestore + castingHistoryFocus);
            if (restore != null) castingFocus.Focus(restore);
        }
        /// <summary>
        /// Reselects the job that was selected before history opened, then puts focus back on the
        /// history button.
        /// </summary>
        void CloseCastingHistory() { castingHistory = castingHistoryDetail = false; Syrinoring.Instance.Select(castingHistoryReturnId); BuildSyrinoring();
            var history = System.Linq.Enumerable.FirstOrDefault(castingSurface.GetComponentsInChildren<Button>(), b => b.name == L.CastingHistoryTitle);
            if (history != null) castingFocus.Focus(history);
        }
        /// <summary>
        /// Checks run in priority order, so refund states hide any reveal state. A job counts as
        /// ready either from the server status or from a local ready-for-reveal status with a mesh.
        /// </summary>
        static string CastHistoryStatus(SyrinorJob job)
        {
            if (job.serverStatus == SyrinorJob.RefundedVisible) return L.CastingRejectedTitle;
            if (job.serverStatus == SyrinorJob.RefundDenied) return L.CastingNotRejectedTitle;
            if (job.serverStatus == SyrinorJob.RefundPending || job.stage == SyrinorJob.RefundPending) return L.CastingRequestFailed;
            if (job.serverStatus == SyrinorJob.ReadyForViewing || job.status == SyrinorJob.ReadyForReveal && job.hasMesh)
                return job.revealed ? L.CastingOpenAgain : L.CastingOfferingReady;
            if (job.status == SyrinorJob.Queued) return L.CastingHistoryWaiting;
            if (job.status == SyrinorJob.Live || job.status == SyrinorJob.Attached) return L.CastingHistoryRunning;
            return L.CastingInProgress;
        }
        void BuildCastingHistory()
        {
            var service = Syrinoring.Instance; var jobs = service.History;
            // Ceiling division with at least one page: 9 jobs give (9+3)/4 = 3 pages, and 0 jobs
            // give 0, raised to 1.
            int perPage = 4, pages = Math.Max(1, (jobs.Length + perPage - 1) / perPage);
            // The page is clamped because the history can shrink between rebuilds, for example
            // after a refresh.
            castingHistoryPage = Mathf.Clamp(castingHistoryPage, 0, pages - 1);
            Label(castingSheet, L.CastingHistoryTitle, 120, 274, castingBookPage ? 326 : 440, 50, 33, Paper).font = BookFont;
            // With 9 jobs on page index 2, this reads 9, range, min(9, 12) = 9, of 9.
            Label(castingSheet, jobs.Length == 0 ? L.CastingFitPage : (castingHistoryPage * perPage + 1) + L.CastingHistoryRange + Math.Min(jobs.Length, (castingHistoryPage + 1) * perPage) + L.CastingHistoryOf + jobs.Length, castingBookPage ? 512 : 112, 280, castingBookPage ? 326 : 440, 40, 22, Paper);
            Label(castingSheet, service.Busy ? L.CastingCheckingHistory : service.Connected ? L.CastingHistoryTapHint : L.CastingHistorySignInHint, castingBookPage ? 512 : 112, 320, castingBookPage ? 326 : 440, 30, 17, Muted);
            if (jobs.Length == 0) Label(castingSheet, service.Connected ? L.CastingHistoryEmpty : L.CastingHistorySignInBody, 120, 408, 310, 160, 25, Paper).font = BookFont;
            for (int i = 0; i < perPage && castingHistoryPage * perPage + i < jobs.Length; i++)
            {
                // The four slots form two columns and two rows: slots 0 and 1 at x 120, slots 2
                // and 3 at x 512, with y 356 or 356 + 198 = 554.
                var job = jobs[castingHistoryPage * perPage + i]; float x = i < 2 ? 120 : 512; float y = 356 + i % 2 * 198;
                var entry = Button(Rect(L.CastingHistoryRestore + job.id, castingSheet, x, y, castingBookPage ? 326 : 440, 196),
                    L.CastingFitPage, () => { castingHistoryFocus = job.id; service.SelectHistory(job.id); castingHistory = false; castingHistoryDetail = true; BuildSyrinoring();
	                    // After the detail view is built, focus goes to its review or restore
	                    // button, or to the first control when neither exists.
	                    var restore = System.Linq.Enumerable.FirstOrDefault(castingSurface.GetComponentsInChildren<Button>(), button => button.name == L.CastingHistoryReview || button.name == L.CastingHistoryRestore);
                        if (restore != null) castingFocus.Focus(restore);
                        else castingFocus.First();
                    }, 18);
                entry.image.color = Color.clear;
                Label(entry.transform, CastHistoryStatus(job), 12, 6, 302, 24, 16, Paper, true);
                var blurb = Label(entry.transform, string.IsNullOrWhiteSpace(job.blurb) ? L.CastingHistoryRitual : job.blurb, 12, 32, 302, 140, 22, Paper);
                blurb.font = BookFont; blurb.name = L.CastingHistoryIdentifier;
                // FromUnixTimeMilliseconds throws outside the DateTimeOffset range, so only
                // positive stamps up to the maximum are formatted; anything else keeps the
                // placeholder.
                string made = L.CastingFitPage; if (job.created > 0 && job.created <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                { var stamp = DateTimeOffset.FromUnixTimeMilliseconds(job.created).ToLocalTime(); made = stamp.ToString(L.CastingHistoryDateFormat); }
                Label(entry.transform, made, 12, 172, 302, 20, 14, Muted);
                castingFocus.AddTeal(entry);
            }
            var refresh = Button(Rect(L.CastingHistoryRefresh, castingSheet, 120, 756, 220, 36), L.CastingRetry,
                () => { service.Refresh(costsAttempt: false); BuildSyrinoring(); }, 17);
            // Refresh is disabled while the service is busy.
            refresh.image.color = Color.clear; refresh.interactable = !service.Busy; castingFocus.AddTeal(refresh);
            // Previous and next buttons are created only when a page exists in that direction.
            if (castingHistoryPage > 0)
            {
                var previous = Button(Rect(L.CastingHistoryPrevious, castingSheet, 512, 756, 150, 36), L.CastingPrevious,
                    () => { castingHistoryPage--; BuildSyrinoring(); }, 17);
                previous.image.color = Color.clear; castingFocus.AddTeal(previous);
            }
            if (castingHistoryPage + 1 < pages)
            {
                var next = Button(Rect(L.CastingHistoryNext, castingSheet, 688, 756, 150, 36), L.CastingNext,
                    () => { castingHistoryPage++; BuildSyrinoring(); }, 17);
                next.image.color = Color.clear; castingFocus.AddTeal(next);
            }
	            // A null item clears the hall preview while history is shown.
	            CastPreview(null);
        }
        void CloseCastingBook()
        {
            if (castingInput != null) Syrinoring.Instance.Draft(CollectorRecipes.Clean(castingInput.text));
            // The draft is saved before the field is deactivated and the book closed, so the last
            // edit is kept.
            castingInput?.DeactivateInputField();
            castingHall.CloseBook();
            // Focus and navigation are cleared because the menu gives control back to walking in
            // the hall.
            castingFocus.Clear(); navigation.Reset();
            SetCastingVisitVisibility();
        }

        void VisitHallObject()
        {
            if (castingStoryOpen || castingHall?.CanInteract != true) return;
            // A painting index of zero or more means a portrait is nearby and takes priority over
            // the book.
            if (castingHall.NearbyPainting >= 0) ReadHallPainting(); else VisitCastingBook();
        }

        void VisitCastingBook()
        {
            if (castingStoryOpen || castingHall?.CanReadBook != true) return;
            castingHall.VisitBook(); SetCastingVisitVisibility();
            // The read mark and the rebuild into the book page happen only once the hall reports
            // it is no longer arriving.
            if (!castingHall.Arriving) { Syrinoring.Instance.MarkHallBookRead(); BuildSyrinoring(); castingFocus.First(); navigation.Reset(); }
        }

        void SetCastingVisitVisibility()
        {
            bool arriving = castingHall.Arriving;
            bool adjusting = castingHall.Current == SyrinoringHall.Phase.Offering;
            // Offering controls are active only in the Offering phase, and the chrome and page
            // stop taking input then.
            if (castingOfferingControls != null) castingOfferingControls.SetActive(adjusting);
            if (castingChrome != null) { castingChrome.alpha = arriving || adjusting ? 0 : 1; castingChrome.blocksRaycasts = castingChrome.interactable = !arriving && !adjusting; }
            // The walk-up overlay is shown and interactive only during arrival with no story open,
            // the opposite of the chrome.
            if (castingVisit != null) { castingVisit.alpha = arriving && !castingStoryOpen ? 1 : 0; castingVisit.blocksRaycasts = castingVisit.interactable = arriving && !castingStoryOpen; }
            // Alpha is only forced to zero here and is never raised back to one, so the sheet
            // stays invisible until other code makes it visible again.
            if (castingPage != null) { castingPage.blocksRaycasts = castingPage.interactable = !arriving && !adjusting; if (arriving || adjusting) castingPage.alpha = 0; }
            bool interactable = castingHall.CanInteract, nearPainting = castingHall.NearbyPainting >= 0;
            // The interact key is the Jump binding, shown as a pad control or a keyboard label
            // depending on gamepadHints.
            string interact = gamepadHints ? InputPresentation.PadControl(ControlBindings.Path(GameAction.Jump, true)) : ControlBindings.Label(GameAction.Jump);
            // The verb is the portrait reading when a painting is near, the visit verb when
            // something can be used, and the idle note otherwise.
            if (castingVisitPrompt != null) castingVisitPrompt.text = (gamepadHints ? L.SouthActionPrompt : L.ActionPromptPrefix) + L.EmberactingPromptKeyPrefix + interact + L.EmberactingPromptSeparator + (interactable ? nearPainting ? L.CastingReadPortrait : L.CastingVisitObject : L.CastingMatchesHere) + L.EmberactingPromptSuffix;
            // Text is looked up with includeInactive, because the button may have just been
            // deactivated and its label still needs updating.
            if (castingVisitAction != null) { castingVisitAction.gameObject.SetActive(interactable); castingVisitAction.GetComponentInChildren<Text>(true).text = nearPainting ? L.CastingReadPortrait : L.CastingVisit; }
        }
        void CastText(string text, float y, float height, int size = 21, bool bold = false)
        { Label(castingSheet, text, 112, y, 440, height, size, bold ? Paper : Muted, bold, TextAnchor.UpperLeft).supportRichText = false; }
        /// <summary>
        /// Disabled buttons get muted text but still join the focus group.
        /// </summary>
        Button CastButton(string name, string text, float y, Action action, bool primary = false, bool enabled = true)
        { var button = Button(Rect(name, castingSheet, 112, y, 440, WardrobeTabsY), text, action, 20); button.interactable = enabled; button.image.color = MenuArt.Inset; button.GetComponentInChildren<Text>().color = enabled? Paper : Muted; castingFocus.AddTeal(button); return button; }
        void CastPreview(Oddment item, bool ember = false)
        {
	            using var trace = Hitches.Measure("ui.casting.rebuild");
            // The old preview is deactivated before Destroy for the same reason as the surface:
            // Destroy waits until the end of the frame.
            if (castingPreview != null) { castingPreview.gameObject.SetActive(false); UnityEngine.Object.Destroy(castingPreview.gameObject); }
            var rect = Rect(L.CastingPreview, castingPanel, 0, 0, 1, 1);
	            castingPreview = rect.gameObject.AddComponent<OddmentPreview>();
	            // While the hall is arriving, the item is replaced by null, so only the wizard's
	            // own appearance is built.
	            castingPreview.Build(castingHall.Arriving ? null : item, world.LocalWizard.appearance,
                96, true, true, 1.6233333f, false, null, false, true, true, null, 0f, null, true);
            // The hall is told whether an item was requested, even when arrival replaced it with
            // null above.
            castingHall?.Stand(castingPreview, item != null);
            // The fit view additionally frames the preview for fitting.
            if (castingFit) castingHall?.FrameFit();
        }
    }
}
