/*
 * Builds procedural set dressing in code: one method grows a double-sided ribbon mesh of vines
 * with leaf cards along a wall profile, and another assembles a whole stone hall from blocks,
 * arches, frustums, lofts, lights and translucent cones under one root. Every stone-like hall
 * material goes through HallMaterial, which records it in hallStoneMaterials so that SetHallHeat
 * can push one heat value to all of them later. Materials are also added to owned. Within the hall
 * build, order matters: sockets are created before the parts placed in them, and Combine(hall)
 * runs before the gallery and light cones are added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Procedural dressing for the showcase courts, with geometry laid out in code.</summary>
    public sealed partial class CourtCraft : MonoBehaviour
    {
        // Vine strands hang from the top of the wall profile down to a random height. Each strand is
        // a ribbon of quads, with a leaf card every fourth step on alternating sides.
        void WallVines(Transform root, float height, VineStyle style)
        {
            var shape = ForestField.Shape(height);
            // The seed is derived from style.seed, so the same style gives the same strand layout:
            // seed 2 gives 2 * 31 + 5 = 67.
            var rng = new System.Random(style.seed * 31 + 5);
            var attachSite = ShapeKit.Socket(CatalogLookup.wallVines, root, Vector3.zero);
            var quads = new List<Vector3>();
            var normals = new List<Vector3>();
            var quadIndices = new List<int>();
            // At least four strands are made. With a perimeter of 10 and a density of 0.3,
            // RoundToInt(3) is 3, which Max raises to 4.
            int stems = Mathf.Max(4, Mathf.RoundToInt(shape.PerimeterLength * style.density));

            var foliage = ShapeKit.Socket(CatalogLookup.foliage, attachSite, Vector3.zero);

            for (int i = 0; i < stems; i++)
            {
                // Each strand gets its own slot of PerimeterLength / stems and is jittered by
                // under 0.7 of a slot, so strands keep their order. With a perimeter of 20, 8
                // stems, i = 3 and a random value of 0.5: (3 + 0.35) * 2.5 = 8.375.
                float run = (i + (float)rng.NextDouble() * 0.7f) * shape.PerimeterLength / stems;
                // This random phase of about one full turn in radians makes each strand's sideways
                // sway start differently.
                float lead = (float)rng.NextDouble() * 6.28f;
                // The lower end of the strand lies past the lower arc, between 25% and 55% of the
                // way up the wall section.
                float climb = shape.LowerArcLength + shape.WallLength * (0.25f + (float)rng.NextDouble() * 0.3f);
                float start = shape.ProfileLength - 0.25f;
                bool first = true;
                int seg = 0;
                // The walk goes down the profile in 0.25 steps from just below its end. If climb
                // is above start, the strand gets no vertices at all.
                for (float d = start; d >= climb; d -= 0.25f)
                {
                    // The strand sways sideways along the run by up to 0.9 as it descends.
                    float r = run + Mathf.Sin(d * 0.55f + lead) * 0.9f;
                    var point = shape.Frame(r, d, out var outward, out var athwart, out _);
                    // Pushing the centre 0.02 outward keeps the ribbon from lying exactly on the
                    // wall surface.
                    var centre = point + outward * 0.02f;
                    // The half-width is 0.075, so the ribbon is 0.15 wide.
                    var binormal = athwart * 0.075f;
                    // quad is the index of this step's first vertex. The previous step's pair sits
                    // at quad - 2 and quad - 1.
                    int quad = quads.Count;
                    quads.Add(centre - binormal);
                    quads.Add(centre + binormal);
                    normals.Add(outward);
                    normals.Add(outward);
                    // The first pair of a strand has no earlier pair to join, so no triangles are
                    // made for it. This also stops the ribbon from joining the previous strand.
                    if (!first)
                    {
                        // The first two triangles bridge the previous pair and this pair. The last
                        // two repeat them with reversed winding, so the ribbon shows from both
                        // sides. Each step after the first adds 12 indices.
                        quadIndices.AddRange(new[]
                        {
                            quad - 2,
                            quad,
                            quad - 1,
                            quad - 1,
                            quad,
                            quad + 1,
                            quad - 2,
                            quad - 1,
                            quad,
                            quad - 1,
                            quad + 1,
                            quad
                        });
                    }
                    first = false;

                    // seg is counted before the test, so leaves hang at steps 4, 8, 12 and so on.
                    if (((seg = seg + 1) % 4) != 0)
                        continue;
                    // The side alternates with each leaf. At seg 4, seg / 4 is 1, which is odd, so
                    // the side is -1. At seg 8 it is +1.
                    float side = ((seg / 4) % 2) == 0 ? 1f : -1f;
                    // The leaf sits 0.42 to the side along the run and 0.05 lower. The first and
                    // third frame vectors from that spot orient the card.
                    var leaf = shape.Frame(r + side * 0.42f, d - 0.05f, out var down, out _, out var sideNormal);
                    var leaves = ShapeKit.Socket(CatalogLookup.leaf, foliage, leaf);
                    leaves.rotation = Quaternion.LookRotation(down, sideNormal);
                    // The colour follows (seg / 3) % 3. At seg 4, 8, 12 and 16 this gives 1, 2, 1
                    // and 2, so those leaves are dark. At seg 20 it gives 0, so that leaf is
                    // light.
                    Crown(leaves, new Vector3(0f, -0.2f, 0.012f), new Vector3(0.45f, 0.5f, 0.04f),
                        ((seg / 3) % 3) == 0 ? leafLight : leafDark);
                }
            }

            // All strands share one mesh, built only after every strand has been walked.
            var body = Build(CatalogLookup.root, attachSite, quads, quadIndices, Bronze);
            // The normals list was filled in step with quads, two entries per step, so its count
            // matches the mesh vertices.
            body.GetComponent<MeshFilter>().sharedMesh.SetNormals(normals);
            // Leaf cards were all parented to foliage, so one Combine call covers every leaf.
            Combine(foliage);
            attachSite.gameObject.AddComponent<ArenaDressing>().light = true;
        }

        public Material HallGlow
        {
            get { return hallGlow; }
            private set { hallGlow = value; }
        }

        /// <summary>
        /// Values within 0.005 of the last applied heat are skipped. hallHeat moves only when a
        /// value is applied, so a slow ramp still takes effect. From 0.5, a value of 0.503 is
        /// ignored, but a later 0.506 is applied.
        /// </summary>
        public void SetHallHeat(float heat)
        {
            if (Mathf.Abs(hallHeat - heat) < 0.005f) return;
            hallHeat = heat;
            // Every material made by HallMaterial is in this list, so all of them receive the
            // heat, including the pattern 3 materials that HallMaterial started at 1.
            foreach (var material in hallStoneMaterials)
                material.SetFloat(CatalogLookup.vertexHeat, heat);
        }

        Material HallMaterial(string name, Color color, Vector3 origin, int pattern = 0, float tile = 2.6f)
        {
            // The shader depends on MonolithLook.Enabled at the moment the material is made. Later
            // changes to that flag do not affect materials that already exist.
            var material = new Material(Resources.Load<Shader>(MonolithLook.Enabled
                ? ShaderQuery.monolithStone
                : ShaderQuery.catalogStone)) { name = name };
            material.SetColor(CatalogLookup.color, color);
            material.SetVector(CatalogLookup.origin, origin);
            material.SetFloat(CatalogLookup.irregular, pattern);
            material.SetFloat(CatalogLookup.tile, tile);
            // In the monolith look, several values set above are overridden. Pattern 1 keeps
            // irregular at 1, every other pattern gets 0, and tile becomes 6.5 whatever tile was
            // passed. A pattern 2 material asked for with tile 3.4 ends with irregular 0 and tile
            // 6.5.
            if (MonolithLook.Enabled)
            {
                // Each hall material is dressed for the monolith look here.
                MonolithLook.Dress(material, pattern == 3
                    ? MonolithLook.Surface.Rock : MonolithLook.Classify(material));
                material.SetFloat(CatalogLookup.irregular, pattern == 1 ? 1 : 0);
                material.SetFloat(CatalogLookup.tile, 6.5f);
                material.SetFloat(CatalogLookup.offset, 1f);
                // Pattern 3 is the rock surface. It also gets a face offset and starts at full
                // heat.
                if (pattern == 3)
                {
                    material.SetFloat(CatalogLookup.faceOffset, 0.35f);
                    material.SetFloat(CatalogLookup.vertexHeat, 1f);
                }
            }
            // Recording the material in both lists is what lets SetHallHeat reach it.
            owned.Add(material);
            hallStoneMaterials.Add(material);
            return material;
        }

        /// <summary>Builds the Emberfall casting hall under the parent at the given position and
        /// returns its root: a stone hall with colonnades, arches, walls, a tiered dais, a cauldron,
        /// an open book, lamps and light shafts over the dais.</summary>
        public Transform BuildSyrinoringHall(Transform parent, Vector3 position)
        {
            // Every part below is parented, directly or through a socket, to this root, and the
            // root is returned.
            var hall = ShapeKit.Socket(CatalogLookup.hall, parent, position);
            // All hall materials get the hall position as their origin, and each picks its own
            // pattern and tile.
            var stone = HallMaterial(CatalogLookup.hallStone, new Color(0.19f, 0.29f, 0.3f),
                position, 1, 2.6f);
            var worn = HallMaterial(CatalogLookup.hallStoneRed, new Color(0.68f, 0.65f, 0.56f),
                position, 2, 3.4f);
            var pale = HallMaterial(CatalogLookup.hallSand, new Color(0.78f, 0.72f, 0.6f), position, 0, 2.6f);
            var lower = HallMaterial(CatalogLookup.ownedArchitecture, new Color(0.34f, 0.36f, 0.35f),
                position, 2, 4f);
            var upper = HallMaterial(CatalogLookup.bboxActor, new Color(0.24f, 0.28f, 0.28f),
                position, 2, 5f);
            var flame = HallMaterial("Emberfall casting hall – natural honey ember stone",
                new Color(0.55f, 0.31f, 0.13f), position, 0, 2.6f);
            var cloth = HallMaterial("Emberfall casting hall – cloth of gold",
                new Color(HallDaisTop, 0.47f, 0.22f), position, 0, 2.6f);
            var purple = HallMaterial("Emberfall casting hall – Torrinex purple banner",
                new Color(0.26f, 0.2f, 0.46f), position, 0, 2.6f);
            // HallGlow is replaced on each build. It goes into owned but not into
            // hallStoneMaterials, so SetHallHeat never changes it.
            HallGlow = new Material(Resources.Load<Shader>(ShaderQuery.glow))
                { name = "Emberfall casting hall – warm fire light" };
            HallGlow.SetColor(CatalogLookup.color, Color.white);
            owned.Add(HallGlow);

            // The floor's centre is at y = -0.5 and it is 1 high, so its top is at y = 0. It spans
            // z from 24.75 - 47.25 = -22.5 to 72.
            Block(hall, "Emberfall casting hall – road stone floor",
                new Vector3(0f, -0.5f, 24.75f), new Vector3(60f, 1f, 94.5f), stone, false);
            // The inlays sit 0.006 above the floor, and the diamonds and ring sit higher still, so
            // each layer lies above the one below.
            foreach (var sx in new[] { -3.5f, 3.5f })
                Block(hall, "Emberfall casting hall – runed inlays", new Vector3(sx, 0.006f, 24f),
                    new Vector3(0.36f, 0.012f, 66f), pale, false);
            HallDiamond(hall, new Vector3(0f, 0.009f, 8f), 4.6f, 6.4f, 0.38f, pale);
            HallDiamond(hall, new Vector3(0f, 0.009f, 21f), 6.3f, 6.3f, 0.4f, pale);
            var dartRing = ShapeKit.RingMesh(CatalogLookup.hallFloor, hall,
                HallDais + Vector3.up * 0.015f, 4.6f, 0.4f, pale);
            // The ring gets the same -90 degree turn about X as the dais trim ring further down.
            dartRing.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            foreach (var sx in new[] { -1f, 1f })
            {
                // Nine bays from -2 to 6 put columns at z = 3 + bay * 8, from -13 to 51. Arches
                // come only for bays below 6, so the last column row has no span beyond it.
                for (int bay = -2; bay < 7; bay++)
                {
                    float z = 3 + bay * 8;
                    // On the +x side, the inner columns and banners are left out for bays 0 and 1
                    // (z = 3 and 11). Outer columns are always placed, shifted 4 along z.
                    if (sx < 0 || bay < 0 || bay > 1) HallColumn(hall, new Vector3(sx * 7.2f, 0f, z), worn, pale);
                    HallColumn(hall, new Vector3(sx * 15.5f, 0f, z + 4f), lower, lower);
                    if (bay < 6)
                    {
                        HallArch(hall, new Vector3(sx * 7.2f, 15.5f, z + 4f), 4f, 5.5f, 0.65f, 1.4f, 90f,
                            worn, false);
                        Block(hall, "Emberfall casting hall – main gallery architrave",
                            new Vector3(sx * 7.2f, 23f, z + 4f), new Vector3(1.4f, 4.1f, 8f), lower, false);
                        HallArch(hall, new Vector3(sx * 15.5f, 15.5f, z + 8f), 4f, 5.5f, 0.65f, 1.4f, 90f,
                            lower, false);
                    }
                    if (sx < 0 || bay < 0 || bay > 1)
                        HallBanner(hall, new Vector3(sx * 7.2f, 10.6f, z - 1.24f), 0f, purple, cloth, flame);
                    ShapeKit.Frustum(CatalogLookup.hallTrim, hall, new Vector3(sx * 7.2f, 25f, z), 0.52f,
                        0.46f, 5f, lower, 8);
                    if (bay < 6)
                        HallArch(hall, new Vector3(sx * 7.2f, 30f, z + 4f), 4f, 4f, 0.42f, 0.8f, 90f, lower, false);
                }
            }
            // The wallX values feed the z coordinate. Each one places a cross arch over the nave
            // with no rotation, unlike the 90 degree side arches.
            foreach (float wallX in new[] { -13f, -5f, 11f, 27f, 43f, 51f })
                HallArch(hall, new Vector3(0f, 25f, wallX), 7.2f, 9f, 0.45f, 0.65f, 0f, lower, false);

            // The walls are 36 high and centred at 18, so they rise from the floor to y = 36, just
            // under the roof slab centred at 37.
            Block(hall, "Emberfall casting hall – rear wall", new Vector3(0f, 18f, 59f),
                new Vector3(60f, 36f, 1f), upper, false);
            Block(hall, "Emberfall casting hall – west wall", new Vector3(-19f, 18f, 23f),
                new Vector3(1f, 36f, 92f), upper, false);
            Block(hall, "Emberfall casting hall – roof", new Vector3(0f, 37f, 24f),
                new Vector3(60f, 1f, 90f), upper, false);
            Block(hall, "Emberfall casting hall – gallery west wall", new Vector3(11.8f, 18f, -9f),
                new Vector3(1.2f, 36f, 46f), upper, false);
            Block(hall, "Emberfall casting hall – gallery east wall", new Vector3(11.8f, 18f, 44f),
                new Vector3(1.2f, 36f, 44f), upper, false);
            Block(hall, "Emberfall casting hall – gallery roof", new Vector3(11.8f, 27.5f, 18f),
                new Vector3(1.2f, 19f, 8f), upper, false);
            HallEntrance(hall, stone, worn, pale, lower, upper, flame);

            // The two door leaves at z = 13.6 and 22.4 frame z = 18, where the two arches and the
            // tympanum are centred.
            foreach (var ly in new[] { 13.6f, 22.4f })
            {
                Block(hall, "Emberfall casting hall – visible twin-leaf metal doors",
                    new Vector3(10.8f, 4.8f, ly), new Vector3(2.6f, 9.6f, 1f), pale);
                Block(hall, "Emberfall casting hall – inset door handle cloth loop",
                    new Vector3(10.8f, 0.55f, ly), new Vector3(3f, 1.1f, 1.6f), pale);
                Block(hall, "Emberfall casting hall – door head trim",
                    new Vector3(10.8f, 9.55f, ly), new Vector3(3f, 0.3f, 1.5f), pale);
            }
            HallArch(hall, new Vector3(10.8f, 9.6f, 18f), 4f, 6.93f, 0.75f, 2.6f, 90f, pale, false);
            // This larger arch shares its centre with the one above it and wraps around it.
            HallArch(hall, new Vector3(10.8f, 9.6f, 18f), 4.85f, 7.8f, 0.42f, 2.9f, 90f, worn, false);
            var tympanum = GameObject.CreatePrimitive(PrimitiveType.Quad);
            tympanum.name = CatalogLookup.hallDoorTympanum;
            // A Unity quad primitive comes with a collider. Destroying it leaves the tympanum
            // purely visual.
            Object.Destroy(tympanum.GetComponent<Collider>());
            tympanum.transform.SetParent(hall, false);
            tympanum.transform.localPosition = new Vector3(13.6f, 9f, 18f);
            // The 90 degree Y turn faces the quad along x, toward the door wall.
            tympanum.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            tympanum.transform.localScale = new Vector3(22f, 20f, 1f);
            var emberfall = new Material(Resources.Load<Shader>(ShaderQuery.rounded))
                { name = CatalogLookup.tympanum };
            emberfall.mainTexture = Resources.Load<Texture2D>(CatalogLookup.textures);
            // The scale and offset show only part of the loaded texture on the quad.
            emberfall.mainTextureScale = new Vector2(0.52f, 0.78f);
            emberfall.mainTextureOffset = new Vector2(0.31f, 0.16f);
            owned.Add(emberfall);
            tympanum.GetComponent<Renderer>().sharedMaterial = emberfall;

            var batch = new FacetBatch(7);
            // The foliage materials use the default pattern 0 and tile 2.6, and they also respond
            // to SetHallHeat.
            var gold = HallMaterial("Emberfall casting hall – gold hinge foliage", CourtLook.LeafGold,
                position);
            var leafPale = HallMaterial("Emberfall casting hall – pale spring foliage",
                CourtLook.LeafLight, position);
            var leafGreen = HallMaterial("Emberfall casting hall – green hinge foliage",
                CourtLook.LeafDark, position);
            batch.Clump(new Vector3(9.4f, 0.5f, 14f), 0.9f, gold, leafPale, leafGreen);
            batch.Clump(new Vector3(9.8f, 0.6f, 22f), 1.2f, gold, leafPale, leafGreen);
            batch.Build(CatalogLookup.hallFoliage, hall, true);

            var dais = ShapeKit.Socket(CatalogLookup.hallDais, hall, HallDais);
            // Each of the three tiers is 0.22 high, stacked at 0, 0.22 and 0.44, so the top is at
            // 0.66. The trim ring at 0.666 rests just above it.
            ShapeKit.Frustum(CatalogLookup.hallTierLower, dais, Vector3.zero, 3.6f, 3.55f, 0.22f, pale, 48);
            ShapeKit.Frustum(CatalogLookup.hallTierMiddle, dais, Vector3.up * 0.22f, 3.02f, 2.98f, 0.22f, worn,
                48);
            ShapeKit.Frustum(CatalogLookup.hallTierTop, dais, Vector3.up * 0.44f, 2.4f, 2.36f, 0.22f, pale, 48);
            var daisRing = ShapeKit.RingMesh(CatalogLookup.hallDaisTrim, dais,
                Vector3.up * 0.666f, 1.9f, 0.055f, cloth);
            daisRing.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            var cauldron = ShapeKit.Socket(CatalogLookup.hallCauldron, hall, HallCauldron);
            // The plinth (0.22) and cap (0.14) add up to 0.36, which is the height the fire socket
            // is raised to.
            ShapeKit.Frustum(CatalogLookup.hallPlinth, cauldron, Vector3.zero, 2.55f, 2.5f, 0.22f, pale, 32);
            ShapeKit.Frustum(CatalogLookup.hallPlinthCap, cauldron, Vector3.up * 0.22f, 1.72f, 1.68f, 0.14f,
                worn, 32);
            foreach (var tz in new[] { 14.3f, 18.8f })
            {
                Block(hall, "Emberfall casting hall – stone cauldron", new Vector3(-8.4f, 0.7f, tz),
                    new Vector3(0.48f, 1.4f, 0.48f), pale);
                Block(hall, "Emberfall casting hall – stone cauldron rim",
                    new Vector3(-8.4f, 1.44f, tz), new Vector3(0.72f, 0.16f, 0.72f), pale);
            }
            // The riser is centred at 16.55, midway between the two pillars at 14.3 and 18.8. Its
            // length of 4.5 bridges them.
            Block(hall, "Emberfall casting hall – stone cauldron riser", new Vector3(-8.4f, 1.15f, 16.55f),
                new Vector3(0.25f, 0.26f, 4.5f), worn);
            var fire = ShapeKit.Socket(CatalogLookup.hallFire, hall, HallCauldron + Vector3.up * 0.36f);
            for (int leg = 0; leg < 3; leg++)
            {
                // The legs are 120 degrees apart at 30, 150 and 270 degrees, each 0.92 from the
                // centre.
                float a = (30 + leg * 120) * Mathf.Deg2Rad;
                var fireLeg = ShapeKit.Socket(CatalogLookup.hallCauldronLeg, fire,
                    new Vector3(Mathf.Cos(a) * 0.92f, 0f, Mathf.Sin(a) * 0.92f));
                Block(fireLeg, "Emberfall casting hall – cauldron cross stay",
                    Vector3.up * 0.12f, new Vector3(0.62f, 0.24f, 0.62f), pale);
                ShapeKit.Frustum(CatalogLookup.hallCauldronArm, fireLeg, Vector3.up * 0.24f,
                    0.34f, 0.23f, 0.43f, pale, 4);
            }
            // These are the bowl profile heights and their radii, pair by pair. The rim torus sits
            // at the profile's top height of 1.16.
            ShapeKit.Loft(CatalogLookup.hallCauldronBowl, fire, Vector3.zero, new[]
                {
                    Vector3.up * 0.34f, Vector3.up * 0.48f, Vector3.up * 0.78f,
                    Vector3.up * 1.02f, Vector3.up * 1.16f, Vector3.up * 1.16f,
                    Vector3.up * 0.96f
                },
                new[] { 0.62f, 1.05f, 1.3f, 1.2f, 1.22f, 1.1f, 0.95f }, flame);
            var bowlRim = ShapeKit.Torus(CatalogLookup.hallCauldronRim, fire, Vector3.up * 1.16f,
                1.17f, 0.105f, cloth);
            bowlRim.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Ash and coals use the rock pattern; like every hall material they follow SetHallHeat.
            var sootWhite = HallMaterial("Emberfall casting hall – ash inside cauldron",
                new Color(0.24f, 0.22f, 0.19f), position, 3);
            var ash = HallMaterial("Emberfall casting hall – cold ash plate",
                new Color(0.045f, 0.038f, 0.03f), position, 3);
            ShapeKit.Frustum(CatalogLookup.hallAshPlate, fire, Vector3.up * 0.96f, 1f, 0.99f, 0.028f,
                sootWhite, 32);
            // The golden angle, about 137.5 degrees, combined with a square-root radius spreads
            // the 19 coals evenly over a disc of radius 0.86. Coal 0 sits at radius 0.86 *
            // sqrt(0.5 / 19), about 0.14.
            for (int coal = 0; coal < 19; coal++)
            {
                float angle = coal * 2.39996f;
                float radius = 0.86f * Mathf.Sqrt((coal + 0.5f) / 19f);
                ShapeKit.Frustum(CatalogLookup.hallCoal, fire, new Vector3(Mathf.Cos(angle) * radius, 0.985f,
                    Mathf.Sin(angle) * radius), 0.10f + (coal % 3) * 0.025f,
                    0.06f, 0.045f + (coal % 4) * 0.013f, coal % 3 == 0 ? ash : sootWhite, 5
                ).transform.localRotation = Quaternion.Euler(0f, coal * 37f, 0f);
            }
            foreach (var hx in new[] { -1.33f, 1.33f })
                Block(fire, "Emberfall casting hall – cauldron handle", new Vector3(hx, 0.96f, 0f),
                    new Vector3(0.22f, 0.37f, 0.38f), flame);
            var ashLoop = Block(fire, "Emberfall casting hall – cauldron cloth pouch",
                new Vector3(0f, 0.77f, -1.26f), new Vector3(0.32f, 0.43f, 0.055f), cloth);
            ashLoop.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var flameLight = new GameObject("Emberfall casting hall – cauldron ember light")
                .AddComponent<Light>();
            flameLight.transform.SetParent(fire, false);
            flameLight.transform.localPosition = Vector3.up * 1.45f;
            flameLight.type = LightType.Point;
            flameLight.range = 5f;
            // The ember light starts at zero intensity and gives no light until something raises
            // it.
            flameLight.intensity = 0f;
            flameLight.color = new Color(1f, 0.58f, 0.22f);
            flameLight.shadows = LightShadows.None;

            var book = ShapeKit.Socket(CatalogLookup.hallBook, hall, HallBook);
            // The base is 0.18 high and the column 0.88, so the stand reaches 1.06. The lectern
            // socket at 1.12 sits on top and tilts 16 degrees.
            ShapeKit.Frustum(CatalogLookup.hallStand, book, Vector3.zero, 0.65f, 0.49f, 0.18f, lower, 8);
            ShapeKit.Frustum(CatalogLookup.hallStandColumn, book, Vector3.up * 0.18f, 0.25f, 0.19f,
                0.88f, worn, 8);
            var lectern = ShapeKit.Socket(CatalogLookup.hallSlope, book, new Vector3(0f, 1.12f, 0f));
            lectern.localRotation = Quaternion.Euler(-16f, 0f, 0f);
            Block(lectern, "Emberfall casting hall – book bed", Vector3.zero,
                new Vector3(1.72f, 0.13f, 1.15f), flame);
            foreach (var ex in new[] { -1f, 1f })
            {
                var leaf = ShapeKit.Socket(CatalogLookup.hallLeaf, lectern,
                    new Vector3(ex * 0.39f, 0.11f, 0f));
                leaf.localRotation = Quaternion.Euler(0f, 0f, ex * 7f);
                Block(leaf, "Emberfall casting hall – open book page", Vector3.zero,
                    new Vector3(0.76f, 0.12f, 1.04f), pale);
                for (int line = 0; line < 7; line++)
                    Block(leaf, "Emberfall casting hall – inked text line",
                        new Vector3(-0.025f, 0.063f, -0.32f + line * 0.1f),
                        new Vector3(line % 3 == 0 ? 0.42f : 0.56f, 0.003f, 0.012f), flame, false);
            }
            Block(lectern, "Emberfall casting hall – red ribbon bookmark",
                new Vector3(0.09f, 0.19f, -0.15f), new Vector3(0.055f, 0.015f, 1.37f), purple, false);
            var openBookLight = new GameObject("Emberfall casting hall – open book warm light")
                .AddComponent<Light>();
            openBookLight.transform.SetParent(book, false);
            openBookLight.transform.localPosition = new Vector3(0f, 2f, -0.6f);
            openBookLight.type = LightType.Point;
            openBookLight.range = 3f;
            openBookLight.intensity = 1.8f;
            openBookLight.color = new Color(1f, 0.74f, 0.4f);

            // Five small cased passages along the west wall, each with four steps.
            for (int alcove = 0; alcove < 5; alcove++)
            {
                // The alcoves sit at z = -7, 5, 17, 29 and 41.
                float alcoveZ = -7 + alcove * 12;
                HallArch(hall, new Vector3(-18.4f, 1.5f, alcoveZ), 1.4f, 2.8f, 0.25f, 0.3f, 90f,
                    lower, false);
                Block(hall, "Emberfall casting hall – cased stone gallery passage",
                    new Vector3(-18.15f, 1.6f, alcoveZ), new Vector3(0.25f, 2.2f, 1.9f), worn);
                // Each step is 0.25 higher and 0.09 narrower than the one below it.
                for (int tier = 0; tier < 4; tier++)
                    Block(hall, "Emberfall casting hall – passage step",
                        new Vector3(-17.99f, 1.2f + tier * 0.25f, alcoveZ),
                        new Vector3(0.02f, 0.035f, 1.1f - tier * 0.09f), lower, false);
            }
            HallLamp(hall, CatalogLookup.hallCoeffSun,
                HallDais + Vector3.up * 18f, HallDais, 34f, 22f, 28f, new Color(1f, 0.9f, 0.68f), true);
            HallLamp(hall, CatalogLookup.coeffGalleryFill, new Vector3(12f, 9f, 18f),
                new Vector3(-4f, 0f, 13f), 56f, 9f, 35f, new Color(1f, 0.84f, 0.58f), false);
            HallLamp(hall, CatalogLookup.coeffStandAccent, new Vector3(1f, 7f, 10f), HallStand,
                80f, 2f, 22f, new Color(1f, 0.89f, 0.7f), false);
            // The monolith look adds one main light and five extra lights along the nave.
            if (MonolithLook.Enabled)
            {
                HallLamp(hall, CatalogLookup.primaryAstral, new Vector3(11f, 12f, 18f),
                    new Vector3(-7f, 3f, 17f), 95f, 65f, 36f, new Color(0.92f, 0.94f, 1f), true);
                foreach (var beam in new[] { -28f, -12f, 2f, 32f, 48f })
                    HallLamp(hall, CatalogLookup.infuse, new Vector3(0f, 12f, beam),
                        new Vector3(0f, 0f, beam + 3f), 115f, 12f, 25f, new Color(0.69f, 0.76f, 0.82f),
                        false);
            }
            // Combine runs after the lamps and before the gallery and light cones are added.
            // Moving it would change which objects exist when it runs.
            Combine(hall);
            HallGallery.Build(hall, flame);

            var cinders = new[]
            {
                1.7f, 2.7f, 3.65f, 4.6f
            };
            var alphas = new[]
            {
                0.085f, 0.055f, 0.028f, 0.012f
            };
            // Each ray runs from roof height, y = 37 over the dais, down to the dais. Rays widen
            // at the bottom and fade from ray to ray. For ray 0, the offset is (-0.21, 0, 0), the
            // radii are 0.65 and 1.7, and the alphas are 0.102 and 0.049.
            for (int ray = 0; ray < cinders.Length; ray++)
            {
                var offset = new Vector3((ray - 1.5f) * 0.14f, 0f, (ray % 2) * 0.18f);
                Cone(hall, CatalogLookup.hallRay + ray, HallDais + new Vector3(-1.3f, 37f, 1f) + offset,
                    HallDais + offset, 0.65f + ray * 0.25f, cinders[ray],
                    new Color(1f, 0.74f, 0.36f, alphas[ray] * 1.2f),
                    new Color(1f, 0.8f, 0.44f, alphas[ray] * 0.58f), 1.5f);
            }
            // The three motes are thin cones at x offsets of -1.1, 0.05 and 1.2. Their z
            // alternates between -0.4 and 0.35.
            for (int mote = 0; mote < 3; mote++)
            {
                var offset = new Vector3(-1.1f + mote * 1.15f, 0f, (mote % 2) * 0.75f - 0.4f);
                Cone(hall, CatalogLookup.hallMote + mote,
                    HallDais + offset + new Vector3(-1.3f, 37f, 1f),
                    HallDais + offset, 0.12f, 0.38f, new Color(1f, 0.78f, 0.42f, 0.07f),
                    new Color(1f, 0.85f, 0.5f, 0.018f), 1.3f);
            }
            return hall;
        }
    }
}
