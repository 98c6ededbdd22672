using System;
using System.Collections.Generic;
using System.Linq;
using MagicaCloth2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.EconomyModels;
using PostHog;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ButtonNavigationMode = UnityEngine.UI.Navigation.Mode;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        void ConfirmShopPurchase(Oddment item)
        {
            IShopInventory inventory = OddmentStore.Current;
            Quaternion rotation = dialogRig != null ? dialogRig.localRotation : Quaternion.Euler(0f, 155f, 0f);
            RectTransform content = ShopShowcase(item, true, () => TryShopLook(item));
            if (dialogRig != null) dialogRig.localRotation = rotation;
            ShopHeaderWallet(content, item, false);
            Label(content, "Wear it now?", 620f, shopDetailsY, 492f, ChipHeight, 24, Paper, true);
            string change = WardrobeSets.ChangeHint(item, inventory.Profile.equipped, inventory.Find);
            Label(content, change ?? "This replaces the costume you're wearing now.", 620f, shopDetailsY + 48f, 492f, 54f, 18, Muted);
            Label(content, "Your balance after", 620f, shopDetailsY + 108f, 110f, 36f, 16, Muted, false, TextAnchor.MiddleLeft);
            CurrencyAmount(Rect("shop-buy-balance", content, 732f, shopDetailsY + 108f, 380f, 36f), shopCurrency == "gold", Math.Max(0, ShopBalance(inventory) - ShopPrice(item)).ToString("N0"), 22, Paper);
            Button back = DialogButton(content, "shop-buy-back", "Back", 988f, 650f, 124f,
                () => Focus(Selection, true), true, false, true);
            ShopBuyButton(content, "shop-buy-equip", "Wear Now", shopCurrency == "gold", ShopPrice(item),
                620f, shopDetailsY + 166f, 492f, () => OfferOddment(item, true), true, null, null);
            if (item.shopSpecial?.Active(SpecialNow) is true) SpecialCountdown(content, item.shopSpecial, shopDetailsY + 238f);
            dialogFocus.Focus(back);
        }

        internal static bool WholeShopOutfit(Oddment item) => item?.slot == caa.eei.cH()
            && (item.shopBundle?.kind == "outfit" || WardrobeSets.IsSetPiece(item));

#if LEFT_OUT_DUPLICATE // another copy of OfferOddment, written against a season campaign that is not in the tree: the build keeps GameMenu.ServerChecks.cs's
        async void CompleteShopItem(Oddment item, bool purchase)
        {
            IShopInventory inventory = OddmentStore.Current;
            bool wasOwned = inventory.Owns(item.id);
            if (!purchase)
            {
                if (wasOwned) EquipShopItem(item, true);
                else TryShopLook(item);
                return;
            }
            string outcome = "failed", oldEquipment = wardrobeEntry == "profile" && WholeShopOutfit(item)
                ? inventory.Profile.equipped : null;
            try
            {
                IShopCampaignInventory campaign = inventory as IShopCampaignInventory;
                bool beforeWinterIconBundle = campaign?.Campaign?.Beginning != true
                    && item.id == ShopCampaign.Winter.Flagship.id && !wasOwned && campaign.Owns(ShopCampaign.Winter.Finale.id);
                await inventory.PurchaseAsync(item);
                if (!wasOwned && int.TryParse(CampaignShelfScroll.Place(item.id), out int unlocked))
                    PlayerPrefs.SetInt(ShopCampaign.Key(0, unlocked), 1);
                if (beforeWinterIconBundle)
                    PlayerPrefs.SetInt(ShopCampaign.Key(0, ShopCampaign.Winter.Auction.before), 1);
                outcome = "purchase";
                if (campaign?.Campaign?.Beginning == true && campaign.Owns(ShopCampaign.BeginningFinale.id))
                    PlayerPrefs.SetInt(ShopCampaign.Key(0, 3), 1);
                if (campaign != null && campaign.Owns(ShopCampaign.Winter.Finale.id) && campaign.Owns(ShopCampaign.Winter.BlueSnowflake.id)
                    && !PlayerPrefs.HasKey(ShopCampaign.Key(0, ShopCampaign.Winter.Auction.before)))
                    PlayerPrefs.SetInt(ShopCampaign.Key(0, ShopCampaign.Winter.Auction.before), 1);
                if (wardrobeEntry == "profile" && (WardrobeSets.IsSetPiece(item) || !wasOwned))
                    EquipShopItem(item, true);
                else
                {
                    Refresh(); Close();
                    if (campaign?.Campaign?.Beginning == true && item.id == ShopCampaign.Beginning.BrimstoneSpark.id)
                        ShowShopMessage("The spark is ready for sunset", "Keep it until the Winter Shop opens, then send it with the midnight visit. Sunset Finale lands on Halloween.");
                    else OddmentCeremony.Show(item, !wasOwned, Oddment.TriggerKind.Purchase);
                    MenuFeedback.Open();
                }
            }
            finally
            {
                BackendAudit.Record("custom.shop.purchase", new JObject { ["item"] = item.id, ["price"] = (long)ShopPrice(item) },
                    wasOwned ? "none" : shopCurrency == "gold" ? "gold" : "savingsCoin", wasOwned ? -1 : ShopPrice(item),
                    new JObject { ["owned"] = wasOwned, ["result"] = outcome, ["returning"] = wardrobeEntry == "profile", ["oldEquipment"] = oldEquipment });
            }
        }
