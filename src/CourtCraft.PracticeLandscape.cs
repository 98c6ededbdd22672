/*
 * Builds the scenery of a practice court out of procedural meshes and simple primitives.
 * MonolithSurroundings places chamfered stone blocks from MonolithBlock and arched rings from
 * BrokenRing under one socket, then passes that socket to Combine and adds an ArenaDressing
 * component. BuildPracticeLandscape loads the grove and monolith materials first, then lays out
 * the floor, paths, ruins, lanterns, trees, grass, a gate and a water basin. Trunks, leaves and
 * grass are gathered into shared batches, and each batch is built only after every piece has been
 * added. PracticeEarth creates its material on first read and keeps it in a field.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class CourtCraft : MonoBehaviour
    {
        /// <summary>
        /// Every position here is measured from the ForestField half extents, so resizing the field
        /// moves the whole outer ring of stone with it.
        /// </summary>
        private void MonolithSurroundings(Transform root)
        {
            Transform ruins = ShapeKit.Socket("Outer Monoliths", root, Vector3.zero);
            float halfWidth = ForestField.HalfWidth, halfLength = ForestField.HalfLength;
            // Shifts every z position in this method by 4 units.
            float near = 4f;

            // Gateway forest thresholds at the left and right of both entrances.
            foreach (float side in new float[] { -1, 1 })
                foreach ((float z, float height, float widthA, float depthA) in new (float, float, float, float)[] { (-34f, 64f, 14f, 22f), (8f, 46f, 10f, 16f), (42f, 78f, 18f, 23f) })
                {
                    // Right-side thresholds are 7 units taller. With y set to height/2 - 2, each
                    // base sits 2 units below ground: a 64-high block on the right becomes 71 high
                    // with its centre at 33.5, so it spans -2 to 69.
                    float groundedHeight = height + (side > 0 ? 7 : 0);
                    // The x value puts the block's inner face 2 units outside the field edge. The
                    // z value is skewed by 4 units per side, so the left and right thresholds
                    // don't line up.
                    MonolithBlock(ruins, "Monolith Grove Threshold", new Vector3(side * (halfWidth + widthA / 2f + 2f), groundedHeight / 2f - 2f, near + z + side * 4f), new Vector3(widthA, groundedHeight, depthA), monolithMass);
                }

            // Threshold monuments to the north and south.
            foreach (float side in new float[] { -1, 1 })
            {
                // Each monument stands 13 units beyond its end of the field, and the sign of side
                // chooses north or south.
                float z = near + side * (halfLength + 13f);
                // Each sentinel is 66 high with its centre at 31, so it spans -2 to 64.
                MonolithBlock(ruins, "Monolith West Sentinel", new Vector3(-35f, 31f, z), new Vector3(11f, 66f, 11f), monolithMass);
                MonolithBlock(ruins, "Monolith East Sentinel", new Vector3(35f, 31f, z + side * 6f), new Vector3(14f, 66f, 13f), monolithMass);
                // The lintel spans 59 to 67, so it sinks 5 units into the sentinel tops. Its
                // 82-unit width covers the west sentinel fully and nearly all of the east one.
                MonolithBlock(ruins, "Monolith Lintel", new Vector3(0f, 63f, z + side * 2f), new Vector3(82f, 8f, 14f), monolithMass);
                BrokenRing(ruins, new Vector3(side * -20f, 38f, near + side * (halfLength + 95f)), 33f, 5f);
            }

            // Distant standing fragments, well outside the court.
            foreach ((float x, float z, float width, float height) in new (float, float, float, float)[] { (-86f,175f,11f,67f), (-108f,145f,8f,43f), (52f,205f,13f,92f), (92f,148f,8f,51f), (-130f,40f,12f,72f), (138f,-12f,11f,56f), (-78f,-160f,9f,68f), (60f,-200f,13f,84f) })
                MonolithBlock(ruins, "Distant Vaulted Stone", new Vector3(x, height / 2f - 14f, near + z), new Vector3(width, height, width * 0.65f), monolithMass);

            // Stone rubble beyond the wilds.
            foreach (Vector3 debris in new Vector3[] { new Vector3(-85,-7,126+20), new Vector3(82,-9,164+20), new Vector3(-115,-8,-180+20), new Vector3(95,-6,-215+20) })
                MonolithBlock(ruins, "Distant Rubble", debris + Vector3.forward * near, new Vector3(65, 34, 48), monolithRock);
            // All blocks and rings must already be parented under ruins before this call.
            Combine(ruins);
            ruins.gameObject.AddComponent<ArenaDressing>();
        }

        /// <summary>
        /// Builds a convex block with bevelled edges from four stacked rings of eight points. The
        /// bottom and top rings are inset by cut and have almost no corner clipping. The two middle
        /// rings are full size with their corners clipped by cut.
        /// </summary>
        private GameObject MonolithBlock(Transform parent, string name, Vector3 position, Vector3 size, Material material)
        {
            // Returns eight points in order around a rectangle of half extents x and z at height
            // y, with each corner cut back by cut along both axes.
            Vector3[] Ring(float x, float z, float y, float cut) => new[]
            {
                new Vector3(-x + cut, y, -z), new Vector3(x - cut, y, -z), new Vector3(x, y, -z + cut), new Vector3(x, y, z - cut),
                new Vector3(x - cut, y, z), new Vector3(-x + cut, y, z), new Vector3(-x, y, z - cut), new Vector3(-x, y, -z + cut)
            };
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            void Face(Vector3 a, Vector3 b, Vector3 c)
            {
                // Flips the triangle when its normal points toward the origin. Because the block
                // is convex and centred on the origin, this makes every face point outward
                // whatever order the caller used.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0f) (b, c) = (c, b);
                // Triangles share no vertices; each one gets its own three copies.
                int start = vertices.Count;
                vertices.AddRange(new[] { a, b, c });
                triangles.AddRange(new[] { start, start + 1, start + 2 });
            }
            Vector3 h = size * 0.5f;
            // The bevel is 8% of the smallest dimension, capped at 0.28. A size of (11, 66, 11)
            // gives 0.28, and a 2-unit-thin block gives 0.16.
            float cut = Mathf.Min(0.28f, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.08f);
            Vector3[][] rings =
            {
                Ring(h.x - cut, h.z - cut, -h.y, 0.01f), Ring(h.x, h.z, -h.y + cut, cut),
                Ring(h.x, h.z, h.y - cut, cut), Ring(h.x - cut, h.z - cut, h.y, 0.01f)
            };
            // Each side adds one bottom-cap and one top-cap triangle that fan from the centre,
            // plus two triangles in each of the three bands between rings. That makes 64 triangles
            // and 192 vertices per block.
            for (int sideIndex = 0; sideIndex < 8; sideIndex++)
            {
                int next = (sideIndex + 1) % 8;
                Face(Vector3.down * h.y, rings[0][sideIndex], rings[0][next]);
                Face(Vector3.up * h.y, rings[3][sideIndex], rings[3][next]);
                for (int ring = 0; ring < 3; ring++)
                {
                    Face(rings[ring][sideIndex], rings[ring][next], rings[ring + 1][sideIndex]);
                    Face(rings[ring][next], rings[ring + 1][next], rings[ring + 1][sideIndex]);
                }
            }
            return ShapeKit.MeshObject(name, parent, position, vertices, triangles, material);
        }

        /// <summary>
        /// Builds a thick arch in the local XY plane that sweeps from 103° to 437°. That covers
        /// 334° and leaves a 26° gap, which gives the broken look.
        /// </summary>
        private void BrokenRing(Transform parent, Vector3 centre, float radius, float thickness)
        {
            // Returns the point at the given angle and radius in the XY plane, at depth z.
            Vector3 P(float angle, float r, float z) => new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z);
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Adds two triangles, a-b-c and a-c-d, with four vertices of its own.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int start = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            const int segments = 100;
            // The front and back faces sit at ±depth, so the full depth is 1.3 × thickness. For
            // radius 33 and thickness 5, the ring runs from 30.5 to 35.5 and from -3.25 to 3.25.
            float inner = radius - thickness * 0.5f, outer = radius + thickness * 0.5f, depth = thickness * 0.65f;
            for (int step = 0; step < segments; step++)
            {
                // Each step covers 3.34° of the sweep.
                float a0 = Mathf.Lerp(103f, 437f, step / (float)segments) * Mathf.Deg2Rad;
                float a1 = Mathf.Lerp(103f, 437f, (step + 1) / (float)segments) * Mathf.Deg2Rad;
                // Each step adds the back face, front face, outer wall and inner wall. The vertex
                // order of each wall is reversed relative to the opposite one.
                Quad(P(a0, inner, -depth), P(a0, outer, -depth), P(a1, outer, -depth), P(a1, inner, -depth));
                Quad(P(a1, inner, depth), P(a1, outer, depth), P(a0, outer, depth), P(a0, inner, depth));
                Quad(P(a0, outer, -depth), P(a0, outer, depth), P(a1, outer, depth), P(a1, outer, -depth));
                Quad(P(a1, inner, -depth), P(a1, inner, depth), P(a0, inner, depth), P(a0, inner, -depth));
                // End caps close only the two ends of the arc, at the first and last step.
                if (step == 0) Quad(P(a0, inner, depth), P(a0, outer, depth), P(a0, outer, -depth), P(a0, inner, -depth));
                if (step == segments - 1) Quad(P(a1, inner, -depth), P(a1, outer, -depth), P(a1, outer, depth), P(a1, inner, depth));
            }
            // Reverse the winding of every triangle.
            for (int i = 0; i < triangles.Count; i += 3) (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
            // Uses the monolithMass material, the same one used by the blocks above.
            ShapeKit.MeshObject("Broken Stone Ring", parent, centre, vertices, triangles, monolithMass);
        }
        /// <summary>
        /// GroveMaterials runs on every read and before the null check, so groveEarth is ready
        /// before the first copy is made.
        /// </summary>
        public Material PracticeEarth
        {
            get
            {
                GroveMaterials();
                if (practiceEarth != null) return practiceEarth;
                // Copies groveEarth with a green tint, so changes to practiceEarth leave the grove
                // material as it was.
                practiceEarth = Copy(groveEarth, "PracticeDungeonEarth", new Color(0.35f, 0.42f, 0.26f));
                MonolithLook.Dress(practiceEarth, MonolithLook.Surface.Rock);
                practiceEarth.SetFloat("_MonolithBlend", 0.7f); practiceEarth.SetFloat("_Smoothness", 0.55f);
                practiceEarth.SetFloat("_Metallic", 0f); practiceEarth.SetFloat("_Cutoff", 0.08f);
                return practiceEarth;
            }
        }

        /// <summary>
        /// The grove and monolith materials must be loaded first, because the fields read below
        /// come from those calls.
        /// </summary>
        public void BuildPracticeLandscape(Transform root)
        {
            GroveMaterials();
            MonolithMaterials();
            Material floorMaterial = MonolithFloor;
            // The court floor is a low disc of mountain stone.
            ShapeKit.Frustum("Warm Maze Mountain Disc", root, Vector3.zero, 18f, 18f, 0.018f, floorMaterial, 96);
            // The boundary ring is rotated -90° about x so it lies flat. Its radius of 16.6 keeps
            // it inside the 18-unit floor disc, and it is raised slightly above the floor.
            ShapeKit.RingMesh("Practice Boundary", root, Vector3.up * 0.03f, 16.6f, 0.13f, Bronze, 96).transform.localRotation = Quaternion.Euler(-90, 0, 0);

            // Stone paths lead from the court into the mountain forest.
            void Path(Vector3 from, Vector3 to, float width)
            {
                // Each path is a thin block centred on the midpoint, as long as the segment and
                // turned so its z axis points along it. From (0,0,-6) to (40,0,8), the length is
                // about 42.4 and the centre is (20,0,1). The from and to points must differ.
                Vector3 delta = to - from;
                Block(root, "Northern Mountain Path", (from + to) / 2f + Vector3.up * 0.016f, new Vector3(width, 0.026f, delta.magnitude), CutStone).transform.localRotation = Quaternion.LookRotation(delta);
            }
            // The path at 139 to 142 is a chain, each segment starting where the last one ended.
            Path(new Vector3(0, 0, -6), new Vector3(40, 0, 8), 5f);
            Path(new Vector3(0, 0, 8), new Vector3(-20, 0, 20), 5f);
            Path(new Vector3(-20, 0, 20), new Vector3(-27, 0, 41), 4f);
            Path(new Vector3(-27, 0, 41), new Vector3(-63, 0, 114), 4f);
            Path(new Vector3(-63, 0, 114), new Vector3(-18, 0, 177), 4f);
            Path(new Vector3(12, 0, 10), new Vector3(32, 0, 65), 4f);
            // Low stone ruins and a lantern post on each side of the court.
            foreach (float side in new float[] { -1, 1 })
            {
                for (int ruin = 0; ruin < 3; ruin++)
                {
                    // Ruins step outward from x 12 to 14 and run along z at -7, 1 and 9. A y of
                    // 0.45 is half their 0.9 height, so they rest on the ground.
                    Vector3 p = new Vector3(side * (12 + ruin), 0, -7 + ruin * 8) + Vector3.up * 0.45f;
                    ShapeKit.Box("Receded Stone Ruin", root, p, new Vector3(2.8f, 0.9f, 0.85f), world.stoneLight);
                }
                // The post box is 2.8 high with its centre at 1.4, so it stands on the ground. The
                // lantern sits at 3.3, just above its top.
                Transform post = ShapeKit.Socket("Coded Lantern Post", root, new Vector3(side * 13, 0, -14));
                ShapeKit.Box("Coded Lantern Post", post, Vector3.up * 1.4f, new Vector3(0.65f, 2.8f, 0.65f), world.stoneLight);
                Lantern(post, Vector3.up * 3.3f);
            }

            // Dense, varied trees on both flanks.
            Tubes trunks = new Tubes();
            FacetBatch canopy = new FacetBatch(20261021, true);
            Transform trees = ShapeKit.Socket("Northern Forest", root, Vector3.zero);
            // Trees alternate sides, and each pair shares a z value. Tree 7, for example, lands at
            // x = 76 + 2×9 = 94 and z = -35 + 3×23 = 34, with a size of 40 and a last argument of
            // 617.
            for (int tree = 0; tree < 34; tree++)
            {
                float side = tree % 2 == 0 ? -1 : 1;
                Vector3 p = new Vector3(side * (76 + tree % 5 * 9), 0, -35 + tree / 2 * 23);
                GroveTree(trunks, canopy, p, 25 + tree % 4 * 5, 1.6f, 610 + tree);
                // Trunks are batched into one mesh, so each tree gets its own capsule collider. A
                // height of 14 centred at 7 runs from the ground to 14.
                GameObject collider = new GameObject("Northern Tree Trunk"); collider.transform.SetParent(trees, false);
                collider.transform.localPosition = p + Vector3.up * 7f;
                CapsuleCollider c = collider.AddComponent<CapsuleCollider>(); c.height = 14; c.radius = 1.5f;
            }

            // A few gateway trees stand near the paths.
            foreach (Vector3 entryTree in new Vector3[] { new Vector3(-36,0,17), new Vector3(-53,0,50), new Vector3(-81,0,90), new Vector3(-25,0,123), new Vector3(-56,0,182), new Vector3(16,0,95), new Vector3(66,0,44) })
            {
                // The last argument comes from the tree's z, truncated to an int.
                GroveTree(trunks, canopy, entryTree, 24f, 1.4f, (int)entryTree.z);
                GameObject collider = new GameObject("Northern Tree Trunk"); collider.transform.SetParent(trees, false);
                collider.transform.localPosition = entryTree + Vector3.up * 6f;
                CapsuleCollider c = collider.AddComponent<CapsuleCollider>(); c.height = 12; c.radius = 1.3f;
            }
            // Outer groves extend the forest on both flanks.
            for (int tree = 0; tree < 28; tree++)
            {
                float side = tree % 2 == 0 ? -1 : 1;
                // Outer trees stand from x ±124 to ±163, in pairs every 31 units of z starting at
                // -48.
                Vector3 p = new Vector3(side * (124 + tree % 4 * 13), 0, -48 + tree / 2 * 31);
                GroveTree(trunks, canopy, p, 28 + tree % 3 * 6, 1.5f, 910 + tree);
                GameObject collider = new GameObject("Northern Tree Trunk"); collider.transform.SetParent(trees, false);
                collider.transform.localPosition = p + Vector3.up * 7f;
                CapsuleCollider c = collider.AddComponent<CapsuleCollider>(); c.height = 14; c.radius = 1.4f;
            }

            // Grass tufts and scattered stones on each side.
            Transform mats = ShapeKit.Socket("Northern Grass and Stones", root, Vector3.zero);
            FacetBatch grass = new FacetBatch(20261022, true);
            // A sine term moves each sprig up to 5 units in x. Every third sprig also gets a
            // flattened stone, turned about y by 37° per index.
            for (int sprig = 0; sprig < 100; sprig++)
            {
                float side = sprig % 2 == 0 ? -1 : 1;
                Vector3 p = new Vector3(side * (60 + sprig % 7 * 5) + Mathf.Sin(sprig * 3.1f) * 5f, 0, -25f + sprig / 2 * 7.6f);
                grass.Spray(p + Vector3.up * 0.7f, 2.6f, groveLight, groveShade, groveGold, 140, 0.3f);
                if (sprig % 3 == 0)
                    ShapeKit.Primitive("Shaded Face Of Stone", PrimitiveType.Sphere, mats, p + new Vector3(2, 0.65f, 1), new Vector3(3.5f, 2.1f, 2.7f), groveRock).transform.localRotation = Quaternion.Euler(8, sprig * 37, 12);
            }
            foreach (Vector3 stone in new Vector3[] {
                new Vector3(-16,0,9), new Vector3(-40,0,40), new Vector3(-57,0,70), new Vector3(-29,0,112), new Vector3(-61,0,182),
                new Vector3(19,0,26), new Vector3(20,0,84), new Vector3(57,0,12) })
            {
                grass.Spray(stone + Vector3.up * 0.6f, 3f, groveLight, groveShade, groveGold, 210, 0.32f);
                ShapeKit.Primitive("Lit Face Of Stone", PrimitiveType.Sphere, mats, stone + new Vector3(2, 0.4f, 0), new Vector3(4, 1.8f, 3), groveRock).transform.localRotation = Quaternion.Euler(11, stone.z, 7);
            }
            // The batches are built only after every spray and tree has been added. Anything added
            // after these three calls is never built.
            grass.Build("Shaded Northern Grass", mats, true);
            Build("Northern Tree Bark", trees, trunks.vertices, trunks.triangles, groveBark);
            canopy.Build("Northern Leaves", trees, true);

            // Two stone gateposts and a lintel at the northern end.
            foreach (float side in new float[] { -1, 1 })
            {
                // The posts stand at x -31 and -5. They are 34 high with their centre at 17, so
                // they span 0 to 34.
                Vector3 post = new Vector3(-18 + side * 13, 17, 215);
                ShapeKit.Box("Northern Gate Stone", root, post, new Vector3(6, 34, 7), world.stoneLight);
                ShapeKit.Box("Northern Gate Stone Base", root, new Vector3(post.x, 1, post.z), new Vector3(8, 2, 9), world.stone);
            }
            // The lintel spans y 31 to 35 and x -34 to -2, matching the outer edges of both posts.
            ShapeKit.Box("Northern Gate Lintel", root, new Vector3(-18, 33, 215), new Vector3(32, 4, 7), world.stoneLight);
            GameObject basin = ShapeKit.Frustum("Northern Basin", root, new Vector3(-55, 0.015f, 158), 9f, 9f, 0.045f, world.water, 64);
            // Squashing z by 0.78 turns the 9-unit disc into an ellipse about 9 by 7.
            basin.transform.localScale = new Vector3(1, 1, 0.78f);
            // The trigger box is in the basin's local space, so the z scale shrinks it to about 15
            // by 11.7.
            BoxCollider water = basin.AddComponent<BoxCollider>(); water.center = Vector3.up * 0.05f; water.size = new Vector3(15, 0.12f, 15); water.isTrigger = true;
            basin.AddComponent<WaterBasin>();
            // Rounded stones ring the basin.
            for (int pebble = 0; pebble < 23; pebble++)
            {
                // There are 23 stones evenly spaced on a 9-by-7 ellipse that matches the squashed
                // basin, each turned to follow its angle.
                float angle = pebble * Mathf.PI * 2 / 23f;
                ShapeKit.Primitive("Rounded Stone At Basin", PrimitiveType.Sphere, root, new Vector3(-55 + Mathf.Cos(angle) * 9f, 0.25f, 158 + Mathf.Sin(angle) * 7f), new Vector3(2.6f, 1.1f, 1.8f), groveRock).transform.localRotation = Quaternion.Euler(9, -angle * Mathf.Rad2Deg, 7);
            }
        }
    }
}
