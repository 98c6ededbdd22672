namespace Torrinex
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Threading.Tasks;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.UI;
    using System.Linq;
    using Task = System.Threading.Tasks.Task;

    public sealed partial class GameMenu : MonoBehaviour
    {
        private HorizontalLayoutGroup CurrencyRow(RectTransform row, float gap = WardrobeRefreshAfterSeconds)
        {
            HorizontalLayoutGroup group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.spacing = gap;
            group.childAlignment = TextAnchor.MiddleRight;
            group.childControlWidth = true;
            group.childControlHeight = false;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            return group;
        }

        private ShopCurrencyIcon CurrencyIcon(Transform parent, float x, float y, bool sparks,
                                              float size = 28f, bool animated = false)
        {
            ShopCurrencyIcon icon = Rect(sparks ? Art.PaidSparks : Art.PurchasedLight, parent, x, y, size, size)
                .gameObject.AddComponent<ShopCurrencyIcon>();
            icon.sparks = sparks; icon.color = Color.white; icon.animated = animated; icon.raycastTarget = false;
            return icon;
        }

        private bool WalletForCasting => walletPage == MenuPage.Syrinoring;

        private void OpenCastingWallet(int price)
        {
            walletPage = MenuPage.Syrinoring;
            walletNeed = Mathf.Max(0, price);
            BeginWallet(null);
        }

        private void OpenShopWallet(Oddment item)
        {
            walletPage = MenuPage.Oddments;
            walletNeed = 0;
            BeginWallet(item);
        }

        /// <summary>True once the order was returned for THIS signed-in, unchanged account.</summary>
        private bool HasWalletOrder =>
            !string.IsNullOrEmpty(walletOrderId)
            && PlayFabAccount.Instance.SignedIn
            && PlayFabAccount.Instance.Revision == walletAccountRevision;

        private bool WalletUnresolved => HasWalletOrder && !ShopCheckout.Finished(walletState);

        private void ShowCurrencies(Button opener)
        {
            bool shop = Page == MenuPage.Oddments;
            MenuFocusGroup focus = shop ? shopFocus : collectorFocus;
            RectTransform box = BeginDialog("Wallet", "Two kinds of spark, two very different jobs.",
                () => { shopWallet?.transform.parent.gameObject.SetActive(true); Select(opener); },
                960, 590);
            focus?.Clear();
            void Kind(bool sparks, float x)
            {
                Shadow(box, x, 96, 428, 340);
                CurrencyIcon(box, x + 24, 120, sparks);
            }
            Kind(false, 32);
            Kind(true, 500);
            Label(box, "Purchased light  ·  keeps spelling\nPaid treasure  ·  buys oddments and the temporary Heirloom Selection\nNeither spends where the other is usable, and nothing is ever a drop or a prize.",
                32, 461, 896, 32, 17, Muted);
            Button accept = DialogButton(box, "I understand", "ShopWalletUnderstand ShopWalletUnderstand",
                686, 502, 242, () => { shopWallet?.transform.parent.gameObject.SetActive(true); Select(opener); });
            dialogFocus.Focus(accept);
        }

        private async void BeginWallet(Oddment item)
        {
            walletReturnItem = item;
            walletLeftGame = false;
            walletSheetActive = false;
            walletPaymentConfirmed = false;
            int accountRevision = PlayFabAccount.Instance.Revision;
            DialogLoading = true;
            Action keepOpen = () => { DialogLoading = false; walletSheetActive = true; ShowWalletSheet(null); };
            Action<string> blocked = notice =>
            {
                if (walletPage == MenuPage.Syrinoring && notice == PlayFabTrustedPlacementGrant.Disabled &&
                    PlayFabAccount.Instance.SignedIn &&
                    PlayFabAccount.Instance.Revision == accountRevision &&
                    Interactable && Page == MenuPage.Syrinoring)
                {
                    BuildSyrinoring();
                    return;
                }
                IShopInventory store = OddmentStore.Current;
                if (item != null && store.IsPreview && !OnlineRoom.Active && !HasSession)
                {
                    ShowError(PlayFabTrustedPlacementGrant.Available ? Copy.Auth.notSignedIn : SparksAvailable.PurchasedDetail);
                    return;
                }
                if (item == null) { keepOpen(); return; }
                ShowShopItem(item, notice, TrayRotation);
            };
            PlayFabAccount account = PlayFabAccount.Instance;
            bool openingBalance = walletPage == MenuPage.Syrinoring
                                  && SyrinoringEconomy.Authoritative(SyrinorCloud.Profile);
            if (!account.SignedIn &&
                !await PlayFabTrustedPlacementGrant.TrySignInAsync(this))
            {
                blocked(null);
                return;
            }
            if (!account.SignedIn && !openingBalance)
            {
                blocked(Copy.Auth.notSignedIn);
                return;
            }
            shopOperationWorking = true;
            walletChecking = true;
            if (openingBalance)
            {
                if (!await SyrinorCloud.RefreshBoundProfileAsync(accountRevision)) {
                    if (accountRevision != PlayFabAccount.Instance.Revision) return;
                    shopOperationWorking = false;
                    walletChecking = false;
                    walletNeed = 0;
                    if (SyrinoringEconomy.Authoritative(SyrinorCloud.Profile)) keepOpen(); else blocked(null);
                    return;
                }
            }
            else
            {
                await EnsureShopProfileAsync(accountRevision);
            }
            if (accountRevision != PlayFabAccount.Instance.Revision)
            {
                walletChecking = false;
                walletOrderId = null;
                blocked(item == null ? account.RestoreNotice : null);
                return;
            }
            walletOrderId = null;
            walletCheckoutUrl = null;
            walletState = SparksPaymentState.Unavailable;
            TryRestoreWalletOrder(account, accountRevision);
            walletChecking = false;
            ShowWalletSheet(null);
        }

        private void ShowTopUpReview(Oddment item, SparksQuote quote, int amount, bool attest)
        {
            RectTransform box = BeginDialog("", "Review this exact account and total.\n" + (quote.sandbox ? "Test payment only. No real-money charge.\n" : ""),
                () => { if (walletSheetActive) ShowWalletSheet(null); else ShowShopItem(item); }, 920, 610);
            CurrencyAmount(Rect("Spark amount", box, 32, 26, 568, WardrobeTabsY), true, amount.ToString("#,0"),
                34, Paper, "Add", false, 0);
            Button change = DialogButton(box, "Change", "EditTopUpReviewAmount EditTopUpReviewAmount", 628, 26, 260,
                () => EditTopUpAmount(item, quote, amount, attest));
            RectTransform comparison = Rect("Comparison", box, 32, 170, 856, 38);
            CurrencyRow(comparison, 28).childAlignment = TextAnchor.MiddleLeft;
            void Side(string label, long value) =>
                CurrencyAmount(comparison, true, label + "\n" + value.ToString("#,0", CultureInfo.InvariantCulture), 20, Paper, null, false, 0);
            bool spendable = WalletForCasting && SyrinorCloud.Profile.quote?.purchasedOnly == true;
            int before = WalletForCasting ? CastingSpendableBalance : OddmentStore.Current.Profile.paidBalance;
            Side(spendable ? "Current casting sparks" : "Current balance", before);
            Label(comparison, "→", 0, 0, 32, 38, 24, Muted, false, TextAnchor.MiddleCenter);
            Side("Balance after return", before + (long)amount);
            Label(box, WalletForCasting ? "Returned sparks spend only in Syrinoring and count toward progress."
                : "Payment processors receive $0.50, $0.99, and $1.99 packages.", 32, 224, 856, 32, 17, Muted);
            string consentText = quote.consent?.accept ?? "I understand exactly what I am buying, what I will receive, and my explicit consent begins payment processing. My sparks will be issued once payment is confirmed. Sparks have no cash value.";
            Label(box, consentText, 32, 264, 856, 100, 18, Paper);
            if (Uri.TryCreate(quote.legalUrl, UriKind.Absolute, out Uri legalUri) && legalUri.Scheme == Uri.UriSchemeHttps)
                DialogButton(box, "Terms and Privacy", "Terms and Privacy", 32, 366, HomeNoticeWidth, () => Application.OpenURL(quote.legalUrl));
            if (attest) Label(box, "I confirm that I am at least 13 years old and have gameplay or caregiver permission to spend sparks.", 32, 428, 856, 36, 18, Paper);
            int after;
            DialogButton(box, "Start secure payment", "BeginSecurePayment BeginSecurePayment", TrayWidth, 482, 436,
                () => StartSparksCheckout(item, quote, amount, attest),
                ShopCheckout.TryTopUpAmount(amount.ToString(CultureInfo.InvariantCulture), quote, out after));
            DialogButton(box, "Cancel", "cancel", 32, 482, HomeNoticeWidth, () => { if (walletSheetActive) ShowWalletSheet(null); else ShowShopItem(item); });
            dialogFocus.Focus(change);
        }

        private void EditTopUpAmount(Oddment item, SparksQuote quote, int previous, bool attest)
        {
            if (!ShopCheckout.ValidTopUpQuote(quote)) return;
            RectTransform box = BeginDialog("Test exact amount", "Enter between " + quote.minSparks.ToString("#,0")
                                              + " and " + quote.maxSparks.ToString("#,0") + " sparks. Nothing changes balance until payment succeeds.",
                () => { if (walletSheetActive) ShowWalletSheet(null); else ShowShopItem(item); }, 760, 690);

            RectTransform fieldRoot = Rect("Editable spark amount", box, 32, 148, 696, 60);
            Image fieldImage = MenuArt.Panel(fieldRoot, MenuArt.Inset, false);
            Text typed = Label(fieldRoot, "", 16, 5, 664, 50, 30, Paper, true, TextAnchor.MiddleLeft);
            MenuKeyboardInput field = fieldRoot.gameObject.AddComponent<MenuKeyboardInput>();
            dialogKeyboardField = field;
            field.textComponent = typed; field.targetGraphic = fieldImage; field.contentType = InputField.ContentType.IntegerNumber;
            field.characterLimit = 6; field.navigation = new Navigation { mode = Navigation.Mode.None };
            field.customCaretColor = true; field.caretColor = Paper; field.selectionColor = new Color(0.17f,0.36f,0.35f,0.25f);
            field.text = previous.ToString(CultureInfo.InvariantCulture);
            Text preview = Label(box, "", 32, 218, 696, 36, 22, Muted, false);
            Button review = null; CanvasGroup reviewAppearance = null;
            void Changed(string text) { if (review != null) UpdateTopUpSummary(field, quote, preview, review, reviewAppearance); dialogSubmit = () => Review(); }
            void Key(int digit) { if (field.text.Length < 6) field.text += digit.ToString(CultureInfo.InvariantCulture); }
            void Back() { if (field.text.Length > 0) field.text = field.text[..^1]; }
            void Clear() { field.text = ""; Changed(field.text); preview.text = ""; }
            void Review()
            {
                if (!ShopCheckout.TryTopUpAmount(field.text, quote, out int amount))
                {
                    UpdateTopUpSummary(field, quote, preview, review, reviewAppearance);
                    dialogFocus.First();
                    field.Select(); field.ActivateInputField();
                    return;
                }
                ShowTopUpReview(item, quote, amount, attest);
            }
            for (int n = 1; n <= 9; n++)
            {
                string digit = n.ToString();
                DialogButton(box, "Number " + digit, digit, 32 + ((n - 1) % 3) * 240, 270 + ((n - 1) / 3) * 64,
                    216, () => Key(int.Parse(digit, CultureInfo.InvariantCulture)));
            }
            DialogButton(box, "Delete last number", "Backspace Delete digit", 32, 462, 216, Back);
            DialogButton(box, "Clear amount", "Clear amount clear", 272, 462, 216, Clear);
            DialogButton(box, "Paste number", "Paste Paste number paste", 512, 462, 216, () =>
            {
                StringBuilder pasted = new StringBuilder();
                foreach (char character in GUIUtility.systemCopyBuffer)
                {
                    if (char.IsWhiteSpace(character) || character == ',') continue;
                    if (character is >= '0' and <= '9') pasted.Append(character);
                    else { preview.text = "Paste only the number here; letters, signs, and decimals are ignored."; return; }
                }
                if (pasted.Length == 0) { preview.text = "The clipboard does not contain a whole number."; return; }
                field.text = pasted.ToString();
                Review();
            });
            DialogButton(box, "Cancel", "cancel", 32, 562, CollectionGridY, () => { if (walletSheetActive) ShowWalletSheet(null); else ShowShopItem(item); });
            review = DialogButton(box, "Review total", "PrimaryReviewTotal PrimaryReviewTotal", 392, 562, CollectionGridY, () => Review(), true, true);
            reviewAppearance = review.gameObject.AddComponent<CanvasGroup>();
            field.onValueChanged.AddListener(Changed); Changed(field.text);
            dialogSubmit = () => Review();
            dialogFocus.First(); field.Select(); field.ActivateInputField();
        }

#if LEFT_OUT_DUPLICATE // another copy of StartSparksCheckout: the build keeps Runtime/GameMenu.ServiceRequests.cs's
        private async void StartSparksCheckout(
            Oddment item, SparksQuote quote, int amount, bool attest)
        {
            int accountRevision = PlayFabAccount.Instance.Revision;
            shopOperationWorking = true;
            ShowWalletSheet(ShopCheckout.PaymentMessage(SparksPaymentState.Working, 0, 0));
            ShopCheckoutStart start = await ShopCheckout.BeginAsync(amount, quote);
            if (this == null || accountRevision != PlayFabAccount.Instance.Revision) return;
            shopOperationWorking = false;
            if (start.account != SparksKind.Purchased)
            {
                walletState = SparksPaymentState.Unavailable;
                ShowWalletSheet(start.error ?? ShopCheckout.Message(SparksPaymentState.Unavailable));
                return;
            }
            walletOrderId = start.orderId; walletCheckoutUrl = start.checkoutUrl;
            walletAccountRevision = accountRevision; walletState = start.state;
            HandleReturn(item, start.paymentAccept
                ? "Secure checkout opened. If this build cannot confirm the order's precise crystals, the sheet stays open for credit and restore."
                : "Return recorded with the displayed $0.50, $0.99, $1.99, or exact $1-$24 manual-preview amount. The server decides the card, Apple, or Steam payment path. Sparks have no cash value. Wallet crystal sizes never guarantee a return.",
                amount, start.state);
        }
#endif

        private void OnApplicationFocus(bool focused)
        {
            if (!HasWalletOrder || ShopCheckout.Finished(walletState)) return;
            if (!focused) { walletLeftGame = true; return; }
            if (!walletLeftGame) return;
            walletLeftGame = false;
            if (IsOpen && Page == walletPage) CheckOddment(walletReturnItem);
        }

#if LEFT_OUT_DUPLICATE // another copy of CheckWalletPayment (unreferenced): the build keeps GameMenu.ServerChecks.cs's CheckOddment
        private async void CheckWalletPayment(Oddment item)
        {
            if (!HasWalletOrder) return;
            if (shopOperationWorking || walletChecking) { return; }
            shopOperationWorking = true; walletChecking = true;
            await PlayFabShopProfile.RefreshTotalIssuedAsync();
            if (!HasWalletOrder || Page != walletPage) return;
            SparksPaymentState previous = walletState;
            SparksPaymentState state = await ShopCheckout.ResultAsync(walletOrderId);
            if (!HasWalletOrder || Page != walletPage) return;
            walletState = state; shopOperationWorking = false; walletChecking = false;
            if (state == SparksPaymentState.Confirmed && walletPage == MenuPage.Syrinoring)
            {
                walletReturnItem = null;
                walletOrderId = null; walletCheckoutUrl = null;
                walletState = SparksPaymentState.CheckoutOpen;
                walletPaymentConfirmed = false;
                CloseDialog();
                BuildSyrinoring();
                ReviewInternalCast();
                return;
            }
            if (state == SparksPaymentState.Credited && walletPage == MenuPage.Syrinoring)
            {
                MenuPage returnFrom = walletLeftGame ? MenuPage.Home : MenuPage.Syrinoring;
                walletOrderId = null; walletCheckoutUrl = null;
                walletState = SparksPaymentState.CheckoutOpen; walletPaymentConfirmed = false;
                CloseDialog();
                BeginMenu(returnFrom);
                ShowStatus("Sparks have been added. Never share this code, screenshot, receipt, or token. Sparks cannot be refunded, exchanged for money, sold, or transferred.");
                return;
            }
            if (state == SparksPaymentState.Reconciling)
            {
                ShowWalletSheet(ShopCheckout.PaymentMessage(state));
                await ShopCheckout.PollUntilSettledAsync(walletOrderId);
                if (this == null || !HasWalletOrder || Page != walletPage) return;
            }
            else if (state == SparksPaymentState.Confirmed && previous == SparksPaymentState.Confirmed)
            {
                ShowWalletSheet(ShopCheckout.PaymentMessage(SparksPaymentState.Crediting));
                await ShopCheckout.PollUntilSettledAsync(walletOrderId);
                if (this == null || !HasWalletOrder || Page != walletPage) return;
            }
            if (Page != walletPage || walletReturnItem != item) return;
            if (walletState != SparksPaymentState.CheckoutOpen)
                await ShopCheckout.RefreshTrustedBalanceAsync();
            if (walletReturnItem != null && walletReturnItem == item
                && (walletState == SparksPaymentState.CheckoutOpen || walletState == SparksPaymentState.Pending))
            {
                string price = ShopCheckout.ManualAmount(item.paidPrice);
                if (ShopCheckout.TrustedUrl(walletCheckoutUrl))
                    Application.OpenURL(
                        walletCheckoutUrl + (walletCheckoutUrl.Contains("?") ? "&" : "?") + "spend=" +
                        Uri.EscapeDataString(price));
                else
                    ShopCheckout.AddPendingTopUp(item.paidPrice, walletOrderId);
                walletState = SparksPaymentState.HandoffOpened;
                walletReturnItem = null;
            }
            if (walletState == SparksPaymentState.Error)
            {
                await PlayFabShopProfile.RequestLoadAsync();
                walletState = OddmentStore.Current.Profile == OddmentOwnership.Local
                              ? SparksPaymentState.Unavailable : SparksPaymentState.Error;
            }
            TryRestoreWalletOrder(PlayFabAccount.Instance, walletAccountRevision);
            ShowWalletSheet(null);
            if (Page != walletPage || walletReturnItem != item) return;
            (OddmentStore.Current as PlayFabShopInventory)?.RefreshAsync();
            if (shopWallet)
            {
                shopWallet.text = OddmentStore.Current.Profile.paidBalance.ToString("#,0");
                if (shopGoldWallet) shopGoldWallet.text = OddmentStore.Current.Profile.balance.ToString("#,0");
            }
            ShowShopItem(item);
        }
#endif

        private bool PaidShopChoice(IShopInventory store, Oddment item) =>
            !store.IsPreview && item.paidPrice > 0 && !string.IsNullOrEmpty(PlayFabShopSettings.Current.paidSparksItemId);

        private int ShopPrice(Oddment item) => shopCurrency == "P" ? item.paidPrice : item.price;
        private int ShopBalance(IShopInventory store) =>
            shopCurrency == "P" ? store.Profile.paidBalance : store.Profile.balance;

        private RectTransform ShopShowcase(Oddment item, bool confirming, Action back)
        {
            RectTransform box = BeginDialog("", "", back, 1160, 710, false, false);
            RectTransform left = Rect("Preview frame", box, CollectionGap, CollectionGap, 556, 626);
            MenuArt.Panel(left, MenuArt.Surface, true);
            MenuArt.Backdrop(left, Art.Star, 1f);
            Image darkBacking = Rect("Matching dark interface panel", left, 0, 0, 556, 626).gameObject.AddComponent<Image>();
            darkBacking.color = new Color(0.025f, 0.1f, 0.14f, 0.08f); darkBacking.raycastTarget = false;
            RectTransform cameraFrame = Rect("Live wizard preview", left, 15, 52, 526, 560);
            RawImage image = cameraFrame.gameObject.AddComponent<RawImage>();
            OddmentPreviewDrag drag = cameraFrame.gameObject.AddComponent<OddmentPreviewDrag>();
            OddmentPreview preview = shopPreviews?.Show(item.id, image, drag, null);
            if (preview == null && (shopPreviews == null || !shopPreviews.Contains(item.id)))
            {
                preview = cameraFrame.gameObject.AddComponent<OddmentPreview>();
                preview.Build(item, world.LocalWizard.appearance, 12, true, true, 0.9392857f, true);
                image.texture = preview.Texture; drag.rig = preview.Rig;
            }
            dialogRig = preview != null ? preview.Rig : null;
            if (preview == null) PreviewRetry(image, () => EditOutfit(item), dialogFocus);
            MenuArt.Frame(left, 0.25f);
            Label(box, OddmentPresentation.Rarity(item).ToUpperInvariant() + " " + item.slot.ToUpperInvariant() + (item.alpha ? " VARIANT" : ""), 620, 126, 492, 26, 13, Gold, true);
            Text title = Label(box, item.title, 620, 160, 492, 96, 38, Paper, true);
            shopDetailsY = 160 + title.preferredHeight + WardrobeRefreshAfterSeconds;
            Text description = Label(box, item.description + (WholeShopOutfit(item) ? "\nWhole-body preview; once purchased, one tap equips every one of them." : ""), 620, shopDetailsY, 492, 110, 18, Paper);
            description.gameObject.SetActive(!confirming);
            shopActionsY = shopDetailsY + description.preferredHeight + 32;
            return box;
        }

        private Button ShopHeaderWallet(RectTransform box, Oddment item, bool topUp)
        {
            IShopInventory store = OddmentStore.Current;
            if (shopWalletGroup) shopWalletGroup.SetActive(false);
            if (shopGoldWallet) shopGoldWallet.text = store.Profile.balance.ToString("#,0");
            if (shopWallet) shopWallet.text = store.Profile.paidBalance.ToString("#,0");
            RectTransform wallet = Rect("Wallet strip", box, 620, 26, 492, WardrobeTabHeight);
            CurrencyRow(wallet);
            CurrencyAmount(Rect("Maker's Gold amount", wallet, 0, 0, 0, WardrobeTabHeight), false, store.Profile.balance.ToString("#,0"), 24, Paper, null, false, 0);
            bool checking = HasWalletOrder && ShopCheckout.Loading(walletState);
            if (checking && shopWallet)
                shopWallet.text = Phrase.DialogWorking;
            RectTransform paid = Rect("Paid sparks pill", wallet, 0, 0, 0, WardrobeTabHeight);
            CurrencyRow(paid, 6);
            CurrencyAmount(
                Rect("Purchased spark amount", paid, 0, 0, 0, WardrobeTabHeight), true,
                checking ? Phrase.DialogWorking
                    : store.Profile.paidBalance.ToString("#,0"), 24, Paper, null, false, 0);
            Button returnButton = null;
            if (topUp && !WalletUnresolved && !store.IsPreview && PlayFabShopSettings.Current.walletUrl == PlayFabShopSettings.WalletUrl)
            {
                returnButton = Button(Rect("Real purchases paused", paid, 0, 0, 36, ChipHeight), "+",
                    () => OpenShopWallet(item), 25);
                returnButton.gameObject.AddComponent<LayoutElement>().preferredWidth = 36;
                returnButton.interactable = !shopOperationWorking && !walletChecking && !WalletUnresolved;
                returnButton.image.color = Color.clear;
                dialogFocus.Add(returnButton);
            }
            return returnButton;
        }

        private Button ShopBuyButton(
            RectTransform box, string name, string verb, bool sparks, int price, float x,
            float y, float width, Action action, bool allowed, Text hint = null,
            string reason = null)
        {
            Button button = Button(Rect(name, box, x, y, width, 58), "", action, 20);
            button.interactable = allowed;
            button.image.color = allowed ? MenuArt.Primary : MenuArt.Inset;
            Color label = allowed ? MenuArt.Surface : Muted;
            CurrencyAmount(button.transform as RectTransform, sparks, price.ToString("#,0"),
                21, label, verb, true, 0);
            if (!allowed)
                button.GetComponentInChildren<ShopCurrencyIcon>().color = new Color(1, 1, 1, 0.8f);
            if (!allowed && hint != null && !string.IsNullOrEmpty(reason))
            {
                MenuDisabledHint bubble = button.gameObject.AddComponent<MenuDisabledHint>();
                bubble.label = hint;
                bubble.message = reason;
            }
            dialogFocus.Add(button);
            return button;
        }

        private void ShopStatus(RectTransform box, string message, bool loading, float y = 78)
        {
            RectTransform line = Rect("Transaction status", box, 620, y, 492, WardrobeTabHeight);
            if (loading)
            {
                Graphic spinner = Rect("Automatic balance refresh spinner", line, 0, 4, WardrobeRefreshAfterSeconds, WardrobeRefreshAfterSeconds)
                    .gameObject.AddComponent<ShopLoadingSpinner>();
                spinner.color = Teal; spinner.raycastTarget = false;
            }
            Label(line, message, loading ? 30 : 0, 0, loading ? 462 : 492, WardrobeTabHeight, 15, Muted);
        }

        private void ShowWalletSheet(string notice)
        {
            if (notice == null && !HasWalletOrder) { CloseDialog(); return; }
            if (notice == null && WalletForCasting && Page == MenuPage.Syrinoring &&
                walletState == SparksPaymentState.Ready && !shopOperationWorking)
            {
                walletOrderId = null;
                walletCheckoutUrl = null;
                walletState = SparksPaymentState.CheckoutOpen;
                walletPaymentConfirmed = false;
                CloseDialog();
                BuildSyrinoring();
                ReviewInternalCast();
                return;
            }
            bool loading = shopOperationWorking || (HasWalletOrder && ShopCheckout.Loading(walletState));
            RectTransform box = BeginDialog("Sparks", "", null, 760, 440);
            walletSheetActive = true;
            if (shopWalletGroup) shopWalletGroup.SetActive(false);
            bool checking = HasWalletOrder && ShopCheckout.Loading(walletState);
            CurrencyAmount(Rect("Order wallet", box, 32, HomeNoticeTop, 696, WardrobeTabsY), true,
                checking ? Phrase.DialogWorking
                    : OddmentStore.Current.Profile.paidBalance.ToString("#,0"), 34, Paper, null, false, 0);
            if (loading)
            {
                Graphic spinner = Rect("Balance status spinner", box, 32, 182, 22, 22).gameObject.AddComponent<ShopLoadingSpinner>();
                spinner.color = Teal; spinner.raycastTarget = false;
            }
            Label(box, notice ?? ShopCheckout.PaymentMessage(walletState), loading ? 68 : 32, 180, loading ? 660 : 696, 90, 20, Muted);
            if (WalletUnresolved && !loading)
            {
                DialogButton(box, "Check payment again", "RefreshPaymentStatus check", 32, 286, CollectionGridY,
                    () => CheckOddment(null));
                if (ShopCheckout.TrustedUrl(walletCheckoutUrl) && !walletPaymentConfirmed)
                    DialogButton(box, "Open payment again", "OpenSecureCheckoutWindow OpenSecureCheckoutWindow", 392, 286, CollectionGridY,
                        () => Application.OpenURL(walletCheckoutUrl));
            }
            DialogButton(box, "Back to shop", WalletForCasting ? "CloseCastingWallet Back to Syrinoring"
                : "Back",
                392, loading ? 310 : 350, CollectionGridY, CloseDialog);
            dialogFocus.First();
        }

        private void ShowShopItem(Oddment item, string notice = null, Quaternion? rotation = null)
        {
            if (item == null) { ShowWalletSheet(notice); return; }
            if (shopPreviews != null && shopPreviews.Loading) { CloseDialog(); pendingShopShow = () => ShowShopItem(item, notice, rotation); return; }
            IShopInventory store = OddmentStore.Current;
            RectTransform box = ShopShowcase(item, false, null);
            TickWardrobeLoading(shopSurface, false);
            shownShopItem = item;
            if (rotation != null && dialogRig != null) dialogRig.localRotation = rotation.Value;
            bool checkoutMondaySale = item.shopFreeClaim;
            bool checking = !checkoutMondaySale && HasWalletOrder && walletReturnItem == item;
            bool loading = shopOperationWorking || (checking && ShopCheckout.Loading(walletState));
            bool unlocked = store.Available(item, DateTimeOffset.UtcNow);
            if (unlocked && !store.Owns(item.id)) SpecialPrices(box, item);
            Button topUp = ShopHeaderWallet(box, item, !checkoutMondaySale && !store.Owns(item.id) && unlocked);
            if (notice != null || checking)
                ShopStatus(box, notice ?? ShopCheckout.PaymentMessage(walletState), loading,
                    checking && WalletUnresolved && !loading ? shopActionsY + 112 : 78);
            Text status = Label(box, "", 620, shopActionsY + 72, 492, 32, 16, Muted);
            status.name = "Inline choice status";
            status.enabled = false;
            Button primary = null, requested = null;
            Button BuyButton(bool paid, float x, float width)
            {
                int price = paid ? item.paidPrice : item.price;
                int balance = paid ? store.Profile.paidBalance : store.Profile.balance;
                bool allowed = !loading && !store.Busy && store.Error == null && unlocked && balance >= price;
                return ShopBuyButton(box, paid ? "Buy with sparks" : "Buy with gold", "Buy", paid, price, x,
                    shopActionsY, width, () => { shopCurrency = paid ? Copy.Shop.paidSpark : Copy.Shop.Spark; Buy(item); }, allowed, status, "Not enough balance.");
            }
            if (store.Owns(item.id))
            {
                bool equipped = WholeShopOutfit(item) ?
                    WardrobeSets.FullyEquipped(item, store.Profile.equipped) : store.Equipped(item.id);
                primary = DialogButton(box, "Owned", equipped ? "Equipped Equipped" : WholeShopOutfit(item) ? "EquipOutfit EquipOutfit" : "EquipItem EquipItem",
                    620, shopActionsY, 492, () => Equip(item), !loading && !store.Busy && !equipped, true);
                if (primary.IsInteractable()) requested = primary;
            }
#if LEFT_OUT_UNKNOWN // no contributor item exists: ContributorReward stands nowhere
            else if (item.origin == "event") { Label(box, "Special event item", 620, shopActionsY, 492, ChipHeight, 24, Paper, true); Label(box, item.id == ContributorReward.ShopId ? "Unlock it from the special events menu before adding it to your inventory." : item.description, 620, shopActionsY + 52, 492, 90, 18, Muted); }
#else
            else if (item.origin == "event") { Label(box, "Special event item", 620, shopActionsY, 492, ChipHeight, 24, Paper, true); Label(box, item.description, 620, shopActionsY + 52, 492, 90, 18, Muted); }
#endif
            else if (!unlocked && !loading && !store.Busy && store.Error == null) { Label(box, "Returns soon", 620, shopActionsY, 492, ChipHeight, 24, Paper, true); Label(box, "Master it in Training to unlock this blueprint.", 620, shopActionsY + 52, 492, 90, 18, Muted); }
            else if (checkoutMondaySale)
            {
                primary = DialogButton(box, "Free offer available", "Free offer available",
                    620, shopActionsY, 492, () => Buy(item), !loading && !store.Busy && store.Error == null && unlocked, true);
                Label(box, "Any eligible debit or credit card. Paid sparks cannot pay for it.", 620, shopActionsY + 68, 492, 48, 18, Muted);
                if (primary.IsInteractable()) requested = primary;
            }
            else
            {
                bool hasPurchased = item.price > 0;
                bool hasPaid = PaidShopChoice(store, item);
                bool split = hasPurchased && hasPaid;
                if (hasPurchased) primary = BuyButton(false, 620, split ? 238 : 492);
                if (hasPaid) { Button paid = BuyButton(true, split ? 874 : 620, split ? 238 : 492); if (primary == null) primary = paid; }
            }
            Button actionsTopUp = null;
            if (!checkoutMondaySale && WalletUnresolved && !walletChecking && !shopOperationWorking)
            {
                bool handoff = (walletState == SparksPaymentState.Pending || walletState == SparksPaymentState.Unknown) && ShopCheckout.TrustedUrl(walletCheckoutUrl);
                actionsTopUp = DialogButton(box, "Check payment again", "RefreshPaymentStatus check", 620,
                    shopActionsY + 164, handoff ? 238 : 492, () => CheckOddment(null), true, false, true);
                if (handoff) DialogButton(box, "Open payment again", "OpenSecureCheckoutWindow OpenSecureCheckoutWindow", 874, shopActionsY + 164, 238,
                    () => Application.OpenURL(walletCheckoutUrl), true, false, true);
            }
            if (store.IsPreview && !OnlineRoom.Active && !HasSession)
                actionsTopUp = DialogButton(box, "Sign in to buy", "SignInToTrainingShop SignInToTrainingShop", 620, shopActionsY + 114, 492,
                    () => SignInPlayFab(MenuPage.Oddments, "Sign in to buy",
                        "Buy oddments as a registered player in a room, or sign in for an online profile."),
                    !loading, false, true);
            Button retry = DialogButton(box, "Back", "cancel", 988, 650, 124, () => ShowWalletSheet(null), true, false, true);
            if (requested != null) dialogFocus.Focus(requested);
            else if (actionsTopUp != null) dialogFocus.Focus(actionsTopUp);
            else if (topUp != null && topUp.IsInteractable()) dialogFocus.Focus(topUp);
            else dialogFocus.Focus(retry);
        }
    }
}
