using System;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

namespace Torrinex
{
    /// The tutorial as an offer, with a going-in rule: keep every account that
    /// has been playing, show it to an account that has not. PlayFab has no
    /// first-login signal, so this infers "new" from an empty settings slot.
    /// Settings are the one piece of prefs account state that crosses devices,
    /// so an empty read means this account never touched them anywhere, and a
    /// reinstall keeps its answer because the read is the authority.
    /// The account record wins in both directions. Its per-title key is a local
    /// memo of a once-a-session server read. New player, new device: no memo,
    /// the slot decides.
    /// Two more rules ride the same read. A record that already answered (done or
    /// skipped) puts the tutorial away even on an account with no settings,
    /// because an older build's answer is as good as a settings write. And an
    /// answer kept on this computer is written back to the account record.
    public static partial class TutorialGate
    {
        public const string RecordKey = "onboarding.v1";
        public const string Done = "done";
        public const string Existing = "existing";
        public const string Needed = "required";
        public const string Skipped = "skipped";
        // The memo holds the last decided state, so returning from battle does
        // not flash the station or the map, and rewrites only on a change.
        static State state;
        static string resolvedFor;
        static bool preview;
        static int previewRevision;
        /// Editor check fixture only: the session has no player, so the
        /// account read that decides this in a client never runs.
        public static bool RequiredForChecks;
        /// Bumped on every change of this gate's state, so a reader can tell
        /// whether what it began under is still the settled state.
        static int version;
        public static int Version { get => version; private set => version = value; }
        /// <summary>
        /// In batch mode, or with a certain command-line argument present, every account path
        /// returns early and Required reads RequiredForChecks.
        /// </summary>
        static bool Live => !Application.isBatchMode &&
            Array.IndexOf(Environment.GetCommandLineArgs(), caa.eei.aLM()) < 0;
        /// The player is trying it now. While this holds the gate reports the
        /// tutorial as required, so every surface works exactly as on the first
        /// visit. Everything is undone the moment the preview ends. Current
        /// administrator only, enforced at each point of use: a demoted admin
        /// cannot rely on a preview left behind.
        public static bool Previewing =>
            preview && previewRevision == PlayFabAccount.Instance.Revision &&
            PlayerAccess.IsAdmin;
        /// The one flag every surface reads instead of asking TutorialProgress.
        /// Resolving asks the account server once and never reads defaults as an
        /// answer; until it settles, everything behaves as before this system
        /// existed. Not-Required deliberately includes Checking: holding back an
        /// established player's badges, challenges and invitations while they
        /// wait for the account read would reintroduce the exact illegibility
        /// this system exists to remove.
        public static bool Required
        {
            get
            {
                if (Previewing) { return true; }
                if (!Live) { return RequiredForChecks; }
                // The decision counts only for the player it was made for, so a previous account's
                // Required never carries into the next sign-in.
                return state == State.Required &&
                    PlayFabAccount.Instance.SignedIn &&
                    resolvedFor == PlayFabAccount.Instance.PlayerId;
            }
        }
        /// <summary>
        /// True from sign-in until Resolve or ResolveUnread settles for this player id. Always
        /// false when signed out.
        /// </summary>
        public static bool Checking =>
            Live && !Previewing && PlayFabAccount.Instance.SignedIn &&
            resolvedFor != PlayFabAccount.Instance.PlayerId;
        /// The friends window stays shut only while the account read is in flight.
        public static bool FriendsAllowed => !Checking;
        /// The gate around the social surface, in one place so World and
        /// Courtyard cannot disagree about it and neither can promise an action
        /// the other refuses: while Required, Checking, or while the courtyard
        /// tutorial is active, nobody adds or invites.
        public static bool SocialAllowed(Courtyard world) =>
            !Required && !Checking &&
            (world == null || !world.TutorialActive);
        /// <summary>
        /// Title id and player id both go into the key, so different titles or accounts on one
        /// computer keep separate memos.
        /// </summary>
        static string PrefsKey(string playerId) =>
            caa.eei.bPz() + PlayFabShopSettings.Current.titleId + caa.eei.Hc() + playerId;
        /// <summary>
        /// Pure and order-sensitive: the record's own answer is checked before this computer's
        /// flags, and a done flag here outranks a skipped one. A non-null adopt is what the account
        /// record should be rewritten to. Null means the record already holds the answer.
        /// </summary>
        public static (State state, string adopt) Decide(
            bool doneOnThisComputer, string record, bool accountHadSettings,
            bool skippedOnThisComputer = false)
        {
            // A record already answered this way returns first and adopts nothing, so flags on
            // this computer can never overrule it.
            if (record == caa.eei.bpA() || record == caa.eei.bpa())
            {
                return (State.Open, null);
            }
            if (doneOnThisComputer)
            {
                return (State.Open, caa.eei.bpA());
            }
            if (record == caa.eei.BJD()) { return (State.Open, null); }
            if (skippedOnThisComputer)
            {
                return (State.Open, caa.eei.BJD());
            }
            if (record == caa.eei.bpB()) { return (State.Required, null); }
            // No record and no settings anywhere: required, and the answer is written so another
            // device gets it from the record alone.
            if (!accountHadSettings)
            {
                return (State.Required, caa.eei.bpB());
            }
            return (State.Open, caa.eei.bpa());
        }

