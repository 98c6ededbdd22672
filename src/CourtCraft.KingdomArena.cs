/*
 * Builds procedural scenery for the court: a kingdom arena, garden and courtyard dressings, and a
 * monolith arena. Each public builder creates a named socket under the room and hangs generated
 * pieces off it. GardenMaterials and MonolithMaterials create their materials once and return
 * early after that. The helpers nest: arcades add ivy, lanterns and banners, and trees, towers and
 * arcade bays are merged with Combine once their parts exist. Seeded FacetBatch streams keep
 * foliage the same from build to build. Most top-level groups get an ArenaDressing, and shadowless
 * glowing parts set its light flag.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    public sealed partial class CourtCraft : MonoBehaviour
    {
        public void BuildKingdomArena(Transform room, float height)
        {
            KingdomMaterials();
            Transform kingdom = ShapeKit.Socket("Kingdom", room, Vector3.zero);
            GameObject stage = ShapeKit.MeshObject("Stage", kingdom, Vector3.zero, new(), new(), kingdomStone);
            // The stage starts with empty vertex and triangle lists, and this shell replaces that
            // mesh.
            Mesh shell = ArenaMesh.Shell(ForestField.Shape(height), false, 0.002f, 2f, false, "Stage");
            Mesh previous = stage.GetComponent<MeshFilter>().sharedMesh;
            // Any earlier shared mesh is destroyed before it is replaced, so repeated builds do
            // not pile up orphaned generated meshes.
            if (previous != null) Destroy(previous);
            stage.GetComponent<MeshFilter>().sharedMesh = shell;
            // The new shell is also recorded on the stage's GeneratedMeshCleanup, so that
            // component refers to the current mesh and not the destroyed one.
            stage.GetComponent<GeneratedMeshCleanup>().mesh = shell;
            // Each wide border line or band is paired with a thinner Inlay one at a different
            // outline offset or height.
            FloorLine(kingdom, ForestField.Outline(5.65f, 0.025f), 0.7f, kingdomBorder);
            FloorLine(kingdom, ForestField.Outline(6.7f, 0.03f), 0.14f, Inlay);
            WallBand(kingdom, 5.75f, 0.62f, kingdomBorder);
            WallBand(kingdom, 6.43f, 0.13f, Inlay);
            float pennantY = height - 7f;
            // Long walls: five pennants per side at z = 4 + i*13 (-22, -9, 4, 17, 30), set 0.05
            // inside the half width and facing across the floor (normal -side).
            foreach (float side in new[] { -1f, 1f })
                for (int i = -2; i <= 2; i++)
                    WallPennant(kingdom, new(side * (ForestField.HalfWidth - 0.05f), 0f, 4f + i * 13), new(-side, 0f, 0f), pennantY, 4.5f, -1);
            // End walls: the loop variable z is used as the x coordinate (±15), giving two
            // pennants per end at z = 4 ± (HalfLength - 0.05). With the long walls that makes 14
            // pennants, all 7 below the top.
            foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { -15f, 15f })
                WallPennant(kingdom, new(z, 0f, 4f + side * (ForestField.HalfLength - 0.05f)), new(0f, 0f, -side), pennantY, 5.5f, -1);
            RoyalRoof(kingdom, height);
            RoyalSurroundings(kingdom, height);
        }

        private void WallBand(Transform root, float y, float tall, Material material)
        {
            // Each outline segment becomes a vertical quad rising tall from the outline at height
            // y. The modulo joins the last point back to the first, so the band is a closed loop.
            var outline = ForestField.Outline(0.02f, y);
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            for (int i = 0; i < outline.Count; i++)
            {
                Vector3 a = outline[i], b = outline[(i + 1) % outline.Count];
                Vector3 up = Vector3.up * tall;
                int s = vertices.Count;
                // Eight vertices per segment: the second four duplicate the first so that a
                // second, reversed face can be built over them.
                vertices.AddRange(new[] { a, a + up, b, b + up, a, a + up, b, b + up });
                // Segment 0 gives front triangles (0,1,2),(2,1,3) and back triangles
                // (4,6,5),(5,6,7). The opposite winding makes the band visible from both inside
                // and outside.
                triangles.AddRange(new[] { s, s + 1, s + 2, s + 2, s + 1, s + 3, s + 4, s + 6, s + 5, s + 5, s + 6, s + 7 });
            }
            GameObject band = ShapeKit.MeshObject("Wall Band", root, Vector3.zero, vertices, triangles, material);
            band.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            band.AddComponent<ArenaDressing>().light = true;
        }

        private void RoyalRoof(Transform root, float height)
        {
            Transform crown = ShapeKit.Socket("Royal Court Roof", root, Vector3.zero);
            // The arch spans HalfWidth - 6 on each side of the centre line.
            float halfWidth = ForestField.HalfWidth - 7 + 1;
            for (int b = -2; b <= 2; b++)
            {
                // Five ribs at z = -30, -13, 4, 21 and 38.
                float z = 4 + b * 17;
                // A parabola with its apex at height + 5 when x = 0, falling to height + 1 at
                // ±halfWidth. The crest block below sits at that apex.
                Vector3 Point(float x) => new(x, height + 1f + 4f * (1f - x * x / (halfWidth * halfWidth)), z);
                for (int i = 0; i < 20; i++)
                {
                    float x0 = Mathf.Lerp(-halfWidth, halfWidth, i / 20f), x1 = Mathf.Lerp(-halfWidth, halfWidth, (i + 1) / 20f);
                    Vector3 a = Point(x0), c = Point(x1);
                    // Twenty plates per rib alternate between stone and band material. Each plate
                    // is as long as its chord plus 0.03, so neighbouring plates overlap instead of
                    // leaving gaps on the curve.
                    Transform plate = Block(crown, "Roof Plate", (a + c) / 2f, new(1.5f, 1.05f, (c - a).magnitude + 0.03f), i % 2 == 0 ? kingdomStone : kingdomBand, false).transform;
                    // LookRotation lays the plate's local z axis along the chord from a to c,
                    // keeping it upright.
                    plate.localRotation = Quaternion.LookRotation(c - a, Vector3.up);
                }
                Block(crown, "Roof Crest", new(0, height + 5f, z), new(1.4f, 0.95f, 1.3f), Inlay);
            }
            // Shadow casting is turned off on every child before Combine merges them.
            foreach (Renderer renderer in crown.GetComponentsInChildren<Renderer>()) renderer.shadowCastingMode = ShadowCastingMode.Off;
            Combine(crown);
            crown.gameObject.AddComponent<ArenaDressing>();
        }

        private void RoyalSurroundings(Transform root, float height)
        {
            Transform outbuildings = ShapeKit.Socket("Outbuildings", root, Vector3.zero);
            foreach (float side in new[] { -1f, 1f })
            {
                // Side arcades sit 5 beyond the long walls. Their yaw of -side*90 turns the two
                // sides to mirror each other.
                float x = side * (ForestField.HalfWidth + 5), yaw = -side * 90;
                GardenArcade(outbuildings, new(x, height - 2, 4), yaw, 13);
                // Four corner towers, 8 beyond the half width and 8 in from each end, rise 12
                // above the arena height.
                foreach (float z in new[] { -1f, 1f }) Tower(outbuildings, new(side * (ForestField.HalfWidth + 8), 0, 4 + z * (ForestField.HalfLength - 8)), height + 12, 2);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                Transform gateway = ShapeKit.Socket("Gateway", outbuildings, new(0, 0, 4 + side * (ForestField.HalfLength + 12)));
                // The positive-z gateway is turned 180 degrees, so both gateways are built with
                // the same local layout.
                gateway.localRotation = Quaternion.Euler(0, side > 0 ? 180 : 0, 0);
                // The wall is centred at half its height, so its base rests at y = 0.
                Block(gateway, "Gate Wall", new(0, (height + 6) / 2, 0), new(23, height + 6, 6), kingdomStone);
                GardenArcade(gateway, new(0, height - 1, 3.2f), 0, 4);
                foreach (float x in new[] { -13f, 13f }) Tower(gateway, new(x, 0, 0), height + 16, 1);
                // Nine cutout blocks, 2.5 apart (x = -10 to 10), run along the top of the gate
                // wall.
                for (int i = -4; i <= 4; i++) Block(gateway, "Gate Cutout", new(i * 2.5f, height + 7, 0), new(1.3f, 2f, 6), CutStone);
            }
            foreach (float side in new[] { -1f, 1f }) foreach (float z in new[] { -1f, 1f }) Tree(outbuildings, new(side * (ForestField.HalfWidth + 18), height * 0.35f, 4 + z * 24), 3.4f, 3);
            outbuildings.gameObject.AddComponent<ArenaDressing>();
        }

        private void GardenMaterials()
        {
            // All four garden materials are assigned together, so checking leafDark alone tells
            // whether they already exist.
            if (leafDark != null) return;
            leafDark = Copy(world.stone, "Leaf Dark", CourtLook.LeafDark);
            leafLight = Copy(world.stone, "Leaf Light", CourtLook.LeafLight);
            leafGold = Copy(world.stone, "Leaf Gold", CourtLook.LeafGold);
            roof = Copy(world.stone, "Roof", new Color(0.74f, 0.34f, 0.2f));
        }

        private void Crown(Transform parent, Vector3 position, Vector3 scale, Material material)
        {
            const int s = 7;
            // Four profile points with matching radii narrow to 0.24 at the top. The loft is built
            // at unit height, and its localScale is then set to the requested scale.
            ShapeKit.Loft("Crown", parent, position,
                new[] { Vector3.zero, new(-0.08f, 0.22f, 0), new(0.06f, 0.65f, 0.04f), Vector3.up },
                new[] { 0.32f, 0.78f, 0.73f, 0.24f }, material, s).transform.localScale = scale;
        }

        private void Tree(Transform parent, Vector3 position, float size, int seed)
        {
            Transform tree = ShapeKit.Socket("Tree", parent, position);
            // The socket is scaled, so every number below is in unit tree space and is multiplied
            // by size.
            tree.localScale = Vector3.one * size;
            // The root flare starts three units below the socket and rises to it, flaring from
            // radius 0.7 to 2.7.
            ShapeKit.SoftLoft("Root Flare", tree, Vector3.down * 3, new[] { Vector3.zero, Vector3.up * 2.7f, Vector3.up * 3 },
                new[] { 0.7f, 2.7f, 2.5f }, world.stone, 16, 0.06f);
            ShapeKit.SoftLoft("Trunk", tree, Vector3.zero, new[] { Vector3.zero, new(0.13f, 1.3f, 0), new(-0.12f, 2.8f, 0.1f), Vector3.up * 4 },
                new[] { 0.3f, 0.22f, 0.16f, 0.05f }, MonolithLook.Enabled ? Copy(world.stone, "Monolith Trunk", new Color(0.25f, 0.19f, 0.13f)) : Bronze, 12);
            // The seed fixes the FacetBatch stream. Every Range call below takes the next value,
            // so reordering or adding calls changes all the foliage after that point.
            var foliage = new FacetBatch(4421 + seed * 97);
            for (int i = 0; i < 4; i++)
            {
                float angle = i * 2.4f + seed;
                // Clump 0 is a fixed central crown at height 3.6 with a longer length. The other
                // three clumps are spread around it by i*2.4 radians plus the seed.
                float center = i == 0 ? 0 : foliage.Range(0.55f, 1.05f);
                float length = i == 0 ? foliage.Range(1.45f, 1.75f) : foliage.Range(0.8f, 1.2f);
                // (i + seed) % 3 rotates which material mix each clump gets. Value 2 uses a gold
                // primary, and 0 uses a dark secondary.
                int leaf = (i + seed) % 3;
                Vector3 origin = new(Mathf.Cos(angle) * center, 3.35f + (i == 0 ? 0.25f : foliage.Range(-0.45f, 0.35f)), Mathf.Sin(angle) * center);
                // Spray density scales with 1/sqrt(size). At size 4 that gives 0.18/2 = 0.09.
                if (MonolithLook.Enabled) foliage.Spray(origin, length, leafLight, leafDark, leafGold, 1600, 0.18f / Mathf.Sqrt(size));
                else foliage.Clump(origin, length, leaf == 2 ? leafGold : leafLight, leaf == 0 ? leafDark : leafLight, leafDark);
            }
            if (MonolithLook.Enabled)
            {
                var tubes = new Tubes();
                for (int i = 0; i < 7; i++)
                {
                    // The step of 2.39996 rad spreads the seven branch tips around the trunk
                    // without lining them up. Tip heights cycle through 3.2, 3.43 and 3.66.
                    float angle = i * 2.39996f + seed;
                    Vector3 tip = new(Mathf.Cos(angle) * 1.35f, 3.2f + i % 3 * 0.23f, Mathf.Sin(angle) * 1.35f);
                    tubes.Add(new[] { new Vector3(0, 1.9f, 0), tip * 0.7f + Vector3.up * 0.55f, tip }, 0.12f, 0.025f, 8);
                }
                Build("Monolith Branches", tree, tubes.vertices, tubes.triangles, Copy(world.stone, "Monolith Branches", new Color(0.23f, 0.18f, 0.12f)));
            }
            // Foliage is built before Combine so that it is merged together with the trunk and
            // branches.
            foliage.Build("Foliage", tree, true);
            Combine(tree);
        }

        private void Ivy(Transform parent, Vector3 position, float length, int seed)
        {
            Transform ivy = ShapeKit.Socket("Ivy", parent, position);
            var strands = new FacetBatch(733 + seed * 41, false);
            const int total = 40;
            for (int n = 0; n < total; n++)
            {
                // Raising a uniform value to the power 1.5 pushes results toward 0, so leaves
                // gather near the anchor. They hang down to -length.
                float height = Mathf.Pow(strands.Range(0f, 1f), 1.5f);
                // The nested condition draws a second Next only when the first test fails, so the
                // number of values each leaf consumes varies.
                strands.Leaf(strands.Next(5) < 2 ? leafDark : strands.Next(6) == 0 ? leafGold : leafLight,
                    new(Mathf.Sin(height * 4 + seed) * 0.25f + strands.Range(-0.4f, 0.4f) * (1 - height * 0.6f), -height * length, strands.Range(0.02f, 0.07f)),
                    Quaternion.Euler(strands.Range(-10f, 10f), strands.Range(-10f, 10f), strands.Range(-55f, 55f)),
                    Mathf.Lerp(0.42f, 0.22f, height) * strands.Range(0.8f, 1.2f), 0.012f, 0.09f);
            }
            strands.Build("Ivy Leaves", ivy, shadows: false);
        }

        private void Tower(Transform parent, Vector3 p, float height, int seed)
        {
            Transform tower = ShapeKit.Socket("Tower", parent, p);
            // The body flares to radius 2.8 at its foot and top, around a 2.4 shaft.
            ShapeKit.SoftLoft("Tower Body", tower, Vector3.zero, new[] { Vector3.zero, Vector3.up * 0.5f, Vector3.up * (height - 0.5f), Vector3.up * height },
                new[] { 2.8f, 2.4f, 2.4f, 2.8f }, world.stoneLight, 20);
            ShapeKit.SoftLoft("Tower Roof", tower, Vector3.up * height, new[] { Vector3.zero, Vector3.up * 0.3f, Vector3.up * 2, Vector3.up * 5 },
                new[] { 3.5f, 3.3f, 1.8f, 0.05f }, roof, 24);
            // Three levels of windows on four faces each. The levels sit at y = 2 +
            // level*height/4, so an 18-high tower has them at 2, 6.5 and 11.
            for (int level = 0; level < 3; level++) for (int face = 0; face < 4; face++)
            {
                // Radius 2.42 puts the windows just outside the 2.4 shaft surface.
                Transform window = ShapeKit.Socket("Window", tower, new(Mathf.Sin(face * Mathf.PI * 0.5f) * 2.42f, 2f + level * height * 0.25f, Mathf.Cos(face * Mathf.PI * 0.5f) * 2.42f));
                window.localRotation = Quaternion.Euler(0, face * 90, 0);
                Block(window, "Window Recess", Vector3.zero, new(0.65f, 1.25f, 0.06f), Recess);
                // A pane glows when (level + face + seed) % 3 == 0. Otherwise it is bronze.
                Block(window, "Window Pane", new(0, 0.05f, 0.045f), new(0.36f, 0.85f, 0.03f), ((level + face + seed) % 3 == 0) ? WarmGlow : Bronze, false);
            }
            Combine(tower);
        }

        private void GardenArcade(Transform parent, Vector3 p, float yaw, int bays)
        {
            Transform arcade = ShapeKit.Socket("Garden Arcade", parent, p);
            arcade.localRotation = Quaternion.Euler(0, yaw, 0);
            // The base is one block spanning every 5.4-wide bay, plus 1 to spare.
            Block(arcade, "Arcade Base", new(0, -0.8f, 0), new(bays * 5.4f + 1, 1.6f, 3.6f), world.stone);
            for (int bay = 0; bay < bays; bay++)
            {
                // Bays are centred on the arcade origin. With five bays, x runs from -10.8 to 10.8
                // in steps of 5.4.
                float x = (bay - (bays - 1) * 0.5f) * 5.4f;
                Transform bayRoot = ShapeKit.Socket("Bay", arcade, new(x, 0, 0));
                foreach (float side in new[] { -1f, 1f })
                {
                    Block(bayRoot, "Column Base", new(side * 2.55f, 0.3f, 0), new(0.95f, 0.6f, 0.95f), CutStone);
                    ShapeKit.SoftLoft("Column", bayRoot, new(side * 2.55f, 0.6f, 0), new[] { Vector3.zero, Vector3.up * 3.6f },
                        new[] { 0.33f, 0.25f }, world.stoneLight, 16);
                    Block(bayRoot, "Column Cap", new(side * 2.55f, 4.25f, 0), new(0.95f, 0.32f, 0.95f), CutStone);
                }
                for (int a = 0; a < 13; a++)
                {
                    // Thirteen voussoirs follow a half ellipse with semi-axes 2.55 and 2.1. The
                    // half-step offset keeps any block from sitting exactly at 0 or π, where it
                    // would rest on the column caps.
                    float angle = (a + 0.5f) * Mathf.PI / 13;
                    Transform voussoir = Block(bayRoot, "Voussoir", new(Mathf.Cos(angle) * 2.55f, 4.3f + Mathf.Sin(angle) * 2.1f, 0), new(0.65f, 0.48f, 0.7f), CutStone).transform;
                    // Rotating by angle - 90 degrees turns each block to follow the arch curve.
                    voussoir.localRotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg - 90);
                }
                Block(bayRoot, "Arcade Lintel", new(0, 6.75f, 0), new(5.5f, 0.35f, 0.85f), world.stoneLight);
                // Every fourth bay gets ivy hanging from the lintel, seeded by the bay index.
                if (bay % 4 == 0) Ivy(bayRoot, new(2, 6.8f, 0.48f), 1.5f, bay);
                // The bay is combined first. The lantern or banner is then parented to the arcade,
                // so it stays a separate object.
                Combine(bayRoot);
                if (bay % 2 == 0) Lantern(arcade, new(x, 4.5f, 0.35f));
                else Banner(arcade, new(x, 5.1f, 0.3f), Pennant, 2.5f);
            }
        }

        public void DressCourtyard(Transform courtyard)
        {
            GardenMaterials();
            Transform garden = ShapeKit.Socket("Courtyard Garden", courtyard, Vector3.zero);
            // Back arcade at z = 23, turned 180 degrees. Side arcades at x = ±20.
            GardenArcade(garden, new(0, 0, 23), 180, 7);
            foreach (float side in new[] { -1f, 1f })
            {
                GardenArcade(garden, new(side * 20, 0, 3), side < 0 ? 90 : -90, 5);
                // Two staggered rows per side, at x = ±24 and ±27, running from z = -12 to 20. Odd
                // trees are 0.3 larger.
                for (int t = 0; t < 5; t++) Tree(garden, new(side * (24 + t % 2 * 3), 0, -12 + t * 8), 1.5f + t % 2 * 0.3f, t);
                Tower(garden, new(side * 26, 0, 35), 18, 0);
            }
            // A row of five trees at z = 30, x = -17 to 15, seeded 4 to 8 so they differ from the
            // side rows.
            for (int t = 0; t < 5; t++) Tree(garden, new(-17 + t * 8, 0, 30), 1.8f, t + 4);
        }

        public void DressGarden(Transform room, float half, bool runway)
        {
            GardenMaterials();
            Transform garden = ShapeKit.Socket("Garden", room, Vector3.zero);
            // Trees run out beyond the floor; the runway is kept clear.
            float clear = runway ? Mathf.Max(half, 90) : half + 10;
            foreach (float side in new[] { -1f, 1f })
            {
                // Trees stand in three offsets (clear + 5, 9, 13), running from z = -20 to 85, and
                // sit 1 below the floor.
                for (int t = 0; t < 8; t++) Tree(garden, new(side * (clear + 5 + t % 3 * 4), -1, -20 + t * 15), 2 + t % 3 * 0.3f, t);
                GardenArcade(garden, new(side * clear, 0, 28), side < 0 ? 90 : -90, 5);
                Tower(garden, new(side * (clear + 14), -1, 80), 24, 1);
            }
            // The far arcade at z = 66 is placed only when there is no runway.
            if (!runway) GardenArcade(garden, new(0, 0, 66), 180, 9);
        }

        private void DressArena(Transform room, float height)
        {
            GardenMaterials();
            Transform palace = ShapeKit.Socket("Palace", room, Vector3.zero);
            foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { -40f, 48f }) Tower(palace, new(side * 36, 0, z), height + 5, 2);
            foreach (float side in new[] { -1f, 1f })
            {
                for (int t = 0; t < 7; t++) Tree(palace, new(side * (39 + t % 2 * 4), height - 4, -30 + t * 11), 1.6f, t);
                GardenArcade(palace, new(side * 34, height, 4), side < 0 ? 90 : -90, 13);
            }
        }

        /// <summary>
        /// Reading this property builds the monolith materials first if they do not exist yet.
        /// </summary>
        public Material MonolithFloor { get { MonolithMaterials(); return monolithFloor; } }

        private void MonolithMaterials()
        {
            // The whole set is created together, so a non-null monolithStone means every material
            // here already exists.
            if (monolithStone != null) return;
            monolithFloor = Copy(world.ground, "Monolith Floor", new Color(0.25f, 0.34f, 0.33f), 1);
            monolithFloor.SetFloat("_AmbientOcclusion", 10);
            monolithFloor.SetFloat("_Depth", 0.025f);
            monolithFloor.SetFloat("_Height", 0.012f);
            monolithFloor.SetFloat("_Reflectivity", 0.18f);
            monolithFloor.SetFloat("_Smoothness", 0.6f);
            monolithFloor.SetFloat("_Metallic", 0.45f);
            monolithFloor.SetFloat("_SurfaceDetail", 0.42f);
            monolithFloor.SetFloat("_Close", 0.28f);
            // This material is made directly from Veil rather than through Copy, and is added to
            // owned here.
            monolithWard = new Material(Veil) { name = "Monolith Air" };
            owned.Add(monolithWard);
            monolithWard.SetColor("_Tint", new Color(0.65f, 0.73f, 0.77f, 0.008f));
            monolithWard.SetFloat("_Crop", 0.035f);
            monolithWard.SetFloat("_LightRange", 1f);
            monolithStone = Copy(world.stoneLight, "Monolith Stone", new Color(0.81f, 0.79f, 0.73f));
            monolithDark = Copy(world.stone, "Monolith Dark", new Color(0.55f, 0.56f, 0.54f));
            monolithRock = Copy(world.stone, "Monolith Rock", new Color(0.52f, 0.53f, 0.5f));
            monolithMass = Copy(world.stoneLight, "Monolith Mass", new Color(0.84f, 0.82f, 0.77f));
            // monolithRock is left out of this loop and keeps the values it copied.
            foreach (Material stone in new[] { monolithStone, monolithDark, monolithMass })
            {
                stone.SetFloat("_EmissionAmount", 0);
                stone.SetFloat("_Occlusion", 12);
                stone.SetFloat("_Smoothness", 0.45f);
                stone.SetFloat("_Metallic", 0.45f);
                stone.SetFloat("_SurfaceDetail", 0.2f);
                stone.SetFloat("_CloseDetail", 0.35f);
                stone.SetFloat("_Storm", 0.18f);
                stone.SetFloat("_Weight", 0.2f);
                stone.SetFloat("_Erosion", 0);
                stone.SetFloat("_Settling", 0.3f);
            }
        }

        public void BuildMonolithArena(Transform room, float height)
        {
            MonolithMaterials();
            Transform arena = ShapeKit.Socket("Monolith", room, Vector3.zero);
            // The shell is split at height 5.5: stone below, the ward material above.
            BuildOpenBoundary(arena, height, monolithStone, monolithWard, "Monolith Wall", "Monolith Air", 5.5f);
            FloorLine(arena, ForestField.Outline(6.7f, 0.03f), 0.09f, Inlay);
            // A slab between outline offsets 0 and -1.2 spans y 5.32 to 5.62, across the 5.5 stone
            // cut.
            RimSlab(arena, "Sunken Ring", 0, -1.2f, 5.32f, 5.62f, monolithStone);
            RimSlab(arena, "Center Plinth", -1.2f, -12, 2.5f, 3.2f, monolithDark);
            MonolithSurroundings(arena);
        }

        private void BuildOpenBoundary(Transform root, float height, Material stoneMaterial, Material wardMaterial, string stoneName, string wardName, float stoneHeight = 5.5f)
        {
            Mesh source = ArenaMesh.Shell(ForestField.Shape(height), true, 0.002f, 2f, false, stoneName);
            var vertices = source.vertices;
            var triangles = source.triangles;
            var solid = new System.Collections.Generic.List<int>();
            var glass = new System.Collections.Generic.List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // A triangle counts as solid only if its highest vertex is at or below the cut,
                // with 0.01 tolerance. Any triangle that crosses the cut goes to the glass part.
                var target = Mathf.Max(vertices[triangles[i]].y, Mathf.Max(vertices[triangles[i + 1]].y, vertices[triangles[i + 2]].y)) <= stoneHeight + 0.01f ? solid : glass;
                target.Add(triangles[i]);
                target.Add(triangles[i + 1]);
                target.Add(triangles[i + 2]);
            }

            // The stone mesh is a copy of the shell. Both meshes keep the full vertex arrays, but
            // each gets only its own triangles.
            Mesh stone = Instantiate(source);
            stone.name = stoneName;
            stone.SetTriangles(solid, 0);
            AttachShell(root, stone, stoneMaterial, true);

            // The source mesh is reused for the ward. Its name is set first because AttachShell
            // names the object after the mesh.
            source.name = wardName;
            source.SetTriangles(glass, 0);
            var uv = source.uv;
            // Both maxima start at 1, so UVs already within 0..1 stay unchanged and the division
            // never shrinks values. A largest u of 40 scales to 1.
            float span = 1, rise = 1;
            foreach (Vector2 point in uv) { span = Mathf.Max(span, point.x); rise = Mathf.Max(rise, point.y); }
            for (int i = 0; i < uv.Length; i++) uv[i] = new(uv[i].x / span, uv[i].y / rise);
            source.uv = uv;
            AttachShell(root, source, wardMaterial, false);
        }

        private void AttachShell(Transform root, Mesh mesh, Material material, bool shadows)
        {
            GameObject shell = new(mesh.name, typeof(MeshFilter), typeof(MeshRenderer), typeof(GeneratedMeshCleanup));
            shell.transform.SetParent(root, false);
            shell.GetComponent<MeshFilter>().sharedMesh = mesh;
            shell.GetComponent<GeneratedMeshCleanup>().mesh = mesh;
            Renderer renderer = shell.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // The one flag controls both casting and receiving shadows. Unshadowed shells are
            // marked as light dressing.
            renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = shadows;
            if (!shadows) shell.AddComponent<ArenaDressing>().light = true;
        }

        private void RimSlab(Transform root, string name, float inner, float outer, float y0, float y1, Material material)
        {
            var inside = ForestField.Outline(inner, 0, 14);
            var around = ForestField.Outline(outer, 0, 14);
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
            {
                int s = vertices.Count;
                vertices.AddRange(new[] { p0, p1, p2, p3 });
                triangles.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            // inside and around are indexed together, so both outlines must have the same point
            // count.
            for (int i = 0; i < inside.Count; i++)
            {
                int next = (i + 1) % inside.Count;
                Vector3 a = inside[i], b = inside[next], c = around[i], d = around[next];
                Vector3 low = Vector3.up * y0, high = Vector3.up * y1;
                // Each segment adds a top quad, a bottom quad with reversed order so it faces
                // down, and inner and outer walls. Quad splits p0..p3 into (0,1,2) and (0,2,3).
                Quad(a + high, c + high, d + high, b + high);
                Quad(a + low, b + low, d + low, c + low);
                Quad(a + low, a + high, b + high, b + low);
                Quad(c + low, d + low, d + high, c + high);
            }
            ShapeKit.MeshObject(name, root, Vector3.zero, vertices, triangles, material).AddComponent<ArenaDressing>();
        }
    }
}
