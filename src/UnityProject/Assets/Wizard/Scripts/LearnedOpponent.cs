/*
 * Runs a trained policy network in the second seat of a local duel, encoding the world into
 * observations and turning the network's outputs into the same network input frames a remote
 * player would send. Launch code records a request, either from the command line or set
 * explicitly, and it counts only in the editor or for an admin. The courtyard then calls
 * TryAttach, which adds the component, checks hashed resources and the model interface, and runs a
 * first inference. Each fixed tick, FixedUpdate resets controls while gameplay is blocked;
 * otherwise it decides every DecisionPeriod ticks and applies the latest actions on every tick.
 * Observation, action and button buffers are shared by encoding, inference and control
 * application.
 */
namespace Torrinex
{
    using System;
    using System.Text;
    using Unity.InferenceEngine;
    using UnityEngine;

    /// <summary>
    /// Drives the second seat from a trained policy model through the
    /// player's movement, view and button controls.
    /// </summary>
    [DefaultExecutionOrder(-150)]
    public sealed class LearnedOpponent : MonoBehaviour
    {
        public const string DisplayName = "Learned agent";
        public const string ModelResource = "LearnedOpponent/MovingEmberFinish-6999858";
        /// <summary>
        /// Load compares each resource's text hash with its paired constant and throws on any
        /// difference, so an edited asset stops the attach.
        /// </summary>
        public const string ModelSha256 =
            "f8d065399ddb441a40a49650e92561f1eb5791dc3c6c13ace35092ab7a38337f";
        public const string CameraResource = "LearnedOpponent/training-camera-settings";
        public const string CameraSha256 =
            "e1c5e671bd8b5d06c1387bf88ddac2c6f57d51e76365368160f7e5688767954d";
        public const string TuningResource = "LearnedOpponent/training-freestyle-payload";
        public const string TuningSha256 =
            "69e99f7f293fa8e4e939fb64f59d0de412eebd30d1e9c37c5bc0855a38195423";
        /// <summary>
        /// Inference runs on fixed ticks 0, 3, 6 and so on; the ticks in between reapply the
        /// previous actions.
        /// </summary>
        public const int DecisionPeriod = 3;
        /// <summary>
        /// Being this close to the ember restarts the episode timer in FixedUpdate.
        /// </summary>
        public const float SuccessRadius = 3f;

        const string LaunchFlag = "--learned-opponent";
        /// <summary>
        /// Null means no explicit override, so Requested falls back to the command-line flag.
        /// </summary>
        static bool? requested;

        public Courtyard world;
        public WizardMotor motor;

        /// <summary>Developer or exported-runtime launch request.</summary>
        public static bool Requested {
            get {
                // Gating comes first, so neither an override nor the flag has any effect outside
                // the editor without admin access.
                if (!Allowed)
                    return false;
                return requested ??
                       Array.IndexOf(Environment.GetCommandLineArgs(), LaunchFlag) >= 0;
            }
            set { requested = value; }
        }

        /// <summary>The editor is always allowed; shipped copies require an admin session.</summary>
        public static bool Allowed { get { return Application.isEditor || PlayerAccess.IsAdmin; } }

        /// <summary>
        /// Clears the override when the runtime starts, so a play session does not inherit a value
        /// set in an earlier one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession() { requested = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void QuickLaunch()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stands aside when the goalmouth harness is also named, because that harness takes
            // the second seat itself.
            if (Array.IndexOf(args, LaunchFlag) < 0 ||
                Array.IndexOf(args, arena.Launch.GoalmouthOpponentCommand) >= 0)
                return;
            GameSession.SessionPlayers = SecondPlayerMode.Bot;
            // The policy was trained on the Freestyle scheme.
            GameSession.SessionScheme = ControlScheme.Freestyle;
            GameSession.PendingActivity = TrialChamber.DuelIndex;
            Debug.Log("[Wizard] learned opponent foot match launched");
        }

        /// <summary>True when this bootstrap owns the second seat's policy.</summary>
        public static bool ActiveIn(Courtyard world)
        {
            return world != null && world.Second != null &&
                   world.Second.GetComponent<LearnedOpponent>() != null;
        }

