/*
 * Keeps one process-wide PlayFab client session and runs email sign-in or registration, device
 * restore through a stored custom ID, display-name changes, verification and recovery emails, and
 * sign-out. Every PlayFab request goes through Call, which turns a success/failure callback pair
 * into a task with a 60-second timeout, and Friendly turns the failures into player text. Sign-in
 * and restore both log in, fetch account info, refresh the shop inventory, and then need
 * RefreshRoleAsync to succeed or the session is cleared. Clear is the shared reset: it replaces
 * Context and Client, bumps Revision and raises Changed, while most public operations refuse to
 * start while Busy is set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

namespace Torrinex
{
    // One shared PlayFab login. All calls share one 60s completion contract.
    public sealed partial class PlayFabAccount
    {
        /// <summary>
        /// Used both as the Task.Delay length in Call and in its timeout message.
        /// </summary>
        public const float CallTimeoutSeconds = 60f;
        /// <summary>
        /// Built eagerly, so the private constructor reads PlayFabShopSettings.Current the first
        /// time this class is touched.
        /// </summary>
        public static PlayFabAccount Instance { get; } = new PlayFabAccount();
        /// <summary>
        /// Replaced with a fresh context by Clear, so code that must detect a session switch
        /// compares references to this property.
        /// </summary>
        public PlayFabAuthenticationContext Context { get; private set; }
        = new PlayFabAuthenticationContext();
        public PlayFabApiSettings Settings { get; }
        /// <summary>
        /// Rebuilt together with Context in Clear so later requests carry the new, empty
        /// credentials.
        /// </summary>
        public PlayFabClientInstanceAPI Client { get; private set; }
        /// <summary>
        /// restoredIdentity is set only after account info has loaded, so a PlayFab login alone
        /// does not count as signed in.
        /// </summary>
        public bool SignedIn => restoredIdentity && Context.IsClientLoggedIn()
        && Context.IsEntityLoggedIn();
        /// <summary>
        /// Expires 90 seconds after the last successful role read, e.g. a read at 100s keeps this
        /// true until 190s; VerifiedAdmin below ignores that expiry.
        /// </summary>
        public bool IsAdmin => SignedIn && adminVerified && Time.realtimeSinceStartup < roleValidUntil;
        public bool VerifiedAdmin => SignedIn && adminVerified;
        /// <summary>
        /// roleValidUntil is above zero only after a successful RefreshRoleAsync and is reset to
        /// zero by Clear.
        /// </summary>
        public bool RoleChecked => SignedIn && roleValidUntil > 0f;
        /// <summary>
        /// Reads role, both entitlement keys and career data in one read-only user-data request;
        /// returns true whenever that read succeeds and the session is unchanged, whatever the role
        /// value is.
        /// </summary>
        public async Task<bool> RefreshRoleAsync()
        {
            if (!SignedIn) { adminVerified = false; return false; }
            // Captured before the await so a Clear during the request, which swaps Context, makes
            // the result be discarded.
            var activeContext = Context;
            try
            {
                var data = await Call<GetUserDataResult>(
                    (ok, fail) => Client.GetUserReadOnlyData(new GetUserDataRequest
                    {
                        Keys = new List<string>
                        {
                            AccountState.RoleKey,
                            SpecialEntitlements.ChampionKey,
                            SpecialEntitlements.DevVictoryKey,
                            PlayFabCareer.Key
                        }
                    }, ok, fail));
                if (Context != activeContext || !SignedIn) return false;
                // A missing key or missing data dictionary passes null to Accept.
                PlayFabCareer.Instance.Accept(data.Data != null
                    && data.Data.TryGetValue(PlayFabCareer.Key, out var career) ? career.Value : null);
                // Admin only when the stored value equals AdminValue exactly; a missing key leaves
                // it false.
                adminVerified = data.Data != null
                    && data.Data.TryGetValue(AccountState.RoleKey, out var role)
                    && role.Value == AccountState.AdminValue;
                // Both reads run as separate statements, so each entitlement is updated even when
                // the other already changed.
                var victoryChanged = SpecialEntitlements.ReadVictory(
                    data.Data != null
                    && data.Data.TryGetValue(SpecialEntitlements.DevVictoryKey, out var victory)
                    ? victory.Value : null);
                var championChanged = SpecialEntitlements.ReadChampion(
                    data.Data != null
                    && data.Data.TryGetValue(SpecialEntitlements.ChampionKey, out var champion)
                    ? champion.Value : null);
                // The inventory refresh is started without being awaited.
                if (championChanged || victoryChanged)
                    PlayFabShopInventory.Instance.RefreshAsync();
                roleValidUntil = Time.realtimeSinceStartup + 90f;
                return true;
            }
            catch (Exception)
            {
                // Only touches adminVerified when the failed request belonged to the current
                // session, so a stale failure cannot demote a newer login.
                if (Context == activeContext) adminVerified = false;
                return false;
            }
        }
        /// <summary>
        /// Set by the public operations for their whole duration and checked at their start to
        /// reject overlapping calls.
        /// </summary>
        public bool Busy { get; private set; }
        // True while a sign-in or device restore is in progress.
        public bool ResolvingSignIn { get; private set; }
        /// <summary>
        /// Incremented on every Clear and successful restore, letting observers detect a session
        /// change.
        /// </summary>
        public int Revision { get; private set; }
        public string PublicName { get; private set; } = "";
        public string EmailAddress { get; private set; } = "";
        public string PlayerId => SignedIn ? Context.PlayFabId : null;
        public event Action Changed;
        /// <summary>
        /// Returned for a successful send and also for an unknown or unavailable address, so the
        /// reply does not reveal whether an account exists.
        /// </summary>
        const string RecoverySent =
            "If that account exists, a reset link will arrive by email. "
            + "Open the newest link, save a new password, then return here to log in. "
            + "Check spam if it hasn't arrived.";
        public string RestoreNotice { get; private set; } = "";

        // Non-reversible cloud account identity for device-local appearance cache isolation.
        public string AppearanceKey
        {
            // Hashes the stored device secret; returns null when persistence is off, no secret is
            // stored, or reading or hashing throws.
            get
            {
                try
                {
                    if (!PersistenceEnabled) return null;
                    var custom = remembered.Read();
                    return custom == null ? null : ContentCache.Hash(
                        System.Text.Encoding.UTF8.GetBytes(custom));
                }
                catch (Exception) { return null; }
            }
        }
        /// <summary>
        /// Re-evaluated on every use: false in batch mode or when any of three command-line options
        /// is present.
        /// </summary>
        bool PersistenceEnabled =>
            Array.IndexOf(Environment.GetCommandLineArgs(),
            DesktopLocalPlayers.Option) < 0
            && !Application.isBatchMode
            && Array.IndexOf(Environment.GetCommandLineArgs(),
                WardrobeCapture.CaptureOption) < 0
            && Array.IndexOf(Environment.GetCommandLineArgs(),
                BlackoutCapture.CaptureOption) < 0;
        bool adminVerified;
        float roleValidUntil;
        readonly RememberedAccount remembered;
        bool restoredIdentity;
        /// <summary>
        /// Realtime seconds before which another recovery email is refused.
        /// </summary>
        double recoveryRetryAt;
        PlayFabAccount()
        {
            // Device info and focus-time collection are turned off for every request from this
            // client.
            Settings = new PlayFabApiSettings
            {
                TitleId = PlayFabShopSettings.Current.titleId,
                DisableDeviceInfo = true,
                DisableFocusTimeCollection = true
            };
            // Also sets the library-wide static title ID, not just this instance's settings.
            PlayFabSettings.TitleId = Settings.TitleId;
            Client = new PlayFabClientInstanceAPI(Settings, Context);
            // Remembered secret storage is scoped by the persistent data path and the title ID.
            remembered = new RememberedAccount(
                Application.persistentDataPath, Settings.TitleId);
        }
        /// <summary>
        /// Validates input, logs in or registers, loads account info, links and remembers a device
        /// secret when persistence is on, then refreshes inventory, role and cloud settings before
        /// building the status text.
        /// </summary>
        public async Task<string> SignIn(string email, string password, bool create,
            string playerName = null)
        {
            if (Busy) return ShopText.Busy;
            if (!PlayFabShopSettings.Current.CanSignIn) return ShopText.CloudNotConfigured;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                return "Enter your email and password.";
            if (!ValidEmail(email)) return ShopText.InvalidEmail;
            // The 100-character cap applies always, the 6-character minimum only when creating, so
            // a 5-character password can still log in.
            if (password.Length > 100 || create && password.Length < 6)
                return ShopText.InvalidPassword;
            // An empty player name skips the check and registers without a usable display name.
            if (create && !string.IsNullOrEmpty(playerName)
                && !PlayerIdentity.Valid(playerName)) return PlayerIdentity.Guidance;
            Busy = true;
            ResolvingSignIn = true;
            try
            {
                RestoreNotice = "";
                // Drops any previous session first so the new login runs on a fresh context and
                // client.
                Clear();
                if (create)
                    await Call<RegisterPlayFabUserResult>((ok, fail) =>
                        Client.RegisterPlayFabUser(new RegisterPlayFabUserRequest
                        {
                            TitleId = Settings.TitleId,
                            Email = email.Trim(),
                            Password = password,
                            RequireBothUsernameAndEmail = false,
                            DisplayName = playerName
                        }, ok, fail));
                else
                    await Call<LoginResult>((ok, fail) =>
                        Client.LoginWithEmailAddress(new LoginWithEmailAddressRequest
                        {
                            TitleId = Settings.TitleId,
                            Email = email.Trim(),
                            Password = password
                        }, ok, fail));
                var info = await Call<GetAccountInfoResult>((ok, fail) =>
                    Client.GetAccountInfo(new GetAccountInfoRequest(), ok, fail));
                // Removes the previous account's remembered secret before this account's secret is
                // saved below.
                if (PersistenceEnabled) remembered.Forget();
                EmailAddress = info.AccountInfo?.PrivateInfo?.Email ?? "";
                var info_displayName = info.AccountInfo?.TitleInfo?.DisplayName;
                // An invalid server name is stored as empty, which selects the shorter status
                // message later.
                PublicName = PlayerIdentity.Valid(info_displayName) ? info_displayName : "";
                restoredIdentity = true;
                Changed?.Invoke();
                var device = "";
                if (PersistenceEnabled)
                {
                    try
                    {
                        // Reuses a custom ID already linked to this account; otherwise a new one
                        // is linked with ForceLink off, so it is not moved from another account.
                        var secret = info.AccountInfo?.CustomIdInfo?.CustomId;
                        if (string.IsNullOrEmpty(secret))
                        {
                            secret = RememberedAccount.NewSecret();
                            await Call<LinkCustomIDResult>((ok, fail) =>
                                Client.LinkCustomID(new LinkCustomIDRequest
                                {
                                    CustomId = secret,
                                    ForceLink = false
                                }, ok, fail));
                        }
                        remembered.Save(secret);
                    }
                    catch (Exception)
                    {
                        // A failure to link or save only adds this note; the sign-in still
                        // proceeds.
                        device = " Future play on this device couldn't be saved.";
                    }
                }
                var verification = "";
                if (create)
                {
                    // Only on create; a failed send changes the message but not the outcome.
                    try { await RequestVerificationEmail(); verification = "Verify your email to save purchases. "; }
                    catch (Exception) { verification = "We couldn't send verification right now. "; }
                }
                await PlayFabShopInventory.Instance.RefreshAsync();
                // Must succeed or the whole sign-in is rolled back with Clear.
                var admin = await RefreshRoleAsync();
                if (!admin)
                {
                    Clear();
                    return "This online account wasn't verified. Please sign in again.";
                }
                await CloudSettings.PullAsync();
                if (!PlayerIdentity.Valid(PublicName))
                    return (create ? "Account created. " : "Signed in. ") + verification + device;
                return (create ? "Account created. Your display name is "
                    : "Signed in as ") + PublicName + ". " + verification + device;
            }
            catch (Exception error) { Clear(); return Friendly(error); }
            finally { Busy = false; ResolvingSignIn = false; }
        }
        /// <summary>
        /// Refetches the account email rather than trusting EmailAddress, updates it, throws when
        /// none exists, then asks PlayFab to add or update the contact email.
        /// </summary>
        async Task RequestVerificationEmail()
        {
            var email = (await Call<GetAccountInfoResult>((ok, fail) =>
                Client.GetAccountInfo(new GetAccountInfoRequest(), ok, fail)))
                .AccountInfo?.PrivateInfo?.Email;
            EmailAddress = email ?? "";
            if (string.IsNullOrWhiteSpace(email))
                throw new InvalidOperationException(
                    "This probationary account does not have an email to verify.");
            await Call<AddOrUpdateContactEmailResult>((ok, fail) =>
                Client.AddOrUpdateContactEmail(
                    new AddOrUpdateContactEmailRequest { EmailAddress = email },
                    ok, fail));
        }
        public async Task<string> VerifyEmail()
        {
            if (Busy) return ShopText.Busy;
            if (!SignedIn) return "Sign in before requesting verification.";
            Busy = true;
            try
            {
                await RequestVerificationEmail();
                return ShopText.VerificationSent;
            }
            catch (Exception error) { return Friendly(error); }
            finally { Busy = false; }
        }
        /// <summary>
        /// Not signed in falls through to a local save; online, the name is validated and changes
        /// are refused while an online room is active.
        /// </summary>
        public async Task<string> SetPublicName(string name)
        {
            if (Busy) return ShopText.Busy;
            if (!SignedIn)
                return PlayerIdentity.SaveLocal(name);
            if (!PlayerIdentity.Valid(name)) return PlayerIdentity.Guidance;
            if (OnlineRoom.Active)
                return "Leave the online room before changing your display name.";
            Busy = true;
            try
            {
                var result = await Call<UpdateUserTitleDisplayNameResult>((ok, fail) =>
                    Client.UpdateUserTitleDisplayName(new UpdateUserTitleDisplayNameRequest
                    {
                        DisplayName = name
                    }, ok, fail));
                // Stores the name the server returned rather than the requested one.
                PublicName = result.DisplayName;
                Changed?.Invoke();
                return "Display name updated.";
            }
            catch (Exception error) { return Friendly(error); }
            finally { Busy = false; }
        }
        public async Task<string> ResetPassword(string email)
        {
            if (Busy) return ShopText.Busy;
            if (!PlayFabShopSettings.Current.CanSignIn) return ShopText.CloudNotConfigured;
            if (!ValidEmail(email)) return ShopText.InvalidEmail;
            // Enforces the 60-second cooldown set after each send or hidden not-found result.
            if (UnityEngine.Time.realtimeSinceStartupAsDouble < recoveryRetryAt)
                return "Please wait a minute before requesting another reset.";
            Busy = true;
            try
            {
                await Call<SendAccountRecoveryEmailResult>((ok, fail) => Client.SendAccountRecoveryEmail(
                    new SendAccountRecoveryEmailRequest
                    {
                        Email = email.Trim(),
                        TitleId = Settings.TitleId,
                        EmailTemplateId = PlayFabShopSettings.Current.recoveryEmailTemplateId
                    }, ok, fail));
                recoveryRetryAt = UnityEngine.Time.realtimeSinceStartupAsDouble
                    + 60.0;
                return RecoverySent;
            }
            catch (PlayFabRequestFailure failure) when (failure.Code == PlayFabErrorCode.AccountNotFound
                || failure.Code == PlayFabErrorCode.EmailAddressNotAvailable)
            {
                // Starts the same cooldown as a successful send so both cases look alike.
                recoveryRetryAt = UnityEngine.Time.realtimeSinceStartupAsDouble
                    + 60.0;
                return RecoverySent;
            }
            catch (Exception error) { return Friendly(error); }
            finally { Busy = false; }
        }
        /// <summary>
        /// Signs in with the remembered device secret; skipped when persistence is off, busy,
        /// already signed in or sign-in is not configured.
        /// </summary>
        public async Task RestoreAsync()
        {
            if (!PersistenceEnabled || Busy || restoredIdentity
                || !PlayFabShopSettings.Current.CanSignIn) return;
            Busy = true;
            ResolvingSignIn = true;
            try
            {
                var secret = remembered.Read();
                // Returning here still runs the finally block, clearing Busy and ResolvingSignIn.
                if (secret == null) return;
                RestoreNotice = "Signing in as guest...";
                // CreateAccount is false, so a secret with no account fails with AccountNotFound
                // and is handled below.
                await Call<LoginResult>((ok, fail) => Client.LoginWithCustomID(
                    new LoginWithCustomIDRequest
                    {
                        TitleId = Settings.TitleId,
                        CustomId = secret,
                        CreateAccount = false
                    }, ok, fail));
                var info = await Call<GetAccountInfoResult>((ok, fail) =>
                    Client.GetAccountInfo(new GetAccountInfoRequest(), ok, fail));
                EmailAddress = info.AccountInfo?.PrivateInfo?.Email ?? "";
                var restored_displayName = info.AccountInfo?.TitleInfo?.DisplayName;
                PublicName = PlayerIdentity.Valid(restored_displayName) ? restored_displayName : "";
                restoredIdentity = true;
                Revision++;
                Changed?.Invoke();
                await PlayFabShopInventory.Instance.RefreshAsync();
                // Throwing here sends the restore into the general catch, which clears the session
                // but keeps the secret.
                if (!await RefreshRoleAsync())
                    throw new InvalidOperationException("This guest account isn't verified.");
                await CloudSettings.PullAsync();
                RestoreNotice = "";
            }
            catch (PlayFabRequestFailure failure) when (failure.Code == PlayFabErrorCode.AccountNotFound)
            {
                // The remembered secret no longer maps to an account, so it is removed; a failure
                // to remove it is ignored.
                Clear();
                try { remembered.Forget(); } catch (Exception) { }
                RestoreNotice = "Device sign-in ended. Create or sign in to an account.";
            }
            catch (Exception)
            {
                // Any other failure keeps the stored secret, so a later restore can try it again.
                Clear();
                RestoreNotice = "";
            }
            finally { Busy = false; ResolvingSignIn = false; }
        }
        /// <summary>
        /// If forgetting the device fails, returns early and the session stays signed in.
        /// </summary>
        public string SignOut()
        {
            if (Busy) return ShopText.Busy;
            try { if (PersistenceEnabled) remembered.Forget(); }
            catch (Exception) { return "We couldn't safely forget this device."; }
            Clear();
            RestoreNotice = "";
            return "Signed out. This device will use a fresh guest profile on next launch.";
        }
        /// <summary>
        /// Credentials are dropped from the old context before it is replaced, so in-flight
        /// requests still holding it hold no credentials.
        /// </summary>
        void Clear()
        {
            PublicName = "";
            EmailAddress = "";
            restoredIdentity = false;
            adminVerified = false;
            roleValidUntil = 0f;
            SpecialEntitlements.ClearChampion();
            WardrobeOverride.Reset();
            // Must run before Context is reassigned, or the old context keeps its credentials.
            Context.ForgetAllCredentials();
            Context = new PlayFabAuthenticationContext();
            Client = new PlayFabClientInstanceAPI(Settings, Context);
            Revision++;
            Changed?.Invoke();
        }
        /// <summary>
        /// Wraps one callback-style request; observe, when given, replaces the ServiceHealth report
        /// for errors.
        /// </summary>
        public static async Task<T> Call<T>(Action<Action<T>, Action<PlayFabError>> start,
            Action<PlayFabError> observe = null)
        {
            var completion = new TaskCompletionSource<T>();
            try
            {
                // A synchronous throw from start faults the task instead of escaping.
                start(
                    value => completion.TrySetResult(value),
                    error =>
                    {
                        // Errors thrown by the observer or health report are swallowed so the task
                        // still faults with the request error.
                        try
                        {
                            if (observe != null) observe(error);
                            else
                            {
                                ServiceHealth.PlayFab(error);
                            }
                        }
                        catch (Exception) { }
                        // Converts the library error into PlayFabRequestFailure with its code and
                        // retry-after seconds.
                        completion.TrySetException(new PlayFabRequestFailure(
                            error.Error, error.RetryAfterSeconds));
                    });
            }
            catch (Exception error) { completion.TrySetException(error); }
            // The timeout does not cancel the request; a late callback still completes the source,
            // but nothing awaits it.
            var timeout = Task.Delay(TimeSpan.FromSeconds(CallTimeoutSeconds));
            if (await Task.WhenAny(completion.Task, timeout) != completion.Task)
                throw new TimeoutException("PlayFab did not respond within "
                    + CallTimeoutSeconds + " seconds. Please try again.");
            // Rethrows the stored exception when the request failed.
            return await completion.Task;
        }
        /// <summary>
        /// Maps PlayFab failure codes to shop messages, with AccountNotFound and
        /// InvalidEmailOrPassword sharing one; any other exception, such as a timeout, uses
        /// ServiceHealth.Message.
        /// </summary>
        public static string Friendly(Exception error)
        {
            return error is PlayFabRequestFailure failure
                ? failure.Code == PlayFabErrorCode.AccountNotFound
                    || failure.Code == PlayFabErrorCode.InvalidEmailOrPassword ? ShopText.WrongCredentials
                : failure.Code == PlayFabErrorCode.InvalidEmailAddress ? ShopText.InvalidEmail
                : failure.Code == PlayFabErrorCode.APIClientRequestRateLimitExceeded ? ShopText.TooManyRequests
                : failure.Code == PlayFabErrorCode.ServiceUnavailable ? ShopText.ServiceUnavailable
                : failure.Code == PlayFabErrorCode.EmailAddressNotAvailable ? ShopText.EmailTaken
                : failure.Code == PlayFabErrorCode.NameNotAvailable ? ShopText.NameTaken
                : failure.Code == PlayFabErrorCode.InvalidPassword ? ShopText.InvalidPassword
                : failure.Code == PlayFabErrorCode.InvalidParams ? ShopText.InvalidRequest
                : failure.Code == PlayFabErrorCode.AccountBanned ? ShopText.AccountBanned
                : ShopText.PlayFabError
                : ServiceHealth.Message();
        }
    }
}
