using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        private void BuildRow(Row row, int index)
        {
            bool home = Page == MenuPage.Home;
            bool field = row.bindingAction.HasValue || InlineAccountField(row);
            float width = field ? 666f : MenuRowWidth;
            bool formLabel = !field && row.value != null && row.read == null && !row.inlineChoice;
            if (!string.IsNullOrEmpty(row.section))
            {
                Label(content, row.section.ToUpperInvariant(), 22f, row.top - 28f, width - WardrobeTabHeight, 24f,
                    13, Teal, true);
            }

            RectTransform rect = Rect($"Row {index}:{row.title}", content, 0f, row.top, width, RowHeight);
            row.background = MenuArt.Panel(rect, Color.clear, false);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = row.background;
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() =>
            {
                if (!DialogOpen)
                {
                    Focus(index);
                }

                Activate(index);
            });
            MenuPointer pointer = rect.gameObject.AddComponent<MenuPointer>();
            pointer.menu = this;
            pointer.row = index;
            row.accent = Rect("Accent", rect, 0f, 0f, 4f, RowHeight).gameObject.AddComponent<Image>();
            row.accent.raycastTarget = false;
            float labelWidth = formLabel ? width - WardrobeTabHeight : row.read != null ? width - 160f :
                row.inlineChoice ? width - 170f : row.value == null ? width - 91f : 344f;
            row.label = Label(rect, row.title, 22f,
                formLabel ? 3f : row.read != null ? 1f : 0f, labelWidth,
                formLabel ? 28f : row.read != null ? 35f : RowHeight,
                row.value == null || row.inlineChoice ? 25 : row.read != null ? 17 : 20,
                Paper, true, TextAnchor.MiddleLeft);
            if (row.unreadCount > 0)
            {
                RectTransform unreadPanel = Rect("Unread count", rect, 0f, (RowHeight - 32f) * 0.5f, 32f, 32f);
                MenuArt.Panel(unreadPanel, MenuArt.FocusGold, false).raycastTarget = false;
                Text unreadText = Label(unreadPanel, row.unreadCount.ToString(), 0f, 0f, 32f, 32f,
                    20, MenuArt.Text, true, TextAnchor.MiddleCenter);
                float badgeWidth = Mathf.Max(32f, unreadText.preferredWidth + CollectionGap);
                float labelRoom = labelWidth - badgeWidth - WatchResultSeconds;
                float textWidth = Mathf.Min(Mathf.Ceil(row.label.preferredWidth) + 2f, labelRoom);
                row.label.rectTransform.sizeDelta = new Vector2(labelRoom,
                    row.label.rectTransform.sizeDelta.y);
                unreadPanel.anchoredPosition = new Vector2(22f + textWidth + WatchResultSeconds, unreadPanel.anchoredPosition.y);
                unreadPanel.sizeDelta = new Vector2(badgeWidth, 32f);
                unreadText.rectTransform.sizeDelta = unreadPanel.sizeDelta;
            }
            row.shown = Label(rect, row.value != null ? row.value() : row.locked ? Strings.Text(S.uiKey379, S.uiFallback725) : Strings.Text(S.uiKey599, S.uiFallback1035),
                formLabel ? 22f : row.read != null ? width - 155f :
                    row.inlineChoice ? width - 150f : row.value != null ? 369f : width - WardrobeTabsY,
                formLabel ? 31f : row.read != null ? 1f : 0f,
                formLabel ? width - WardrobeTabHeight : row.read != null ? 133f :
                    row.inlineChoice ? 128f : row.value != null ? 270f : 28f,
                formLabel ? 28f : row.read != null ? 35f : RowHeight, formLabel ? 18 : 19, Gold, false,
                formLabel ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
            row.shown.gameObject.SetActive(!home && (row.action != null || row.value != null || row.locked));
            if (home && row.title == Strings.Text(S.uiKey270, S.uiFallback673))
            {
                BuildShopFlair(row, rect);
            }

            if (row.inlineChoice && !row.locked)
            {
                row.shown.raycastTarget = true;
                Button valueButton = row.shown.gameObject.AddComponent<Button>();
                valueButton.targetGraphic = row.shown;
                valueButton.transition = Selectable.Transition.None;
                valueButton.navigation = new Navigation { mode = Navigation.Mode.None };
                valueButton.onClick.AddListener(() =>
                {
                    MenuSounds.Confirm();
                    ApplyInline(Selection);
                    UpdateDetail();
                    UpdateFooter();
                    ReflowScroll();
                });
            }
            if (!home && row.value != null && !formLabel && !row.bindingAction.HasValue)
            {
                row.valueBacking = MenuArt.Panel(Rect("Value selection", rect, 0f, 0f, 0f, 0f),
                    MenuArt.Surface, false);
                row.valueBacking.raycastTarget = false;
                row.valueBacking.transform.SetSiblingIndex(row.shown.transform.GetSiblingIndex());
            }
            if (CodeForm && index == 0)
            {
                row.shown.gameObject.SetActive(false);
                row.label.gameObject.SetActive(false);
            }
            if (row.bindingAction.HasValue)
            {
                BuildBindingCells(row, rect, index);
            }
            if (InlineAccountField(row))
            {
                BuildAccountField(row, rect);
            }
            if (AccountPage && (accountWorking || PlayFabAccount.Instance.Busy))
            {
                row.locked = true;
            }
            if (row.read == null)
            {
                return;
            }
            float barWidth = width - 50f;
            RectTransform barRect = Rect("Value bar row", rect, 24f, 38f, barWidth, WardrobeRefreshAfterSeconds);
            barRect.gameObject.AddComponent<Image>().color = Color.clear;
            Graphic track = Rect("Value bar track", barRect, 0f, 8f, barWidth, 3f)
                .gameObject.AddComponent<Image>();
            track.color = MenuArt.Line;
            track.raycastTarget = false;
            RectTransform fillRect = Rect("Value bar fill area", barRect, 0f, 8f, barWidth, 3f);
            Image fill = Rect("Value bar fill", fillRect, 0f, 0f, barWidth, 3f)
                .gameObject.AddComponent<Image>();
            fill.color = Gold;
            fill.raycastTarget = false;
            Stretch(fill.rectTransform);
            RectTransform handleRect = Rect("Value bar handle", barRect, 0f, 10f, barWidth, 0f);
            Graphic handle = Rect("Value bar handle visual", handleRect, 0f, 2f, 9f, CollectionGap)
                .gameObject.AddComponent<Image>();
            handle.color = Paper;
            handle.rectTransform.anchorMin = handle.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            handle.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            handle.rectTransform.anchoredPosition = Vector2.zero;
            Slider slider = barRect.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = row.min;
            slider.maxValue = row.max;
            slider.SetValueWithoutNotify(row.read());
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            slider.onValueChanged.AddListener(value =>
            {
                if (!row.locked)
                {
                    row.write?.Invoke(value);
                    row.label.text = row.title;
                    row.shown.text = row.value();
                }
            });
            row.slider = slider;
        }

        private void RefreshRow(int i)
        {
            Row row = rows[i];
            if (row.background == null)
            {
                return;
            }

            if (row.unavailable != null)
            {
                row.locked = row.unavailable();
            }
            bool selected = !DialogOpen && !footerSelected && Selection == i;
            bool field = InlineAccountField(row) || (CodeForm && i == 0);
            if (row.shopFlair != null)
            {
                row.shopFlair.Focused = selected;
            }
            row.background.color = (CodeForm && i == 0) ? MenuArt.Inset :
                selected ? (row.locked || field ? MenuArt.Inset : MenuArt.Primary) : Color.clear;
            row.accent.color = Color.clear;
            row.label.color = row.locked ? Muted : selected && !field ? MenuArt.Surface : Paper;
            row.shown.color = row.locked ? Muted : selected ? MenuArt.Surface : Teal;
            row.shown.text = row.value != null ? row.value() : row.locked ? Strings.Text(S.uiKey379, S.uiFallback725) : Strings.Text(S.uiKey599, S.uiFallback1035);
            if (row.valueBacking != null)
            {
                row.valueBacking.gameObject.SetActive(!selected && row.shown.gameObject.activeSelf);
                RectTransform valueRect = row.shown.rectTransform;
                float chipWidth = Mathf.Min(valueRect.sizeDelta.x, row.shown.preferredWidth) + CollectionGap;
                float chipHeight = Mathf.Min(valueRect.sizeDelta.y, row.shown.preferredHeight + 8f);
                row.valueBacking.rectTransform.sizeDelta = new Vector2(chipWidth, chipHeight);
                row.valueBacking.rectTransform.anchoredPosition = valueRect.anchoredPosition +
                    new Vector2(valueRect.sizeDelta.x - chipWidth + 8f, -(valueRect.sizeDelta.y - chipHeight) * 0.5f);
            }
            if (row.slider != null)
            {
                row.slider.interactable = !row.locked;
                row.slider.SetValueWithoutNotify(row.read());
            }
            RefreshBindingCells(row, selected);
        }

        private void UpdateDetail()
        {
            RefreshInputDiagram();
            if (rows.Count == 0)
            {
                detail.gameObject.SetActive(false);
                counter.gameObject.SetActive(false);
                return;
            }
            Row row = rows[Selection];
            detail.gameObject.SetActive(Page != MenuPage.Home && Page != MenuPage.Pause && !AccountPage &&
                                        !string.IsNullOrEmpty(row.description));
            detailTag.text = row.tag;
            detailTitle.text = row.title;
            detailBody.text = row.description;
            if (Page == MenuPage.Bindings)
            {
                subtitle.text = Strings.Text(S.uiKey430, S.uiFallback765) + (bindingPad ? Strings.Text(S.uiKey505, S.uiFallback865) : Strings.Text(S.uiKey17, S.priceFallback010)) + Strings.Text(S.uiKey276, S.uiFallback692);
                if (row.bindingAction.HasValue)
                {
                    detailTitle.text += bindingPad ? Strings.Text(S.uiKey61, S.uiFallback1738) : Strings.Text(S.uiKey546, S.uiFallback972);
                }
            }
            if (Page == MenuPage.Career)
            {
                ShowCareerCard(Selection);
            }
            counter.text = (Selection + 1) + Strings.Text(S.uiKey268, S.uiFallback670) + rows.Count;
            counter.gameObject.SetActive(Page != MenuPage.Home && content.sizeDelta.y > scroll.viewport.sizeDelta.y);

            if (Page == MenuPage.Results)
            {
                TrialChamber trials = world.Trials;
                detailTag.text = trials.Passed ? Strings.Text(S.uiKey572, S.uiFallback953) : Strings.Text(S.uiKey604, S.uiFallback1042);
                detailTitle.text = (trials.Kind == TrialKind.Ward && trials.Score <= 0f && trials.LiveDistance > 0f) ?
                    trials.LiveDistance.ToString(Strings.P2) + Strings.Text(S.uiKey504, S.uiFallback864) : trials.FormatScore(trials.Current, trials.Score);
                detailBody.text = trials.ResultMessage + Strings.Text(S.uiKey446, S.uiFallback781) + CurrentTrialVersion +
                                  Strings.Text(S.uiKey388, S.uiFallback738) + trials.FormatScore(trials.Current, trials.Best(trials.Current));
                shownTrialNotice = TrialLeaderboards.Notice;
                if (!string.IsNullOrEmpty(shownTrialNotice))
                {
                    detailBody.text += Strings.Text(S.uiKey451, S.uiFallback787) + shownTrialNotice;
                }
            }

            bool tag = !string.IsNullOrEmpty(detailTag.text);
            detailTag.gameObject.SetActive(tag);
            detailTitle.fontSize = 27;
            detailTitle.rectTransform.anchoredPosition = new Vector2(29f, tag ? -63f : -24f);
            float viewportTop = tag ? 118f : 79f;
            detailScroll.viewport.anchoredPosition = new Vector2(30f, -viewportTop);
            TextGenerationSettings measure = detailBody.GetGenerationSettings(new Vector2(562f, 0f));
            measure.scaleFactor = 1f;
            float contentHeight = Mathf.Ceil(detailBody.cachedTextGeneratorForLayout.GetPreferredHeight(detailBody.text, measure)) +
                                  detailBody.fontSize * detailBody.lineSpacing;
            float desired = viewportTop + contentHeight + 28f;
            float minimum = 164f;
            float limit = Page == MenuPage.Bindings || Page == MenuPage.InputOverlay ? 264f : 600f;
            float panelHeight = Mathf.Clamp(desired, minimum, limit);
            bool scrolls = viewportTop + contentHeight + 28f > panelHeight;
            detailScrollHint.gameObject.SetActive(scrolls);
            detailScrollHint.rectTransform.anchoredPosition = new Vector2(30f, -(panelHeight - 36f));
            detailScroll.viewport.sizeDelta = new Vector2(562f, panelHeight - viewportTop - (scrolls ? 48f : 24f));
            detailBody.rectTransform.anchoredPosition = Vector2.zero;
            detailScroll.verticalNormalizedPosition = 1f;
            detail.sizeDelta = new Vector2(628f, panelHeight);
            detail.anchoredPosition = new Vector2(884f, -(800f - panelHeight));
            detailBody.rectTransform.sizeDelta = new Vector2(562f, Mathf.Max(contentHeight,
                detailScroll.viewport.sizeDelta.y));
            RectTransform rail = (RectTransform)detail.Find("Left accent");
            rail.sizeDelta = new Vector2(3f, panelHeight);
        }

        private void UpdateFooter()
        {
            UpdateSettingsTryButton();
            bool selectable = rows.Count > 0 && rows[Selection].change != null && !rows[Selection].locked;
            if (footer.GetComponent<MenuPromptStrip>() == null)
            {
                footer.gameObject.AddComponent<MenuPromptStrip>();
            }
            footer.text = Strings.Text(S.uiKey444, S.uiFallback779) + (selectable ? Strings.Text(S.uiKey547, S.uiFallback973) :
                Strings.Text(S.uiKey34, S.priceFallback006));
            if (Page == MenuPage.Home && HomeNoticesShown)
            {
                footer.text += Strings.Text(S.uiKey449, S.uiFallback786) + (footerSelected ? Strings.Text(S.uiKey574, S.uiFallback954) :
                    Strings.Text(S.uiKey34, S.priceFallback006));
            }
            if (Page == MenuPage.Bindings && rows.Count > Selection && rows[Selection].bindingAction.HasValue)
            {
                footer.text = Strings.Text(S.uiKey493, S.uiFallback830);
            }
            if (Page != MenuPage.Home && Page != MenuPage.Journey && (!AccountRequired || Page != MenuPage.Account))
            {
                footer.text += Strings.Text(S.uiKey574, S.uiFallback954);
            }
            if (Page != MenuPage.Results)
            {
                liveNotice.text = Page == MenuPage.Home || AccountPage || !PlayerAccess.IsAdmin ? Strings.Text(S.uiKey34, S.priceFallback006) :
                    world.tuning.rulesetName.ToUpperInvariant() + Strings.Text(S.uiKey378, S.uiFallback724);
            }
            Transform advanced = panel.Find("Advanced accessibility");
            if (advanced != null)
            {
                advanced.gameObject.SetActive(Page != MenuPage.Home && Page != MenuPage.Journey && (!AccountRequired ||
                                                                                                   Page != MenuPage.Account));
            }
            if (PlayFabAccount.Instance.ResolvingSignIn)
            {
                footer.text = Strings.Text(S.uiKey34, S.priceFallback006);
                if (advanced != null)
                {
                    advanced.gameObject.SetActive(false);
                }
            }
        }

        public void OpenResults()
        {
            if (RequireAccount())
            {
                return;
            }
            EnsureSurface();
            RestoreCamera();
            IsOpen = true;
            surface.SetActive(true);
            if (replaySurface != null)
            {
                replaySurface.SetActive(false);
            }
            Page = MenuPage.Results;
            Selection = 0;
            history.Clear();
            BuildPage();
        }

        public void HidePresentation()
        {
            if (RequireAccount())
            {
                return;
            }
            careerRefreshed = false;
            IsOpen = false;
            if (surface != null)
            {
                surface.SetActive(false);
            }
            if (replaySurface != null)
            {
                replaySurface.SetActive(false);
            }
            blockedUntil = Time.frameCount + 1;
        }

        private void UpdateResultNotice()
        {
            liveNotice.text = Strings.Text(S.uiKey442, S.uiFallback777) + Mathf.CeilToInt(world.Trials.Presentation.ResultSecondsLeft) + Strings.Text(S.uiKey291, S.uiFallback704);
            if (shownTrialNotice != TrialLeaderboards.Notice)
            {
                UpdateDetail();
            }
        }

        private void UpdateReplay()
        {
            EnsureSurface();
            surface.SetActive(false);
            if (replaySurface == null)
            {
                replaySurface = new GameObject(Strings.Text(S.uiKey464, S.uiFallback797), typeof(RectTransform));
                replaySurface.transform.SetParent(Canvas.transform, false);
                Stretch((RectTransform)replaySurface.transform);
                RectTransform bar = Rect(Strings.Text(S.uiKey447, S.uiFallback784), replaySurface.transform, 0f, 0f, 0f, 72f);
                bar.anchorMin = Vector2.zero;
                bar.anchorMax = new Vector2(1f, 0f);
                bar.pivot = Vector2.zero;
                bar.anchoredPosition = Vector2.zero;
                bar.gameObject.AddComponent<Image>().color = MenuArt.Surface;
                Label(bar, Strings.Text(S.uiKey448, S.uiFallback785), ChipHeight, 15f, 520f, 42f, 21, Paper, true, TextAnchor.UpperLeft);
                RectTransform back = Rect(Strings.Text(S.uiKey450, S.uiFallback786), bar, 0f, 14f, 245f, WardrobeTabHeight);
                back.anchorMin = back.anchorMax = Vector2.one;
                back.pivot = Vector2.one;
                back.anchoredPosition = new Vector2(-40f, -14f);
                MenuPromptStrip returnPrompt = Button(back, Strings.Text(S.uiKey510, S.uiFallback879), () =>
                {
                    world.Trials.Presentation.ShowResults();
                }, 18).GetComponentInChildren<Text>().gameObject.AddComponent<MenuPromptStrip>();
                returnPrompt.Centered = true;
            }
            replaySurface.SetActive(true);
        }

        private Button Button(RectTransform rect, string text, Action click, int size)
        {
            Image panel = MenuArt.Panel(rect, MenuArt.Inset, false);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = panel;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() =>
            {
                click();
            });
            Label(rect, text, 0f, 0f, rect.sizeDelta.x, rect.sizeDelta.y, size, Paper, true, TextAnchor.MiddleCenter);
            return button;
        }

        private Text Label(Transform parent, string value, float x, float y, float width, float height, int size,
            Color color, bool bold = false, TextAnchor alignment = TextAnchor.UpperLeft)
        {
            Text label = Rect(value.Length > 0 ? value : Strings.Text(S.uiKey38, S.priceFallback009), parent, x, y, width, height).gameObject.AddComponent<Text>();
            label.font = bold && boldFont != null ? boldFont : font;
            label.fontSize = size;
            label.fontStyle = FontStyle.Normal;
            label.color = color;
            label.text = value;
            label.alignment = alignment;
            label.raycastTarget = false;
            label.supportRichText = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            return label;
        }

        private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            GameObject item = new GameObject(name, typeof(RectTransform));
            RectTransform rect = item.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
            return rect;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private void OnDestroy()
        {
            if (graphicsPrevious != null)
            {
                DisplayPreferences.Preview(graphicsPrevious);
            }
            CleanupShopTryOn();
            CleanupShop(false);
            CleanupCollection(false);
            if (cameraSaved)
            {
                RestoreCamera();
            }
            if (homeInventory != null)
            {
                homeInventory.Changed -= RefreshHomeCharacter;
            }
            RankedPlacement.Changed -= PlacementChanged;
        }
        private static bool OpenWhileRequired(MenuPage page)
        {
            return page == MenuPage.Welcome || page == MenuPage.Pause ||
                   page == MenuPage.Friends || page == MenuPage.AddFriend ||
                   page == MenuPage.Settings || IsAccountPage(page) || AncestorIs(page, MenuPage.Settings);
        }

        private static bool AncestorIs(MenuPage page, MenuPage ancestor)
        {
            for (int i = 0; i < 8; i++)
            {
                MenuPage? parent = Parent(page);
                if (!parent.HasValue)
                {
                    return false;
                }

                if (parent == ancestor)
                {
                    return true;
                }

                page = parent.Value;
            }

            return false;
        }

        private void TickTutorialGate()
        {
            if (shownGateVersion == TutorialGate.Version)
            {
                return;
            }

            shownGateVersion = TutorialGate.Version;
            if (!IsOpen || HasSession || AccountRequired || DialogOpen)
            {
                return;
            }

            if (TutorialGate.Required && !OpenWhileRequired(Page))
            {
                ShowRoot(MenuPage.Home);
                return;
            }

            if (Page == MenuPage.Home || Page == MenuPage.Welcome)
            {
                ShowRoot(MenuPage.Home);
            }
        }

        private void BuildWelcome(ref string title, ref string sub)
        {
            title = Strings.Text(S.uiKey487, S.uiFallback824);
            sub = Strings.Text(S.uiKey485, S.uiFallback821);
            int finished = Onboarding.ActsCompleted;
            bool resume = finished > 0 && finished < 3;
            Add(resume ? Strings.Text(S.uiKey486, S.uiFallback823) : Strings.Text(S.uiKey484, S.uiFallback820), Strings.Text(S.uiKey481, S.uiFallback814),
                StartTutorialFromWelcome, Strings.Text(S.uiKey34, S.priceFallback006));
            Add(Strings.Text(S.uiKey492, S.uiFallback829), Strings.Text(S.uiKey488, S.uiFallback825), () =>
            {
                TutorialGate.Skip();
                HasSession = false;
                ShowRoot(MenuPage.Home);
            }, Strings.Text(S.uiKey34, S.priceFallback006));
            Add(Strings.Text(S.uiKey538, S.uiFallback962), Strings.Text(S.uiKey489, S.uiFallback826), () =>
                Navigate(MenuPage.Settings), Strings.Text(S.uiKey34, S.priceFallback006));
            Add(Strings.Text(S.uiKey26, S.priceFallback008),
                Strings.Text(S.uiKey34, S.priceFallback006),
                () => Confirm(Strings.Text(S.uiKey579, S.uiFallback1139), Strings.Text(S.uiKey292, S.uiFallback705), Quit), Strings.Text(S.uiKey34, S.priceFallback006));
            if (TutorialGate.Previewing)
            {
                AddUndoNewPlayerPreview();
            }

            TutorialAnalytics.WelcomeShown();
        }

        private void AddUndoNewPlayerPreview()
        {
            Add(Strings.Text(S.uiKey524, S.uiFallback859), Strings.Text(S.uiKey490, S.uiFallback827),
                () =>
                {
                    TutorialGate.UndoPreview();
                    HasSession = false;
                    ShowRoot(MenuPage.Home);
                },
                Strings.Text(S.uiKey34, S.priceFallback006));
        }

        private void StartTutorialFromWelcome()
        {
            TutorialAnalytics.Entry = Strings.Text(S.uiKey495, S.uiFallback832);
            ArrivalCurtain.Cover(0.9f, () => Launch(26));
        }

        private int NewGifts => playerGifts.Count(g => g.readAt == 0);

        private void TickGiftUpdates()
        {
            PlayFabAccount playFab = PlayFabAccount.Instance;
            if (giftAccountRevision != playFab.Revision)
            {
                giftAccountRevision = playFab.Revision;
                playerGifts = Array.Empty<PlayerGift>();
                giftsLoaded = false;
                giftError = null;
                nextGiftCheck = 0f;
                checkingGifts = false;
                giftRefreshPending = true;
                if (giftDialog != null && dialogSurface == giftDialog)
                {
                    CloseDialog();
                }
            }
            if (!IsOpen || (Page != MenuPage.Home && Page != MenuPage.Profile && Page != MenuPage.Gifts) ||
                DialogOpen)
            {
                return;
            }

            if (giftRefreshPending)
            {
                giftRefreshPending = false;
                RefreshGiftMenu();
            }
            if (!Application.isBatchMode && playFab.SignedIn && !checkingGifts &&
                Time.realtimeSinceStartup >= nextGiftCheck)
            {
                CheckGifts();
            }
        }

