using UnityEngine;

namespace Torrinex
{
    // A silent projection of the exact next-contact playout: same moving-sphere probes and bounce
    // resolution, no moved bodies, gameplay fields, audio, events, or exit transition.
    public sealed class StrikeTrajectory
    {
        /// <summary>
        /// The points array must hold at least this many entries, or Sample returns only the start
        /// point.
        /// </summary>
        public const int Capacity = 72;
        const int Steps = 64, MaxContacts = 4;
        const float Skin = 0.002f;
        /// <summary>
        /// Shared buffers are overwritten on every Sample call.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[32];
        readonly Collider[] overlaps = new Collider[32];

        public int Contacts { get; private set; }
        public Vector3 ExitVelocity { get; private set; }

        bool Admissible(SphereCollider sphere, Collider other)
        {
            return other != null && other != sphere
                && !Physics.GetIgnoreLayerCollision(sphere.gameObject.layer, other.gameObject.layer)
                && !Physics.GetIgnoreCollision(sphere, other);
        }

        /// <summary>
        /// Precedence is Maximum, then Multiply, then Minimum, then Average. The higher-ranked of
        /// the two modes is used.
        /// </summary>
        static int Priority(PhysicsMaterialCombine c) => c == PhysicsMaterialCombine.Maximum ? 3
            : c == PhysicsMaterialCombine.Multiply ? 2
            : c == PhysicsMaterialCombine.Minimum ? 1 : 0;

        static float Combine(float a, float b, PhysicsMaterialCombine ca, PhysicsMaterialCombine cb)
        {
            var combine = Priority(ca) >= Priority(cb) ? ca : cb;
            return combine == PhysicsMaterialCombine.Maximum ? Mathf.Max(a, b)
                : combine == PhysicsMaterialCombine.Minimum ? Mathf.Min(a, b)
                : combine == PhysicsMaterialCombine.Multiply ? a * b : (a + b) * .5f;
        }

        /// <summary>
        /// A moving or dynamic body ends the preview, because its own motion is not projected.
        /// </summary>
        static bool OwnsMotion(Collider collider) =>
            collider is CharacterController || (collider.attachedRigidbody != null
                && (!collider.attachedRigidbody.isKinematic
                    || collider.attachedRigidbody.linearVelocity.sqrMagnitude > 1e-4f));

        // Material interaction only: the current tangential relative speed picks static
        // or dynamic Coulomb opposition, and its authored rotational inertia leaves a separate angular
        // state. There is no surface-specific programmed curve override.
        static Vector3 Bounce(SphereCollider sphere, Collider surface, Vector3 velocity,
            Vector3 normal, float radius, ref Vector3 spin)
        {
            var speed = -Vector3.Dot(velocity, normal);
            // A separating or resting contact leaves velocity unchanged.
            if (speed <= 0) return velocity;
            var body = sphere.sharedMaterial; var material = surface.sharedMaterial;
            var restitution = Combine(body != null ? body.bounciness : 0f,
                material != null ? material.bounciness : 0f,
                body != null ? body.bounceCombine : default, material != null ? material.bounceCombine : default);
            // Below the engine's bounce threshold the contact does not rebound.
            if (speed < Physics.bounceThreshold) restitution = 0;
            // Cancels the approach speed and adds the restitution share. Speed 4 with restitution
            // .5 gives 6 along the normal.
            var normalSpeed = speed * (1f + restitution);
            var arm = -normal * radius;
            var contactVelocity = Vector3.ProjectOnPlane(velocity + Vector3.Cross(spin, arm), normal);
            var sCombine = body != null ? body.frictionCombine : default;
            var dCombine = material != null ? material.frictionCombine : default;
            var staticF = Combine(body != null ? body.staticFriction : .6f,
                material != null ? material.staticFriction : .6f, sCombine, dCombine);
            var dynamicF = Combine(body != null ? body.dynamicFriction : .6f,
                material != null ? material.dynamicFriction : .6f, sCombine, dCombine);
            const float slidingAcceleration = 3.5f;
            var tangent = contactVelocity.magnitude / slidingAcceleration;
            // Tangential change stays within the static cone, otherwise within dynamic friction.
            // Slip 7 gives 2; with normalSpeed 6 and dynamicF .6 it caps at 2 either way.
            var coefficient = tangent <= staticF * normalSpeed ? tangent : Mathf.Min(tangent, dynamicF * normalSpeed);
            var impulse = -contactVelocity.normalized * coefficient;
            velocity += normal * normalSpeed + impulse;
            // Leave sign outside the sphere inertia quotient. The drift impulse acting at contact
            // produces the same positive spin state as elsewhere in the ball system.
            spin += Vector3.Cross(arm, impulse) / (.4f * radius * radius);
            // Named instrument, not surface-name policy: the tagged face gives up its spin and
            // scales and caps the exit speed.
            if (surface.TryGetComponent<AbsorbingBackboard>(out var backboard)
                && Vector3.Dot(normal, -backboard.transform.forward) > .7f)
            {
                velocity = Vector3.ClampMagnitude(velocity * backboard.retainedSpeed, backboard.maximumExitSpeed);
                spin = Vector3.zero;
            }
            return velocity;
        }

