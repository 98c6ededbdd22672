/*
 * Drives a practice-yard companion by turning queued walks, hops and scripted demonstrations into
 * input for its WizardMotor. Create spawns the motor, attaches this component to the motor's own
 * object, and leaves it immovable facing whatever it watches. Each Update hands the frame to
 * RunAuthoredDemo while a demonstration runs. Otherwise it steers toward walkTo, taking the next
 * route point on arrival, or turns idly toward the watched target. It then fires any due hop and
 * feeds the motor once. Remove tears the companion down, after which Update returns early.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Torrinex {
    // One rehearsal companion in the practice yard: a locally driven WizardMotor that walks, turns,
    // hops, tosses the ball and plays scripted demonstrations.
    public sealed class YardPartner : MonoBehaviour {
        public Courtyard world;
        public WizardMotor motor;
        /// <summary>
        /// Smoothed horizontal heading the walk eases toward; zeroed when a demo starts or while
        /// idling.
        /// </summary>
        Vector3 steer;
        Transform watch;
        /// <summary>
        /// Current target; null means not walking. route holds the points still to follow after it.
        /// </summary>
        Vector3? walkTo;
        bool sprintTo;

        enum Demo { None, StopOnMark, CrossBed, Dash, Glide }
        Demo demo;
        float demoAt;
        TutorialMotion demoMotion;
        Vector3 demoAside;
        public const float DashDemoFrom = 4f;

        public bool Demonstrating => demo != Demo.None;
        // Seconds into the running demonstration; negative when none runs.
        public float DemoElapsed => Demonstrating ? Time.time - demoAt : -1f;
        /// <summary>
        /// True only from 1.2 to 2.8 s into a glide demo; GlideDemoHalf switches from 1 to 2 at the
        /// same 1.2 s mark and stays 2 until the demo ends.
        /// </summary>
        public bool DemoGliding => demo == Demo.Glide && DemoElapsed >= 1.2f && DemoElapsed < 2.8f;
        public int GlideDemoHalf => demo == Demo.Glide ? DemoElapsed < 1.2f ? 1 : 2 : 0;

        /// <summary>
        /// Times on the Time.time clock at which queued hops fire, in queue order.
        /// </summary>
        readonly Queue<float> hops = new Queue<float>();
        readonly Queue<Vector3> route = new Queue<Vector3>();
        float nextHop = -1f;

        // Starting a demonstration drops any walk, route or queued hop first, so a caller never has to
        // clear them itself.
        void BeginDemo(Demo kind, TutorialMotion motion, Vector3 aside) {
            // Ends any tutorial motion still running before the new one begins, so a demo started
            // over another replaces it.
            motor.EndTutorialMotion();
            demo = kind;
            demoMotion = motion;
            demoAside = aside;
            demoAt = Time.time;
            walkTo = null;
            route.Clear();
            hops.Clear();
            steer = Vector3.zero;
            motor.BeginTutorialMotion();
        }

        public void DemoStopOnMark(Vector3 mark, Vector3 aside) =>
            BeginDemo(Demo.StopOnMark, TutorialMotion.Stop(motor.transform.position, mark, aside), aside);

        public void DemoCrossBed(float lipZ, Vector3 aside) => BeginDemo(Demo.CrossBed,
            TutorialMotion.Cross(motor.transform.position, lipZ, TrialChamber.Origin.z + PracticeYardLayout.BedFar, aside), aside);

        public void DemoDash(Vector3 ring, Vector3 aside, params Vector3[] via) =>
            BeginDemo(Demo.Dash, TutorialMotion.Dash(motor.transform.position, ring, aside, via), aside);

        public void DemoGlide(Vector3 start, float turnZ, float letGoZ, Vector3 aside) =>
            BeginDemo(Demo.Glide, TutorialMotion.Glide(start, turnZ, letGoZ, aside), aside);

        void RunAuthoredDemo() {
            if (motor.input.Paused) {
                demoAt += Time.deltaTime; // opening a pause menu must not run the demonstration away
                return;
            }
            float elapsed = DemoElapsed;
            // The motion is a pure function of elapsed time, so shifting demoAt during a pause
            // freezes it exactly where it was.
            demoMotion.Sample(elapsed, out Vector3 position, out Vector3 facing, out float travel);
            // Grounded while within a small band above the motion's floor.
            bool grounded = position.y <= demoMotion.Floor + 0.04f;
            // The last argument is true only from 1.4 to 1.75 s into a dash demo.
            motor.TutorialPose(position, facing, travel, grounded, DemoGliding,
                demo == Demo.Dash && elapsed >= 1.4f && elapsed < 1.75f);
            if (elapsed < demoMotion.Duration) {
                return;
            }
            // Once the sampled motion passes its Duration, the partner stays immovable, turned
            // toward the watched target if there is one.
            demo = Demo.None;
            motor.EndTutorialMotion();
            motor.Immovable = true;
            if (watch != null) {
                motor.Face(watch.position);
            }
        }

        public static YardPartner Create(Courtyard world, Vector3 position, Transform watch) {
            WizardMotor motor = world.CreateTutorialPartner(position);
            YardPartner partner = motor.gameObject.AddComponent<YardPartner>();
            partner.world = world;
            partner.motor = motor;
            partner.watch = watch;
            motor.Immovable = true;
            motor.Face(watch != null ? watch.position : position + Vector3.forward);
            return partner;
        }

        public void Watch(Transform target) => watch = target;
        public void Cheer(int hopsWanted = 2, float delay = 0.25f) {
            for (int i = 0; i < hopsWanted; i++) {
                // With the defaults, hops fire 0.25 s and 0.80 s from now, 0.55 s apart.
                hops.Enqueue(Time.time + delay + i * 0.55f);
            }
        }

        // A single target drops any remaining route, so retargeting mid-walk never mixes two walks.
        public void WalkTo(Vector3 point) {
            route.Clear();
            Head(point);
        }

        void Head(Vector3 point) {
            walkTo = point;
            sprintTo = false;
        }

        public bool Routing => route.Count > 0;

        public void SprintTo(Vector3 point) {
            walkTo = point;
            sprintTo = true;
        }

        /// <summary>
        /// The first point becomes the walk target at once, and later ones follow in order as each
        /// is reached. An empty call only clears the route.
        /// </summary>
        public void Walk(params Vector3[] points) {
            route.Clear();
            foreach (Vector3 p in points) {
                route.Enqueue(p);
            }
            if (route.Count > 0) {
                Head(route.Dequeue());
            }
        }

        /// <summary>
        /// nextHop keeps this true for 0.2 s after the last hop fires.
        /// </summary>
        public bool Busy => walkTo != null || hops.Count > 0 || Time.time < nextHop || Demonstrating;

        public void Roll(Vector3 from, Vector3 velocity) {
            motor.Face(from + velocity);
            Vector3 gap = from - motor.transform.position;
            gap.y = 0f;
            if (gap.magnitude < 1.4f) {
                // A start too close to the partner is pushed out to 1.4 m, keeping its height.
                from = motor.transform.position + (gap.sqrMagnitude > 0.01f ? gap.normalized : velocity.normalized)
                    * 1.4f + Vector3.up * from.y + Vector3.down * motor.transform.position.y;
            }
            world.Ember.gameObject.SetActive(true);
            world.Ember.Teleport(from, velocity);
        }

        // Throws the ball from in front of the partner on an arc that reaches the landing point after
        // the given seconds, then hops once.
        public void Toss(Vector3 landing, float seconds = 1.1f) {
            motor.Face(landing);
            // Launches 1 m out along the casting direction and 0.2 m up from the force anchor, so
            // the ball starts clear of the body.
            Vector3 launch = motor.ForceAnchor + motor.CastingDirection * 1f + Vector3.up * 0.2f;
            // Uses the tuned ember gravity when positive, else the magnitude of the physics
            // gravity.
            float gravity = world.tuning != null && world.tuning.emberGravity > 0f
                ? world.tuning.emberGravity : Mathf.Abs(Physics.gravity.y);
            Vector3 delta = landing - launch;
            float dy = delta.y;
            delta.y = 0f;
            // Solves the ballistic arc so the ball covers the offset in exactly `seconds`: with a
            // level landing 4.4 m away, 1.1 s and gravity 9.81, that is 4 m/s across and about
            // 5.40 m/s up.
            Vector3 velocity = delta / seconds + Vector3.up * (dy / seconds + 0.5f * gravity * seconds);
            world.Ember.gameObject.SetActive(true);
            world.Ember.Teleport(launch, velocity);
            Cheer(1, 0.1f);
        }

        void Update() {
            if (motor == null || motor.input == null) {
                return; // removed
            }
            Vector2 moveInput = Vector2.zero;
            bool leap = false, sprint = false;
            if (Demonstrating) {
                RunAuthoredDemo();
                return;
            }
            // Only sprints are cancelled by a fall more than 0.5 m below the chamber floor; the
            // rest of the route is dropped too.
            if (walkTo.HasValue && sprintTo && motor.transform.position.y < TrialChamber.Origin.y - 0.5f) {
                walkTo = null; // fell below the floor: the sprint is over
                route.Clear();
            }
            if (walkTo.HasValue) {
                Vector3 delta = Vector3.ProjectOnPlane(walkTo.Value - motor.transform.position, Vector3.up);
                bool more = route.Count > 0;
                // Arrival radius is 1.2 m for a sprint, 1.5 m for a waypoint with more to come,
                // and 0.6 m for the final stop.
                if (delta.magnitude < (sprintTo ? 1.2f : (more ? 1.5f : 0.6f))) {
                    walkTo = null;
                    if (route.Count > 0) {
                        Head(route.Dequeue());
                    }
                } else {
                    Vector3 want = delta.normalized;
                    if (watch != null) {
                        Vector3 awayFromWatch = Vector3.ProjectOnPlane(motor.transform.position - watch.position, Vector3.up);
                        // Within 2.2 m of the watched target and heading toward it, the wish is
                        // bent away. At 1.2 m, the away direction is added with weight 1.5 before
                        // renormalising.
                        if (awayFromWatch.magnitude < 2.2f && Vector3.Dot(want, -awayFromWatch.normalized) > 0f) {
                            want = (want + awayFromWatch.normalized * (2.2f - awayFromWatch.magnitude) * 1.5f).normalized;
                        }
                    }
                    // Snaps to the wish from rest; otherwise the blend factor 1 − e^(−7·dt) makes
                    // the easing independent of frame rate, about 0.11 a frame at 60 fps.
                    steer = steer.sqrMagnitude < 0.01f ? want
                        : Vector3.Slerp(steer, want, 1f - Mathf.Exp(-7f * Time.deltaTime)).normalized;
                    motor.TurnToward(motor.transform.position + steer, 420f * Time.deltaTime);
                    // The steer is expressed in the view's movement frame, as the x and y of the
                    // stick input.
                    Vector3 fwd = motor.view.MovementForward, right = Vector3.Cross(Vector3.up, fwd);
                    // On the final leg, speed eases down with distance: at 3 m gait is 0.55, at
                    // 0.8 m it is 0.55 × 0.5 = 0.275, never below 0.55 × 0.45.
                    float gait = sprintTo ? 1f : (more ? 0.7f : 0.55f * Mathf.Clamp(delta.magnitude / 1.6f, 0.45f, 1f));
                    moveInput = new Vector2(Vector3.Dot(steer, right), Vector3.Dot(steer, fwd)) * gait;
                    sprint = sprintTo;
                }
            } else if (watch != null && motor.OnSolidGround) {
                // Every 2.5–6 s a new offset of up to ±25° is picked, so the idle gaze drifts.
                if (Time.time > nextIdleTurn) {
                    idleTurn = Random.Range(-25f, 25f);
                    nextIdleTurn = Time.time + Random.Range(2.5f, 6f);
                }
                Vector3 back = watch.position - motor.transform.position;
                back.y = 0f;
                steer = Vector3.zero;
                if (back.sqrMagnitude > 0.25f) {
                    // The offset fades with distance and vanishes at 6 m or beyond. Within 0.5 m
                    // of the target no turn happens.
                    motor.TurnToward(motor.transform.position + Quaternion.Euler(0f, idleTurn * Mathf.Clamp01(1f - back.magnitude / 6f), 0f) * back,
                        150f * Time.deltaTime);
                }
            }
            // At most one due hop fires per frame.
            if (hops.Count > 0 && Time.time >= hops.Peek()) {
                hops.Dequeue();
                leap = true;
                nextHop = Time.time + 0.2f;
            }
            // Input is fed every frame, including a zero stick while idle.
            motor.input.Feed(moveInput, Vector2.zero, 0f, 0f, false, leap, false, sprint);
        }

        float nextIdleTurn;
        float idleTurn;

        public void Remove() {
            // Safe to call more than once.
            if (motor == null) {
                return;
            }
            motor.EndTutorialMotion(); // a rehearsal closed mid-demonstration must not leave it running
            world.Ember.RemoveTutorialCaster(motor);
            // This component lives on motor.gameObject, so it is destroyed with it. Clearing motor
            // first makes any remaining Update return early.
            Destroy(motor.view.gameObject);
            Destroy(motor.gameObject);
            motor = null;
        }
    }
}