        internal static void Resolve(string playerId, string record, bool accountHadSettings)
        {
            if (!Live || string.IsNullOrEmpty(playerId)) { return; }
            (State want, string adopt) = Decide(
                PlayerPrefs.GetInt(PrefsKey(playerId), 0) == 1, record,
                accountHadSettings,
                PlayerPrefs.GetInt(PrefsKey(playerId) + caa.eei.bpb(), 0) == 1);
            if (want == State.Open)
            {
                // The memo follows the account's outcome, here only: a record
                // answered away from this computer writes no local flags at
                // sign-in, so without this the same computer signed back in
                // would be offered all over again.
                bool skipped = (adopt ?? record) == caa.eei.BJD();
                // The two memo flags are written as opposites, so a later read of either one
                // yields the same outcome.
                PlayerPrefs.SetInt(PrefsKey(playerId), skipped ? 0 : 1);
                PlayerPrefs.SetInt(PrefsKey(playerId) + caa.eei.bpb(), skipped ? 1 : 0);
                PlayerPrefs.Save();
            }
            // Write is fire-and-forget: Settle runs before the server answers, and a failed write
            // is only logged.
            if (adopt != null) { Write(adopt); }
            Settle(want, playerId);
            Debug.Log(caa.eei.bpC() + want + caa.eei.bpc() +
                (record ?? caa.eei.@if()) + caa.eei.bpD() + accountHadSettings +
                (adopt != null ? caa.eei.bpd() + adopt : caa.eei.E()));
        }

        internal static void ResolveUnread(string playerId)
        {
            if (!Live || string.IsNullOrEmpty(playerId)) { return; }
            // Decides from this computer alone: any one of four markers opens the gate. The last
            // two keys are not per player, so they open it for every account here.
            Settle((PlayerPrefs.GetInt(PrefsKey(playerId), 0) == 1 ||
                PlayerPrefs.GetInt(PrefsKey(playerId) + caa.eei.bpb(), 0) == 1 ||
                PlayerPrefs.GetInt(caa.eei.Bdg(), 0) == 1 ||
                PlayerPrefs.HasKey(caa.eei.aGh()))
                ? State.Open : State.Required, playerId);
            Debug.Log(caa.eei.bpE() + state);
        }

