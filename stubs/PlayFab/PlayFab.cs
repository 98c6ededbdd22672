// Stand-in for the PlayFab Unity SDK's core (namespace PlayFab): PlayFabSettings, PlayFabApiSettings,
// PlayFabAuthenticationContext, PlayFabError/PlayFabErrorCode, PlayFab.AuthenticationModels.EntityKey, and the
// local backend every *InstanceAPI stand-in answers from. Written from the game's calls.
//
// PlayFab is a server service; here the "server" is a folder on this machine that every game process shares:
//   TORRINEX_BACKEND_DIR, default <parent of Application.persistentDataPath>/torrinex-backend
//   accounts/<PlayFabId>.json   one account: email, password hash, custom id, display name, user data,
//                               read-only data (the game cannot write it; a test or a server stand-in may, e.g.
//                               "readOnlyData": {"gameRole": {"value": "..."}} — nobody is admin otherwise),
//                               statistics, inventory (empty), virtual currency balances (none), friends,
//                               session tickets (the ClientSessionTicket the game's own services receive;
//                               LocalBackend.ByTicket finds the account for one)
//   title-data.json             title data {key: string}, if present
//   catalog.json                Economy v2 catalog (an array of CatalogItem), if present; else the catalog is empty
//   outbox.jsonl                the mails the service would send (verification, account recovery), one a line
//   multiplayer/                matchmaking tickets, matches and lobbies
//   (and the files of the game's own HTTP backend, GameServer.cs, which this folder also plays)
// Calls never answer inside the call: the work and the result/error callback run later on the main thread,
// as the SDK's callbacks do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace PlayFab
{
    public static class PlayFabSettings
    {
        public static string TitleId { get; set; }
    }

    public class PlayFabApiSettings
    {
        public string TitleId { get; set; }
        public bool DisableDeviceInfo { get; set; }
        public bool DisableFocusTimeCollection { get; set; }
    }

    public sealed class PlayFabAuthenticationContext
    {
        public string ClientSessionTicket { get; set; }
        public string PlayFabId { get; set; }
        public string EntityToken { get; set; }
        public string EntityId { get; set; }
        public string EntityType { get; set; }

        public bool IsClientLoggedIn() => !string.IsNullOrEmpty(ClientSessionTicket);
        public bool IsEntityLoggedIn() => !string.IsNullOrEmpty(EntityToken);

        public void ForgetAllCredentials()
        {
            ClientSessionTicket = null;
            PlayFabId = null;
            EntityToken = null;
            EntityId = null;
            EntityType = null;
        }
    }

    public class PlayFabError
    {
        public string ApiEndpoint;
        public int HttpCode;
        public string HttpStatus;
        public PlayFabErrorCode Error;
        public string ErrorMessage;
        public uint? RetryAfterSeconds;

        public override string ToString() => ApiEndpoint + ": " + Error + " " + ErrorMessage;
    }

    // The codes the game names (ItemNotFound is read as the raw 1047) and those the local backend answers with.
    public enum PlayFabErrorCode
    {
        ConnectionError = 2,
        InvalidParams = 1000,
        AccountNotFound = 1001,
        AccountBanned = 1002,
        InvalidEmailAddress = 1005,
        EmailAddressNotAvailable = 1006,
        InvalidPassword = 1008,
        UsernameNotAvailable = 1009,
        AccountAlreadyLinked = 1011,
        LinkedAccountAlreadyClaimed = 1012,
        ItemNotFound = 1047,
        NameNotAvailable = 1058,
        NotAuthenticated = 1074,
        ServiceUnavailable = 1123,
        InvalidEmailOrPassword = 1142,
        UsersAlreadyFriends = 1183,
        APIClientRequestRateLimitExceeded = 1199,
        CloudScriptFunctionNotFound = 1341,
        MatchmakingTicketNotFound = 2030,
        MatchmakingMatchNotFound = 2031,
        LobbyDoesNotExist = 11000,
        LobbyPlayerNotPresent = 11011,
    }

    sealed class BackendFailure : Exception
    {
        public readonly PlayFabErrorCode Code;
        public readonly int HttpCode;
        public BackendFailure(PlayFabErrorCode code, string message, int httpCode = 400) : base(message)
        {
            Code = code;
            HttpCode = httpCode;
        }
    }

    sealed class BackendRecord
    {
        public string Value;
        public DateTime LastUpdated;
        public string Permission;
    }

    sealed class BackendItem
    {
        public string Id;
        public int Amount;
    }

    sealed class BackendAccount
    {
        public string PlayFabId;
        public string EntityId;
        public string Created;
        public string Email;
        public string PasswordSalt;
        public string PasswordHash;
        public string CustomId;
        public string DisplayName;
        public string ContactEmail;
        public Dictionary<string, BackendRecord> UserData = new Dictionary<string, BackendRecord>();
        public Dictionary<string, BackendRecord> ReadOnlyData = new Dictionary<string, BackendRecord>();
        public Dictionary<string, int> Statistics = new Dictionary<string, int>();
        public List<BackendItem> Inventory = new List<BackendItem>();
        public Dictionary<string, int> VirtualCurrency = new Dictionary<string, int>();
        public List<string> Friends = new List<string>();
        public List<string> SessionTickets = new List<string>();
    }

    // The plain local backend: accounts and title data as JSON files in one shared folder.
    static class LocalBackend
    {
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false }
            },
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        static string dir;
        internal static string Dir
        {
            get
            {
                if (dir != null) return dir;
                var env = Environment.GetEnvironmentVariable("TORRINEX_BACKEND_DIR");
                string path;
                if (!string.IsNullOrEmpty(env)) path = Path.GetFullPath(env);
                else
                {
                    var parent = Path.GetDirectoryName(Path.GetFullPath(UnityEngine.Application.persistentDataPath));
                    path = Path.Combine(string.IsNullOrEmpty(parent) ? Path.GetTempPath() : parent, "torrinex-backend");
                }
                Directory.CreateDirectory(Path.Combine(path, "accounts"));
                dir = path;
                GameServer.Start();
                return dir;
            }
        }

        static string AccountPath(string playFabId) => Path.Combine(Dir, "accounts", playFabId + ".json");

        // Runs the work on the main thread after the call has returned, then the matching callback.
        internal static void Run<TResult>(string endpoint, Func<TResult> work, Action<TResult> resultCallback,
            Action<PlayFabError> errorCallback)
        {
            UnityEngine.Engine.Post(() =>
            {
                TResult result;
                try { result = work(); }
                catch (BackendFailure failure)
                {
                    errorCallback?.Invoke(new PlayFabError
                    {
                        ApiEndpoint = endpoint,
                        HttpCode = failure.HttpCode,
                        HttpStatus = failure.HttpCode == 401 ? "Unauthorized" : failure.HttpCode == 404 ? "NotFound" : "BadRequest",
                        Error = failure.Code,
                        ErrorMessage = failure.Message,
                    });
                    return;
                }
                catch (IOException e)
                {
                    errorCallback?.Invoke(new PlayFabError
                    {
                        ApiEndpoint = endpoint, HttpCode = 503, HttpStatus = "ServiceUnavailable",
                        Error = PlayFabErrorCode.ServiceUnavailable, ErrorMessage = e.Message,
                    });
                    return;
                }
                resultCallback?.Invoke(result);
            });
        }

        internal static BackendFailure Fail(PlayFabErrorCode code, string message, int httpCode = 400) =>
            new BackendFailure(code, message, httpCode);

        // One writer at a time across every process that shares the folder.
        internal static T Locked<T>(Func<T> work)
        {
            var lockPath = Path.Combine(Dir, ".lock");
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                FileStream held;
                try { held = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(5); continue; }
                using (held) return work();
            }
        }

        internal static T ReadFile<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Json);
        }

        internal static void WriteFile(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(value, Json));
            File.Move(temporary, path, true);
        }

        internal static BackendAccount Load(string playFabId) =>
            string.IsNullOrEmpty(playFabId) || playFabId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? null : ReadFile<BackendAccount>(AccountPath(playFabId));

        internal static void Save(BackendAccount account) => WriteFile(AccountPath(account.PlayFabId), account);

        internal static IEnumerable<BackendAccount> All() =>
            Directory.GetFiles(Path.Combine(Dir, "accounts"), "*.json")
                .Select(path => { try { return ReadFile<BackendAccount>(path); } catch (Exception) { return null; } })
                .Where(account => account?.PlayFabId != null);

        internal static BackendAccount ByEmail(string email) =>
            All().FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        internal static BackendAccount ByTicket(string ticket)
        {
            if (string.IsNullOrEmpty(ticket)) return null;
            var dash = ticket.IndexOf('-');
            var account = dash > 0 ? Load(ticket.Substring(0, dash)) : null;
            return account != null && account.SessionTickets.Contains(ticket) ? account : null;
        }

        // The signed-in account behind an API's context, read fresh from its file.
        internal static BackendAccount Signed(PlayFabAuthenticationContext context)
        {
            var account = context == null ? null : ByTicket(context.ClientSessionTicket);
            if (account == null || account.PlayFabId != context.PlayFabId)
                throw Fail(PlayFabErrorCode.NotAuthenticated, "Must be logged in to call this method", 401);
            return account;
        }

        internal static BackendAccount Create()
        {
            var account = new BackendAccount
            {
                PlayFabId = Hex(8),
                EntityId = Hex(8),
                Created = DateTime.UtcNow.ToString("o"),
            };
            while (File.Exists(AccountPath(account.PlayFabId))) account.PlayFabId = Hex(8);
            return account;
        }

        // Starts a session: a new ticket on the account and the context's credentials.
        internal static void SignIn(BackendAccount account, PlayFabAuthenticationContext context)
        {
            var ticket = account.PlayFabId + "-" + Hex(16);
            account.SessionTickets.Add(ticket);
            while (account.SessionTickets.Count > 16) account.SessionTickets.RemoveAt(0);
            Save(account);
            if (context == null) return;
            context.ClientSessionTicket = ticket;
            context.PlayFabId = account.PlayFabId;
            context.EntityId = account.EntityId;
            context.EntityType = "title_player_account";
            context.EntityToken = Hex(24);
        }

        internal static void SetPassword(BackendAccount account, string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            account.PasswordSalt = Convert.ToBase64String(salt);
            account.PasswordHash = Convert.ToBase64String(HashPassword(password, salt));
        }

        internal static bool PasswordMatches(BackendAccount account, string password)
        {
            if (string.IsNullOrEmpty(account.PasswordHash) || password == null) return false;
            var expected = Convert.FromBase64String(account.PasswordHash);
            var actual = HashPassword(password, Convert.FromBase64String(account.PasswordSalt));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        static byte[] HashPassword(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100000, HashAlgorithmName.SHA256, 32);

        internal static bool ValidEmail(string email)
        {
            email = email?.Trim();
            var at = email?.IndexOf('@') ?? -1;
            return at > 0 && at < email.Length - 1 && email.IndexOf('.', at) > at + 1 && !email.Contains(' ')
                && email.IndexOf('@', at + 1) < 0 && !email.EndsWith(".", StringComparison.Ordinal);
        }

        // The service's mail, written where a tester can read it.
        internal static void SendMail(object message)
        {
            var line = JsonConvert.SerializeObject(message, Formatting.None) + "\n";
            File.AppendAllText(Path.Combine(Dir, "outbox.jsonl"), line);
        }

        internal static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
    }
}

namespace PlayFab.AuthenticationModels
{
    // The entity a login hands out (the context's EntityId/EntityType).
    public class EntityKey
    {
        public string Id;
        public string Type;
    }
}
