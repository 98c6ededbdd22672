/*
 * Runs the wardrobe page of the menu: a grid of item cards, a details panel for the chosen item
 * with a rotatable preview and equip buttons, and a skin colour tab. Each frame UpdateCollection
 * rebuilds the page if it is dirty and idle, then TickCollection refreshes button states, the
 * status line and the hints and repaints focus. After that, input is routed to tab, page, focus
 * movement or confirm. Choosing a card goes through SelectCollectionItem to
 * BuildCollectionDetails, which replaces the whole details panel. All of these share the
 * collectionTab, collectionPage, collectionSelected, collectionShowSaved and collectionNotice
 * fields. Leaving tab 3, the skin tab, with changed colours goes through GuardSkin first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Recolours every card and button from the current focus. A focused card is Teal if it is
        /// the selected card and FocusGold otherwise. An unfocused card stays Teal only while it is
        /// the selected card and an item is selected. Buttons are Inset when disabled, Teal when
        /// either focus group points at them, and their stored colour otherwise.
        /// </summary>
        void PaintCollectionFocus()
        {
            // Keys are checked for null because destroyed Unity objects compare equal to null
            // while still sitting in the dictionary.
            foreach (var button in collectionCards)
                if (button.Key != null)
                    button.Key.image.color = button.Key == collectionFocus?.Current
                        ? button.Key == collectionCard ? Teal : MenuArt.FocusGold
                        : button.Key == collectionCard && collectionSelected != null ? Teal : MenuArt.Line;
            foreach (var preset in collectionButtonColors)
            {
                var button = preset.Key;
                if (button == null) continue;
                // A button counts as focused if either the grid group or the action group points
                // at it, so the highlight follows whichever group currently owns input.
                bool focused = button == collectionFocus?.Current || button == collectionActions?.Current;
                button.image.color = !button.interactable ? MenuArt.Inset : focused ? Teal : preset.Value;
                // Label text switches to the dark Surface colour on Teal backgrounds, whether Teal
                // comes from focus or from the button's own colour.
                button.GetComponentInChildren<Text>(true).color = !button.interactable ? Muted : focused || preset.Value == Teal ? MenuArt.Surface : Paper;
                var defaultOutline = button.GetComponent<Outline>();
                if (defaultOutline != null)
                {
                    // The outline is set again on every paint, so any other colour given to it
                    // only lasts until the next tick.
                    defaultOutline.effectColor = Gold;
                    defaultOutline.effectDistance = new Vector2(1, -1);
                }
            }
            PaintSkinFocus();
        }

        /// <summary>
        /// Changes tab, resetting the page, selection, saved-outfit view and notice.
        /// </summary>
        void SetCollectionTab(int tab)
        {
            // GuardSkin only runs on a real tab change. If it opens the unsaved-skin dialog, the
            // switch is deferred: Discard or Save then calls this method again with the same tab.
            if (tab != collectionTab && GuardSkin(() => SetCollectionTab(tab))) return;
            // Entering the skin tab from another tab reloads the draft from the saved skin, so
            // edits never carry over between visits.
            if (tab == 3 && collectionTab != 3) LoadSkinDraft();
            collectionTab = tab;
            collectionPage = 0;
            collectionSelected = null;
            collectionShowSaved = false;
            collectionNotice = "";
            RebuildCollection(true, true);
        }

        void MoveCollectionPage(int direction)
        {
            // Pages hold six cards, so the last page index is (count - 1) / 6. For example, 13
            // items give pages 0 to 2. With no items, C# integer division gives 0, and Math.Max
            // keeps the bound at 0 in any case.
            int next = Mathf.Clamp(collectionPage + direction, 0, Math.Max(0, (collectionItems.Length - 1) / 6));
            // A move past either end clamps back to the current page and is ignored, so the
            // selection is not cleared.
            if (next == collectionPage) return;
            collectionPage = next;
            collectionSelected = null;
            collectionShowSaved = false;
            RebuildCollection(false, true);
        }

        void SelectCollectionItem(string id)
        {
            // Reselecting the shown item is ignored only while a preview exists. Without a
            // preview, the details are rebuilt.
            if (collectionPreview != null && collectionSelected == id) return;
            collectionSelected = id;
            collectionShowSaved = false;
            collectionNotice = "";
            BuildCollectionDetails(collectionInventory.Find(id));
        }

        /// <summary>
        /// Tears down the previous details panel and builds a new one for item. A null item yields
        /// a plain "Wardrobe" panel without action buttons.
        /// </summary>
        void BuildCollectionDetails(Oddment item)
        {
            // The card-shape read snapshot is held for the whole method and released when it
            // returns.
            using var cardShapes = CollectionAsset.BeginReadSnapshot();
            bool challengeItem = item?.slot == "syrinor" && !collectionShowSaved
                && (!SyrinorAsset.ValidItem(item) || item.castRevealed);
            // The preview's current rotation is carried over only when the new preview shows the
            // same Flying state. Otherwise the new rig starts from its default orientation.
            Quaternion? orientation = collectionPreview != null && collectionPreview.Rig != null && collectionPreview.Flying == challengeItem ? collectionPreview.Rig.localRotation : null;
            collectionPreviews?.Hide();
            if (collectionDetails != null)
            {
                // Buttons being destroyed are removed from the colour and mutation maps so
                // PaintCollectionFocus and TickCollection stop touching them.
                foreach (var dependent in collectionDetails.GetComponentsInChildren<Button>())
                {
                    collectionButtonColors.Remove(dependent);
                    collectionMutations.Remove(dependent);
                }
                // The panel is deactivated first because Unity's Destroy only takes effect at the
                // end of the frame, and the old panel would otherwise stay visible next to the new
                // one.
                collectionDetails.SetActive(false);
                Destroy(collectionDetails);
            }
            collectionActions = new MenuFocusGroup(false);
            collectionActions.OnFocused = OpenCollectionPage;
            collectionDetails = Rect("Wardrobe Details", collectionPanel, 992, 44, 560, 784).gameObject;
            // Unclaimed means a valid Syrinor item that has not been revealed yet. Such items get
            // no set, an empty preview and only a Claim button.
            bool unclaimed = item != null && SyrinorAsset.ValidItem(item) && !item.castRevealed;
            bool equipped = CollectionItemEquipped(item);
            bool keepsake = collectionTab == 4 && WardrobeSets.IsSetPiece(item);
            var set = unclaimed ? Array.Empty<Oddment>() : SetPieces(item);
            var stageRect = Rect("Wardrobe Stage", collectionDetails.transform, 0, 0, 560, 530);
            stageRect.SetAsFirstSibling();
            var stage = stageRect.gameObject.AddComponent<RawImage>();
            var drag = stageRect.gameObject.AddComponent<OddmentPreviewDrag>();
            // The preview is shown with an empty id when the item is unclaimed, when the saved
            // outfit is shown, or when nothing is selected. The callback rebuilds the page only
            // when it reports true for the preview that is still current.
            collectionPreview = collectionPreviews.Show(unclaimed || collectionShowSaved || item == null ? "" : item.id, stage, drag, orientation, left =>
            {
                if (left && collectionPreview == left)
                    RebuildCollection(false, true);
            });
            MenuArt.Panel(Rect("Wardrobe Rotate Surface", collectionDetails.transform, 136, 524, 288, 38), MenuArt.Surface, false).raycastTarget = false;
            collectionRotationHint = Label(collectionDetails.transform, gamepadHints ? "Right Stick to Rotate" : "Drag to Rotate", 136, 528, 288, 30, 18, Paper, false, TextAnchor.MiddleCenter);
            collectionRotationHint.gameObject.AddComponent<MenuPromptStrip>().Centered = true;
            // The skin tab shares the stage and the rotate hint, but BuildSkinDetails builds the
            // rest of the panel.
            if (SkinTabOpen)
            {
                BuildSkinDetails();
                return;
            }
            MenuArt.Panel(Rect("Wardrobe Details Surface", collectionDetails.transform, 0, 584, 560, item == null ? 140 : 200), MenuArt.Surface, false);
            var title = Label(collectionDetails.transform, item == null ? "Wardrobe" : unclaimed ? "Unclaimed Syrinor" : ShelfTitle(item, 56), 24, 598, 512, 48, 30, Paper, true, TextAnchor.UpperLeft);
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 20;
            title.resizeTextMaxSize = 30;
            // Builds the subtitle. For example, on tab 4 a three-piece set reads "Rarity · 3
            // pieces". Elsewhere it is the slot name, plus " set · collection" when the item has
            // other pieces.
            Label(collectionDetails.transform, item == null ? "" : unclaimed ? "Foundry Cast" : OddmentPresentation.Rarity(item) + " · " + (collectionTab == 4 && set.Length > 1 ? set.Length + " pieces" : CollectionSlotName(item.slot) + (set.Length > 1 ? " set · " + item.collection : "")), 24, 646, 512, 28, 20, Muted, false, TextAnchor.UpperLeft);
            // Status text is picked in this order: Locked, Saved outfit, Equipped, then Viewing.
            // Keepsakes and the override cloak then replace it with their own wording.
            collectionPreviewStatus = item == null ? "" : unclaimed ? "Locked" : collectionShowSaved ? "Saved outfit" : equipped ? "Equipped" : "Viewing";
            if (!unclaimed && !collectionShowSaved)
            {
                if (keepsake)
                    collectionPreviewStatus = equipped ? "Equipped piece" : "Outfit piece worn together";
                else if (item?.id == "costume.override-cloak")
                    collectionPreviewStatus = "Demo Overrides Witch Hat";
            }
            // For an unequipped item outside the saved view, WardrobeSets may supply a hint about
            // what equipping would change. A null hint keeps the status chosen above.
            if (!keepsake && !collectionShowSaved && item != null && !equipped)
                collectionPreviewStatus = WardrobeSets.ChangeHint(item, collectionInventory.Profile.equipped, collectionInventory.Find) ?? collectionPreviewStatus;
            collectionStatus = Label(collectionDetails.transform, collectionPreviewStatus, 24, 680, 512, 34, 18, Muted, false, TextAnchor.UpperLeft);
            if (item != null)
            {
                if (unclaimed)
                {
                    CollectionPageButton("Claim Forecast", "Reveal this excavation at its opening ruins", 24, 240, () => OpenPage(MenuPage.Foundry), true, false, 724, 44);
                }
                else
                {
                    // On tab 4, multi-piece sets and costumes toggle as a whole outfit. outfitOn
                    // needs every set piece equipped, or the single item itself.
                    bool parade = collectionTab == 4 && (set.Length > 1 || IsCostume(item));
                    bool outfitOn = parade && (set.Length > 1 ? set.All(CollectionItemEquipped) : equipped);
                    if (keepsake)
                        CollectionPageButton("Cast Costume", equipped ? "Take the complete parade off" : "Dress the full parade together", 24, 512, () => _ = OperateCollection("Wardrobe.ToggleCostume", () => EquipSet(set)), true, true, 724, 44);
                    else if (parade)
                        CollectionPageButton("Cast Costume", outfitOn ? "Put the costume away" : "Dress the full parade together", 24, 512, () => _ = OperateCollection("Wardrobe.ToggleCostume", () => EquipCostume(item)), true, true, 724, 44);
                    else
                        CollectionPageButton("Cast Costume", equipped ? "Put this outfit away" : "Dress in complete show", 24, equipped ? 512 : 240, () => _ = OperateCollection("Wardrobe.ToggleCostume", () => collectionInventory.Equipped(item.id) ? collectionInventory.UnequipAsync(item.id) : collectionInventory.EquipAsync(item.id)), true, true, 724, 44);
                    // A second button appears only for ordinary items: Wear Full Set when the set
                    // is incomplete, or a no-op Inspect Only when the item is not equipped.
                    bool setAlreadyComplete = set.Length > 1 && set.All(CollectionItemEquipped);
                    if (!keepsake && !parade && set.Length > 1 && !setAlreadyComplete)
                        CollectionPageButton("Wear Full Set", "All pieces together", 280, CollectionGridX, () => _ = OperateCollection("Wardrobe.EquipSet", () => EquipSet(set)), false, true, 724, 44);
                    else if (!keepsake && !parade && !equipped)
                        CollectionPageButton("Inspect Only", collectionShowSaved ? "Outfit inspection" : "This shelf doesn't own this piece", 280, CollectionGridX, () => { }, false, false, 724, 44);
                }
            }
            // Saved Look is only offered when the profile has something equipped. It poses the
            // mannequin from the profile and switches to the saved-outfit view.
            if (collectionInventory.Profile.equipped.Count > 0)
            {
                var posing = MenuArt.Panel(Rect("Wardrobe Pose Footer", collectionDetails.transform, 136, 798, 288, 42), MenuArt.Surface, false);
                posing.raycastTarget = false;
                CollectionPageButton("Saved Look", "Inspect outfit", 136, 288, () =>
                {
                    var pose = collectionPreview?.Rig?.gameObject.GetComponentInParent<MannequinPose>();
                    pose?.ApplyProfile(collectionInventory.Profile);
                    collectionShowSaved = true;
                    collectionSelected = null;
                    RebuildCollection(false, true);
                }, false, true, 798, 42);
            }
        }

        /// <summary>
        /// Returns a grouping key that decides which items form a set. It returns null for null or
        /// Syrinor items. Shelf assets are keyed by cast asset and other items by collection name,
        /// and the prefixes keep the two kinds of key apart.
        /// </summary>
        internal static string CollectionSetIdentity(Oddment item)
        {
            if (item == null || SyrinorAsset.ValidItem(item)) return null;
            if (CollectionAsset.ValidItem(item)) return "#shelf:" + item.castAsset;
            return string.IsNullOrWhiteSpace(item.collection) ? null : "name:" + item.collection;
        }

        /// <summary>
        /// Builds one card per costume and per multi-slot set. Groups whose items all map to a
        /// single equipment slot are dropped. A set is shown by its "top" piece when it has one.
        /// Example: a hat and a cloak of one collection give one card, the hat. The final grouping
        /// by id removes a costume that is also a set representative.
        /// </summary>
        internal static Oddment[] CollectionOutfitCards(IEnumerable<Oddment> owned)
        {
            var all = owned.ToArray();
            var pieces = all.Where(item => CollectionSetIdentity(item) != null)
                .GroupBy(CollectionSetIdentity).Where(group => group.Select(item => OddmentStore.EquipmentSlot(item.slot)).Distinct().Count() > 1)
                .Select(group => group.FirstOrDefault(item => item.slot == "top") ?? group.First());
            return all.Where(IsCostume).Concat(pieces).GroupBy(item => item.id).Select(group => group.First()).ToArray();
        }

        /// <summary>
        /// Returns the owned pieces that make up item's set, or an empty array. WardrobeSets pieces
        /// are resolved through the inventory, and pieces not found there are dropped. Other sets
        /// keep one owned item per equipment slot, ordered by CollectionSlots. Slots missing from
        /// CollectionSlots get index -1 and sort first.
        /// </summary>
        Oddment[] SetPieces(Oddment item)
        {
            if (CollectionSetIdentity(item) == null || collectionOwned == null) return Array.Empty<Oddment>();
            if (item.id == "costume.override-cloak") return Array.Empty<Oddment>();
            if (WardrobeSets.IsSetPiece(item))
                return WardrobeSets.EquipPieces(item).Select(piece => piece == null ? null : collectionInventory.Find(piece.id)).Where(piece => piece != null).ToArray();
            return collectionOwned.Where(i => CollectionSetIdentity(i) == CollectionSetIdentity(item))
                .GroupBy(i => OddmentStore.EquipmentSlot(i.slot)).Select(group => group.First())
                .OrderBy(i => Array.IndexOf(CollectionSlots, i.slot)).ToArray();
        }

        string ShelfTitle(Oddment item, int length)
        {
            // On tab 4, a multi-piece set that is not a shelf asset is titled by its collection
            // name.
            return collectionTab == 4 && SetPieces(item).Length > 1 && !CollectionAsset.ValidItem(item) ? item.collection : CollectionTitle(item, length);
        }

        /// <summary>
        /// If the inventory already reports an Error, the result is replaced with null. The same
        /// happens when the call fails and Error becomes set. TickCollection shows inventory Error
        /// whenever no notice is set, so the message appears only once.
        /// </summary>
        async Task<string> EquipCostume(Oddment costume)
        {
            var saved = !string.IsNullOrEmpty(collectionInventory.Error);
            string result = await EquipBodyReplacement(costume);
            if (result != null) saved = !string.IsNullOrEmpty(collectionInventory.Error);
            return saved ? null : result;
        }

        async Task<string> EquipSet(Oddment[] set)
        {
            var saved = !string.IsNullOrEmpty(collectionInventory.Error);
            // Only the first piece's id is passed, with the flag set. set must not be empty.
            string result = await collectionInventory.EquipAsync(set[0].id, true);
            if (result != null) saved = !string.IsNullOrEmpty(collectionInventory.Error);
            return saved ? null : result;
        }

        /// <summary>
        /// Only placeholder-titled Syrinor items with an inscription are retitled from the
        /// inscription. All other items keep their title.
        /// </summary>
        static string CollectionTitle(Oddment item, int length)
        {
            if (!SyrinorAsset.ValidItem(item)
                    || string.IsNullOrWhiteSpace(item.inscription)
                    || (item.title != "Unclaimed Forecast" && item.title != "Unclaimed Syrinor"))
                return item.title;
            string text = CollectorRecipes.Clean(item.inscription, 180).Trim();
            text = char.ToUpperInvariant(text[0]) + text[1..];
            // Text that fits loses only its trailing period.
            if (text.Length <= length) return text.TrimEnd('.');
            int cut = text.LastIndexOf(' ', length - 1);
            // Text is cut at the last space when that space lies past half the limit, otherwise
            // hard-cut at length - 1. Example with length 56: a space at index 50 gives text[..50]
            // + "…", while a space at 20 gives text[..55] + "…".
            return text[..(cut > length / 2 ? cut : length - 1)].TrimEnd(' ', ',', ';', '.') + "…";
        }

        static string CollectionSlotName(string slot)
        {
            return slot == "top" ? "Hat or Collar" : slot == "hem" ? "Cloak or Bowtie" : slot == "feet" ? "Socks or Shoes" : slot;
        }

        /// <summary>
        /// Sets collectionWorking and rebuilds before awaiting, so mutation buttons are disabled
        /// while the operation runs. A non-null result becomes the notice.
        /// </summary>
        async void RunCollectionOperation(Func<Task<string>> operation)
        {
            collectionWorking = true;
            collectionNotice = "";
            RebuildCollection(false, true);
            var error = await operation();
            collectionWorking = false;
            if (error != null) collectionNotice = error;
            RebuildCollection(false, true);
        }

        void TickCollection()
        {
            if (collectionInventory == null) return;
            // The page counts as busy during its own operation or while the inventory is busy.
            // Every mutation button is disabled while busy.
            bool busy = collectionWorking || collectionInventory.Busy;
            foreach (var button in collectionMutations)
                if (button != null) button.interactable = !busy;
            TickWardrobeLoading(collectionSurface, collectionWorking || StoreBlocking);
            if (collectionStatus != null)
            {
                // Status line priority: saving message first, then the notice, then the inventory
                // Error, then the preview status.
                collectionStatus.text = busy ? "Saving wardrobe" : !string.IsNullOrEmpty(collectionNotice) ? collectionNotice
                    : !string.IsNullOrEmpty(collectionInventory.Error) ? collectionInventory.Error : collectionPreviewStatus;
                // Position and size are set every tick, keeping the label at the 680 offset used
                // when it was built, at a height of 38.
                collectionStatus.rectTransform.anchoredPosition = new Vector2(24, -680);
                collectionStatus.rectTransform.sizeDelta = new Vector2(512, 38);
            }
            if (collectionRotationHint != null)
                collectionRotationHint.text = gamepadHints ? "Right Stick to Rotate" : "Drag to Rotate";
            if (collectionHints != null)
                collectionHints.text = SkinRowFocused ? (skinSave != null && skinSave.gameObject.activeSelf ? "A Adjust the Light Side  ·  B Cancel" : "Stage Lighting  ·  A Adjust  ·  B Cancel")
                    : SkinTabOpen && !collectionActionFocus && collectionFocus?.Current != null && skinPresets.ContainsKey(collectionFocus.Current) ? "A Start Skin  ·  Right Stick Rotates  ·  B Cancel"
                    : !collectionActionFocus ? (collectionFocus?.Current != null && collectionCards.ContainsKey(collectionFocus.Current) ? "A Inspect  ·  Q/E, Shoulders, or D-Pad Sides  ·  PgUp/PgDn, Triggers, Shift+Tab Page"
                    : "A Inspect  ·  Arrow Keys, D-Pad, Tab, or Shoulders Move  ·  PgUp/PgDn or Triggers Page")
                    : "A Choose Action  ·  Right Stick Rotates  ·  B Return";
            PaintCollectionFocus();
        }

        void FocusCollectionActions()
        {
            // The grid focus is cleared so only the action group shows a highlight and takes
            // input.
            collectionFocus.Clear();
            collectionActionFocus = true;
            collectionActions.First();
            PaintCollectionFocus();
        }

        /// <summary>
        /// Returns focus to the grid. It prefers the skin tab's return button, then the selected
        /// card, then the first grid element.
        /// </summary>
        void ReturnToCollectionGrid()
        {
            collectionActionFocus = false;
            collectionActions.Clear();
            if (SkinTabOpen && skinReturn != null) { collectionFocus.Focus(skinReturn); return; }
            if (collectionCard != null)
            {
                collectionFocus.Focus(collectionCard);
            }
            else collectionFocus.First();
        }

        /// <summary>
        /// Returns false when the page is not open. Otherwise it consumes the frame's input and
        /// returns true. Input is checked in this order: back, tab, page, movement, confirm.
        /// </summary>
        bool UpdateCollection()
        {
            if (Page != MenuPage.Collection) return false;
            // A dirty rebuild is deferred until no operation, inventory save or dialog is in
            // progress, so the panel is not replaced under them.
            if (collectionDirty && !collectionWorking && !collectionInventory.Busy && !DialogOpen)
                RebuildCollection(false, true);
            TickCollection();
            // While wardrobe loading reports true, no input is processed.
            if (UpdateWardrobeLoading()) return true;
            TickSkinSave();
            OddmentPreviewDrag.RotateFromInput(collectionPreview?.Rig);
            if (MenuNavigation.Back || (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false))
            {
                // Back first leaves the action column. It leaves the page only from the grid.
                if (collectionActionFocus) ReturnToCollectionGrid();
                else Back();
                return true;
            }
            if ((Keyboard.current?.tabKey.wasPressedThisFrame ?? false)
                    || (Gamepad.current?.rightShoulder.wasPressedThisFrame ?? false)
                    || (Gamepad.current?.leftShoulder.wasPressedThisFrame ?? false))
            {
                // Shift+Tab and the left shoulder step backwards.
                int direction = (Keyboard.current?.shiftKey.isPressed ?? false)
                    || Gamepad.current?.leftShoulder.wasPressedThisFrame == true ? -1 : 1;
                // Tabs wrap around. For example, with 5 tabs, going back from tab 0 gives (0 - 1 +
                // 5) % 5 = 4.
                SetCollectionTab((collectionTab + direction + CollectionTabs.Length) % CollectionTabs.Length);
                return true;
            }
            if ((Keyboard.current?.pageDownKey.wasPressedThisFrame ?? false)
                    || (Gamepad.current?.rightTrigger.wasPressedThisFrame ?? false))
            {
                MoveCollectionPage(1);
                return true;
            }
            if ((Keyboard.current?.pageUpKey.wasPressedThisFrame ?? false)
                    || (Gamepad.current?.leftTrigger.wasPressedThisFrame ?? false))
            {
                MoveCollectionPage(-1);
                return true;
            }
            var move = navigation.Read(true, true);
            // Horizontal input on a skin row adjusts that value and is consumed, so focus does not
            // move.
            if (move.x != 0 && SkinRowFocused)
            {
                NudgeSkin(Array.IndexOf(skinRows, collectionFocus.Current), move.x);
                move = Vector2Int.zero;
            }
            if (move != Vector2Int.zero)
            {
                // Handles edge crossings between the grid and the actions, with cards laid out
                // three to a row. Left leaves the actions, except from the three named skin
                // buttons. Right from a right-side skin preset (x > 700) enters the actions when
                // Save is shown. Left from the first column (index % 3 == 0) goes to the active
                // tab. Right from the third column (index % 3 == 2) enters the actions. Example:
                // index 5 gives 5 % 3 = 2. An unfound id gives -1, which matches neither case.
                if (collectionActionFocus && move.x < 0
                    && collectionActions.Current?.name != "Wardrobe Return"
                    && collectionActions.Current?.name != "Wardrobe Skin Off"
                    && collectionActions.Current?.name != "Wardrobe Save Skin")
                    ReturnToCollectionGrid();
                else if (!collectionActionFocus && move.x > 0 && SkinTabOpen
                    && collectionFocus.Current != null && skinPresets.ContainsKey(collectionFocus.Current)
                    && ((RectTransform)collectionFocus.Current.transform).anchoredPosition.x > 700
                    && skinSave != null && skinSave.gameObject.activeSelf)
                    FocusCollectionActions();
                else if (!collectionActionFocus && move.x > 0
                    && collectionFocus.Current?.name.StartsWith("Wardrobe Return", StringComparison.Ordinal) == true
                    && collectionCard != null)
                    collectionFocus.Focus(collectionCard);
                else if (!collectionActionFocus && move.x < 0
                    && (collectionFocus.Current?.name == "Wardrobe Collection Select"
                        || (collectionFocus.Current == collectionCard && collectionCard != null
                            && Array.FindIndex(collectionItems, item => item.id == collectionSelected) % 3 == 0)))
                    collectionFocus.Focus(activeCollectionTab);
                else if (!collectionActionFocus && move.x > 0 && collectionFocus.Current == collectionCard
                    && collectionCard != null && Array.FindIndex(collectionItems, item => item.id == collectionSelected) % 3 == 2)
                    FocusCollectionActions();
                else (collectionActionFocus ? collectionActions : collectionFocus).Move(move);
                // The move sound plays for any non-zero input, including moves consumed by an edge
                // crossing.
                sound?.MenuMove();
            }
            if (MenuNavigation.Confirm)
            {
                // Confirm on a skin row only enters the actions while Save is shown. Confirm on
                // the selected card enters the actions instead of reselecting it.
                if (SkinRowFocused)
                {
                    if (skinSave != null && skinSave.gameObject.activeSelf) FocusCollectionActions();
                }
                else if (!collectionActionFocus && collectionFocus.Current == collectionCard && collectionSelected != null)
                    FocusCollectionActions();
                else
                    (collectionActionFocus ? collectionActions : collectionFocus).Activate();
            }
            return true;
        }

        void LoadSkinDraft()
        {
            // The opened snapshot and the draft both start from the saved skin, and the draft is
            // marked unedited.
            skinDraft = skinOpened = WizardSkin.Saved;
            skinEdited = false;
            skinSaveResult = SkinSaveResult.None;
        }

        /// <summary>
        /// Edits that return to the saved colours do not count as unsaved.
        /// </summary>
        bool SkinUnsaved { get { return skinEdited && !skinDraft.Equals(WizardSkin.Saved); } }

        /// <summary>
        /// Returns true when it has opened the unsaved-skin dialog, and the caller must stop.
        /// Otherwise it discards any edits and returns false. Discard and Save close the dialog
        /// before calling leave, and Save gets initial focus.
        /// </summary>
        bool GuardSkin(Action leave)
        {
            if (!SkinTabOpen || !SkinUnsaved)
            {
                DiscardSkin();
                return false;
            }
            var dialog = BeginDialog("Unsaved Skin", "Keep the new colours before leaving?", null, 840, 380, true, false);
            DialogButton(dialog, "Keep Editing", "Stay on the skin tab", 32, 205, 240, BackDialog, true, false, true);
            DialogButton(dialog, "Discard", "Return to the saved colours", SkinWheelSize, 205, 240, () =>
            {
                BackDialog();
                DiscardSkin();
                leave();
            }, true, false, false);
            var save = DialogButton(dialog, "Save Skin", "Wear these colours", 544, 205, 264, () =>
            {
                BackDialog();
                SaveSkin();
                leave();
            }, true, true, false);
            dialogFocus.Focus(save);
            sound?.MenuMove();
            return true;
        }

        void DiscardSkin()
        {
            // Does nothing unless the skin was edited. Otherwise it resets the draft to the saved
            // skin, pushes it to the preview and refreshes the picker.
            if (!skinEdited) return;
            skinDraft = WizardSkin.Saved;
            skinEdited = false;
            skinSaveResult = SkinSaveResult.None;
            collectionPreview?.Wardrobe?.SetSkin(skinDraft);
            RefreshSkinPicker();
        }

        bool SkinTabOpen { get { return collectionTab == 3; } }

        bool SkinRowFocused
        {
            // True only on the skin tab, in the grid rather than the actions, with focus on one of
            // the skin rows.
            get { return SkinTabOpen && !collectionActionFocus && Array.IndexOf(skinRows, collectionFocus?.Current) >= 0; }
        }
    }
}
