/*
 * Builds the menu rows and dialogs for four features: reviewing and publishing a tuning
 * configuration, the Cup referral prompt and profile rows, a one-time developer-victory reward
 * dialog, and the casting hall page with its notice card. For configuration, the fields
 * configurationBusy, configurationRetry, configurationReviewed and configurationMessage decide
 * which rows appear and which are locked. ShipConfiguration and ConfirmRemoveConfigurationChange
 * change that state and rebuild the page. The Tick methods guard themselves with owner ids, flags
 * and timers, so repeated calls do nothing until their conditions hold. CastSignature turns the
 * hall state into one string, and the page is rebuilt only when that string changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// The three action rows are always added, with Retry Publish added only while a failed
        /// request is kept. The diff below them is added only after review. Each draft field is
        /// compared with the live value. If the published list is shorter, it is compared with the
        /// code default. If the code list is also shorter, it is compared with itself and so never
        /// counts as changed.
        /// </summary>
        void BuildConfigurationRows()
        {
            Add(configurationBusy ? "Checking Configuration" : "Review Configuration", configurationMessage, SaveConfigurationPublish, null, configurationBusy);
            Add("Previous Published Version", "Open the version before the current live configuration.", PreviousConfiguration, null, configurationBusy);
            if (configurationRetry != null)
                Add("Retry Publish", "Reuse the exact reviewed package; valid progress is kept and remaining work resumes.", RetryConfigurationShip, null, configurationBusy);
            if (!configurationReviewed) return;
            ConfigurationValues published = GameConfiguration.Parse(world.PublishedPhysics);
            ConfigurationValues draft = GameConfiguration.Parse(configurationDraft);
            MagicTuning baseline = Instantiate(world.TuningSource);
            Courtyard.ApplySchemeDefaults(baseline, Ruleset.SchemeOf(world.tuning));
            ConfigurationValues code = GameConfiguration.Parse(GameConfiguration.Capture(baseline, null));
            Destroy(baseline);
            var changed = new List<int>();
            for (int index = 0; index < draft.values.Length; index++)
                if ((index < published.values.Length ? published.values[index] : index < code.values.Length ? code.values[index] : draft.values[index]) != draft.values[index]) changed.Add(index);
            // publishedLength starts at the override length. It is replaced by the length of the
            // current release payload when that release has a positive version and a non-empty
            // payload.
            int publishedLength = published.values.Length;
            try
            {
                ConfigurationRelease current = GameConfiguration.CurrentFor(Ruleset.SchemeOf(world.tuning));
                if (current.version > 0 && !string.IsNullOrEmpty(current.payload))
                    publishedLength = GameConfiguration.Parse(current.payload).values.Length;
            }
            catch (Exception) { /* keep the override-only comparison */ }
            // added is true when the draft holds more fields than the live release.
            bool added = publishedLength < draft.values.Length;
            float[] code2 = GameConfiguration.CaptureCameraFollow(world.PublishedCameraFollow ?? new CameraFollowPreferences());
            var cameraChanged = new List<int>();
            for (int index = 0; index < draft.cameraFollow.Length; index++)
                if (code2[index] != draft.cameraFollow[index]) cameraChanged.Add(index);
            bool cameraAdded = world.PublishedCameraFollow == null;
            int changeCount = changed.Count + cameraChanged.Count;
            // nothingChanged is true when the draft adds fields or adds camera follow. Then the
            // publish row's tag mentions a new live version.
            bool nothingChanged = added || cameraAdded;
            // && binds tighter than ||, so the row is disabled while busy, or when there are zero
            // changes, nothingChanged is false and a live base version exists. With
            // configurationBase 0 the row stays enabled even with no changes.
            Add("Publish Draft v" + configurationNext, configurationMessage, ReviewConfiguration,
                changeCount + (nothingChanged ? " changes and a new live version" : " changes"), configurationBusy || changeCount == 0 && !nothingChanged && configurationBase > 0);
            Section("Changes from Live v" + configurationBase);
            if (changeCount == 0 && !nothingChanged)
                Add("No Changes", configurationBase == 0 ? "The current " + world.tuning.rulesetName + " standard is already live." : "The draft matches the live version.", null, "—");
            // removedLines counts added fields past publishedLength that are not already in
            // changed. When camera follow is unpublished, it also counts the camera fields not in
            // cameraChanged. Example: draft 52, publishedLength 48, two changed indices at 48 or
            // above gives 2. Adding 6 camera fields with 1 changed gives 5 more, for 7 in total.
            int removedLines = (added ? draft.values.Length - publishedLength - changed.FindAll(index => index >= publishedLength).Count : 0) + (cameraAdded ? draft.cameraFollow.Length - cameraChanged.Count : 0);
            if (removedLines > 0)
                Add("Differences Not Shown", removedLines + " changes are hidden by browser row limits. Review every field before publishing.", null, removedLines + " more");
            foreach (int i in changed)
            {
                // A space goes between each lowercase-uppercase pair, then the label is put in
                // sentence case. Example: "castSpeedBonus" becomes "cast Speed Bonus" and then
                // "Cast speed bonus".
                string label = Regex.Replace(GameConfiguration.Schema.fields[i].name, "([a-z])([A-Z])", "$1 $2");
                label = char.ToUpperInvariant(label[0]) + label.Substring(1).ToLowerInvariant();
                // The prior value uses the same fallback as the comparison loop. Invariant culture
                // keeps the decimal point the same in every locale.
                float priorValue = i < published.values.Length ? published.values[i] : code.values[i];
                AddConfigurationChange(label, false, i, priorValue, priorValue.ToString(System.Globalization.CultureInfo.InvariantCulture), draft.values[i].ToString(System.Globalization.CultureInfo.InvariantCulture), i >= publishedLength);
            }
            if (cameraChanged.Count > 0)
            {
                Section("Default Camera Follow");
                // Every camera row is passed cameraAdded as newSetting, so all camera rows read
                // "Not live" when no camera follow is published.
                foreach (int i in cameraChanged)
                    AddConfigurationChange(CameraFollowPreferences.ConfigurationLabel(i), true, i, code2[i], CameraFollowPreferences.ConfigurationValue(i, code2[i]), CameraFollowPreferences.ConfigurationValue(i, draft.cameraFollow[i]), cameraAdded);
            }
        }

        /// <summary>
        /// A change can be removed only by a player allowed to tune, offline, after review, while
        /// idle and with no paused publication.
        /// </summary>
        bool CanRemoveConfigurationChange => PlayerAccess.CanTune(world) && !world.Networked && !OnlineRoom.Active
            && configurationReviewed && !configurationBusy && configurationRetry == null;

        void AddConfigurationChange(string label, bool camera, int index, float prior, string priorText, string nextText, bool newSetting)
        {
            // The first blocking reason wins: a paused publication, then a networked or online
            // session. Otherwise the row invites a restore.
            string state = configurationRetry != null ? "Discard the paused publication first." : world.Networked || OnlineRoom.Active ? "End the current session first." : "Restore this live value";
            AddRow(new Row
            {
                title = label,
                tag = "—",
                locked = !CanRemoveConfigurationChange,
                description = (newSetting ? "Not live. " : "Live ") + priorText + " → " + nextText + ". " + state,
                value = () => nextText,
                action = () => ConfirmRemoveConfigurationChange(label, camera, index, prior, priorText)
            });
        }

        /// <summary>
        /// The draft, the account revision and the base version are captured before the dialog
        /// opens. The confirm callback checks all three again, so the removal does nothing if any
        /// of them changed while the dialog was open. It is applied to the captured string, which
        /// by then equals the current draft.
        /// </summary>
        void ConfirmRemoveConfigurationChange(string label, bool camera, int index, float prior, string priorText)
        {
            if (!CanRemoveConfigurationChange) return;
            string reviewed = configurationDraft;
            int revision = PlayFabAccount.Instance.Revision;
            int version = configurationBase;
            ConfirmDialog("Remove Configuration Change?", label + " would return to its live value of " + priorText + ". No other unsaved changes will be discarded.", () =>
            {
                if (!(CanRemoveConfigurationChange && revision == PlayFabAccount.Instance.Revision && version == configurationBase && reviewed == configurationDraft)) return;
                SetConfigurationDraft(GameConfiguration.RestoreDraftField(reviewed, camera, index, prior), "Removed unpublished change to " + label + ". Review before publishing.");
            }, "Remove");
        }

        /// <summary>
        /// Each release gets a row. The live version is tagged "Current" and disabled, and every
        /// row is disabled while busy. An empty history shows only the placeholder row.
        /// </summary>
        void BuildConfigurationHistory()
        {
            if (configurationHistory.Length == 0)
                Add("No Earlier Versions", "Versions before the current version are unavailable to this account.", null, "—");
            foreach (ConfigurationRelease entry in configurationHistory)
                Add("Version " + entry.version, entry.publishedAt + " by " + entry.publishedBy + ". " + entry.note,
                    () => ShowConfigurationHistory(entry), entry.version == configurationBase ? "Current" : "Open", configurationBusy || entry.version == configurationBase);
        }

        /// <summary>
        /// Nothing happens when the scheme is already the default. The page redraws only after
        /// SetDefault succeeds, and a failure shows its message as an account error.
        /// </summary>
        async void BroadcastDefault(ControlScheme scheme)
        {
            if (GameConfiguration.DefaultScheme == scheme) return;
            try { await GameConfiguration.SetDefault(scheme); RedrawNeighbors(); }
            catch (Exception error) { ShowAccountError(error.Message); }
        }

        /// <summary>
        /// A null request is ignored. The rows refresh before the await so the busy message and
        /// locked rows show during the upload.
        /// </summary>
        async void ShipConfiguration(object request)
        {
            if (request == null) return;
            configurationBusy = true;
            configurationMessage = "Publishing starter-library version " + configurationNext + "…";
            RefreshConfigurationRows();
            try
            {
                await GameConfiguration.Publish(request, Ruleset.SchemeOf(world.tuning));
                // On success, busy and retry are cleared before the history reloads. The page is
                // rebuilt and its first row selected only if the Configuration page is still
                // showing.
                configurationBusy = false;
                configurationRetry = null;
                configurationMessage = "Live for every player on this starter library.";
                await LoadConfigurationHistory(false);
                if (Page == MenuPage.Configuration) { BuildPage(); SelectRow(0); }
            }
            catch (Exception error)
            {
                configurationBusy = false;
                // The failed request is kept. This makes BuildConfigurationRows offer Retry
                // Publish and keeps CanRemoveConfigurationChange false until the request is
                // cleared.
                configurationRetry = request;
                configurationMessage = "Publishing stopped: " + error.Message;
                if (Page == MenuPage.Configuration) { BuildPage(); }
            }
        }


        /// <summary>
        /// Nothing happens without a player id or while an account is required. The Changed handler
        /// is subscribed once, guarded by cupReferralListening.
        /// </summary>
        void TickCupReferral()
        {
            string owner = PlayFabAccount.Instance.PlayerId;
            if (owner == null || AccountRequired) return;
            if (!cupReferralListening)
            {
                cupReferralListening = true;
                CupReferral.Changed += RedrawCupReferral;
            }
            // Until data has been requested for this owner, a refresh starts and the prompt waits
            // for a later call.
            if (CupReferral.AttemptedFor != owner)
            {
                CupReferral.Refresh();
                return;
            }
            // The prompt shows only on an open Main page with no dialog, session or online room.
            // askedCupReferral makes it appear at most once per owner while that field holds the
            // id.
            if (!IsOpen || DialogOpen || HasSession || OnlineRoom.Active || Page != MenuPage.Main || askedCupReferral == owner) return;
            if (!CupReferral.ShouldAsk(owner)) return;
            askedCupReferral = owner;
            AskWhoInvited("", "");
        }

        void RedrawCupReferral()
        {
            // The handler is subscribed through the type name CupReferral, so it can be called
            // after this component is destroyed. Unity's overloaded null check skips a destroyed
            // menu, and only the Profile page is rebuilt.
            if (this != null && IsOpen && !DialogOpen && Page == MenuPage.Profile) BuildPage();
        }

        /// <summary>
        /// value carries the typed name between the keyboard and gamepad modes. In gamepad mode,
        /// the text field is hidden and a KEYBOARD button shows the value, or "-" when it is empty.
        /// NOBODY only closes the dialog, while OK and the dialog's submit both save.
        /// </summary>
        void AskWhoInvited(string value, string notice)
        {
            string owner = PlayFabAccount.Instance.PlayerId;
            RectTransform box = null;
            InputField input = null;
            Text status = null;
            Button main = null;
            Button gamepad = null;
            box = BeginDialog("WHO INVITED YOU?", "Who invited you to these Cup rounds? You only need to do this once.", () => SubmitSignInCode(), 760, 440);
            input = CredentialInput(box, "NAME", 180, value, false, _ => { });
            input.contentType = InputField.ContentType.Standard;
            input.characterLimit = 24;
            RectTransform inputRect = (RectTransform)input.transform;
            inputRect.anchoredPosition = new Vector2(32, inputRect.anchoredPosition.y);
            inputRect.sizeDelta = new Vector2(696, inputRect.sizeDelta.y);
            // The field is widened to 696, so its inner text objects are widened to 668 to match.
            foreach (Text text in input.GetComponentsInChildren<Text>(true)) text.rectTransform.sizeDelta = new Vector2(668, text.rectTransform.sizeDelta.y);
            if (gamepadHints)
            {
                input.gameObject.SetActive(false);
                gamepad = DialogButton(box, "KEYBOARD", string.IsNullOrEmpty(value) ? "-" : value, 32, 182, 696, UseMouse, true);
            }
            status = Label(box, notice, 32, 246, 696, 44, 16, Muted, false);
            DialogButton(box, "NOBODY", "", 32, 300, 336, Submit, true, false, true);
            main = DialogButton(box, "OK", MenuIcons.Submit, 392, 300, 336, SubmitSignInCode, true, true);
            dialogSubmit = () => SubmitSignInCode();
            dialogUseController = UseMouse;
            // In gamepad mode, focus starts on the KEYBOARD button when nothing is typed yet, and
            // on OK otherwise. In keyboard mode, the text field is activated right away.
            if (gamepad != null) dialogFocus.Focus(string.IsNullOrEmpty(value) ? gamepad : main);
            else
            {
                dialogFocus.Focus(main);
                input.ActivateInputField();
                input.Select();
            }

            // The gamepad button is swapped for the real text field. After the button is
            // destroyed, further calls return early.
            void UseMouse()
            {
                if (gamepad == null) return;
                ReadValue();
                Destroy(gamepad.gameObject);
                dialogUseController = null;
                input.gameObject.SetActive(true);
                dialogFocus.Focus(main);
                input.ActivateInputField();
                input.Select();
                status.text = "Enter the display name.";
                status.color = Muted;
            }

            void Submit() { CloseDialog(); }

            // The trimmed name is checked with PlayerIdentity.Valid before any network call. OK is
            // disabled while saving.
            async void SubmitSignInCode()
            {
                ReadValue();
                var parsed = input.text.Trim(); if (!PlayerIdentity.Valid(parsed)) { status.text = "No such player."; status.color = MenuArt.Ink; return; }
                status.text = "Saving…"; status.color = Muted;
                main.interactable = false;
                try
                {
                    string name = await CupReferral.Record(owner, parsed);
                    // After the await, the menu may be gone or another dialog may be open. Either
                    // case skips the UI updates so a different dialog is never closed.
                    if (this == null || dialog != box) return;
                    CloseDialog();
                    RedrawCupReferral();
                    ShowCupReferralSaved(name);
                }
                catch
                {
                    if (this == null || dialog != box) return;
                    // On failure, the dialog stays open with an error and OK is enabled again for
                    // a retry.
                    status.text = "Couldn't save the referral."; status.color = NegativeString;
                    main.interactable = true;
                }
            }

            // The field is read only in keyboard mode. While the gamepad button exists, the field
            // is hidden and value stays as it was.
            void ReadValue()
            {
                if (gamepad == null) value = input.text;
            }
        }

        void ShowCupReferralSaved(string name)
        {
            RectTransform box = BeginDialog("Saved", name + " knows how to find you.", CloseDialog, 760, 300);
            // DONE closes the dialog and redraws, so the Profile page shows the new referral.
            DialogButton(box, "DONE", "", 32, 180, 696, () => { CloseDialog(); RedrawCupReferral(); }, true, true);
            dialogFocus.First();
        }

        static string InvitedLine(CupReferralMine mine, bool checking)
        {
            // null means no data yet, and the checking flag picks between the loading and
            // placeholder lines. Exactly 1 gets the singular sentence.
            if (mine == null) return checking ? "Checking your Cup invitations..." : "Your Cup invitations will appear here.";
            if (mine.invited == 0) return "No one has invited you to these Cup rounds yet.";
            return mine.invited == 1 ? "One player invited you to these Cup rounds." : mine.invited + " players invited you to these Cup rounds.";
        }

        void AddCupReferralRows()
        {
            PlayFabAccount account = PlayFabAccount.Instance;
            string owner = account.PlayerId;
            string name = account.PublicName;
            // Rows are added only for a signed-in player with a public name.
            if (owner == null || string.IsNullOrEmpty(name)) return;
            CupReferralMine mine = CupReferral.For(owner);
            // Refresh is retried when earlier data for this owner failed to arrive and nothing is
            // loading, at most once per 30 seconds of real time. Example: a retry at t=100 allows
            // the next one at t=130.
            if (mine == null && !CupReferral.Loading && CupReferral.AttemptedFor == owner
                && Time.realtimeSinceStartup - cupReferralRetry > 30f)
            {
                cupReferralRetry = Time.realtimeSinceStartup;
                CupReferral.Refresh();
            }
            string link = CupReferral.InviteLink(name);
            string shown = link.Replace("https://", "");
            string rule = "Players in the same Standard or Advanced Cup can invite you. Each link rotates to another valid inviter every 24 hours.";
            Row share = null;
            Add("Share This Link", "Send this link: " + shown + ". " + rule + ". " + InvitedLine(mine, CupReferral.Loading), ShareCupReferral, "—");
            share = rows[rows.Count - 1];

            if (mine?.referral != null)
            {
                string inviter = mine.referral.name;
                // The date shows as local "d MMM yyyy". An unparsable timestamp leaves the
                // sentence out.
                string date = DateTimeOffset.TryParse(mine.referral.at, out DateTimeOffset when)
                    ? "Recorded on " + when.ToLocalTime().ToString("d MMM yyyy") + "."
                    : "";
                Add("Invited By " + inviter, date + " This cannot be changed.", null, "—");
            }
            else if (mine != null && mine.canClaim)
                Add("Who Invited You?", "Enter the display name. Your player ID is verified on this device.", () => AskWhoInvited("", ""), "—");
        }

        void TickDevVictoryNotice()
        {
            PlayFabAccount account = PlayFabAccount.Instance;
            string owner = account.PlayerId;
            // A dialog that is showing is dropped when the player changes or loses the
            // entitlement. Comparing with dialogSurface makes sure only that dialog is closed.
            if (devVictoryDialog != null && (owner != devVictoryOwner || !SpecialEntitlements.BeatDeveloper))
            {
                if (dialogSurface == devVictoryDialog) CloseDialog();
                devVictoryDialog = null;
                devVictoryEligibleAt = -1f;
            }
            // A running match blocks the dialog unless the Duel Results page shows a finished
            // match. A session blocks it only on Main.
            if (!IsOpen || AccountRequired || account.Busy
                || MatchRunning && !(Page == MenuPage.DuelResults && world.Trials.Match.Finished)
                || DialogOpen || Page != MenuPage.Main && Page != MenuPage.DuelResults
                || HasSession && Page == MenuPage.Main
                || OnlineRoom.Instance?.Searching == true
                || PartyService.Instance?.Searching == true
                || !devVictoryAcknowledgement.Pending(owner, SpecialEntitlements.BeatDeveloper))
            {
                devVictoryEligibleAt = -1f;
                return;
            }
            // The conditions must hold for 1.5 seconds of unscaled time. Example: first met at
            // 10.0, the dialog opens at 11.5. Any failed check resets the timer.
            if (devVictoryEligibleAt < 0f) devVictoryEligibleAt = Time.unscaledTime + 1.5f;
            if (Time.unscaledTime < devVictoryEligibleAt) return;
            ShowDevVictory(owner);
        }

        void ShowDevVictory(string owner)
        {
            // First throws when no bundled item has this id.
            Oddment bundled = SpecialEntitlements.Bundled().First(i => i.id == "cap-beatdeveloper");
            RectTransform box = BeginDialog("", "", null, 1000, 650, false);
            // The dialog surface and owner are recorded, so TickDevVictoryNotice can close this
            // dialog if the player or entitlement changes.
            devVictoryDialog = dialogSurface;
            devVictoryOwner = owner;
            Label(box, "VICTORY REWARD", 44, 32, 912, 36, 18, MenuArt.Gold);
            Label(box, "You Beat the Developer!", 44, 77, 912, 58, 36, Paper);
            var previewRect = Rect("EARNED CAP", box, 44, 164, 340, 340);
            OddmentPreview preview = previewRect.gameObject.AddComponent<OddmentPreview>();
            preview.Build(bundled, world.LocalWizard.appearance, 19,
                false, false, 1f, false, null, false, true, true, null, 0f,
                null, true);
            // The preview renders into a texture shown by a RawImage. Raycasts are turned off so
            // the image never catches clicks.
            var previewImage = previewRect.gameObject.AddComponent<RawImage>();
            previewImage.texture = preview.Texture;
            previewImage.raycastTarget = false;
            MenuArt.Frame(previewRect, 0.22f);
            UiMotion.Enter(previewRect, 0.55f, 16, 0.9f);
            Label(box, "Victory is yours.", 424, 184, 532, 58, 32, Paper);
            Label(box, "Take the Developer Cap now, or find its preview in the wardrobe whenever you choose.", 424, 260, 532, 92, 24, Paper, false);
            Label(box, "You earned more than one cap for clearing all 52 motes with the published tuning unchanged.", 424, 376, 532, 86, 21, Muted, false);
            DialogButton(box, "DEVELOPER'S DRESSING ROOM", "", 424, 526, 304, () => AcknowledgeDevVictory(owner), true, true);
            // LATER and back only close the dialog and do not call Dismiss.
            DialogButton(box, "LATER", MenuIcons.Back, 748, 526, 208, () => CloseDialog());
            dialogBack = CloseDialog;
            dialogFocus.First();
            sound?.Result(true, false);
        }

        void AcknowledgeDevVictory(string owner)
        {
            // The dismissal is recorded only for the same player while the entitlement holds.
            // Closing the dialog and opening the collection happen in every case.
            if (PlayFabAccount.Instance.PlayerId == owner && SpecialEntitlements.BeatDeveloper)
                devVictoryAcknowledgement.Dismiss(owner);
            devVictoryEligibleAt = -1f;
            CloseDialog();
            OpenCollection();
        }

        /// <summary>
        /// The font is loaded once and cached in bookFont. If Resources.Load returns null, the next
        /// access tries again.
        /// </summary>
        static Font BookFont => bookFont != null ? bookFont
            : bookFont = Resources.Load<Font>("Art/Pixel - Pixel Sans (humor sans)");

        /// <summary>
        /// When the casting quote is limited to purchased funds, its purchased balance is used.
        /// Otherwise the store's paid balance is used.
        /// </summary>
        static int CastingSpendableBalance =>
            SyrinorCloud.Profile.quote?.purchasedOnly == true
                ? SyrinorCloud.Profile.quote.purchasedBalance
                : OddmentStore.Current.Profile.paidBalance;

        /// <summary>
        /// Resets history paging, ceremony flags and the exit timer, and advances
        /// castingVisitRevision. Then a hall is attached and entered for a new visit.
        /// </summary>
        void PrepareHallVisit()
        {
            castingHistory = castingHistoryDetail = false;
            castingHistoryPage = 0;
            castingVisitRevision++;
            castingFit = castingCeremony = castingReceiving = false;
            castingExitAt = -1;
            castingExitPrompted = false;
            castingHall = SyrinoringHall.Attach(gameObject, world);
            castingHall.Enter();
            PrepareHallStory();
        }

        /// <summary>Open the Syrinoring Hall directly.</summary>
        public void OpenSyrinoring()
        {
            // If the page is already open, the visit restarts and the page is rebuilt in place.
            // Otherwise the wardrobe opens on this page. A cloud refresh follows when enabled.
            if (IsOpen && Page == MenuPage.Syrinoring) { PrepareHallVisit(); BuildSyrinoring(); }
            else OpenWardrobe(MenuPage.Syrinoring);
            if (SyrinorCloud.Enabled) CastingOperation(() => Syrinoring.Instance.Refresh());
        }

        void ResumeSyrinoring()
        {
            // A pending job takes priority for selection. Failing that, a failure the player has
            // already seen is deselected.
            Syrinoring hall = Syrinoring.Instance;
            SyrinorJob pending = hall.Pending;
            if (pending != null) hall.Select(pending.id);
            else if (hall.SelectedFailureSeen) hall.Select(null);
            OpenSyrinoring();
        }

        void OpenSyrinorItem(Oddment item)
        {
            Syrinoring.Instance.Select(item.castAsset);
            OpenSyrinoring();
        }

        /// <summary>
        /// Joins every hall and quote value the page shows into one string. The job history is
        /// included only while it is shown, and null parts become empty segments between the
        /// separators.
        /// </summary>
        string CastSignature()
        {
            Syrinoring hall = Syrinoring.Instance;
            CastingQuote admin = SyrinorCloud.Profile.adminQuote;
            // history is true when the hall is busy and either the history view is open or nothing
            // is selected.
            bool history = (castingHistory || hall.Selected == null) && hall.Busy;
            return (castingHistory ? string.Join("|", hall.History.Select(job => job.id + "," + job.status + "," + job.revealed + "," + job.created).ToArray()) : "")
                + "|" + hall.Selected?.id + "|" + hall.Selected?.status + "|" + hall.SelectedItem?.castRevealed
                + "|" + hall.Connected + "|" + hall.Error + "|" + hall.Availability?.canGenerate
                + "|" + SyrinorCloud.Profile.quote?.purchasedOnly + "|" + SyrinorCloud.Profile.quote?.purchasedBalance + "|" + hall.Unresolved
                + "|" + SyrinorCloud.Profile.quote?.price + "|" + SyrinorCloud.Profile.quote?.version + "|" + history
                + "|" + hall.CanOverridePayment + "|" + admin?.enabled + "|" + admin?.version + "|" + admin?.reason;
        }

        /// <summary>
        /// The hall ticks on every call while enabled. The page is rebuilt only when the signature
        /// differs. Rebuilding is skipped during exit, dialogs, fit, ceremony, submitting, the
        /// Offering and Reveal phases, or while the casting input has focus.
        /// </summary>
        void TickSyrinoring()
        {
            if (!Syrinoring.Enabled) return;
            Syrinoring hall = Syrinoring.Instance;
            hall.Tick();
            if (IsOpen && Page == MenuPage.Syrinoring && castingSurface != null && castingExitAt < 0 && !DialogOpen
                && !castingFit && !castingCeremony && !castingSubmitting
                && castingHall?.Current != SyrinoringHall.Phase.Offering
                && castingHall?.Current != SyrinoringHall.Phase.Reveal
                && castingSignature != CastSignature() && castingInput?.isFocused != true)
                BuildSyrinoring();
            // The notice card exists only on Main and Duel Results. It is recreated only when the
            // page or notice text changes, or the card has gone.
            if (!IsOpen || Page != MenuPage.Main && Page != MenuPage.DuelResults) return;
            string signature = Page + "|" + hall.Notice;
            if (castingNoticeSignature == signature && castingNotice != null) return;
            castingNoticeSignature = signature;
            if (castingNotice != null) Destroy(castingNotice);
            castingNotice = null;
            if (string.IsNullOrEmpty(hall.Notice)) return;
            // During the first 2 seconds of Duel Results, the signature is cleared so a later call
            // builds the card.
            if (Page == MenuPage.DuelResults && Time.unscaledTime - postBegan < 2f)
            {
                castingNoticeSignature = "";
                return;
            }
            // On Main, the card sits on the home panel at x 1152 with HomeNoticeWidth. On results,
            // it sits on the collector panel at x 1030, y 26, 500 wide.
            RectTransform anchor = Page == MenuPage.Main ? panel : collectorPanel;
            if (anchor == null) return;
            float width = Page == MenuPage.Main ? HomeNoticeWidth : 500;
            RectTransform rect = Rect("CASTING NOTICE", anchor, Page == MenuPage.Main ? 1152 : 1030,
                Page == MenuPage.Main ? HomeCardTop : 26, width, 72);
            castingNotice = rect.gameObject;
            MenuArt.Panel(rect, MenuArt.Surface, false);
            Button action = Button(Rect("OPEN CASTING", rect, 12, 9, width - 24, 54),
                hall.Notice + "  →", ResumeSyrinoring, 20);
            // The button image is made clear, so only the panel art shows. The button joins the
            // focus group of its page.
            action.image.color = Color.clear;
            if (Page == MenuPage.Main) footerFocus.Add(action);
            else collectorFocus.Add(action);
        }
    }
}
