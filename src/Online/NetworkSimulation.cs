using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The online match, tick by tick (45 Hz, the protocol's rate). The host runs the authoritative
    /// world: each tick it applies its own input, each remote seat's next queued input and the bots',
    /// steps physics and records the snapshot the room sends. A guest predicts its own wizard from its
    /// input and, on each host snapshot, takes the host's world and replays the inputs the host has
    /// not yet applied. A watcher only follows the snapshots.
    /// </summary>
    public sealed class NetworkSimulation : MonoBehaviour
    {
        public const float TickSeconds = 1f / 45f;
        const int MaxSeats = 12;
        const int History = 256;
        const int MaxReplay = 8;

        public static NetworkSimulation Instance { get; private set; }
        /// <summary>True while a guest re-runs its unacknowledged inputs over a host snapshot.</summary>
        public static bool Replaying { get; private set; }
        /// <summary>The match clock of the simulation (the frame clock when no online match runs).</summary>
        public static float Now => Instance != null ? Instance.clock : Time.time;

        OnlineRoom room;
        Courtyard world;
        bool watching;
        bool stopped;
        SimulationMode previousMode;
        float accumulator;
        float clock;

        NetworkWorldState latestWorld;
        NetworkWorldStateExtra latestThree, latestSeventeen;
        NetworkAdditionalSeats latestAdditional;
        PersonalEmberBatch latestPersonal;
        readonly NetworkInputFrame[] applied = new NetworkInputFrame[MaxSeats];
        readonly NetworkInputFrame[] localHistory = new NetworkInputFrame[History];
        readonly Vector3[] renderFrom = new Vector3[MaxSeats + 1];
        readonly Vector3[] renderTo = new Vector3[MaxSeats + 1];

        public uint LocalTick { get; private set; }
        public uint LastAppliedSnapshot { get; private set; }
        /// <summary>Milliseconds since the oldest input the host has not yet applied was taken (guest).</summary>
        public double PredictedInputAge { get; private set; }
        public NetworkWorldState Latest => latestWorld;
        public PersonalEmberBatch LatestPersonal => latestPersonal;

        public NetworkWorldStateExtra LatestExtra(int pair) =>
            pair == 1 ? latestThree : pair == 2 ? latestSeventeen : latestAdditional.Get(pair);

        public NetworkInputFrame Applied(int seat) => seat >= 0 && seat < MaxSeats ? applied[seat] : default;

        public void Initialize(OnlineRoom room, bool watching)
        {
            this.room = room;
            this.watching = watching;
            world = GetComponent<Courtyard>();
            Instance = this;
            previousMode = Physics.simulationMode;
            Physics.simulationMode = SimulationMode.Script;
            clock = Time.time;
            accumulator = 0f;
            LocalTick = 0u;
            LastAppliedSnapshot = 0u;
        }

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            Replaying = false;
            if (Instance == this) Instance = null;
            Physics.simulationMode = previousMode == SimulationMode.Script ? SimulationMode.FixedUpdate : previousMode;
        }

        void OnDestroy() => Stop();

        /// <summary>A motor the online match drives (its physics steps here, not in FixedUpdate).</summary>
        public static bool Manages(WizardMotor motor)
        {
            var simulation = Instance;
            if (simulation == null || simulation.stopped || motor == null || simulation.world == null) return false;
            foreach (WizardMotor seated in simulation.world.Wizards)
                if (seated == motor) return true;
            return false;
        }

        /// <summary>Where a simulated body is drawn: between its last two ticks, so 45 Hz reads smooth.</summary>
        public static Vector3 RenderPosition(Transform body)
        {
            var simulation = Instance;
            if (body == null) return Vector3.zero;
            if (simulation == null || simulation.stopped || simulation.world == null) return body.position;
            int index = simulation.BodyIndex(body);
            if (index < 0) return body.position;
            float t = Mathf.Clamp01(simulation.accumulator / TickSeconds);
            return Vector3.Lerp(simulation.renderFrom[index], simulation.renderTo[index], t);
        }

        int BodyIndex(Transform body)
        {
            if (world.Ember != null && body == world.Ember.transform) return MaxSeats;
            for (int seat = 0; seat < world.Seats && seat < MaxSeats; seat++)
                if (world.Wizards[seat].transform == body) return seat;
            return -1;
        }

        /// <summary>Every seat's state (and last applied input) spread from one snapshot's parts.</summary>
        public static void Unpack(NetworkWorldState state, NetworkWorldStateExtra first, NetworkWorldStateExtra second,
            NetworkMotorState[] motors, NetworkInputFrame[] inputs, NetworkAdditionalSeats additional)
        {
            void Put(int seat, NetworkMotorState motor)
            {
                if (motors != null && seat < motors.Length) motors[seat] = motor;
            }
            Put(0, state.host);
            Put(1, state.guest);
            Put(2, first.third);
            Put(3, first.fourth);
            Put(4, second.third);
            Put(5, second.fourth);
            for (int pair = 3; pair <= 5; pair++)
            {
                NetworkWorldStateExtra extra = additional.Get(pair);
                Put(2 * pair, extra.third);
                Put(2 * pair + 1, extra.fourth);
            }
            if (inputs != null && inputs.Length > 0) inputs[0].sequence = state.acknowledgedInput;
        }

        void Update()
        {
            if (stopped || room == null || world == null) return;
            accumulator += Time.deltaTime;
            int steps = 0;
            while (accumulator >= TickSeconds && steps < 5)
            {
                accumulator -= TickSeconds;
                steps++;
                Tick();
            }
            if (accumulator > TickSeconds) accumulator = 0f;
            if (!room.IsHost && !watching) PredictedInputAge = UnacknowledgedAge();
        }

        void Tick()
        {
            for (int i = 0; i <= MaxSeats; i++) renderFrom[i] = renderTo[i];
            clock += TickSeconds;
            if (watching)
            {
                Physics.Simulate(TickSeconds);
                RecordRender();
                return;
            }
            LocalTick++;
            int local = room.LocalSeat;
            // The local wizard (and a host's bots) run on their own live input; the frame is kept
            // for the host, for replay and for the snapshot's acknowledgement.
            NetworkInputFrame mine = room.CaptureLocalTick(LocalTick);
            room.StoreLocalCommand(mine);
            localHistory[(int)(LocalTick % History)] = mine;
            if (local >= 0 && local < MaxSeats) applied[local] = mine;
            if (room.IsHost)
            {
                for (int seat = 0; seat < world.Seats && seat < room.SeatCount && seat < MaxSeats; seat++)
                {
                    if (seat == local) continue;
                    if (room.HostBotSeat(seat)) { applied[seat] = room.CaptureBotTick(seat, LocalTick); continue; }
                    Feed(seat, room.TakeRemoteTick(seat, applied[seat]));
                }
            }
            Physics.Simulate(TickSeconds);
            RecordRender();
            if (room.IsHost) Capture();
        }

        void Feed(int seat, NetworkInputFrame frame)
        {
            if (seat < 0 || seat >= MaxSeats || seat >= world.Seats) return;
            applied[seat] = frame;
            world.Wizards[seat].input.FeedNetwork(frame, Replaying, false, false);
        }

        void RecordRender()
        {
            for (int seat = 0; seat < world.Seats && seat < MaxSeats; seat++)
                renderTo[seat] = world.Wizards[seat].transform.position;
            if (world.Ember != null) renderTo[MaxSeats] = world.Ember.transform.position;
        }

        /// <summary>The host's snapshot of this tick (the room adds score, clock and wells).</summary>
        void Capture()
        {
            NetworkMotorState Motor(int seat) => seat < world.Seats ? world.Wizards[seat].CaptureNetworkState() : default;
            latestWorld.tick = LocalTick;
            latestWorld.seats = room.FieldMask;
            latestWorld.ember = world.Ember != null ? world.Ember.CaptureNetworkState() : default;
            latestWorld.host = Motor(0);
            latestWorld.guest = Motor(1);
            uint epoch = room.MatchEpoch;
            latestThree = new NetworkWorldStateExtra { pair = 1, tick = LocalTick, epoch = epoch, third = Motor(2), fourth = Motor(3) };
            latestSeventeen = new NetworkWorldStateExtra { pair = 2, tick = LocalTick, epoch = epoch, third = Motor(4), fourth = Motor(5) };
            for (int pair = 3; pair <= 5; pair++)
                latestAdditional.Set(pair, new NetworkWorldStateExtra
                {
                    pair = pair, tick = LocalTick, epoch = epoch, third = Motor(2 * pair), fourth = Motor(2 * pair + 1)
                });
            if (world.PersonalCommons)
                for (int seat = 0; seat < world.Seats && seat < MaxSeats && seat < world.SimulationEmberCount; seat++)
                {
                    var notice = world.Trials.PersonalNotice(seat);
                    latestPersonal.Set(seat, new PersonalEmberState
                    {
                        ember = world.SimulationEmber(seat).CaptureNetworkState(),
                        notice = notice.sequence, kind = notice.kind, value = notice.value
                    });
                }
        }

        /// <summary>
        /// A complete host snapshot (guest and watcher): every seat and the ember take the host's
        /// state; a guest then replays its inputs the host had not applied yet.
        /// </summary>
        public void Accept(NetworkWorldState state, NetworkWorldStateExtra extra, NetworkWorldStateExtra extra2,
            PersonalEmberBatch personal, NetworkAdditionalSeats additional)
        {
            if (stopped || world == null || (LastAppliedSnapshot != 0u && !NetworkProtocol.Newer(state.tick, LastAppliedSnapshot))) return;
            latestWorld = state;
            latestThree = extra;
            latestSeventeen = extra2;
            latestAdditional = additional;
            latestPersonal = personal;
            LastAppliedSnapshot = state.tick;
            var motors = new NetworkMotorState[MaxSeats];
            Unpack(state, extra, extra2, motors, null, additional);
            for (int seat = 0; seat < world.Seats && seat < room.SeatCount && seat < MaxSeats; seat++)
                if (room.SeatOnField(seat)) world.Wizards[seat].ApplyNetworkState(motors[seat]);
            if (world.Ember != null) world.Ember.ApplyNetworkState(state.ember);
            if (world.PersonalCommons)
                for (int seat = 0; seat < world.SimulationEmberCount && seat < MaxSeats; seat++)
                    world.SimulationEmber(seat).ApplyNetworkState(personal.Get(seat).ember);
            if (watching || room.IsHost) { RecordRender(); return; }
            Replay(state.acknowledgedInput);
        }

        void Replay(uint acknowledged)
        {
            if (LocalTick == 0u || !NetworkProtocol.Newer(LocalTick, acknowledged)) { RecordRender(); return; }
            uint first = acknowledged + 1u;
            if (LocalTick - first >= MaxReplay) first = LocalTick - (MaxReplay - 1);
            Replaying = true;
            try
            {
                for (uint tick = first; tick != LocalTick + 1u; tick++)
                {
                    NetworkInputFrame frame = localHistory[(int)(tick % History)];
                    if (frame.sequence != tick) continue;
                    Feed(room.LocalSeat, frame);
                    Physics.Simulate(TickSeconds);
                }
            }
            finally { Replaying = false; }
            RecordRender();
        }

        double UnacknowledgedAge()
        {
            uint acknowledged = latestWorld.acknowledgedInput;
            if (LocalTick == 0u || !NetworkProtocol.Newer(LocalTick, acknowledged)) return 0d;
            NetworkInputFrame oldest = localHistory[(int)((acknowledged + 1u) % History)];
            return oldest.sequence == acknowledged + 1u ? (Time.realtimeSinceStartupAsDouble - oldest.sentAt) * 1000d : 0d;
        }
    }
}
