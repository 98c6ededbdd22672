/*
 * Builds the casting pages of the game menu. One page is a ruled draft editor with a live
 * character counter. Cast buttons are enabled or hidden according to cloud mode, admin access,
 * connection and balance, and their dialogs route into CreateCast with a commit intent. Other
 * pages handle focus movement around the book, the reveal ceremony that swaps the casting surface
 * for a hall scene, and a fit editor that clamps placement offsets, applies them live to the worn
 * preview mesh, then saves. Fields such as castingSurface, castingHall, castingFocus, castingInput
 * and castingPlacement carry state between steps, and BuildSyrinoring rebuilds the menu after most
 * transitions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PlayFab;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        #region Custom casting surface

        /// <summary>
        /// Lays the draft page onto castingSheet and registers every button with castingFocus, so
        /// both fields must exist before the call. The cast controls below branch three ways: cloud
        /// mode, then admin without cloud, then a plain label for everyone else.
        /// </summary>
        private void BuildCastingDraft()
        {
            Syrinoring source = Syrinoring.Instance;
            CastText(caa.eei.fq(), 120f, 268f, 304f, 100f, 40, true);
            Graphic castingInkSigil = Rect(caa.eei.fR(), castingSheet, 230f, 383f, 72f, 72f).gameObject.AddComponent<EmberSigil>();
            castingInkSigil.color = new Color(0.51f, 0.32f, 0.13f);
            castingInkSigil.raycastTarget = false;
            CastText(caa.eei.fr(), 120f, SkinRowY, 310f, SkinRowHeight + 31f, 22, true);
            CastText(caa.eei.fS(), 120f, 579f, 310f, 91f, 22, true);
            CastText(caa.eei.fs(), 120f, 682f, 310f, 106f, 21, true);
            // A writing book's continuous ruled page: one field seamlessly connected to the prompt above it.
            CastText(caa.eei.fT(), 512f, 274f, 326f, 50f, 31, true);
            Label(castingSheet, caa.eei.ft(), 512f, 327f, 326f, 28f, 16, Muted, false, TextAnchor.UpperLeft);
            RectTransform text = Rect(caa.eei.fU(), castingSheet, 512f, 359f, 326f, 180f);
            // A fully transparent Image still receives raycasts, so clicks anywhere on the ruled
            // area reach the InputField added below.
            text.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // Five rules 32 units apart start at 31, giving y = 31, 63, 95, 127 and 159, all
            // inside the 180-unit page.
            for (int line = 0; line < 5; line++)
            {
                Image rule = Rect(caa.eei.fu(), text, 0f, 31f + line * 32f, 326f, 1f).gameObject.AddComponent<Image>();
                rule.color = new Color(0.43f, 0.29f, 0.14f, 0.16f);
                rule.raycastTarget = false;
            }
            Text draft = Label(text, caa.eei.E(), 2f, 0f, 320f, 178f, 23, Paper, false, TextAnchor.UpperLeft);
            draft.font = BookFont;
            // Rich text is off so typed angle brackets show literally instead of being parsed as
            // markup.
            draft.supportRichText = false;
            draft.lineSpacing = 1.04f;
            // This invisible field owns keyboard editing; the Text above the ruled lines shows its same contents.
            castingInput = text.gameObject.AddComponent<InputField>();
            castingInput.textComponent = draft;
            // The 160 limit matches the Clean(…, 160) calls in the review methods and the divisor
            // used for the hall's writing progress.
            castingInput.characterLimit = 160;
            // MultiLineSubmit wraps long text but makes Enter end editing, which raises onEndEdit
            // below.
            castingInput.lineType = InputField.LineType.MultiLineSubmit;
            castingInput.customCaretColor = true;
            castingInput.caretColor = Paper;
            castingInput.selectionColor = new Color(0.17f, 0.36f, 0.35f, 0.25f);
            castingInput.text = Syrinoring.Instance.Save.draft;
            castingCount = Label(castingSheet, Syrinoring.Instance.Save.draft.Length + caa.eei.fV(), 741f, 541f, 97f, 30f, 14, Muted, false, TextAnchor.MiddleRight);
            // The counter is set from the saved draft once, then kept current by this listener on
            // every edit.
            castingInput.onValueChanged.AddListener(value => castingCount.text = value.Length + caa.eei.fV());
            castingInput.onEndEdit.AddListener(_ =>
            {
                // onEndEdit also fires when focus is simply lost, so the key check limits the
                // deactivation and keyboard hiding to an Enter submit. The castingInput test
                // guards against the component having been destroyed by then.
                if (castingInput && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                {
                    castingMessage.text = caa.eei.Ga();
                    castingInput.DeactivateInputField();
                    ToggleVirtualKeyboard(false);
                }
            });
            // The button image is cleared because the ruled page itself is the visual. Pressing it
            // focuses the field and opens the virtual keyboard.
            Button edit = Button(Rect(caa.eei.fv(), castingSheet, 512f, 541f, 152f, 38f), caa.eei.fW(), () =>
            {
                // The input itself is the page; selecting it gives the player an ordinary system keyboard.
                castingMessage.text = caa.eei.Gb();
                castingInput.Select();
                castingInput.ActivateInputField();
                ToggleVirtualKeyboard(true);
            }, 16);
            edit.image.color = Color.clear;
            castingFocus.AddTeal(edit);
            Button skins = Button(Rect(caa.eei.fw(), castingSheet, 670f, 541f, SkinRowHeight, 38f), caa.eei.fX(), () => ShowCollectorskins(source), 15);
            skins.image.color = Color.clear;
            castingFocus.AddTeal(skins);
            if (SyrinorCloud.Enabled)
            {
                // A missing quote gives a price of 0, which keeps the cast button disabled and
                // switches its amount label to the non-numeric string.
                int price = SyrinorCloud.Profile.quote?.price ?? 0;
                bool enoughFirePearls = CastingSpendableBalance >= price;
                Button internalCast = Button(Rect(caa.eei.fx(), castingSheet, 512f, 588f, 326f, WardrobeTabsY), caa.eei.E(), ReviewInternalCast, 20);
                // Casting is possible only when not busy, connected, generation is allowed and the
                // price is positive; every one of these must hold.
                internalCast.interactable = !source.Busy && source.Connected && source.Availability?.canGenerate == true && price > 0;
                internalCast.image.color = MenuArt.Inset;
                CurrencyAmount((RectTransform)internalCast.transform, true, price > 0 ? price.ToString(caa.eei.Bf()) : caa.eei.Bl(), 20, internalCast.interactable ? Paper : Muted, caa.eei.fY(), true, 0f);
                castingFocus.AddTeal(internalCast);
                // The paid balance is drawn in a separate currency row at the top right of the
                // sheet.
                CurrencyAmount(Rect(caa.eei.fy(), castingSheet, 1110f, 64f, 418f, 38f), true, OddmentStore.Current.Profile.paidBalance.ToString(caa.eei.Bf()), 21, HallInk, null, false, 0f);
                if (source.CanOverridePayment)
                {
                    Button adminCast = Button(Rect(caa.eei.fZ(), castingSheet, 512f, 648f, 326f, WardrobeTabHeight), caa.eei.fz(), ReviewAdminCast, 18);
                    adminCast.interactable = !source.Busy;
                    adminCast.image.color = Color.clear;
                    castingFocus.AddTeal(adminCast);
                }
                else
                {
                    // Without override rights, a paused generator takes precedence over a
                    // shortfall notice. Only one of the two is shown, and neither appears while
                    // busy or disconnected.
                    if (!source.Busy && source.Connected && source.Availability?.canGenerate != true)
                        Label(castingSheet, CastingPauseText(SyrinorCloud.Profile.quote?.reason), 512f, 717f, 326f, 48f, 15, Muted, false, TextAnchor.UpperLeft);
                    else if (!enoughFirePearls && price > 0)
                    {
                        // For example, a price of 30 against a spendable balance of 20 gives a
                        // need of 10, which is shown between the two strings.
                        int castingNeed = price - CastingSpendableBalance;
                        Text castingNotice = Label(castingSheet, caa.eei.GA() + castingNeed.ToString(caa.eei.Bf()) + caa.eei.Ga(), 512f, 717f, 326f, 48f, 15, Muted, false, TextAnchor.UpperLeft);
                        castingNotice.name = caa.eei.GB();
                        castingNotice.supportRichText = false;
                    }
                }
            }
            else if (PlayerAccess.IsAdmin)
            {
                Button internalCast = Button(Rect(caa.eei.Gb(), castingSheet, 512f, 588f, 326f, WardrobeTabsY), caa.eei.GC(), ReviewInternalCast, 20);
                internalCast.interactable = !source.Busy && source.Connected && source.Availability?.canGenerate == true;
                internalCast.image.color = MenuArt.Inset;
                castingFocus.AddTeal(internalCast);
            }
            else
            {
                Label(castingSheet, caa.eei.Gc(), 512f, 588f, 326f, WardrobeTabsY, 18, Muted, false, TextAnchor.UpperLeft);
            }
            // The footnote is chosen as follows. An override-capable, connected player whose admin
            // quote is not enabled gets GE. Otherwise override rights or a quote that is not
            // purchase-only gives GD, and anything else gives Gd. It sits at 708 under the admin
            // button, otherwise at 655.
            Label(castingSheet, source.CanOverridePayment && source.Connected && SyrinorCloud.Profile.adminQuote?.enabled != true ?
                caa.eei.GE() : (source.CanOverridePayment || !(SyrinorCloud.Profile.quote?.purchasedOnly ?? false)) ? caa.eei.GD() : caa.eei.Gd(), 512f, source.CanOverridePayment ? 708f : 655f, 326f, 68f, 15, Muted, false, TextAnchor.UpperLeft);
            CastPreview(null, false);
            // Writing progress is the draft length over the 160 limit, so 80 characters gives 0.5.
            // It is set only when the page is built, not on each keystroke.
            castingHall?.SetWriting(Syrinoring.Instance.Save.draft.Length / 160f);
            // The skip button appears for admins, except in cloud mode without override rights.
            if (PlayerAccess.IsAdmin && !(SyrinorCloud.Enabled && !source.CanOverridePayment))
            {
                Button skip = Button(Rect(caa.eei.Ge(), castingSheet, 1180f, 720f, 348f, WardrobeTabHeight), caa.eei.GF(), StartCastingReveal, 17);
                skip.interactable = !source.Busy;
                skip.image.color = Color.clear;
                skip.GetComponentInChildren<Text>().color = HallInk;
                castingFocus.AddTeal(skip);
            }
        }

        // Draft and backup sit on top of the opened page, so they need their own edge exchange.
        private bool MoveCastingBookFocus(Vector2Int move)
        {
            // Returns false when no book page is open or a history view covers it, leaving the
            // move to the caller. Otherwise it returns true even when no neighbour exists, so the
            // move is consumed.
            if (!castingBookPage || castingHistory || castingHistoryDetail) return false;
            Button[] buttons = castingSurface.GetComponentsInChildren<Button>();
            Button Find(string name) => buttons.FirstOrDefault(button => button.name == name);
            // Buttons are found by the same names they were given when built. Absent ones are
            // null, so the ?? chains fall through to the next button that exists.
            Button edit = Find(caa.eei.fv()), backup = Find(caa.eei.fw()), context = Find(caa.eei.fx()) ?? Find(caa.eei.Gb());
            Button admin = Find(caa.eei.fZ()), message = Find(caa.eei.Ge()), tracing = Find(caa.eei.Fm()), trace = Find(caa.eei.Fn());
            Button current = castingFocus.Current, next = null;
            if (move.x > 0)
            {
                if (current == edit) next = backup;
                else if (current == tracing) next = trace;
                else if (current == context || current == admin) next = message;
            }
            else if (move.x < 0)
            {
                if (current == backup) next = edit;
                else if (current == trace) next = tracing;
                else if (current == message) next = admin ?? context ?? edit;
            }
            else if (move.y > 0)
            {
                if (current == edit) next = tracing;
                else if (current == backup) next = trace;
                else if (current == context) next = edit;
                else if (current == admin) next = context ?? edit;
                else if (current == message) next = trace;
            }
            else if (move.y < 0)
            {
                if (current == tracing) next = edit;
                else if (current == trace) next = backup ?? edit;
                else if (current == edit || current == backup) next = context ?? admin ?? message;
                else if (current == context) next = admin ?? message;
                else if (current == admin) next = message;
            }
            // A current button outside this map, or a direction with no neighbour, leaves focus
            // where it is.
            if (next != null) castingFocus.Focus(next);
            return true;
        }

        private void ReviewInternalCast()
        {
            Syrinoring source = Syrinoring.Instance;
            // The typed text is cleaned and stored in the save first, so the validity check and
            // CreateCast both see what was just typed.
            if (castingInput) source.Draft(CollectorRecipes.Clean(castingInput.text, 160));
            if (!Syrinoring.ValidPrompt(source.Save.draft)) { castingMessage.text = caa.eei.Gf(); return; }
            if (SyrinorCloud.Enabled)
            {
                CastingQuote quote = SyrinorCloud.Profile.quote;
                if (quote == null || !quote.enabled) return;
                // An unresolved wallet or a balance below the quote opens the wallet at the quoted
                // price instead of the purchase dialog.
                if (WalletUnresolved || CastingSpendableBalance < quote.price) { OpenCastingWallet(quote.price); return; }
                RectTransform purchase = BeginDialog(caa.eei.GG(), (quote.purchasedOnly ? caa.eei.GH() : caa.eei.Gg()) + caa.eei.Gh(), null, 920f, 430f, true, false);
                DialogButton(purchase, caa.eei.GI(), caa.eei.ck(), 32f, 280f, 240f, CloseDialog, true, false, false);
                ShopBuyButton(purchase, caa.eei.Gi(), caa.eei.fY(), true, quote.price, 460f, 280f, 428f, () => CastingOperation(() => CreateCast(SyrinorCommitIntent.StandardTransaction, null)), true, null, null);
                dialogFocus.First();
                return;
            }
            // Outside cloud mode the confirmation commits as LocalTest, with no price involved.
            RectTransform confirm = BeginDialog(caa.eei.GJ(), caa.eei.Gj(), null, 920f, 430f, true, false);
            DialogButton(confirm, caa.eei.GK(), caa.eei.ck(), 32f, 280f, 240f, CloseDialog, true, false, false);
            DialogButton(confirm, caa.eei.Gk(), caa.eei.GL(), 460f, 280f, 428f, () => CastingOperation(() => CreateCast(SyrinorCommitIntent.LocalTest, null)), true, true, false);
            dialogFocus.First();
        }
        private void ReviewAdminCast()
        {
            Syrinoring source = Syrinoring.Instance;
            // Uses adminQuote rather than quote. Disconnection or a disabled quote leads to an
            // explanatory dialog instead of a cast.
            if (!source.CanOverridePayment) return;
            if (castingInput) source.Draft(CollectorRecipes.Clean(castingInput.text, 160));
            if (!Syrinoring.ValidPrompt(source.Save.draft)) { castingMessage.text = caa.eei.Gf(); return; }
            CastingQuote quote = SyrinorCloud.Profile.adminQuote;
            if (!source.Connected || quote?.enabled != true)
            {
                RectTransform unavailable = BeginDialog(caa.eei.Gl(), source.Connected ? CastingPauseText(quote?.reason) : caa.eei.GM(), null, 920f, 430f, true, false);
                DialogButton(unavailable, caa.eei.Gm(), caa.eei.ck(), 32f, 280f, 240f, CloseDialog, true, false, false);
                // This dialog button is given no action.
                DialogButton(unavailable, caa.eei.GN(), caa.eei.Gn(), 460f, 280f, 428f, null, true, true, false);
                dialogFocus.First();
                return;
            }
            RectTransform confirm = BeginDialog(caa.eei.GO(), caa.eei.Go(), null, 920f, 430f, true, true);
            DialogButton(confirm, caa.eei.GP(), caa.eei.ck(), 32f, 280f, 240f, CloseDialog, true, false, false);
            DialogButton(confirm, caa.eei.Gp(), caa.eei.fz(), 460f, 280f, 428f, () => CastingOperation(() => CreateCast(SyrinorCommitIntent.AdminOverride, null)), true, true, false);
            dialogFocus.First();
        }
        /// <summary>
        /// Admin-only. In cloud mode with override rights, it pages through deliverable jobs, four
        /// per dialog, in reverse save order.
        /// </summary>
        private void ShowExistingCast(int page = 0)
        {
            if (!PlayerAccess.IsAdmin) return;
            Syrinoring source = Syrinoring.Instance;
            if (SyrinorCloud.Enabled)
            {
                if (!source.CanOverridePayment) return;
                SyrinorJob[] jobs = source.Save.jobs.Where(Syrinoring.CanDeliver).Reverse().ToArray();
                const int perPage = 4;
                // This is ceiling division. With 9 jobs there are 3 pages, a requested page 5
                // clamps to 2, and that page shows min(4, 9 − 8) = 1 job, making the dialog 310 +
                // 66 = 376 tall.
                int pages = Mathf.Max(1, (jobs.Length + perPage - 1) / perPage);
                page = Mathf.Clamp(page, 0, pages - 1);
                const float first = 200f, spacing = 66f, width = 1016f;
                int shown = Mathf.Max(1, Mathf.Min(perPage, jobs.Length - page * perPage));
                RectTransform stock = BeginDialog(caa.eei.GF(), jobs.Length == 0 ? caa.eei.Gq() : caa.eei.GQ(), null, 1080f, 310 + shown * spacing, true, true);
                for (int i = page * perPage; i < Mathf.Min(jobs.Length, (page + 1) * perPage); i++)
                {
                    // Copying to a local gives each lambda its own job instead of sharing the loop
                    // variable.
                    SyrinorJob copy = jobs[i];
                    string prompt = CollectorRecipes.Clean(copy.blurb ?? copy.title, 78);
                    DialogButton(stock, caa.eei.GR() + copy.id, prompt, 32f, first + (i - page * perPage) * spacing, width, () => ReviewTestCast(copy), true, i == page * perPage, false);
                }
                // The navigation row sits 14 units below where the next job button would go.
                // Previous and next appear only when such a page exists.
                float y = 214f + shown * spacing;
                DialogButton(stock, caa.eei.Gr(), caa.eei.ck(), 32f, y, 240f, CloseDialog, true, false, false);
                if (page > 0) DialogButton(stock, caa.eei.GS(), caa.eei.Gs(), 470f, y, 260f, () => ShowExistingCast(page - 1), true, false, false);
                if (page + 1 < pages) DialogButton(stock, caa.eei.GT(), caa.eei.Gt(), 754f, y, 294f, () => ShowExistingCast(page + 1), true, false, false);
                dialogFocus.First();
                return;
            }
            RectTransform recover = BeginDialog(caa.eei.GU(), caa.eei.Gu(), null, 920f, 430f, true, false);
            // Outside cloud mode the dialog instead offers recovery through
            // SyrinorCloud.QueueRecoverableInkFromRoomKey.
            DialogButton(recover, caa.eei.GV(), caa.eei.Gv(), 32f, 244f, 414f, SyrinorCloud.QueueRecoverableInkFromRoomKey, true, true, false);
            DialogButton(recover, caa.eei.GW(), caa.eei.ck(), 474f, 244f, 414f, CloseDialog, true, false, false);
            dialogFocus.First();
        }
        private void ReviewTestCast(SyrinorJob source)
        {
            if (!Syrinoring.Instance.CanOverridePayment) return;
            RectTransform replace = BeginDialog(caa.eei.Gw(), caa.eei.GX(), null, 920f, 430f, true, true);
            DialogButton(replace, caa.eei.Gx(), caa.eei.ck(), 32f, 280f, 240f, CloseDialog, true, false, false);
            // The chosen existing job is passed to CreateCast as the source of a LocalTest commit.
            DialogButton(replace, caa.eei.GY(), caa.eei.Gy(), 460f, 280f, 428f, () => CastingOperation(() => CreateCast(SyrinorCommitIntent.LocalTest, source)), true, true, false);
            dialogFocus.First();
        }
        private async Task CastingOperation(Func<Task> operation)
        {
            await operation();
        }

        /// <summary>
        /// The operation is started before the surface is torn down and the menu rebuilt, and is
        /// awaited only afterwards, so the rebuild happens while it is still running.
        /// </summary>
        private async Task StartCastingOffering(Func<Task> operation)
        {
            var tasks = new[] { operation() };
            castingCeremony = false;
            if (castingSurface)
            {
                castingSurface.SetActive(false);
                Destroy(castingSurface);
            }
            castingHall.FinishOffering();
            BuildSyrinoring();
            await tasks[0];
        }
        /// <summary>
        /// Does the same hall finish and rebuild without an operation, and does not destroy
        /// castingSurface.
        /// </summary>
        private void FinishCastingOffering()
        {
            castingHall.FinishOffering();
            BuildSyrinoring();
        }

        private void ReturnFromCasting()
        {
            ConfirmHallDeparture(() =>
            {
                // Inside a session, leaving closes the menu; otherwise it returns to the Play root
                // with an accept sound.
                if (HasSession)
                    Close();
                else
                {
                    ShowRoot(MenuPage.Play);
                    sound?.MenuAccept();
                }
            });
        }

        private void BeginCastingReveal()
        {
            // Needs a selected item, and does nothing while a delivery is being received.
            if (castingReceiving || Syrinoring.Instance.SelectedItem == null) return;
            castingCeremony = true;
            // Unscaled time keeps the reveal clock running even when FinishCastingReveal sets
            // timeScale to 0.
            castingRevealAt = Time.unscaledTime;
            if (castingSurface) { castingSurface.SetActive(false); Destroy(castingSurface); }
            castingSurface = Rect(caa.eei.GZ(), surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch((RectTransform)castingSurface.transform);
            castingHall = SyrinoringHall.Attach(gameObject, world);
            castingHall.Show(castingSurface.transform);
            castingPanel = Rect(caa.eei.Gz(), castingSurface.transform, 0f, 0f, 1600f, 900f);
            // A centred anchor and pivot keep the 1600 by 900 panel centred whatever the parent's
            // size.
            castingPanel.anchorMin = castingPanel.anchorMax = castingPanel.pivot = new Vector2(0.5f, 0.5f);
            castingPanel.anchoredPosition = Vector2.zero;
            castingFocus = new MenuFocusGroup(false);
            RectTransform cast = Rect(caa.eei.fQ(), castingPanel, 0f, 0f, 1f, 1f);
            castingPreview = cast.gameObject.AddComponent<OddmentPreview>();
            // The preview is built from the local wizard's appearance and then stood inside the
            // hall, where the reveal plays for the selected item.
            castingPreview.Build(null, world.LocalWizard.appearance, 96, true, true, 1.6233333f, false, null, false, true, true, null, 0f, null, true);
            castingHall.Stand(castingPreview, false);
            castingHall.BeginReveal(Syrinoring.Instance.SelectedItem, revealCasting);
            Button continueButton = Button(Rect(caa.eei.gA(), castingPanel, 1270f, 826f, 260f, 52f), caa.eei.Es(), FinishCastingReveal, 20);
            continueButton.image.color = Color.clear;
            continueButton.GetComponentInChildren<Text>().color = HallInk;
            castingFocus.AddTeal(continueButton);
            castingFocus.First();
        }

        private async void FinishCastingReveal()
        {
                castingCeremony = false;
                if (castingSurface)
                {
                    castingSurface.SetActive(false);
                    Destroy(castingSurface);
                }
                // If deliverable jobs remain, the hall switches to tending and castingReceiving
                // blocks a new reveal. Outside a session, game time is paused.
                if (Syrinoring.Instance.Save.jobs.Any(Syrinoring.CanDeliver))
                {
                    castingReceiving = true;
                    castingHall.BeginTending(caa.eei.fz());
                    castingCeremony = true;
                    if (!HasSession) Time.timeScale = 0f;
                    return;
                }
                BuildSyrinoring();
        }

        private void BuildCastingItem(Oddment item)
        {
            CastText(item.title, CollectionCardWidth, 108f, 32, true);
            CastText(caa.eei.ga(), 324f, 38f, 19, true);
            CastText(item.inscription, 382f, 146f, 22, false);
            CastPreview(item, false);
            CastButton(caa.eei.gB(), OddmentStore.Current.Equipped(item.id) ? caa.eei.gC() : caa.eei.gb(), 536f, () => SetCastingPlacement(false), true, true);
            CastButton(caa.eei.gc(), caa.eei.gD(), 604f, () => SetCastingPlacement(true), false, true);
            CastButton(caa.eei.gd(), caa.eei.gE(), 672f, Back, false, true);
            Button stash = Button(Rect(caa.eei.ge(), castingSheet, 1230f, 48f, 298f, 48f), caa.eei.gF(), () => ReceiveOdd(item.id), 18);
            castingFocus.AddTeal(stash);
        }

        /// <summary>
        /// The local Adjust helper makes a row button with minus and plus children. Each step
        /// clamps the value, relabels the row and reapplies the fit live, and the step handler is
        /// stored in castingAdjustments under the row button.
        /// </summary>
        private void BuildCastingFit(Oddment item)
        {
            void Adjust(string name, float y, Func<float> read, Action<float> write, float step, float min, float max, string format)
            {
                // The button is declared before Step so the closure can relabel it; it is assigned
                // before any step can run.
                Button button = null;
                string Value() => name + " " + read().ToString(format);
                void Step(int direction)
                {
                    // For example, a yaw of 34 stepped by +2 clamps to 35, and further steps stay
                    // at 35.
                    write(Mathf.Clamp(read() + direction * step, min, max));
                    button.GetComponentInChildren<Text>().text = Value();
                    ApplyCastingFit();
                }
                button = CastButton(caa.eei.adq() + name, Value(), y, () => { }, false, true);
                castingAdjustments[button] = Step;
                Button(Rect(caa.eei.adR() + name, button.transform, 4f, 4f, 48f, 46f), caa.eei.PC(), () => Step(-1), 24).image.color = Color.clear;
                Button(Rect(caa.eei.adr() + name, button.transform, 390f, 4f, 48f, 46f), caa.eei.hJ(), () => Step(1), 24).image.color = Color.clear;
            }
            CastText(caa.eei.gf(), 206f, 64f, 29, true);
            CastText(caa.eei.gG(), 275f, 50f, 17, false);
            // A JSON round trip gives a separate Oddment, so the preview shows the pending
            // placement without changing the item itself.
            Oddment copy = JsonUtility.FromJson<Oddment>(JsonUtility.ToJson(item)); copy.castPlacement = castingPlacement; CastPreview(copy, false);
            Adjust(caa.eei.gg(), 340f, () => castingPlacement.y, v => castingPlacement.y = v, 0.005f, -0.04f, 0.06f, caa.eei.gH());
            Adjust(caa.eei.gh(), 402f, () => castingPlacement.z, v => castingPlacement.z = v, 0.005f, -0.06f, 0.06f, caa.eei.gH());
            Adjust(caa.eei.gI(), 464f, () => castingPlacement.yaw, v => castingPlacement.yaw = v, 2f, -35f, 35f, caa.eei.gi());
            Adjust(caa.eei.gJ(), 526f, () => castingPlacement.pitch, v => castingPlacement.pitch = v, 1f, -15f, 15f, caa.eei.gi());
            Adjust(caa.eei.gj(), 588f, () => castingPlacement.scale, v => castingPlacement.scale = v, 0.01f, 0.9f, 1.2f, caa.eei.gK());
            castingFitSave = CastButton(caa.eei.gk(), caa.eei.gL(), 658f, SaveCastingPlacement, true, true);
            Button neighbour = Button(Rect(caa.eei.gl(), castingPanel, 1240f, 680f, 280f, 38f), caa.eei.Fb(), async () =>
            {
                string error = await EmberForge.EnqueueNeighbourCandidate(item.id, new Vector3(castingPlacement.x, castingPlacement.y, castingPlacement.z), castingPlacement.yaw, castingPlacement.pitch, castingPlacement.scale);
                // A null error means success and shows the confirmation string; otherwise the
                // returned error text is shown.
                castingMessage.text = error == null ? caa.eei.na() : error;
            }, 18);
            castingFocus.AddTeal(neighbour);
            Button reset = Button(Rect(caa.eei.gM(), castingPanel, 1240f, 730f, 280f, 38f), caa.eei.gm(), () =>
            {
                // Restores a default placement and rebuilds the whole menu so every row label
                // reads the reset values.
                castingPlacement = new SyrinorPlacement();
                BuildSyrinoring();
            }, 18);
            castingFocus.AddTeal(reset);
        }

        /// <summary>
        /// Maps known pause reasons to their texts; any other reason, including null, gets the
        /// final fallback.
        /// </summary>
        private static string CastingPauseText(string reason) => reason == caa.eei.gN()
            ? caa.eei.gP() : reason == caa.eei.gn() ? caa.eei.gp() : reason == caa.eei.gO() || reason == caa.eei.go() ? caa.eei.gQ() : caa.eei.gq();

        // The worn mesh already exists in the preview. Move its actual nested copy instead of a lossy placement approximation.
        private void ApplyCastingFit()
        {
            // If the preview, wardrobe or named child is missing, nothing is moved.
            Transform worn = castingPreview?.Wardrobe?.Presentation.Find(caa.eei.gR());
            if (worn != null) SyrinorAsset.ApplyPlacement(worn, castingPlacement);
        }

        private async void SaveCastingPlacement()
        {
            // Place reports success as a bool; on failure the message comes from
            // Syrinoring.Instance.Error.
            string error = await Syrinoring.Instance.Place(castingPlacement) ? null : Syrinoring.Instance.Error;
            castingMessage.text = error == null ? caa.eei.gQ() : error;
            if (castingFitSave != null)
            {
                castingFitSave.interactable = true;
                // The save button is re-enabled and its label turns blue-green on success or brown
                // on failure.
                castingFitSave.GetComponentInChildren<Text>().color = error == null ? new Color(0.11f, 0.34f, 0.42f) : new Color(0.34f, 0.25f, 0.12f);
            }
        }
        #endregion
    }
}