        /// <summary>
        /// For a bot seat, whether the policy is attached must agree with the
        /// launch request; other seats always match.
        /// </summary>
        public static bool Matches(Courtyard world, SecondPlayerMode players)
        {
            // Example: for a bot seat with Requested true but no component attached, this returns
            // false; human or other seats return true whatever is attached.
            return players != SecondPlayerMode.Bot ||
                   ActiveIn(world) == Requested;
        }

        public static bool TryAttach(Courtyard world, WizardMotor seat)
        {
            // The goalmouth check applies only in batch mode here, while QuickLaunch skips on that
            // switch in any mode.
            if (!Requested || (Application.isBatchMode &&
                Array.IndexOf(Environment.GetCommandLineArgs(), arena.Launch.GoalmouthOpponentCommand) >= 0))
                return false;
            // The network expects Freestyle tuning, so any other scheme leaves the seat without a
            // policy.
            if (!world.tuning.freestyle) {
                Debug.LogWarning(
                    "[Wizard] learned opponent unavailable while scheme is " +
                    Ruleset.SchemeOf(world.tuning) + "; teams reset to Freestyle");
                return false;
            }
            LearnedOpponent brain = seat.gameObject.AddComponent<LearnedOpponent>();
            try {
                brain.Initialize(world, seat);
                return true;
            } catch (Exception e) {
                Debug.LogWarning("[Wizard] learned opponent unavailable (" +
                    e.GetType().Name + ": " + e.Message
                    + "); this match remains unscored");
                // Tensors created before the failure are freed first, and DestroyImmediate removes
                // the component at once, so ActiveIn sees no policy on the seat in this same
                // frame.
                brain.Release();
                brain.enabled = false;
                DestroyImmediate(brain);
                return false;
            }
        }

        /// <summary>
        /// The seat is fixed at 1, which gives the 180-degree yaw in ResetControls and the flipped
        /// axes in CourtMove.
        /// </summary>
        public int Side { get { return 1; } }
        public int Decisions { get; private set; }
        public int Episodes { get; private set; }
        public int EpisodeTicks { get { return episodeTicks; } }
        public float LastDecisionMilliseconds { get; private set; }
        public float[] Observation { get { return observation; } }
        public float[] ContinuousActions { get { return actions; } }
        public bool[] ButtonStates { get { return buttons; } }
        public bool OpponentPresent { get { return false; } }
        public bool EmberDynamic { get { return true; } }

        /// <summary>
        /// Sized to match the 1x193 input tensor; Encode writes into it and Infer uploads it.
        /// </summary>
        readonly float[] observation = new float[193];
        /// <summary>
        /// Both buffers must match the output widths checked in Infer, which are 7 actions and 3
        /// buttons.
        /// </summary>
        readonly float[] actions = new float[7];
        readonly bool[] buttons = new bool[3];
        readonly CameraPreferences settings = new CameraPreferences();
        Worker worker;
        Tensor<float> input, masks;
        float yaw, pitch;
        /// <summary>
        /// blocked starts true so the first idle tick does not count an episode; the two WasDown
        /// flags detect rising edges.
        /// </summary>
        bool blocked = true, jumpWasDown, brakeWasDown;
        /// <summary>
        /// roundReset holds the last NetworkRoundReset value seen, so any change forces one idle
        /// tick.
        /// </summary>
        uint brakeSequence, roundReset;
        DoublePullGesture pullGesture;
        /// <summary>
        /// failures is shared by encoding and inference errors and only caps logging, so the first
        /// five failures in total are logged.
        /// </summary>
        int ticks, episodeTicks, failures;

