/*
 * Builds a non-interactive screen overlay canvas that holds an InputDeviceDiagram. Each frame,
 * LateUpdate decides whether to show it, which device layout to draw, and where to place it in a
 * corner of the local wizard's camera viewport. Initialize must run first; until it does,
 * LateUpdate does nothing. BearingExclusion and KeepBearingClear let other screen elements, given
 * in a top-left-origin space of a chosen size, be pushed out of the area the diagram covers.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>
    /// Screen-space layer that shows an input diagram over the local wizard's view.
    /// </summary>
    public sealed class InputOverlayHud : MonoBehaviour
    {
        private Courtyard world;
        private Canvas canvas;
        private CanvasGroup group;
        private RectTransform root;
        private InputDeviceDiagram diagram;
        public bool Showing => canvas != null && canvas.enabled;
        public InputDeviceDiagram Diagram => diagram;

        public void Initialize(Courtyard owner)
        {
            world = owner;
            // The local named camera is the canvas object itself, and it starts hidden until
            // LateUpdate's checks pass.
            var camera = new GameObject("InputOverlayCanvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            camera.transform.SetParent(transform, false);
            canvas = camera.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 8;
            var scaler = camera.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The canvas scales with screen size against a 1600×900 reference, and Expand keeps
            // the whole reference area on screen.
            scaler.referenceResolution = new Vector2(1600f, 900f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            group = camera.GetComponent<CanvasGroup>();
            // The overlay is neither interactive nor a raycast target, so it never takes clicks.
            group.interactable = false;
            group.blocksRaycasts = false;
            root = InputDeviceDiagram.Rect("RawControllerDiagram", camera.transform, 0, 0, 380, 171);
            diagram = root.gameObject.AddComponent<InputDeviceDiagram>();
            canvas.enabled = false;
        }

        void LateUpdate()
        {
            if (canvas == null) return;
            // The overlay shows only when the preference is on and a local wizard with unpaused
            // input exists. No menu, trial presentation, spectating, goal replay or onboarding
            // screen may be up.
            canvas.enabled = InputOverlayPreferences.Shown && world != null && world.isActiveAndEnabled &&
                world.LocalWizard != null && world.LocalInput != null && !world.LocalInput.Paused &&
                world.Menu != null && !world.Menu.IsOpen && !world.Trials.MenuOpen &&
                !world.Trials.PresentationBusy && !OnlineRoom.Watching &&
                (world.GoalReplays == null || !world.GoalReplays.Showing) && !OnboardingArrival.Playing &&
                !ArrivalCurtain.Up && !OnboardingMatch.CardUp;
            if (!canvas.enabled) return;
            var input = world.LocalInput;
            InputPresentation.Poll();
            var detected = InputOverlayPreferences.Device;
            // The Dynamic template follows the connected gamepad when no keyboard is available,
            // either identifying that gamepad or using the forced controller device. Otherwise the
            // device chosen in preferences is used.
            if (InputOverlayPreferences.Template == InputOverlayTemplate.Dynamic && !input.KeyboardAvailable && input.OverlayGamepad != null)
                detected = (PromptDevice)InputPresentation.Override == PromptDevice.Auto ? InputPresentation.Identify(input.OverlayGamepad) : InputPresentation.ControllerDevice;
            diagram.Configure(detected);
            float width = (detected == PromptDevice.Keyboard ? 500 : 380) * InputOverlayPreferences.Size;
            var viewFrame = world.LocalWizard.view.GetComponent<Camera>().rect;
            // Caps the width at half the viewport's canvas width minus 100, but never below 150;
            // e.g. a 1600-wide canvas with a half-width viewport gives 1600·.5·.5 − 100 = 300.
            width = Mathf.Min(width, Mathf.Max(150f, ((RectTransform)canvas.transform).rect.width * viewFrame.width * .5f - 100f));
            root.sizeDelta = new Vector2(width, width * .45f);
            var corner = InputOverlayPreferences.Corner;
            bool right = corner == InputOverlayCorner.BottomRight || corner == InputOverlayCorner.TopRight;
            bool top = corner == InputOverlayCorner.TopRight || corner == InputOverlayCorner.TopLeft;
            // Anchoring to the camera's viewport rect keeps the diagram in that view's corner when
            // the screen is split. The pivot matches the corner, so the offsets push inward.
            root.anchorMin = root.anchorMax = new Vector2(right ? viewFrame.xMax : viewFrame.xMin, top ? viewFrame.yMax : viewFrame.yMin);
            root.pivot = new Vector2(right ? 1 : 0, top ? 1 : 0);
            // The bottom-left corner sits 220 up and the bottom-right 52 up, while both top
            // corners sit 112 down.
            root.anchoredPosition = new Vector2(right ? -24 : 24, top ? -112 : right ? 52 : 220);
            group.alpha = InputOverlayPreferences.Opacity;
            diagram.Refresh(null, true, input.OverlayGamepad, input.KeyboardAvailable ? Keyboard.current : null, input.KeyboardAvailable ? Mouse.current : null);
        }

        readonly Vector3[] bounds = new Vector3[4];

        public Rect BearingExclusion(float width, float height)
        {
            // Reuses the bounds buffer; corner 0 is the bottom-left and corner 2 the top-right.
            root.GetWorldCorners(bounds);
            var min = RectTransformUtility.WorldToScreenPoint(null, bounds[0]);
            var max = RectTransformUtility.WorldToScreenPoint(null, bounds[2]);
            // Rescales screen pixels into a width×height space with y flipped to run top-down,
            // then pads 58 on the left and right, 42 above and 26 below.
            return Rect.MinMaxRect(min.x * width / Screen.width - 58f, (Screen.height - max.y) * height / Screen.height - 42f,
                max.x * width / Screen.width + 58f, (Screen.height - min.y) * height / Screen.height + 26f);
        }

        /// <summary>When the overlay is showing and the point lies inside the diagram's exclusion area
        /// while the origin does not, moves the point toward the origin just far enough to clear
        /// that area.</summary>
        public Vector2 KeepBearingClear(Vector2 point, Vector2 origin, float width, float height)
        {
            if (!Showing) return point;
            var exclusion = BearingExclusion(width, height);
            if (!exclusion.Contains(point) || exclusion.Contains(origin)) return point;
            var direction = origin - point;
            // exitX and exitY are the fractions of the way to the origin at which the point
            // crosses the exclusion's far edge on each axis. An axis with near-zero movement never
            // limits the result.
            float exitX = Mathf.Abs(direction.x) < .001f ? float.PositiveInfinity :
                ((direction.x > 0 ? exclusion.xMax : exclusion.xMin) - point.x) / direction.x;
            float exitY = Mathf.Abs(direction.y) < .001f ? float.PositiveInfinity :
                ((direction.y > 0 ? exclusion.yMax : exclusion.yMin) - point.y) / direction.y;
            // The nearest exit plus .015 is clamped to 1, so the point never passes the origin;
            // e.g. with an x range of 100..300, a point at 200 and an origin at 400, exitX = .5
            // and the new x = 200 + 200·.515 = 303.
            return point + direction * Mathf.Clamp01(Mathf.Min(exitX, exitY) + .015f);
        }

        /// <summary>
        /// Hides the canvas when the component is disabled so the overlay does not stay on screen.
        /// </summary>
        void OnDisable() { if (canvas != null)canvas.enabled = false; }
    }
}