#endif

        bool ShopNoticeSafe => IsOpen && Page == default(MenuPage) && !AccountRequired && !DialogOpen && !MatchRunning
            && (!HasSession || !world.Trials.Active) && !world.TutorialActive && !world.Trials.PresentationBusy;

        void ReadShopDiscovery()
        {
            PlayFabAccount account = PlayFabAccount.Instance; var store = OddmentStore.Current;
            bool campaignPreview = store is IShopCampaignInventory { Campaign: not null } && store.IsPreview;
            string currentAccount = campaignPreview ? caa.eei.aax()
                : account.SignedIn ? account.Settings.TitleId + ":" + account.PlayerId : null;
            if (discoveryAccount != currentAccount) { discoveryAccount = currentAccount; nextHomeShopRefresh = 0f; }
            shopDiscovery.SetAccount(currentAccount);
            bool fresh = campaignPreview || store is PlayFabShopInventory playfab && playfab.HasData
                && !playfab.Busy && string.IsNullOrEmpty(playfab.Error);
            shopDiscovery.Receive(fresh ? store.Items.Where(item => item.shopReleasedAt != null) : Array.Empty<Oddment>());
        }

        void TickShopDiscovery()
        {
            if (ShopNoticeSafe && !Application.isBatchMode && Time.unscaledTime >= nextHomeShopRefresh && !AnyInput())
            {
                PlayFabShopInventory playfab = OddmentStore.Current as PlayFabShopInventory;
                if (playfab != null && PlayFabAccount.Instance.SignedIn && !playfab.Busy)
                {
                    // Five minutes is responsive without turning an idle hub into a polling loop.
                    nextHomeShopRefresh = Time.unscaledTime + 300f;
                    if (playfab.SecondsSinceRefresh >= 300d) playfab.RefreshAsync();
                }
            }
            if (Time.unscaledTime < nextShopNoticeCheck) return;
            nextShopNoticeCheck = Time.unscaledTime + 1f;
            if (DialogOpen) return;
            ReadShopDiscovery();
            BuildShopNotice();
        }

        void CleanupShopNotice()
        {
            footerFocus.Remove(shopNoticeOpen); footerFocus.Remove(shopNoticeDismiss);
            if (shopNotice != null) { shopNotice.SetActive(false); Destroy(shopNotice); }
            shopNotice = null; shopNoticeOpen = shopNoticeDismiss = null; shopNoticeSignature = null;
        }

        void BuildShopNotice()
        {
            float top = HomeCardTop + (castingNotice != null ? 84 : 0);
            SetShopFlair(ShopNoticeSafe && shopDiscovery.Visible);
            Oddment featured = ShopNoticeSafe ? shopDiscovery.NoticeFeatured : null;
            string signature = featured == null ? "" : top + ":" + shopDiscovery.Heading + ":" + featured.id + ":" + featured.title + ":" + featured.shopFreeClaim;
            if (signature == shopNoticeSignature) return;
            bool hadFocus = shopNoticeOpen != null && footerFocus.Current == shopNoticeOpen
                || shopNoticeDismiss != null && footerFocus.Current == shopNoticeDismiss;
            bool focusedDismiss = shopNoticeDismiss != null && footerFocus.Current == shopNoticeDismiss;
            CleanupShopNotice(); shopNoticeSignature = signature;
            if (featured == null) { if (hadFocus) Focus(Selection, true); return; }
            RectTransform notice = Rect("shop-notice", panel, HomeNoticeLeft, top, HomeNoticeWidth, 100f);
            shopNotice = notice.gameObject; MenuArt.Panel(notice, MenuArt.Surface, false).raycastTarget = false;
            shopNoticeOpen = Button(Rect("shop-notice-open", notice, 12f, 9f, 376f, 44f), shopDiscovery.Heading + "  ›", OpenShopNotice, 20);
            shopNoticeOpen.image.color = Color.clear; footerFocus.AddTeal(shopNoticeOpen);
            Text title = Label(notice, (featured.shopFreeClaim ? "FREE  " : "") + featured.title, 18f, 58f, 270f, 28f, 17, Paper);
            title.supportRichText = false; title.horizontalOverflow = HorizontalWrapMode.Wrap; title.verticalOverflow = VerticalWrapMode.Truncate;
            title.resizeTextForBestFit = true; title.resizeTextMinSize = 13; title.resizeTextMaxSize = 17; title.raycastTarget = false;
            shopNoticeDismiss = Button(Rect("shop-notice-dismiss", notice, 302f, 55f, 86f, 36f), "Got it", () =>
            {
                shopDiscovery.DismissNotice(); BuildShopNotice();
                Focus(Selection, true);
            }, 16);
            shopNoticeDismiss.image.color = Color.clear; footerFocus.AddTeal(shopNoticeDismiss);
            if (hadFocus) footerFocus.Focus(focusedDismiss ? shopNoticeDismiss : shopNoticeOpen);
        }

        void SetShopFlair(bool visible)
        {
            foreach (Row row in rows)
                if (row.shopFlair != null) row.shopFlair.gameObject.SetActive(visible);
        }

        void BuildShopFlair(Row row, RectTransform parent)
        {
            RectTransform flair = Rect("shop-new-flair", parent, 0f, 0f, MenuRowWidth, RowHeight);
            flair.SetAsFirstSibling();
            Image wash = MenuArt.Panel(Rect("shop-new-wash", flair, 0f, 0f, MenuRowWidth, RowHeight),
                MenuArt.FocusGold, false);
            wash.raycastTarget = false;
            Image rim = MenuArt.Panel(Rect("shop-new-rim", flair, 0f, 0f, MenuRowWidth, RowHeight),
                MenuArt.FocusGold, false);
            rim.sprite = MenuArt.Rounded(true); rim.raycastTarget = false;
            RectTransform tab = Rect("shop-new-tab", flair, 306f, (RowHeight - 32f) / 2f, 88f, 32f);
            MenuArt.Panel(tab, MenuArt.FocusGold, false).raycastTarget = false;
            Label(tab, "NEW", 0f, 0f, 88f, 32f, 19, MenuArt.Ink, true, TextAnchor.MiddleCenter).raycastTarget = false;
            row.shopFlair = flair.gameObject.AddComponent<ShopNewFlair>();
            row.shopFlair.wash = wash; row.shopFlair.rim = rim;
            flair.gameObject.SetActive(ShopNoticeSafe && shopDiscovery.Visible);
        }

        void OpenShopNotice()
        {
            ReadShopDiscovery();
            string target = shopDiscovery.Featured?.id;
            wardrobeEntry = "campfire"; shopTab = CampaignShop != null ? 11 : 0;
            shopSelection = Mathf.Max(0, Array.FindIndex(ShopShelfItems(0, DateTimeOffset.UtcNow), item => item.id == target));
            OpenOddments();
        }

        // Server-owned time for all specials; the fallback keeps an untouched menu-only session useful.
        DateTimeOffset SpecialNow => (OddmentStore.Current as PlayFabShopInventory)?.ServerNow ?? DateTimeOffset.UtcNow;

        void SpecialBadge(Transform parent, Oddment item, float width)
        {
            if (OddmentStore.Current.Owns(item.id) || item.shopSpecial?.Active(SpecialNow) != true) return;
            RectTransform badge = Rect("shop-special-badge", parent, 8f, 8f, 118f, 28f);
            MenuArt.Panel(badge, MenuArt.Primary, false).raycastTarget = false;
            Label(badge, item.shopSpecial.Badge, 4f, 0f, 110f, 28f, 16, MenuArt.Surface, true, TextAnchor.MiddleCenter).raycastTarget = false;
            ShopSpecialTag tag = badge.gameObject.AddComponent<ShopSpecialTag>(); tag.special = item.shopSpecial;
            tag.Now = () => SpecialNow;
        }

        void SpecialCountdown(RectTransform box, ShopSpecial special, float y, GameObject prices = null)
        {
            RectTransform capsule = Rect("shop-special-countdown", box, 620f, y, 492f, 34f);
            Image back = MenuArt.Panel(capsule, new Color(MenuArt.FocusGold.r, MenuArt.FocusGold.g, MenuArt.FocusGold.b, 0.18f), false);
            back.raycastTarget = false;
            Text label = Label(capsule, "", 12f, 0f, 468f, 34f, 18, Paper, true, TextAnchor.MiddleLeft);
            ShopOfferCountdown countdown = capsule.gameObject.AddComponent<ShopOfferCountdown>();
            countdown.label = label; countdown.backing = back; countdown.Now = () => SpecialNow; countdown.EndsAt = special.EndsAt;
            countdown.Expired = () =>
            {
                if (dialogFocus == null || IsOpen && !DialogOpen) RefreshStore();
                else { CloseDialog(); ConfirmDialog(caa.eei.aAc(), caa.eei.aAw(), () => { RefreshStore(); BuildPage(); }, "OK"); }
            };
        }

        void SpecialPrices(RectTransform box, Oddment item)
        {
            ShopSpecial special = item.shopSpecial;
            if (special?.Active(SpecialNow) != true) return;
            RectTransform stack = Rect("shop-special-prices", box, 620f, shopActionsY, 492f, 96f);
            float y = 0f;
            foreach (bool gold in new[] { false, true })
            {
                if (special.Price(gold) <= 0) continue;
                RectTransform row = Rect(gold ? "shop-special-price-gold" : "shop-special-price-savings", stack, 0f, y, 492f, 40f);
                CurrencyRow(row, 20f).childAlignment = TextAnchor.MiddleLeft;
                Text current = CurrencyAmount(Rect("shop-special-amount", row, 0f, 0f, 0f, 40f), gold,
                    special.Price(gold).ToString("N0"), 28, Paper);
                if (special.Percent(gold) > 0m)
                {
                    Text regular = Label(row, special.RegularPrice(gold).ToString("N0"), 0f, 0f, 0f, 40f, 21, Muted, false, TextAnchor.UpperLeft);
                    regular.name = "shop-special-regular-price"; regular.horizontalOverflow = HorizontalWrapMode.Overflow;
                    // Unity Text has no reliable strikethrough; this line is deliberately vector and independent of every host font.
                    RectTransform strike = Rect("shop-special-price-strike", regular.transform, 0f, 0f, 0f, 2f);
                    strike.anchorMin = new Vector2(0f, 0.5f); strike.anchorMax = new Vector2(1f, 0.5f); strike.pivot = new Vector2(0.5f, 0.5f);
                    strike.anchoredPosition = Vector2.zero; strike.sizeDelta = new Vector2(0f, 2f);
                    strike.gameObject.AddComponent<Image>().color = Muted;
                    Text save = Label(row, special.Savings(gold), 0f, 0f, 0f, 40f, 18, Teal, true, TextAnchor.UpperLeft);
                    save.name = "shop-special-savings"; save.horizontalOverflow = HorizontalWrapMode.Overflow;
                    for (int size = 28; size > 18 && current.GetComponentInParent<ShopCurrencyAmount>().GetComponent<LayoutElement>().preferredWidth
                            + regular.preferredWidth + save.preferredWidth + 40f > 492f;)
                    {
                        current.fontSize = --size; regular.fontSize = Math.Max(16, size - 7);
                        current.GetComponentInParent<ShopCurrencyAmount>().Refresh();
                    }
                }
                y += 44f;
            }
            SpecialCountdown(box, special, shopActionsY + y + 4f, stack.gameObject);
            shopActionsY += y + 50f;
        }

        public bool ShopTryOnActive => shopTryOn != null;
        public string ShopTryOnItemId => shopTryOn?.item.id;

        void TryShopLook(Oddment item)
        {
            if (OnlineRoom.Active || HasSession || !OddmentStore.Current.IsPreview || ShopTryOnActive) return;
            shopTryOn = new ShopTryOnContext { item = item, tab = shopTab, selection = shopSelection,
                activity = world.Trials.Current, focus = shopFocus?.Current?.name, parents = history.ToArray(),
                rotation = dialogRig != null ? dialogRig.localRotation : Quaternion.Euler(0f, 155f, 0f),
                previewStats = world.Progress.PreviewStats };
            world.Progress.PreviewStats = true;
            world.LocalWizard.appearance.GetComponent<OddmentEquipment>().TryOn(item);
            HasSession = true; world.Trials.Choose(24, true);
            Close(); BuildShopTryOnHud();
        }

        void ReturnToShopPreview()
        {
            if (shopTryOn is not ShopTryOnContext prior) return;
            shopTryOn = null;
            if (shopTryOnHud != null) { shopTryOnHud.SetActive(false); Destroy(shopTryOnHud); }
            world.LocalInput.Capture(false);
            world.LocalWizard.appearance.GetComponent<OddmentEquipment>().Refresh();
            world.Trials.Choose(prior.activity, true);
            world.Progress.PreviewStats = prior.previewStats;
            HasSession = false; shopTab = prior.tab; shopSelection = prior.selection;
            ShowRoot(MenuPage.Oddments); history.Clear();
            for (int i = prior.parents.Length - 1; i >= 0; i--) history.Push(prior.parents[i]);
            Button target = shopSurface.GetComponentsInChildren<Button>().FirstOrDefault(item => item.name == prior.focus);
            if (target != null) shopFocus.Focus(target);
            ShowShopItem(prior.item, null, prior.rotation);
        }

        void BuildShopTryOnHud()
        {
            RectTransform hud = Rect("shop-try-hud", Canvas.transform, 0f, 22f, 1080f, 86f);
            hud.anchorMin = hud.anchorMax = new Vector2(0.5f, 1f); hud.pivot = new Vector2(0.5f, 1f);
            hud.anchoredPosition = new Vector2(0f, -22f); shopTryOnHud = hud.gameObject;
            MenuArt.Panel(hud, MenuArt.Surface, false); MenuArt.Frame(hud, 0.22f);
            Label(hud, "TRYING  " + shopTryOn.item.title.ToUpperInvariant() + caa.eei.aBh(), 24f, 12f, 1000f, 21f, 12, Gold, true);
            Label(hud, "Damage preview  ·  no platform hazards", 24f, 39f, 640f, 31f, 21, Paper, true);
            shopTryOnHint = Label(hud, "", 690f, 38f, 366f, 31f, 16, Paper, false, TextAnchor.MiddleRight);
            shopTryOnHint.gameObject.AddComponent<MenuPromptStrip>();
        }

        bool UpdateShopTryOn()
        {
            if (!ShopTryOnActive) return false;
            if (shopTryOnHud != null) shopTryOnHud.SetActive(!IsOpen);
            if (shopTryOnHint != null) shopTryOnHint.text = "Select / F2   return to the cart";
            if ((Gamepad.current?.selectButton.wasPressedThisFrame ?? false) || (Keyboard.current?.f2Key.wasPressedThisFrame ?? false))
            {
                ReturnToShopPreview();
                return true;
            }
            return false;
        }

        void BuildShopTryOnPause()
        {
            RectTransform panel = BeginDialog("Try " + shopTryOn.item.title, "This room is a safe preview, not match progress.", Close, 900f, 400f, true, false);
            DialogButton(panel, "shop-try-keep", "Keep Watching", 32f, 205f, 398f, Close, true, false, false);
            DialogButton(panel, "shop-try-return", "Return to Shop", 454f, 205f, 414f, ReturnToShopPreview, true, true, false);
            Label(panel, "Use the hazard to judge the look. Return sends you back to this shelf.", 32f, 282f, 836f, 42f, 16, Muted);
            dialogFocus.First();
        }

        void CleanupShopTryOn()
        {
            if (shopTryOn != null && world != null && world.Progress != null) world.Progress.PreviewStats = shopTryOn.previewStats;
            shopTryOn = null;
            if (shopTryOnHud != null) Destroy(shopTryOnHud);
        }

        void OpenSkyLeaderboard()
        {
            skyBoard = null; skyPage = 0;
            Navigate(MenuPage.SkyLeaderboard);
            loadSkyLeaderboard();
        }

        async void LoadSkyLeaderboard()
        {
            if (!PlayFabAccount.Instance.SignedIn) return;
            skyLoading = true; skyError = null; skyRevision = PlayFabAccount.Instance.Revision;
            if (IsOpen && Page == MenuPage.SkyLeaderboard) BuildPage();
            else world.BoardPillarRefresh();
            TrialBoard fresh;
            try { fresh = await SkyRingLeaderboards.Board(world); }
            catch (Exception) { fresh = null; }
            skyLoading = false;
            if (fresh == null) skyError = "Couldn't reach the Sky Ring board. Your best time is still saved.";
            else skyBoard = fresh;
            if (IsOpen && Page == MenuPage.SkyLeaderboard) Build();
            else world.BoardPillarRefresh();
        }

        void BuildSkyLeaderboard(ref string title, ref string sub)
        {
            if (skyRevision != PlayFabAccount.Instance.Revision) skyBoard = null;
            title = caa.eei.KD();
            sub = caa.eei.aBm() + CurrentTrialVersion + caa.eei.aBN();
            if (!PlayFabAccount.Instance.SignedIn) { Add("Sign in required", caa.eei.aBn(), () => AuthenticatePlayer(), ""); return; }
            Info(caa.eei.aBO(), caa.eei.aBo(), caa.eei.aBP());
            float best = SkyRingLeaderboards.LocalBest(world);
            if (best > 0 && float.IsFinite(best)) Info(caa.eei.aBp(), caa.eei.aBQ(), SkyRingLeaderboards.Format(best));
            if (skyLoading) { Info(caa.eei.aBq(), "", ""); return; }
            if (skyError != null) { Add(caa.eei.Bj(), skyError, LoadSkyLeaderboard, ""); return; }
            if (skyBoard == null) return;
            var mine = skyBoard.you;
            if (mine != null) AddRow(new Row { title = caa.eei.aBR() + mine.rank, value = () => SkyRingLeaderboards.Format(mine.score) });
            int pages = Mathf.Max(1, (skyBoard.top.Length + 3) / 4); skyPage = Mathf.Clamp(skyPage, 0, pages - 1);
            foreach (TrialStanding entry in skyBoard.top.Skip(skyPage * 4).Take(4))
                AddRow(new Row { title = entry.rank + " · " + entry.name + (entry.you ? "  you" : ""),
                    value = () => SkyRingLeaderboards.Format(entry.score) });
            if (skyBoard.top.Length == 0) Info(caa.eei.aBr(), caa.eei.aBS(), "");
            if (pages > 1) Choice("More", caa.eei.aBs(), () => (skyPage + 1) + " / " + pages,
                delta => { skyPage = (skyPage + delta + pages) % pages; Build(); });
            Add("Board tools", SkyRingLeaderboards.LastResult + caa.eei.Bq() + SkyRingLeaderboards.Notice, LoadSkyLeaderboard,
                "", false);
        }

        // Sound editing is tester-only, but the decision is made at build time once
        // an account proves its claim — signed-out and non-admin profiles see nothing here.
        void TickSoundMixer()
        {
            if (!IsOpen || Page != MenuPage.SoundMixer && Page != MenuPage.SoundSlot && Page != MenuPage.SoundReview) return;
            if (shownSoundBusy != sound.SoundsBusy || shownSoundStatus != sound.SoundsStatus) BuildPage();
        }

        void BuildSoundMixer()
        {
            if (!PlayerAccess.IsAdmin) return;
            shownSoundStatus = sound.SoundsStatus; shownSoundBusy = sound.SoundsBusy;
            Add(caa.eei.aBT(), caa.eei.aBt(), OpenSoundReview,
                sound.LocalSoundEdits.Count + caa.eei.aBU(), sound.SoundsBusy);
            Add(caa.eei.aBu(), sound.SoundsStatus, () => ReloadSoundMix(false),
                sound.SoundsBusy ? caa.eei.vh() : caa.eei.aBV(), sound.SoundsBusy);
            Add(caa.eei.aBv(), caa.eei.aBW(), () => ReloadSoundMix(true),
                caa.eei.aBw(), sound.SoundsBusy);
            Add("Developer sound log", caa.eei.aBx(), () => Application.OpenURL(caa.eei.buK()), "");
            Add("Reset sound test", caa.eei.aBy(), () => Confirm(
                caa.eei.aEl(), caa.eei.aEM(), () => { sound.ResetSoundTests(); BuildPage(); }),
                caa.eei.aBZ(), sound.SoundsBusy || sound.SoundSavePending);

            Section(caa.eei.aBz());
            foreach (string group in new[] { "rooms", "weather", "combat", "skills", "lessons", "ui", "shop", "board", "wardrobe", "other" })
            {
                int slots = sound.SoundEvents.Count(s => s.group == group);
                Add(group, group == "other" ? caa.eei.abb() : slots + caa.eei.abB(), () => { soundGroup = group; MenuSounds.Move(); BuildPage(); },
                    slots.ToString(), slots == 0);
            }
        }

        void BuildSoundGroup()
        {
            foreach (SoundSlotDefinition slot in sound.SoundEvents.Where(item => item.group == soundGroup))
            {
                string id = slot.id; int variants = sound.Variations(id).Length;
                Add(slot.label, sound.Revision(id)?.label ?? (sound.Clip(id) == null ? caa.eei.abc() : caa.eei.abC()),
                    () => { MenuSounds.Move(); OpenSoundSlot(id); }, variants > 1 ? variants + caa.eei.abE() : sound.Clip(id) == null ? caa.eei.abd() : caa.eei.abD(), false);
            }
        }
    }
}
