/*
 * Builds, frames and equips wearable cosmetic items (oddments) on the wizard character, and caches
 * the selected look offline. OddmentVisual.Build picks the first matching builder in this order:
 * the layered scarf recipe, Syrinor assets, collection assets or downloaded packages, generated
 * collectibles, collector recipes, vetted resource prefabs, and finally procedural primitives.
 * DownloadedProductFraming waits until every visual under a rig reports ready, then fits an
 * orthographic camera to the rig's bounds once. OddmentEquipment listens for store and skin
 * changes and rebuilds the wardrobe only when the selection key or a revision differs from what it
 * last applied. OfflineShopLook keeps up to twelve selected ids per key in a JSON file.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    /// <summary>
    /// One-shot camera fitter that goes on a Camera object and removes itself after framing the
    /// rig, or at once if the rig is gone.
    /// </summary>
    public sealed class DownloadedProductFraming : MonoBehaviour
    {
        public Transform rig;
        /// <summary>
        /// Viewport width over height; it is clamped to at least 0.25 before use, so a zero or
        /// unset value cannot divide by zero.
        /// </summary>
        public float aspect;

        private void LateUpdate()
        {
            if (rig == null) { Destroy(this); return; }
            // Framing waits while any downloaded or wearable visual under the rig is still
            // loading, because bounds taken early would miss parts that are not built yet.
            if (rig.GetComponentsInChildren<DownloadedShopVisual>().Any(v => !v.Ready) || rig.GetComponentsInChildren<WearableRig>().Any(v => !v.Ready)) return;
            // With no eligible renderer yet there is nothing to frame, so the check repeats next
            // frame.
            if (!TryBounds(rig, out Bounds b)) return;
            var c = GetComponent<Camera>();
            c.transform.position = b.center + new Vector3(0f, 0.15f, -5f);
            c.transform.LookAt(b.center);
            // Orthographic size is half the view height, so half-width is turned into height by
            // dividing by aspect, then padded by 22%. Example: extents (0.5, 0.4) and aspect 1.6
            // give 0.5/1.6 = 0.3125, max(0.4, 0.3125) × 1.22 = 0.488, above the 0.2 floor.
            c.orthographicSize = Mathf.Max(0.2f, Mathf.Max(b.extents.y, b.extents.x / Mathf.Max(0.25f, aspect)) * 1.22f);
            // Removing the component makes the fit happen once, so later motion of the rig does
            // not refit the camera.
            Destroy(this);
        }

        /// <summary>
        /// Unions the world bounds of enabled renderers under the rig, skipping particle and trail
        /// renderers whose bounds grow with effects; returns false and default bounds when none
        /// qualify.
        /// </summary>
        public static bool TryBounds(Transform rig, out Bounds bounds)
        {
            bounds = default;
            bool found = false;
            foreach (var r in rig.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer || r is TrailRenderer) continue;
                // The first renderer seeds the bounds, because encapsulating into a default Bounds
                // would also pull in the world origin.
                if (!found) { bounds = r.bounds; found = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return found;
        }
    }

    /// <summary>
    /// Procedural idle animation around the local pose captured in Start. It runs on unscaled time,
    /// so it keeps moving while Time.timeScale is zero.
    /// </summary>
    public sealed class OddmentMotion : MonoBehaviour
    {
        /// <summary>
        /// Float and Turn are aliases with the same values as Bob and Spin. Sway has no branch of
        /// its own and is handled by the final else in Update.
        /// </summary>
        public enum Kind { Bob, Orbit, Sway, Spin, Dangle, Rise, Float = Bob, Turn = Spin }
        public Kind kind;
        /// <summary>
        /// The unit depends on the kind: Bob and Rise scale it to small local offsets (×0.003 and
        /// ×0.006), while Dangle and Sway use it as degrees.
        /// </summary>
        public float amplitude = 8f;
        public float speed = 2f;
        public float phase;
        /// <summary>
        /// Base pose that every frame's offset is applied to; it is captured once in Start, so
        /// moving the object later shifts where it returns to only if Start has not run.
        /// </summary>
        Vector3 origin;
        Quaternion rotation;

        private void Start()
        {
            origin = transform.localPosition;
            rotation = transform.localRotation;
        }

        private void Update()
        {
            // Phase offsets objects that share a speed. The flight pennant chain uses this so each
            // lower link lags the one above it.
            float t = Time.unscaledTime * speed + phase;
            // Bob with amplitude 8 moves ±0.024 units. Orbit turns the start position 35° per unit
            // of t about local Y, so an object at its parent's origin does not move. Rise
            // ping-pongs between 0 and amplitude × 0.006 units. Spin adds 25° per unit of t.
            // Dangle and Sway tilt on X and Z with different weights.
            if (kind == Kind.Bob) transform.localPosition = origin + Vector3.up * (Mathf.Sin(t) * amplitude * 0.003f);
            else if (kind == Kind.Orbit) transform.localPosition = Quaternion.Euler(0, t * 35f, 0) * origin;
            else if (kind == Kind.Rise) transform.localPosition = origin + Vector3.up * (Mathf.PingPong(t * 0.5f, 1f) * amplitude * 0.006f);
            else if (kind == Kind.Spin) transform.localRotation = rotation * Quaternion.Euler(0, t * 25f, 0);
            else if (kind == Kind.Dangle) transform.localRotation = rotation * Quaternion.Euler(Mathf.Sin(t) * amplitude * 0.15f, 0, Mathf.Cos(t * 0.8f) * amplitude);
            else transform.localRotation = rotation * Quaternion.Euler(Mathf.Sin(t) * amplitude, 0, Mathf.Cos(t * 0.8f) * amplitude * 0.6f);
        }
    }

    /// <summary>
    /// Owns the runtime materials created for a procedural cosmetic and destroys them with it,
    /// since Unity does not free materials made with new Material.
    /// </summary>
    public sealed class OddmentMaterials : MonoBehaviour
    {
        public readonly List<Material> materials = new List<Material>();

        private void OnDestroy()
        {
            foreach (var m in materials)
                if (m != null)
                {
                    // Destroy is not allowed outside play mode, so edit-mode teardown uses
                    // DestroyImmediate.
                    if (Application.isPlaying) Destroy(m);
                    else DestroyImmediate(m);
                }
        }
    }

    public static class OddmentVisual
    {
        /// <summary>
        /// Checks a prefab against a fixed list of allowed component types, including inactive
        /// children. Any other component rejects it, and so does a failing Validate on a wearable
        /// recipe, hanger or template, or a WearablePart with no WearableRecipe on itself or an
        /// ancestor.
        /// </summary>
        public static bool SafePrefab(GameObject prefab)
        {
            foreach (var part in prefab.GetComponentsInChildren<Component>(true))
            {
                // A null entry comes from a missing script; it is passed over rather than
                // rejected.
                if (part == null || part is Transform || part is MeshFilter || part is MeshRenderer || part is SkinnedMeshRenderer || part is Animator || part is OddmentMotion || part is ArtStudyMotion || part is CosmeticGravityGlobe || part is CosmeticSecondaryMotion || part is WearableRecipe || part is WearableHanger || part is WearablePart || part is WearableTemplate) continue;
                return false;
            }
            try
            {
                foreach (var recipe in prefab.GetComponentsInChildren<WearableRecipe>(true)) recipe.Validate();
                foreach (var hanger in prefab.GetComponentsInChildren<WearableHanger>(true)) hanger.Validate();
                foreach (var template in prefab.GetComponentsInChildren<WearableTemplate>(true)) template.Validate();
                foreach (var part in prefab.GetComponentsInChildren<WearablePart>(true))
                    if (part.GetComponentInParent<WearableRecipe>() == null) return false;
            }
            catch (System.Exception) { return false; }
            return true;
        }

        /// <summary>
        /// Returns the root object of the built visual under socket, trying builders in a fixed
        /// precedence; an item with no match, or a rejected or missing prefab, falls through to
        /// procedural primitives.
        /// </summary>
        public static GameObject Build(Oddment item, Transform socket)
        {
            if (item.recipe == OddmentRecipes.SlinkyCat) return SlinkyCatScarf.Build(item, socket);
            if (SyrinorAsset.Renders(item)) return SyrinorAsset.Build(item, socket);
            if (CollectionAsset.Renders(item))
            {
                // Downloaded content is built asynchronously: an empty holder with a
                // DownloadedShopVisual is returned at once, which is why framing waits for its
                // Ready flag.
                if (item.contentPackage != null)
                {
                    var holder = new GameObject(item.title);
                    holder.transform.SetParent(socket, false);
                    holder.AddComponent<DownloadedShopVisual>().Initialize(item);
                    return holder;
                }
                var model = CollectionAsset.Build(item, socket);
                var fit = CollectionAsset.FitFor(item);
                // The fit is applied to the socket, not to the model, so it changes where
                // everything in that socket sits.
                if (fit != null) ShopFit.Apply(socket, fit);
                return model;
            }
            if (GeneratedCollectible.Valid(item)) return GeneratedCollectible.Build(item, socket);
            if (CollectorRecipes.Valid(item)) return CollectorVisual.Build(item, socket);
            if (!string.IsNullOrEmpty(item.prefab))
            {
                var prefab = Resources.Load<GameObject>(item.prefab);
                if (prefab != null && SafePrefab(prefab))
                {
                    var instance = Object.Instantiate(prefab, socket, false);
                    foreach (var animator in instance.GetComponentsInChildren<Animator>())
                    {
                        // Root motion is off so animations cannot move the item out of its socket,
                        // and unscaled time keeps the animators in step with OddmentMotion during
                        // pause.
                        animator.applyRootMotion = false;
                        animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                    }
                    ShapeKit.Layer(instance, 2);
                    return instance;
                }
                Debug.LogWarning("Skipping unsafe or missing cosmetic prefab: " + item.id);
            }

            var root = ShapeKit.Socket(item.title, socket, Vector3.zero);
            // Every material made by Mat is registered here, so destroying the root frees them.
            var owned = root.gameObject.AddComponent<OddmentMaterials>();
            {
            // Builds a Standard-shader material from a hex string given without the leading '#'.
            Material Mat(string hex)
            {
                ColorUtility.TryParseHtmlString("#" + hex, out Color c);
                var m = new Material(Shader.Find("Standard"));
                m.SetColor("_Color", c);
                m.SetFloat("_Glossiness", 0.22f);
                owned.materials.Add(m);
                return m;
            }

            // Position of t's origin expressed in root's space, used to build the wearable path.
            Vector3 RelativePosition(Transform t)
            {
                return WearableFitPose.RelativeMatrix(t, root).MultiplyPoint3x4(Vector3.zero);
            }

            GameObject Ball(string name, Transform parent, Vector3 position, Vector3 scale, Material material)
            {
                return ShapeKit.Primitive(name, PrimitiveType.Sphere, parent, position, scale, material);
            }

            // All five materials are created for every procedural item, whichever recipe uses
            // them.
            var main = Mat(item.color);
            var ring = Mat("C9A449");
            var brass = Mat("B08D57");
            var crystal = Mat("8B7CB5");
            var paper = Mat("F3E7C9");

            if (item.recipe == OddmentRecipes.Monocle)
            {
                root.localPosition = new Vector3(-0.32f, -0.1f, -0.04f);
                main.SetFloat("_Mode", 0.72f);
                main.SetFloat("_Glossiness", 0.36f);
                ShapeKit.Box("Chain", root, new Vector3(0, -0.06f, 0), new Vector3(0.15f, 0.2f, 0.025f), brass);
                // Unity's cylinder runs along Y; rotating 90° on X turns the flat lens face toward
                // Z.
                ShapeKit.Primitive("Lens", PrimitiveType.Cylinder, root, new Vector3(0, -0.24f, -0.035f), new Vector3(0.31f, 0.025f, 0.31f), main).transform.localRotation = Quaternion.Euler(90, 0, 0);
                ShapeKit.Box("Inner brass arm", root, new Vector3(0, -0.24f, -0.066f), new Vector3(0.10f, 0.13f, 0.018f), crystal).transform.localRotation = Quaternion.Euler(0, 0, 45);
                ShapeKit.Torus("Inner brass frame", root, new Vector3(0, -0.24f, -0.064f), 0.14f, 0.014f, ring);
                ShapeKit.Box("Outer brass arm", root, new Vector3(0, -0.24f, -0.004f), new Vector3(0.10f, 0.13f, 0.018f), crystal).transform.localRotation = Quaternion.Euler(0, 0, 45);
                ShapeKit.Torus("Outer brass frame", root, new Vector3(0, -0.24f, -0.006f), 0.14f, 0.014f, ring);
                ShapeKit.Box("Weighted earpiece", root, new Vector3(0.095f, -0.15f, -0.066f), new Vector3(0.026f, 0.055f, 0.02f), brass);
            }
            else if (item.recipe == OddmentRecipes.FlightPennant)
            {
                root.localPosition = new Vector3(-0.19f, -0.01f, -0.03f);
                Transform parent = root;
                // Each link is parented to the previous one and offset 0.13 down, so the chain
                // hangs in a line and sways cumulatively; phases 0, −0.6 … −2.4 make lower links
                // lag.
                for (int i = 0; i < 5; i++)
                {
                    // The Where filter at the path step matches this exact name, trailing space
                    // included, so both must change together.
                    parent = ShapeKit.Socket("Hem weight link ", parent, i == 0 ? Vector3.zero : new Vector3(0.015f, -0.13f, 0));
                    Ball("Chain link", parent, Vector3.zero, new Vector3(0.21f, 0.2f, 0.16f), main);
                    Floating(parent, OddmentMotion.Kind.Dangle, 7f, i * -0.6f);
                }
                // Here parent is the last link, so the weight hangs from the end of the chain.
                var weight = Ball("Brass weight", parent, new Vector3(0, -0.09f, -0.03f), new Vector3(0.27f, 0.2f, 0.2f), main);
                for (int i = -1; i <= 1; i += 2)
                {
                    Ball("Pennant side", weight.transform, new Vector3(i * 0.25f, 0.12f, -0.44f), new Vector3(0.3f, 0.38f, 0.2f), ring);
                    Ball("Magic trail", weight.transform, new Vector3(i * 0.25f, 0.12f, -0.55f), new Vector3(0.13f, 0.2f, 0.08f), brass);
                }
                var pennant = ShapeKit.Box("Aviator pennant", parent, new Vector3(0, -0.26f, -0.08f), new Vector3(0.04f, 0.16f, 0.025f), crystal);
                var recipe = root.gameObject.AddComponent<WearableRecipe>();
                recipe.attachmentOnly = true;
                recipe.radius = 0.14f;
                recipe.contactPadding = 0.006f;
                // Path holds the five link origins followed by the weight origin, six points in
                // root space.
                recipe.path = root.GetComponentsInChildren<Transform>().Where(t => t.name == "Hem weight link ").Select(RelativePosition).Append(WearableFitPose.RelativeMatrix(weight.transform, root).MultiplyPoint3x4(Vector3.zero)).ToArray();
                // Only the five link balls qualify: the weight, its children (IsChildOf counts the
                // weight itself) and the pennant are excluded, and sockets carry no mesh.
                foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
                    if (!filter.transform.IsChildOf(weight.transform) && filter.gameObject != pennant)
                    {
                        var part = filter.gameObject.AddComponent<WearablePart>();
                        part.motion = WearablePart.Motion.Flexible;
                        // One radius per path point, here six copies of 0.14.
                        part.sectionRadii = Enumerable.Repeat(recipe.radius, recipe.path.Length).ToArray();
                    }
                weight.AddComponent<WearablePart>().motion = WearablePart.Motion.RigidEnd;
                pennant.AddComponent<WearablePart>().motion = WearablePart.Motion.RigidEnd;
                // The recipe receives the five Dangle motions as its fallback animation.
                recipe.fallbackMotion = root.GetComponentsInChildren<OddmentMotion>().Cast<Behaviour>().ToArray();
            }
            else if (item.recipe == OddmentRecipes.OrreryHat)
            {
                root.localPosition = new Vector3(-0.19f, -0.25f, -0.09f);
                ShapeKit.Frustum("Starstone brim", root, Vector3.down * 0.13f, 0.21f, 0.29f, 0.2f, paper, 12);
                var body = ShapeKit.Socket("Orrery body", root, Vector3.zero);
                Ball("Moon-blue hat body", body, Vector3.zero, new Vector3(0.41f, 0.3f, 0.32f), main);
                Ball("Rose-gold dome", body, new Vector3(0, 0.2f, -0.07f), Vector3.one * 0.23f, main);
                ShapeKit.Box("Domed clasp", body, new Vector3(0, 0.18f, -0.21f), new Vector3(0.13f, 0.06f, 0.14f), crystal);
                for (int i = -1; i <= 1; i += 2)
                    Ball("Starstone point", body, new Vector3(i * 0.085f, 0.23f, -0.14f), Vector3.one * 0.037f, brass);
                // Only the body sways, about 9° on X, while the brim and band stay still.
                Floating(body, OddmentMotion.Kind.Sway, 9f, 0);
                ShapeKit.Torus("Star-ring band", root, new Vector3(0, 0.17f, 0.13f), 0.21f, 0.016f, brass, 32, 6);
                var hanger = root.gameObject.AddComponent<WearableHanger>();
                hanger.pivot = new Vector3(0, 0.38f, 0.13f);
                hanger.tip = new Vector3(0, -0.25f, -0.14f);
                hanger.radius = 0.32f;
                hanger.secured = true;
                // Here the fallback is just the body's Sway motion.
                hanger.fallbackMotion = root.GetComponentsInChildren<OddmentMotion>().Cast<Behaviour>().ToArray();
            }
            else
            {
                // Every recipe not handled above gets this amulet.
                root.localPosition = new Vector3(-0.32f, -0.12f, 0f);
                var amulet = ShapeKit.Socket("Orbit amulet", root, Vector3.zero);
                ShapeKit.Frustum("Tapered chain link", amulet, Vector3.down * 0.12f, 0.12f, 0.12f, 0.045f, brass, 6);
                ShapeKit.Frustum("Upper brass clasp", amulet, Vector3.up * 0.1f, 0.15f, 0.035f, 0.1f, main, 6);
                for (int i = -1; i <= 1; i += 2)
                    ShapeKit.Box("Counterweight neck loop", amulet, new Vector3(i * 0.095f, 0, 0), new Vector3(0.025f, 0.24f, 0.025f), main);
                var gem = Ball("Rendered orbit gem", amulet, Vector3.zero, new Vector3(0.085f, 0.15f, 0.085f), ring);
                Floating(gem.transform, OddmentMotion.Kind.Bob, 6f);
                var mountTop = new Vector3(0, 0.22f, -0.1f);
                var loopTop = Vector3.up * 0.15f;
                ShapeKit.Box("Integrated flexible mount", root, mountTop, new Vector3(0.055f, 0.075f, 0.025f), brass);
                // Joins mountTop and loopTop with a cylinder at their midpoint; Y scale is half
                // the length because Unity's cylinder is two units tall. Here the offset is (0,
                // −0.07, 0.1), length ≈ 0.122, scale ≈ 0.061.
                ShapeKit.Primitive("Free-hanging loop", PrimitiveType.Cylinder, root, (mountTop + loopTop) * 0.5f, new Vector3(0.024f, (loopTop - mountTop).magnitude * 0.5f, 0.024f), main).transform.localRotation = Quaternion.FromToRotation(Vector3.up, loopTop - mountTop);
                root.gameObject.AddComponent<WearableTemplate>().kind = WearableTemplate.Kind.FixedMount;
            }

            }
            // Procedural items get the same layer as instantiated prefabs, and their shadows are
            // turned off.
            ShapeKit.Layer(root.gameObject, 2);
            foreach (var renderer in root.GetComponentsInChildren<Renderer>()) renderer.shadowCastingMode = ShadowCastingMode.Off;
            return root.gameObject;
        }

        /// <summary>
        /// Adds an OddmentMotion with the default speed of 2.
        /// </summary>
        internal static void Floating(Transform t, OddmentMotion.Kind kind, float amplitude = 8, float phase = 0)
        {
            var motion = t.gameObject.AddComponent<OddmentMotion>();
            motion.kind = kind;
            motion.amplitude = amplitude;
            motion.phase = phase;
        }
    }

    /// <summary>
    /// Keeps the local wizard's worn look in step with the oddment store and the saved skin.
    /// </summary>
    public sealed class OddmentEquipment : MonoBehaviour
    {
        WizardAppearance appearance;
        /// <summary>
        /// Key and revisions of the last applied look; Refresh compares them to skip rebuilding.
        /// </summary>
        private string appliedLookKey;
        private int appliedWardrobeRevision = -1;
        private int appliedAccountRevision = -1;
        private Oddment appliedTrail;

        public bool IsTryingOn { get; private set; }
        public string TryingOnTitle { get; private set; }

        /// <summary>
        /// Temporarily dresses the wizard in item for store preview only, and never while online.
        /// Nothing is cached, and IsTryingOn makes the next Refresh rebuild the real look.
        /// </summary>
        public void TryOn(Oddment item)
        {
            if (appearance.Wardrobe == null || OnlineRoom.Active || !OddmentStore.Current.IsPreview || item == null) return;
            var look = new List<Oddment>();
            foreach (var id in OddmentStore.Current.Profile.equipped)
            {
                var i = OddmentStore.Current.Find(id);
                // A charm keeps every equipped item; any other item drops equipped items that map
                // to the same equipment slot.
                if (i != null && (WardrobeSets.IsCharm(item) || OddmentStore.EquipmentSlot(i.slot) != OddmentStore.EquipmentSlot(item.slot))) look.Add(i);
            }
            look.Add(item);
            look = WardrobeSets.Resolve(look).ToList();
            appearance.Wardrobe.SetLook(look);
            appearance.GetComponent<WizardFlightParticles>()?.SetCosmetic(look.Find(i => i.slot == OddmentStore.Trails));
            IsTryingOn = true;
            TryingOnTitle = item.title;
        }

        /// <summary>
        /// Must be called once after AddComponent, before Refresh can run, because it sets
        /// appearance; OnDestroy removes the subscriptions it adds.
        /// </summary>
        public void Initialize(WizardAppearance owner)
        {
            appearance = owner;
            OddmentStore.Current.Changed += Refresh;
            WizardSkin.SavedChanged += SkinChanged;
            Refresh();
        }

        /// <summary>
        /// Enables equipment only on the local wizard, and only when not watching; the component is
        /// added on first use.
        /// </summary>
        public static void BindLocal(Courtyard world)
        {
            foreach (var wizard in world.Wizards)
            {
                bool local = !OnlineRoom.Watching && wizard == world.LocalWizard;
                var equipment = wizard.appearance.GetComponent<OddmentEquipment>();
                if (equipment != null) equipment.enabled = local;
                if (local)
                {
                    if (equipment == null) wizard.appearance.gameObject.AddComponent<OddmentEquipment>().Initialize(wizard.appearance);
                    else equipment.Refresh();
                }
            }
        }

        public void Refresh()
        {
            // Disabled components on remote wizards ignore store events.
            if (!enabled || OnlineRoom.Watching) return;
            using (Hitches.Measure("OddmentEquipment.Refresh"))
            {
                var preview = OddmentStore.Current;
                if (appearance.Wardrobe == null) return;
                var looks = new List<Oddment>();
                // A PlayFab shop supplies its appearance items directly; otherwise equipped ids
                // are looked up and unknown ones skipped.
                if (preview is PlayFabShopInventory shop) looks.AddRange(shop.AppearanceItems);
                else foreach (var id in OddmentStore.Current.Profile.equipped)
                {
                    var item = OddmentStore.Current.Find(id);
                    if (item != null) looks.Add(item);
                }
                string key = appearance.Wardrobe.SelectionKey(looks);
                int accountRevision = PlayFabAccount.Instance.Revision;
                // When nothing has changed, only the trail and skin are reapplied, which avoids
                // rebuilding the wardrobe.
                if (!IsTryingOn && appearance.Wardrobe.LookReady && !appearance.Wardrobe.LookFailed && appliedLookKey == key && appliedWardrobeRevision == appearance.Wardrobe.LookRevision && appliedAccountRevision == accountRevision)
                {
                    appearance.GetComponent<WizardFlightParticles>()?.SetCosmetic(appliedTrail);
                    appearance.Wardrobe.SetSkin(WizardSkin.Saved);
                    return;
                }
                // A full refresh ends any try-on and restores the real look.
                IsTryingOn = false;
                TryingOnTitle = null;
                using (CollectionAsset.BeginReadSnapshot())
                {
                    looks = WardrobeSets.Resolve(looks).ToList();
                    appliedTrail = looks.Find(i => i.slot == OddmentStore.Trails);
                    appearance.GetComponent<WizardFlightParticles>()?.SetCosmetic(appliedTrail);
                    appearance.Wardrobe.SetLook(looks);
                    appearance.Wardrobe.SetSkin(WizardSkin.Saved);
                    // Cached only after the look is applied, so the next refresh can compare
                    // against it.
                    appliedLookKey = key;
                    appliedWardrobeRevision = appearance.Wardrobe.LookRevision;
                    appliedAccountRevision = accountRevision;
                }
            }
        }

        private void OnDestroy()
        {
            OddmentStore.Current.Changed -= Refresh;
            WizardSkin.SavedChanged -= SkinChanged;
        }
        /// <summary>
        /// Skin changes update only the skin and leave the look alone.
        /// </summary>
        private void SkinChanged()
        {
            if (enabled && !OnlineRoom.Watching) appearance.Wardrobe?.SetSkin(WizardSkin.Saved);
        }
    }

    /// <summary>
    /// Serializable item record; fields marked NonSerialized hold runtime shop state that
    /// JsonUtility does not save.
    /// </summary>
    [System.Serializable]
    public sealed class Oddment
    {
        public const string OriginEmoji = "emoji";
        public enum TriggerKind { Purchase }
        public string id, title, slot, recipe, color;
        public string rarity = "common", description, collection;
        public string implementStyle, visionImage;
        public string[] colorMaterials;
        public bool costume;
        public string inscription, createdUtc, origin, provenance, moderation;
        public CollectiblePart[] parts;
        public int variation;
        public string prefab, model, castAsset;
        public string hatPlacement = HatPlacement.Standard;
        [System.NonSerialized] public string catalogId;
        [System.NonSerialized] public ContentPackage contentPackage;
        [System.NonSerialized] public string shopBundleItemId;
        [System.NonSerialized] public ShopOutfitBundle shopBundle;
        [System.NonSerialized] public bool shopFreeClaim;
        [System.NonSerialized] public ShopSpecial shopSpecial;
        public bool castRevealed;
        public SyrinorPlacement castPlacement;
        public string hatPlacementReason;
        public string shopReleasedAt;
        public string background;
        public int price;
        public int paidPrice;
        public bool alpha;
    }

    [System.Serializable]
    public sealed class OddmentCatalog
    {
        public Oddment[] items;
        // Body and robe models, the default outfit, the layered scarf recipe, headwear seating and the trail slot.
        public const string Robes = "robes", LongRobes = "longRobes", DefaultRobes = Robes, BodyDefault = "body";
        public const string LayeredScarf = OddmentRecipes.SlinkyCat, Brimmed = "brimmed", OverHair = "overHair";
        /// <summary>
        /// Trail slot alias; equipment code finds the trail through OddmentStore.Trails.
        /// </summary>
        public const string SecondSlot = CosmeticSlots.Magic;
    }

    [System.Serializable]
    public sealed class OddmentProfile
    {
        /// <summary>
        /// A new profile starts at version 1 with 2400 balance, and its wall has nine empty
        /// entries.
        /// </summary>
        public int version = 1, balance = 2400, paidBalance, wallColor;
        public List<string> owned = new List<string>(), equipped = new List<string>(), matchRewards = new List<string>();
        public List<Oddment> creations = new List<Oddment>();
        public string[] wall = new string[9];
    }

    public static class OfflineShopLook
    {
        [System.Serializable]
        private sealed class Saved { public string[] items; }

        /// <summary>
        /// One file per shop title id and key under persistentDataPath.
        /// </summary>
        private static string PathFor(string key) => System.IO.Path.Combine(Application.persistentDataPath,
            "shop-" + PlayFabShopSettings.Current.titleId + ".wizard-look." + key + ".json");

        /// <summary>
        /// A null key does nothing. At most 12 ids are kept, and IO errors are ignored, so a failed
        /// save leaves any previous file in place.
        /// </summary>
        public static void Save(string key, string[] ids)
        {
            if (key == null) return;
            try
            {
                string path = PathFor(key), temp = path + ".tmp";
                // Writing to a temp file and then swapping it in means the target is never left
                // half-written.
                System.IO.File.WriteAllText(temp, JsonUtility.ToJson(new Saved { items = ids.Take(12).ToArray() }));
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
            }
            catch (System.IO.IOException) { }
        }

        /// <summary>Loads only this player's cached selected looks; no inventory, catalog, or backend
        /// authority is inferred.</summary>
        public static Oddment[] Load(string key, System.Func<string, Oddment> find)
        {
            if (key == null) return System.Array.Empty<Oddment>();
            try
            {
                // A missing file, bad JSON or null items all lead to an empty result through the
                // catch or the ?? fallback.
                var saved = JsonUtility.FromJson<Saved>(System.IO.File.ReadAllText(PathFor(key)))?.items ?? System.Array.Empty<string>();
                // Ids that find cannot resolve are dropped before OnePerSlot reduces the list to
                // one item per slot.
                return WardrobeSets.OnePerSlot(saved.Take(12).Select(find).Where(i => i != null), true).ToArray();
            }
            catch (System.Exception) { return System.Array.Empty<Oddment>(); }
        }
    }
}