        void Initialize(Courtyard owner, WizardMotor seat)
        {
            world = owner;
            motor = seat;
            JsonUtility.FromJsonOverwrite(Load(CameraResource, CameraSha256), settings);
            settings.Validate();
            ModelAsset asset = Resources.Load<ModelAsset>(ModelResource);
            if (asset == null)
                throw new InvalidOperationException("model is missing: " + ModelResource);
            Model model = ModelLoader.Load(asset);
            // The interface is checked by input names and count before a worker is built, so a
            // wrong model fails here rather than at the first tick.
            if (model.inputs.Count != 2 || model.inputs[0].name != FreestyleObservation.ModelInputName ||
                model.inputs[1].name != FreestyleObservation.MaskInputName)
                throw new InvalidOperationException("unexpected foot-match neural interface");

            worker = new Worker(model, BackendType.CPU);
            input = new Tensor<float>(new TensorShape(1, 193), true);
            // All six mask entries are 1, so the mask tensor is uploaded once and reused for every
            // inference.
            masks = new Tensor<float>(new TensorShape(1, 6),
                new[] { 1f,1f,1f,1f,1f,1f }, 0);
            // A first inference here validates the output shapes, and any exception reaches
            // TryAttach, which detaches the component.
            Infer();
            ReportTuning();
            // Example: with fixedDeltaTime 0.02 and a period of 3, 1/0.06 is about 16.7, which is
            // logged as 17 Hz.
            Debug.Log("[Wizard] learned opponent foot match active: " + 193 +
                " observation inputs, " + Mathf.RoundToInt(1f / (Time.fixedDeltaTime *
                DecisionPeriod)) + " Hz inference (CPU); Freestyle scheme, 5 points");
        }

        static string Load(string resource, string sha)
        {
            TextAsset asset = Resources.Load<TextAsset>(resource);
            if (asset == null)
                throw new InvalidOperationException("required asset is missing: " + resource);
            if (GameConfiguration.Hash(asset.text) != sha)
                throw new InvalidOperationException("asset hash mismatch: " + resource);
            return asset.text;
        }

        void ReportTuning()
        {
            try {
                // Compares the shipped training tuning with the live tuning; any failure only logs
                // a warning and never blocks the attach.
                float[] trained = GameConfiguration.Parse(Load(TuningResource,
                    TuningSha256)).values;
                float[] current = GameConfiguration.Parse(GameConfiguration.Capture(
                    world.tuning, null)).values;
                ConfigurationField[] fields = GameConfiguration.Schema.fields;
                StringBuilder diff = new StringBuilder();
                int changes = 0;
                // Only the common prefix is compared. Example: trained 0.5 and current 0.75 append
                // " name=0.75 (trained 0.5)" and add one to changes.
                for (int i = 0; i < Math.Min(trained.Length, current.Length); i++) {
                    if (Mathf.Approximately(trained[i], current[i]))
                        continue;
                    changes++;
                    diff.Append(' ').Append(fields[i].name).Append('=')
                        .Append(current[i])
                        .Append(" (trained ").Append(trained[i]).Append(')');
                }
                Debug.Log("[Wizard] training tuning: " + changes + " value(s) differ in v" +
                    world.ConfigurationVersion + " over " +
                    Math.Min(trained.Length, current.Length) + " declared values;" +
                    diff);
            } catch (Exception e) {
                Debug.LogWarning("[Wizard] training tuning comparison unavailable: " +
                    e.Message);
            }
        }

        void Start()
        {
            // Network binding makes the motor take the frames injected by ApplyControls, and the
            // disabled view lets ApplyControls place the camera itself.
            motor.input.binding = InputBinding.Network;
            ((Behaviour)motor.view).enabled = false;
            ResetControls();
        }

        void ResetControls()
        {
            Array.Clear(actions, 0, actions.Length);
            Array.Clear(buttons, 0, buttons.Length);
            jumpWasDown = brakeWasDown = false;
            brakeSequence = 0;
            pullGesture = default;
            motor.input.ClearPullGesture();
            // Because Infer zeroes the camera channels, yaw and pitch stay at these values during
            // play.
            yaw = Side == 0 ? 0f : 180f;
            pitch = 17f;
            // With ticks at 0, the first tick after unblocking runs a decision straight away.
            ticks = episodeTicks = 0;
        }

        bool GameplayBlocked()
        {
            TrialChamber chamber = world.Trials;
            if (chamber == null || !chamber.Duel || world.Networked)
                return true;
            if (GameMenu.AccountRequired || chamber.PresentationBusy ||
                chamber.KickoffActive)
                return true;
            if (world.Menu != null && world.Menu.BlocksGameplay)
                return true;
            // && binds tighter than ||, so a missing Input still honours an open training prompt.
            return world.Input != null && world.Input.Paused ||
                motor.input.TrainingPromptOpen;
        }

