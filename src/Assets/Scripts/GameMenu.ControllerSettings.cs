/*
 * Lets the menu switch control scheme only once every other player has approved, puts a saved menu
 * position back when the menu reopens, and lists settings snapshots eight per page. PickRuleset
 * calls itself again through the dialog's retry action until PlayerConfirmation reports no missing
 * approvals, and only then calls ApplyRuleset. RestorePendingMenuLocation uses pendingMenuLocation
 * once and rebuilds the page, breadcrumb stack, argument, selection and controller column from it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Torrinex {
    public sealed partial class GameMenu {
        /// <summary>
        /// Auto needs no approval. Being async void, this method swallows failures from the
        /// presence refresh and from starting the confirmation, so the dialog still opens.
        /// </summary>
        async void PickRuleset(ControlScheme scheme) {
            if (scheme != ControlScheme.Auto) {
                ulong[] missing = PlayerConfirmation.MissingApprovals();
                if (missing.Length > 0) {
                    // A new confirmation round starts only when none is pending, so retrying from
                    // the dialog does not restart one already running.
                    if (!PlayerConfirmation.Pending) {
                        try { await PlayerPresence.RefreshAllTransportsAsync(); }
                        catch { }
                        try { await PlayerConfirmation.Start(ConfirmationAction.ControlModel); }
                        catch { }
                    }
                    // The retry runs the whole check again, so the scheme is applied only after
                    // the missing list is empty.
                    System.Action askAgain = () => PickRuleset(scheme);
                    OpenDialog(
                        Strings.slash,
                        missing.Length == 1
                            ? $"{PlayerConfirmation.Name(missing[0])}{Strings.ControlApprovalLine}"
                            : missing.Length + " " + (missing.Length == 1 ? Strings.TeammateSingular : Strings.TeammatePlural) + Strings.ControlApprovalLine,
                        askAgain, ConfirmationStrip(), 1080f, 590f);
                    return;
                }
            }
            ApplyRuleset(scheme);
        }

        void RestorePendingMenuLocation() {
            SettingsTryContext previous = pendingMenuLocation;
            // The field is cleared before the early return, so a saved location is never applied
            // twice.
            pendingMenuLocation = null;
            if (previous == null || AccountRequired) return;
            EnsureSurface();
            // The camera is saved only when the menu was closed, so an open menu keeps the camera
            // it saved earlier.
            if (!IsOpen) SaveCamera();
            IsOpen = true;
            world.LocalInput.Capture(false);
            surface.SetActive(true);
            Page = previous.location.page;
            history.Clear();
            // Parents are pushed from last to first, so parents[0] ends up on top of history.
            for (int i = previous.parents.Length - 1; i >= 0; i--) history.Push(previous.parents[i]);
            argument = previous.location.argument;
            Selection = previous.location.selection;
            bindingPad = previous.controllerColumn;
            localScheme = Ruleset.SchemeOf(world.tuning);
            BuildPage();
            blockedUntil = Time.frameCount + 1;
        }

        void BuildSettingsHistory() {
            Add(Strings.settings, Strings.back, () => Open(Page == MenuPage.Admin ? MenuPage.Admin : MenuPage.Settings), Strings.slash, false);
            var entries = SettingsHistory.Entries;
            // This is ceiling division with at least one page: 17 entries give (17 + 7) / 8 = 3
            // pages, and 0 entries give 1 page.
            int pages = Mathf.Max(1, (entries.Count + 8 - 1) / 8);
            // Clamping keeps the page index valid after the list shrinks.
            settingsHistoryPage = Mathf.Clamp(settingsHistoryPage, 0, pages - 1);
            if (entries.Count == 0) Add(Strings.ChangesEmpty, Strings.ChangesEmptyText, null, Strings.slash, false);
            int first = settingsHistoryPage * 8;
            int last = Mathf.Min(entries.Count, first + 8);
            for (int i = first; i < last; i++) {
                SettingsSnapshot entry = entries[i];
                int changes = SettingsHistory.Changes(world, entry);
                Add(SettingsHistory.Label(entry), changes + Strings.Changes + entry.configurationVersion, () => RestoreSettings(entry),
                    changes == 0 ? Strings.SettingsUnchanged : Strings.slash, false);
            }
            // Paging wraps around: with 3 pages, page 0 plus -1 gives (0 - 1 + 3) % 3 = 2.
            if (pages > 1) Choice(Strings.Page, Strings.slash, () => (settingsHistoryPage + 1).ToString(), value => settingsHistoryPage = (settingsHistoryPage + value + pages) % pages);
        }
    }
}
