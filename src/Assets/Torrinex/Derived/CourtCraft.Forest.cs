/*
 * Builds the forest-themed arena: a floor shell, edge lines, wall ivy and banners, timber ceiling
 * ribs with leaf canopy and lanterns, a gateway crown at each end, a stone rim and trees and
 * towers outside. BuildForestArena is the entry point and calls the builders in turn, or hands the
 * whole job to BuildMonolithForest when MonolithLook is enabled. Materials are made lazily and
 * cached in fields: ForestMaterials must run before ForestFinishMaterials, which copies its timber
 * and mossStone. Combine then merges many small blocks into one mesh per material, and OnDestroy
 * frees the materials collected in owned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class CourtCraft : MonoBehaviour
    {
        // Merges the child meshes under root into one mesh per material.
        static void Combine(Transform root)
        {
            // Parts are grouped by their exact shared material, so only parts that reference the
            // same Material instance end up in one merged mesh.
            Dictionary<Material, List<CombineInstance>> groups = new Dictionary<Material, List<CombineInstance>>();
            // This array is taken before any merged object exists, so the final loop removes only
            // the original parts and never the new batches.
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter filter in filters)
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // A filter with no renderer or no mesh is left out of the merge, but it is still
                // in filters and is destroyed by the last loop.
                if (renderer == null || filter.sharedMesh == null) continue;
                if (!groups.TryGetValue(renderer.sharedMaterial, out List<CombineInstance> instances))
                {
                    instances = new List<CombineInstance>();
                    groups.Add(renderer.sharedMaterial, instances);
                }
                instances.Add(new CombineInstance
                {
                    mesh = filter.sharedMesh,
                    transform = root.worldToLocalMatrix * filter.transform.localToWorldMatrix
                });
            }
            foreach (KeyValuePair<Material, List<CombineInstance>> group in groups)
            {
                // 32-bit indices let one batch hold more than 65535 vertices, which a dense canopy
                // or many blocks can exceed.
                Mesh mesh = new Mesh { name = "TorrinexForestBatch_" + group.Key.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.CombineMeshes(group.Value.ToArray());
                GameObject combined = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
                combined.transform.SetParent(root, false);
                combined.GetComponent<MeshFilter>().sharedMesh = mesh;
                combined.GetComponent<MeshRenderer>().sharedMaterial = group.Key;
                // The new mesh is handed to GeneratedMeshCleanup on the same object that shows it.
                combined.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
            }
            foreach (MeshFilter filter in filters)
            {
                // Destroy takes effect only at the end of the frame, so the parts are hidden at
                // once to avoid drawing them twice alongside the merged copy.
                filter.gameObject.SetActive(false);
                Object.Destroy(filter.gameObject);
            }
        }

        void OnDestroy()
        {
            // Every material this component copied for itself is added to owned, and here each one
            // still alive is destroyed along with the component.
            foreach (Material material in owned)
            {
                if (material != null) Destroy(material);
            }
        }

        public Material CourtLine { get { return courtLine; } private set { courtLine = value; } }
        /// <summary>
        /// Reading this runs the lazy material setup first, so callers get the forest line material
        /// even if no forest build has run yet.
        /// </summary>
        public Material ForestLine { get { ForestMaterials(); return CourtLine; } }
        public Material ForestFloor { get { ForestMaterials(); return forestFloor; } }

        void ForestMaterials()
        {
            // forestFloor is the last-run guard: once it is set, every material in this set exists
            // and later calls return at once.
            if (forestFloor != null) return;
            // The garden materials are made first, ahead of the forest copies set up below.
            GardenMaterials();

            forestFloor = Copy(world.ground, "TorrinexForestFloor", CourtLook.Teal, 1);
            CourtLook.Floor(forestFloor);
            mossStone = Copy(world.stoneLight, "TorrinexMossStone", CourtLook.Sand, 2);
            CourtLook.Wall(mossStone, 0.8f);
            mossBand = Copy(world.stone, "TorrinexMossBand", CourtLook.Course, 0);
            mossBand.SetFloat("_Step", 0.58f);
            CourtLine = Copy(world.stone, "TorrinexForestLine", CourtLook.Ember, 0);
            CourtLine.SetFloat("_Step", 0.58f);
            timber = Copy(world.stone, "TorrinexTimber", CourtLook.Timber, 0);

            mossStone.SetFloat("_Weather", 0.45f);
            mossStone.SetFloat("_Fracture", 0.1f);
            mossStone.SetFloat("_Scale", 0.38f);
            forestFloor.SetFloat("_Step", 0.34f);
            forestFloor.SetFloat("_Mortar", 0.025f);
            forestFloor.SetFloat("_Scale", 0.45f);
            // With the monolith look on, the floor and moss stone get their own base colours and
            // surface settings, replacing the defaults set above.
            if (MonolithLook.Enabled)
            {
                forestFloor.SetColor("_Base", new Color(0.23f, 0.32f, 0.28f));
                forestFloor.SetFloat("_ChipCount", 10f);
                forestFloor.SetFloat("_ChipScale", 0.012f);
                forestFloor.SetFloat("_ChipDepth", 0.18f);
                forestFloor.SetFloat("_Form", 0.55f);
                forestFloor.SetFloat("_Nap", 0.45f);
                forestFloor.SetFloat("_Roughness", 0.36f);
                mossStone.SetColor("_Base", new Color(0.72f, 0.73f, 0.61f));
                mossStone.SetFloat("_Detail", 0f);
                mossStone.SetFloat("_ChipCount", 10f);
                mossStone.SetFloat("_Form", 0.55f);
                mossStone.SetFloat("_Nap", 0.55f);
                mossStone.SetFloat("_Course", 0.45f);
                mossStone.SetFloat("_Fracture", 0.3f);
                mossStone.SetFloat("_Roughness", 0.18f);
                mossStone.SetFloat("_GlintStrength", 0.2f);
            }
        }

        // Shape-derived field, canopy and edge detail.
        public void BuildForestArena(Transform room, float height)
        {
            // Materials must exist before any builder below reads mossStone, mossBand or
            // CourtLine.
            ForestMaterials();
            Transform ground = ShapeKit.Socket("TorrinexForestGround", room, Vector3.zero);
            if (MonolithLook.Enabled)
            {
                // The monolith path skips all the dressing below and returns, leaving only the
                // ground socket from this method.
                BuildMonolithForest(ground, height);
                return;
            }
            // The slab is created with empty lists so it has the components needed; its
            // placeholder mesh is destroyed and swapped for the floor shell.
            GameObject slab = ShapeKit.MeshObject("TorrinexForestFloorMesh", ground, Vector3.zero, new List<Vector3>(), new List<int>(), mossStone);
            Mesh floorMesh = ArenaMesh.Shell(ForestField.Shape(height), false, 0.002f, 2f, false, "TorrinexForestFloorMesh");
            Mesh oldFloor = slab.GetComponent<MeshFilter>().sharedMesh;
            if (oldFloor != null) Destroy(oldFloor);
            slab.GetComponent<MeshFilter>().sharedMesh = floorMesh;
            // The cleanup component is repointed at the shell mesh so it tracks the mesh actually
            // shown.
            slab.GetComponent<GeneratedMeshCleanup>().mesh = floorMesh;
            // Two outlines at different insets give a wide moss band and a thin court line around
            // the field.
            FloorLine(ground, ForestField.Outline(5.65f, 0.025f, 12), 0.7f, mossBand);
            FloorLine(ground, ForestField.Outline(6.7f, 0.030f, 12), 0.14f, CourtLine);
            WallDressing(ground, height);
            WallVines(ground, height, ForestVineStyle);
            CeilingRibs(ground, height);
            ForestGoalCrown(ground, height, 1);
            ForestGoalCrown(ground, height, -1);
            ForestRimStone(ground, height);
            ForestSurroundings(ground, height);
            // Weather is added last, once the rest of the ground hierarchy exists.
            ground.gameObject.AddComponent<ForestWeather>().Initialize(world);
        }

        /// <summary>
        /// Turns a closed outline into a flat strip: each point p gives p and a second vertex moved
        /// width units toward ForestField.Centre in the horizontal plane.
        /// </summary>
        void FloorLine(Transform root, System.Collections.Generic.List<Vector3> outline, float width, Material material)
        {
            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
            Vector3 centre = ForestField.Centre;
            for (int i = 0; i < outline.Count; i++)
            {
                Vector3 p = outline[i];
                // Zeroing y before normalising keeps the strip flat even if the outline point and
                // centre differ in height.
                Vector3 outward = centre - p; outward.y = 0f; outward.Normalize();
                vertices.Add(p);
                vertices.Add(p + outward * width);
                // Vertex pairs sit at 2i and 2i+1; the modulo joins the last pair back to the
                // first so the ring closes.
                int a = i * 2, next = ((i + 1) % outline.Count) * 2;
                // Each quad is written with both windings, so with n points the strip has 2n
                // vertices and 12n indices and shows from above and below.
                triangles.AddRange(new[] { a, next, a + 1, a + 1, next, next + 1, a, a + 1, next, a + 1, next + 1, next });
            }
            GameObject line = ShapeKit.MeshObject("TorrinexForestFloorEdge", root, Vector3.zero, vertices, triangles, material);
            line.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.AddComponent<ArenaDressing>().light = true;
        }

        void WallDressing(Transform root, float height)
        {
            // Ivy and banners hang from seven units below the given height.
            float bottom = height - 7f;
            float runningHalfLength = ForestField.HalfLength - 16f;
            float add = ForestField.HalfWidth - 16f;
            int columns = 7;
            foreach (float side in new[] { -1f, 1f })
            {
                for (int i = 0; i < columns; i++)
                {
                    // Seven columns run along each long wall, evenly from -(runningHalfLength - 6)
                    // to +(runningHalfLength - 6), shifted by 4 along z like the other parts.
                    float z = 4f + Mathf.Lerp(-runningHalfLength + 6f, runningHalfLength - 6f, i / (columns - 1f));
                    Transform column = ShapeKit.Socket("TorrinexForestWallColumn", root, new Vector3(side * ForestField.HalfWidth, 0f, z));
                    column.localRotation = Quaternion.LookRotation(new Vector3(-side, 0f, 0f));
                    // Only columns 1 and 4 get ivy, while columns 0, 2, 4 and 6 get a banner, so
                    // column 4 has both.
                    if (i % 3 == 1)
                        FlushIvy(column, new Vector3(1.8f, bottom - 0.7f, 0f), 7f, i);
                    if (i % 2 == 0)
                    {
                        // The seed i*3 plus one for the right side gives the two walls different
                        // sizes; column 4 on the right gives 13.
                        WallPennant(root, new Vector3(side * (ForestField.HalfWidth - 0.05f), 0f, z), new Vector3(-side, 0f, 0f), bottom, 4.5f, i * 3 + (side > 0f ? 1 : 0));
                    }
                }
            }
            foreach (float end in new[] { -1f, 1f })
            {
                // Two spots on each end wall at ±0.55 of add, where add is HalfWidth minus 16,
                // each get ivy and a banner.
                foreach (float crossZ in new[] { -add * 0.55f, add * 0.55f })
                {
                    Transform wall = ShapeKit.Socket("TorrinexForestEndWall", root, new Vector3(crossZ, 0f, 4f + end * ForestField.HalfLength));
                    wall.localRotation = Quaternion.LookRotation(new Vector3(0f, 0f, -end));
                    // The float-to-int cast truncates toward zero, so the seed depends on the
                    // whole-number part of crossZ plus three times end.
                    FlushIvy(wall, new Vector3(2.4f, bottom - 0.7f, 0f), 6f, (int)(crossZ + end * 3f));
                    WallPennant(root, new Vector3(crossZ, 0f, 4f + end * (ForestField.HalfLength - 0.05f)), new Vector3(0f, 0f, -end),
                        bottom, 5.5f, (int)(crossZ + end * 7f) + 40);
                }
            }
        }

        void FlushIvy(Transform face, Vector3 top, float length, int seed)
        {
            Transform heap = ShapeKit.Socket("TorrinexForestWallIvy", face, top);
            FacetBatch leaves = new FacetBatch(1009 + seed * 31);
            // The drape is capped at top.y minus 5.9 so it stops short of the floor; from
            // WallDressing top.y is height - 7.7, giving a cap of height - 13.6.
            length = Mathf.Min(length, top.y - 5.5f - 0.4f);
            float sway = leaves.Range(0f, 6f);
            for (int i = 0; i < 150; i++)
            {
                // Raising the draw to the power 1.7 pulls t toward zero, so more leaves sit near
                // the top, where they are also wider spread and larger.
                float t = Mathf.Pow(leaves.Range(0f, 1f), 1.7f);
                float width = Mathf.Lerp(1.5f, 0.35f, t);
                // A sine over t with a per-seed phase bends the drape sideways; z keeps the leaves
                // just off the wall face.
                Vector3 at = new Vector3(Mathf.Sin(t * 4.2f + sway) * 0.55f + leaves.Range(-1f, 1f) * width,
                    -t * length, leaves.Range(0.012f, 0.04f));
                float scale = Mathf.Lerp(0.62f, 0.3f, t) * leaves.Range(0.75f, 1.25f);
                var turn = Quaternion.Euler(leaves.Range(-9f, 9f), leaves.Range(-9f, 9f), leaves.Range(-55f, 55f));
                // A zero on the first draw picks gold; otherwise a second draw picks dark when
                // below 2 and light otherwise.
                leaves.Leaf(leaves.Next(6) == 0 ? leafGold : (leaves.Next(5) < 2 ? leafDark : leafLight),
                    at, turn, scale, 0.008f, 0.045f);
            }
            leaves.Build("TorrinexFootIvy", heap, true);
            heap.gameObject.AddComponent<ArenaDressing>().light = true;
            var drape = heap.gameObject.AddComponent<ForestIvy>();
            // The drape behaviour gets the clamped length, the seed and the wall face's world
            // height.
            drape.Initialize(length, seed, face.position.y);
        }

        // A banner hung below the wall top, optionally varied in size by a seed.
        void WallPennant(Transform root, Vector3 wallPoint, Vector3 facing, float wallTop, float length, int vary = -1)
        {
            Transform assembly = ShapeKit.Socket("TorrinexForestWallBanner", root, wallPoint);
            assembly.localRotation = Quaternion.LookRotation(facing);
            // A negative vary keeps the unit scale; otherwise a System.Random seeded 77 + vary*13
            // gives width 0.8 to 1.35 and height 0.84 to 1.0, the same each time for a given vary.
            if (vary >= 0)
            {
                System.Random pattern = new System.Random(77 + vary * 13);
                assembly.localScale = new Vector3(0.8f + (float)pattern.NextDouble() * 0.55f,
                    0.84f + (float)pattern.NextDouble() * 0.16f, 1f);
            }
            // The banner hangs 1.2 below the wall top and 0.12 in front of the wall point.
            HangClear(Banner(assembly, new Vector3(0f, wallTop - 1.2f, 0.12f), Pennant, length));
            assembly.gameObject.AddComponent<ArenaDressing>().pennant = true;
        }

        static void HangClear(PennantSway sway)
        {
            // Every wall banner gets the same fixed lean through this helper.
            sway.lean = -2.5f;
        }

        // Timber beams across the hall with leafy clumps along each bay, then
        // lanterns on every other bay.
        void CeilingRibs(Transform root, float height)
        {
            Transform ribs = ShapeKit.Socket("TorrinexForestCeilingRibs", root, Vector3.zero);
            float runningHalfLength = ForestField.HalfLength - 16f;
            // The beams reach to HalfWidth minus 6.4 on each side.
            float halfWidth = ForestField.HalfWidth - 7f + 0.6f;
            float bottom = height + 0.02f;
            int bays = 9;
            var runningBayZ = new System.Collections.Generic.List<float>();
            var roundCentres = new System.Collections.Generic.List<(Vector3 at, int bay)>();
            FacetBatch lantern = new FacetBatch(20261002);
            FacetBatch canopy = new FacetBatch(20261010, true);
            // Copies a leaf material with the living seam keyword turned on and records it in
            // owned so OnDestroy frees it.
            Material WindMaterial(Material source)
            {
                Material wind = new Material(source) { name = source.name + "TorrinexWind" };
                wind.EnableKeyword("TORRINEX_LIVING_SEAM");
                owned.Add(wind);
                return wind;
            }
            // Maps a leaf material to its wind copy; anything other than the light or dark leaf
            // falls through to gold.
            Material LivingTone(Material material) =>
                material == leafLight ? forestWindLight
                : material == leafDark ? forestWindDark : forestWindGold;
            // Tone 0 gives light for the crown and dark below; tone 2 gives gold for the crown;
            // every other case gives light.
            Material Tone(int tone, bool crown) =>
                tone == 0 ? (crown ? leafLight : leafDark) : tone == 2 && crown ? leafGold : leafLight;
            Material BayTone(Material material) =>
                LivingTone(material);
            // The wind copies are made once and kept in fields, so later builds reuse them and do
            // not add to owned again.
            if (forestWindLight == null)
            {
                forestWindLight = WindMaterial(leafLight);
                forestWindDark = WindMaterial(leafDark);
                forestWindGold = WindMaterial(leafGold);
            }
            Material windLight = forestWindLight, windDark = forestWindDark, windGold = forestWindGold;
            for (int bay = 0; bay < bays; bay++)
            {
                // Nine bays are spaced evenly from -runningHalfLength to +runningHalfLength in
                // steps of a quarter of runningHalfLength, shifted by 4.
                float z = 4f + Mathf.Lerp(-runningHalfLength, runningHalfLength, bay / (bays - 1f));
                runningBayZ.Add(z);
                FinishedForestBeam(ribs, halfWidth, bottom, z, bay);
                Vector3 bow = new Vector3(-halfWidth + 0.3f, bottom + 1.15f, z);
                Vector3 far = new Vector3(halfWidth - 0.3f, bottom + 1.15f, z);
                Block(ribs, "TorrinexForestWindBow", (bow + far) * 0.5f, new Vector3(0.55f, 0.45f, (far - bow).magnitude), Bronze, false)
                    .transform.localRotation = Quaternion.LookRotation(far - bow, Vector3.up);
                // Clumps are about 2.6 apart along the bronze bow, with at least one; a bow 20
                // long gives round(7.69) = 8 steps.
                int steps = Mathf.Max(1, Mathf.RoundToInt((far - bow).magnitude / 2.6f));
                for (int step = 0; step < steps; step++)
                {
                    Vector3 point = Vector3.Lerp(bow, far, (step + 0.5f) / steps) +
                        new Vector3(0f, 0.3f, Mathf.Sin(step * 2.3f + bay) * 1.1f);
                    // Perlin noise over step and bay picks each clump's fullness, so neighbours
                    // change smoothly rather than at random.
                    float bloom = Mathf.PerlinNoise(step * 0.37f + bay * 5.3f, bay * 1.9f + 0.5f);
                    float size = bloom > 0.62f ? lantern.Range(1.9f, 2.5f) : lantern.Range(1.1f, 1.6f);
                    // The centre is recorded before the skip below, so even bare spots are passed
                    // to RoofVines.
                    roundCentres.Add((point + Vector3.up * size * 0.2f, bay));
                    // Below 0.36 no leaves are placed; above 0.5 two or three glint clumps are
                    // added; above 0.62 the clump is larger and gets extra lobes.
                    if (bloom < 0.36f) continue;
                    int tone = lantern.Next(5) < 2 ? 0 : (lantern.Next(4) == 0 ? 2 : 1);
                    FacetBatch lobes = canopy;
                    lobes.Clump(point + Vector3.up * size * 0.12f, size, BayTone(Tone(tone, true)), BayTone(Tone(tone, false)), BayTone(leafDark));
                    if (bloom > 0.5f)
                    {
                        for (int sheen = 0; sheen < 2 + (bay + step) % 2; sheen++)
                        {
                            // Glints step sideways and upward with sheen and alternate front and
                            // back by 0.62 of the clump size.
                            Vector3 glint = point + new Vector3((sheen - 1) * size * 0.62f, 0.3f + sheen * 0.11f,
                                (sheen % 2 == 0 ? -1 : 1) * size * 0.62f);
                            lobes.Clump(glint, size * 0.31f, windLight, sheen == 1 ? windGold : windLight, windDark);
                            roundCentres.Add((glint, bay));
                        }
                    }
                    // Full blooms get extra lobes from 1 plus a draw of up to three, others from a
                    // draw of up to two, which can be zero.
                    for (int lobe = bloom > 0.62f ? 1 + (int)lantern.Next(3) : (int)lantern.Next(2); lobe > 0; lobe--)
                    {
                        tone = (int)lantern.Next(3);
                        lobes.Clump(point + new Vector3(lantern.Range(-1f, 1f) * size,
                                lantern.Range(0.05f, 0.45f) * size, lantern.Range(-0.9f, 0.9f) * size), size * lantern.Range(0.42f, 0.7f),
                            BayTone(Tone(tone, true)), BayTone(Tone(tone, false)), BayTone(leafDark));
                    }
                }
            }
            RoofVines(ribs, height, halfWidth, bottom, runningBayZ, roundCentres, ForestVineStyle);
            // Combine runs before the canopy is built, so beams, bows and vines are merged and
            // destroyed as parts while the canopy batch is left alone.
            Combine(ribs);
            // Shadows are turned off on the merged ribs; the canopy is built after this loop, so
            // its own renderer settings are not changed here.
            foreach (Renderer part in ribs.GetComponentsInChildren<Renderer>())
                part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            canopy.Build("TorrinexForestCanopy", ribs, true);
            ribs.gameObject.AddComponent<ArenaDressing>();
            // Lanterns go on bays 1, 3, 5 and 7, three across each, twelve in all, and are
            // parented to root so the rib merge leaves them alone.
            for (int bay = 1; bay < bays - 1; bay += 2)
            {
                float z = 4f + Mathf.Lerp(-runningHalfLength, runningHalfLength, bay / (bays - 1f));
                foreach (float across in new[] { -halfWidth * 0.55f, 0f, halfWidth * 0.55f })
                    FinishedForestLantern(root, across, height, z);
            }
        }

        // Two rings of trees taken from the field outline, and a tower beyond each corner.
        void ForestSurroundings(Transform root, float height)
        {
            Transform foreground = ShapeKit.Socket("TorrinexForestSurround", root, Vector3.zero);
            // Trees sit on every second point of an outline pushed 20 out, raised by 35 percent of
            // the height.
            List<Vector3> firstRing = ForestField.Outline(-20f, 0f, 6);
            for (int i = 0; i < firstRing.Count; i += 2)
                Tree(foreground, firstRing[i] + new Vector3(0f, height * 0.35f, 0f),
                    4.6f + (i * 37) % 11 * 0.12f, i);
            List<Vector3> secondRing = ForestField.Outline(-40f, 0f, 4);
            // The outer ring uses every third point from index 1 on an outline 40 out, at half the
            // height.
            for (int i = 1; i < secondRing.Count; i += 3)
                Tree(foreground, secondRing[i] + new Vector3(0f, height * 0.5f, 0f), 5.6f, i + 3);
            foreach (float sign in new[] { -1f, 1f })
                foreach (float end in new[] { -1f, 1f })
                    Tower(foreground, new Vector3(sign * (ForestField.HalfWidth + 20f), 0f, 4f + end * (ForestField.HalfLength + 22f)),
                        height + 14f, 3);
            foreground.gameObject.AddComponent<ArenaDressing>();
        }

        // Timber, iron, cloth and stone materials for the beams, gateways and rim.
        void ForestFinishMaterials()
        {
            // finishedTimber guards the set; since it copies timber and mossStone, ForestMaterials
            // must already have run.
            if (finishedTimber != null) return;
            finishedTimber = Copy(timber, "TorrinexForestFinishedTimber",
                new Color(0.4f, 0.24f, 0.13f), 0);
            jointIron = Copy(Bronze, "TorrinexForestJointIron",
                new Color(0.24f, 0.2f, 0.16f), 0);
            forestIndigo = Copy(Pennant, "TorrinexForestIndigo",
                new Color(0.14f, 0.14f, 0.30f), 0);
            crownStone = Copy(mossStone, "TorrinexForestCrownPlaster",
                CourtLook.Sand, 0);
            // crownRecess copies crownStone, so crownStone has to be made first.
            crownRecess = Copy(crownStone, "TorrinexForestCrownRecess",
                new Color(0.71f, 0.61f, 0.43f), 0);
            foreach (Material material in new[] { finishedTimber, jointIron,
                forestIndigo, crownStone, crownRecess })
            {
                // Detail and chips are turned off on all five so the finish surfaces read smooth.
                material.SetFloat("_Detail", 0f);
                material.SetFloat("_ChipCount", 0f);
            }
        }

        void ForestGoalCrown(Transform root, float height, int end)
        {
            ForestFinishMaterials();
            // end is +1 or -1: the crown stands 1.6 beyond that end of the field, and the -1 crown
            // is turned 180 degrees to face in.
            Transform crown = ShapeKit.Socket(end > 0 ? "TorrinexForestRunwayCrown" : "TorrinexForestPitchCrown", root,
                new Vector3(0f, height + 0.18f, 4f + end * (ForestField.HalfLength + 1.6f)));
            crown.localRotation = Quaternion.Euler(0f, end > 0 ? 0 : 180, 0f);
            crown.gameObject.AddComponent<ArenaDressing>();
            Transform hall = ShapeKit.Socket("TorrinexForestCrownStone", crown, Vector3.zero);
            Block(hall, "TorrinexForestPlinth", new Vector3(0f, 0.28f, 0f), new Vector3(23f, 0.55f, 2.6f), crownStone);
            Block(hall, "TorrinexForestCrownWall", new Vector3(0f, 4.8f, 0f), new Vector3(19f, 9f, 1.4f), crownStone);
            // Six vertices form a triangular prism for the gable: front and back triangles plus
            // three side faces.
            ShapeKit.MeshObject("TorrinexForestPointedGable", hall, Vector3.zero, new List<Vector3>
            {
                new Vector3(-10f, 9f, -0.72f), new Vector3(10f, 9f, -0.72f), new Vector3(0f, 12.7f, -0.72f),
                new Vector3(-10f, 9f, 0.72f), new Vector3(10f, 9f, 0.72f), new Vector3(0f, 12.7f, 0.72f)
            }, new List<int> { 0, 2, 1, 3, 4, 5, 0, 3, 5, 0, 5, 2, 2, 5, 4, 2, 4, 1, 0, 1, 4, 0, 4, 3 },
                crownStone);
            Block(hall, "TorrinexForestGableRecess", new Vector3(0f, 4.8f, -0.73f), new Vector3(15.8f, 7.4f, 0.1f), crownRecess, false);
            Block(hall, "TorrinexForestGateAlcove", new Vector3(0f, 4.8f, -0.8f), new Vector3(15.3f, 6.9f, 0.09f), crownStone, false);
            foreach (float side in new[] { -1f, 1f })
            {
                Block(hall, "TorrinexForestHangerBrace", new Vector3(side * 5.2f, 10.9f, 0f),
                    new Vector3(11.5f, 0.6f, 2.1f), crownStone).transform.localRotation = Quaternion.Euler(0f, 0f, -side * 20.3f);
                Block(hall, "TorrinexForestJambShaft", new Vector3(side * 9.7f, 4.8f, -0.12f),
                    new Vector3(1.25f, 9.1f, 1.9f), crownStone);
                Block(hall, "TorrinexForestJambCap", new Vector3(side * 9.7f, 9.25f, -0.12f),
                    new Vector3(1.65f, 0.35f, 2.15f), crownStone);
            }
            Transform sconce = ShapeKit.Socket("TorrinexForestLantern", hall, new Vector3(0f, 6.1f, -0.97f));
            ShapeKit.MeshObject("TorrinexForestLanternCrossing", sconce, Vector3.zero, new List<Vector3>
            {
                new Vector3(0f, 2.1f, 0f), new Vector3(1.15f, 0f, 0f), new Vector3(0f, -2.1f, 0f),
                new Vector3(-1.15f, 0f, 0f), new Vector3(0f, 0f, -0.43f)
            }, new List<int> { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4 }, Inlay);
            // Only the -1 end gets the sunburst: nine rays at angles from 0 to pi in eighths, on a
            // half circle of radius 3.1 centred 5.3 up.
            if (end < 0)
            {
                for (int ray = 0; ray < 9; ray++)
                {
                    float angle = Mathf.PI * ray / 8f;
                    Block(hall, "TorrinexForestLanternRay", new Vector3(Mathf.Cos(angle) * 3.1f,
                            5.3f + Mathf.Sin(angle) * 3.1f, -0.93f), new Vector3(0.42f, 1.05f, 0.26f), crownRecess)
                        .transform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
                }
            }
            // Merging hall joins the stone parts, the rays and the lantern cross, which sits under
            // hall.
            Combine(hall);
            foreach (float side in new[] { -1f, 1f })
                Banner(crown, new Vector3(side * 12f, 10.2f, -0.5f), forestIndigo, 6.6f).transform.parent
                    .localRotation = Quaternion.Euler(0f, 180f, 0f);
        }

        void FinishedForestBeam(Transform ribs, float halfWidth, float bottom, float z, int bay)
        {
            ForestFinishMaterials();
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // The octagonal profile's x is used as a height offset and its y as a z offset, giving
            // the cross section around the beam's axis.
            Vector2[] profile =
            {
                new Vector2(-0.45f, -0.38f), new Vector2(-0.28f, -0.53f), new Vector2(0.28f, -0.53f),
                new Vector2(0.46f, -0.36f), new Vector2(0.46f, 0.36f), new Vector2(0.28f, 0.53f),
                new Vector2(-0.28f, 0.53f), new Vector2(-0.45f, 0.37f)
            };
            // Thirteen rings of eight points span the beam, 104 vertices; ring r starts at index
            // r*8.
            for (int step = 0; step <= 12; step++)
            {
                float x = Mathf.Lerp(-halfWidth, halfWidth, step / 12f);
                for (int point = 0; point < profile.Length; point++)
                {
                    // A small sine wobble of up to ±0.024, varied by ring, point and bay, keeps
                    // each beam from looking machined.
                    float chatter = Mathf.Sin(step * 1.9f + point * 2.2f + (bay - 5) * 0.87f) * 0.024f;
                    vertices.Add(new Vector3(x, bottom + 0.58f + profile[point].x + chatter,
                        z + profile[point].y + chatter));
                }
            }
            for (int step = 0; step < 12; step++)
            {
                for (int point = 0; point < profile.Length; point++)
                {
                    // Each profile edge between two rings becomes a quad; the modulo joins point 7
                    // back to point 0.
                    int a = step * 8 + point, next = step * 8 + (point + 1) % 8;
                    triangles.AddRange(new[] { a, next, a + 8, next, next + 8, a + 8 });
                }
            }
            // Fan caps close both ends of the beam.
            for (int point = 1; point < 7; point++)
                triangles.AddRange(new[] { 0, point + 1, point, 96, 96 + point, 97 + point });
            ShapeKit.MeshObject("TorrinexForestBeamMoulding", ribs, Vector3.zero, vertices, triangles, finishedTimber);
            // Iron plates sit at six fixed spots across the beam, each nudged up to ±0.28 by a
            // bay-based sine, with a bolt on each face.
            foreach (float x in new[] { -30f, -18f, -6f, 6f, 18f, 30f })
            {
                float jitter = x + Mathf.Sin(bay * 2.7f + x) * 0.28f;
                Block(ribs, "TorrinexForestJointPlate", new Vector3(jitter, bottom + 0.57f, z),
                    new Vector3(0.24f, 1.04f, 1.22f), jointIron);
                foreach (float side in new[] { -1f, 1f })
                    ShapeKit.Frustum("TorrinexForestJointBolt", ribs, new Vector3(jitter, bottom + 0.6f,
                        z + side * 0.63f), 0.075f, 0.075f, 0.065f, Bronze, 6).transform.localRotation =
                        Quaternion.Euler(90f, 0f, 0f);
            }
            // Each beam end gets a bolster and a strut tilted 26 degrees, mirrored across the two
            // sides.
            foreach (float side in new[] { -1f, 1f })
            {
                Block(ribs, "TorrinexForestEndBolster", new Vector3(side * (halfWidth - 0.5f), bottom + 0.75f, z),
                    new Vector3(1.8f, 1.5f, 1.7f), finishedTimber);
                Block(ribs, "TorrinexForestEndStrut", new Vector3(side * (halfWidth - 2.4f), bottom + 1.7f, z),
                    new Vector3(4.7f, 0.42f, 0.65f), finishedTimber).transform.localRotation =
                    Quaternion.Euler(0f, 0f, side * 26f);
            }
        }

        // A band of stone blocks laid along the field outline at the top of the walls.
        void ForestRimStone(Transform root, float height)
        {
            ForestFinishMaterials();
            Transform band = ShapeKit.Socket("TorrinexForestRimStone", root, Vector3.zero);
            band.gameObject.AddComponent<ArenaDressing>();
            // The rim follows the field outline just above the wall top.
            List<Vector3> tread = ForestField.Outline(0f, height + 0.24f, 12);
            for (int edge = 0; edge < tread.Count; edge++)
            {
                Vector3 from = tread[edge], to = tread[(edge + 1) % tread.Count];
                // Each edge is cut into ceil(length / 3.4) stones, at least one; an edge 10 long
                // gives 3 stones.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 3.4f));
                for (int step = 0; step < steps; step++)
                {
                    Vector3 at = Vector3.Lerp(from, to, (step + 0.5f) / steps);
                    // Each stone is a 0.045 gap shorter than its share of the edge, so 10 / 3
                    // gives 3.288; where edge plus step is a multiple of 11 the recess material is
                    // used.
                    Block(band, "TorrinexForestRimStone", at, new Vector3(1.1f, 0.4f, Vector3.Distance(from, to) / steps - 0.045f),
                            (edge + step) % 11 == 0 ? crownRecess : crownStone)
                        .transform.localRotation = Quaternion.LookRotation(to - from);
                }
            }
            // The rim blocks are merged into one mesh per material.
            Combine(band);
        }
    }
}
