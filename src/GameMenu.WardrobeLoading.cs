/*
 * Drives the loading side of the menu's wardrobe pages: when to fetch the store, preview shelves
 * tied to the wizard's look, stills rendered ahead of time off screen, and a loading or retry
 * overlay. RefreshWardrobeOnOpen either starts a first load through the page's operation runner or
 * a quiet background refresh. TickWardrobeLoading takes the page object and a busy flag, builds
 * the overlay on first need through BuildWardrobeLoading, and switches the page's own input off
 * while the overlay shows. UpdateWardrobeLoading handles input while the overlay is visible, and
 * its Retry button leads to RetryWardrobeLoading, which refreshes the store again or rebuilds the
 * page.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// True for any store that is not a PlayFabShopInventory, including a null one; a
        /// PlayFabShopInventory counts only once it holds data.
        /// </summary>
        static bool StoreHasData => !(OddmentStore.Current is PlayFabShopInventory store) || store.HasData;

        /// <summary>
        /// A busy store blocks only before its first data arrives, so a refresh over existing data
        /// leaves the page usable.
        /// </summary>
        static bool StoreBlocking => OddmentStore.Current.Busy && !StoreHasData;

        /// <summary>Loads the store the first time a wardrobe page opens
        /// and refreshes it quietly when it has gone stale.</summary>
        void RefreshWardrobeOnOpen(bool collection)
        {
            // Preview stores, signed-out players and stores of any other type get no loading at
            // all.
            if (OddmentStore.Current.IsPreview || !PlayFabAccount.Instance.SignedIn || !(OddmentStore.Current is PlayFabShopInventory store))
                return;
            if (!store.HasData)
            {
                // With no data yet, the first load goes through the runner for the page being
                // opened, collection or shop.
                if (collection)
                {
                    RunCollectionOperation(store.RefreshAsync);
                    return;
                }
                RunShopOperation(store.RefreshAsync);
                return;
            }
            // Stores that already hold data refresh at most once per 20 seconds and never while
            // busy: at 12 seconds nothing happens, at 25 seconds RefreshAsync starts and is not
            // awaited.
            if (store.Busy || store.SecondsSinceRefresh < 20d)
                return;
            store.RefreshAsync();
        }

        /// <summary>Keeps a preview shelf while the wizard's look is
        /// unchanged; otherwise builds a fresh one.</summary>
        WardrobePreviewShelf ReuseShelf(WardrobePreviewShelf shelf, float aspect)
        {
            string look = WardrobeLookSignature();
            // A shelf built for a different look is destroyed so its previews never show an
            // outdated appearance. A matching shelf is reused as it is, keeping the aspect it was
            // built with.
            if (shelf != null && shelf.Look != look)
            {
                Destroy(shelf.gameObject);
                shelf = null;
            }
            if (shelf == null)
            {
                shelf = new GameObject(caa.eei.aDC()).AddComponent<WardrobePreviewShelf>();
                // The new shelf takes the local wizard's appearance and is stamped with the look
                // signature for the next comparison.
                shelf.Initialize(world.LocalWizard.appearance, aspect);
                shelf.Look = look;
            }
            shelf.gameObject.SetActive(true);
            return shelf;
        }

        /// <summary>
        /// Destroys both prepared shelves, drops every cached snapshot because the predicate
        /// accepts all of them, and clears the prefetch markers so the next prefetch starts over.
        /// </summary>
        public void ForgetPreparedWardrobeForChecks()
        {
            if (shopPreviews != null)
            {
                Destroy(shopPreviews.gameObject);
                shopPreviews = null;
            }
            if (collectionPreviews != null)
            {
                Destroy(collectionPreviews.gameObject);
                collectionPreviews = null;
            }
            PreviewSnapshots.ForgetWhere(_ => true);
            prefetchedFor = prefetchedCollectionFor = null;
        }

        /// <summary>True while the player touches any keyboard, mouse or
        /// gamepad control.</summary>
        static bool AnyInput()
        {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (keyboard != null && keyboard.anyKey.isPressed)
                return true;
            // Mouse movement counts only above one unit squared, which ignores tiny jitter.
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed
                || mouse.delta.ReadValue().sqrMagnitude > 1f || mouse.scroll.ReadValue().sqrMagnitude > 0f))
                return true;
            foreach (Gamepad pad in Gamepad.all)
            {
                // The squared threshold of 0.04 is a stick deflection of 0.2: a stick at (0.15,
                // 0.1) gives 0.0325 and counts as idle. The gamepad controls checked are the two
                // sticks, the dpad, the four face buttons, start and both shoulders.
                if (pad.leftStick.ReadValue().sqrMagnitude > 0.04f
                    || pad.rightStick.ReadValue().sqrMagnitude > 0.04f
                    || pad.dpad.ReadValue().sqrMagnitude > 0f
                    || pad.buttonSouth.isPressed || pad.buttonEast.isPressed
                    || pad.buttonNorth.isPressed || pad.buttonWest.isPressed
                    || pad.startButton.isPressed
                    || pad.leftShoulder.isPressed || pad.rightShoulder.isPressed)
                    return true;
            }
            return false;
        }

        string ShopStillKey(Oddment item, float width)
        {
            // The key joins the item's visual key, the width rounded to a whole number and the
            // fixed 104, so widths of 251.6 and 252.4 both give 252 and share one still.
            return caa.eei.aDc() + OddmentPresentation.VisualKey(item) + caa.eei.cZ() + Mathf.RoundToInt(width) + caa.eei.aDD() + 104f;
        }

        /// <summary>An invisible holder, off screen, for stills rendered
        /// ahead of time.</summary>
        RectTransform PrefetchHolder(string name)
        {
            RectTransform holder = Rect(name, surface.transform, -4000f, 0f, 1248f, 584f);
            // An alpha of zero on its CanvasGroup hides everything rendered inside the holder.
            holder.gameObject.AddComponent<CanvasGroup>().alpha = 0f;
            return holder;
        }

        WardrobePreviewShelf PrefetchShelf(WardrobePreviewShelf shelf, float aspect, IEnumerable<Oddment> items, bool equipped)
        {
            shelf = ReuseShelf(shelf, aspect);
            shelf.transform.SetParent(surface.transform, false);
            // The shelf holds back while the menu is off the main page or until one second has
            // passed since prefetchQuietSince, so preparing only runs after a quiet second on the
            // main page.
            shelf.Hold = () => Page != MenuPage.Main || Time.unscaledTime - prefetchQuietSince < 1f;
            shelf.BeginPage();
            // The equipped entry goes in first and has no item; the listed items follow, and
            // Prepare is called only after all entries are added.
            if (equipped)
                shelf.Add(caa.eei.cW(), null, null, true);
            foreach (Oddment item in items)
                shelf.Add(item.id, item, null, true);
            shelf.Prepare();
            return shelf;
        }

        bool WardrobeLoadingVisible => wardrobeLoadingSurface != null && wardrobeLoadingSurface.activeInHierarchy;

        /// <summary>Shows the loading overlay over a wardrobe page while the
        /// store or its previews are busy, and a retry when loading failed.</summary>
        void TickWardrobeLoading(GameObject owner, bool busy)
        {
            if (owner == null)
                return;
            // A new owner drops the old overlay reference, so a fresh overlay is built under the
            // new page. The page's CanvasGroup is found or added so its content can be switched
            // off beneath the overlay.
            if (owner != wardrobeLoadingOwner)
            {
                wardrobeLoadingOwner = owner;
                wardrobeLoadingSurface = null;
                wardrobeLoadingContent = owner.GetComponent<CanvasGroup>();
                if (wardrobeLoadingContent == null)
                    wardrobeLoadingContent = owner.AddComponent<CanvasGroup>();
            }
            WardrobePreviewShelf shelf = owner.GetComponentInChildren<WardrobePreviewShelf>();
            bool previewsLoading = PreviewSnapshots.LoadingIn(owner.transform) || shelf != null && shelf.Loading;
            IShopInventory store = OddmentStore.Current;
            // Failure shows only when nothing is loading, the store is not a preview, an error is
            // set and no data exists; a store that has data and an error shows no failure.
            bool failed = !busy && !previewsLoading && !store.IsPreview && !string.IsNullOrEmpty(store.Error) && !StoreHasData;
            bool loading = busy || previewsLoading;
            // The overlay hides when a dialog is open, or when nothing is loading or failed and it
            // has been shown for at least its minimum time. A load ending 0.05 seconds after the
            // overlay appeared keeps it up until 0.15 seconds, so it never flashes for a single
            // frame.
            if (DialogOpen || !loading && !failed && (!WardrobeLoadingVisible || Time.unscaledTime >= wardrobeLoadingUntil))
            {
                if (wardrobeLoadingSurface != null)
                    wardrobeLoadingSurface.SetActive(false);
                wardrobeLoadingContent.interactable = true;
                wardrobeLoadingContent.blocksRaycasts = true;
                return;
            }
            if (wardrobeLoadingSurface == null)
                BuildWardrobeLoading(owner);
            // Only on the frame it appears does the overlay set its minimum time and move focus to
            // Back.
            if (!wardrobeLoadingSurface.activeSelf)
            {
                wardrobeLoadingSurface.SetActive(true);
                wardrobeLoadingUntil = Time.unscaledTime + 0.15f;
                wardrobeLoadingFocus.Focus(wardrobeLoadingBack);
            }
            wardrobeLoadingContent.interactable = false;
            wardrobeLoadingContent.blocksRaycasts = false;
            // Moving to the last sibling keeps the overlay drawn over anything added to the page
            // after it.
            wardrobeLoadingSurface.transform.SetAsLastSibling();
            bool collection = Page == MenuPage.Collection;
            wardrobeLoadingTitle.text = failed
                ? (collection ? caa.eei.aDh() : caa.eei.aDH())
                : (collection ? caa.eei.aDg() : caa.eei.aDG());
            wardrobeLoadingMessage.text = failed ? store.Error : caa.eei.aDI();
            wardrobeLoadingSpinner.gameObject.SetActive(!failed);
            // Retry shows only for a failure while signed in, and the hint text follows whether
            // Retry is visible.
            wardrobeLoadingRetry.gameObject.SetActive(failed && PlayFabAccount.Instance.SignedIn);
            wardrobeLoadingHints.text = failed && wardrobeLoadingRetry.gameObject.activeSelf ? caa.eei.ri() : caa.eei.aDi();
            // Focus moves only when the failed state flips, so focus the player has chosen is not
            // reset on every call.
            if (failed != wardrobeLoadingFailed)
            {
                wardrobeLoadingFailed = failed;
                wardrobeLoadingFocus.Focus(wardrobeLoadingRetry.gameObject.activeSelf ? wardrobeLoadingRetry : wardrobeLoadingBack);
            }
        }

        void PreviewRetry(RawImage target, Action retry, MenuFocusGroup focus)
        {
            var area = target.rectTransform.rect;
            // The 240-wide button is centred across the image: for a width of 800 its x is 280. It
            // sits 38 below the vertical middle.
            var retryButton = Button(Rect(caa.eei.aDJ(), target.transform, (area.width - 240f) / 2f, area.height / 2f + 38f, 240f, 52f), caa.eei.aDJ(), retry, 21);
            retryButton.image.color = MenuArt.Inset;
            focus.AddTeal(retryButton);
        }

        void BuildWardrobeLoading(GameObject owner)
        {
            RectTransform layer = Rect(caa.eei.aDj(), owner.transform, 0f, 0f, 0f, 0f);
            Stretch(layer);
            wardrobeLoadingSurface = layer.gameObject;
            // The clear Image makes the full-size layer catch pointer clicks meant for the page
            // below. ignoreParentGroups keeps the overlay usable while the owner's CanvasGroup is
            // switched off.
            layer.gameObject.AddComponent<Image>().color = Color.clear;
            layer.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            RectTransform frame = Rect(caa.eei.aDK(), layer, 0f, 0f, 1600f, 900f);
            frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0.5f, 0.5f);
            frame.anchoredPosition = Vector2.zero;
            MenuArt.Panel(Rect(caa.eei.aDk(), frame, 48f, 32f, 1504f, 796f), MenuArt.Surface, false);
            MenuArt.Panel(Rect(caa.eei.aDL(), frame, 48f, 840f, 1504f, WardrobeTabHeight), MenuArt.Surface, false);
            // The focus group holds just Back and Retry.
            wardrobeLoadingFocus = new MenuFocusGroup(false);
            wardrobeLoadingBack = Button(Rect(caa.eei.aDl(), frame, 72f, WardrobeTabsY, 120f, WardrobeTabHeight), caa.eei.ck(), Back, 20);
            wardrobeLoadingBack.image.color = Color.clear;
            wardrobeLoadingFocus.AddTeal(wardrobeLoadingBack);
            wardrobeLoadingSpinner = Rect(caa.eei.aDM(), frame, 768f, 288f, 64f, 64f).gameObject.AddComponent<ShopLoadingSpinner>();
            wardrobeLoadingSpinner.color = Teal;
            wardrobeLoadingSpinner.raycastTarget = false;
            wardrobeLoadingTitle = Label(frame, caa.eei.E(), 240f, 392f, 1120f, 64f, 36, Paper, true, TextAnchor.MiddleCenter);
            wardrobeLoadingMessage = Label(frame, caa.eei.E(), 320f, 476f, 960f, 80f, 22, Muted, false, TextAnchor.UpperCenter);
            wardrobeLoadingRetry = Button(Rect(caa.eei.aDm(), frame, 660f, 580f, 280f, 52f), caa.eei.IG(), RetryWardrobeLoading, 22);
            wardrobeLoadingRetry.image.color = Color.clear;
            wardrobeLoadingFocus.AddTeal(wardrobeLoadingRetry);
            wardrobeLoadingHints = Label(frame, caa.eei.E(), 72f, 847f, 1000f, 30f, 18, Paper, false, TextAnchor.UpperLeft);
            wardrobeLoadingHints.gameObject.AddComponent<MenuPromptStrip>();
            // The overlay is built hidden with the failed flag reset, so TickWardrobeLoading shows
            // it and the first failure moves focus.
            wardrobeLoadingFailed = false;
            wardrobeLoadingSurface.SetActive(false);
        }

        void RetryWardrobeLoading()
        {
            // A retry does nothing while the store or either page operation is still working.
            if (OddmentStore.Current.Busy || shopOperationWorking || collectionWorking)
                return;
            // A store error leads to a refresh through the page's runner; with no store error, the
            // page is rebuilt so its previews load again.
            if (!OddmentStore.Current.IsPreview && !string.IsNullOrEmpty(OddmentStore.Current.Error))
            {
                if (Page == MenuPage.Collection)
                {
                    RunCollectionOperation(PlayFabShopInventory.Instance.RefreshAsync);
                    return;
                }
                RunShopOperation(PlayFabShopInventory.Instance.RefreshAsync);
                return;
            }
            if (Page == MenuPage.Collection)
            {
                BuildCollection();
                return;
            }
            BuildOddments();
        }

        /// <summary>Handles input while the loading overlay is up; returns
        /// true when the overlay consumed the frame.</summary>
        bool UpdateWardrobeLoading()
        {
            // Returns true on every frame the overlay is visible, even with no input, so the
            // overlay takes the whole frame.
            if (!WardrobeLoadingVisible)
                return false;
            // Either the menu's Back action or the Escape key leaves the page.
            if (MenuNavigation.Back || (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false))
            {
                Back();
                return true;
            }
            Vector2Int move = navigation.Read(true, true);
            if (move != Vector2Int.zero)
                wardrobeLoadingFocus.Move(move);
            if (MenuNavigation.Confirm)
                wardrobeLoadingFocus.Activate();
            return true;
        }

        public static bool IsWardrobe(MenuPage page)
        {
            // The three pages named here are the only ones that count as wardrobe pages.
            return page == MenuPage.Collection || page == MenuPage.Oddments || page == MenuPage.Syrinoring;
        }
    }
}
