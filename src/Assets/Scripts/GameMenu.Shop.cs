using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrinex {
    public sealed partial class GameMenu {
        IShopCampaignInventory CampaignShop => OddmentStore.Current as IShopCampaignInventory is { Campaign: not null } provider ? provider : null;
        Oddment[] CampaignPieces(Oddment outfit) => outfit.shopBundle?.Preview(outfit) ?? new[] { outfit };
        string CampaignIncluded(Oddment outfit) => string.Join(Strings.listSeparator, CampaignPieces(outfit).Select(i => i.slot == Strings.apparelHatSlot ? Strings.ShopHat : i.slot == Strings.apparelRobeSlot ? Strings.ShopRobe : i.slot == Strings.apparelEffectsSlot ? Strings.apparelEffectsSlot : i.slot));

        void CampaignCountdown(Transform parent, float x, float y, float width) {
            IShopCampaignInventory provider = CampaignShop;
            RectTransform holder = Rect("campaign.countdown", parent, x, y, width, 64f);
            Image backing = MenuArt.Panel(holder, new Color(MenuArt.FocusGold.r, MenuArt.FocusGold.g, MenuArt.FocusGold.b, 0.18f), false);
            backing.raycastTarget = false;
            Text text = Label(holder, Strings.slash, WatchResultSeconds, 0f, width - 24f, 64f, 21, MenuArt.Ink, true, TextAnchor.MiddleCenter);
            ShopOfferCountdown countdown = holder.gameObject.AddComponent<ShopOfferCountdown>();
            countdown.label = text;
            countdown.backing = backing;
            countdown.Now = () => provider.CampaignNow;
            countdown.EndsAt = DateTimeOffset.Parse(provider.Campaign.endsAt);
            countdown.Expired = LoadShop;
        }

        void CampaignPrice(Transform parent, int price, int separate, float x, float y) {
            var row = Rect("campaign.price", parent, x, y, 308f, WardrobeTabHeight);
            CurrencyRow(row, WatchResultSeconds).childAlignment = TextAnchor.MiddleLeft;
            CurrencyAmount(Rect("campaign.price.current", row, 0f, 0f, 0f, WardrobeTabHeight), true, price.ToString(Strings.Bf), 32, Paper, null);
            if (separate <= price) return;
            Text original = Label(row, separate.ToString(Strings.Bf), 0f, 0f, 0f, 36f, 23, Muted, false, TextAnchor.MiddleLeft);
            original.name = "campaign.price.separate";
            var strike = Rect("campaign.price.strike", original.transform, 0f, 0f, 0f, 2f); strike.anchorMin = new Vector2(0f, .5f); strike.anchorMax = new Vector2(1f, .5f); strike.pivot = new Vector2(.5f, .5f); strike.anchoredPosition = Vector2.zero; strike.sizeDelta = new Vector2(0f, 2f);
            strike.gameObject.AddComponent<Image>().color = Muted; strike.GetComponent<Image>().raycastTarget = false;
            string percent = Math.Round(100m * (separate - price) / separate, 1).ToString(Strings.RealFormat, CultureInfo.InvariantCulture);
            var equiv = Label(parent, Strings.ApparelSaving + percent + Strings.percent + (separate - price).ToString(Strings.Bf) + Strings.buy, x, y + 46f, 308f, 30f, 18, Teal, true, TextAnchor.UpperLeft);
            equiv.name = "campaign.price.equivalent"; equiv.raycastTarget = false;
        }

        void OpenCampaignWallet(int price) { walletPage = MenuPage.Oddments; walletNeed = price; BeginWallet(null); }
        bool CampaignCanBuy(int price) => !shopOperationWorking && !OddmentStore.Current.Busy && OddmentStore.Current.Error == null && OddmentStore.Current.Profile.paidBalance >= price && CampaignShop?.Campaign.SaleOpen(CampaignShop.CampaignNow) == true;

        void CampaignArt(RectTransform parent, Oddment outfit, int index, float aspect, bool interactive = false) {
            RawImage image = parent.gameObject.AddComponent<RawImage>();
            image.raycastTarget = interactive;
            OddmentPreview preview = parent.gameObject.AddComponent<OddmentPreview>();
            preview.Build(outfit, world.LocalWizard.appearance, 140 + index, true, true, aspect, true, null, true, false, true, CampaignPieces(outfit), 0f, null, true);
            image.texture = preview.Texture;
            Text status = Label(parent, Strings.ApparelArt, WatchResultSeconds, 0f, parent.rect.width - 24f, parent.rect.height, 18, Muted, false, TextAnchor.MiddleCenter);
            status.raycastTarget = false;
            ShopCampaignArt art = parent.gameObject.AddComponent<ShopCampaignArt>();
            art.preview = preview; art.image = image; art.status = status;
            if (interactive) { parent.gameObject.AddComponent<OddmentPreviewDrag>().rig = preview.Rig; dialogRig = preview.Rig; }
        }

        void BuildCampaignShop(bool focusCategory) {
            CloseDialog();
            CleanupShop(false);
            shopDirty = false;
            IShopInventory inventory = OddmentStore.Current;
            IShopCampaignInventory provider = CampaignShop;
            ShopCampaign campaign = provider.Campaign;
            shopInventory = inventory; shopInventory.Changed += ShopChanged;
            shopFocus = new MenuFocusGroup(false); shopCardIndices.Clear(); shopBrowseAll = null; shopTiles.Clear(); pendingShopShow = null;
            surface.GetComponent<CanvasGroup>().alpha = 1f;
            shopSurface = Rect("wardrobe", surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch((RectTransform)shopSurface.transform);
            MenuArt.Backdrop(shopSurface.transform, Strings.Ii, 1f);
            shopPanel = Rect("wardrobe.panel", shopSurface.transform, 0f, 0f, 1600f, 900f);
            shopPanel.anchorMin = shopPanel.anchorMax = shopPanel.pivot = new Vector2(.5f, .5f); shopPanel.anchoredPosition = Vector2.zero;
            MenuArt.Panel(Rect("wardrobe.card", shopPanel, 48f, 32f, 1504f, 796f), MenuArt.Surface, false);
            AddShopControl("wardrobe.back", Strings.megacancel, shopPanel, 72f, WardrobeTabsY, 88f, WardrobeTabHeight, LeaveShop, false);
            WardrobeTabs(shopPanel, (name, label, x, y, width, click) => AddShopControl(name, label, shopPanel, x, y, width, WardrobeTabHeight, click));
            Rule(shopPanel, "wardrobe.divider", 72f, 120f, 1456f);
            Label(shopPanel, inventory.IsPreview ? Strings.ConfigurationPreview : Strings.virtualSuffix, 1060f, 61f, 204f, 36f, 18, Muted, false, TextAnchor.MiddleRight);
            shopWallet = CurrencyAmount(Rect("wardrobe.wallet", shopPanel, 1282f, WardrobeTabsY, 188f, 48f), true, inventory.Profile.paidBalance.ToString(Strings.Bf), 24, Paper, null);
            shopGoldWallet = Label(shopPanel, Strings.slash, 0f, 0f, 1f, 1f, 1, Color.clear, false, TextAnchor.UpperLeft);
            shopGoldWallet.gameObject.SetActive(false);
            shopWalletGroup = null;
            if (!inventory.IsPreview) AddShopControl(Strings.store, Strings.RulesRefresh, shopPanel, 1484f, WardrobeTabsY, WardrobeTabHeight, WardrobeTabHeight, LoadShop, false);
            for (int i = 0; i < ShopTabOrder.Length; i++) { int category = ShopTabOrder[i]; Button button = AddShopControl("wardrobe.category." + category, ShopTabs[category], shopPanel, 72f, 144 + i * 52, WardrobeTabsX, WardrobeTabHeight, () => ChooseShopTab(category), category == shopTab); button.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft; Stretch(button.GetComponentInChildren<Text>().rectTransform); button.GetComponentInChildren<Text>().rectTransform.offsetMin = new Vector2(14f, 0); button.GetComponentInChildren<Text>().rectTransform.offsetMax = new Vector2(-8f, 0); if (category == shopTab) activeShopTab = button; }
            Label(shopPanel, Strings.SalonTitle, 280f, 144f, 860f, TrayRow, 42, Paper, true, TextAnchor.UpperLeft);
            CampaignCountdown(shopPanel, 1098f, 142f, 430f);
            Label(shopPanel, Strings.ApparelIntro, 280f, 204f, 1220f, 32f, 21, Muted, false, TextAnchor.UpperLeft);
            shopItems = campaign.outfits; shopSelection = Mathf.Clamp(shopSelection, 0, 2);
            shopCards = Rect("campaign.cards", shopPanel, 280f, 250f, 1248f, 408f);
            for (int i = 0; i < 3; i++) {
                int index = i;
                Oddment outfit = campaign.outfits[i];
                float x = i * 424;
                RectTransform card = Rect("campaign.card." + outfit.id, shopCards, x, 0f, HomeNoticeWidth, 408f);
                Image frame = MenuArt.Panel(card, MenuArt.Line, false);
                RectTransform inner = Rect("campaign.card.inner", card, 2f, 2f, 396f, 404f);
                MenuArt.Panel(inner, MenuArt.Inset, false);
                CampaignArt(Rect("campaign.art", inner, 0f, 0f, 396f, 300f), outfit, i, 1.32f);
                Text name = Label(inner, outfit.title, 18f, 308f, 360f, 36f, 24, Paper, true, TextAnchor.UpperLeft); name.raycastTarget = false;
                if (provider.OwnsCampaignOutfit(outfit.id)) { Text ownedLabel = Label(inner, Strings.apparelOwned, 18f, 354f, 360f, 32f, 20, Teal, true, TextAnchor.UpperLeft); ownedLabel.raycastTarget = false; } else CurrencyAmount(Rect("campaign.card.price", inner, 18f, 354f, 140f, 32f), true, outfit.paidPrice.ToString(Strings.Bf), 22, Paper, null);
                Button hit = card.gameObject.AddComponent<Button>(); hit.targetGraphic = frame; hit.onClick.AddListener(() => OpenShopCard(index));
                shopFocus.Add(hit); shopCardIndices[hit] = i;
                shopTiles.Add(new ShopShelfTile { item = outfit, page = 0, bounds = new Rect(x, 0f, HomeNoticeWidth, 408f) });
            }
            int owned = campaign.outfits.Count(o => provider.OwnsCampaignOutfit(o.id));
            int price = campaign.CompletionPrice(provider.OwnsCampaignOutfit);
            int separate = campaign.RemainingSeparatePrice(provider.OwnsCampaignOutfit);
            RectTransform offer = Rect(Strings.ApparelAdd, shopPanel, 280f, 680f, 1248f, 116f);
            MenuArt.Panel(offer, MenuArt.Inset, false);
            Label(offer, owned == 3 ? Strings.WardrobeComplete : owned == 0 ? Strings.PaidSetComplete : Strings.MoreAvailable, 24f, 18f, 600f, ChipHeight, 28, Paper, true, TextAnchor.UpperLeft);
            Label(offer, owned == 3 ? Strings.currentSetOwned : owned == 0 ? Strings.currentSetUnavailable : owned + Strings.ApparelIncluded, 24f, 64f, 600f, 34f, 18, Muted, false, TextAnchor.UpperLeft);
            bool needsMore = !inventory.IsPreview && inventory.Profile.paidBalance < price;
            Button campaignBuy = AddShopControl(needsMore ? "campaign.buy.sparks" : "campaign.buy", owned == 3 ? Strings.CollectionOwned : needsMore ? Strings.store : owned == 0 ? Strings.ApparelEmpty : Strings.ApparelAdd, offer, 964f, 34f, 260f, 48f, () => { if (needsMore) OpenCampaignWallet(price); else ConfirmCampaignCollection(price); }, true);
            campaignPurchase = campaignBuy;
            campaignBuy.interactable = owned < 3 && !shopOperationWorking && !inventory.Busy && inventory.Error == null && campaign.SaleOpen(provider.CampaignNow);
            if (owned < 3) CampaignPrice(offer, price, separate, 640f, 18f);
            shopMessage = Label(shopPanel, Strings.slash, 280f, 800f, 1248f, 22f, 16, Muted, false, TextAnchor.UpperLeft);
            shopPagination = null; shopRotationLabel = null;
            shopFooter = Rect("wardrobe.footer", shopPanel, 48f, 840f, 1504f, WardrobeTabHeight).gameObject;
            MenuArt.Panel((RectTransform)shopFooter.transform, MenuArt.Surface, false);
            shopHelp = Label(shopFooter.transform, Strings.slash, 24f, 7f, 500f, 30f, 17, Paper, false); shopHelp.gameObject.AddComponent<MenuPromptStrip>();
            Label(shopFooter.transform, inventory.IsPreview ? Strings.PreviewWithGold : Strings.OutfitGoldTransfer, 530f, 7f, 930f, 30f, 18, Muted, false);
            var local = inventory as OddmentStore;
            if (local != null) { AddShopControl("wardrobe.store", Strings.OpenMoneyShop, shopFooter.transform, 1272f, 0f, 208f, WardrobeTabHeight, StartStoreTransaction, false); }
            ReadShopDiscovery();
            if (!inventory.Busy && string.IsNullOrEmpty(inventory.Error)) shopDiscovery.Acknowledge();
            shopDay = DateTimeOffset.UtcNow.UtcDateTime.Date.ToString(Strings.storeDate); shopSignature = ShopSignature(); shopFocus.OnFocused = ScrollShopToFocus; shopFocus.Focus(focusCategory ? activeShopTab : shopCardIndices.First(x => x.Value == shopSelection).Key); TickOddments();
        }

        void ShowCampaignOutfit(Oddment outfit, string notice = null) {
            IShopCampaignInventory provider = CampaignShop; if (provider == null) return;
            int reviewedPrice = outfit.paidPrice;
            RectTransform box = BeginDialog(Strings.slash, Strings.slash, null, 1144f, 728f, false, false);
            CampaignCountdown(box, 32f, 14f, 552f);
            Label(box, outfit.title, 620f, 70f, 492f, 98f, 38, Paper, true);
            Label(box, Strings.ApparelIncludesSubtitle, 620f, 174f, 492f, 36f, 21, Muted, false);
            CampaignArt(Rect("campaign.detail.art", box, 32f, 88f, 552f, 552f), outfit, 4, 1f, true);
            Label(box, CampaignIncluded(outfit), 620f, 226f, 492f, 110f, 19, Paper, false);
            Label(box, notice ?? Strings.ApparelRotates, 620f, 346f, 492f, 88f, 19, Muted, false);
            if (provider.OwnsCampaignOutfit(outfit.id)) DialogButton(box, Strings.apparelWear, Strings.FinishSetting, 620f, 460f, 492f, () => { CloseDialog(); BuildShop(shopTab); EquipCampaignOutfit(outfit); }, true, true, false);
            else {
                ShopBuyButton(box, Strings.apparelBuyOutfit, Strings.BuyMoney, true, outfit.paidPrice, 620f, 460f, 492f, () => ConfirmCampaignCollection(reviewedPrice), CampaignCanBuy(outfit.paidPrice), null, null);
                if (!OddmentStore.Current.IsPreview && OddmentStore.Current.Profile.paidBalance < outfit.paidPrice) DialogButton(box, Strings.BuyCurrenciesInStore, Strings.store, 620f, 526f, 492f, () => { CloseDialog(); DeferGoldTransaction(null); StartStoreTransaction(); }, true, false, false);
                else Label(box, Strings.unchanged, 620f, 538f, 492f, 36f, 18, Muted, false);
            }
            DialogButton(box, Strings.close, Strings.megacancel, 984f, 650f, 128f, CloseDialog, true, false, false);
            dialogFocus.First();
        }

#if LEFT_OUT_DUPLICATE // another copy of EquipCampaignOutfit: the build keeps GameMenu.ServerChecks.cs's
        async void EquipCampaignOutfit(Oddment outfit) {
            if (CampaignShop is not { } provider || !provider.OwnsCampaignOutfit(outfit.id)) return;
            Oddment[] worn = CampaignPieces(outfit); if (worn.Length == 0) { ShowDialog(Strings.currentSetOwned); return; }
            BeginShopOperation(); ShopOperationResult result;
            try { result = await provider.WearCampaignOutfitAsync(worn); }
            finally { EndShopOperation(); }
            if (shopSurface == null) return;
            ShowCampaignOutfit(outfit, result.Ok ? Strings.ShopEquipped : Strings.ShopUnchanged);
        }
#endif

        void ConfirmCampaignCollection(int reviewedPrice) {
            if (CampaignShop is not { } provider || !CampaignCanBuy(reviewedPrice)) return;
            int owned = provider.Campaign.outfits.Count(o => provider.OwnsCampaignOutfit(o.id));
            string noun = owned == 0 ? Strings.PaidSet : Strings.RemainingPieces;
            string count = owned == 0 ? Strings.Five : (3 - owned).ToString() + Strings.PiecesSuffix;
            ConfirmDialog(noun, count + Strings.ItemsFor + reviewedPrice.ToString(Strings.Bf) + (OddmentStore.Current.IsPreview ? Strings.configurationCma : Strings.virtualCredits) + Strings.WillHave + Math.Max(0, OddmentStore.Current.Profile.paidBalance - reviewedPrice).ToString(Strings.Bf) + Strings.virtualCredits, () => BuyCampaign(provider.Campaign.outfits[shopSelection], reviewedPrice), owned == 0 ? Strings.ApparelEmpty : Strings.ApparelAdd);
        }

        async void BuyCampaign(Oddment outfit, int reviewedPrice) {
            if (CampaignShop is not { } provider || !CampaignCanBuy(reviewedPrice)) return;
            BeginShopOperation(); string result;
            try { result = await provider.BuyCampaignCollection(reviewedPrice); }
            finally { EndShopOperation(); }
            if (shopSurface == null) return;
            ShowCampaignOutfit(outfit, result);
        }
    }
}