        void FixedUpdate()
        {
            if (worker == null || world == null)
                return;
            bool idle = GameplayBlocked();
            // A round reset seen on the network counter forces one idle tick, which clears
            // controls and counts an episode.
            if (world.Trials != null && world.Trials.NetworkRoundReset != roundReset) {
                roundReset = world.Trials.NetworkRoundReset;
                idle = true;
            }
            if (idle) {
                // An episode is counted only on the change from active to blocked, not on every
                // blocked tick.
                if (!blocked)
                    Episodes++;
                blocked = true;
                ResetControls();
                ApplyControls();
                return;
            }
            blocked = false;
            // Reaching the ember restarts the timer. Otherwise 12 seconds without contact, which
            // is 600 ticks at 0.02 s, ends an episode.
            if ((Vector3.Distance(motor.transform.position, world.Ember.Body.position)) <= SuccessRadius)
                episodeTicks = 0;
            else if (episodeTicks >= Mathf.RoundToInt(
                12f / Time.fixedDeltaTime)) {
                episodeTicks = 0;
                Episodes++;
            }
            if (ticks % DecisionPeriod == 0)
                Decide();
            ApplyControls();
            ticks++;
            episodeTicks++;
        }

        void Decide()
        {
            // Encode reads the previous actions and buttons as part of the observation, so they
            // must still hold the last decision here.
            if (!FreestyleObservation.Encode(world, Side, OpponentPresent, EmberDynamic,
                episodeTicks, actions, buttons, observation)) {
                if (failures++ < 5)
                    Debug.LogWarning("[Wizard] learned opponent observation unavailable");
                // Clearing the actions makes the seat idle until a later decision succeeds.
                Array.Clear(actions, 0, actions.Length);
                Array.Clear(buttons, 0, buttons.Length);
                return;
            }
            float started = Time.realtimeSinceStartup;
            try {
                Infer();
            } catch (Exception e) {
                if (failures++ < 5)
                    Debug.LogError("[Wizard] learned opponent inference aborted its turn: " + e.Message);
                Array.Clear(actions, 0, actions.Length);
                Array.Clear(buttons, 0, buttons.Length);
                return;
            }
            // Times only the inference, not the encoding; both counters change only on success.
            LastDecisionMilliseconds = (Time.realtimeSinceStartup - started) * 1000f;
            Decisions++;
        }

        void Infer()
        {
            input.Upload(observation);
            worker.SetInput(FreestyleObservation.ModelInputName, input);
            worker.SetInput(FreestyleObservation.MaskInputName, masks);
            // PeekOutput returns tensors owned by the worker, so they are not disposed here.
            worker.Schedule();
            Tensor<float> actionOutput = worker.PeekOutput(FreestyleObservation.ModelActionOutputName) as Tensor<float>;
            Tensor<int> discreteOutput = worker.PeekOutput(FreestyleObservation.ModelDiscreteOutputName) as Tensor<int>;
            if (actionOutput == null || discreteOutput == null ||
                actionOutput.shape[1] != 7 ||
                discreteOutput.shape[1] != 3)
                throw new InvalidOperationException(
                    "policy output identity does not match the trained H-tanh action vector");
            // Finish the scheduled work before reading the outputs.
            actionOutput.CompleteAllPendingOperations();
            discreteOutput.CompleteAllPendingOperations();
            for (int i = 0; i < actions.Length; i++)
                actions[i] = Mathf.Clamp(actionOutput[0, i], -1f, 1f);
            for (int branch = 0; branch < buttons.Length; branch++)
                buttons[branch] = discreteOutput[0, branch] != 0;
            // Pull, brake and camera channels and the third button stay
            // unused at play time.
            actions[5] = 0f;
            actions[6] = 0f;
            actions[4] = 0f;
            actions[3] = 0f;
            buttons[2] = false;
        }

