using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torrinex
{
    /// <summary>
    /// The curtain: a full-screen white veil above gameplay that rises to cover a change
    /// of scene and drains away again once the new view is ready.
    /// </summary>
    public sealed class ArrivalCurtain : MonoBehaviour
    {
        static ArrivalCurtain instance;
        UnityEngine.UI.Image white;
        float alpha, alphaTarget, alphaRate;
        Action covered;
        bool releasing;

        public static bool Up => instance != null && instance.alpha > 0.01f;

        static ArrivalCurtain Get()
        {
            if (instance != null) return instance;
            var root = new GameObject("Arrival curtain",
                typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
            // The curtain survives the scene load it is covering.
            DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5000;
            // The white fills the screen edge to edge.
            var plate = new GameObject("White", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            plate.transform.SetParent(root.transform, false);
            var full = (RectTransform)plate.transform;
            full.anchorMin = Vector2.zero; full.anchorMax = Vector2.one;
            full.offsetMin = full.offsetMax = Vector2.zero;
            instance = root.AddComponent<ArrivalCurtain>();
            instance.white = plate.GetComponent<UnityEngine.UI.Image>();
            // The veil never catches pointer input, so UI beneath it stays usable.
            instance.white.raycastTarget = false;
            instance.white.color = new Color(1f, 0.985f, 0.95f, 0f);
            return instance;
        }

        /// <summary>White rises to full cover over seconds, fires then once covered, waits.</summary>
        public static void Cover(float seconds, Action then)
        {
            var c = Get();
            // This cancels any pending Dismiss, so a curtain raised again is not destroyed once it
            // next drains.
            c.releasing = false;
            c.covered = then;
            c.alphaTarget = 1f;
            // The rate is alpha per unscaled second, and the time is clamped to at least 0.05 s.
            // 0.5 s gives a rate of 2, and 0 or a negative value gives 20. A curtain already
            // partly up covers in proportionally less time.
            c.alphaRate = 1f / Mathf.Max(0.05f, seconds);
        }

        /// <summary>White drains to nothing.</summary>
        public static void Lift(float seconds)
        {
            if (instance == null) return;
            instance.alphaTarget = 0f;
            instance.alphaRate = 1f / Mathf.Max(0.05f, seconds);
        }

        /// <summary>White drains to nothing and the curtain dismisses itself.</summary>
        public static void Dismiss(float seconds = 0.25f)
        {
            if (instance == null) return;
            // The callback is dropped so a cover still in progress cannot fire after the curtain
            // is told to go.
            instance.covered = null;
            Lift(seconds);
            instance.releasing = true;
        }

        /// <summary>Tears the curtain down at once.</summary>
        public static void Clear()
        {
            if (instance != null)
            {
                Destroy(instance.gameObject);
                instance = null;
            }
        }

        void Update()
        {
            // Unscaled time keeps the fade running while the arrival holds Time.timeScale at 0;
            // scaled time would freeze the veil mid-fade.
            alpha = Mathf.MoveTowards(alpha, alphaTarget, alphaRate * Time.unscaledDeltaTime);
            // Alpha moves linearly while the shown opacity is smoothstepped. Alpha 0.25 shows as
            // about 0.16, and alpha 0.5 shows as 0.5.
            var c = white.color; c.a = Mathf.SmoothStep(0f, 1f, alpha); white.color = c;
            if (covered != null && alpha >= 1f)
            {
                // The callback is cleared before it runs, so it fires exactly once and may call
                // Cover again to set a new one without that being wiped.
                var then = covered; covered = null;
                then();
            }
            if (releasing && alpha <= 0.001f)
            {
                // The static is cleared before the deferred Destroy so the next Get builds a fresh
                // curtain rather than returning the dying one.
                instance = null;
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// The cinematic arrival: a rising crane shot over the pitch, a pass beside the far
    /// goal, an orbit around the centre and a push in behind the player; the match starts
    /// once the last shot ends. Skip and confirm both cut to play.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class OnboardingArrival : MonoBehaviour
    {
        public static OnboardingArrival Active { get; private set; }
        public static bool Playing => Active != null;

        /// <summary>The shot currently on screen, 1 to 4.</summary>
        public int Shot { get; private set; }

        Courtyard world;
        Camera lens;
        float startedAt;
        float fov;
        Vector3 centre;
        Vector3 goalAhead;
        Vector3 goalFar;
        Vector3 axis;
        Vector3 side;
        Action done;
        bool finished;
        float titleAt;
        string title = Loc.Dash;
        string caption = Loc.Dash;

        /// <summary>
        /// The four shots total 11.2 s, which is what Length returns.
        /// </summary>
        const float CraneSeconds = 3.4f;
        const float PassSeconds = 2.6f;
        const float OrbitSeconds = 2.8f;
        const float PushSeconds = 2.4f;

        /// <summary>The length of the shot list.</summary>
        public static float Length => CraneSeconds + PassSeconds + OrbitSeconds + PushSeconds;

        public static void Play(Courtyard world, Action done)
        {
            // Only one arrival plays at a time. A second Play is ignored, and its done callback
            // never runs.
            if (Active != null) return;
            var beat = world.gameObject.AddComponent<OnboardingArrival>();
            beat.world = world;
            beat.done = done;
            Active = beat;
            // While paused, the pause owns timeScale, so the freeze is left to it here and in
            // Hold.
            if (!world.Input.Paused) Time.timeScale = 0f;
        }

        void Start()
        {
            lens = world.LocalWizard.view.GetComponent<Camera>();
            fov = lens != null ? lens.fieldOfView : 60f;
            centre = world.Ember.Body.position;
            goalAhead = world.Trials.DuelGoal(0);
            goalFar = world.Trials.DuelGoal(1);
            axis = Vector3.ProjectOnPlane(goalAhead - goalFar, Vector3.up).normalized;
            // Both vectors are horizontal and perpendicular, so side has unit length. axis points
            // from the far goal toward the near one.
            side = Vector3.Cross(Vector3.up, axis);
            startedAt = Time.unscaledTime;
            ArrivalCurtain.Lift(1.4f);
            world.GetComponent<CourtAudio>()?.SwellMusic(2.2f);
            Hold();
        }

        void Hold()
        {
            // This is reapplied every frame, so anything that restores timeScale during the shots
            // is overridden.
            if (!world.Input.Paused) Time.timeScale = 0f;
        }

        void LateUpdate()
        {
            if (finished) return;
            if (world == null || !world.Trials.Duel) { Finish(); return; }
            Hold();
            float elapsed = Time.unscaledTime - startedAt;
            // Skip or confirm cuts straight to play.
            if (elapsed > 0.6f && (MenuNavigation.Confirm ||
                    (Keyboard.current?.spaceKey.wasPressedThisFrame ?? false)))
                elapsed = Length;
            // Setting elapsed to Length on skip makes this the single exit. Input during the first
            // 0.6 s is ignored.
            if (elapsed >= Length) { Finish(); return; }
            Transform cam = lens.transform;
            // Crane offsets scale with the goal-to-goal distance. With 40 m, the low point sits
            // 24.8 m behind centre, 7.2 m to the side and 4 m up.
            float fwd = Vector3.Distance(goalAhead, goalFar);
            Vector3 me = world.LocalWizard.transform.position;
            // The crane: rises from low behind the near half to high above the pitch.
            if (elapsed < CraneSeconds)
            {
                Shot = 1;
                float e = Ease(elapsed / CraneSeconds);
                Vector3 low = centre - axis * (fwd * 0.62f) + side * (fwd * 0.18f) + Vector3.up * 4f;
                Vector3 high = centre - axis * (fwd * 0.48f) + side * (fwd * 0.08f) + Vector3.up * 17f;
                Aim(cam, Vector3.Lerp(low, high, e), centre + Vector3.up * Mathf.Lerp(3f, 0f, e),
                    Mathf.Lerp(58f, 50f, e));
                Card(Loc.TutorialSecondTitle, Loc.TutorialFirstCaption, elapsed);
                return;
            }
            // elapsed is rebased so each shot measures from its own start.
            elapsed -= CraneSeconds;
            // The pass: along the side of the far goal.
            if (elapsed < PassSeconds)
            {
                Shot = 2;
                float p = Ease(elapsed / PassSeconds);
                Vector3 from = goalFar + side * 12f + axis * 4f + Vector3.down * 0.8f;
                Vector3 to = goalFar + side * 9f + axis * 15f + Vector3.up * 0.4f;
                Aim(cam, Vector3.Lerp(from, to, p), Vector3.Lerp(goalFar, goalFar + axis * 4f, p), 52f);
                return;
            }
            elapsed -= PassSeconds;
            // The orbit: a high arc around the centre.
            if (elapsed < OrbitSeconds)
            {
                Shot = 3;
                float p = Ease(elapsed / OrbitSeconds);
                // The orbit sweeps from 35° to 125° at an 11 m radius while dropping from 5.5 m to
                // 3.5 m.
                float angle = Mathf.Lerp(35f, 125f, p) * Mathf.Deg2Rad;
                Vector3 orbitAt = centre + (side * Mathf.Cos(angle) + axis * Mathf.Sin(angle)) * 11f
                    + Vector3.up * Mathf.Lerp(5.5f, 3.5f, p);
                Aim(cam, orbitAt, centre + Vector3.up * 0.6f, 48f);
                return;
            }
            elapsed -= OrbitSeconds;
            // The push: in behind the player, handing the lens back at its own field of view.
            Shot = 4;
            float f = Ease(elapsed / PushSeconds);
            Vector3 inbound = Vector3.ProjectOnPlane(centre - me, Vector3.up).normalized;
            Vector3 pushFrom = me - inbound * 11f + Vector3.up * 5.5f;
            Vector3 pushTo = me - inbound * 5f + Vector3.up * 2.4f;
            // The camera looks at a point 55% of the way from just above the player toward the
            // centre.
            Aim(cam, Vector3.Lerp(pushFrom, pushTo, f),
                Vector3.Lerp(me + Vector3.up, centre, 0.55f),
                Mathf.Lerp(50f, fov, f));
            Card(Loc.TutorialSecondCaption, Loc.Dash, elapsed + 10f);
        }

        /// <summary>
        /// Sets the title card; the card fades in from the moment its copy changes.
        /// </summary>
        void Card(string big, string small, float t)
        {
            // The fade restarts only when the title changes; a new caption under the same title
            // does not restart it.
            if (title != big)
            {
                title = big; caption = small;
                titleAt = Time.unscaledTime;
            }
        }

        static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            // This is smoothstep, 3x² − 2x³, with input clamped to 0..1. 0.25 gives about 0.16.
            return x * x * (3f - 2f * x);
        }

        static void Aim(Transform camera, Vector3 at, Vector3 look, float fieldOfView)
        {
            camera.SetPositionAndRotation(at, Quaternion.LookRotation(look - at));
            var lens = camera.GetComponent<Camera>();
            if (lens != null) lens.fieldOfView = fieldOfView;
        }

        void Finish()
        {
            if (finished) return;
            finished = true;
            // The field of view is restored in case a skip lands mid-shot with a shot's own value.
            if (lens != null) lens.fieldOfView = fov;
            if (world != null && world.Trials.Duel)
            {
                world.Trials.RestartDuelMatch();
                world.LocalWizard.view.ResetForKickoff(world.Ember.Body.position);
                if (!world.Input.Paused) Time.timeScale = 1f;
            }
            ArrivalCurtain.Dismiss(0.2f);

            CourtAudio audio = world != null ? world.GetComponent<CourtAudio>() : null;
            if (audio != null)
            {
                audio.SwellMusic(1f);
                audio.Accolade(Loc.TutorialAcclaim);
            }
            // Active is cleared before done runs, so the callback already sees Playing as false.
            // done is taken and nulled so it runs once.
            if (Active == this) Active = null;
            var then = done; done = null;
            then?.Invoke();
            Destroy(this);
        }

        void OnGUI()
        {
            if (finished || string.IsNullOrEmpty(title)) return;
            float shown = Time.unscaledTime - titleAt;
            // The card fades in over 0.5 s after each title change and out over the last 0.5 s of
            // OrbitSeconds. At 1.0 s the presence is 1, at 2.5 s it is 0.6, and from 2.8 s on
            // nothing is drawn, whatever shot is playing.
            float presence = Mathf.Clamp01(shown / 0.5f) * Mathf.Clamp01((OrbitSeconds - shown) / 0.5f);
            if (presence <= 0f) return;
            float width = Screen.width, height = Screen.height;
            // Sizes scale against a 900-pixel-high screen; 1080 gives 1.2.
            float scale = height / 900f;
            Color prior = GUI.color;
            GUI.color = new Color(0.03f, 0.08f, 0.11f, 0.55f * presence);
            GUI.DrawTexture(new Rect(0f, height * 0.36f, width, 150f * scale),
                Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, presence);
            CourtStyle.Word(new Rect(0f, height * 0.36f + 18f * scale, width, 70f * scale),
                title, Mathf.RoundToInt(58f * scale), true, TextAnchor.MiddleCenter, CourtStyle.Gold);
            if (caption.Length > 0)
                CourtStyle.Word(new Rect(0f, height * 0.36f + 86f * scale, width, 40f * scale),
                    caption, Mathf.RoundToInt(24f * scale), false, TextAnchor.MiddleCenter, CourtStyle.Cream);
            GUI.color = prior;
            // The skip hint, in the corner.
            CourtStyle.Word(new Rect(width - 260f * scale, height - 54f * scale, 230f * scale, 30f * scale),
                world.Input.UsingGamepad ? Loc.SkipHintGamepad : Loc.SkipHintKeyboard,
                Mathf.RoundToInt(16f * scale), false, TextAnchor.MiddleRight,
                new Color(1f, 0.97f, 0.9f, 0.8f * presence));
        }

        /// <summary>
        /// This covers destruction from outside, such as the trial's Finish. Time resumes unless
        /// Finish already handled it or the game is paused.
        /// </summary>
        void OnDestroy()
        {
            if (Active == this)
            {
                Active = null;
                if (!finished && !world.Input.Paused) Time.timeScale = 1f;
            }
        }
    }

    /// <summary>
    /// The guided first match against the coaching bot: the guide may not score on her
    /// own, a goal of hers raises a card that waits for the player, and the player's own
    /// goal ends the trial and marks the tutorial done.
    /// </summary>
    public sealed class OnboardingMatch : MonoBehaviour
    {
        public static bool Pending { get; private set; }
        public static OnboardingMatch Active { get; private set; }
        float lineAt = -10f;
        string line = Loc.Dash;
        float celebrateAt = -10f;

        Courtyard world;
        bool begun, won, replaying;
        int score0, score1;
        int attempts;
        float begunAt, wonAt;
        bool replaySeen, finishing;
        // The guide's goal raises a card; the kickoff waits behind it until the
        // player frees the ball.
        bool guideScored, cardUp;
        float cardAt;

        /// <summary>The Guide's current line.</summary>
        public string Line => line;
        /// <summary>Whether the player has scored.</summary>
        public bool Won => won;
        public int Attempts => attempts;

        /// <summary>
        /// Launches the trial: a solo match against the bot guide at Apprentice level.
        /// </summary>
        public static void Start(Courtyard world)
        {
            // Pending must be set first, because Attach does nothing unless it is true. Being
            // static, it carries over to the loaded match.
            Pending = true;
            if (!TutorialAnalytics.InRun)
            {
                TutorialAnalytics.Entry = Loc.TutorialMenu;
                TutorialAnalytics.RunStarted(4, 0);
                TutorialAnalytics.StepEntered(4, 0);
                TutorialAnalytics.PointStarted();
            }
            Ruleset.SelectSecondPlayer(SecondPlayerMode.Bot);
            SparringOpponents.Select(SparringDifficulty.Apprentice);
            LearnedOpponent.Requested = false;
            GameSession.LocalTeamSize = 1;
            GameSession.SessionField = ArenaField.Forest;
            Attach(world);
            GameSession.Launch(world, TrialChamber.DuelIndex, ControlScheme.Stakes, SecondPlayerMode.Bot);
        }

        /// <summary>
        /// Arms the trial on a loaded match whenever the walkthrough is still pending.
        /// </summary>
        public static void Attach(Courtyard world)
        {
            // This guards against a second trial on the same world when Attach runs again after
            // the load.
            if (!Pending || world == null || world.GetComponent<OnboardingMatch>() != null) return;
            var trial = world.gameObject.AddComponent<OnboardingMatch>();
            trial.world = world;
            Active = trial;
        }

        void Update()
        {
            if (world == null || world.Trials == null) return;
            if (!begun)
            {
                // Wait for the duel to actually open.
                if (!world.Trials.Duel) return;
                if (world.Second != null) world.Second.GetComponent<WizardBot>()?.Configure(SparringDifficulty.Apprentice);
                HoldGuideShots();
                begun = true;
                begunAt = Time.time;
                // Goals are counted as rises over these baselines, which are retaken after every
                // restart.
                score0 = world.Trials.DuelScore[0]; score1 = world.Trials.DuelScore[1];
                // This is set for the trial's duration and returned to -1 in OnDestroy.
                world.Trials.Match.GoalEndsMatchFor = 0;
                OnboardingArrival.Play(world, () => Say(Loc.TutorialFirstLine));
                return;
            }
            if (!world.Trials.Duel) { TutorialAnalytics.RunLeft("match_ended"); Finish(false); return; }
            if (won) { AfterWinningGoal(); return; }
            // The player's goal is checked before the guide's, so a player goal always wins.
            if (world.Trials.DuelScore[0] > score0)
            {
                won = true; wonAt = Time.unscaledTime;
                return;
            }
            HoldGuideShots();
            if (cardUp) { HoldForCard(); return; }
            // Only the first guide goal per attempt counts. attempts rises once per goal of hers.
            if (!guideScored && world.Trials.DuelScore[1] > score1)
            {
                guideScored = true; attempts++;
                score1 = world.Trials.DuelScore[1];
                TutorialAnalytics.GuideScoredFirst(attempts);
            }

            if (guideScored)
            {
                GoalReplay replayActive = world.GoalReplays;
                bool replayBusy = replayActive != null &&
                    (replayActive.State == GoalReplay.Phase.Waiting ||
                    replayActive.State == GoalReplay.Phase.Playing);
                // The card waits until any replay is over and the kickoff has begun.
                if (!replayBusy && world.Trials.KickoffActive)
                {
                    cardUp = true; cardAt = Time.unscaledTime;
                    HoldForCard();
                }
                return;
            }
            // The match ended with no goals. replaying stops Replay being scheduled again each
            // frame.
            if (world.Trials.Match.Finished && !replaying)
            {
                replaying = true;
                Say(Loc.TutorialSecondLine);
                PassiveGuide();
                Invoke(nameof(Replay), 3.5f);
            }
        }

        void Celebrate()
        {
            CourtFlourishes fx = world.GetComponent<CourtFlourishes>();
            CourtAudio audio = world.GetComponent<CourtAudio>();
            Vector3 at = world.Trials.DuelGoal(0);
            if (fx != null)
            {
                fx.Burst(at, CourtFlourishes.Honey, 36, 3.6f);
                fx.Ripple(at, world.Trials.DuelGoalNormal(0), CourtFlourishes.Honey, 3.6f, 1f);
                fx.Burst(world.LocalWizard.transform.position + Vector3.up * 1.6f,
                    CourtFlourishes.Honey, 22, 2.4f);
            }
            if (audio != null)
            {
                audio.Result(true, true);
                audio.Accolade(Loc.TutorialAcclaim);
            }
            celebrateAt = Time.time;
        }

        /// <summary>True while the Guide's card is in front of the player.</summary>
        public static bool CardUp => Active != null && Active.cardUp;

        /// <summary>
        /// Holds play behind the guide's card until the player confirms or jumps; the card
        /// hides while the game is paused or a menu is open.
        /// </summary>
        void HoldForCard()
        {
            // While paused or a menu is open, the card hides and timeScale is left alone.
            if (world.Input.Paused || world.Trials.MenuOpen)
            {
                world.GetComponent<Onboarding>()?.HideCard();
                return;
            }
            // Play is frozen every frame the card stays up.
            Time.timeScale = 0f;
            world.GetComponent<Onboarding>()?.ShowCard(
                Loc.TutorialGuideTitle, Loc.TutorialCoachBody, Loc.TutorialCoachAction, Loc.TutorialCoachBody);
            // The grace keeps the shot that earned the card from dismissing it.
            if (Time.unscaledTime - cardAt > 0.6f && (MenuNavigation.Confirm || world.Input.JumpQueued ||
                (Keyboard.current?.spaceKey.wasPressedThisFrame ?? false)))
                TryAgain();
        }

        /// <summary>
        /// Try again: the card gives way and the duel restarts; from the second attempt on
        /// the Guide stands still.
        /// </summary>
        public void TryAgain()
        {
            // TryAgain acts only while the card is up.
            if (!cardUp) return;
            cardUp = guideScored = false;
            world.GetComponent<Onboarding>()?.HideCard();
            if (!world.Input.Paused) Time.timeScale = 1f;
            world.Trials.RestartDuelMatch();
            score0 = world.Trials.DuelScore[0];
            score1 = world.Trials.DuelScore[1];
            // From the second guide goal on, the guide stays disabled for the rest of the trial.
            if (attempts >= 2) PassiveGuide();
            TutorialAnalytics.PointRetry(attempts);
        }

        /// <summary>The trial's Guide — null in a match without the bot.</summary>
        public WizardBot Guide => world != null && world.Second != null
            ? world.Second.GetComponent<WizardBot>() : null;

        void HoldGuideShots()
        {
            WizardBot bot = Guide;
            // The flag is written only when it is still set, and this runs every frame.
            if (bot != null && bot.ScoringAllowed) bot.ScoringAllowed = false;
        }
        void PassiveGuide()
        {
            if (world.Second == null) return;
            WizardBot bot = world.Second.GetComponent<WizardBot>();
            if (bot != null) bot.enabled = false;
            // The guide's input is zeroed along with disabling the bot.
            world.Second.input?.Feed(Vector2.zero, Vector2.zero, 0f, 0f,
                false, false, false, false);
        }

        /// <summary>
        /// After the player's goal: waits out any goal replay (or four seconds without
        /// one), then celebrates and completes the trial.
        /// </summary>
        void AfterWinningGoal()
        {
            if (finishing) return;
            GoalReplay replay = world.GoalReplays;
            GoalReplay.Phase phase = replay != null ? replay.State : GoalReplay.Phase.Idle;
            // Once a replay has been seen, finishing skips the 4 s wait.
            if (phase == GoalReplay.Phase.Waiting || phase == GoalReplay.Phase.Playing) { replaySeen = true; return; }
            float settled = Time.unscaledTime - wonAt;
            if (!replaySeen && settled < 4f) return;
            // This guard makes Celebrate and the Complete call run once.
            finishing = true;
            Celebrate();
            Say(Loc.TutorialTimeoutLine);
            Invoke(nameof(Complete), 3.2f);
        }

        /// <summary>The Guide gets one more chance when the clock runs out first.</summary>
        void Replay()
        {
            replaying = false;
            if (world == null || !world.Trials.Duel || won) return;
            world.Trials.RestartDuelMatch();
            score0 = world.Trials.DuelScore[0];
            score1 = world.Trials.DuelScore[1];
        }

        void Complete()
        {
            // Batch mode skips the saved-progress writes but still completes the run.
            if (!Application.isBatchMode)
            {
                PlayerPrefs.SetInt(Strings.ActsCompletedKey, 4);
                PlayerPrefs.SetInt(TutorialGate.LifeSkeletonKey, 1);
                PlayerPrefs.Save();
                CloudSettings.NotifyChanged();
            }
            TutorialAnalytics.RunCompleted();
            TutorialGate.MarkDone();
            // Pending is cleared so a later Attach does not re-arm the trial.
            Pending = false;
            if (Active == this) Active = null;
            if (world != null && world.Menu != null) world.Menu.ShowYardComplete();
            Destroy(this);
        }

        /// <summary>
        /// Abandons the trial under way, if any, and what was pending with it.
        /// </summary>
        public static void Stop()
        {
            if (Active != null) Active.Abandon();
            // Pending is cleared even when no trial is active.
            Pending = false;
        }

        /// <summary>
        /// Abandons the trial without marking it done, so it returns next time.
        /// </summary>
        public void Abandon()
        {
            // Pending Replay or Complete calls are cancelled so neither fires after abandoning.
            CancelInvoke();
            TutorialAnalytics.RunLeft(Loc.TutorialAbandon);
            Finish(false);
        }
        void Finish(bool home)
        {
            // A card left up is hidden and time resumes, unless the game is paused.
            if (cardUp)
            {
                cardUp = false;
                if (world != null)
                {
                    world.GetComponent<Onboarding>()?.HideCard();
                    if (!world.Input.Paused) Time.timeScale = 1f;
                }
            }
            // The arrival's own OnDestroy restores time if it had not finished.
            if (OnboardingArrival.Active != null) Destroy(OnboardingArrival.Active);
            ArrivalCurtain.Dismiss(0.25f);
            Pending = false;
            if (Active == this) Active = null;
            if (home && world != null && world.Menu != null) world.Menu.ReturnHomeAfterOnboarding();
            Destroy(this);
        }

        void Say(string what)
        {
            line = what;
            lineAt = Time.time;
        }

        void OnGUI()
        {
            // The line hides behind the card, arrival, curtain, replay, pause and menus. It lasts
            // 4 s, or 5 s once won.
            if (!begun || cardUp || OnboardingArrival.Playing || ArrivalCurtain.Up ||
                    (world.GoalReplays != null && world.GoalReplays.Showing) ||
                    string.IsNullOrEmpty(line) || Time.time - lineAt > (won ? 5f : 4f) ||
                    world.Input.Paused || world.Trials.MenuOpen) return;
            float width = Screen.width, height = Screen.height;
            bool caption = won;
            // The win line is a larger caption above the celebration.
            float boardWidth = Mathf.Min(width - 40f, caption ? 760 : 620);
            float boardHeight = caption ? 76 : 52;
            float boardTop = caption ? height * 0.6f : height - 132f;
            GUI.color = new Color(0.03f, 0.08f, 0.11f, 0.72f);
            GUI.DrawTexture(new Rect((width - boardWidth) / 2f, boardTop, boardWidth, boardHeight),
                Texture2D.whiteTexture);
            GUI.color = Color.white;
            CourtStyle.Word(new Rect(0f, boardTop, width, boardHeight),
                caption ? line.ToUpperInvariant()
                : line,
				caption ? 40 : 24,
				true, TextAnchor.MiddleCenter, caption ? CourtStyle.Gold : CourtStyle.Cream);
        }

        void OnDestroy()
        {
            // This runs however the trial ends, restoring the match rule and the guide's scoring.
            if (Active == this) Active = null;
            if (world != null && world.Trials != null)
                world.Trials.Match.GoalEndsMatchFor = -1;
            WizardBot bot = Guide;
            if (bot != null) bot.ScoringAllowed = true;
        }
    }
}