        static void Settle(State want, string playerId)
        {
            // Version moves only on a real change, so a repeated resolve with the same answer does
            // not disturb readers comparing it.
            bool changed = state != want || resolvedFor != playerId;
            state = want;
            resolvedFor = playerId;
            if (changed) { Version++; }
        }
        /// The one path that opens the gate: finished or already knew how.
        public static void MarkDone()
        {
            // During a preview, finishing only ends the preview, so an administrator's trial never
            // marks their own account.
            if (Previewing) { UndoPreview(); return; }
            // Cleared before the Live check so check fixtures also see the gate open.
            RequiredForChecks = false;
            if (!Live) { return; }
            PlayFabAccount account = PlayFabAccount.Instance;
            if (!account.SignedIn) { return; }
            PlayerPrefs.SetInt(PrefsKey(account.PlayerId), 1);
            // Clearing the skip flag keeps done and skipped from both holding.
            PlayerPrefs.DeleteKey(PrefsKey(account.PlayerId) + caa.eei.bpb()); PlayerPrefs.Save(); Write(caa.eei.bpA());
            Settle(State.Open, account.PlayerId);
        }
        /// Lets go without being done. Persisted, so the station does not
        /// reappear on the next visit or device.
        public static void Skip()
        {
            if (Previewing) { UndoPreview(); return; }
            RequiredForChecks = false;
            if (!Live) { return; }
            PlayFabAccount account = PlayFabAccount.Instance;
            if (!account.SignedIn) { return; }
            PlayerPrefs.SetInt(PrefsKey(account.PlayerId) + caa.eei.bpb(), 1);
            PlayerPrefs.Save();
            Write(caa.eei.BJD()); Settle(State.Open, account.PlayerId);
        }

        /// Shows the tutorial to a current administrator, whatever their prefs
        /// say, for as long as they stay this session. Undone on UndoPreview and
        /// the instant the administrator flag is seen missing, so mutating the
        /// local prefs flag cannot keep it.
        public static void Preview()
        {
            if (!PlayerAccess.IsAdmin) { return; }
            preview = true;
            previewRevision = PlayFabAccount.Instance.Revision;
            Version++;
        }

        public static void UndoPreview()
        {
            // No bump when nothing was previewing.
            if (!preview) { return; }
            preview = false;
            Version++;
        }

        /// Stores the answer in the account's user data. A failure is logged.
        static async void Write(string value)
        {
            PlayFabAccount account = PlayFabAccount.Instance;
            if (!account.SignedIn) { return; }
            try
            {
                await PlayFabAccount.Call<UpdateUserDataResult>((ok, fail) =>
                    account.Client.UpdateUserData(new UpdateUserDataRequest
                    {
                        Permission = UserDataPermission.Private,
                        Data = new System.Collections.Generic.Dictionary<string, string>
                        { [caa.eei.bws()] = value }
                    }, ok, fail));
            }
            catch (Exception e)
            {
                Debug.LogWarning(caa.eei.CPj() + value + caa.eei.bSn() + e.GetType().Name);
            }
        }
        public enum State { Open, Required }
    }

