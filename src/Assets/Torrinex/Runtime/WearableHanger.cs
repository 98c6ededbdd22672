/*
 * Keeps a capsule, the segment from pivot to tip in this object's local space widened by radius,
 * around every child mesh. Each vertex is moved into this object's space with
 * WearableFitPose.RelativeMatrix and measured to its nearest point on the segment. FitRadius sets
 * radius to the largest such distance and then calls Validate. Validate checks the capsule's
 * ranges and that every vertex fits, and throws InvalidOperationException on any failure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Torrinex
{
public sealed class WearableHanger : MonoBehaviour
{
    public Vector3 pivot;
    public Vector3 tip = Vector3.down * .35f;
    public float radius = .08f;
    public bool secured;
    public Behaviour[] fallbackMotion = Array.Empty<Behaviour>();
    internal readonly Dictionary<Behaviour, (bool enabled, Vector3 position, Quaternion rotation, Vector3 scale)> sourceMotion = new();
    public void FitRadius()
    {
        float required = 0;
        Vector3 axis = tip - pivot;
        // A squared length below .0025 is a segment shorter than .05, and this check runs before
        // that squared length is used as a divisor.
        if (axis.sqrMagnitude < .0025f) throw new InvalidOperationException(Messages.Hanger());
        foreach (var filter in GetComponentsInChildren<MeshFilter>())
        {
            if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) throw new InvalidOperationException(Messages.Mesh() + filter.name);
            var matrix = WearableFitPose.RelativeMatrix(filter.transform, transform);
            foreach (var vertex in filter.sharedMesh.vertices)
            {
                var point = matrix.MultiplyPoint3x4(vertex);
                // Clamping t to the range 0 to 1 measures points past either end to the pivot or
                // the tip. With pivot at zero, tip (0,-.35,0) and point (.1,-.5,0), t is
                // .175/.1225, about 1.43, clamped to 1, so the distance is to the tip, about .18.
                var t = Mathf.Clamp01(Vector3.Dot(point - pivot, axis) / axis.sqrMagnitude);
                required = Mathf.Max(required, Vector3.Distance(point, pivot + axis * t));
            }
        }
        // The .002 margin equals Validate's tolerance. The .01 floor matches Validate's minimum,
        // but a result above .35 still makes Validate throw.
        radius = Mathf.Max(.01f, required + .002f);
        Validate();
    }
    public void Validate()
    {
        static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
        // Allowed ranges are a pivot-to-tip distance from .05 to 1.5 and a radius from .01 to .35.
        if (!Finite(pivot) || !Finite(tip) || Vector3.Distance(pivot, tip) < .05f || Vector3.Distance(pivot, tip) > 1.5f || !float.IsFinite(radius) || radius < .01f || radius > .35f) throw new InvalidOperationException(Messages.Setup() + name);
        var filters = GetComponentsInChildren<MeshFilter>();
        if (filters.Length == 0) throw new InvalidOperationException(Messages.Visual() + name);
        foreach (var filter in filters)
        {
            if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) throw new InvalidOperationException(Messages.Mesh() + filter.name);
            var matrix = WearableFitPose.RelativeMatrix(filter.transform, transform); var axis = tip-pivot;
            foreach(var vertex in filter.sharedMesh.vertices){ var p=matrix.MultiplyPoint3x4(vertex); var t=Mathf.Clamp01(Vector3.Dot(p-pivot,axis)/axis.sqrMagnitude); if(Vector3.Distance(p,Vector3.Lerp(pivot,tip,t))>radius+.002f) throw new InvalidOperationException(Messages.Radius()+filter.name);}        }
    }
}
}