#if LEFT_OUT_DUPLICATE // another copy of CheckGifts: the build keeps GameMenu.ServerChecks.cs's
        private async void CheckGifts()
        {
            checkingGifts = true;
            PlayFabAccount account = PlayFabAccount.Instance;
            int accountRevision = account.Revision;
            bool loaded = await account.Player.LoadAsync();
            if (accountRevision != account.Revision)
            {
                checkingGifts = false;
                return;
            }
            giftsLoaded = true;
            string title = SelectedTitle;
            if (loaded)
            {
                if (!account.Player.TitleKnown)
                {
                    account.Player.SelectTitle(title);
                    account.Player.Save();
                }
                else if (account.Player.Title != title)
                {
                    title = account.Player.Title;
                    SetSelectedTitle(title);
                }
            }
            HomeAccountSummary.Shared.Title = title;
            HomeAccountSummary.Shared.MostRecentPurchaseId =
                loaded ? account.Player.MostRecentPurchaseId : string.Empty;
            HomeAccountSummary.Shared.KnownGiftIds =
                loaded ? account.Player.KnownGiftIds.ToArray() : Array.Empty<string>();
            HomeAccountSummary.Shared.RepairScore = account.Player.RepairScore;

            CloudGiftResult result = await account.LoadGiftsAsync();
            if (accountRevision != account.Revision)
            {
                checkingGifts = false;
                return;
            }
            if (result.Error.HasValue)
            {
                giftError = result.Message;
                nextGiftCheck = Time.realtimeSinceStartup + GiftRetrySeconds;
                giftRefreshPending = true;
                checkingGifts = false;
                return;
            }
            giftError = null;
            nextGiftCheck = Time.realtimeSinceStartup + GiftPollSeconds;
            if (!result.Changed)
            {
                checkingGifts = false;
                return;
            }

            bool entitlementChanged = player.ApplyGiftEntitlements(result.Gifts);
            if (loaded)
            {
                PlayerGift[] newGifts = result.Gifts.Where(g =>
                    (g.Kind != GiftKind.Cosmetic || !player.Owns(g.CosmeticId)) &&
                    (g.Kind != GiftKind.Wardrobe || !player.Wardrobe.Owns(g.Wardrobe)) &&
                    (account.Player.RepairScore == 0 || account.Player.RepairScore > fileModel.BestScore)
                    && !account.Player.KnownGiftIds.Contains(g.id)).ToArray();
                foreach (PlayerGift gift in newGifts)
                {
                    ApplyGiftRepair(gift, account.Player);
                    account.Player.AcknowledgeGift(gift);
                }
                HomeNotice = SelectHomeNotice(result.Gifts, player.BestScore, account.Player.RepairScore);
                if (account.Player.IsAdmin != PlayerAccess.IsAdmin || entitlementChanged ||
                    newGifts.Length > 0)
                {
                    account.Player.Save();
                }
                if (player.ApplyStoredEntitlements(account.Player))
                {
                    SavePlayer();
                }
            }
            playerGifts = result.Gifts;
            giftRefreshPending = true;
            int previousSelection = Selection;
            RefreshGiftMenu();
            if (Selection != previousSelection)
            {
                MenuSounds.Move();
            }
            checkingGifts = false;
        }
#endif

        private void RefreshGiftMenu()
        {
            string selected = SelectedTitle;
            int previous = Selection;
            BuildPage();
            int index = rows.FindIndex(row => row.title == selected);
            Focus(index >= 0 ? index : Mathf.Min(previous, rows.Count - 1), true);
        }

        private void AddGiftsEntry()
        {
            Add(Strings.Text(S.uiKey553, S.uiFallback993), NewGifts > 0 ? Strings.Text(S.uiKey554, S.uiFallback994) : Strings.Text(S.uiKey489, S.uiFallback826),
                () => Navigate(MenuPage.Gifts), NewGifts > 0 ? Strings.Text(S.uiKey343, S.uiFallback721) : Strings.Text(S.uiKey34, S.priceFallback006), false, NewGifts);
        }
    }
}