    /// Movement shapes for the act, evaluated from one timeline.
    /// Position helpers, not animation clips.
    public sealed class TutorialMotion
    {
        public float Duration { get; private set; }
        public float Floor { get; private set; }
        readonly AnimationCurve x = new AnimationCurve(), y = new AnimationCurve(),
            z = new AnimationCurve(), yaw = new AnimationCurve();
        TutorialMotion(Vector3 start) { Floor = start.y; }
        TutorialMotion Key(float time, Vector3 at, float heading = 0)
        {
            // Duration becomes the latest key's time, so keys must be added in increasing time
            // order.
            x.AddKey(time, at.x); y.AddKey(time, at.y); z.AddKey(time, at.z); yaw.AddKey(time, heading); Duration = time; return this;
        }
        TutorialMotion Smooth()
        {
            var curves = new[] { x, y, z, yaw };
            foreach (var curve in curves)
                for (int i = 0; i < curve.length; i++)
                {
                    curve.SmoothTangents(i, 0);
                }
            return this;
        }
        public void Sample(float t, out Vector3 position, out Vector3 velocity, out float heading)
        {
            t = Mathf.Clamp(t, 0, Duration);
            position = At(t);
            heading = yaw.Evaluate(t);
            // The velocity uses a 0.01 s difference each side, one-sided at the ends. At t = 0 it
            // uses 0 and 0.01.
            float before = Mathf.Max(0, t - .01f), after = Mathf.Min(Duration, t + .01f);
            velocity = after > before ? (At(after) - At(before)) / (after - before) : Vector3.zero;
            // At the end the figure is stopped outright instead of carrying the last slope.
            if (t >= Duration) { velocity = Vector3.zero; }
        }
        /// <summary>
        /// Clamping to Floor stops smoothed tangents from overshooting below the starting height.
        /// </summary>
        Vector3 At(float t) => new Vector3(x.Evaluate(t), Mathf.Max(Floor, y.Evaluate(t)), z.Evaluate(t));
        /// Glides in, slows by the signpost, reads the posted splits, then crisps
        /// away as though stopping were a mistake.
        public static TutorialMotion Stop(Vector3 start, Vector3 mark, Vector3 aside)
        {
            // Targets are flattened to the start height so headings come from yaw alone.
            mark.y = aside.y = start.y;
            float turn = Quaternion.LookRotation(mark - start).eulerAngles.y;
            return new TutorialMotion(start)
                .Key(0, start, turn)
                .Key(.65f, Vector3.Lerp(start, mark, .63f), turn)
                .Key(1.3f, mark, turn).Key(1.65f, mark, turn)
                .Key(1.9f, mark + Vector3.up * .6f, turn)
                .Key(2.15f, mark, turn).Key(2.4f, mark, 270)
                .Key(3.6f, aside, 270).Smooth();
        }
        /// Eases into a slide, rises over the obstacles between near and far,
        /// then settles onward and turns aside.
        public static TutorialMotion Cross(Vector3 start, float near, float far, Vector3 aside)
        {
            float floor = start.y;
            aside.y = floor;
            Vector3 P(float z, float y = 0) => new Vector3(start.x, floor + y, z);
            return new TutorialMotion(start)
                .Key(0, start, 0).Key(.8f, P(near - 1.7f), 0).Key(1f, P(near - 1), 0)
                .Key(1.35f, P(Mathf.Lerp(near, far, .22f), 1.65f), 0)
                .Key(1.57f, P(Mathf.Lerp(near, far, .35f), 1.4f), 0)
                .Key(2.12f, P(Mathf.Lerp(near, far, .64f), 3.1f), 0)
                .Key(2.85f, P(far + 1.2f), 0).Key(3.1f, P(far + 1.8f), 0).Key(3.8f, aside, 315)
                .Smooth();
        }
        /// Runs straight along the world Z axis through the turn to the release
        /// point, then settles aside. Heading stays world-aligned.
        public static TutorialMotion Glide(Vector3 start, float turn, float release, Vector3 aside)
        {
            Vector3 P(float z) => new Vector3(start.x, start.y, z);
            aside.y = start.y;
            return new TutorialMotion(start)
                .Key(0, start, 0).Key(.9f, P(turn), 0).Key(1.2f, P(turn + 1.6f), 0)
                .Key(2.8f, P(release), 0).Key(3.5f, P(release + .5f), 0)
                .Key(4.2f, aside, 0).Smooth();
        }
        /// Enters at an approach pace, takes the ring through, then follows the
        /// given waypoints at a steady pace and stops aside.
        public static TutorialMotion Dash(Vector3 start, Vector3 ring, Vector3 aside, Vector3[] via)
        {
            ring.y = aside.y = start.y;
            Vector3 heading = Vector3.ProjectOnPlane(ring - start, Vector3.up).normalized;
            float y = Quaternion.LookRotation(heading).eulerAngles.y;
            var m = new TutorialMotion(start)
                .Key(0, start, y)
                .Key(.8f, ring - heading * 6.2f, y).Key(1.4f, ring - heading * 4, y)
                .Key(1.75f, ring + heading * 1.4f, y).Key(2.15f, ring + heading * 1.6f, y);
            float t = 2.15f;
            Vector3 prev = ring + heading * 1.6f;
            // A null via is allowed, and aside is always the last waypoint.
            var points = new System.Collections.Generic.List<Vector3>(via ?? Array.Empty<Vector3>());
            points.Add(aside);
            foreach (Vector3 v in points)
            {
                Vector3 q = v;
                q.y = start.y;
                Vector3 d = q - prev;
                // Each leg takes its length at 5.8 units per second, but at least 0.2 s. For
                // example, 11.6 units gives 2 s and 0.5 units gives 0.2 s.
                t += Mathf.Max(.2f, d.magnitude / 5.8f);
                // A near-zero leg keeps the previous heading instead of looking along a zero
                // vector.
                float h = d.sqrMagnitude > .001f ? Quaternion.LookRotation(d).eulerAngles.y : y;
                // DeltaAngle keeps yaw continuous rather than wrapped. For example, y 350 toward h
                // 10 gives 370, not 10, so the smoothed curve does not spin back through 180.
                y += Mathf.DeltaAngle(y, h);
                m.Key(t, q, y); prev = q;
            }
            return m.Smooth();
        }
    }

