/*
 * Lets an admin leave the offline menu to try settings in play and then return to the exact spot.
 * TrySettings stores the page, argument, selection, breadcrumb stack, scroll position and
 * controller column in settingsTry, then launches play. ReturnToSettings uses that snapshot once,
 * reopens the menu and rebuilds it. A static copy, pendingSettingsTry, is kept only when the
 * scheme or second-player mode differs. The two Update methods handle the footer button and the
 * top HUD bar shown during the trial.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex {
    [DefaultExecutionOrder(-150)]
    public sealed partial class GameMenu : MonoBehaviour {
        /// <summary>
        /// Stays true from TrySettings until ReturnToSettings clears the snapshot.
        /// </summary>
        public bool SettingsTryActive => settingsTry != null;

        /// <summary>
        /// Trials are offline only: no networking, no online room, no open dialog, no binding
        /// capture, admin access, and only on the listed settings pages.
        /// </summary>
        public bool CanTrySettings => IsOpen && !DialogOpen && !capturingBinding.HasValue && !world.Networked && !OnlineRoom.Active && PlayerAccess.IsAdmin && (Page == MenuPage.Settings || Page == MenuPage.Camera || Page == MenuPage.ConnectionLine || Page == MenuPage.Controls || Page == MenuPage.Sensitivity || Page == MenuPage.Bindings || Page == MenuPage.CameraTuning || Page == MenuPage.Audio || Page == MenuPage.Display || Page == MenuPage.Interface || Page == MenuPage.Admin || Page == MenuPage.Physics || Page == MenuPage.PhysicsValues || Page == MenuPage.PracticeStats);

        /// <summary>
        /// SubsystemRegistration runs at the start of each play session, so the static snapshot
        /// does not carry over between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSettingsTry() => pendingSettingsTry = null;

        public void TrySettings() {
            if (!CanTrySettings) return;
            settingsTry = new SettingsTryContext {
                location = new Location { page = Page, argument = argument, selection = Selection },
                parents = history.ToArray(),
                scroll = content.anchoredPosition,
                controllerColumn = bindingPad
            };
            // The snapshot goes into the static field only when the world scheme differs from
            // localScheme or a second player mode is on. Otherwise it lives only on this instance.
            if (Ruleset.SchemeOf(world.tuning) != localScheme || world.SecondPlayer != SecondPlayerMode.Off) { pendingSettingsTry = settingsTry; }
            Launch(24);
        }

        void ReturnToSettings() {
            var restore = settingsTry;
            // Clearing the field first makes SettingsTryActive false, so UpdateSettingsTryHud
            // stops touching the HUD.
            settingsTry = null;
            if (settingsTryHud != null) { Destroy(settingsTryHud); settingsTryHud = null; }
            EnsureSurface();
            // The camera is saved only when the menu was closed.
            if (!IsOpen) SaveCamera();
            IsOpen = true;
            world.LocalInput.Capture(false);
            surface.SetActive(true);
            Page = restore.location.page;
            history.Clear();
            for (int i = restore.parents.Length - 1; i >= 0; i--) history.Push(restore.parents[i]);
            argument = restore.location.argument;
            Selection = restore.location.selection;
            bindingPad = restore.controllerColumn;
            BuildPage();
            // Scroll is applied only after BuildPage has laid out the page.
            content.anchoredPosition = restore.scroll;
            blockedUntil = Time.frameCount + 1;
        }

        void UpdateSettingsTryButton() {
            // The button is created once and added to footer focus once. Later calls only update
            // it.
            if (settingsTryButton == null) {
                settingsTryButton = Button(Rect("settings.try", panel, 1200f, 836f, 312f, WardrobeTabHeight), Strings.slash, TrySettings, 18);
                settingsTryLabel = settingsTryButton.GetComponentInChildren<Text>();
                settingsTryLabel.gameObject.AddComponent<MenuPromptStrip>().Centered = true;
                footerFocus.Add(settingsTryButton);
            }
            settingsTryButton.gameObject.SetActive(CanTrySettings);
            settingsTryLabel.text = Strings.SettingsTryStart;
            // The live notice is shown exactly when the trial button is hidden.
            liveNotice.gameObject.SetActive(!CanTrySettings);
        }

        void UpdateSettingsTryHud() {
            if (!SettingsTryActive) return;
            // The HUD bar is built on the first update of a trial, anchored top-centre 22 units
            // down.
            if (settingsTryHud == null) {
                EnsureSurface();
                var bar = Rect("settings.try.hud", Canvas.transform, 0f, 22f, 1000f, SkinRowHeight);
                bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f); bar.pivot = new Vector2(0.5f, 1f);
                bar.anchoredPosition = new Vector2(0f, -22f);
                settingsTryHud = bar.gameObject;
                MenuArt.Panel(bar, MenuArt.Surface, false);
                settingsTryHint = Label(bar, Strings.slash, 24f, 10f, 952f, ChipHeight, 20, Paper, true, TextAnchor.MiddleCenter);
                settingsTryHint.gameObject.AddComponent<MenuPromptStrip>().Centered = true;
            }
            // The bar is hidden while the menu is open, so it appears only during play.
            settingsTryHud.SetActive(!IsOpen);
            // The hint is rebuilt on every call, so it shows the current controller binding for
            // Pause.
            settingsTryHint.text = Strings.Change + ControlBindings.Label(GameAction.Pause, InputPresentation.Controller) + Strings.SettingsTrySave;
        }
    }
}
