/*
 * Runs a batch-mode room check as host or guest: it reads a JSON spec and a credentials file from
 * paths given by environment variables, signs in, drives the game's OnlineRoom or a multiplayer
 * session, and records the outcome in one Result object. The host and guest processes coordinate
 * only through files in the spec's directory. One process writes a file, and the other polls for
 * it with Until. After the role branch ends or throws, cleanup leaves the room, deletes any hosted
 * session and stops the fixture host, each with a time limit. The result is then written, and the
 * process quits with exit code 0 on pass or 1 otherwise.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torrinex
{
    public sealed class RelayPrivacyCheck : MonoBehaviour
    {
        [Serializable]
        private sealed class Spec
        {
            /// <summary>
            /// The spec validation in Start accepts watchSource only together with the Setup
            /// scenario and the Public route.
            /// </summary>
            public string role, scenario, route, endpoint, directory;
            public int port = 19777, observeSeconds = 15;
            public bool watchSource;
        }
        [Serializable]
        private sealed class Credentials { public string email, playFabId; }
        [Serializable]
        private sealed class Ready { public string code, id; }
        [Serializable]
        private sealed class Result
        {
            /// <summary>
            /// The category starts as "not-run". Each role branch replaces it, and so does the
            /// failure handler in Start, which uses the harness prefix plus the exception type
            /// name.
            /// </summary>
            public string role, scenario, route, category = "not-run";
            public string applicationVersion;
            public uint protocol;
            public bool pass, authenticated, privateSession, directPublished, peerJoined;
            public bool relayConnected, privacyRejected, offline, searching, transportListening;
            public bool stableAfterRejection, cleaned;
            public int rejectionCount, generationChanges, directStarts, relayStarts, snapshots;
            public float observedSeconds, movement;
        }

        /// <summary>
        /// This handler is passed to the session, so session network starts arrive here. A direct
        /// start is only counted. A relay start brings up a NetworkManager host on the relay data.
        /// Any role other than Server or Host throws.
        /// </summary>
        private sealed class FixtureHostHandler : INetworkHandler
        {
            private NetworkManager manager;
            public int DirectStarts { get; private set; }
            public int RelayStarts { get; private set; }
            public async Task StartAsync(NetworkConfiguration configuration)
            {
                if (configuration.Role != NetworkRole.Server && configuration.Role != NetworkRole.Host)
                    throw new InvalidOperationException();
                if (configuration.Type == NetworkType.Direct)
                {
                    DirectStarts++;
                    return;
                }
                if (configuration.Type != NetworkType.Relay) throw new InvalidOperationException();
                // The manager is created on the first relay start and kept on a persistent object,
                // so later relay starts reuse it. Its approval callback accepts every connection
                // and spawns no player object.
                if (manager == null)
                {
                    var host = new GameObject("Room fixture host");
                    DontDestroyOnLoad(host);
                    var transport = host.AddComponent<UnityTransport>();
                    manager = host.AddComponent<NetworkManager>();
                    manager.NetworkConfig = new NetworkConfig
                    {
                        NetworkTransport = transport, TickRate = 45,
                        EnableSceneManagement = false, ForceSamePrefabs = false,
                        ConnectionApproval = true
                    };
                    manager.ConnectionApprovalCallback += (_, response) =>
                    {
                        response.Approved = true;
                        response.CreatePlayerObject = false;
                        response.Pending = false;
                    };
                }
                ((UnityTransport)manager.NetworkConfig.NetworkTransport).SetRelayServerData(configuration.RelayServerData);
                // StartHost returning false throws. RelayStarts is counted only after the host is
                // listening and connected as its own client, within 15 seconds.
                if (!manager.StartHost()) throw new InvalidOperationException();
                await Until(() => manager.IsListening && manager.IsConnectedClient, 15);
                RelayStarts++;
            }
            public async Task StopAsync()
            {
                if (manager == null) return;
                if (manager.IsListening && !manager.ShutdownInProgress) manager.Shutdown(false);
                // The manager == null check also covers a destroyed Unity object, because Unity's
                // equality operator treats it as null. The wait allows 5 seconds for shutdown to
                // finish.
                await Until(() => manager == null || (!manager.IsListening && !manager.ShutdownInProgress), 5);
            }
        }

        private Spec spec;
        private Result result;
        private IHostSession hosted;
        private OnlineRoom room;
        private FixtureHostHandler fixture;
        private Gamepad pad;

        /// <summary>
        /// The value must match a whole command-line argument exactly; a substring does not count.
        /// </summary>
        private static bool Flag(string value) => Array.IndexOf(Environment.GetCommandLineArgs(), value) >= 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Without the relay marker the game runs normally. With the marker but outside batch
            // mode, or without the mainnet marker, it logs and exits with code 2 before any check
            // object exists.
            if (!Flag(HarnessContract.RelayMarker)) return;
            if (!Application.isBatchMode || !Flag(EnvironmentSignIn.MainnetMarker))
            {
                Debug.LogError(HarnessContract.RelayMode);
                Application.Quit(2);
                return;
            }
            var host = new GameObject(HarnessContract.RelayComponent);
            DontDestroyOnLoad(host);
            host.AddComponent<RelayPrivacyCheck>();
        }

        /// <summary>
        /// This is async void, so every failure is caught inside it, and the process always reaches
        /// Application.Quit. Exit code 0 means pass and 1 means fail.
        /// </summary>
        private async void Start()
        {
            try
            {
                spec = JsonUtility.FromJson<Spec>(File.ReadAllText(
                    Environment.GetEnvironmentVariable(HarnessContract.Spec)));
                // Examples of rejected specs: port 80 (below 1024), a role that is neither Host
                // nor Guest, and watchSource with the Fixture scenario. Each throws before result
                // exists.
                if (spec == null || !Directory.Exists(spec.directory) ||
                    (spec.role != HarnessContract.Host && spec.role != HarnessContract.Guest) ||
                    (spec.scenario != HarnessContract.Fixture &&
                     spec.scenario != HarnessContract.RelayBalances &&
                     spec.scenario != HarnessContract.Setup &&
                     spec.scenario != HarnessContract.Peeking) ||
                    (spec.route != HarnessContract.Invitation && spec.route != HarnessContract.Private &&
                     spec.route != HarnessContract.Public) ||
                    spec.port < 1024 || spec.port > 65535 ||
                    (spec.watchSource && (spec.scenario != HarnessContract.Setup || spec.route != HarnessContract.Public)))
                    throw new InvalidOperationException(HarnessContract.InvalidSpec);
                // A failure before this point leaves result null. In that case no result file is
                // written, and the log reports the Missing category.
                result = new Result
                {
                    role = spec.role, scenario = spec.scenario, route = spec.route,
                    applicationVersion = Application.version,
                    protocol = NetworkProtocol.Version
                };
                var credentials = JsonUtility.FromJson<Credentials>(File.ReadAllText(
                    Environment.GetEnvironmentVariable(HarnessContract.Credentials)));
                var expected = spec.role == HarnessContract.Host ? HarnessContract.HostEmail : HarnessContract.GuestEmail;
                var expectedId = spec.role == HarnessContract.Host
                    ? HarnessContract.HostPlayFabId
                    : HarnessContract.GuestPlayFabId;
                // The credentials must match the fixed email and id expected for this role, or the
                // run stops before sign-in.
                if (credentials == null || credentials.email != expected ||
                    credentials.playFabId != expectedId)
                    throw new InvalidOperationException(HarnessContract.InvalidCredentials);

                // This keeps frames, and so the polling below, running while the player window is
                // unfocused.
                Application.runInBackground = true;
                // The Courtyard must exist before the branches call FindFirstObjectByType on it.
                // Configuration loading is checked again after sign-in, allowing 45 more seconds.
                await Until(() => UnityEngine.Object.FindFirstObjectByType<Courtyard>() != null
                    && !GameMenu.ConfigurationLoading, 60);
                result.authenticated = await NetworkLaunch.SignInTestAccount();
                if (!result.authenticated) throw new InvalidOperationException(HarnessContract.Authentication);
                await Until(() => !GameMenu.ConfigurationLoading, 45);
                if (spec.role == HarnessContract.Host) await Host(); else await Client();
            }
            catch (Exception error)
            {
                // result is null when the failure happened while reading or validating the spec.
                if (result != null)
                {
                    result.pass = false;
                    result.category = HarnessContract.Harness + error.GetType().Name;
                }
                Debug.LogError(HarnessContract.Failed + error.GetType().Name);
            }
            finally
            {
                if (pad != null)
                {
                    // A neutral state is queued before the virtual gamepad is removed.
                    InputSystem.QueueStateEvent(pad, new GamepadState());
                    InputSystem.RemoveDevice(pad);
                }
            }
            // Cleanup runs whether the branch passed or threw. Any exception or timeout here marks
            // the run as not cleaned and failed, even if the branch passed.
            try
            {
                if (room != null) await Bounded(room.Leave(HarnessContract.LeaveReason), 15);
                if (hosted != null) await Bounded(hosted.DeleteAsync(), 15);
                if (fixture != null) await Bounded(fixture.StopAsync(), 5);
                if (result != null) result.cleaned = true;
            }
            catch { if (result != null) { result.cleaned = false; result.pass = false; } }
            // The file name starts with the role, so the host and guest write separate files to
            // the same directory.
            if (result != null) Write(spec.role + HarnessContract.ResultSuffix, result);
            Debug.Log(HarnessContract.Finished + (result?.pass == true ? HarnessContract.Pass : HarnessContract.Fail)
                      + (result?.category ?? HarnessContract.Missing));
            Application.Quit(result?.pass == true ? 0 : 1);
        }

        /// <summary>
        /// A shutdown that is still in progress counts as listening. Idle checks therefore pass
        /// only after shutdown has fully finished.
        /// </summary>
        private static bool Listening(OnlineRoom value) =>
            value.Manager != null && (value.Manager.IsListening || value.Manager.ShutdownInProgress);

        /// <summary>
        /// Setup runs the real room through RelayHost. Every other scenario creates a private
        /// four-player session that uses the fixture handler. Its Type gets a fresh GUID on each
        /// run.
        /// </summary>
        private async Task Host()
        {
            if (spec.scenario == HarnessContract.Setup)
            {
                await RelayHost();
                return;
            }
            await OnlineRoom.EnsureServicesSignedIn(default);
            fixture = new FixtureHostHandler();
            var options = new SessionOptions { IsPrivate = true, MaxPlayers = 4, Name = HarnessContract.FixtureSession,
                Type = HarnessContract.SessionType + Guid.NewGuid().ToString("N") }
                .WithNetworkHandler(fixture);
            // Fixture configures the direct network when the session is created. Peeking starts on
            // relay and switches to direct later.
            if (spec.scenario == HarnessContract.Fixture)
                options.WithDirectNetwork(HarnessContract.Wildcard, spec.endpoint, spec.port);
            if (spec.scenario == HarnessContract.Peeking) options.WithRelayNetwork();
            var created = await MultiplayerService.Instance.CreateSessionAsync(options);
            hosted = ((ISession)created).AsHost();
            result.privateSession = hosted.IsPrivate;
            if (!result.privateSession) throw new InvalidOperationException(HarnessContract.PrivacyCreate);
            // Client reads this Ready file, holding the code and id, as its first step.
            Write(HarnessContract.Ready, new Ready { code = hosted.Code, id = hosted.Id });
            if (spec.scenario != HarnessContract.Fixture)
            {
                // The wait lasts up to 100 seconds for the guest-joined file. Meanwhile, seeing
                // more than one session player sets peerJoined and writes a signal.
                await Until(() => File.Exists(PathFor(HarnessContract.GuestJoined)), 100,
                    () => { if (hosted.Players.Count > 1) { result.peerJoined = true; Signal(HarnessContract.GuestJoinedSignal); } });
                // Peeking shuts down its relay network before the direct start, which is allowed
                // 30 seconds.
                if (spec.scenario == HarnessContract.Peeking) await Bounded(hosted.Network.StopNetworkAsync(), 12);
                await Bounded(hosted.Network.StartDirectNetworkAsync(new DirectNetworkOptions(
                    new ListenIPAddress(HarnessContract.Wildcard), new PublishIPAddress(spec.endpoint),
                    (ushort)spec.port)), 30);
            }
            result.directPublished = fixture.DirectStarts > 0;
            Signal(HarnessContract.HostReady);
            await Until(() => File.Exists(PathFor(HarnessContract.Done)), 140);
            result.directStarts = fixture.DirectStarts;
            result.relayStarts = fixture.RelayStarts;
            // Pass requires exactly one direct start. A second direct start fails the run even if
            // the session is private.
            result.pass = result.privateSession && result.directPublished &&
                fixture.DirectStarts == 1;
            result.category = HarnessContract.FixtureCategory;
        }

        private async Task RelayHost()
        {
            room = OnlineRoom.Get();
            var courtyard = FindFirstObjectByType<Courtyard>();
            // The real room is created as host. The third and fourth arguments depend on
            // watchSource.
            room.Create(courtyard, courtyard.tuning.purist, spec.watchSource ? 30 : 24, spec.watchSource, 2);
            // Ready is written only once the room is waiting and has a non-empty code.
            await Until(() =>
                room.Phase == RoomPhase.Waiting && room.Code.Length > 0, 65);
            // The session is read through reflection. If the field is missing, hosted stays null
            // and the privacy check throws.
            hosted = SessionOf(room)?.AsHost();
            result.privateSession = hosted?.IsPrivate == true;
            if (!result.privateSession) throw new InvalidOperationException(HarnessContract.PrivacyRoom);
            Write(HarnessContract.Ready, new Ready { code = room.Code, id = hosted.Id });
            hosted = null; // Ownership moves to OnlineRoom.Leave and is deleted exactly once.
            await Until(() => room.GuestReady, 90);
            room.StartMatch();
            // World.Second is the object whose position is sampled below.
            await Until(() => room.Phase == RoomPhase.Playing && room.World?.Second != null, 35);
            result.relayConnected = room.Manager != null && room.Manager.IsListening;
            var origin = room.World.Second.transform.position;
            // While waiting for the Done file, the largest distance Second has moved from its
            // start is kept. The wait is 600 seconds with watchSource and 90 otherwise. Pass needs
            // more than 0.5 units.
            await Until(() => File.Exists(PathFor(HarnessContract.Done)),
                spec.watchSource ? 600 : 90,
                () => { if (room.World?.Second != null) result.movement = Mathf.Max(
                    result.movement, Vector3.Distance(origin, room.World.Second.transform.position)); });
            result.pass = result.privateSession && result.relayConnected && result.movement > .5f;
            result.category = result.pass ? HarnessContract.Protocol45 : HarnessContract.Protocol45Fail;
        }

        private async Task Client()
        {
            var connection = JsonUtility.FromJson<Ready>(File.ReadAllText(PathFor(HarnessContract.Ready)));
            room = OnlineRoom.Get();
            var courtyard = FindFirstObjectByType<Courtyard>();
            // The generation is captured before the attempt, so generationChanges counts every
            // change the attempt causes.
            var initialGeneration = Generation(room);
            // Invitation watches by session id, Private watches by code, and Public joins by code.
            if (spec.route == HarnessContract.Invitation)
                room.Watch(courtyard, new WatchListing { id = connection.id, openSeats = 2 });
            else if (spec.route == HarnessContract.Private) room.WatchByCode(courtyard, connection.code);
            else room.Join(courtyard, connection.code);
            Signal(HarnessContract.Attempt);
            if (spec.scenario == HarnessContract.Setup) { await RelayClient(); return; }
            var begin = Time.realtimeSinceStartup;
            // The wait ends on a privacy rejection or on a return to Waiting with an error, within
            // 75 seconds. relayConnected can become true only in the Peeking scenario.
            await Until(() => room.PrivacyRejected || (room.Phase == RoomPhase.Waiting && !string.IsNullOrEmpty(room.Error)), 75,
                () =>
                {
                    var connected = room.Manager != null && room.Manager.IsConnectedClient;
                    result.relayConnected |= spec.scenario == HarnessContract.Peeking && connected;
                    if (room.Phase == RoomPhase.Waiting || connected) Signal(HarnessContract.ConnectionSeen);
                });
            var rejected = room.PrivacyRejected;
            // The room must then become fully idle within 20 seconds: waiting, not searching, and
            // with the transport down.
            await Until(() => room.Phase == RoomPhase.Waiting && !room.Searching && !Listening(room), 20);
            var stableGeneration = Generation(room);
            var count = room.PrivacyRejectionCount;
            var stable = true;
            // The observation length is clamped to 12 to 35 seconds: 5 becomes 12, 15 stays 15,
            // and 60 becomes 35. Because of &=, one bad sample makes stable false for good.
            await Observe(Mathf.Clamp(spec.observeSeconds, 12, 35), () =>
                stable &= room.Phase == RoomPhase.Waiting && !room.Searching && !Listening(room) &&
                          Generation(room) == stableGeneration && room.PrivacyRejectionCount == count);
            // The span starts before the connection wait, so it includes every wait above, not
            // just the observation.
            result.observedSeconds = Time.realtimeSinceStartup - begin;
            result.privacyRejected = rejected;
            result.offline = room.Phase == RoomPhase.Offline;
            result.searching = room.Searching;
            result.transportListening = Listening(room);
            result.rejectionCount = count;
            result.generationChanges = Generation(room) - initialGeneration;
            result.stableAfterRejection = stable;
            // Pass requires exactly one rejection. Zero or two rejections fail.
            result.pass = rejected && stable && count == 1;
            // In the Peeking scenario, a relay connection without any rejection gets its own
            // failure category, separate from the general failure.
            result.category = result.pass ? HarnessContract.LowerBoundPass
                : spec.scenario == HarnessContract.Peeking && result.relayConnected && !rejected
                    ? HarnessContract.PrivacyPhysicalGap : HarnessContract.LowerBoundFail;
        }

        private async Task RelayClient()
        {
            await Until(() => room.Phase == RoomPhase.Playing && room.World?.LocalWizard != null, 100);
            // Keeping the gamepad in pad lets the finally block in Start remove it, even after a
            // timeout.
            pad = InputSystem.AddDevice<Gamepad>();
            pad.MakeCurrent();
            var world = room.World;
            world.Menu?.Close();
            var origin = world.LocalWizard.transform.position;
            // About every 20 milliseconds for 5 seconds, a stick tilt of (0.3, 0.8) is queued to
            // move the local wizard.
            await Observe(5f, () => InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = new Vector2(.3f, .8f) }));
            result.movement = Vector3.Distance(origin, world.LocalWizard.transform.position);
            result.snapshots = (int)room.ReceivedSnapshots;
            result.relayConnected = room.Manager != null && room.Manager.IsConnectedClient;
            // Pass needs a relay client connection, at least 45 received snapshots, movement over
            // 0.5, and no direct connection.
            result.pass = result.relayConnected && result.snapshots >= 45 && result.movement > .5f &&
                !room.DirectConnection;
            result.category = result.pass ? HarnessContract.Protocol45 : HarnessContract.Protocol45Fail;
            // The guest result is published before waiting for Done. Start writes the role's
            // result file again after cleanup.
            Write(HarnessContract.GuestResult, result);
            await Until(() => File.Exists(PathFor(HarnessContract.Done)),
                spec.watchSource ? 600 : 40);
        }

        private void Signal(string name)
        {
            // An existing signal file is left as it is, so repeated calls from tick callbacks
            // write only once.
            if (File.Exists(PathFor(name))) return;
            File.WriteAllText(PathFor(name), HarnessContract.Signal);
        }

        private string PathFor(string name) => Path.Combine(spec.directory, name);

        /// <summary>
        /// The JSON is written to a temporary file and then moved into place, so a polling reader
        /// never sees a partly written file. File.Move throws if the target already exists, so each
        /// name can be written only once per directory.
        /// </summary>
        private void Write(string name, object value)
        {
            var path = PathFor(name);
            var temp = path + HarnessContract.TemporarySuffix;
            File.WriteAllText(temp, JsonUtility.ToJson(value, true));
            File.Move(temp, path);
        }

        /// <summary>
        /// The condition is checked before the deadline and before tick, so an already-true
        /// condition returns at once without calling tick. Polling uses real time every 30
        /// milliseconds and throws TimeoutException once the deadline passes.
        /// </summary>
        private static async Task Until(Func<bool> condition, float seconds, Action tick = null)
        {
            var deadline = Time.realtimeSinceStartup + seconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup >= deadline) throw new TimeoutException();
                tick?.Invoke();
                await Task.Delay(30);
            }
        }

        /// <summary>
        /// This returns -1 when the private field is not found. Unboxing to int throws if the field
        /// holds another type.
        /// </summary>
        private static int Generation(OnlineRoom value) =>
            (int)(typeof(OnlineRoom).GetField(
                HarnessContract.GenerationField,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(value) ?? -1);

        /// <summary>
        /// This returns null when the field is missing or does not hold an ISession.
        /// </summary>
        private static ISession SessionOf(OnlineRoom value) =>
            typeof(OnlineRoom).GetField(
                HarnessContract.SessionField,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(value) as
                ISession;

        /// <summary>
        /// Unlike Until, this never throws. It calls tick about every 20 milliseconds until the
        /// real-time span ends.
        /// </summary>
        private static async Task Observe(float seconds, Action tick)
        {
            var end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                tick();
                await Task.Delay(20);
            }
        }

        private static async Task Bounded(Task task, int seconds)
        {
            // On timeout the task keeps running and TimeoutException is thrown. Otherwise awaiting
            // the task again passes on its own exception.
            if (await Task.WhenAny(task, Task.Delay(seconds * 1000)) != task) throw new TimeoutException();
            await task;
        }
    }
}
