// Stand-in for the PlayFab Unity SDK's Client API: PlayFabClientInstanceAPI and the PlayFab.ClientModels the game
// sends and reads (email/password accounts, custom-id device sign-in, account info, display name, contact email,
// account recovery, user data and read-only user data, title data, friends). Answers from the local backend
// (PlayFab.cs): real accounts in the shared folder, nothing canned.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PlayFab.ClientModels;

namespace PlayFab.ClientModels
{
    public enum UserDataPermission { Private, Public }

    public class UserDataRecord
    {
        public string Value;
        public DateTime LastUpdated;
        public UserDataPermission? Permission;
    }

    public class RegisterPlayFabUserRequest
    {
        public string TitleId;
        public string Email;
        public string Password;
        public bool? RequireBothUsernameAndEmail;
        public string DisplayName;
    }
    public class RegisterPlayFabUserResult
    {
        public string PlayFabId;
        public string SessionTicket;
    }

    public class LoginWithEmailAddressRequest
    {
        public string TitleId;
        public string Email;
        public string Password;
    }
    public class LoginWithCustomIDRequest
    {
        public string TitleId;
        public string CustomId;
        public bool? CreateAccount;
    }
    public class LoginResult
    {
        public string PlayFabId;
        public string SessionTicket;
        public bool NewlyCreated;
    }

    public class GetAccountInfoRequest { }
    public class GetAccountInfoResult { public UserAccountInfo AccountInfo; }
    public class UserAccountInfo
    {
        public string PlayFabId;
        public UserPrivateAccountInfo PrivateInfo;
        public UserTitleInfo TitleInfo;
        public UserCustomIdInfo CustomIdInfo;
    }
    public class UserPrivateAccountInfo { public string Email; }
    public class UserTitleInfo { public string DisplayName; }
    public class UserCustomIdInfo { public string CustomId; }

    public class LinkCustomIDRequest
    {
        public string CustomId;
        public bool? ForceLink;
    }
    public class LinkCustomIDResult { }

    public class AddOrUpdateContactEmailRequest { public string EmailAddress; }
    public class AddOrUpdateContactEmailResult { }

    public class UpdateUserTitleDisplayNameRequest { public string DisplayName; }
    public class UpdateUserTitleDisplayNameResult { public string DisplayName; }

    public class SendAccountRecoveryEmailRequest
    {
        public string Email;
        public string TitleId;
        public string EmailTemplateId;
    }
    public class SendAccountRecoveryEmailResult { }

    public class GetUserDataRequest { public List<string> Keys; }
    public class GetUserDataResult
    {
        public Dictionary<string, UserDataRecord> Data;
    }

    public class UpdateUserDataRequest
    {
        public Dictionary<string, string> Data;
        public UserDataPermission? Permission;
    }
    public class UpdateUserDataResult { }

    public class GetTitleDataRequest { public List<string> Keys; }
    public class GetTitleDataResult { public Dictionary<string, string> Data; }

    public class GetFriendsListRequest { }
    public class GetFriendsListResult { public List<FriendInfo> Friends; }
    public class FriendInfo { public string FriendPlayFabId; }
}

namespace PlayFab
{
    public class PlayFabClientInstanceAPI
    {
        readonly PlayFabApiSettings settings;
        readonly PlayFabAuthenticationContext authenticationContext;

        public PlayFabClientInstanceAPI(PlayFabApiSettings apiSettings, PlayFabAuthenticationContext context)
        {
            settings = apiSettings;
            authenticationContext = context;
        }

        void Run<T>(string name, Func<T> work, Action<T> resultCallback, Action<PlayFabError> errorCallback) =>
            LocalBackend.Run("/Client/" + name, work, resultCallback, errorCallback);

        static BackendFailure Fail(PlayFabErrorCode code, string message, int httpCode = 400) =>
            LocalBackend.Fail(code, message, httpCode);

        static bool NameTaken(string name, string except) => LocalBackend.All().Any(a => a.PlayFabId != except
            && string.Equals(a.DisplayName, name, StringComparison.OrdinalIgnoreCase));

        static void CheckDisplayName(string name, string except)
        {
            if (name.Length < 3 || name.Length > 25)
                throw Fail(PlayFabErrorCode.InvalidParams, "DisplayName must be between 3 and 25 characters");
            if (NameTaken(name, except)) throw Fail(PlayFabErrorCode.NameNotAvailable, "Name not available");
        }

