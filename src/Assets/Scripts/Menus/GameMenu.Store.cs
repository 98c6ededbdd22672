using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu
    {
        bool shopDirty;

        void RebuildOddments(bool focusCategory, bool keepPreviews = true)
        {
            if (shopTab == 11 && CampaignShop != null) {
                BuildCampaignShop(focusCategory);
                return;
            }
        
            CloseDialog();
            focusCategory = focusCategory
                || shopFocus?.Current?.name.StartsWith("shop.tab.", StringComparison.Ordinal) == true;
            shopFocus = new MenuFocusGroup(false);
            shopCardIndices.Clear();
            shopBrowseAll = null; // old card object was destroyed with the shelf
            surface.GetComponent<CanvasGroup>().alpha = 1;
            var preview = world.LocalWizard.appearance.GetComponent<OddmentEquipment>();
            if (preview != null && preview.IsTryingOn)
                preview.Refresh();
            CleanupShop(keepPreviews);
            shopDirty = false;
            shopInventory = OddmentStore.Current;
            shopInventory.Changed += ShopChanged;
        
            shopSurface = Rect("Wardrobe", surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch((RectTransform) shopSurface.transform);
            MenuArt.Backdrop(shopSurface.transform, MenuArt.PoolBackdrop);
            shopPanel = Rect("Wardrobe.Safe", shopSurface.transform, 0, 0, 1600, 900);
            shopPanel.anchorMin = shopPanel.anchorMax = shopPanel.pivot = new Vector2(0.5f, 0.5f);
            shopPanel.anchoredPosition = Vector2.zero;
            MenuArt.Panel(Rect("Wardrobe.Safe.Surface", shopPanel, 48, 32, 1504, 796), MenuArt.Surface);
            AddShopControl("Close", "Back", shopPanel, 72, WardrobeTabsY,
                88, WardrobeTabHeight, LeaveShop);
            WardrobeTabs(shopPanel, (name, text, x, y, width, action) =>
                AddShopControl(name, text, shopPanel, x, y, width, WardrobeTabHeight, action));
            Rule(shopPanel, "Wardrobe.Divider", 72, 120, 1456);
        
            var inventory = OddmentStore.Current; DateTimeOffset now = DateTimeOffset.UtcNow;
            var wallet = Rect("Wardrobe.Currency", shopPanel, 976, 48, 552, TrayRow);
            shopWalletGroup = wallet.gameObject;
            CurrencyRow(wallet, 20);
            WalletAmount(false);
            WalletAmount(true);
            var globalRefresh = Button(Rect("Wardrobe.Refresh", wallet, 0, 0, WardrobeTabHeight, WardrobeTabHeight),
                MenuIcons.RefreshIcon,
                () => RunShopOperation(PlayFabShopInventory.Instance.RefreshAsync), 25);
            var refreshLayout = globalRefresh.gameObject.AddComponent<LayoutElement>();
            refreshLayout.preferredWidth = WardrobeTabHeight; refreshLayout.preferredHeight = WardrobeTabHeight;
            globalRefresh.image.color = Color.clear;
            globalRefresh.interactable = !inventory.IsPreview;
            shopFocus.Add(globalRefresh);
        
            for (int i = 0; i < ShopTabOrder.Length; i++) {
                int tab = ShopTabOrder[i];
                var button = AddShopControl("shop.tab." + tab, ShopTabs[tab], shopPanel,
                    72, 144 + i * 52, 184, WardrobeTabHeight,
                    () => SetShopTab(tab), tab == shopTab);
                if (tab == shopTab) activeShopTab = button;
                var text = button.GetComponentInChildren<Text>();
                text.alignment = TextAnchor.MiddleLeft;
                Stretch(text.rectTransform);
                text.rectTransform.offsetMin = new Vector2(14, 0);
                text.rectTransform.offsetMax = new Vector2(-8, 0);
            }
            HallDiscovery(shopPanel, shopFocus, 280, 144, 1248);
            shopCards = Rect("Wardrobe.Hall", shopPanel, 280, 336, 1248, 392);
            shopItems = ShopShelfItems(shopTab, now);
            ReadShopDiscovery();
            if (!inventory.Busy && string.IsNullOrEmpty(inventory.Error))
                shopDiscovery.Acknowledge();
            shopTiles = ShopShelfLayout.Build(shopItems);
            shopSignature = ShopSignature();
            shopDay = now.UtcDateTime.Date.ToString("yyyy-MM-dd");
            shopSelection = Mathf.Clamp(shopSelection, 0,
                Mathf.Max(0, shopItems.Length - 1));
            int displayedShelfPage = shopTiles.Count > 0
                ? shopTiles[shopSelection].page : 0;
            for (int index = 0; index < shopTiles.Count; index++) {
                var tile = shopTiles[index];
                if (tile.page != displayedShelfPage) continue; // One tile set only.
                var item = tile.item;
                float width = tile.bounds.width, height = tile.bounds.height;
                const float imgHeight = 104;
                var card = Rect(item.title, shopCards, tile.bounds.x, tile.bounds.y, width, height);
                var frame = MenuArt.Panel(card, MenuArt.Line);
                var face = Rect("Oddment.Surface", card, 2, 2, width - 4, height - 4);
                MenuArt.Panel(face, MenuArt.Surface, true);
        
                var img = Rect("Wardrobe.Image", face, 0, 0, width - 4, imgHeight)
                    .gameObject.AddComponent<RawImage>();
                img.raycastTarget = false;
                SpecialBadge(face, item, width - 4);
                int slot = index;
                ShopStill(img, item, slot, width);
        
                var name = Label(face, item.title, 12, imgHeight + 6, width - 28, WardrobeTabHeight,
                    20, Paper, true);
                name.resizeTextForBestFit = true; name.resizeTextMinSize = 18; name.resizeTextMaxSize = 20;
                name.raycastTarget = false;
                if (inventory.Owns(item.id)) {
                    var state = Label(face, "Owned", 12, height - 32, width - 28, 24, 18, Teal, true, TextAnchor.MiddleLeft);
                    state.raycastTarget = false;
                }
                else if (item.shopFreeClaim)
                {
                    var state = Label(face, "Free", 12, height - 32, width - 28, 24,
                        18, Teal, true, TextAnchor.MiddleLeft);
                    state.raycastTarget = false;
                }
                else
                {
                    var amounts = Rect("Wardrobe.Reward", face, 12, height - 32,
                        width - 28, 24);
                    CurrencyRow(amounts, 16).childAlignment = TextAnchor.MiddleLeft;
                    bool campaign = CampaignShop?.Campaign.outfits.Any(
                        entry => entry.id == item.id) == true;
                    if (!campaign && item.price > 0)
                        CurrencyAmount(Rect("Wardrobe.Gold", amounts, 0, 0, 0, 24), false,
                            item.price.ToString("N0"), 18, Paper);
                    if ((!inventory.IsPreview || campaign) && item.paidPrice > 0) {
                        CurrencyAmount(Rect("Wardrobe.SilverLance", amounts, 0, 0, 0, 24), true,
                            item.paidPrice.ToString("N0"), 18, Paper);
                    }
                    var currencies = amounts.GetComponentsInChildren<ShopCurrencyAmount>();
                    int font = 18;
                    while (font > 14 && currencies.Sum(a => a.GetComponent<LayoutElement>().preferredWidth)
                            + 16 * (currencies.Length - 1) > amounts.rect.width) {
                        font--; // Both amounts stay readable.
                        foreach (var amount in currencies) {
                            amount.amount.fontSize = font; amount.Refresh();
                        }
                    }
                }
                var click = card.gameObject.AddComponent<Button>();
                click.targetGraphic = frame;
                click.onClick.AddListener(() => OpenShopCard(shopCardIndices[click]));
                shopCardIndices[click] = slot;
                shopFocus.Add(click);
            }
            shopPreviews = ReuseShelf(shopPreviews, 0.9392857f);
            shopPreviews.Hold = null;
            shopPreviews.transform.SetParent(shopSurface.transform, false);
            shopPreviews.BeginPage();
            foreach (var tile in shopTiles.Where(tile => tile.page == displayedShelfPage))
                shopPreviews.Add(tile.item.id, tile.item);
            shopPreviews.Prepare();
            Button emptyControl = null;
            if (shopItems.Length == 0) {
                bool shopError = !string.IsNullOrEmpty(inventory.Error);
                Label(shopCards, inventory.Busy ? "Opening" : shopError ? "Offline" :
                    shopTab == 0 ? "No results" : "No " + ShopTabs[shopTab].ToLowerInvariant() + " outfits",
                    48, 76, 1152, TrayRow, 30, Paper, true);
                Label(shopCards, inventory.Busy ? "The hall is restocking."
                    : shopError ? "The hall is quiet offline. Try again when its connection returns."
                    : shopTab == 0 ? "Try another search or filter."
                    : "This hall has nothing to show for you right now.",
                    48, 144, 1100, 64, 22, Muted);
                if (!inventory.Busy && shopTab != 0 && !shopError)
                    emptyControl = shopBrowseAll = AddShopControl("Empty.BrowseAll",
                        "Browse all", shopCards, 48, 236, 264, 52,
                        () => SetShopTab(0), true);
            }
            shopMessage = Label(shopPanel, string.Empty, 280, 744, 1082, 28, 17, Muted);
            if (!inventory.IsPreview && !string.IsNullOrEmpty(inventory.Error)) {
                shopMessage.text = inventory.Error;
                if (PlayFabAccount.Instance.SignedIn)
                    emptyControl = AddShopControl("Retry", "Retry", shopPanel, 1408, 736, 120, WardrobeTabHeight,
                        () => RunShopOperation(PlayFabShopInventory.Instance.RefreshAsync));
            }
            int pageCount = Math.Max(1, (shopTiles.Count + 7) / 8);
            shopPagination = null;
            if (pageCount > 1) {
                var strip = Rect("Wardrobe.Pages", shopPanel, 780, 776, 248, WardrobeTabHeight);
                shopPagination = strip.gameObject;
                AddShopControl("Wardrobe.PagePrevious", MenuIcons.CaretIcon, strip, 0, 0, 48, WardrobeTabHeight,
                    () => MoveShopPage(-1)).interactable = displayedShelfPage > 0;
                Label(strip, $"{displayedShelfPage + 1} / {pageCount}", 64, 6, 120, 32, 20, Muted, false, TextAnchor.MiddleCenter);
                AddShopControl("Wardrobe.PageNext", MenuIcons.CaretIcon, strip, 200, 0, 48, WardrobeTabHeight,
                    () => MoveShopPage(1)).interactable = displayedShelfPage + 1 < pageCount;
            }
            shopFooter = Rect("Wardrobe.StatusStrip", shopPanel, 48,
                840, 1504, WardrobeTabHeight).gameObject;
            MenuArt.Panel((RectTransform) shopFooter.transform, MenuArt.Surface, false).raycastTarget = false;
            shopHelp = Label(shopFooter.transform, string.Empty, 24, 7,
                960, 30, 18, Paper);
            shopHelp.gameObject.AddComponent<MenuPromptStrip>();
            shopRotationLabel = Label(shopFooter.transform, string.Empty, 1056, 7,
                424, 30, 18, Muted,
                alignment: TextAnchor.MiddleRight);
            shopFocus.OnFocused = MoveShopFocus;
            shopFocus.Focus(focusCategory ? activeShopTab :
                shopCardIndices.FirstOrDefault(pair => pair.Value == shopSelection).Key
                    ?? emptyControl ?? activeShopTab);
            TickOddments();

            void WalletAmount(bool paid)
            {
                var slot = Rect(paid ? "Wardrobe.SilverLance" : "Wardrobe.Gold", wallet, 0, 0, 0, TrayRow);
                CurrencyAmount(slot, paid, "0", 18, Paper);
                var amount = slot.GetComponentInChildren<ShopCurrencyAmount>().amount;
                if (paid) shopWallet = amount;
                else shopGoldWallet = amount;
            }
        }
        
        Button AddShopControl(string name, string text, Transform parent, float x,
            float y, float width, float height, Action action, bool selected = false)
        {
            var button = Button(Rect(name, parent, x, y, width, height), text, action, 19);
            button.image.color = selected ? MenuArt.Primary : Color.clear;
            button.GetComponentInChildren<Text>().color = selected ? MenuArt.Surface : Paper;
            shopFocus.Add(button);
            return button;
        }
        
        void InspectShopSelection()
        {
            if (shopTiles.Count == 0) return;
            var item = shopTiles[shopSelection].item;
            if (CampaignShop?.Campaign.outfits.Any(entry => entry.id == item.id) == true)
                ShowCampaignOutfit(item);
            else if (SyrinorAsset.ValidItem(item))
                OpenSyrinorItem(item);
            else ShowShopItem(item);
        }
        
        void LeaveShop() { Back(); }
        
        void MoveShopPage(int direction)
        {
            if (shopTiles.Count == 0) return;
            int target = shopTiles[shopSelection].page + direction;
            int index = shopTiles.FindIndex(candidate => candidate.page == target);
            if (index >= 0) SelectShopItem(index);
        }
        
        void SetShopTab(int tab)
        {
            if (tab == 2) { OpenCollection(); return; }
            shopTab = System.Array.IndexOf(ShopTabOrder, tab) >= 0 ? tab : 0;
            shopSelection = 0;
            shopConfirm = false;
            RebuildOddments(true); // A category choice rebuilds its own list.
        }
        
        void CycleShopTab(int direction)
        {
            int current = System.Array.IndexOf(ShopTabOrder, shopTab);
            SetShopTab(ShopTabOrder[(current + direction + ShopTabOrder.Length) % ShopTabOrder.Length]);
        }
        
        void SelectShopItem(int index)
        {
            if (index < 0 || index >= shopTiles.Count) return;
            bool pageChanged = shopTiles[shopSelection].page != shopTiles[index].page;
            shopSelection = index;
            // A dense page keeps its models resident; only paging rebuilds.
            if (pageChanged) RebuildOddments(false);
        }
        
#if LEFT_OUT_DUPLICATE // another copy of RunShopOperation: the build keeps Assets/Scripts/Core/GameMenu.cs's
        async void RunShopOperation(Func<Task<string>> operation)
        {
            string result = await operation();
            if (Page != MenuPage.Oddments) return;
            RebuildOddments(ReferenceEquals(shopFocus.Current, shopBrowseAll));
            if (!string.IsNullOrEmpty(result)) shopMessage.text = result;
        }
#endif
        
        bool UpdateOddments()
        {
            if (Page != MenuPage.Oddments) return false;
            TickOddments(); // survive a long-open hall crossing UTC midnight
            // A server catalog round-trip owns the controls and the loading
            // veil; Back stays available once it settles.
            if (UpdateWardrobeLoading()) return true;
            bool back = Keyboard.current?.escapeKey.wasPressedThisFrame == true
                || MenuNavigation.Back;
            if (back) { LeaveShop(); return true; }
            if (shopOperationWorking) return true;
            if (Keyboard.current?.tabKey.wasPressedThisFrame == true) {
                CycleShopTab(Keyboard.current.shiftKey.isPressed ? -1 : 1);
                return true;
            }
            if (Gamepad.current?.rightShoulder.wasPressedThisFrame == true) {
                CycleShopTab(1);
                return true;
            }
            if (Gamepad.current?.leftShoulder.wasPressedThisFrame == true) {
                CycleShopTab(-1);
                return true;
            }
            if (Gamepad.current?.buttonNorth.wasPressedThisFrame == true
                    || Keyboard.current?.cKey.wasPressedThisFrame == true) {
                SetShopTab(2);
                return true;
            }
            if (Gamepad.current?.leftTrigger.wasPressedThisFrame == true
                    || Keyboard.current?.pageUpKey.wasPressedThisFrame == true) {
                MoveShopPage(-1); return true;
            }
            if (Gamepad.current?.rightTrigger.wasPressedThisFrame == true
                    || Keyboard.current?.pageDownKey.wasPressedThisFrame == true) {
                MoveShopPage(1); return true;
            }
            if (!OddmentStore.Current.IsPreview && !string.IsNullOrEmpty(OddmentStore.Current.Error)
                && (Gamepad.current?.startButton.wasPressedThisFrame == true
                    || Keyboard.current?.f5Key.wasPressedThisFrame == true)) {
                RunShopOperation(PlayFabShopInventory.Instance.RefreshAsync);
                return true;
            }
            var move = navigation.Read(true,
                true);
            if (move != Vector2Int.zero) {
                if (CampaignShop != null && shopTab == 11
                        && campaignPurchase != null
                        && campaignPurchase.interactable
                        && move.y < 0 && shopFocus.Current != null
                        && shopCardIndices.ContainsKey(shopFocus.Current)) {
                    shopFocus.Focus(campaignPurchase);
                } else if (CampaignShop != null && shopTab == 11
                        && move.y > 0 && shopFocus.Current == campaignPurchase
                        && shopCardIndices.Count > 0) {
                    shopFocus.Focus(shopCardIndices.First(pair => pair.Value == shopSelection).Key);
                } else if (move.y < 0 && shopFocus.Current?.name == "Wardrobe.Search"
                        && shopCardIndices.Count > 0)
                    shopFocus.Focus(shopCardIndices.First(
                        pair => pair.Value == shopSelection).Key);
                else if (move.x > 0 && shopFocus.Current?.name.StartsWith("shop.tab.", StringComparison.Ordinal) == true
                        && shopCardIndices.Count > 0) {
                    shopFocus.Focus(shopCardIndices.First(
                        pair => pair.Value == shopSelection).Key);
                }
                else if (move.x > 0 && shopFocus.Current?.name.StartsWith("shop.tab.", StringComparison.Ordinal) == true
                        && shopBrowseAll != null)
                    shopFocus.Focus(shopBrowseAll);
                else if (move.x < 0 && shopFocus.Current != null
                        && (shopFocus.Current.name == "Empty.BrowseAll"
                            || (shopCardIndices.TryGetValue(shopFocus.Current, out int column)
                                && shopTiles[column].bounds.x == 0)))
                    shopFocus.Focus(activeShopTab);
                else shopFocus.Move(move);
                sound?.MenuMove();
            }
            if (MenuNavigation.Confirm) shopFocus.Activate();
            return true;
        }
        
        void TickOddments()
        {
            if (shopDirty && !OddmentStore.Current.Busy && !shopOperationWorking
                    && !DialogOpen) {
                shopDirty = false;
                if (ShopSignature() != shopSignature) {
                    RebuildOddments(false);
                    return;
                }
            }
            if (shopHelp != null) {
                shopHelp.text = shopTab == 11
                    ? "Browse by name · Earn: reward · Limited: safe purchase"
                    : "Choose to wear, preview, or purchase";
            }

            var now = DateTimeOffset.UtcNow;
            if (OddmentStore.Current.IsPreview && shopDay != now.UtcDateTime.Date
                    .ToString("yyyy-MM-dd")) {
                shopConfirm = false; BuildOddments();
                return; // New UTC day.
            }
            if (OddmentStore.Current is PlayFabShopInventory playFabShop
                    && PlayFabAccount.Instance.SignedIn) {
                // Monotonic elapsed time is stored against one UTC deadline, so
                // a local clock change cannot turn one minute into many catalog
                // requests or hide a newly rotated offer.
                long serverTime = playFabShop.ServerNow.ToUnixTimeMilliseconds();
                if (shopRotationLabel != null)
                    shopRotationLabel.text = ShopRotationClock.Label(
                        playFabShop.RotatesAt, serverTime);
                long rotationTime = playFabShop.RotatesAt;
                if (playFabShop.OfferChangesAt > 0
                        && (rotationTime <= 0
                            || playFabShop.OfferChangesAt < rotationTime))
                    rotationTime = playFabShop.OfferChangesAt;
                if (shopRotationClock.ShouldRefresh(rotationTime, serverTime,
                        Time.realtimeSinceStartupAsDouble, playFabShop.Busy
                        || shopOperationWorking || DialogOpen)) {
                    RunShopOperation(playFabShop.RefreshAsync);
                }
            }
            TickWardrobeLoading(
                shopSurface, StoreBlocking || shopOperationWorking);
            if (pendingShopShow != null && shopPreviews != null
                    && !shopPreviews.Loading) {
                var show = pendingShopShow; pendingShopShow = null;
                show();
            }
            shopWallet.text = OddmentStore.Current.Profile.paidBalance.ToString("N0");
            shopGoldWallet.text = OddmentStore.Current.Profile.balance.ToString("N0");
        }
        
        void OpenPartyChat()
        {
            var party = PartyService.Instance;
            if (party == null || !party.InParty || !TutorialGate.SocialAllowed(world))
                return;
            if (TrayOpen) CloseTray();
            var panel = BeginDialog("PartyChat", "Party Chat", CloseDialog, 1080, 700);
            const float viewportTop = 140;
            const float viewportHeight = 348;
            var viewport = Rect("Chat.Viewport", panel, 32,
                viewportTop, panel.rect.width - 64, viewportHeight);
            MenuArt.Panel(viewport, MenuArt.Inset);
            viewport.gameObject.AddComponent<RectMask2D>();
            partyChatScroll = viewport.gameObject.AddComponent<ScrollRect>();
            partyChatScroll.horizontal = false;
            partyChatScroll.inertia = false;
            partyChatScroll.scrollSensitivity = 42;
            partyChatScroll.movementType = ScrollRect.MovementType.Clamped;
            partyChatScroll.viewport = viewport;
            partyChatContent = Rect("Chat.Content", viewport, 0, 0,
                panel.rect.width - 64, viewportHeight);
            partyChatScroll.content = partyChatContent;
            partyChatStatus = Label(panel, string.Empty, 32, viewportTop + viewportHeight + 17,
                panel.rect.width - 64, 48, 18, Muted);
            partyChatStatus.supportRichText = false;
            float bottom = viewportTop + viewportHeight + 96;
            DialogButton(panel, "Chat.Top", "Top", 32, bottom, 156, () => ScrollPartyChat(-1000));
            DialogButton(panel, "Chat.Bottom", "Bottom", 200, bottom, 156,
                () => ScrollPartyChat(1000));
            partyChatWrite = DialogButton(panel, "Chat.Write", "Write a message",
                368, bottom, 280, ComposePartyChat);
            partyChatRetry = DialogButton(panel, "Chat.Retry", "Retry message", 368,
                bottom, 280, () => RunPartyChatOperation(party.RetryPendingChatAsync));
            partyChatDiscard = DialogButton(panel, "Chat.Discard", "Discard", 660,
                bottom, 180, () => RunPartyChatOperation(party.DiscardPendingChatAsync));
            DialogButton(panel, "Chat.Close", "Cancel", 852, bottom, 196, CloseDialog);
            partyChatRevision = -1;
            UpdatePartyChat();
            dialogFocus.Focus(partyChatWrite.gameObject.activeSelf ? partyChatWrite : partyChatRetry);
        }
        
        void ScrollPartyChat(float amount)
        {
            if (partyChatContent == null || partyChatScroll == null) return;
            float expansion = Mathf.Max(0,
                partyChatContent.rect.height - partyChatScroll.viewport.rect.height);
            partyChatContent.anchoredPosition = new Vector2(0, Mathf.Clamp(
                partyChatContent.anchoredPosition.y - amount, 0, expansion));
        }
    }
}
