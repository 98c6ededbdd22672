using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex {
// Kingdom-book visual language — process-global so every panel, any file.
public static partial class MenuArt {
	public const string KingdomBackdrop = "MenuArt/kingdom-courtyard";
	public const string HomeBackdrop = "MenuArt/kingdom-courtyard-home";
	public static readonly Color Surface = new(.99f, .97f, .90f), Inset = new(.92f, .93f, .86f);
	public static readonly Color Text = new(.025f, .2f, .23f), Muted = new(.25f, .38f, .38f);
	public static readonly Color Primary = new(.015f, .34f, .37f);
	public static readonly Color Line = new(.72f, .76f, .67f), Gold = new(.76f, .53f, .15f), FocusGold = new(1, .78f, .29f);
	public static readonly Color Scrim = new(.025f, .16f, .18f, .38f);
	public static readonly Vector2 HomeDais = new(.6175f, .785f);
	public static readonly Color Ink = new(.025f, .1f, .14f);
	// Appended to a choice's label: the chosen one carries the mark, the others nothing.
	public const string MarkerOn = "  ✓", MarkerOff = "";
	public const string NavigateHints = "Arrows / D-Pad  Move  •  Enter / A  Select  •  Esc / B  Back";
	public const string PoolBackdrop = "MenuArt/kingdom-pool";
	static Sprite rounded, roundedLine;
	public static Texture2D Load(string path) =>
		Resources.Load<Texture2D>(string.IsNullOrEmpty(path) ? KingdomBackdrop : path) ?? Resources.Load<Texture2D>(KingdomBackdrop);
	public static Rect Cover(float sourceAspect, float targetAspect) {
		if (sourceAspect > targetAspect) {
			var visible = targetAspect / sourceAspect; return new(.5f - visible * .5f, 0, visible, 1);
		}
		var visibleHeight = sourceAspect / targetAspect; return new(0, .5f - visibleHeight * .5f, 1, visibleHeight);
	}
	public static RawImage Backdrop(Transform parent, string path, float opacity = 1) {
		var o = new GameObject("Kingdom‑book backdrop", typeof(RectTransform), typeof(RawImage), typeof(MenuArtCover));
		var rt = (RectTransform)o.transform; rt.SetParent(parent, false);
		rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
		var image = o.GetComponent<RawImage>(); image.texture = Load(path); image.color = new(1, 1, 1, opacity); image.raycastTarget = false;
		return image;
	}
	public static Sprite Rounded(bool line = false) {
		if (line ? roundedLine : rounded) return line ? roundedLine : rounded;
		var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false){ name = line ? "Rounded kingdom line" : "Rounded kingdom panel", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
		for (var y = 0; y < 48; y++) for (var x = 0; x < 48; x++) {
				var d = new Vector2(Mathf.Abs(x + .5f - 24) - 12, Mathf.Abs(y + .5f - 24) - 12);
				var signed = new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0) - 12;
				var alpha = Mathf.Clamp01(.5f - signed); if (line) alpha -= Mathf.Clamp01(-1.5f - signed);
				tex.SetPixel(x, y, new Color(1, 1, 1, alpha));
			}
		tex.Apply(false, true);
		var sprite = Sprite.Create(tex, new Rect(0, 0, 48, 48), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect, new Vector4(16, 16, 16, 16));
		if (line) roundedLine = sprite; else rounded = sprite;
		return sprite;
	}
	public static Image Panel(RectTransform rect, Color color, bool clip = false) {
		var image = rect.GetComponent<Image>(); if (!image) image = rect.gameObject.AddComponent<Image>();
		image.sprite = Rounded(); image.type = Image.Type.Sliced; image.color = color;
		if (clip) rect.gameObject.AddComponent<Mask>().showMaskGraphic = true;
		return image;
	}
	public static void Frame(RectTransform parent, float opacity = .22f) {
		var o = new GameObject("Onboarding double‑line frame", typeof(RectTransform), typeof(Image));
		var rt = (RectTransform)o.transform; rt.SetParent(parent, false);
		rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
		var image = o.GetComponent<Image>(); image.sprite = Rounded(true); image.type = Image.Type.Sliced;
		image.color = new(Line.r, Line.g, Line.b, opacity); image.raycastTarget = false;
	}
}

public sealed class MenuArtCover : MonoBehaviour {
	RawImage image;
	void LateUpdate() {
		if (!image) image = GetComponent<RawImage>();
		if (!image.texture) return;
		var r = image.rectTransform.rect; if (r.height <= 0) return;
		image.uvRect = MenuArt.Cover(image.texture.width / (float)image.texture.height, r.width / r.height);
	}
}

