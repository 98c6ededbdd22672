using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// The world: one per scene. It holds what the scene held (the seats and their wizards,
    /// the embers, the shared materials, the tuning) and the court components beside it, and
    /// hands the session's choices on to them. The rules live in TrialChamber; the menu in GameMenu.
    public partial class Courtyard : MonoBehaviour
    {
        public const string DisplayName = "Courtyard";

        // Trial-replay schemes, named in trial version histories.
        public const string Scheme = "stakes";
        public const string LanternScheme = "freestyle";
        public const string WardScheme = "impulse";
        public const string ReliquaryScheme = "hearth";
        public const string DuelScheme = "purist";
        public const string BellfindersScheme = "intercept";
        public const string RetrieverScheme = "classic";

        // How many actioners the loading soundscape plays with.
        public const int LoadActioners = 4;

        public enum OnlinePhase { Context, Searching, Room }

        // ---- the scene's assets ----
        public MagicTuning TuningSource;
        public MagicTuning tuning;
        public Material stone, stoneLight, ground, water, moss, emberMaterial;
        public Material[] trim, cloth;
        public GameObject DistantTowers;

        // ---- components ----
        public TrialChamber Trials { get; private set; }
        public GameMenu Menu { get; private set; }
        public CourtCraft Craft { get; private set; }
        public GoalReplay GoalReplays { get; private set; }
        public Behaviour Course, GripLesson, Indicators;
        public PhysicsLabPage physicsLab => physicsPage ??= new PhysicsLabPage(this);
        PhysicsLabPage physicsPage;
        public readonly GravityGlide whiteGravityGlide = new GravityGlide();
        public CourtMood Mood => mood ??= new CourtMood(this);
        CourtMood mood;
        // What carries heat in the yard: every ember in play.
        public IEnumerable<HeatTarget> Targets
        {
            get { for (int i = 0; i < SimulationEmberCount; i++) if (SimulationEmber(i) != null) yield return new HeatTarget(SimulationEmber(i)); }
        }
        public WizardProgress Progress { get; private set; }
        public TrialCoach Coach { get; private set; }
        public PhysicsLab Physics { get; private set; }
        public DayLook DayLook { get; private set; }

        // ---- bodies ----
        public WizardMotor[] Wizards { get; private set; } = new WizardMotor[0];
        public int Seats => Wizards.Length;
        public WizardMotor Seat(int seat) => seat >= 0 && seat < Wizards.Length ? Wizards[seat] : null;
        public WizardMotor Wizard => Seat(0);
        public WizardMotor Second => Seat(1);
        public int LocalSeat { get; set; }
        public WizardMotor LocalWizard => Seat(LocalSeat) ?? Wizard;
        public int SeatOf(WizardMotor wizard) => wizard == null ? -1 : Array.IndexOf(Wizards, wizard);
        public int TeamOf(WizardMotor wizard) { int seat = SeatOf(wizard); return seat < 0 ? -1 : Teams.TeamOf(seat); }

        public Ember Ember { get; private set; }
        readonly List<Ember> personalEmbers = new List<Ember>();
        public bool PersonalCommons { get; private set; }
        public int SimulationEmberCount => PersonalCommons ? personalEmbers.Count : 1;
        public Ember SimulationEmber(int index) => PersonalCommons ? personalEmbers[index] : Ember;
        public Ember LocalEmber => PersonalCommons && LocalWizard != null && LocalWizard.ember != null ? LocalWizard.ember : Ember;

        // ---- input ----
        public WizardInput Input => Wizard != null ? Wizard.input : null;
        public WizardInput LocalInput => LocalWizard != null ? LocalWizard.input : null;
        const string AimSensitivityKey = "Torrinex.ControllerAimSensitivity";
        public float ControllerAimSensitivity
        {
            get => PlayerPrefs.GetFloat(AimSensitivityKey, 1f);
            set { PlayerPrefs.SetFloat(AimSensitivityKey, Mathf.Clamp(value, 0.5f, 5f)); PlayerPrefs.Save(); }
        }

        // ---- configuration: the release published for the scheme in play ----
        ConfigurationRelease Release => GameConfiguration.CurrentFor(Ruleset.SchemeOf(tuning));
        public string PublishedPhysics => Release.payload;
        public CameraFollowPreferences PublishedCameraFollow =>
            string.IsNullOrEmpty(PublishedPhysics) ? null : GameConfiguration.ReadCameraFollow(PublishedPhysics);
        public int ConfigurationVersion => Release.version;
        public string ConfigurationHash => Release.version == 0 ? PlayerCloudSettings.Guest : Release.sha256;

        // ---- modes: this world in an online room, and a replica of the host's ----
        public bool Networked => OnlineRoom.Active && OnlineRoom.Instance != null && OnlineRoom.Instance.World == this;
        public bool NetworkReplica => Networked && !OnlineRoom.Instance.IsHost;
        public SecondPlayerMode SecondPlayer { get; private set; }
        public bool SplitScreen => SecondPlayer == SecondPlayerMode.Gamepad && !Networked;
        public bool TeamMatch => Teams.IsTeamMatch(Seats, FieldMaskFromSimulation());
        public bool TutorialActive
        {
            get
            {
                var onboarding = GetComponent<Onboarding>();
                var steps = GetComponent<FirstSteps>();
                return onboarding != null && onboarding.Active || steps != null && steps.Active;
            }
        }

        // The seats whose wizards take part in the simulation (not parked).
        public int FieldMaskFromSimulation()
        {
            int mask = 0;
            for (int seat = 0; seat < Wizards.Length; seat++)
                if (Wizards[seat] != null && !Wizards[seat].Parked) mask |= Teams.Bit(seat);
            return mask;
        }

        // ---- time of day ----
        public static TimeOfDay TimeOfDayInForce { get; private set; } = TimesOfDay.Selected;
        public bool Day => TimeOfDayInForce != TimeOfDay.Night;
        public void SetTimeOfDay(TimeOfDay time) { TimesOfDay.Selected = time; RefreshTimeOfDay(); }
        public void SetDay(bool day) => SetTimeOfDay(day ? TimeOfDay.Day : TimeOfDay.Night);
        public void RefreshTimeOfDay() { TimeOfDayInForce = TimesOfDay.Selected; ApplyTimeOfDay(); }
        /// <summary>Shows a time of day without changing the one the player chose (the render worker's replay).</summary>
        public void ApplyTimeOfDay(TimeOfDay time) { TimeOfDayInForce = time; ApplyTimeOfDay(); }
        public void ApplyTimeOfDay()
        {
            DayLook = TimesOfDay.Look(TimeOfDayInForce);
            TimesOfDay.Apply(DayLook, sun, RenderSettings.skybox, null);
        }
        Light sun;

        // ---- start-up ----
        static bool Wanted
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                // The protection probe runs without a world; the collection probe wants the standalone
                // wardrobe scene and refuses a Courtyard.
                return !args.Contains("--torrinex-protection-probe") && !CollectionDeliveryProbe.Requested;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!Wanted) return;
            Create();
        }

        public static Courtyard Create() => new GameObject(DisplayName).AddComponent<Courtyard>();

        void Awake()
        {
            TuningSource = TuningSource != null ? TuningSource : ScriptableObject.CreateInstance<MagicTuning>();
            tuning = Instantiate(TuningSource);
            ApplySchemeDefaults(tuning, GameSession.SessionScheme ?? Ruleset.Selected);
            if (!string.IsNullOrEmpty(PublishedPhysics))
            {
                try { GameConfiguration.Apply(tuning, PublishedPhysics); }
                catch (System.IO.IOException e) { Debug.LogWarning("[Courtyard] published physics not applied: " + e.Message); }
            }
            Progress = new WizardProgress(this);
            Coach = new TrialCoach(this);
            Physics = new PhysicsLab(this);
            Progress.RestoreEarnedStats();
            SecondPlayer = GameSession.SessionPlayers;
            BuildMaterials();
            sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.SetParent(transform, false);
            RefreshTimeOfDay();

            Craft = gameObject.AddComponent<CourtCraft>();
            Craft.world = this;
            Ember = BuildEmber("Ember", null);
            // Online rooms bring their seat count and this machine's seat; offline play seats up to 3v3.
            bool online = SecondPlayer == SecondPlayerMode.Remote;
            BuildSeats(online ? Mathf.Clamp(GameSession.SessionSeats, 2, 12) : Teams.MaxSeats);
            LocalSeat = online ? Mathf.Clamp(GameSession.SessionSeat, 0, Seats - 1) : 0;

            Trials = gameObject.AddComponent<TrialChamber>();
            Trials.world = this;
            Trials.Presentation = gameObject.AddComponent<TrialPresentation>();
            foreach (WizardMotor w in Wizards) w.input.trialChamber = Trials;
            GoalReplays = gameObject.AddComponent<GoalReplay>();
            GoalReplays.world = this;
            gameObject.AddComponent<MatchExperience>().world = this;
            gameObject.AddComponent<CourtGoals>().world = this;
            gameObject.AddComponent<CourtFeedback>().world = this;
            gameObject.AddComponent<CourtImpact>().world = this;
            gameObject.AddComponent<CourtFlourishes>();
            gameObject.AddComponent<CourtAtmosphere>();
            gameObject.AddComponent<CourtAudio>().world = this;
            gameObject.AddComponent<Onboarding>().world = this;
            gameObject.AddComponent<FirstSteps>().world = this;
            gameObject.AddComponent<EmberActionHints>().world = this;
            gameObject.AddComponent<ImpulseFlourish>().world = this;
            gameObject.AddComponent<HitboxOverlay>().world = this;
            gameObject.AddComponent<TuningInbox>().world = this;
            gameObject.AddComponent<PlayerNameTags>().world = this;
            foreach (WizardMotor w in Wizards) w.gameObject.AddComponent<TacklePresentation>().motor = w;
            Hud<LiveMatchStatsHud>("Live match stats").Initialize(this);
            Hud<InputOverlayHud>("Input overlay").Initialize(this);
            gameObject.AddComponent<CourtyardHud>().world = this;
            Hud<SkyRingWindow>("Sky rings").Build(this);

            Menu = new GameObject("Menu").AddComponent<GameMenu>();
            Menu.transform.SetParent(transform, false);
            Menu.Initialize(this);
        }

        T Hud<T>(string name) where T : Component
        {
            var host = new GameObject(name);
            host.transform.SetParent(transform, false);
            return host.AddComponent<T>();
        }

        void BuildMaterials()
        {
            Material Mat(string name, Color color)
            {
                var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
                material.SetColor("_BaseColor", color);
                material.SetFloat("_Smoothness", 0.1f);
                return material;
            }
            stone = Mat("Stone", new Color(0.46f, 0.45f, 0.42f));
            stoneLight = Mat("Stone light", new Color(0.72f, 0.70f, 0.64f));
            ground = Mat("Ground", new Color(0.33f, 0.42f, 0.24f));
            water = Mat("Water", new Color(0.25f, 0.55f, 0.75f, 0.8f));
            moss = Mat("Moss", new Color(0.28f, 0.40f, 0.20f));
            emberMaterial = Mat("Ember", new Color(1f, 0.55f, 0.15f));
            emberMaterial.EnableKeyword("_EMISSION");
            emberMaterial.SetColor("_EmissionColor", new Color(1f, 0.45f, 0.1f) * 2f);
            trim = new[] { Mat("Trim blue", Teams.TeamColor(0)), Mat("Trim red", Teams.TeamColor(1)) };
            cloth = new[] { Mat("Cloth blue", Teams.TeamColor(0) * 0.8f), Mat("Cloth red", Teams.TeamColor(1) * 0.8f) };
        }

        Ember BuildEmber(string name, WizardMotor carrier)
        {
            var go = new GameObject(name);
            var look = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            look.name = EmberArt.ChildName;
            DestroyImmediate(look.GetComponent<Collider>());
            look.GetComponent<Renderer>().sharedMaterial = emberMaterial;
            look.transform.SetParent(go.transform, false);
            var ember = go.AddComponent<Ember>();
            ember.world = this;
            ember.tuning = tuning;
            ember.wizard = carrier;
            return ember;
        }

        void BuildSeats(int seats)
        {
            Wizards = new WizardMotor[seats];
            for (int seat = 0; seat < seats; seat++) Wizards[seat] = BuildWizard(seat, seat == 0 ? "Wizard" : "Wizard " + (seat + 1));
            Ember.wizard = Wizard;
            Ember.input = Wizard.input;
        }

        WizardMotor BuildWizard(int seat, string name)
        {
            var go = new GameObject(name);
            var input = go.AddComponent<WizardInput>();
            input.binding = seat == 0 ? InputBinding.PlayerOne : InputBinding.Synthetic;
            var motor = go.AddComponent<WizardMotor>();
            motor.world = this;
            motor.tuning = tuning;
            motor.input = input;
            motor.ember = Ember;
            motor.appearance = go.AddComponent<WizardAppearance>();

            var eye = new GameObject(name + " camera");
            var camera = eye.AddComponent<Camera>();
            camera.fieldOfView = 60f;
            camera.enabled = seat == 0;
            motor.view = eye.AddComponent<OrbitCamera>();
            motor.view.target = motor;
            motor.view.emberTarget = Ember != null ? Ember.transform : null;
            if (seat == 0) eye.AddComponent<AudioListener>();
            motor.ResetTo(TrialChamber.Origin + new Vector3(Teams.SpawnX(seat, Mathf.Max(1, Seats / 2)), 0.2f, Teams.TeamOf(seat) == 0 ? -6f : 6f));
            return motor;
        }

        void Start()
        {
            ApplySecondPlayer();
        }

        void Update()
        {
            Progress.Tick(Time.deltaTime);
            // The learned opponent is for admins, whose role is confirmed after the world boots: once it is,
            // a duel whose bot seat disagrees with the request is launched again (once a session).
            if (!Networked && Trials.Duel && !learnedRelaunched && !LearnedOpponent.Matches(this, SecondPlayer))
            {
                learnedRelaunched = true;
                GameSession.Launch(this, TrialChamber.DuelIndex, LearnedOpponent.Requested ? ControlScheme.Freestyle : Ruleset.SchemeOf(tuning), SecondPlayer);
            }
        }
        static bool learnedRelaunched;

        // The second seat follows the session: a sparring bot (or the learned one), a local gamepad
        // on a split screen, or a remote player whom the online room seats.
        void ApplySecondPlayer()
        {
            for (int seat = 1; seat < Wizards.Length; seat++)
            {
                WizardMotor motor = Wizards[seat];
                if (SecondPlayer == SecondPlayerMode.Gamepad && seat == 1)
                {
                    motor.input.binding = InputBinding.PlayerTwo;
                    Camera one = Wizard.view.GetComponent<Camera>(), two = motor.view.GetComponent<Camera>();
                    one.rect = new Rect(0f, 0f, 0.5f, 1f);
                    two.rect = new Rect(0.5f, 0f, 0.5f, 1f);
                    two.enabled = true;
                    continue;
                }
                if (SecondPlayer == SecondPlayerMode.Remote) { motor.input.binding = InputBinding.Network; continue; }
                // Two local players duel alone: the seats beyond theirs stay empty.
                if (SecondPlayer == SecondPlayerMode.Off || SecondPlayer == SecondPlayerMode.Gamepad) { motor.Park(Trials.ParkSpot(seat)); continue; }
                if (seat == 1 && LearnedOpponent.Requested && LearnedOpponent.TryAttach(this, motor)) continue;
                var bot = motor.gameObject.AddComponent<WizardBot>();
                bot.world = this;
                bot.motor = motor;
                bot.input = motor.input;
                bot.Configure(GameSession.SessionDifficulty ?? SparringOpponents.Selected);
            }
            LocalBotTeams.Apply(this);
        }

        // ---- schemes ----
        public static void ApplySchemeDefaults(MagicTuning tuning, ControlScheme scheme)
        {
            if (scheme == ControlScheme.Auto) scheme = Ruleset.DefaultScheme;
            else if (scheme == ControlScheme.Cycle) scheme = Ruleset.NextInRotation();
            tuning.stakes = scheme == ControlScheme.Stakes;
            tuning.freestyle = scheme == ControlScheme.Freestyle;
            tuning.impulse = scheme == ControlScheme.Impulse;
            tuning.hearth = scheme == ControlScheme.Hearth;
            tuning.intercept = scheme == ControlScheme.Intercept;
            tuning.purist = scheme == ControlScheme.Classic;
            tuning.rulesetName = scheme.ToString();
        }

        // Online rooms give each seat its own ember in the commons; matches share one.
        public void ConfigureCommonsEmbers(bool personal)
        {
            if (personal == PersonalCommons && (!personal || personalEmbers.Count == Wizards.Length)) return;
            foreach (Ember e in personalEmbers) if (e != null && e != Ember) Destroy(e.gameObject);
            personalEmbers.Clear();
            PersonalCommons = personal;
            for (int seat = 0; seat < Wizards.Length; seat++)
            {
                Ember own = personal ? (seat == 0 ? Ember : BuildEmber("Ember " + (seat + 1), Wizards[seat])) : Ember;
                if (personal) personalEmbers.Add(own);
                own.wizard = Wizards[seat];
                own.input = Wizards[seat].input;
                Wizards[seat].ember = own;
                if (seat == LocalSeat) Wizards[seat].view.emberTarget = own.transform;
            }
            Ember.wizard = personal ? Wizards[0] : Wizard;
        }

        // A wizard outside the seats, for the practice yard's scripted partner.
        public WizardMotor CreateTutorialPartner(Vector3 position)
        {
            WizardMotor motor = BuildWizard(Wizards.Length, "Yard partner");
            motor.input.binding = InputBinding.Synthetic;
            motor.view.GetComponent<Camera>().enabled = false;
            motor.ResetTo(position);
            return motor;
        }

        // Leaves the tutorial flow for ordinary local play on the court.
        public void BeginLocalPlay(string story)
        {
            if (!string.IsNullOrEmpty(story)) Ember.Report(story);
            Menu.Close();
            Trials.Choose(TrialChamber.DuelIndex, true);
        }

        public event Action PartyCodeChanged, BoardPillarsChanged;
        public void NotifyPartyCodeChanged() => PartyCodeChanged?.Invoke();
        public void BoardPillarRefresh() => BoardPillarsChanged?.Invoke();

        void OnDestroy()
        {
            foreach (WizardMotor w in Wizards)
                if (w != null) { if (w.view != null) Destroy(w.view.gameObject); Destroy(w.gameObject); }
            foreach (Ember e in personalEmbers) if (e != null) Destroy(e.gameObject);
            if (Ember != null) Destroy(Ember.gameObject);
        }
    }
}
