using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        private bool AccountFieldRows => AccountForm || Page == MenuPage.AccountRecovery || NameStep;
        private bool AccountNoticeVisible => AccountPage && !string.IsNullOrEmpty(accountNotice);

        private void LayoutAccountNotice(float height)
        {
            if (accountNoticeBacking == null)
            {
                accountNoticeBacking = MenuArt.Panel(Rect("AccountNoticeBacking", panel, 72, 171, 666, 70),
                    MenuArt.Surface, false);
                accountNoticeBacking.raycastTarget = false;
                accountNoticeBacking.transform.SetSiblingIndex(subtitle.transform.GetSiblingIndex());
            }
            accountNoticeBacking.gameObject.SetActive(AccountNoticeVisible && subtitle.gameObject.activeSelf);
            accountNoticeBacking.rectTransform.sizeDelta = new Vector2(666, height + 20);
        }

        private void OpenAccountStep(MenuPage page)
        {
            accountNotice = "";
            accountPassword = "";
            if (Page == MenuPage.AccountRecovery && page == MenuPage.AccountLogIn)
            {
                ShowRoot(page);
                return;
            }
            Navigate(page);
        }


        private void BuildAccountPage(ref string title, ref string sub)
        {
            var account = PlayFabAccount.Instance;
            bool busy = accountWorking || account.Busy;
            accountWasBusy = account.Busy;
            accountRevision = account.Revision;
            if ((account.SignedIn && (AccountForm || Page == MenuPage.AccountRecovery)) ||
                (!account.SignedIn && Page == MenuPage.AccountEmail))
            {
                Page = MenuPage.Account;
                Selection = 0;
                while (history.Count > 0 && IsAccountPage(history.Peek().page)) history.Pop();
            }
            title = Page == MenuPage.AccountLogIn ? "Log In" :
                Page == MenuPage.AccountCreate ? "Create Account" :
                Page == MenuPage.AccountRecovery ? "Reset Password" :
                Page == MenuPage.AccountEmail ? "Email" :
                NameStep ? "New Wizard" : "Account";
            sub = accountNotice;
            if (string.IsNullOrEmpty(sub) && Page == MenuPage.Account &&
                !account.SignedIn && !account.Busy)
                sub = account.RestoreNotice;
            if (AccountRequired && !NameRequired && Page == MenuPage.Account && string.IsNullOrEmpty(sub))
                sub = "Sign in before entering Torrinex.";
            if (!PlayFabShopSettings.Current.CanSignIn)
            {
                sub = "Cloud sign-in is connecting.";
                Add("Open Cloud Grayboxes", "Fetch the latest playtest", () => Application.OpenURL(TestAccess.PlaytestSignupUrl), "");
                if (account.SignedIn)Add("Return Home", "", ReturnHome, "");
                Add("Quit Game", "", Quit, "");
                return;
            }
            if (busy)
            {
                if (account.ResolvingSignIn)
                {
                    title = "Checking Access";
                    sub = "Counting Hyper Frisbee secretary signatures.";
                    return;
                }
                sub = "Talking to the cloud secretary...";
                return;
            }

            if (Page == MenuPage.AccountEmail)
            {
                var text = Label(content, "Appears as:   " + (string.IsNullOrEmpty(account.EmailAddress) ? "Not connected" : account.EmailAddress), 22, 0, 372, 64, 20, Paper, false, TextAnchor.UpperLeft);
                text.supportRichText = false;
                text.rectTransform.sizeDelta = new Vector2(372, Mathf.Max(64, text.preferredHeight));
                nextGap = text.rectTransform.sizeDelta.y + 20f;
                Add("Done", "Return to your account", () => OpenAccountStep(MenuPage.Account));
                Add("Playtest Sign-up", "Sign up to playtest Torrinex with this email", () => Application.OpenURL(TestAccess.PlaytestSignupUrl));
                return;
            }

            if (NameStep)
            {
                if (string.IsNullOrEmpty(sub) || sub.StartsWith("Use 3") || sub.StartsWith("Take a screenshot"))
                    sub = "Welcome. Choose an unused player name.";
                AddRow(new Row { title = "Wizard Name", description = "3-16 A-Z, 0-9, or _.", value = () => string.IsNullOrEmpty(accountName) ? "Not chosen" : accountName, action = EditNewPlayerName });
                Add("Continue", "Check the name and finish your account", SubmitPlayerName);
                Add("Refresh Oddments", "Look for oddments kept for you before you made your account", () => OpenAccountStep(MenuPage.Account), "", OddmentStore.Current.Busy);
                return;
            }

            if (account.SignedIn)
            {
                if (string.IsNullOrEmpty(sub))
                    sub = PlayerIdentity.Valid(account.PublicName)
                        ? "Signed in as " + account.PublicName
                        : "Signed in. Choose a public player name.";
                Add("Wizard Name", PlayerIdentity.Valid(account.PublicName) ? account.PublicName : "Not chosen", EditPublicPlayerName, "", OnlineRoom.Active);
                Add("Email", "Receipts and recovery. Open for playtest sign-up.", () => OpenAccountStep(MenuPage.AccountEmail));
                Add("Refresh Oddments", "Fetch oddments kept for you before your account was made", () =>
                {
                    (OddmentStore.Current as PlayFabShopInventory)?.RefreshAsync();
                    BuildPage();
                }, "", OddmentStore.Current.Busy);
                return;
            }

            if (AccountForm || Page == MenuPage.AccountRecovery)
            {
                if (string.IsNullOrEmpty(sub))
                    sub = Page == MenuPage.AccountRecovery ? "Check your email for a reset link." : Page == MenuPage.AccountCreate ? "Choose your frisbee identity." : "Welcome back.";
                if (Page == MenuPage.AccountCreate)
                    AddRow(new Row { title = "Wizard Name", description = "Use 3-16 A-Z, 0-9, or _.", value = () => string.IsNullOrEmpty(accountName) ? "Not chosen" : accountName, action = EditNewPlayerName });
                AddRow(new Row { title = "Email", description = "Receipts and account recovery only.", value = () => string.IsNullOrEmpty(accountEmail) ? "Not entered" : accountEmail, action = EditAccountEmail });
                if (AccountForm)
                {
                    AddRow(new Row { title = "Password", description = Page == MenuPage.AccountCreate ? "Use at least 6 characters." : "Click to type.", value = () => string.IsNullOrEmpty(accountPassword) ? "Not entered" : "Entered", action = EditAccountPassword });
                    bool create = Page == MenuPage.AccountCreate;
                    Add(create ? "Create Account" : "Log In", "Connect my frisbee career", () => SubmitAccount(create));
                    if (!create)
                    {
                        Add("Forgot Password", "Get a reset link by email", () => OpenAccountStep(MenuPage.AccountRecovery));
                        return;
                    }
                }
                else
                {
                    Add("Send Reset Link", "PlayFab will send an account email", ResetPassword);
                    Add("Back to Log In", "Return to the log in form", () => OpenAccountStep(MenuPage.AccountLogIn));
                    Add("Password Assistance", "Use PlayFab when no email arrives", () => Application.OpenURL("https://game.example/PlayFab_Password_Assistance/"));
                    return;
                }
            }
            else
            {
                Add("Log In", "Use an email and password", () => OpenAccountStep(MenuPage.AccountLogIn));
                Add("Create Account", "Create an account", () => OpenAccountStep(MenuPage.AccountCreate));
                Add("Quit Game", "", Quit, "");
            }
        }

        private void EditNewPlayerName() => EditAccountText("Wizard Name", accountName, false, value =>
        {
            accountName = value.Trim();
            accountNotice = "";
            BuildPage();
        }, true);

        private void SubmitPlayerName()
        {
            if (accountWorking || PlayFabAccount.Instance.Busy) return;

            string name = accountName.Trim();
            if (!PlayerIdentity.Valid(name))
            {
                accountNotice = string.IsNullOrEmpty(name) ? "Pick your skater name." : "Use 3-16 A-Z, 0-9, or _.";
                BuildPage();
                return;
            }
            RunAccountOperation(() => PlayFabAccount.Instance.SetPublicName(name));
        }

        private void EditPublicPlayerName()
        {
            if (!PlayFabAccount.Instance.SignedIn) return;
            EditAccountText("Wizard Name", PlayerIdentity.Current, false, value =>
            {
                value = value.Trim();
                if (!PlayerIdentity.Valid(value))
                {
                    accountNotice = "Use 3-16 A-Z, 0-9, or _.";
                    BuildPage();
                    return;
                }
                RunAccountOperation(() => PlayFabAccount.Instance.SetPublicName(value));
            }, true);
        }

        private InputField CredentialInput(Transform parent, string placeholder, float y, string value, bool password, UnityAction<string> changed)
        {
            var rect = Rect(placeholder, parent, 24, y, 580, 56);
            var background = rect.gameObject.AddComponent<Image>();
            background.color = MenuArt.Inset;
            var displayed = Label(rect, "", 14, 0, 548, 56, 22, Paper, false, TextAnchor.MiddleLeft);
            var hint = Label(rect, placeholder, 14, 0, 548, 56, 22, Muted, false, TextAnchor.MiddleLeft);
            var input = rect.gameObject.AddComponent<InputField>();
            input.textComponent = displayed;
            input.placeholder = hint;
            input.targetGraphic = background;
            input.contentType = password ? InputField.ContentType.Password : InputField.ContentType.EmailAddress;
            input.characterLimit = password ? 100 : 254;
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            input.SetTextWithoutNotify(value);
            input.onValueChanged.AddListener(changed);
            return input;
        }

        private void SubmitAccount(bool create)
        {
            if (accountWorking || PlayFabAccount.Instance.Busy) return;
            string name = accountName.Trim();
            if (create && !PlayerIdentity.Valid(name))
            {
                accountNotice = string.IsNullOrEmpty(name) ? "Pick your skater name." : "Use 3-16 A-Z, 0-9, or _.";
                BuildPage();
                return;
            }
            if (string.IsNullOrWhiteSpace(accountEmail) || string.IsNullOrEmpty(accountPassword))
            {
                accountNotice = "Enter both email and password.";
                BuildPage();
                return;
            }
            if (!PlayFabAccount.ValidEmail(accountEmail))
            {
                accountNotice = "Enter a valid email.";
                BuildPage();
                return;
            }
            if (create && accountPassword.Length < 6)
            {
                accountNotice = "Use 6+ characters for PlayFab.";
                BuildPage();
                return;
            }
            string email = accountEmail;
            string password = accountPassword;
            RunAccountOperation(() => PlayFabAccount.Instance.SignIn(email, password, create, name));
        }

        // The menu renders a frame, then awaits PlayFab. That one-frame state must
        // remain visible even when the web request fails synchronously.
        private async void RunAccountOperation(Func<Task<string>> operation)
        {
            accountWorking = true;
            accountNotice = "Talking to the cloud secretary...";
            BuildPage();
            await Task.Yield();
            string error = await operation();
            accountWorking = false;
            accountNotice = string.IsNullOrEmpty(error) ? "" : error;
            if (PlayFabAccount.Instance.SignedIn && !Visible && RequestedPage == MenuPage.Main) ShowRoot(MenuPage.Main);
            else BuildPage();
        }

        private void BuildAccountField(Row row, RectTransform rect)
        {
            // Keep the shared two-line cell/subtitle heights, centre the editable
            // value, shrink the private row label, and make the actual field large.
            row.label.fontSize = 16;
            row.label.rectTransform.sizeDelta = new Vector2(620, 24);
            row.label.rectTransform.anchoredPosition = new Vector2(22, 0);
            row.shown.gameObject.SetActive(false);
            bool password = row.title == "Password";
            bool name = row.title == "Wizard Name";
            var input = CredentialInput(rect, password ? "Type password" : name ? "Type player name" : "Type email", 28, password ? accountPassword : name ? accountName : accountEmail, password, value =>
            {
                if (password) accountPassword = value;
                else if (name) accountName = value;
                else accountEmail = value.Trim();
                accountNotice = "";
            });
            input.GetComponent<RectTransform>().sizeDelta = new Vector2(618, 48);
            foreach (var bound in input.GetComponentsInChildren<Text>()) bound.rectTransform.sizeDelta = new Vector2(590, 48);
            if (name)
            {
                input.contentType = InputField.ContentType.Standard;
                input.characterLimit = 16;
                input.onValidateInput = (_, _, c) => ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_') ? c : '\0';
                foreach (var bound in input.GetComponentsInChildren<Text>()) bound.fontSize = 28;
            }
        }

        private bool UpdateAccountMenu()
        {
            if (!AccountPage) return false;
            var selected = (EventSystem.current ? EventSystem.current.currentSelectedGameObject : null);
            if (selected != null && selected.TryGetComponent<InputField>(out var input) && input.isFocused)
            {
                var keyboard = Keyboard.current;
                if (keyboard?.escapeKey.wasPressedThisFrame == true || MenuNavigation.Back)
                {
                    input.DeactivateInputField();
                    EventSystem.current.SetSelectedGameObject(null);
                }
                else if (keyboard?.tabKey.wasPressedThisFrame == true ||
                         (keyboard?.enterKey.wasPressedThisFrame == true && input.contentType != InputField.ContentType.Password && AccountForm))
                {
                    InputField[] fields = content.GetComponentsInChildren<InputField>();
                    int next = Array.IndexOf(fields, input) + (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed ? -1 : 1);
                    input.DeactivateInputField();
                    if (next >= 0 && next < fields.Length)
                    {
                        Focus(next, true);
                        fields[next].Select();
                        fields[next].ActivateInputField();
                    }
                    else { EventSystem.current.SetSelectedGameObject(null); Focus(next < 0 ? 0 : fields.Length, true); }
                }
                else if (gamepadHints)
                {
                    bool password = input.contentType == InputField.ContentType.Password;
                    input.DeactivateInputField();
                    if (input.name == "Type player name") EditNewPlayerName();
                    else EditAccountCredential(password);
                }
                else if (Keyboard.current?.enterKey.wasPressedThisFrame ?? false)
                {
                    input.DeactivateInputField();
                    if (AccountForm) SubmitAccount(Page == MenuPage.AccountCreate);
                    else if (NameStep) SubmitPlayerName();
                    else RunAccountOperation(() => PlayFabAccount.Instance.ResetPassword(accountEmail));
                }
                return true;
            }

            var account = PlayFabAccount.Instance;
            if (accountWasBusy != account.Busy || accountRevision != account.Revision)
            {
                BuildPage();
                return true;
            }
            return false;
        }

        // --- Controls remap (Change mouse / Change gamepad) -----------------------------------------------

        // The binding screen is deliberately simple: one row per gameplay action,
        // two framed controller cells, and defaults. Activating a cell captures
        // only that device, so keys and gamepad buttons cannot overwrite each
        // other.
        private void BuildBindings(ref string title, ref string sub)
        {
            title = "Controls";
            if (!bindingDeviceChosen)
            {
                bindingPad = ControllerMenus;
                bindingDeviceChosen = true;
            }
            sub = "Activate either controller cell to rebind.";
            ControlBindings.UseStakesProfile(world.tuning.StakesControls);
            if (PlayerAccess.IsAdmin && world.tuning.StakesControls)
                sub = "Admin Stakes controls. Frisbee refunds shove; Mustard refunds aim lock.";
            else if (PlayerAccess.IsAdmin && world.tuning.StakesReference)
                sub = "Admin Stakes reference controls. Read model only.";
            foreach (var action in ControlBindings.Actions)
            {
                if (world.tuning.stakes && action == GameAction.AimLock) continue;
                if (!world.tuning.StakesControls && (action == GameAction.Dash || action == GameAction.Strike)) continue;
                if (world.tuning.StakesControls && action == GameAction.Shove) continue;
                string desc = action == GameAction.Surge
                    ? (world.tuning.freestyle ? "(on aerial) spin & drag; hold in the H to double back" : "(on aerial) curve")
                    : "(game default)";
                if (world.tuning.freestyle &&
                    (action == GameAction.Forward || action == GameAction.Backward || action == GameAction.Left || action == GameAction.Right))
                    desc = "(pad stick; square hold · keeps momentum)";
                if (action == GameAction.RollLeft || action == GameAction.RollRight) desc = "(free roll direction)";
                if (action == GameAction.GlideOnly) desc = "(hold in air to any-directional glide)";
                if (action == GameAction.AirRollOnly) desc = "(hold while gliding to any-directional air roll)";
                if (action == GameAction.FreeAirRoll) desc = "(air roll direction when unlocked)";
                if (world.tuning.freestyle && action == GameAction.Jump) desc = "(Jump + Dash · plus buttons jump explicitly)";
                if (action == GameAction.Shove)
                    desc = world.tuning.freestyle ? "(freestyle aim-lock, with a 0.25 second tap lockout)" :
                        world.tuning.ImpulsePull ? "(blank pulls toward you)" : "(blank only: no wall to kick)";
                if (action == GameAction.Dash) desc = "(own missed throw only · -3 AGL/-10 SPE)";
                if (world.tuning.StakesControls && action == GameAction.Surge)
                    desc = "(on miss · ±20% SPE and a heading clamp)";
                if (world.tuning.StakesControls && (action == GameAction.Pull || action == GameAction.Stop))
                    desc = "(shared ±5% SPE: Pull on field, Stop in dead zone)";
                if (action == GameAction.Strike) desc = "(on field · -20% SPE, -5% R, throw cooldown)";
                if (action == GameAction.MatchStats) desc = "(upper scoreboard, or tournament performance)";
                if (action == GameAction.Recall) desc = "(free roll · 2 when Mustard Airdash is on)";
                string extras = ControlBindings.Shared(action, false, world.tuning.freestyle);
                string controllerExtra = ControlBindings.Shared(action, true, world.tuning.freestyle);
                if (extras != "") desc += "  ·  Alt" + extras;
                if (controllerExtra != "") desc += "  ·  Pad" + controllerExtra;
                desc += "    Click to rebind";
                Add(ControlBindings.ActionName(action, world.tuning.ImpulsePull, world.tuning.freestyle),
                    desc, () => BeginBinding(action, bindingPad), "");
                var row = rows[rows.Count - 1];
                row.bindingAction = action;
                row.change = direction => bindingPad = direction > 0;
            }
            Add("Controller Defaults", "Keyboard and mouse are unchanged.", () =>
            {
                ControlBindings.Restore(false);
                BuildPage();
            });
            Add("Clear Controller Overrides", "Clears only controller-specific bindings.", () =>
            {
                ControlBindings.Restore(true);
                BuildPage();
            });
        }

        private void BuildBindingCells(Row row, RectTransform rect, int index)
        {
            row.label.rectTransform.sizeDelta = new Vector2(230, RowHeight);
            row.label.fontSize = 20;
            row.shown.gameObject.SetActive(false);
            row.bindingCells = new Image[2];
            row.bindingLabels = new Text[2];
            for (int i = 0; i < 2; i++)
            {
                bool pad = i == 1;
                var cell = Rect(pad ? "RuntimeControllerCell" : "CustomControllerCell",
                    rect, 258 + i * 198, 4, CollectionCardHeight, RowHeight - 8);
                var button = Button(cell, "", () => BeginBinding(row.bindingAction.Value, pad), 19);
                MenuArt.Frame(cell, .9f);
                row.bindingCells[i] = button.targetGraphic as Image;
                var edge = Rect("TopEdge", row.bindingCells[i].rectTransform, 0, 0, CollectionCardHeight, 3).gameObject.AddComponent<Image>();
                edge.color = MenuArt.Gold;
                edge.raycastTarget = false;
                row.bindingLabels[i] = button.GetComponentInChildren<Text>();
                row.bindingLabels[i].gameObject.AddComponent<MenuPromptStrip>().Centered = true;
            }
        }

        private void RefreshBindingCells(Row row, bool focused)
        {
            if (row.bindingCells == null) return;
            for (int i = 0; i < 2; i++)
            {
                bool pad = i == 1;
                bool active = focused && bindingPad == pad;
                row.bindingCells[i].color = active ? MenuArt.FocusGold : MenuArt.Inset;
                row.bindingCells[i].transform.Find("TopEdge").gameObject.SetActive(active);
                row.bindingLabels[i].fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
                row.bindingLabels[i].GetComponent<MenuPromptStrip>().ForcedDevice =
                    pad ? InputPresentation.ControllerDevice : PromptDevice.KeyboardMouse;
                string input = pad ? ControlBindings.Path(row.bindingAction.Value, true)
                    : ControlBindings.Label(row.bindingAction.Value, false);
                row.bindingLabels[i].text = string.IsNullOrEmpty(ControlBindings.Path(row.bindingAction.Value, pad)) ?
                    "[ Default ]" : "[ " + input + " ]";
                row.bindingLabels[i].fontSize = 17;
            }
        }

        private bool ClearSelectedBinding()
        {
            if (Page != MenuPage.Bindings || capturingBinding != null || DialogOpen ||
                footerSelected || Selection >= rows.Count || rows[Selection].bindingAction == null) return false;
            bool request = Keyboard.current?.deleteKey.wasPressedThisFrame == true;
            foreach (var pad in Gamepad.all) request |= pad.buttonWest.wasPressedThisFrame;
            if (!request) return false;
            ControlBindings.Set(rows[Selection].bindingAction.Value, bindingPad, "");
            BuildPage();
            openedFrame = Time.frameCount;
            return true;
        }

        private void BeginBinding(GameAction action, bool pad)
        {
            bindingPad = pad;
            capturingBinding = action;
            bindingFrame = Time.frameCount;
            bindingDeadline = Time.unscaledTime + 10;
            detailTitle.text = "Rebinding " +
                ControlBindings.ActionName(action, world.tuning.ImpulsePull, world.tuning.freestyle);
            detailBody.text = "Press a " + (bindingPad ? "gamepad input" : "mouse or keyboard key") +
                ". It will bind immediately. 'Del' clears this device. 'Esc' cancels.";
        }

        private void FinishBinding(string path, bool save)
        {
            if (save) ControlBindings.Set(capturingBinding.Value, bindingPad, path);
            capturingBinding = null;
            bindingFrame = Time.frameCount;
            BuildPage();
        }

        private bool UpdateBindingCapture()
        {
            if (capturingBinding == null) return false;
            if (!IsOpen || Page != MenuPage.Bindings)
            {
                capturingBinding = null;
                return false;
            }
            if (Time.frameCount <= bindingFrame + 1) return true;
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true || Time.unscaledTime >= bindingDeadline)
            {
                FinishBinding(null, false);
                return true;
            }
            if (Keyboard.current?.deleteKey.wasPressedThisFrame == true)
            {
                FinishBinding("None", true);
                return true;
            }

            if (bindingPad)
            {
                foreach (var pad in Gamepad.all) if (CaptureDevice(pad, "Gamepad")) return true;
            }
            else
            {
                if (!CaptureDevice(Keyboard.current, "Keyboard")) CaptureDevice(Mouse.current, "Mouse");
                return true;
            }
            return true;
        }

        private bool CaptureDevice(InputDevice device, string prefix)
        {
            if (device == null) return false;
            foreach (var inputControl in device.allControls)
            {
                if (!(inputControl is ButtonControl button) || !button.wasPressedThisFrame ||
                    (button.synthetic && !(button.parent is StickControl)) || button.noisy) continue;
                string path = inputControl.path.Substring(device.path.Length + 1);
                FinishBinding("<" + prefix + ">/" + path, true);
                return true;
            }
            return false;
        }

        public ScrollRect CareerScroller => careerScroll;

        private CareerProfile AccountCareer(MatchExperience exp) =>
            exp.CloudCareer ? PlayFabCareer.Instance.Profile : exp.Career.Profile;

        private static IEnumerable<CareerRecord> OfflineRecords(CareerProfile p) =>
            p.records.Where(r => r.key.StartsWith("banana-marker/") || r.key.StartsWith("nebula-signal/") ||
                r.key.StartsWith("squad/active-host/"));
    }
}