// Places an object at a point in the backdrop image, resolved through the same
// cover mapping as the painting, so it stays on that spot at every window size.
// The offset is then applied in canvas units, shrunk horizontally (down to 30%)
// when it would cross the fitLeft / fitRight margins.
public sealed class MenuArtAnchor : MonoBehaviour {
	public RawImage backdrop;
	public Vector2 imagePoint, offset;
	public float fitLeft, fitRight;
	void LateUpdate() => Apply();
	public void Apply() {
		if (!backdrop || !backdrop.texture) return;
		var area = backdrop.rectTransform.rect;
		if (area.height <= 0) return;
		var uv = MenuArt.Cover(backdrop.texture.width / (float)backdrop.texture.height, area.width / area.height);
		// Cover draws a centered crop, so the image point stored in UV space is:
		// x forward as-is, y measured upward from the bottom (UV is flipped from
		// the overlay's point list). Inside the crop → inside the rectangle.
		var place = new Vector2(area.xMin + (imagePoint.x - uv.x) / uv.width * area.width,
			area.yMin + (1 - imagePoint.y - uv.y) / uv.height * area.height);
		if (offset != Vector2.zero) {
			var scale = 1f;
			if (offset.x < 0 && fitLeft > 0) scale = Mathf.Min(1, (place.x - (area.xMin + fitLeft)) / -offset.x);
			if (offset.x > 0 && fitRight > 0) scale = Mathf.Min(1, (area.xMax - fitRight - place.x) / offset.x);
			place += new Vector2(offset.x * Mathf.Max(scale, .3f), -offset.y);
		}
		transform.position = ((RectTransform)backdrop.rectTransform).TransformPoint(place);
	}
}

// Four solid edges plus corner ticks — reads identically at every panel width.
[RequireComponent(typeof(CanvasRenderer))]
public sealed class MenuArtFrame : MaskableGraphic {
	public MenuArtFrame() => useLegacyMeshGeneration = false;
	protected override void OnPopulateMesh(VertexHelper vh) {
		vh.Clear(); var r = rectTransform.rect;
		void Box(float x, float y, float w, float h, Color c) {
			var i = vh.currentVertCount;
			vh.AddVert(new(x, y), c, Vector2.zero); vh.AddVert(new(x, y + h), c, Vector2.zero);
			vh.AddVert(new(x + w, y + h), c, Vector2.zero); vh.AddVert(new(x + w, y), c, Vector2.zero);
			vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
		}
		Box(r.xMin, r.yMin, r.width, 1, color); Box(r.xMin, r.yMax - 1, r.width, 1, color);
		Box(r.xMin, r.yMin, 1, r.height, color); Box(r.xMax - 1, r.yMin, 1, r.height, color);
		if (r.height < 90) return;
		foreach (var x in new[]{ r.xMin + 5, r.xMax - 21 }) foreach (var y in new[]{ r.yMin + 5, r.yMax - 7 }) Box(x, y, 16, 2, color);
		foreach (var x in new[]{ r.xMin + 5, r.xMax - 7 }) foreach (var y in new[]{ r.yMin + 5, r.yMax - 21 }) Box(x, y, 2, 16, color);
	}
}

// Shows why a locked action cannot activate without changing those semantics.
public sealed class MenuDisabledHint : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler {
	public Text label; public string message;
	public bool CanFocus { get {
		foreach (var group in GetComponentsInParent<CanvasGroup>()) if (!group.interactable) return false;
		return isActiveAndEnabled;
	} }
	public void Show() { if (label) { label.text = message; label.enabled = true; } }
	public void Hide() { if (label && label.text == message) label.enabled = false; }
	public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) => Show();
	public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) => Hide();
}

