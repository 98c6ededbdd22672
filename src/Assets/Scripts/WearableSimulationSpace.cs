using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // Equivariant exact for MagicaCloth's rigid-body motion: its collider, wind,
    // depth and scroll steps do not include unrelated scene terms in that limit.
    // All retained rigid-body dynamic translational inertia and teleports use
    // `InertiaAnchor`; proxy rotation supplies the tracked body's orientation
    // inertia. Fabric velocities, the constant force and discontinuities of a
    // nonuniformly skinned interface belong to the mathematical model.
    [DefaultExecutionOrder(100)]
    public sealed class WearableSimulationSpace : MonoBehaviour
    {
        private readonly Dictionary<Transform, Transform> mirrors = new();
        private readonly List<(Transform source, Transform proxy)> links = new();
        private Transform source, inertiaAnchor;
        private Vector3 origin, previousPosition;
    
        public Transform Source { get => source; private set => source = value; }
        public Transform InertiaAnchor { get => inertiaAnchor; private set => inertiaAnchor = value; }
    
        /// <summary>
        /// Creates the space as a new root object. Origin and previous position both start at the
        /// source's position, so the first Sample leaves the inertia anchor at zero.
        /// </summary>
        public static WearableSimulationSpace Create(Transform source)
        {
            var space = new GameObject(WearableUiText.SimulationSpaceRoot).AddComponent<WearableSimulationSpace>();
            space.Source = source;
            space.origin = space.previousPosition = source.position;
            space.InertiaAnchor = new GameObject(WearableUiText.SimulationSpaceInertiaAnchor).transform;
            space.Sample();
            return space;
        }
    
        /// <summary>
        /// Returns the proxy for source, building proxies for any missing ancestors first. Source
        /// itself maps to this object; anything outside Source's subtree throws.
        /// </summary>
        public Transform Mirror(Transform source)
        {
            if (source == null) throw new InvalidOperationException(WearableUiText.MissingLinkedTransform);
            if (source == Source) return transform;
            if (mirrors.TryGetValue(source, out var existing)) return existing;
            if (source == null || !source.IsChildOf(Source))
                throw new InvalidOperationException(WearableUiText.TransformLeftGeometricSubtree);
    
            var parent = Mirror(source.parent);
            var proxy = new GameObject(WearableUiText.SimulationSpaceProxyPrefix + source.name).transform;
            proxy.SetParent(parent, false);
            Copy(source, proxy);
            mirrors.Add(source, proxy);
            links.Add((source, proxy));
            return proxy;
        }
    
        public Matrix4x4 MatrixFor(Transform source) => Mirror(source).localToWorldMatrix;
    
        private static void Copy(Transform source, Transform proxy)
        {
            // Scale participates in bone skinning.
            proxy.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
            proxy.localScale = source.localScale;
        }
    
        public void Sample()
        {
            if (Source == null) return;
            using var _ = Hitches.Measure(WearableUiText.SimulationSpaceScope);
            var position = Source.position;
            // A hierarchy activation or driver repair can move the tracked object
            // by many metres. Preserve relative motion across only such a discrete
            // break instead of converting it into MagicaCloth's huge per-frame
            // inertia force.
            if ((position - previousPosition).sqrMagnitude > 9f) origin = position;
            // The anchor moves opposite to the accumulated travel: a source going from origin
            // (0,0,0) to (2,0,0) puts it at (-2,0,0). A jump of more than 3 m in one sample
            // (squared, 9) resets it to zero.
            InertiaAnchor.position = origin - position;
            // Translation is carried only by the anchor. The space itself stays at the world
            // origin with the source's rotation and scale.
            transform.SetPositionAndRotation(Vector3.zero, Source.rotation);
            transform.localScale = Source.lossyScale;
            foreach (var (source, proxy) in links)
                if (source != null) Copy(source, proxy);
            previousPosition = position;
        }
    
        private void LateUpdate()
        {
            if (Source == null) { Destroy(gameObject); return; }
            Sample();
        }
    
        private void OnDestroy()
        {
            if (InertiaAnchor != null) Destroy(InertiaAnchor.gameObject);
        }
    
    
    }
}