        public int Sample(SphereCollider sphere, Vector3 start, Vector3 velocity, float gravity,
                          float drag, float distance, Vector3[] points)
        {
            Contacts = 0;
            ExitVelocity = velocity;
            points[0] = start;
            if (sphere == null || points.Length < Capacity || distance <= 0) return 1;
            var scale = sphere.transform.lossyScale;
            var radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            if (radius <= 0) return 1;
            var body = sphere.attachedRigidbody;
            var spin = body != null ? body.angularVelocity : Vector3.zero;
            var position = start;
            int count = 1;
            int found = Physics.OverlapSphereNonAlloc(position, radius + Skin, overlaps, ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped overlaps, so the preview stops at the start rather
            // than use an incomplete set.
            if (found == overlaps.Length) return count;
            for (int i = 0; i < found; i++)
            {
                var other = overlaps[i];
                if (!Admissible(sphere, other)) continue;
                var rotation = sphere.transform.rotation;
                // ComputePenetration takes the transform pose, so the scaled centre offset is
                // removed from the sphere's position.
                var ballOrigin = position - rotation * Vector3.Scale(sphere.center, sphere.transform.lossyScale);
                if (!Physics.ComputePenetration(sphere, ballOrigin, rotation, other,
                    other.transform.position, other.transform.rotation, out var separateDirection,
                    out var separateDistance)) continue;
                // Starting inside a moving body ends the preview with no contact counted.
                if (OwnsMotion(other)) return count;
                position += separateDirection * (separateDistance + Skin);
                // A depenetration push also resolves into the surface's normal like any other
                // contact.
                if (Vector3.Dot(velocity, separateDirection) < 0)
                {
                    velocity = Bounce(sphere, other, velocity, separateDirection, radius, ref spin);
                    Contacts++;
                }
            }
            if ((position - start).sqrMagnitude > 1e-6f) points[count++] = position;
            // Step length follows the physics step, clamped to 1/120 to 1/30 s.
            var dt = Mathf.Clamp(Time.fixedDeltaTime, 1f / 120f, 1f / 30f);
            // Stopping one short of Capacity leaves room for the per-step point at the end, so
            // writes stay in bounds.
            for (int step = 0; step < Steps && count < Capacity - 1 && distance > .001f; step++)
            {
                velocity += Vector3.down * (gravity * dt);
                velocity *= Mathf.Max(0, 1 - Mathf.Max(0, drag) * dt);
                if (body != null) spin *= Mathf.Max(0, 1 - body.angularDamping * dt);
                var remaining = dt;
                // Resolves at most three contacts within one time step.
                for (int contact = 0; contact < 3 && remaining > 1e-5f && distance > .001f; contact++)
                {
                    // The cast never reaches past the remaining preview distance.
                    var bounded = Mathf.Min(velocity.magnitude * remaining, distance);
                    if (bounded < 1e-5f) break;
                    var direction = velocity.normalized;
                    int found2 = Physics.SphereCastNonAlloc(position, radius, direction, hits, bounded,
                        ~0, QueryTriggerInteraction.Ignore);
                    if (found2 == hits.Length) { ExitVelocity = velocity; return count; } // ambiguous candidate set: stop, not stall
                    float admissible = float.PositiveInfinity;
                    RaycastHit chosen = default;
                    for (int h = 0; h < found2; h++)
                    {
                        var hit = hits[h];
                        if (!Admissible(sphere, hit.collider) || hit.distance >= admissible) continue;
                        // Coincident-centre contacts zero the hit normal; resolve the deterministic
                        // closest-side normal instead of discarding the contact.
                        if (hit.distance < .001f)
                        {
                            var correction = position - hit.collider.ClosestPoint(position);
                            if (correction.sqrMagnitude > 1e-4f) hit.normal = correction.normalized;
                        }
                        // Only surfaces the ball is moving into qualify. The nearest one wins.
                        if (Vector3.Dot(velocity.normalized, hit.normal) < -1e-4f) { admissible = hit.distance; chosen = hit; }
                    }
                    if (float.IsPositiveInfinity(admissible))
                    {
                        position += direction * bounded;
                        distance -= bounded;
                        break;
                    }
                    position += direction * admissible;
                    distance -= admissible;
                    points[count++] = position;
                    // A locomotion body ends the preview without counting a contact; any other
                    // surface counts, and the preview stops past the contact budget or capacity.
                    if (OwnsMotion(chosen.collider) || ++Contacts > MaxContacts || count >= Capacity - 1)
                    { ExitVelocity = velocity; return count; }
                    // Consumes the part of the step spent reaching the contact.
                    remaining -= admissible / Mathf.Max(1e-4f, velocity.magnitude);
                    velocity = Bounce(sphere, chosen.collider, velocity, chosen.normal, radius, ref spin);
                    // The skin lift keeps the next cast from starting in touch with the same
                    // surface.
                    position += chosen.normal * Skin;
                }
                if ((position - points[count - 1]).sqrMagnitude > 1e-6f) points[count++] = position;
            }
            ExitVelocity = velocity;
            return count;
        }
    }

    // Tags a hoop's backboard: an ember struck into its face keeps this share of its speed, up to a cap,
    // and loses its spin, so a banked shot drops towards the hoop instead of flying off.
    public sealed class AbsorbingBackboard : MonoBehaviour
    {
        public float retainedSpeed = .45f;
        public float maximumExitSpeed = 6f;
    }
}