// Keyboard focus for a small menu, using onscreen geometry rather than hidden
// parent-child order. A locked action may be focused to show its reason, but
// Activate still lets its native disabled button consume the action.
public sealed class MenuFocusGroup {
	readonly List<Button> buttons = new(); readonly Dictionary<Button, Color> colors = new();
	readonly Dictionary<Graphic, Color> foregrounds = new(); readonly HashSet<Button> teal = new();
	readonly Dictionary<Button, Image> rowAccents = new(); readonly bool menuRows;
	Button current, suspendedSelection;
	bool suspended;
	public Action<Button> OnFocused;
	public MenuFocusGroup(bool menuRows = false) => this.menuRows = menuRows;
	bool Foreground(Graphic graphic, Button button) =>
		((menuRows || teal.Contains(button)) && graphic is Text ||
		graphic.transform.parent == button.transform) && graphic is not Image && graphic is not RawImage &&
			graphic is not ShopCurrencyIcon;
	public Button Current { get => current ? current : null; private set => current = value; }
	public void Suspend() {
		// Keep this on the panel that loses focus so its stored selection
		// survives a nested sheet.
		if (suspended) return;
		suspendedSelection = Current; suspended = true; Clear();
	}
	public void Resume() {
		if (!suspended) return; suspended = false;
		var selected = suspendedSelection; suspendedSelection = null;
		if (Selectable(selected)) Focus(selected);
	}
	public bool PointerFocus { get; private set; }
	public void Add(Button button) {
		if (!button || buttons.Contains(button)) return;
		if (menuRows) {
			button.image.color = Color.clear;
			foreach (var text in button.GetComponentsInChildren<Text>()) {
				if (!button.interactable) text.color = MenuArt.Muted;
				else if (text.color == MenuArt.Surface) text.color = MenuArt.Text;
			}
			var go = new GameObject("Kingdom focus accent", typeof(RectTransform), typeof(Image));
			var rect = (RectTransform)go.transform; rect.SetParent(button.transform, false);
			rect.anchorMin = Vector2.zero; rect.anchorMax = new(0, 1); rect.pivot = new(0, .5f);
			rect.sizeDelta = new(4, 0); rect.anchoredPosition = Vector2.zero;
			var accent = go.GetComponent<Image>(); accent.color = Color.clear; accent.raycastTarget = false;
			rowAccents[button] = accent;
		}
		buttons.Add(button);
		colors[button] = button.image.color;
		foreach (var graphic in button.GetComponentsInChildren<Graphic>())
			if (Foreground(graphic, button)) foregrounds[graphic] = graphic.color;
		button.transition = UnityEngine.UI.Selectable.Transition.None;
		button.navigation = new() { mode = Navigation.Mode.None };
		button.gameObject.AddComponent<MenuFocusPointer>().focus = () => {
			PointerFocus = true; try { Focus(button); } finally { PointerFocus = false; }
		};
	}
	// A teal button keeps its own colour family under focus: primary fill with
	// surface text, so the fill still means "focused" without landing on the
	// gold anchor colour the way a white-fill button does, and the outline-drawn
	// ring is skipped since the fill already reads.
	public void AddTeal(Button button) { if (button) teal.Add(button); Add(button); }
	public void Remove(Button button) {
		if (button is null) return;
		if (Current == button) Clear();
		buttons.Remove(button); colors.Remove(button); rowAccents.Remove(button); teal.Remove(button);
	}
	public void Focus(Button button) {
		if (suspended || !Selectable(button) || !buttons.Contains(button)) return;
		if (Current == button) {
			button.GetComponent<MenuDisabledHint>()?.Show(); OnFocused?.Invoke(button); return;
		}
		Clear();
		foreach (var graphic in button.GetComponentsInChildren<Graphic>())
			if (Foreground(graphic, button) && !foregrounds.ContainsKey(graphic))
				foregrounds[graphic] = graphic.color;
		Current = button;
		if (button.IsInteractable()) {
			var filled = menuRows || teal.Contains(button);
			button.image.color = filled ? MenuArt.Primary : MenuArt.FocusGold;
			foreach (var graphic in button.GetComponentsInChildren<Graphic>())
				if (foregrounds.ContainsKey(graphic)) graphic.color = filled ? MenuArt.Surface : MenuArt.Ink;
		}
		button.GetComponent<MenuDisabledHint>()?.Show();
		if (teal.Contains(button)) { OnFocused?.Invoke(button); return; }
		if (menuRows) { OnFocused?.Invoke(button); return; }
		var outline = button.GetComponent<Outline>(); if (!outline) outline = button.gameObject.AddComponent<Outline>();
		outline.effectColor = button.IsInteractable() ? MenuArt.FocusGold : MenuArt.Line;
		outline.effectDistance = new(2, -2); outline.enabled = true;
		OnFocused?.Invoke(button);
	}
	public void Clear() {
		if (Current) {
			Current.GetComponent<MenuDisabledHint>()?.Hide();
			Current.image.color = colors[Current];
			if (rowAccents.TryGetValue(Current, out var accent)) accent.color = Color.clear;
			foreach (var graphic in Current.GetComponentsInChildren<Graphic>())
				if (foregrounds.TryGetValue(graphic, out var color)) graphic.color = color;
			var o = Current.GetComponent<Outline>(); if (o) o.enabled = false;
		}
		Current = null;
	}
	// A disabled action can only take focus when it carries an explanation.
	static bool Selectable(Button button) {
		if (!button || !button.gameObject.activeInHierarchy) return false;
		if (button.IsInteractable()) return true;
		if (button.interactable) return false;
		var hint = button.GetComponent<MenuDisabledHint>();
		return hint && hint.CanFocus;
	}
	public void First() {
		foreach (var button in buttons) if (Selectable(button)) { Focus(button); return; }
	}
	static Rect Rect(Button button) {
		var rt = (RectTransform)button.transform; var min = (Vector2)rt.TransformPoint(rt.rect.min); var max = (Vector2)rt.TransformPoint(rt.rect.max);
		return UnityEngine.Rect.MinMaxRect(min.x, min.y, max.x, max.y);
	}
	// A candidate in the pressed direction without lateral overlap is much
	// farther away than one sharing the selected row/column, even if its center
	// happens to be closer. Components are in the same canvas coordinate units.
	public static float DirectionScore(Rect from, Rect to, Vector2Int direction) {
		var horizontal = direction.x != 0;
		var gap = horizontal
			? (direction.x > 0 ? to.xMin - from.xMax : from.xMin - to.xMax)
			: (direction.y > 0 ? to.yMin - from.yMax : from.yMin - to.yMax);
		if (gap < -1) return float.PositiveInfinity;
		var overlap = horizontal
			? Mathf.Max(0, Mathf.Max(from.yMin - to.yMax, to.yMin - from.yMax))
			: Mathf.Max(0, Mathf.Max(from.xMin - to.xMax, to.xMin - from.xMax));
		var cross = horizontal ? Mathf.Abs(from.center.y - to.center.y) : Mathf.Abs(from.center.x - to.center.x);
		return Mathf.Max(0, gap) + overlap * 4 + cross * .01f;
	}
	public void Move(Vector2Int direction) {
		if (direction == Vector2Int.zero) return;
		if (!Selectable(Current)) { First(); return; }
		Canvas.ForceUpdateCanvases(); var origin = Rect(Current); var best = float.PositiveInfinity; Button destination = null;
		foreach (var button in buttons) { if (!Selectable(button) || button == Current) continue; var score = DirectionScore(origin, Rect(button), direction); if (score < best) { best = score; destination = button; } }
		if (destination) Focus(destination);
	}
	public void Activate() {
		if (!Selectable(Current)) return;
		if (Current.IsInteractable()) Current.onClick.Invoke();
		else Current.GetComponent<MenuDisabledHint>()?.Show();
	}
}

