using UnityEngine;

namespace Torrinex
{
    // The parts of TrialChamber that its other files read and none declares: the world, the
    // activity ids, the attempt state, and the practice ground (free play outside the arena).
    public sealed partial class TrialChamber
    {
        public Courtyard world;

        // Activity ids: 0-23 trials, then the menu's activities.
        public const int CourtyardIndex = 25;
        public const int TutorialIndex = 26;
        public const int AdvancedTutorialIndex = 27;
        public const int RulesetIndex = 28;
        public const int SoundIndex = 29;
        public const int DuelIndex = 30;
        public const int PlayersIndex = 31;
        public const int ArenaFreePlayIndex = 32;
        const float PracticeLaneX = 36f;      // the practice lane's width (its distance gauges)
        const float PracticeReleaseZ = 14f;
        const float PlankReach = 300f;
        const float PlankFloorLength = 1500f;
        const string stakeOwn = "own", stakeTarget = "target";

        // ---- property backing fields ----
        string feedback; bool duel; string localBotName; float duelGoalRadius; bool rejectedCast;
        float liveDistance, peakHeight, currentHeight, liveSpeed, wizardDistance, flightTime, attemptBest; bool newRecord; string resultMessage;
        Vector3 targetPoint; float aperture; int ringPasses, freePlayGoals; float lastGoalSpeed; int lastFreePlayGoalSide, lastFreePlayGoalPoints;
        uint networkRoundReset; bool wizardAttemptStarted; int raceCheckpoint; float furthestReach;

        // ---- attempt state ----
        public int Current { get; private set; } = -1;
        // A trial (0-23) is being run in its room.
        public bool Active => room != null && !Duel && !FreePlay && Current >= 0 && Current < 24;
        public bool Finished { get; private set; }
        public bool Passed { get; private set; }
        public bool FreePlay { get; private set; }
        public float Score { get; private set; }
        public int NetworkCueId { get; private set; }
        public int AnalyticsAttemptSerial { get; private set; }
        public bool MenuOpen => world.Menu != null && world.Menu.IsOpen;
        public bool PresentationBusy => Presentation != null && Presentation.Busy;
        public TrialPresentation Presentation { get; set; }

        GameObject room;
        Bounds duelInterior;
        Rigidbody guard;
        Collider landingFloor, castingTerrace;
        MeshCollider forestBowl;
        Transform reachMarker, peakMarker;
        Vector3 wizardSpawn, duelSpawn2, previousEmber, previousWizard, previousPracticeWizard;
        bool shot, heldLast, flightActive, practiceCast, looseFloorContact, extendedView;
        bool wizardReady, wizardAirborne, resultPassed;
        bool sawFinish, skipFlaunt, spotlightPlaced, spotlightEnded, networkClockRunning;
        float started, wizardStarted, wizardFinalTime, heightDatum, impactSpeed, settled, flightStarted;
        float crossingCueUntil, steadyClock, finishedClock, networkClockAt, forestHeight, replayArenaHeight;
        float savedFogStart, savedFogEnd, savedFarClip;
        double victoryWaitUntil;
        int kickoffFormation, startingBounces, shownAscentJumps;
        string crossingCue, resultTitle, recordOwner;
        WizardMotor practiceHolder;
        ArenaField replayArenaField;
        HoopMode builtHoops = (HoopMode)(-1);
        GUIStyle centered, heading, body, small, resultHeading, resultBody, button, distanceStyle;