    /// Entry motion for UI: one timeline does position, scale and fade, and a
    /// newer motion replaces an older one without a jump. No visual state
    /// survives its end: rest positions are captured on enter and restored
    /// when the motion ends, is replaced or is destroyed.
    public sealed class UiMotion : MonoBehaviour
    {
        /// Accessibility: the only answer for a player who turns motion off. Wins.
        public static bool Reduced;
        /// Runs the motion even in batch mode, where it is otherwise skipped.
        public static bool EvenInBatchMode;

        public static void Enter(Component target, float seconds = .16f, float rise = 10, float scaleFrom = 1)
        {
            if (target == null) { return; }
            var old = target.GetComponent<UiMotion>();
            // The old motion is restored before removal, so the new rest capture reads the true
            // rest pose, not a mid-motion one.
            if (old != null) { old.Restore(); UnityEngine.Object.DestroyImmediate(old); }
            // Returning after the old motion is removed leaves the surface at rest when motion is
            // off.
            if (Reduced || Application.isBatchMode && !EvenInBatchMode) { return; }
            var m = target.gameObject.AddComponent<UiMotion>();
            // The 0.05 s floor keeps the division in Update away from zero.
            m.seconds = Mathf.Max(.05f, seconds); m.rise = rise; m.scaleFrom = scaleFrom;
            m.group = target.GetComponent<CanvasGroup>();
            if (m.group == null) m.group = target.gameObject.AddComponent<CanvasGroup>();
            m.rect = target as RectTransform ?? target.GetComponent<RectTransform>();
            m.rest = m.rect != null ? m.rect.anchoredPosition : Vector2.zero;
            // Unscaled time lets entries finish while the time scale is zero.
            m.started = Time.unscaledTime;
            // Applied at once so the first rendered frame is already transparent and lowered.
            m.Apply(0);
        }
        CanvasGroup group; RectTransform rect; Vector2 rest;
        float started, seconds, rise, scaleFrom = 1; bool done, restored;
        void Apply(float t)
        {
            // Ease-out-quad built from basic multiplication: an authored curve would
            // be a resource shared with the Inspector, and no tuning belongs there.
            float k = 1 - (1 - t) * (1 - t);
            if (group != null) { group.alpha = k; }
            if (rect != null)
            {
                // For example, with rise 10 and k 0.75 the rect sits 2.5 units below rest.
                rect.anchoredPosition = rest + Vector2.down * (rise * (1 - k));
                // Scale is touched only when asked for, so a surface's own scale is left alone
                // otherwise.
                if (scaleFrom != 1) { rect.localScale = Vector3.one * Mathf.Lerp(scaleFrom, 1, k); }
            }
        }
        void Update()
        {
            if (done) { return; }
            float t = Mathf.Clamp01((Time.unscaledTime - started) / seconds);
            Apply(t);
            if (t >= 1) { done = true; Restore(); Destroy(this); }
        }
        /// Puts the rest pose back. Called when the motion finishes, when a newer
        /// one replaces it, and on destroy, because the rest position was sampled
        /// at the moment the motion arrived; a surface torn down mid-motion would
        /// otherwise hand its half-settled position to whatever opens next.
        public void Restore()
        {
            // Restore runs once even though finishing, replacing and OnDestroy all call it.
            if (restored) { return; }
            restored = true;
            if (group != null) { group.alpha = 1; }
            if (rect != null)
            {
                rect.anchoredPosition = rest;
                if (scaleFrom != 1) { rect.localScale = Vector3.one; }
            }
        }
        void OnDestroy() { Restore(); }
    }
}