public sealed class MenuFocusPointer : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler {
	public Action focus;
	public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) {
		if (InputPresentation.PointerCanFocus(e.delta)) focus?.Invoke();
	}
}

// An input field whose first focus opens with the caret at the end of the
// text, while later focuses keep the selection held before, also across
// deselection.
public sealed class MenuKeyboardInput : InputField {
	bool opened;
	protected override void LateUpdate() {
		var wasFocused = isFocused;
		var anchor = selectionAnchorPosition; var focus = selectionFocusPosition;
		base.LateUpdate();
		// Runs after the base update, which has just placed the selection.
		if (!wasFocused && isFocused) { selectionAnchorPosition = opened ? anchor : text.Length; selectionFocusPosition = opened ? focus : text.Length; opened = true; }
	}
	public override void OnDeselect(UnityEngine.EventSystems.BaseEventData data) {
		var anchor = selectionAnchorPosition; var focus = selectionFocusPosition;
		base.OnDeselect(data); selectionAnchorPosition = anchor; selectionFocusPosition = focus;
	}
	// The on-screen keyboard types through these: they replace the selection at the caret, as a key press would.
	public void InsertCharacter(char c) {
		int start = Mathf.Min(selectionAnchorPosition, selectionFocusPosition), end = Mathf.Max(selectionAnchorPosition, selectionFocusPosition);
		string value = text.Substring(0, start) + c + text.Substring(end);
		if (characterLimit > 0 && value.Length > characterLimit) return;
		text = value; caretPosition = start + 1; ForceLabelUpdate();
	}
	public void BackspaceLast() {
		int start = Mathf.Min(selectionAnchorPosition, selectionFocusPosition), end = Mathf.Max(selectionAnchorPosition, selectionFocusPosition);
		if (start == end) { if (start == 0) return; start--; }
		text = text.Remove(start, end - start); caretPosition = start; ForceLabelUpdate();
	}
}
}
