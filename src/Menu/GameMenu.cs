/*
 * Builds and lays out a full-screen menu: labels for trials, camera hints, the current activity
 * and the header breadcrumb, on/off rows for two practice options, a title for each page, and
 * per-page placement of the header, list, scrollbar, footer and home goal card. EnsureSurface
 * creates the canvas, panel, labels, row list and detail panel once, and stores them in fields.
 * LayoutPage and UpdateHomeGoalCard later move, resize and show or hide those same fields, so
 * EnsureSurface must run before either. Subtitle and breadcrumb are shown only when they hold
 * text, so their text must be set before LayoutPage runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        string TrialGoal(int id)
        {
            // Each trial kind owns three consecutive ids, so id 7 gives moment 1 and kind value 2;
            // the moment picks the goal within the kind.
            int moment = id % 3;
            // The cast is not range checked, so a value outside the named kinds reaches the
            // default arm.
            var kind = (TrialKind)(id / 3);
            // Distance, Impact, WizardHeight and PlankJump wrap TrialChamber.GoalFor between a
            // prefix and a suffix.
            return kind switch
            {
                TrialKind.Distance => caa.eei.Mi() + TrialChamber.GoalFor(kind, moment) + caa.eei.Cn(),
                TrialKind.Impact   => caa.eei.MJ() + TrialChamber.GoalFor(kind, moment) + caa.eei.Mj(),
                TrialKind.Ascent =>
                    caa.eei.MK() + world.Trials.AscentRequiredJumps(id)
                    + (world.Trials.AscentRequiredJumps(id) == 1 ? caa.eei.ML() : caa.eei.Mk())
                    + caa.eei.Ml() + TrialChamber.AscentHeight(id) + caa.eei.MM(),
                TrialKind.WizardHeight => caa.eei.Mi() + TrialChamber.GoalFor(kind, moment) + caa.eei.Mm(),
                TrialKind.PlankJump    => caa.eei.Mi() + TrialChamber.GoalFor(kind, moment) + caa.eei.MN(),
                _ => caa.eei.Mn(),
            };
        }

        string CameraHint(int i)
        {
            // Indexes 6 and 7, negatives and anything above 11 fall to the last arm.
            return i switch
            {
                0 => caa.eei.MO(),
                1 => caa.eei.Mo(),
                2 => caa.eei.MP(),
                3 => caa.eei.Mp(),
                4 => caa.eei.MQ(),
                5 => caa.eei.Mq(),
                10 or 11 => caa.eei.MR() + (world.tuning.stakes ? caa.eei.E()
                    : caa.eei.Mr() + ControlBindings.Hint(GameAction.AimLock) + caa.eei.Hc()),
                8 or 9 => caa.eei.MS(),
                _ => caa.eei.Ms(),
            };
        }

        string ActivityName()
        {
            // The checks run in priority order and the first true one wins. So onboarding outranks
            // first steps, and a duel or arena is named before the general Active trial check.
            if (world.GetComponent<Onboarding>().Active) return caa.eei.Jv();
            // Assumes world carries both an Onboarding and a FirstSteps component.
            if (world.GetComponent<FirstSteps>().Active) return world.GetComponent<FirstSteps>().CourseTitle;
            if (world.Trials.Duel) return caa.eei.MV();
            if (world.Trials.Arena) return caa.eei.Mu();
            // DisciplineTitles and TrialChamber.Tiers are indexed directly by the trial's Kind and
            // Tier, so both must be inside those arrays' bounds.
            if (world.Trials.Active) return DisciplineTitles[(int)world.Trials.Kind] + caa.eei.MU() + TrialChamber.Tiers[world.Trials.Tier];
            if (world.Trials.FreePlay) return caa.eei.Mt();
            return caa.eei.MT();
        }

        // ------------------------------------------------------------- navigation

        /// <summary>Path context for the hall header: the pages behind the current one, root first.</summary>
        string Breadcrumb()
        {
            // While matchmaking on the Room page, one fixed text replaces the trail.
            if (Page == MenuPage.Room && (PartyService.Instance?.MatchmakingActive ?? false))
                return caa.eei.Mv();
            var parts = new System.Collections.Generic.List<string>();
            // The array is walked from its last element to its first, which yields the root-first
            // order. Machine and Pause entries never appear.
            var trail = history.ToArray();
            for (int i = trail.Length - 1; i >= 0; i--)
                if (trail[i].page != MenuPage.Machine && trail[i].page != MenuPage.Pause) parts.Add(PageName(trail[i].page));
            // Culture-invariant upper-casing keeps the result the same in every locale. An empty
            // history gives an empty string, and LayoutPage then hides the breadcrumb.
            return string.Join(caa.eei.MW(), parts).ToUpperInvariant();
        }

        // -------------------------------------------- the heat control, sided

        // Solo play writes FreePlayOptions; in a shared room the change goes through OnlineRoom.
        void HeatChoice()
        {
            // The row is left out when there is no Ember, or when heat is zero or below and
            // StakesHeat is off. Choice gets a reader for the current on/off text and a handler
            // that flips the value.
            if (world.Ember == null || (world.Ember.Heat <= 0f && !world.tuning.StakesHeat)) return;
            Choice(caa.eei.Mw(), caa.eei.MX(),
                () => (world.Trials.SharedCommons ? world.Trials.PracticeHeat : FreePlayOptions.ContactHeat) ? caa.eei.adV() : caa.eei.adu(),
                _ =>
                {
                    // In a shared room the flipped heat is sent with the unchanged energy flag, so
                    // the other option keeps its value. The local state is not written here.
                    if (world.Trials.SharedCommons)
                        OnlineRoom.Instance.SetCommonsOptions(!world.Trials.PracticeHeat, world.Trials.PracticeInfiniteEnergy);
                    else FreePlayOptions.ContactHeat = !FreePlayOptions.ContactHeat;
                });
        }

        /// <summary>
        /// Works like HeatChoice but has no guard, so the row is always offered.
        /// </summary>
        void InfiniteEnergyChoice()
        {
            Choice(caa.eei.Mx(), caa.eei.MY(),
                () => (world.Trials.SharedCommons ? world.Trials.PracticeInfiniteEnergy : FreePlayOptions.InfiniteEnergy) ? caa.eei.adV() : caa.eei.adu(),
                _ =>
                {
                    // The current heat flag is passed through unchanged beside the flipped energy
                    // flag.
                    if (world.Trials.SharedCommons)
                        OnlineRoom.Instance.SetCommonsOptions(world.Trials.PracticeHeat, !world.Trials.PracticeInfiniteEnergy);
                    else
                    {
                        // In solo play the static option flips in place.
                        FreePlayOptions.InfiniteEnergy = !FreePlayOptions.InfiniteEnergy;
                        // Switching it on refills concentration at once when the trial permits
                        // free-play options. Switching it off does nothing more.
                        if (FreePlayOptions.InfiniteEnergy && world.Trials.CanUseFreePlayOptions) world.Ember.RestoreConcentration();
                    }
                });
        }

        /// <summary>
        /// Pages without an arm fall back to the enum member's name. SoundTuning and PhysicsValues
        /// share the same text.
        /// </summary>
        static string PageName(MenuPage page) => page switch
        {
            MenuPage.SkyLeaderboard => caa.eei.My(),
            MenuPage.MmrHistory => caa.eei.MZ(),
            MenuPage.InputOverlay => caa.eei.kZ(),
            MenuPage.PlayerOverview => caa.eei.iS(),
            MenuPage.AdminUtilities => caa.eei.iU(),
            MenuPage.GrimoireEntry => caa.eei.Mz(),
            MenuPage.ReplayExport => caa.eei.mA(),
            MenuPage.SoundReview => caa.eei.ma(),
            MenuPage.SoundMixer => caa.eei.kh(),
            MenuPage.SoundSlot => caa.eei.mB(),
            MenuPage.SoundGroup => caa.eei.mb(),
            MenuPage.SoundTuning => caa.eei.mC(),
            MenuPage.CameraTuning => caa.eei.EG(),
            MenuPage.CourtSecrets => caa.eei.mc(),
            MenuPage.CourtGoalsPage => caa.eei.mD(),
            MenuPage.Training => caa.eei.im(),
            MenuPage.TrainingLessons => caa.eei.iq(),
            MenuPage.TrialRanks => caa.eei.md(),
            MenuPage.TrialHistory => caa.eei.Kn(),
            MenuPage.TrialBestRuns => caa.eei.KH(),
            MenuPage.ReplayFilters => caa.eei.mE(),
            MenuPage.TrialLeaderboard => caa.eei.me(),
            MenuPage.FreePlay => caa.eei.ip(),
            MenuPage.PhysicsValues => caa.eei.mC(),
            MenuPage.SettingsHistory => caa.eei.iT(),
            MenuPage.RulesetPicker => caa.eei.Jb(),
            MenuPage.Physics => caa.eei.ki(),
            MenuPage.PracticeStats => caa.eei.kl(),
            MenuPage.Guide => caa.eei.iR(),
            MenuPage.DuelSetup => caa.eei.io(),
            MenuPage.Online => caa.eei.iO(),
            MenuPage.CreateRoom => caa.eei.mF(),
            MenuPage.JoinRoom => caa.eei.mf(),
            MenuPage.Watch => caa.eei.iP(),
            MenuPage.WatchCode => caa.eei.mG(),
            MenuPage.Display => caa.eei.Kr(),
            MenuPage.Account => caa.eei.e(),
            MenuPage.AccountLogIn => caa.eei.H(),
            MenuPage.AccountCreate => caa.eei.g(),
            MenuPage.AccountRecovery => caa.eei.G(),
            MenuPage.AccountEmail => caa.eei.f(),
            MenuPage.Oddments => caa.eei.Jj(),
            MenuPage.Career => caa.eei.mg(),
            MenuPage.ReplayLibrary => caa.eei.mH(),
            MenuPage.ManageReplays => caa.eei.mh(),
            MenuPage.ReplayRestore => caa.eei.mI(),
            MenuPage.Leaderboard => caa.eei.mi(),
            MenuPage.Friends => caa.eei.mJ(),
            MenuPage.AddFriend => caa.eei.mj(),
            MenuPage.Grimoire => caa.eei.mK(),
            MenuPage.ConnectionLine => caa.eei.mk(),
            MenuPage.Privacy => caa.eei.KV(),
            MenuPage.Journey => caa.eei.mL(),
            MenuPage.PracticeYard => caa.eei.Jv(),
            MenuPage.YardReady => caa.eei.ml(),
            MenuPage.YardComplete => caa.eei.jc(),
            MenuPage.Welcome => caa.eei.mM(),
            _ => page.ToString(),
        };

        // ---------------------------------------------------------------- layout

        void LayoutPage()
        {
            // Home and every other page differ in most of the steps below, so the flag is computed
            // once.
            bool home = Page == MenuPage.Home;
            // This strip is hidden on Home and also while the PlayFab sign-in is still resolving.
            panel.Find(caa.eei.mm()).gameObject.SetActive(!home && !PlayFabAccount.Instance.ResolvingSignIn);
            ((RectTransform)panel.Find(caa.eei.mN())).sizeDelta = new Vector2(600, 900);
            // The header pieces show only off Home. Subtitle and breadcrumb also need non-empty
            // text, which must be set before this call.
            heading.gameObject.SetActive(!home);
            subtitle.gameObject.SetActive(!home && !string.IsNullOrEmpty(subtitle.text));
            breadcrumb.gameObject.SetActive(!home && !string.IsNullOrEmpty(breadcrumb.text));
            panel.Find(caa.eei.mn()).gameObject.SetActive(!home);
            panel.Find(caa.eei.mO()).gameObject.SetActive(home);
            // Home shows the wordmark large; other pages keep it small in the corner.
            var wordmark = panel.Find(caa.eei.mo()).GetComponent<Text>();
            // Home: 58-point text at (161, -63) in a 96-high box. Elsewhere: 18-point at (72, -28)
            // in a 30-high box.
            wordmark.fontSize = home ? 58 : 18;
            wordmark.rectTransform.anchoredPosition = new Vector2(home ? 161f : 72f, home ? -63f : -28f);
            wordmark.rectTransform.sizeDelta = new Vector2(650, home ? 96 : 30);
            ((RectTransform)panel.Find(caa.eei.mn())).anchoredPosition = new Vector2(72, -72);
            ((RectTransform)panel.Find(caa.eei.mn())).sizeDelta = new Vector2(MenuRowWidth, 2);
            breadcrumb.rectTransform.anchoredPosition = new Vector2(72, -86);
            heading.rectTransform.anchoredPosition = new Vector2(70f, -116f);
            // A visible account notice gets a larger, paper-coloured subtitle shifted to x 88 and
            // narrowed to 634.
            subtitle.fontSize = AccountNoticeVisible ? 20 : 17;
            subtitle.color = AccountNoticeVisible ? Paper : Muted;
            subtitle.rectTransform.anchoredPosition = new Vector2(AccountNoticeVisible ? 88f : 72f, -181f);
            subtitle.rectTransform.sizeDelta = new Vector2(
                AccountNoticeVisible ? 634f : (WideMenuFields ? 666f : MenuRowWidth), 50f);
            // Forces a rebuild so preferredHeight measures the subtitle at the width and font size
            // set just above.
            Canvas.ForceUpdateCanvases();
            // At least 50, else the rounded-up text height plus 12. A preferred height of 61.3
            // gives 62 + 12 = 74.
            float additionalGap = Mathf.Max(50f, Mathf.Ceil(subtitle.preferredHeight) + 12f);
            subtitle.rectTransform.sizeDelta = new Vector2(
                subtitle.rectTransform.sizeDelta.x, additionalGap);
            // The account notice is laid out with the same gap, so it lines up with the subtitle.
            LayoutAccountNotice(additionalGap);
            // With that gap of 74 and a visible subtitle, top = max(250, 181 + 74 + 20) = 275. A
            // hidden subtitle uses MenuListTop instead.
            float top = subtitle.gameObject.activeSelf
                ? Mathf.Max(250f, 181f + additionalGap + 20f) : MenuListTop;
            // The list fills down to y 800, so top 275 leaves 525 units of rows.
            float rows = 800f - top;
            scroll.viewport.anchoredPosition = new Vector2(72, -top);
            // The scrollbar below uses the same wide/narrow choice, and in both cases sits 59
            // units past the viewport width: 749 = 690 + 59, and MenuRowWidth + 83 = (MenuRowWidth
            // + 24) + 59.
            scroll.viewport.sizeDelta = new Vector2(WideMenuFields ? 690 : MenuRowWidth + 24f, rows);
            var slot = (RectTransform)scroll.verticalScrollbar.transform;
            slot.anchoredPosition = new Vector2(WideMenuFields ? 749 : MenuRowWidth + 83, -top);
            // The bar shares the viewport's top and height, so it tracks the whole list.
            slot.sizeDelta = new Vector2(3, rows);
            counter.rectTransform.anchoredPosition = new Vector2(WideMenuFields ? 620 : 370, -811);
            // Off Home, the footer starts at 176, clear of the Back button that spans x 70 to 155.
            footer.rectTransform.anchoredPosition = new Vector2(home ? 72 : 176, -842);
            // Runs last, so the card is shown or hidden from the same home flag.
            UpdateHomeGoalCard(home);
        }

        void UpdateHomeGoalCard(bool home)
        {
            // The card is built on first use. Unity's bool conversion is false for a missing or
            // destroyed object, so a destroyed card is built again.
            if (!homeGoalCard)
            {
                homeGoalCard = Rect(caa.eei.mP(), panel, 0, 0, 480, 112);
                // Anchor and pivot both sit at the bottom-right corner, so the position is an
                // offset 58 units in from the right edge and up from the bottom.
                homeGoalCard.anchorMin = homeGoalCard.anchorMax = new Vector2(1, 0);
                homeGoalCard.pivot = new Vector2(1, 0);
                homeGoalCard.anchoredPosition = new Vector2(-58, SkinRowHeight);
                MenuArt.Panel(homeGoalCard, MenuArt.Surface);
                homeGoalKicker = Label(homeGoalCard, caa.eei.E(), 22, 14, 440, 20, 13, MenuArt.Gold, true);
                homeGoalName = Label(homeGoalCard, caa.eei.E(), 22, 36, 440, 34, 24, MenuArt.Text, true);
                homeGoalHow = Label(homeGoalCard, caa.eei.E(), 22, 70, 440, 36, 14, MenuArt.Muted);
            }
            // The next goal is fetched before the home check, so it is looked up even when the
            // card stays hidden.
            var preview = CourtGoals.NextAnywhere();
            bool partied = PartyService.Instance != null && PartyService.Instance.InParty;
            // Replaces the initial SkinRowHeight offset each call: 116 above the bottom in a
            // party, 60 otherwise.
            homeGoalCard.anchoredPosition = new Vector2(-58, partied ? 116 : 60);
            // Off Home the texts are left as they were. While sign-in resolves the card is hidden
            // but its text still updates.
            homeGoalCard.gameObject.SetActive(home && !PlayFabAccount.Instance.ResolvingSignIn);
            if (!home) return;
            // With no next goal, three fixed texts fill the card.
            if (preview == null)
            {
                homeGoalKicker.text = caa.eei.mQ();
                homeGoalName.text = caa.eei.mq();
                homeGoalHow.text = caa.eei.mR();
                return;
            }
            // Item1 names the arena, upper-cased after a prefix. Item2 is the goal, shown as a
            // name and as how to reach it.
            homeGoalKicker.text = caa.eei.mp() + ArenaFields.Name(preview.Value.Item1).ToUpperInvariant();
            homeGoalName.text = CourtGoalText.Name(preview.Value.Item2);
            homeGoalHow.text = CourtGoalText.How(preview.Value.Item2);
        }

        // ================================================================= build

        void EnsureSurface()
        {
            // A non-null Canvas means the surface is already built, so repeat calls do nothing.
            if (Canvas != null) return;

            font = Resources.Load<Font>(caa.eei.mr());
            boldFont = Resources.Load<Font>(caa.eei.mS());
            // Only the regular font falls back to a built-in one. boldFont stays null if it fails
            // to load.
            if (font == null) font = Resources.GetBuiltinResource<Font>(caa.eei.ms());

            var go = new GameObject(caa.eei.mT(), typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            Canvas = go.GetComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay at sorting order 100 draws above overlay canvases with lower
            // orders.
            Canvas.sortingOrder = 100;

            var scaler = go.GetComponent<CanvasScaler>();
            // Scales to a 1600×900 reference in Expand mode, so the whole 1600×900 panel below
            // stays on screen at any aspect ratio.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

            // The menu brings its own EventSystem, wired to the Input System UI module with its
            // default UI actions.
            var es = new GameObject(caa.eei.mt(), typeof(EventSystem), typeof(InputSystemUIInputModule));
            es.transform.SetParent(go.transform, false);
            es.GetComponent<EventSystem>().sendNavigationEvents = false; // focus travels by hand, not by pad
            es.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();

            // Everything visible hangs under this stretched surface, so one SetActive call shows
            // or hides the whole menu.
            surface = new GameObject(caa.eei.mU(), typeof(RectTransform), typeof(CanvasGroup));
            surface.transform.SetParent(go.transform, false);
            Stretch((RectTransform)surface.transform);
            illustratedBackdrop = MenuArt.Backdrop(surface.transform, caa.eei.mu());

            // A full-surface, invisible hit target behind the panel.
            var dismiss = Rect(caa.eei.mV(), surface.transform, 0, 0, 0, 0);
            Stretch(dismiss);
            // A clear Image still takes raycasts, so pointer hits that miss the panel land here.
            dismiss.gameObject.AddComponent<Image>().color = Color.clear;

            // ---- the panel, centred on the screen
            panel = Rect(caa.eei.mv(), surface.transform, 0, 0, 1600, 900);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;

            var veil = Rect(caa.eei.mN(), panel, 0, 0, 600, 900);
            // The veil gradient is decoration only and must not block clicks.
            veil.gameObject.AddComponent<MenuGradient>().raycastTarget = false;

            // The bottom strip that LayoutPage hides on Home and during sign-in.
            MenuArt.Panel(Rect(caa.eei.mm(), panel, 48, 828, 1490, SkinRowHeight), MenuArt.Surface)
                .raycastTarget = false;
            // The corner mark, tinted gold.
            var sigil = Rect(caa.eei.mO(), panel, 68, 55, 76, 88)
                .gameObject.AddComponent<EmberSigil>();
            sigil.color = Gold;
            sigil.raycastTarget = false;
            // Wordmark; LayoutPage resizes it per page.
            Label(panel, caa.eei.mo(), 161, 43, 650, 96, 58, Paper, true);
            // The thin gold rule under the wordmark, which LayoutPage re-places and resizes to
            // MenuRowWidth.
            var lead = Rect(caa.eei.mn(), panel, 72, 185, 648, 2)
                       .gameObject.AddComponent<Image>();
            lead.color = new Color(Gold.r, Gold.g, Gold.b, .35f);
            lead.raycastTarget = false;
            breadcrumb = Label(panel, caa.eei.E(), 72, 203, 730, 24, 13, Teal, true);
            heading = Label(panel, caa.eei.E(), 70, 244, 775, 62, 43, Paper, true);
            subtitle = Label(panel, caa.eei.E(), 72, 311, 715, 50, 17, Muted);

            // The row list: a masked, vertically scrolling column.
            var listViewport = Rect(caa.eei.mW(), panel, 72, 386, 690, 414);
            // RectMask2D clips rows to the viewport. The almost transparent Image gives the
            // ScrollRect a surface that receives drag and wheel input.
            listViewport.gameObject.AddComponent<RectMask2D>();
            listViewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .001f); // input catcher, invisible
            scroll = listViewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement without inertia stops the list exactly at its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 36;
            scroll.inertia = false;
            content = Rect(caa.eei.hk(), listViewport, 0, 0, 666, 0);
            // Content is pinned to the top and stretched across, and the -24 width makes it 24
            // units narrower than the viewport.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.sizeDelta = new Vector2(-24, 0);
            scroll.content = content;
            scroll.viewport = listViewport;
            // A thin slot with a gold thumb as the list's scrollbar.
            var slot = Rect(caa.eei.mw(), panel, 749, 386, 3, 414);
            slot.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, .10f);
            // The thumb Image is both the scrollbar's handle and its target graphic.
            var thumb = Rect(caa.eei.By(), slot, 0, 0, 3, 40)
                        .gameObject.AddComponent<Image>();
            thumb.color = new Color(Gold.r, Gold.g, Gold.b, .6f);
            Stretch(thumb.rectTransform);
            var bar = slot.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = thumb.rectTransform;
            bar.targetGraphic = thumb;
            bar.direction = Scrollbar.Direction.BottomToTop;
            // Navigation None keeps the scrollbar out of control-to-control focus movement.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            scroll.verticalScrollbar = bar;
            // AutoHide shows the bar only when the content is taller than the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // ---- the detail panel: what the focused item does
            detail = Rect(caa.eei.mX(), panel, 884, 479, 628, 321);
            MenuArt.Panel(detail, MenuArt.Surface).raycastTarget = false;
            var detailRule = Rect(caa.eei.mx(), detail, 0, 0, 3, 321).gameObject.AddComponent<Image>();
            detailRule.color = Gold;
            MenuArt.Frame(detail, 0.22f);
            detailRule.raycastTarget = false;
            detailTag = Label(detail, caa.eei.E(), 30, 24, 567, 30, 13, Teal, true);
            detailTitle = Label(detail, caa.eei.E(), 29, 63, 567, 52, 32, Paper, true);

            // The detail body scrolls inside its own masked viewport.
            var bodyViewport = Rect(caa.eei.mY(), detail, 30, 125, 562, 179);
            bodyViewport.gameObject.AddComponent<RectMask2D>();
            bodyViewport.gameObject.AddComponent<Image>().color = Color.clear;
            // The detail body scrolls separately from the row list, with its own clamp and
            // sensitivity.
            detailScroll = bodyViewport.gameObject.AddComponent<ScrollRect>();
            detailScroll.horizontal = false;
            detailScroll.inertia = false;
            detailScroll.movementType = ScrollRect.MovementType.Clamped;
            detailScroll.scrollSensitivity = 40;
            // The body label is also the scroll content, so its rect is what the viewport scrolls.
            detailBody = Label(bodyViewport, caa.eei.E(), 0, 0, 562, 179, 19, Paper);
            detailBody.lineSpacing = 1.18f;
            detailScroll.content = detailBody.rectTransform;
            detailScroll.viewport = bodyViewport;

            // The hint label under the detail body.
            detailScrollHint = Label(detail, caa.eei.my(), 30, 0, 562, 28, 14, Muted);
            footer = Label(panel, caa.eei.E(), 72, 842, 1020, 32, 15, Muted);
            counter = Label(panel, caa.eei.E(), 620, 811, 112, 22, 12, Muted, false, TextAnchor.MiddleRight);
            liveNotice = Label(panel, caa.eei.E(), 1020, 842, 492, 32, 14, Gold, false, TextAnchor.MiddleRight);

            // Back is a real button in the footer and joins the footer's focus group.
            var backButton = Button(Rect(caa.eei.mZ(), panel, 70, 842, 85, 32), caa.eei.ck(), () => Back(), 15);
            backButton.GetComponent<Image>().color = MenuArt.Inset;
            backButton.name = caa.eei.mz();
            footerFocus.Add(backButton);
            // Focusing any footer control marks the footer as selected and refreshes every row, so
            // the list's highlight follows the change.
            footerFocus.OnFocused = control =>
            {
                footerSelected = true;
                for (int j = 0; j < rows.Count; j++) RefreshRow(j);
            };

            // The footer starts at x 176, after the Back button, which matches LayoutPage's value
            // for pages other than Home.
            footer.rectTransform.anchoredPosition = new Vector2(176, -842);
            footer.rectTransform.sizeDelta = new Vector2(800, 32);
            // The surface starts hidden.
            surface.SetActive(false);

        }
    }
}