        public void RegisterPlayFabUser(RegisterPlayFabUserRequest request, Action<RegisterPlayFabUserResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("RegisterPlayFabUser", () => LocalBackend.Locked(() =>
            {
                if (!LocalBackend.ValidEmail(request.Email))
                    throw Fail(PlayFabErrorCode.InvalidEmailAddress, "Invalid email address");
                if (string.IsNullOrEmpty(request.Password) || request.Password.Length < 6 || request.Password.Length > 100)
                    throw Fail(PlayFabErrorCode.InvalidPassword, "Password must be between 6 and 100 characters");
                if (LocalBackend.ByEmail(request.Email) != null)
                    throw Fail(PlayFabErrorCode.EmailAddressNotAvailable, "Email address not available");
                if (!string.IsNullOrEmpty(request.DisplayName)) CheckDisplayName(request.DisplayName, null);
                var account = LocalBackend.Create();
                account.Email = request.Email.Trim();
                account.DisplayName = string.IsNullOrEmpty(request.DisplayName) ? null : request.DisplayName;
                LocalBackend.SetPassword(account, request.Password);
                LocalBackend.SignIn(account, authenticationContext);
                return new RegisterPlayFabUserResult { PlayFabId = account.PlayFabId, SessionTicket = authenticationContext?.ClientSessionTicket };
            }), resultCallback, errorCallback);

        public void LoginWithEmailAddress(LoginWithEmailAddressRequest request, Action<LoginResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("LoginWithEmailAddress", () => LocalBackend.Locked(() =>
            {
                if (!LocalBackend.ValidEmail(request.Email))
                    throw Fail(PlayFabErrorCode.InvalidEmailAddress, "Invalid email address");
                var account = LocalBackend.ByEmail(request.Email);
                if (account == null || !LocalBackend.PasswordMatches(account, request.Password))
                    throw Fail(PlayFabErrorCode.InvalidEmailOrPassword, "Invalid email address or password");
                LocalBackend.SignIn(account, authenticationContext);
                return new LoginResult { PlayFabId = account.PlayFabId, SessionTicket = authenticationContext?.ClientSessionTicket };
            }), resultCallback, errorCallback);

        public void LoginWithCustomID(LoginWithCustomIDRequest request, Action<LoginResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("LoginWithCustomID", () => LocalBackend.Locked(() =>
            {
                if (string.IsNullOrEmpty(request.CustomId)) throw Fail(PlayFabErrorCode.InvalidParams, "CustomId is required");
                var account = LocalBackend.All().FirstOrDefault(a => a.CustomId == request.CustomId);
                var created = false;
                if (account == null)
                {
                    if (request.CreateAccount != true) throw Fail(PlayFabErrorCode.AccountNotFound, "User not found");
                    account = LocalBackend.Create();
                    account.CustomId = request.CustomId;
                    created = true;
                }
                LocalBackend.SignIn(account, authenticationContext);
                return new LoginResult { PlayFabId = account.PlayFabId, SessionTicket = authenticationContext?.ClientSessionTicket, NewlyCreated = created };
            }), resultCallback, errorCallback);

        public void GetAccountInfo(GetAccountInfoRequest request, Action<GetAccountInfoResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("GetAccountInfo", () =>
            {
                var account = LocalBackend.Signed(authenticationContext);
                return new GetAccountInfoResult
                {
                    AccountInfo = new UserAccountInfo
                    {
                        PlayFabId = account.PlayFabId,
                        PrivateInfo = new UserPrivateAccountInfo { Email = account.Email },
                        TitleInfo = new UserTitleInfo { DisplayName = account.DisplayName },
                        CustomIdInfo = account.CustomId == null ? null : new UserCustomIdInfo { CustomId = account.CustomId },
                    }
                };
            }, resultCallback, errorCallback);

        public void LinkCustomID(LinkCustomIDRequest request, Action<LinkCustomIDResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("LinkCustomID", () => LocalBackend.Locked(() =>
            {
                var account = LocalBackend.Signed(authenticationContext);
                if (string.IsNullOrEmpty(request.CustomId)) throw Fail(PlayFabErrorCode.InvalidParams, "CustomId is required");
                var force = request.ForceLink == true;
                if (!string.IsNullOrEmpty(account.CustomId) && account.CustomId != request.CustomId && !force)
                    throw Fail(PlayFabErrorCode.AccountAlreadyLinked, "This account is already linked to a custom id");
                var other = LocalBackend.All().FirstOrDefault(a => a.CustomId == request.CustomId && a.PlayFabId != account.PlayFabId);
                if (other != null)
                {
                    if (!force) throw Fail(PlayFabErrorCode.LinkedAccountAlreadyClaimed, "This custom id is linked to another account");
                    other.CustomId = null;
                    LocalBackend.Save(other);
                }
                account.CustomId = request.CustomId;
                LocalBackend.Save(account);
                return new LinkCustomIDResult();
            }), resultCallback, errorCallback);

        public void AddOrUpdateContactEmail(AddOrUpdateContactEmailRequest request, Action<AddOrUpdateContactEmailResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("AddOrUpdateContactEmail", () => LocalBackend.Locked(() =>
            {
                var account = LocalBackend.Signed(authenticationContext);
                if (!LocalBackend.ValidEmail(request.EmailAddress))
                    throw Fail(PlayFabErrorCode.InvalidEmailAddress, "Invalid email address");
                account.ContactEmail = request.EmailAddress.Trim();
                LocalBackend.Save(account);
                LocalBackend.SendMail(new { kind = "verification", to = account.ContactEmail, playFabId = account.PlayFabId, at = DateTime.UtcNow.ToString("o") });
                return new AddOrUpdateContactEmailResult();
            }), resultCallback, errorCallback);

        public void UpdateUserTitleDisplayName(UpdateUserTitleDisplayNameRequest request, Action<UpdateUserTitleDisplayNameResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("UpdateUserTitleDisplayName", () => LocalBackend.Locked(() =>
            {
                var account = LocalBackend.Signed(authenticationContext);
                var name = request.DisplayName ?? "";
                CheckDisplayName(name, account.PlayFabId);
                account.DisplayName = name;
                LocalBackend.Save(account);
                return new UpdateUserTitleDisplayNameResult { DisplayName = name };
            }), resultCallback, errorCallback);

        public void SendAccountRecoveryEmail(SendAccountRecoveryEmailRequest request, Action<SendAccountRecoveryEmailResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("SendAccountRecoveryEmail", () =>
            {
                if (!LocalBackend.ValidEmail(request.Email))
                    throw Fail(PlayFabErrorCode.InvalidEmailAddress, "Invalid email address");
                var account = LocalBackend.ByEmail(request.Email);
                if (account == null) throw Fail(PlayFabErrorCode.AccountNotFound, "User not found");
                LocalBackend.SendMail(new { kind = "recovery", to = account.Email, playFabId = account.PlayFabId,
                    titleId = request.TitleId, templateId = request.EmailTemplateId, at = DateTime.UtcNow.ToString("o") });
                return new SendAccountRecoveryEmailResult();
            }, resultCallback, errorCallback);

        static GetUserDataResult Read(Dictionary<string, BackendRecord> data, List<string> keys) => new GetUserDataResult
        {
            Data = data.Where(pair => keys == null || keys.Count == 0 || keys.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => new UserDataRecord
                {
                    Value = pair.Value.Value,
                    LastUpdated = pair.Value.LastUpdated,
                    Permission = pair.Value.Permission == nameof(UserDataPermission.Public) ? UserDataPermission.Public : UserDataPermission.Private,
                })
        };

        public void GetUserData(GetUserDataRequest request, Action<GetUserDataResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("GetUserData", () => Read(LocalBackend.Signed(authenticationContext).UserData, request.Keys),
                resultCallback, errorCallback);

        public void GetUserReadOnlyData(GetUserDataRequest request, Action<GetUserDataResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("GetUserReadOnlyData", () => Read(LocalBackend.Signed(authenticationContext).ReadOnlyData, request.Keys),
                resultCallback, errorCallback);

        // A null value removes the key, as on the service.
        public void UpdateUserData(UpdateUserDataRequest request, Action<UpdateUserDataResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("UpdateUserData", () => LocalBackend.Locked(() =>
            {
                var account = LocalBackend.Signed(authenticationContext);
                if (request.Data == null || request.Data.Count == 0)
                    throw Fail(PlayFabErrorCode.InvalidParams, "Data is required");
                var now = DateTime.UtcNow;
                foreach (var pair in request.Data)
                {
                    if (pair.Value == null) account.UserData.Remove(pair.Key);
                    else account.UserData[pair.Key] = new BackendRecord
                    {
                        Value = pair.Value,
                        LastUpdated = now,
                        Permission = (request.Permission ?? UserDataPermission.Private).ToString(),
                    };
                }
                LocalBackend.Save(account);
                return new UpdateUserDataResult();
            }), resultCallback, errorCallback);

        public void GetTitleData(GetTitleDataRequest request, Action<GetTitleDataResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("GetTitleData", () =>
            {
                LocalBackend.Signed(authenticationContext);
                var all = LocalBackend.ReadFile<Dictionary<string, string>>(Path.Combine(LocalBackend.Dir, "title-data.json"))
                    ?? new Dictionary<string, string>();
                return new GetTitleDataResult
                {
                    Data = all.Where(pair => request.Keys == null || request.Keys.Count == 0 || request.Keys.Contains(pair.Key))
                        .ToDictionary(pair => pair.Key, pair => pair.Value)
                };
            }, resultCallback, errorCallback);

        public void GetFriendsList(GetFriendsListRequest request, Action<GetFriendsListResult> resultCallback,
            Action<PlayFabError> errorCallback, object customData = null, Dictionary<string, string> extraHeaders = null) =>
            Run("GetFriendsList", () => new GetFriendsListResult
            {
                Friends = LocalBackend.Signed(authenticationContext).Friends
                    .Select(id => new FriendInfo { FriendPlayFabId = id }).ToList()
            }, resultCallback, errorCallback);
    }
}