        void ApplyControls()
        {
            float dt = Time.fixedDeltaTime;
            Ember ball = world.Ember;
            bool heldEmber = Side == 0 ? ball.Held : ball.Casters[0].Held;
            // Mathf.Repeat wraps the angle, so 350 plus 20 gives 10.
            yaw = Mathf.Repeat(yaw + actions[5] *
                settings.stickSensitivity * dt, 360f);
            pitch = Mathf.Clamp(pitch - actions[6] *
                (heldEmber && ball.tuning.releaseHeightAim ?
                    settings.emberHeightStickSensitivity :
                    settings.stickVerticalSensitivity) * dt, -55f,
                65f);
            Quaternion view = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 direction = view * Vector3.forward;
            // The camera sits settings.distance behind the motor along the view direction and
            // settings.height above it.
            Vector3 origin = motor.transform.position + Vector3.up * settings.height -
                direction * settings.distance;
            motor.view.transform.SetPositionAndRotation(origin, view);

            float pull = Mathf.Max(0f, actions[3]);
            float stop = Mathf.Max(0f, actions[4]);
            bool pullStarted = pullGesture.Sample(pull, Time.fixedTimeAsDouble,
                0.28);
            // The counter rises once for each press above 0.1, so the frame carries a count of
            // presses instead of a held level.
            if (stop > 0.1f && !brakeWasDown)
                brakeSequence++;
            brakeWasDown = stop > 0.1f;
            NetworkInputFrame frame = new NetworkInputFrame {
                move = CourtMove(),
                flight = new Vector2(
                    PersonalControls.Response(actions[0],
                        settings.controls.aerialSensitivity),
                    PersonalControls.Response(actions[1],
                        settings.controls.aerialSensitivity)),
                roll = PersonalControls.Response(actions[2],
                    settings.controls.rollSensitivity),
                pull = pull, stop = stop, brakes = (int)brakeSequence,
                yaw = yaw, view = view, elevation = -pitch,
                aimOrigin = origin, aimDirection = direction,
                buttons = (buttons[0] ? NetworkButtons.Jump : 0) |
                    (buttons[1] ? NetworkButtons.Cast : 0) |
                    (buttons[2] ? NetworkButtons.TackleHeld : 0)
            };
            // With the pull, brake and camera channels zeroed in Infer, this frame carries only
            // movement, flight, roll and the jump and cast buttons.
            motor.input.ApplySimulationInput(frame, false, pullStarted, true);
            // Queue the jump on its rising edge after the fixed-tick input.
            if (buttons[0] && !jumpWasDown)
                motor.QueuePredictedJump();
            jumpWasDown = buttons[0];
        }

        Vector2 CourtMove()
        {
            // Rotating by the seat's facing flips both axes for Side 1, so a stick of (0.5, 1)
            // becomes (-0.5, -1) before it is expressed in the camera's movement frame.
            Vector3 world = Quaternion.Euler(0f, Side == 0 ? 0f : 180f,
                0f) * new Vector3(actions[0], 0f,
                actions[1]);
            Vector3 local = Quaternion.Inverse(Quaternion.LookRotation(motor.view.MovementForward)) * world;
            // Keeps diagonal input at unit length, so (1, 1) becomes about (0.707, 0.707).
            return Vector2.ClampMagnitude(new Vector2(local.x, local.z), 1f);
        }

        void Release()
        {
            // Null-conditional calls and nulling each field make a second call harmless, which
            // matters because both the failed attach and OnDestroy call this.
            worker?.Dispose();
            worker = null;
            input?.Dispose();
            input = null;
            masks?.Dispose();
            masks = null;
        }

        void OnDestroy() { Release(); }
    }

    /// <summary>
    /// Two pulls on the analog pull channel in quick succession: Sample
    /// reports a pull that starts within the window after the previous one.
    /// </summary>
    public struct DoublePullGesture
    {
        bool down;
        double lastStart;

        public bool Sample(float pull, double now, double window)
        {
            // The analog pull counts as pressed above 0.5, and only its rising edge is considered.
            bool pressed = pull > 0.5f;
            bool started = pressed && !down;
            down = pressed;
            if (!started) return false;
            bool twice = lastStart > 0.0 && now - lastStart <= window;
            // A lastStart of 0 marks no pending first pull. After a double, it resets so a third
            // pull starts a new pair. Example: with window 0.28, starts at 1.00 and 1.20 return
            // true, while starts at 1.00 and 1.40 return false and keep 1.40.
            lastStart = twice ? 0.0 : now;
            return twice;
        }
    }
}

namespace Torrinex.arena
{
    // Launch switches of the arena harnesses that take the second seat themselves.
    public static class Launch
    {
        /// <summary>
        /// When present, QuickLaunch does not configure a learned-opponent match, and in batch mode
        /// TryAttach declines.
        /// </summary>
        public const string GoalmouthOpponentCommand = "--goalmouth-opponent";
    }
}
