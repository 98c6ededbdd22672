/*
 * Describes a curve wearable as node paths plus render surfaces, checks the authored data against
 * fixed format limits, and turns it into a simulated item on a wearer. WearableCurveItem.Create
 * builds renderer objects from the asset and gives the item its own material clones. TryInstall
 * then fits the first curve to the neck, drives it, bakes a skin over all curves, and hangs each
 * later curve from a section of its parent, either with its own driver or rigidly. Both building
 * and installing call Validate first, so a bad asset throws before they create objects.
 * ReleaseSimulation undoes an install; until then TryInstall returns early once Root is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    // Artist-authored tie path. Curve 0 is the neck band; later curves hang
    // from a node of an earlier curve. A curve that is not simulated follows
    // its parent rigidly.
    public sealed class WearableCurveAsset : ScriptableObject
    {
        /// <summary>
        /// One authored curve: its nodes, thickness, anchor node, parent link and simulation
        /// settings, all checked by Validate.
        /// </summary>
        [Serializable]
        public sealed class Definition
        {
            /// <summary>
            /// Between 2 and 64 nodes, with neighbours more than 0.005 apart.
            /// </summary>
            public Vector3[] path;
            /// <summary>
            /// Accepted range is 0.005 to 0.25; the neck's radius also sets its fitting collision
            /// radius.
            /// </summary>
            public float      radius;
            /// <summary>
            /// Index into path; the neck's anchor node height is passed to the neck envelope.
            /// </summary>
            public int        anchor;
            // Node-wise deformation axis. Kept in the asset so an artist can
            // override it without changing the shared deformation code.
            public Vector3    materialNormal = Vector3.up;
            // -1 for the first curve; otherwise an earlier curve and node.
            public int        parent = -1;
            /// <summary>
            /// Node index into the parent curve's path; -1 only on the first curve.
            /// </summary>
            public int        parentNode = -1;
            // Rigidly fixed member-local rest nodes, by default the first two.
            public int[]      attachmentNodes = new[] { 0, 1 };
            // False attaches this member rigidly to its parent section.
            public bool       simulated = true;
            /// <summary>
            /// Accepted range 0 to 1, passed to this curve's driver.
            /// </summary>
            public float      bendRestoration = 1f;
            /// <summary>
            /// Accepted range 0 to 1, passed to this curve's driver.
            /// </summary>
            public float      damping = .5f;
        }

        /// <summary>
        /// One renderable mesh with one material per submesh and one bind pose per rendered node.
        /// </summary>
        [Serializable]
        public sealed class Surface
        {
            public string     name;
            public Mesh       mesh;
            public Material[] materials;
        }

        /// <summary>
        /// Validate accepts only version 1 together with 6 render subdivisions.
        /// </summary>
        public int        version = 1;
        public int        renderSubdivisions = 6;
        public Definition[] curves;
        public Surface[]  surfaces;
        public Material[] dyeMaterials = Array.Empty<Material>();
        // Node range of the first curve that is fitted to the wearer's neck.
        public int        neckBandStart = 2, neckBandEnd = 8;
        // Fixed neck stations; a matching garment binding supplies its own.
        public int[]      pins = { 3, 4, 5, 6, 7 };
        /// <summary>
        /// Validate accepts 1 to 4.
        /// </summary>
        public int        mainSamples = 1;
        // Optional; used only when it matches the wearer and no attachment
        // was fitted.
        public WearableGarmentBinding garmentBinding;

        /// <summary>
        /// After validation this is at least 1, because the first curve must be simulated.
        /// </summary>
        public int SolverCount => curves.Count(c => c.simulated);
        /// <summary>
        /// Sums index counts divided by three; a mesh with 900 indices counts as 300 triangles.
        /// </summary>
        public int TriangleCount => surfaces.Sum(s => s.mesh.triangles.Length / 3);

        /// <summary>
        /// Throws InvalidOperationException at the first broken rule, so callers get one reason,
        /// not a list.
        /// </summary>
        public void Validate()
        {
            // A stale asset must not disagree with the runtime's format or
            // budgets.
            void Require(bool ok, string reason)
            {
                // The message is prefixed with the asset's name to identify the offending asset.
                if (!ok) throw new InvalidOperationException(
                    name + ": " + reason);
            }
            Require(version == 1 && renderSubdivisions == 6,
                "unsupported wearable format");
            Require(curves != null && curves.Length > 0 &&
                    curves.Length <= 12,
                "needs 1-12 curves");
            int renderedNodes = 0;
            for (int c = 0; c < curves.Length; c++)
            {
                var d = curves[c];
                Require(d != null && d.path != null && d.path.Length >= 2 &&
                        d.path.Length <= 64 &&
                        d.path.All(WearableData.Bounded), "invalid path");
                Require(float.IsFinite(d.radius) && d.radius >= 0.005f &&
                        d.radius <= 0.25f && d.anchor >= 0 &&
                        d.anchor < d.path.Length, "invalid radius/anchor");
                Require(WearableData.Bounded(d.materialNormal) &&
                        d.materialNormal.sqrMagnitude > 0.01f, "invalid material normal");
                // Parents must come earlier, so curves can be set up in index order; curve 2 may
                // hang from curve 0 or 1 but not from itself or curve 3.
                Require(c == 0 ? d.parent == -1 && d.parentNode == -1
                        : d.parent >= 0 && d.parent < c &&
                          d.parentNode >= 0 && d.parentNode < curves[d.parent].path.Length,
                    "a child must name an earlier parent node");
                // Duplicates are found by comparing the distinct count with the length; { 0, 1, 1
                // } gives 2 against 3 and is rejected.
                Require(d.attachmentNodes != null && d.attachmentNodes.Length > 0 &&
                        d.attachmentNodes.Distinct().Count() == d.attachmentNodes.Length &&
                        d.attachmentNodes.All(n => n >= 0 && n < d.path.Length),
                    "attachment nodes must identify local rest positions once each");
                Require(c > 0 || d.simulated, "the wizard-driven neck must be simulated");
                Require(float.IsFinite(d.bendRestoration) && d.bendRestoration >= 0 &&
                        d.bendRestoration <= 1 && float.IsFinite(d.damping) &&
                        d.damping >= 0 && d.damping <= 1, "invalid behavior value");
                for (int i = 1; i < d.path.Length; i++)
                    Require(Vector3.Distance(d.path[i - 1], d.path[i]) > 0.005f,
                        "path nodes must be separated");
                // Each segment renders as 6 subdivisions plus one closing node; a 10-node curve
                // yields 9 × 6 + 1 = 55 rendered nodes.
                renderedNodes += (d.path.Length - 1) *
                    renderSubdivisions + 1;
            }
            // For example, twelve 8-node curves give 12 × (7 × 6 + 1) = 516 and are rejected.
            Require(renderedNodes <= 512, "needs <=512 values");
            // The neck band must lie strictly inside the first curve.
            Require(neckBandStart > 0 && neckBandEnd < curves[0].path.Length - 1 &&
                    neckBandEnd > neckBandStart, "the neck band must come before its pins");
            // With the defaults, pins 3 to 7 lie inside the band 2 to 8, which needs a first curve
            // of at least 10 nodes.
            Require(pins != null && pins.Length > 0 &&
                    pins.Distinct().Count() == pins.Length &&
                    pins.All(i => i >= neckBandStart && i <= neckBandEnd),
                "invalid neck pin stations");
            for (int c = 0; c < curves.Length; c++)
            {
                // The neck is checked against its pins, other simulated curves against their
                // attachment nodes; rigid curves skip this check.
                if (curves[c].simulated)
                    WearableBoneRest.Validate(curves[c].path,
                        c == 0 ? pins : curves[c].attachmentNodes, curves[c].anchor);
            }
            Require(mainSamples >= 1 && mainSamples <= 4,
                "the main path needs 1-4 self-contained year samples");
            Require(surfaces != null && surfaces.Length > 0 &&
                    surfaces.Length <= 32, "needs 1-32 surfaces");
            foreach (var s in surfaces)
            {
                Require(s != null && s.mesh != null && s.mesh.isReadable &&
                        s.mesh.vertexCount > 0, "invalid surface");
                // Bind poses must match the rendered node total across all curves, so one 10-node
                // curve needs 55 bind poses.
                Require(s.mesh.bindposes.Length == renderedNodes &&
                        s.mesh.boneWeights.Length == s.mesh.vertexCount,
                    "bind data is incompatible");
                Require(s.materials != null &&
                        s.materials.Length == s.mesh.subMeshCount &&
                        s.materials.All(m => m != null), "every submesh needs one material");
            }
            Require(TriangleCount <= 30000,
                "needs <=30000 triangles");
            // Each dye material must also appear on some surface, so Create can find and tint its
            // clone.
            Require(dyeMaterials != null &&
                    dyeMaterials.All(m => m != null && surfaces.Any(
                        s => s.materials.Contains(m))),
                "needs up to four material references");
        }

        // Builds one renderer object per surface under a new root, sharing
        // the asset's meshes and materials. The caller remains responsible
        // for installation.
        public Transform InstantiateSource(Transform parent)
        {
            Validate();
            // Everything goes under one new root so the whole copy can be moved or destroyed
            // together.
            var root = new GameObject(name + " (private curve copy)").transform;
            root.SetParent(parent, false);
            foreach (var source in surfaces)
            {
                // Renderer objects carry the surface names and are created in surface order.
                var go = new GameObject(source.name,
                    typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(root, false);
                go.GetComponent<MeshFilter>().sharedMesh = source.mesh;
                go.GetComponent<MeshRenderer>().sharedMaterials = source.materials;
            }
            return root;
        }
    }

    // Meshes are shared with the asset; materials are cloned per item.
    public sealed class WearableCurveItem : MonoBehaviour
    {
        public WearableCurveAsset Asset { get; private set; }
        public WearableRig Root { get; private set; }
        public WearableCurveSkin Skin { get; private set; }
        /// <summary>
        /// Read-only view of the neck path produced by fitting, set during TryInstall.
        /// </summary>
        public IReadOnlyList<Vector3> FittedPath { get; private set; }
        /// <summary>
        /// Set when the last install attempt threw; reset at the start of each attempt that gets
        /// past the early returns.
        /// </summary>
        public bool Failed { get; private set; }
        public WearableGarmentBinding GarmentBinding { get; private set; }
        public IReadOnlyList<WearableRig> Drivers => drivers;
        /// <summary>
        /// Root comes first, then the driver of each simulated later curve in curve order.
        /// </summary>
        readonly List<WearableRig> drivers = new();

        // Each source material is cloned once and owned by this item; clones
        // of dye materials get the given color.
        public static WearableCurveItem Create(WearableCurveAsset asset,
                                               Transform parent, Color dye)
        {
            // Validation failures in the asset propagate from here, because Create does not catch
            // them.
            var root = asset.InstantiateSource(parent);
            root.name = "Wearable curve inactive copy";
            var item = root.gameObject.AddComponent<WearableCurveItem>();
            item.Asset = asset;
            var owned = root.gameObject.AddComponent<OddmentMaterials>();
            // Keyed by source material, so renderers sharing a material also share one clone.
            var materials = new Dictionary<Material, Material>();
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>())
                renderer.sharedMaterials = renderer.sharedMaterials.Select(m =>
                {
                    if (!materials.TryGetValue(m, out var clone))
                    {
                        // The clone keeps the source name so it reads the same in the hierarchy.
                        clone = new Material(m) { name = m.name };
                        materials.Add(m, clone);
                        owned.materials.Add(clone);
                        // The dye check uses the source material, since the clone is not in the
                        // asset's list.
                        if (asset.dyeMaterials.Contains(m))
                            clone.SetColor(ItemColor.ID, dye);
                    }
                    return clone;
                }).ToArray();
            ShapeKit.Layer(root.gameObject, 2);
            return item;
        }

        public bool TryInstall(ReferenceWardrobe wardrobe, WizardAppearance appearance)
        {
            // The measurement scope ends when the method returns by any path.
            using var s = Hitches.Measure("Wardrobe Drape Kernel");
            // An installed item reports success without rebuilding; call ReleaseSimulation first
            // to rebuild.
            if (Root != null) return true;
            // These early exits leave Failed and all state unchanged.
            if (!Application.isPlaying || wardrobe.Surfaces == null) return false;
            Failed = false;
            Transform temporary = null;
            try
            {
                Asset.Validate();
                var presentation = wardrobe.Presentation;
                var projection = wardrobe.Surfaces;
                var neck = Asset.curves[0];
                var fit = new WearableNeckEnvelope(
                    presentation.Find("Bone_1/Bone_2/Bone_3/Bone_4/Bone_5"),
                    presentation.Find("Bone_1"), presentation.Find("Armature"),
                    transform, projection, neck.path[neck.anchor].y, true);
                // Fits only the neck band node range; the collision radius is derived from the
                // neck radius.
                var path = fit.FitBand(neck.path, Asset.neckBandStart,
                    Asset.neckBandEnd, WearableRig.CurveCollisionRadius(neck.radius),
                    closed: false);
                FittedPath = Array.AsReadOnly(path);
                var garment = Asset.garmentBinding;
                if (garment != null)
                {
                    garment.Validate();
                    // The garment binding is dropped when the fit found an attachment or the
                    // binding does not match this wearer and fitted path.
                    if (fit.Attachment != null ||
                        !garment.Matches(Asset, wardrobe, transform, path))
                        garment = null;
                }
                // The garment's own stations replace the asset pins when it applies.
                var fixedStations = garment != null
                    ? garment.fixedStations : Asset.pins;
                var skins = GetComponentsInChildren<MeshFilter>();
                Root = WearableRig.CreateBoneCurveDriver(transform, path,
                    fixedStations, neck.anchor, neck.radius, projection,
                    fit.Attachment, neck.damping, neck.bendRestoration);
                drivers.Add(Root);
                // Rest-node transforms for the later curves live only until
                // the skin has been baked.
                temporary = new GameObject("Transient curve anatomy nodes").transform;
                temporary.SetParent(transform, false);
                var curves = new WearableCurveSkin.Curve[Asset.curves.Length];
                for (int c = 0; c < curves.Length; c++)
                {
                    var d = Asset.curves[c];
                    // Curve 0 rests on the root driver's nodes; later curves get throwaway
                    // transforms at their authored positions, destroyed in the finally block.
                    var rest = c == 0 ? Root.CurveDrivers[0] : d.path.Select(p =>
                    {
                        var t = new GameObject().transform;
                        t.SetParent(temporary, false);
                        t.localPosition = p;
                        return t;
                    }).ToArray();
                    curves[c] = new WearableCurveSkin.Curve { rest = d.path,
                        drivers = rest, radius = d.radius, anchor = d.anchor,
                        parent = d.parent, materialNormal = d.materialNormal };
                }
                // The skin is baked over all curves before any later curve gets a driver, so every
                // section pose below already exists.
                Skin = WearableCurveSkin.CreateBaked(transform, curves, skins);
                Skin.SetDriver(0, Root.CurveDrivers[0], fit.Attachment,
                    fitRotation: fit.FittingRotation);
                for (int c = 1; c < curves.Length; c++)
                {
                    var d = Asset.curves[c];
                    // The child's path is brought into its parent section's
                    // rest frame.
                    var parent = Skin.Section(d.parent, d.parentNode);
                    // The parent section's rest pose; its inverse maps the child's authored points
                    // into that section's frame.
                    var pose = Skin.RestSection(d.parent, d.parentNode);
                    var inverse = pose.inverse;
                    if (!d.simulated)
                    {
                        // Not simulated: follows the parent section rigidly.
                        Skin.AttachRigidCurve(c, parent, pose);
                        continue;
                    }
                    // The child's fixed stations are its attachment nodes, and no neck attachment
                    // is passed to it.
                    var driver = WearableRig.CreateBoneCurveDriver(parent,
                        d.path.Select(inverse.MultiplyPoint3x4).ToArray(),
                        d.attachmentNodes, d.anchor, d.radius,
                        projection, null, d.damping, d.bendRestoration);
                    drivers.Add(driver);
                    // Registered with Root as well as in the item's list.
                    Root.OwnCurveDriver(driver);
                    Skin.SetDriver(c, driver.CurveDrivers[0], parent, pose.rotation);
                }
                // Without a garment or a fitted attachment, the band follows
                // the Bone_1 animation between its fixed stations.
                if (garment == null && fit.Attachment == null &&
                    fit.WearingRegion == null &&
                    presentation.Find("Bone_1") != null)
                    Skin.BindNeckAnimation(presentation.Find("Bone_1"),
                        fixedStations.Min(), fixedStations.Max());
                // A matching garment binding is applied once the skin and
                // drivers exist.
                if (garment != null)
                {
                    garment.Apply(this, wardrobe);
                    GarmentBinding = garment;
                }
                // The root driver gets how far the fitted path moved from the
                // authored one.
                var span = path.Zip(neck.path, Vector3.Distance).Max();
                var allSkins = Skin.Skins.ToArray();
                // Non-root drivers receive a span of zero.
                foreach (var driver in drivers)
                    driver.SetCurvePresentation(appearance, allSkins,
                        driver == Root ? span : 0f);
                ShapeKit.Layer(gameObject, 2);
                return true;
            }
            catch (Exception exception)
            {
                // One malformed item or binding rejection may not abort the
                // surrounding wardrobe commit or any other item.
                Failed = true;
                // Clears partial state so Root is null again and a later TryInstall can start
                // over.
                ReleaseSimulation();
                Debug.LogError("Invalid wearable curve asset; wardrobe remains valid:\n" +
                    exception);
                return false;
            }
            finally
            {
                // Runs on success and failure, so the transient rest nodes do not outlive the
                // bake.
                if (temporary != null) Destroy(temporary.gameObject);
            }
        }

        /// <summary>
        /// Tolerates repeated calls: after the first, Skin is null and the list is empty.
        /// </summary>
        public void ReleaseSimulation()
        {
            // Release everything first, then disable and detach each object
            // before destroying it.
            if (Skin != null) Skin.Release();
            // Everything is released before anything is destroyed, so the skin and drivers stop
            // referring to each other first.
            foreach (var driver in drivers)
                if (driver != null) driver.ReleaseForRebuild();
            foreach (var driver in drivers)
            {
                if (driver == null) continue;
                // Unity's Destroy takes effect later; deactivating and unparenting first removes
                // the object from this hierarchy at once.
                driver.gameObject.SetActive(false);
                driver.transform.SetParent(null, true);
                Destroy(driver.gameObject);
            }
            if (Skin != null)
            {
                Skin.gameObject.SetActive(false);
                Skin.transform.SetParent(null, true);
                Destroy(Skin.gameObject);
            }
            // Clearing these lets TryInstall pass its Root check and rebuild.
            Skin = null;
            Root = null;
            GarmentBinding = null;
            drivers.Clear();
        }

        /// <summary>
        /// Driver and skin objects are destroyed with the item.
        /// </summary>
        void OnDestroy() => ReleaseSimulation();
    }
}
