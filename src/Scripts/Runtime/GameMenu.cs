/*
 * Builds and runs the wizard skin editor inside the collection panel: a hue/tint color wheel,
 * preset rows, three slider rows for hue, tint and depth, and a detail card with Save and Revert.
 * Wheel drags, slider drags, preset taps and held nudges all end in SetSkinDraft, which stores the
 * draft, decides whether it differs from the saved skin, updates the preview wardrobe and calls
 * RefreshSkinPicker. RefreshSkinPicker moves knobs, repaints gradients and shows or hides the
 * action buttons, using the objects BuildSkinPicker and BuildSkinDetails create; CleanupSkinPicker
 * drops those references. FlushSkin commits the draft and records whether it held, which
 * SkinStatus and TickSkinSave turn into a status line. The last few methods build collector-page
 * buttons and route focus, emotes and updates for the duel results page.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
public sealed partial class GameMenu : MonoBehaviour
{
    void BuildSkinPicker()
    {
        // Keeps an in-progress draft across rebuilds; only an unedited editor reloads from the
        // saved skin.
        if (!skinEdited) skinDraft = WizardSkin.Saved;
        skinPresets.Clear();
        skinPresetRings.Clear();
        // -1 matches no real depth, so the first RefreshSkinPicker after a build always paints the
        // wheel texture.
        skinWheelDepth = -1;
        var well = Rect("Color wheel mat", collectionPanel, 270f, 154f, 292f, 292f);
        var wellImage = well.gameObject.AddComponent<Image>();
        wellImage.sprite = Disc();
        wellImage.color = MenuArt.Line;
        wellImage.raycastTarget = false;
        var wheel = Rect("Color wheel", collectionPanel, 272f, 156f, SkinWheelSize, SkinWheelSize);
        wheel.gameObject.AddComponent<RawImage>();
        // The drag point is treated as a 0..1 position across the wheel and mapped to -1..1 around
        // its center: p=(1,0.5) gives v=(1,0), hue 0 and tint 100, while p=(0.5,1) gives hue 90.
        // Corners have magnitude about 1.41, clamped to tint 100.
        wheel.gameObject.AddComponent<SkinPickerDrag>().point = p =>
        {
            var v = p * 2f - Vector2.one;
            float degrees = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
            SetSkinDraft(new WizardSkin(
                Mathf.RoundToInt(degrees), Mathf.RoundToInt(Mathf.Clamp01(v.magnitude) * 100f), skinDraft.depth));
        };
        skinWheelKnob = Rect("Color wheel marker", wheel, 0f, 0f, 28f, 28f);
        // A centered anchor and pivot make anchoredPosition an offset from the wheel center, which
        // is what RefreshSkinPicker writes with cos/sin times radius.
        skinWheelKnob.anchorMin = skinWheelKnob.anchorMax = skinWheelKnob.pivot = new Vector2(0.5f, 0.5f);
        var ring = skinWheelKnob.gameObject.AddComponent<Image>();
        ring.sprite = Disc();
        ring.color = MenuArt.Surface;
        ring.raycastTarget = false;
        var center = Rect("Center", skinWheelKnob, 6f, 6f, CollectionGap, CollectionGap);
        var centerImage = center.gameObject.AddComponent<Image>();
        centerImage.sprite = Disc();
        centerImage.raycastTarget = false;
        center.gameObject.AddComponent<Outline>().effectColor = MenuArt.Ink;
        ring.gameObject.AddComponent<Outline>().effectColor = new Color(MenuArt.Ink.r, MenuArt.Ink.g, MenuArt.Ink.b, 0.55f);

        for (int i = 0; i < WizardSkin.Presets.Length; i++)
        {
            var (preset, chosen) = WizardSkin.Presets[i];
            // Two columns 166 apart and rows 74.67 apart: preset index 3 lands at x 754, y 230.67.
            float spotX = 588f + (i % 2) * 166f, spotY = 156f + (i / 2) * 74.67f;
            var row = Rect("Preset " + preset, collectionPanel, spotX, spotY, 154f, 64f);
            var rowImage = MenuArt.Panel(row, MenuArt.Line, false);

            // Fill above the border stroke, which otherwise reads as one bright line.
            var rowFace = Rect("Preset face", row, 2f, 2f, 150f, SkinRowHeight);
            MenuArt.Panel(rowFace, MenuArt.Surface, false).raycastTarget = false;
            var swatch = Rect("Preset color", rowFace, 10f, 8f, 44f, 44f);
            var swatchImage = swatch.gameObject.AddComponent<Image>();
            swatchImage.sprite = Disc();
            swatchImage.color = chosen.Color;
            swatchImage.raycastTarget = false;

            // Two small marks over the swatch.
            foreach (float ear in new[] { 26f, 38f })
            {
                var mark = Rect("Preset ear", rowFace, ear - 2.5f, 22f, 5f, 10f);
                var markImage = mark.gameObject.AddComponent<Image>();
                markImage.sprite = Disc();
                markImage.color = new Color(1f, 0.82f, 0.38f);
                markImage.raycastTarget = false;
            }

            // The ring marks the current choice. It sits over the swatch — a wide stroke
            // just outside it reads as one fat dot.
            var selected = Rect("Preset ring", rowFace, 6f, 4f, 52f, 52f);
            var selectedImage = selected.gameObject.AddComponent<Image>();
            selectedImage.sprite = Ring();
            selectedImage.color = Color.clear;
            selectedImage.raycastTarget = false;
            Label(rowFace, preset, 66f, 0f, 80f, SkinRowHeight, 19, Paper, false, TextAnchor.MiddleLeft).raycastTarget = false;

            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = rowImage;
            // The button-to-skin map lets RefreshSkinPicker light the ring of the preset equal to
            // the draft and PaintSkinFocus recolor the focused row.
            skinPresets[button] = chosen;

            var choice = chosen;
            button.onClick.AddListener(() => SetSkinDraft(choice));
            collectionFocus.Add(button);
            skinPresetRings[button] = selectedImage;
        }

        for (int channel = 0; channel < 3; channel++)
        {
            // A for-loop variable is shared by every lambda made in the loop, so without this copy
            // each slider's drag would see channel 3 after the loop ends.
            int lever = channel;
            var row = Rect("Color " + SkinRowNames[channel], collectionPanel, 272f,
                SkinRowY + channel * (SkinRowHeight + 8f), 636f, SkinRowHeight);
            // The row is a Button only so focus navigation can land on it; its click does nothing.
            skinRows[channel] = Button(row, "", () => { }, 20);

            // The row holds the track and the thumb; the fill is the panel's own.
            skinRows[channel].image.color = Color.clear;
            var box = skinRows[channel].GetComponentInChildren<Text>().gameObject;
            // Destroy takes effect at the end of the frame, so the label is hidden first to keep
            // it from drawing in the meantime.
            box.SetActive(false);
            UnityEngine.Object.Destroy(box);
            Label(row, SkinRowNames[channel], 18f, 0f, 96f, SkinRowHeight, 20, Paper, true, TextAnchor.MiddleLeft)
                .raycastTarget = false;
            var track = Rect("Color track", row, 120f, 18f, 416f, 24f);
            MenuArt.Panel(Rect("Color track frame", track, -2f, -2f, 420f, 28f), MenuArt.Line, false)
                .raycastTarget = false;
            var trackView = Rect("Color track gradient", track, 0f, 0f, 416f, 24f)
                .gameObject.AddComponent<RawImage>();
            trackView.raycastTarget = false;
            // The gradient texture survives rebuilds and is created once per channel; its 96
            // pixels are stretched over the 416-wide track by bilinear filtering.
            if (skinTrackTextures[channel] == null)
            {
                skinTrackTextures[channel] = new Texture2D(96, 1, TextureFormat.RGBA32, false, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    name = "Color " + SkinRowNames[channel]
                };
            }
            trackView.texture = skinTrackTextures[channel];
            // A transparent Image gives the track a raycast target so pointer input reaches the
            // drag component.
            var hit = track.gameObject.AddComponent<Image>();
            hit.color = Color.clear;
            // Only the horizontal fraction counts: p.x of 0.5 sets hue to 180 on the first row,
            // tint or depth to 50 on the others.
            track.gameObject.AddComponent<SkinPickerDrag>().point = p => SetSkinChannel(lever, p.x);

            var thumb = Rect("Color thumb", track, 0f, -6f, 12f, 36f);
            // Anchored at the left edge and centered vertically, so RefreshSkinPicker's x offset
            // of amount times 416 walks the thumb along the track.
            thumb.anchorMin = thumb.anchorMax = new Vector2(0f, 0.5f);
            thumb.pivot = new Vector2(0.5f, 0.5f);
            MenuArt.Panel(thumb, MenuArt.Surface, false).raycastTarget = false;
            thumb.gameObject.AddComponent<Outline>().effectColor = MenuArt.Ink;
            skinKnobs[channel] = thumb;
            skinValues[channel] = Label(row, "", 544f, 0f, 76f, SkinRowHeight, 20, Paper, false, TextAnchor.MiddleRight);
            collectionFocus.Add(skinRows[channel]);
        }

        Label(collectionPanel, "Your wizard shows on every table.", SkinWheelSize, 692f,
            620f, 30f, 18, Muted, false, TextAnchor.UpperLeft);
        // Fills knob positions, value labels and gradients at once instead of waiting for the
        // first edit.
        RefreshSkinPicker();
    }

    void BuildSkinDetails()
    {
        // Each action button records its resting color in collectionButtonColors and joins
        // collectionActions; primary buttons get a teal fill with surface-colored text.
        Button SkinAction(string name, string label, float x, float width, System.Action action, bool primary)
        {
            var button = Button(Rect(name, collectionDetails.transform, x, 724f, width, WardrobeTabHeight), label, action, 20);
            button.image.color = primary ? Teal : Color.clear;
            button.GetComponentInChildren<Text>().color = primary ? MenuArt.Surface : Paper;
            collectionButtonColors[button] = button.image.color;
            collectionActions.Add(button);
            return button;
        }

        skinCard = Rect("Skin pill", collectionDetails.transform, 0f, 584f, 560f, 200f);
        MenuArt.Panel(skinCard, MenuArt.Surface, false);
        skinTitle = Label(collectionDetails.transform, "", 24f, 598f, 512f, 48f, 30, Paper, true, TextAnchor.UpperLeft);
        Label(collectionDetails.transform, "Choose your wizard's colors.", 24f, 646f, 512f, 28f, 20, Muted, false, TextAnchor.UpperLeft);
        collectionStatus = Label(collectionDetails.transform, "", 24f, 680f, 512f, 34f, 18, Muted, false, TextAnchor.UpperLeft);
        // Save commits the draft before leaving; Revert discards it before leaving.
        skinSave = SkinAction("Save skin", "Save", 24f, 256f, () =>
        {
            FlushSkin();
            ReturnToCollectionGrid();
        }, true);

        skinRevert = SkinAction("Revert skin", "Revert", 296f, 240f, () =>
        {
            DiscardSkin();
            ReturnToCollectionGrid();
        }, false);
        // The preview shows the draft, which may not be saved yet.
        collectionPreview?.Wardrobe?.SetSkin(skinDraft);
        RefreshSkinPicker();
    }

    void FlushSkin()
    {
        // The edited flag is cleared before writing so a second flush does nothing.
        if (!skinEdited) return;
        skinEdited = false;
        // Skips the write when the draft already equals the saved skin.
        if (!skinDraft.Equals(WizardSkin.Saved)) WizardSkin.Save(skinDraft);

        // What became durable, as of this commit.
        skinSaveResult = WizardSkin.Saved.Equals(skinDraft) ? SkinSaveResult.Saved : SkinSaveResult.Failed;
        if (skinSaveResult == SkinSaveResult.Failed)
            Debug.LogWarning("Torrinex: wizard skin didn't save; draft " + skinDraft.ToString() + ", still saved " + WizardSkin.Saved.ToString());
        RefreshSkinPicker();
    }

    // Time-based installed/cloud rechecks.
    void TickSkinSave()
    {
        // Throttled to four checks a second on unscaled time, so it keeps running while game time
        // is paused.
        if (!SkinTabOpen || skinTitle == null || Time.unscaledTime < skinStatusAt) return;
        skinStatusAt = Time.unscaledTime + 0.25f;
        collectionPreviewStatus = SkinStatus();
        if (collectionStatus != null) collectionStatus.color = skinSaveResult == SkinSaveResult.Failed ? SkinWarning : Muted;
    }

    /// <summary>
    /// Order sets priority: a failed save outranks unsaved changes, and those outrank cloud state.
    /// SetSkinDraft resets the result to None, so the cloud state is only asked for after a
    /// successful flush with no edits since.
    /// </summary>
    string SkinStatus()
    {
        if (skinSaveResult == SkinSaveResult.Failed) return "Couldn't save on this device.";
        if (SkinUnsaved) return "Unsaved changes.";
        if (skinSaveResult == SkinSaveResult.None) return "Saved on this device.";
        switch (CloudSettings.AccountState("skin", skinDraft.ToString()))
        {
            case CloudSettings.KeyState.Synced: return "Synced to PlayFab.";
            case CloudSettings.KeyState.Uploading: return "Uploading…";
            case CloudSettings.KeyState.Failed: return "Couldn't sync to PlayFab.";
            default: return "Opening record…";
        }
    }

    // ---- Skin mutations ----

    // One channel by absolute amount. Dragging is an absolute position: the finger says
    // where, not by how much from here.
    void SetSkinChannel(int channel, float amount)
    {
        // Hue spans 0..359 and tint and depth 0..100: an amount of 0.5 gives hue 180 or tint 50,
        // and out-of-range amounts are clamped first.
        int v = Mathf.RoundToInt(Mathf.Clamp01(amount) * (channel == 0 ? 359 : 100));
        SetSkinDraft(channel == 0 ? new WizardSkin(v, skinDraft.tint, skinDraft.depth)
            : channel == 1 ? new WizardSkin(skinDraft.hue, v, skinDraft.depth)
            : new WizardSkin(skinDraft.hue, skinDraft.tint, v));
    }

    // Held arrows accelerate: steps of 2/1/1, five times that after 1.2 seconds of the
    // same direction. Releasing or reversing restarts at one step.
    void NudgeSkin(int channel, int direction)
    {
        // A new direction or a gap over half a second since the last nudge restarts the hold
        // timer, which is what drops the step back to one.
        if (direction != skinHeldDirection || Time.unscaledTime - skinLastNudge > 0.5f)
        {
            skinHeldDirection = direction;
            skinHeldSince = Time.unscaledTime;
        }
        skinLastNudge = Time.unscaledTime;

        // Hue steps two at a time; tint and depth one.
        int step = (channel == 0 ? 2 : 1) * (Time.unscaledTime - skinHeldSince > 1.2f ? 5 : 1);
        if (channel == 0) SetSkinDraft(new WizardSkin(skinDraft.hue + direction * step, skinDraft.tint, skinDraft.depth));
        else if (channel == 1) SetSkinDraft(new WizardSkin(skinDraft.hue, skinDraft.tint + direction * step, skinDraft.depth));
        else SetSkinDraft(new WizardSkin(skinDraft.hue, skinDraft.tint, skinDraft.depth + direction * step));
    }

    void SetSkinDraft(WizardSkin skin)
    {
        // Drags that round to the same values return here, skipping the preview update and
        // repaint.
        if (skin.Equals(skinDraft)) return;
        skinDraft = skin;

        // Preset taps, nudges, wheel drags, and presses all funnel here, so a draft that
        // returns exactly to saved is clean rather than pretending the preview is unsaved.
        skinEdited = !skin.Equals(WizardSkin.Saved);
        // A new draft voids the previous save result so the status reflects the current values.
        skinSaveResult = SkinSaveResult.None;
        collectionNotice = "";
        collectionPreview?.Wardrobe?.SetSkin(skinDraft);
        RefreshSkinPicker();
    }

    void RefreshSkinPicker()
    {
        // The knob check skips picker work when only the details card exists.
        if (!SkinTabOpen || collectionPanel == null) return;
        if (skinWheelKnob != null)
        {
            // A repaint costs 36k pixels, so it only happens when the depth actually
            // moved — anything else is a thumb and a ring, which are free to repeat.
            if (skinWheelDepth != skinDraft.depth)
            {
                PaintSkinWheel();
                skinWheelDepth = skinDraft.depth;
            }
            float angle = skinDraft.hue * Mathf.Deg2Rad;
            // Tint 100 puts the knob on the wheel edge, SkinWheelSize/2 from center; tint 50 puts
            // it halfway. Hue 90 points straight up.
            float radius = skinDraft.tint / 100f * SkinWheelSize * 0.5f;
            skinWheelKnob.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            // Child 0 is the Center disc built under the knob in BuildSkinPicker.
            skinWheelKnob.GetChild(0).GetComponent<Image>().color = skinDraft.Color;
            for (int i = 0; i < 3; i++)
            {
                // Every track repaints because each gradient is drawn with the other two channels'
                // current values.
                PaintSkinTrack(i);
                // Dividing hue by 359 matches SetSkinChannel's scale, so hue 359 sits at the right
                // end of the track.
                float amount = i == 0 ? skinDraft.hue / 359f : i == 1 ? skinDraft.tint / 100f : skinDraft.depth / 100f;

                skinKnobs[i].anchoredPosition = new Vector2(amount * 416f, 0f);
                skinValues[i].text = i == 0 ? skinDraft.hue.ToString() + "°"
                    : (i == 1 ? skinDraft.tint.ToString() : skinDraft.depth.ToString()) + "%";
            }

            foreach (var ring in skinPresetRings)
                ring.Value.color = skinPresets[ring.Key].Equals(skinDraft) ? Teal : Color.clear;
        }

        if (skinTitle != null)
        {
            bool unsaved = SkinUnsaved;
            skinTitle.text = skinDraft.PresetName ?? "Custom";
            collectionPreviewStatus = SkinStatus();

            // These buttons show only while the draft differs from saved.
            if (skinSave != null) skinSave.gameObject.SetActive(unsaved);
            if (skinRevert != null) skinRevert.gameObject.SetActive(unsaved);

            // The card shrinks from 200 to 140 high when the buttons are hidden.
            if (skinCard != null) skinCard.sizeDelta = new Vector2(560f, unsaved ? 200f : 140f);
        }
    }

    void PaintSkinWheel()
    {
        // Created once and reused for every repaint.
        skinWheelTexture ??= new Texture2D(192, 192, TextureFormat.RGBA32, false, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Color wheel" };
        var pixels = new Color32[192 * 192];
        const float radius = 96f;
        for (int y = 0; y < 192; y++)
        {
            for (int x = 0; x < 192; x++)
            {
                // Pixel center, with the angle increasing upward.
                float dx = (x + 0.5f - radius) / radius, dy = (y + 0.5f - radius) / radius;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // A one-pixel soft edge: distance exactly 1 gives alpha 0.5, half a pixel inside
                // is opaque, half a pixel outside is fully clear.
                float alpha = Mathf.Clamp01((1f - distance) * radius + 0.5f);
                if (alpha <= 0f)
                {
                    pixels[y * 192 + x] = new Color32(0, 0, 0, 0);
                    continue;
                }
                int hue = Mathf.RoundToInt(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg);
                // Clamping at 1 keeps the soft fringe at tint 100 instead of running past the
                // edge.
                int tint = Mathf.RoundToInt(Mathf.Min(1f, distance) * 100f);
                // Pixels use the same angle and distance formulas as the wheel drag, so the color
                // under the finger matches the hue and tint it picks.
                var skin = new WizardSkin(hue, tint, skinDraft.depth);
                var color = WizardSkin.FromOklch(skin.Lightness, skin.Chroma, skin.hue);
                color.a = alpha;
                pixels[y * 192 + x] = color;
            }
        }
        skinWheelTexture.SetPixels32(pixels);
        skinWheelTexture.Apply(false);
        // Found by the "Color wheel" name given in BuildSkinPicker.
        var wheel = collectionPanel.Find("Color wheel")?.GetComponent<RawImage>();
        if (wheel != null) wheel.texture = skinWheelTexture;
    }

    void PaintSkinTrack(int channel)
    {
        var texture = skinTrackTextures[channel];
        // The texture is null until BuildSkinPicker creates it.
        if (texture == null) return;
        int width = texture.width;
        var pixels = new Color32[width];
        for (int x = 0; x < width; x++)
        {
            // Runs from 0 to exactly 1: with width 96, x = 95 gives 1.
            float amount = x / (width - 1f);
            var a = channel == 0 ? new WizardSkin(Mathf.RoundToInt(amount * 359f), skinDraft.tint, skinDraft.depth)
                : channel == 1 ? new WizardSkin(skinDraft.hue, Mathf.RoundToInt(amount * 100f), skinDraft.depth)
                : new WizardSkin(skinDraft.hue, skinDraft.tint, Mathf.RoundToInt(amount * 100f));
            pixels[x] = WizardSkin.FromOklch(a.Lightness, a.Chroma, a.hue);
        }
        texture.SetPixels32(pixels);
        texture.Apply(false);
    }

    void PaintSkinFocus()
    {
        if (!SkinTabOpen) return;
        foreach (var pair in skinPresets)
            if (pair.Key != null)
                pair.Key.image.color = pair.Key == collectionFocus?.Current ? Teal : MenuArt.Line;
        foreach (var action in skinRows)
        {
            if (action == null) continue;
            bool selected = action == collectionFocus?.Current;
            action.image.color = selected ? Teal : Color.clear;
            // The text inverts to the surface color on the teal fill so it stays readable.
            foreach (var text in action.GetComponentsInChildren<Text>(false)) text.color = selected ? MenuArt.Surface : Paper;
        }
    }

    /// <summary>
    /// Clearing these references makes the null checks in RefreshSkinPicker and PaintSkinFocus
    /// treat the picker as gone; the shared textures are kept for the next build.
    /// </summary>
    void CleanupSkinPicker()
    {
        skinPresets.Clear();
        skinPresetRings.Clear();
        skinWheelKnob = null;
        skinTitle = null;
        skinCard = null;
        skinReturn = skinSave = skinRevert = null;
        Array.Clear(skinRows, 0, 3);
        Array.Clear(skinKnobs, 0, 3);
        Array.Clear(skinValues, 0, 3);
    }

    /// <summary>
    /// Built on first use and shared by every disc, including across rebuilds, since the field is
    /// static.
    /// </summary>
    static Sprite Disc() => skinDisc != null ? skinDisc : skinDisc = CircleSprite(false);

    static Sprite Ring() => skinRing != null ? skinRing : skinRing = CircleSprite(true);

    static Sprite CircleSprite(bool ring)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = ring ? "Skin ring" : "Skin disc"
        };
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float distance = new Vector2(x + 0.5f - 32f, y + 0.5f - 32f).magnitude;
                // Fully opaque out to radius 31, fading over one pixel to clear at 32.
                float alpha = Mathf.Clamp01(32f - distance);
                // The ring keeps only the band from about radius 27 to 32, also with soft edges.
                if (ring) alpha = Mathf.Min(alpha, Mathf.Clamp01(distance - 27f));
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        // The second argument makes the texture non-readable, freeing its CPU-side pixel copy once
        // uploaded.
        texture.Apply(false, true);
        // Covers the whole 64-pixel texture with a centered pivot at 100 pixels per unit.
        return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
    }

    Button CollectorButton(string name, string text, float x, float y, float width, System.Action action, bool gold = false)
    {
        var button = Button(Rect(name, collectorPanel, x, y, width, 46f), text, action, 18);
        if (gold)
        {
            button.image.color = MenuArt.Primary;
            button.GetComponentInChildren<Text>().color = MenuArt.Surface;
        }

        // The replay page uses its own palette.
        if (Page == MenuPage.MatchReplay)
        {
            button.image.color = gold ? ReplayAmber : ReplayButtonColor;
            button.GetComponentInChildren<Text>().color = gold ? MenuArt.Surface : ReplayCream;
        }

        collectorFocus.Add(button);
        return button;
    }

    void FinishCollectorFocus()
    {
        // Forces a layout pass so the freshly built buttons are in place before focus is chosen.
        Canvas.ForceUpdateCanvases();
        // Picks the first interactable button other than the scroll surface and emote button,
        // falling back to the focus list's first entry.
        var focus = collectorSurface.GetComponentsInChildren<Button>()
            .FirstOrDefault(b => b.interactable && b.name != "Scroll surface" && b.name != "Emote button");
        if (focus != null) collectorFocus.Focus(focus);
        else collectorFocus.First();
    }

    public void ReceiveCollectorEmote(int emote)
    {
        // Emotes are forwarded only while the duel results page is open.
        if (IsOpen && Page == MenuPage.DuelResults) collectorStage?.Emote(emote);
    }

    bool UpdateCollectors()
    {
        // Short-circuits, so UpdatePostMatch runs only on the duel results page.
        return Page == MenuPage.DuelResults && UpdatePostMatch();
    }
}
}