        // ---- free-play options ----
        public bool SharedCommons => world.Networked && !world.PersonalCommons;
        public bool CanUseFreePlayOptions => FreePlay && !world.TutorialActive;
        public bool CanEditFreePlayOptions => CanUseFreePlayOptions && (!world.Networked || OnlineRoom.Instance == null || OnlineRoom.Instance.IsHost);
        public bool CasualMatchOptions => Duel && !world.Networked && world.SecondPlayer == SecondPlayerMode.Bot;
        const string InfiniteEnergyKey = "Torrinex.Practice.InfiniteEnergy", HeatKey = "Torrinex.Practice.Heat";
        public bool PracticeInfiniteEnergy
        {
            get => PlayerPrefs.GetInt(InfiniteEnergyKey, 0) == 1;
            set { PlayerPrefs.SetInt(InfiniteEnergyKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }
        public bool PracticeHeat
        {
            get => PlayerPrefs.GetInt(HeatKey, 0) == 1;
            set { PlayerPrefs.SetInt(HeatKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        // A finished attempt's replay shown over the trial.
        public bool PreviewingReplay => Presentation != null && Presentation.Replaying;
        public void CloseReplay() { Presentation?.Act(2); }
        // Whether an earlier record set holds a score for the trial.
        public bool HasLegacyScore(int index, int set) => PreviousBest(index, set) > 0f;

        // A replica takes the score, the clock and the kickoff from the host's snapshot.
        public void ApplyNetworkScore(NetworkWorldState state)
        {
            DuelScore[0] = state.hostScore;
            DuelScore[1] = state.guestScore;
            LastGoalSpeed = state.goalSpeed;
            bool wasFinished = Match.Finished;
            Match.ApplyNetwork(state.matchRemaining, state.overtimeElapsed, state.matchFlags, state.matchWinner);
            networkClockRunning = !Match.Finished && !Match.LastPlay && state.kickoffRemaining <= 0f;
            networkClockAt = Time.time;
            if (state.kickoffRemaining > 0f) kickoffUntil = NetworkSimulation.Now + state.kickoffRemaining;
            if (state.cueId != NetworkCueId) NetworkCueId = state.cueId;
            if (Match.Finished && !wasFinished) world.GetComponent<MatchExperience>()?.Complete();
        }

        // ---- the commons' personal notices (one per seat, sent to that seat's HUD) ----
        public static CommonsNotice[] CreatePersonalNotices()
        {
            var notices = new CommonsNotice[12];
            for (int i = 0; i < notices.Length; i++) notices[i] = new CommonsNotice();
            return notices;
        }
        public CommonsNotice PersonalNotice(int seat) => personalNotices[seat];
        public void SetPersonalNotice(int seat, byte kind, float value)
        {
            CommonsNotice notice = personalNotices[seat];
            notice.sequence++; notice.kind = kind; notice.value = value; notice.until = Time.time + 2.5f;
        }
        // A notice from the host: newer ones only.
        public void ReceivePersonalNotice(int seat, uint sequence, byte kind, float value)
        {
            CommonsNotice notice = personalNotices[seat];
            if (sequence <= notice.sequence) return;
            notice.sequence = sequence; notice.kind = kind; notice.value = value; notice.until = Time.time + 2.5f;
        }
        public void ClearPersonalPracticeSeat(int seat)
        {
            personalHeld[seat] = personalCast[seat] = false;
            personalRings[seat] = 0;
            personalNotices[seat].until = 0f;
        }
        public void ResetPersonalPracticeSeat(int seat, uint noticeFloor)
        {
            ClearPersonalPracticeSeat(seat);
            personalNotices[seat].sequence = noticeFloor;
        }

        // The cue on screen now, for the network to carry.
        public string NetworkCue => Time.time < crossingCueUntil ? crossingCue : null;
        // Recalling the ember is a free-play convenience, not a match move.
        public bool RecallAllowed => FreePlay || !Duel && !Active;

        // ---- the practice ground ----
        // A long lane with distance gauges: a cast is measured from where it leaves the hand to
        // where it first lands, and the wizard can fly the lane after it.
        public Vector3 PracticeSpawn => Origin + new Vector3(0f, 0.2f, 2f);
        public Vector3 PracticeFlightStart => Origin + new Vector3(0f, 0.2f, PracticeReleaseZ);
        Vector3 practiceCastFrom;
        public float PracticeFlightProgress { get; private set; }

        void BuildPracticeGrounds()
        {
            landingFloor = Box("PracticeGround", new Vector3(0, -0.5f, 120f), new Vector3(90f, 1f, 300f), world.ground).GetComponent<Collider>();
            castingTerrace = landingFloor;
            for (int metres = 10; metres <= 250; metres += 10)
                Box("Gauge " + metres, new Vector3(-PracticeLaneX * 0.5f, 0.02f, PracticeReleaseZ + metres), new Vector3(PracticeLaneX, 0.04f, 0.12f), metres % 50 == 0 ? world.stoneLight : world.stone, false);
            wizardSpawn = PracticeSpawn;
            previousPracticeWizard = wizardSpawn;
            PracticeFlightProgress = 0f;
        }

        void UpdatePracticeGrounds()
        {
            if (room == null) return;
            WizardMotor wizard = world.Wizard;
            Vector3 pos = wizard.transform.position;
            if (!wizard.OnSolidGround && pos.z > previousPracticeWizard.z)
                PracticeFlightProgress = Mathf.Max(PracticeFlightProgress, pos.z - PracticeFlightStart.z);
            else if (wizard.OnSolidGround) PracticeFlightProgress = 0f;
            previousPracticeWizard = pos;
            if (practiceCast)
            {
                Vector3 ember = world.Ember.Body.position;
                LiveDistance = Mathf.Max(0f, ember.z - practiceCastFrom.z);
                CurrentHeight = ember.y - Origin.y;
                PeakHeight = Mathf.Max(PeakHeight, CurrentHeight);
                LiveSpeed = world.Ember.Speed;
                FlightTime = Time.time - flightStarted;
            }
            if (world.Ember.Held && world.Ember.Owner != practiceHolder) practiceCast = false;
        }

        void ArmPracticeCast(Vector3 from)
        {
            practiceCast = true;
            practiceCastFrom = from;
            practiceHolder = null;
            flightStarted = Time.time;
            LiveDistance = PeakHeight = CurrentHeight = 0f;
        }

        void ArmPersonalCast(WizardMotor who)
        {
            ArmPracticeCast(who.transform.position);
            practiceHolder = who;
            int seat = world.SeatOf(who);
            if (seat >= 0 && seat < personalCast.Length) personalCast[seat] = true;
        }

        void LandPracticeCast(Collision collision)
        {
            if (!practiceCast) return;
            practiceCast = false;
            Score = LiveDistance;
            ShowCrossingCue(LiveDistance.ToString("0.0") + " m", 2.5f);
        }

        // After a distance cast the wizard is put back at the lane's start, and the flight is kept.
        bool RestartPracticeFlight(WizardMotor wizard, bool fell)
        {
            if (!fell || PracticeFlightProgress <= 0f) return false;
            wizard.ResetTo(PracticeFlightStart);
            wizard.view.RecenterAfterTeleport();
            PracticeFlightProgress = 0f;
            previousPracticeWizard = PracticeFlightStart;
            return true;
        }

        void RestorePracticeSkyVisibility()
        {
            if (!extendedView) return;
            extendedView = false;
            RenderSettings.fogStartDistance = savedFogStart;
            RenderSettings.fogEndDistance = savedFogEnd;
            Camera camera = world.LocalWizard != null ? world.LocalWizard.view.GetComponent<Camera>() : null;
            if (camera != null) camera.farClipPlane = savedFarClip;
        }

        // Borders the room with the court's dressing.
        void DecorateRoom()
        {
            if (room == null || Duel || Arena) return;
            for (int side = -1; side <= 1; side += 2)
                for (int z = 0; z < 3; z++)
                    Box("Pillar", new Vector3(side * 12f, 2f, -6f + z * 12f), new Vector3(1.2f, 4f, 1.2f), world.stone);
        }
    }
}
