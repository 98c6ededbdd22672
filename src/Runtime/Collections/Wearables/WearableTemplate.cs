/*
 * Declares and enforces the contract for wearables, which may move and may carry cloth but get no
 * world physics. WearableTemplate stores a kind and a reason, converts kinds to and from string
 * ids, checks package component trees through ValidatePackage and live hierarchies through
 * Validate, and attaches a WearableHanger through RigidProp. WearableWind keeps a static registry
 * of enabled wind fields and sums their falloff-weighted steady and gusting velocity at a point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static caa.eei;

namespace Torrinex {
    // A wearable is motion and, where declared, cloth — never world physics.
    // Contracts are checked here at load as well as for packages, so a
    // wearable that collides is refused before it can fall through the floor.
    public sealed class WearableTemplate : MonoBehaviour {
        public enum Kind { FixedMount, SupportedCloth, AuthoredMagic }
        public Kind kind;
        public string reason;
        public static string KindId(Kind kind) {
            return kind switch {
                Kind.FixedMount => bRU(),
                Kind.SupportedCloth => bte(),
                Kind.AuthoredMagic => btF(),
                _ => throw new InvalidOperationException(btf())
            };
        }

        /// <summary>
        /// Inverse of KindId. An unknown id from package data throws InvalidDataException.
        /// </summary>
        public static Kind ParseKind(string id) {
            return id switch {
                var value when value == bRU() => Kind.FixedMount,
                var value when value == bte() => Kind.SupportedCloth,
                var value when value == btF() => Kind.AuthoredMagic,
                _ => throw new InvalidDataException(btf())
            };
        }

        /// <summary>
        /// Checks each component that declares wearing against the subtree below it. Duplicate
        /// component ids fail in ToDictionary, and a parent id missing from the item fails in the
        /// walk.
        /// </summary>
        public static void ValidatePackage(CollectionItem item) {
            var byId = item.components.ToDictionary(c => c.id);
            // True when parent is child itself or any ancestor on the parent chain, so each
            // subtree includes its root.
            bool Below(CollectionComponent child, CollectionComponent parent) {
                for (var c = child; c != null;
                    c = string.IsNullOrEmpty(c.parent) ? null : byId[c.parent])
                    if (c == parent) return true;
                return false;
            }
            foreach (var component in item.components.Where(c => !string.IsNullOrEmpty(c.wearing))) {
                var kind = ParseKind(component.wearing);
                var part = item.components.Where(p => Below(p, component)).ToArray();
                // The item's slot must be one of the three accepted slot values.
                Require(new[] { aDw(), ck(), aDx() }.Contains(item.slot), btG());
                Require(component.motion == null, btg());
                Require(part.Any(p => p.parts.Length > 0), btH());
                // The subtree may hold no wearable or binding, and no wearing declaration other
                // than the one being checked.
                Require(part.All(p => p.wearable == null && p.binding == null && (
                    p == component || string.IsNullOrEmpty(p.wearing))), bth());
                // Authored magic needs a non-blank reason of at most 240 characters and some
                // motion inside its subtree, even though the declaring component itself may have
                // none.
                if (kind == Kind.AuthoredMagic) {
                    Require(!string.IsNullOrWhiteSpace(component.wearingReason) &&
                        component.wearingReason.Length <= 240 &&
                        part.Any(p => p.motion != null), btI());
                }
                if (kind == Kind.SupportedCloth) {
                    Require(part.SelectMany(p => p.parts).Any(
                        p => !string.IsNullOrEmpty(p.cloth)), bti());
                }
                void Require(bool ok, string why) {
                    if (!ok) throw new InvalidDataException(btm() + why);
                }
            }
        }

        /// <summary>
        /// Runtime counterpart of ValidatePackage. Motion components are refused on the root but
        /// required somewhere below it for authored magic, and hangers are refused, so Declare
        /// fails on a root that RigidProp has already equipped.
        /// </summary>
        public void Validate() {
            if (!System.Enum.IsDefined(typeof(Kind), kind)) throw new InvalidOperationException(btf());
            if (GetComponentsInChildren<MeshFilter>().Length == 0) throw new InvalidOperationException(btJ());
            if (GetComponentsInChildren<WearableRecipe>().Length + GetComponentsInChildren<WearableHanger>().Length +
                GetComponentsInChildren<WearableCurveItem>().Length > 0)
                throw new InvalidOperationException(btj());
            if (GetComponentsInChildren<Collider>().Length + GetComponentsInChildren<Rigidbody>().Length > 0)
                throw new InvalidOperationException(btK());
            if (GetComponent<ArtStudyMotion>() != null || GetComponent<OddmentMotion>() != null ||
                GetComponent<SyrinorKeyframeMotion>() != null)
                throw new InvalidOperationException(btk());
            if (kind == Kind.AuthoredMagic && (string.IsNullOrWhiteSpace(reason) || reason.Length > 240 ||
                GetComponentsInChildren<ArtStudyMotion>().Length + GetComponentsInChildren<OddmentMotion>().Length +
                GetComponentsInChildren<SyrinorKeyframeMotion>().Length == 0))
                throw new InvalidOperationException(btL());
            if (kind == Kind.SupportedCloth && !GetComponentsInChildren<MeshFilter>().Any(
                f => FlightClothWind.IsCloth(f.name)))
                throw new InvalidOperationException(btl());
        }
        // Validation is checked here, not left to a build step.
        public static WearableTemplate Declare(Transform root, Kind kind, string reason = null) {
            var template = root.GetComponent<WearableTemplate>();
            if (template == null) template = root.gameObject.AddComponent<WearableTemplate>();
            template.kind = kind;
            template.reason = reason;
            template.Validate();
            return template;
        }

        // A replaced body motion is not removed: the hanger keeps it as its
        // fallback motion.
        public static WearableHanger RigidProp(Transform root,
            Vector3 pivot, Vector3 tip, bool secured,
            params Behaviour[] replacedMotion) {
            // Only one hanger is allowed per root. A null motion array becomes empty.
            if (root.GetComponent<WearableHanger>() != null)
                throw new InvalidOperationException(btM());
            var hanger = root.gameObject.AddComponent<WearableHanger>();
            hanger.pivot = pivot;
            hanger.tip = tip;
            hanger.secured = secured;
            hanger.fallbackMotion = replacedMotion ?? Array.Empty<Behaviour>();
            hanger.FitRadius();
            return hanger;
        }
    }

    // Global wind visible to wearables. Its transform position and forward
    // direction define the field.
    public sealed class WearableWind : MonoBehaviour {
        /// <summary>
        /// Steady velocity. When it is non-negligible, its direction also carries the gusts.
        /// </summary>
        public Vector3 velocity;
        /// <summary>
        /// Zero means the field reaches everywhere at full strength.
        /// </summary>
        [Min(0)] public float radius;
        [Min(0)] public float gustSpeed;
        public float gustFrequency = .7f;
        public float phase;

        /// <summary>
        /// Shared by every field so Sample can iterate without searching the scene.
        /// </summary>
        private static readonly System.Collections.Generic.List<WearableWind> fields = new();

        private void OnEnable() {
            if (!fields.Contains(this)) fields.Add(this);
        }

        private void OnDisable() => fields.Remove(this);

        /// <summary>
        /// Clears fields left over from a previous play session when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetFields() => fields.Clear();

        /// <summary>
        /// Influence falls off linearly: distance 3 with radius 10 gives 0.7, and anything beyond
        /// the radius gives 0. With velocity (2, 0, 0), gust speed 1 and a sine of 0.5, the field
        /// adds (2.5, 0, 0) times that influence.
        /// </summary>
        public static Vector3 Sample(Vector3 position, float time) {
            var total = Vector3.zero;
            foreach (var field in fields) {
                if (field == null || !field.isActiveAndEnabled) continue;
                var influence = field.radius <= 0f ? 1f :
                    Mathf.Clamp01(1f - Vector3.Distance(position, field.transform.position) / field.radius);
                // Below a speed of 0.01 the velocity has no usable direction, so the transform's
                // forward is used instead.
                var direction = field.velocity.sqrMagnitude > .0001f ?
                    field.velocity.normalized : field.transform.forward;
                total += (field.velocity + direction *
                    (Mathf.Sin(time * field.gustFrequency + field.phase) * field.gustSpeed)) * influence;
            }
            return total;
        }
    }
}
