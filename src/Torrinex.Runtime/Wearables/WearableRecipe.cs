/*
 * Defines and checks the data for a worn item: a neck region that turns its placement into a fit
 * frame relative to an item, a recipe that validates an item's centreline, parts and meshes, and a
 * part component holding per-part motion and shape settings. The recipe's Validate walks its child
 * parts and mesh filters, including inactive ones. It throws InvalidOperationException at the
 * first broken rule, so a recipe counts as valid only once the whole pass completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static caa.eei;

namespace Torrinex
{
    /// Neck anchor and canonical placement frame for worn items.
    public sealed class WearableNeckRegion : MonoBehaviour
    {
        public int version = WearableRecipe.CurrentVersion;
        public Vector3 centre = new Vector3(0, 1.2f, 0); public Quaternion orientation = Quaternion.identity;
        public float halfHeight = 0.06f;
        /// <summary>
        /// The squared length of the orientation must lie within .001 of 1, so an unnormalised or
        /// zero quaternion is rejected rather than normalised. Half height must stay in [.01, .3],
        /// and FitFrame calls this before using any field.
        /// </summary>
        public void Validate() { float Q = orientation.x*orientation.x+orientation.y*orientation.y+orientation.z*orientation.z+orientation.w*orientation.w; if (version != WearableRecipe.CurrentVersion || !WearableData.Bounded(centre) || !float.IsFinite(Q) || Mathf.Abs(Q - 1) > .001f || !float.IsFinite(halfHeight) || halfHeight < .01f || halfHeight > .3f) throw new InvalidOperationException(bSL() + name); }
        /// Returns orientation and origin slide for the item centreline. Heights
        /// span source height plus or minus the half height at the region's scale.
        public Matrix4x4 FitFrame(Transform itemFrame, float sourceHeight, out Vector2 heights) { Validate(); if (itemFrame == null || !float.IsFinite(sourceHeight)) throw new ArgumentException(bSl()); Matrix4x4 region = WearableFitPose.RelativeMatrix(transform, itemFrame) * Matrix4x4.TRS(centre, orientation, Vector3.one); Vector3 y = region.GetColumn(1), z = region.GetColumn(2), x = region.GetColumn(0); float scale = y.magnitude; if (!float.IsFinite(scale) || scale < 1e-5f || !float.IsFinite(region.determinant) || region.determinant <= 0 || halfHeight * scale > .3f) throw new InvalidOperationException(bSM() + name); y /= scale; z = Vector3.ProjectOnPlane(z, y); if (!WearableData.Bounded(region.GetColumn(3)) || z.sqrMagnitude < 1e-8f || Vector3.Dot(Vector3.Cross(y, z), x) <= 0) throw new InvalidOperationException(bSm() + name); Quaternion rotation = Quaternion.LookRotation(z, y); heights = new Vector2(sourceHeight - halfHeight * scale, sourceHeight + halfHeight * scale); return Matrix4x4.TRS((Vector3)region.GetColumn(3) - rotation * Vector3.up * sourceHeight, rotation, Vector3.one); }
    }

    /// Validated wearable data and item-local fit policy.
    public sealed class WearableRecipe : MonoBehaviour
    {
        /// <summary>
        /// The neck region's version field defaults to this constant, and both Validate methods
        /// reject any other value.
        /// </summary>
        public const int CurrentVersion = 1; public int version = CurrentVersion;
        public Behaviour[] fallbackMotion = Array.Empty<Behaviour>();
        /// <summary>
        /// Validate keeps radius in [.01, .25], wrapRadius above radius and at most 1, and
        /// maximumFitOffset in (0, 1].
        /// </summary>
        public float radius = .105f, wrapRadius = .32f, maximumFitOffset = .6f;
        public WearablePart.StrandMaterial material = WearablePart.StrandMaterial.Plush;
        /// <summary>
        /// Validate requires 3 to 32 path points. For a ribbon, ribbonSupportedRows must lie in [1,
        /// path.Length - 2].
        /// </summary>
        public Vector3[] path = Array.Empty<Vector3>(); public int ribbonSupportedRows = 1;
        /// <summary>
        /// The pins are indices into path and are checked only when shoulderDrape is set.
        /// </summary>
        public int[] shoulderPins = Array.Empty<int>(); public bool shoulderDrape; public bool attachmentOnly;
        public float contactPadding = .02f, supportedTravel = .05f;
        internal readonly Dictionary<Behaviour, (bool enabled, Vector3 position, Quaternion rotation, Vector3 scale)> sourceMotion = new Dictionary<Behaviour, (bool, Vector3, Quaternion, Vector3)>();
        /// Ribbon is the attachment-only woven variant without rigid ends.
        public bool IsRibbon => attachmentOnly && material == WearablePart.StrandMaterial.Woven && !GetComponentsInChildren<WearablePart>(true).Any(p => p.motion == WearablePart.Motion.RigidEnd);
        /// Validate topology, centreline and part references.
        public void Validate()
        {
            // Each failure message joins the recipe's name with the reason string, so the first
            // failed rule identifies both.
            void Require(bool ok, string why) { if (!ok) throw new InvalidOperationException(bSN()+name+bSn()+why); } bool Finite(Vector3 p)=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z);
            Require(Enum.IsDefined(typeof(WearablePart.StrandMaterial), material),bRe());
            // Errors from the captured data are rethrown as InvalidOperationException with the
            // original as the inner exception, so callers need to catch only one type.
            try{WearableData.Capture(this).Validate();}catch(InvalidDataException e){throw new InvalidOperationException(bSN()+name+bSn()+e.Message,e);}
            Require(version==CurrentVersion,bSO()); Require(float.IsFinite(radius)&&radius>=.01f&&radius<=.25f,bSo()); Require(float.IsFinite(wrapRadius)&&wrapRadius>radius&&wrapRadius<=1f,bSP());
            Require(float.IsFinite(maximumFitOffset)&&maximumFitOffset>0&&maximumFitOffset<=1f,bSp()); Require(path!=null&&path.Length>=3&&path.Length<=32&&path.All(Finite),bSQ());
            // Consecutive path points must be more than .005 apart, so repeated points are
            // rejected.
            for(int i=1;i<path.Length;i++)Require((Vector3.Distance(path[i-1],path[i]))>.005f,bRJ());
            Require(float.IsFinite(contactPadding)&&contactPadding>=0&&contactPadding<=.03f,bSq()); Require(float.IsFinite(supportedTravel)&&supportedTravel>=.01f&&supportedTravel<=.2f,bSR());
            // Shoulder pins must be two strictly increasing interior indices whose points both
            // have positive z and lie on opposite sides of x = 0. Without drape, and unless the
            // recipe is attachment-only, the first path point's xz distance must be within .03 of
            // wrapRadius. For example, with wrapRadius .32, the point (.3, y, .1) has distance
            // about .316 and passes.
            if(shoulderDrape){Require(shoulderPins!=null&&shoulderPins.Length==2&&shoulderPins[0]>0&&shoulderPins[1]<path.Length-1&&shoulderPins[0]<shoulderPins[1],bRK());Require(path[shoulderPins[0]].z>0&&path[shoulderPins[1]].z>0&&path[shoulderPins[0]].x*path[shoulderPins[1]].x<0,bRk());}
            else if(!attachmentOnly){Vector2 entry=new Vector2(path[0].x,path[0].z);Require(Mathf.Abs(entry.magnitude-wrapRadius)<.03f,bSr());}
            var meshes=GetComponentsInChildren<MeshFilter>(true); Require(meshes.Length!=0,bSS());
            // Each mesh must belong to a part whose nearest recipe is this one, so meshes under a
            // nested recipe fail. Meshes must be readable because their vertices are read below.
            foreach(MeshFilter f in meshes){WearablePart owner=f.GetComponentInParent<WearablePart>(true);Require(owner!=null&&owner.GetComponentInParent<WearableRecipe>(true)==this,bSs()+f.name);Require(f.sharedMesh!=null&&f.sharedMesh.isReadable,bST()+f.name);
                if(owner.motion==WearablePart.Motion.Flexible||owner.motion==WearablePart.Motion.LooseDetail)
                {
                    // Loose detail is measured against its own path and radius, allowing up to 128
                    // points. Flexible parts use the recipe path and radius, allowing up to 32
                    // points.
                    bool detail=owner.motion==WearablePart.Motion.LooseDetail;Vector3[] curve=detail?owner.detailPath:path;float radiusLimit=detail?owner.detailRadius:radius;
                    Require(curve!=null&&curve.Length>=2&&curve.Length<=(detail?128:32)&&curve.All(Finite),bSt());Require(float.IsFinite(radiusLimit)&&radiusLimit>=.005f&&radiusLimit<=.25f,bSU());
                    // Vertices are mapped into the owning part's space for detail and into the
                    // recipe's space for flexible parts, matching the space the chosen curve is
                    // expressed in.
                    Matrix4x4 toReference=WearableFitPose.RelativeMatrix(f.transform,detail?owner.transform:this.transform);
                    foreach(Vector3 source in f.sharedMesh.vertices)
                    {
                        Vector3 q=toReference.MultiplyPoint3x4(source);float nearest=float.MaxValue;Require(Finite(q),bSu());
                        // The distance to each segment comes from projecting the vertex onto it,
                        // with t clamped to [0, 1] so the end points stand in beyond the segment.
                        // Segments must be longer than .005.
                        for(int i=1;i<curve.Length;i++){Vector3 d=curve[i]-curve[i-1];Require(d.sqrMagnitude>2.5e-05f,bSV());float t=Mathf.Clamp01(Vector3.Dot(q-curve[i-1],d)/d.sqrMagnitude);
                            nearest=Mathf.Min(nearest,Vector3.Distance(q,Vector3.Lerp(curve[i-1],curve[i],t)));}
                        // Every vertex must lie within 1.12 times the radius limit of the curve.
                        // With radius .105 and shoulder drape on the main path, the limit is .1176
                        // + .025 = .1426.
                        Require(nearest<=radiusLimit*1.12f+(!detail&&shoulderDrape?.025f:0),bSv()+f.name);
                    }
                }
            }
            // At least one flexible part is required, and a recipe that is not a ribbon also needs
            // a rigid end.
            WearablePart[] parts=GetComponentsInChildren<WearablePart>(true);Require(parts.Any(p=>p.motion==WearablePart.Motion.Flexible),bSW());
            Require(IsRibbon||parts.Any(p=>p.motion==WearablePart.Motion.RigidEnd),bSw());
            // A ribbon may contain only flexible parts and needs contact padding of at least .005.
            // Each path step must move more than .005 in the y-z plane, so a step purely along x
            // fails.
            if(IsRibbon){Require(parts.All(p=>p.motion==WearablePart.Motion.Flexible)&&contactPadding>=.005f,bSX());Require(ribbonSupportedRows>=1&&ribbonSupportedRows<=path.Length-2,bSx());
                for(int i=1;i<path.Length;i++){Vector2 d=new Vector2(path[i].y-path[i-1].y,path[i].z-path[i-1].z);Require(d.sqrMagnitude>2.5e-05f,bSY());}}
            foreach(WearablePart p in parts){Require(Enum.IsDefined(typeof(WearablePart.Motion),p.motion),bSy());
                if(p.motion==WearablePart.Motion.LooseDetail)
                {
                    Require(p.detailPath!=null&&p.detailPath.Length>=2&&p.detailPath.Length<=128&&p.detailPath.All(Finite),bSt());
                    Require(p.GetComponentsInChildren<MeshFilter>(true).Length!=0,bSZ());
                    Require(Enum.IsDefined(typeof(WearablePart.StrandMaterial),p.detailMaterial),bSz());float length=0;
                    for(int i=1;i<p.detailPath.Length;i++)length+=Vector3.Distance(p.detailPath[i-1],p.detailPath[i]);Require(length<=2,bsA());
                    // The nearest part above this one's parent must be a rigid end. A loose-detail
                    // part directly under another loose detail therefore fails.
                    Require(p.transform.parent.GetComponentInParent<WearablePart>(true)?.motion==WearablePart.Motion.RigidEnd,bsa());
                    // The rigid tip, when set, must be a strict descendant of the part and not the
                    // part itself.
                    Require(p.detailRigidTip==null||p.detailRigidTip!=p.transform&&p.detailRigidTip.IsChildOf(p.transform),bsB());
                    Require(float.IsFinite(p.detailBendStiffness)&&p.detailBendStiffness>=0&&p.detailBendStiffness<=1,bsb());
                }
                // A rigid end may use only -1 or the first or last path index.
                if(p.motion==WearablePart.Motion.RigidEnd)Require(p.endpoint==-1||p.endpoint==0||p.endpoint==path.Length-1,bsC());
                // There must be one section radius per path point, and each must stay within 10%
                // of the recipe radius. With radius .105, that range is [.0945, .1155].
                if(p.motion==WearablePart.Motion.Flexible){Require(p.sectionRadii!=null&&p.sectionRadii.Length==path.Length,bsc());foreach(float r in p.sectionRadii)Require(float.IsFinite(r)&&r>=radius*.9f&&r<=radius*1.1f,bsD());}
            }
        }
    }

    /// Per-part deformation or rigid placement metadata.
    public sealed class WearablePart : MonoBehaviour
    {
        /// <summary>
        /// Validate has specific checks for Flexible, RigidEnd and LooseDetail only. Fixed and
        /// SupportedWrap parts need only a defined value.
        /// </summary>
        public enum Motion { Fixed, Flexible, RigidEnd, SupportedWrap, LooseDetail }
        public Motion motion = Motion.Fixed;
        public enum StrandMaterial { Plush, Woven }
        public StrandMaterial detailMaterial = StrandMaterial.Plush;
        public Vector3[] detailPath = Array.Empty<Vector3>();
        public float detailRadius = .04f;
        public float[] sectionRadii = Array.Empty<float>(); public int endpoint = -1;
        public float detailBendStiffness=.02f;public bool closedSurface;public Transform detailRigidTip;
    }
}
