/*
 * Builds a walled forest practice yard under a given room transform and returns a
 * PracticeYardLayout that holds the pieces the caller needs. BuildPracticeYard first prepares
 * materials and fits the layout's shared positions to the world tuning. It then lays the floors, a
 * sunken leaf-filled catch bed, visible walls topped by invisible bounds and a lid, and the props,
 * foliage, hoop and marks. YardArch places piers and a semicircle of stones for each arch.
 * BuildYardLessons adds the lesson pieces under layout.root; it and the main method deactivate
 * most of the objects they store in the layout, so they start hidden.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;

namespace Torrinex
{
public sealed partial class CourtCraft : MonoBehaviour
{
    public PracticeYardLayout BuildPracticeYard(Transform room)
    {
        ForestMaterials();
        // Fit receives the world tuning before Far, BedFar and the other PracticeYardLayout
        // positions are read further down.
        PracticeYardLayout.Fit(world.tuning);
        PracticeYardLayout layout = new PracticeYardLayout();
        // Every piece below is parented under this socket at the room origin; layout.root keeps it
        // because BuildYardLessons builds under the same root.
        Transform root = layout.root = ShapeKit.Socket("Practice Wood", room, Vector3.zero);
        float far = PracticeYardLayout.Far;
        float bedFar = PracticeYardLayout.BedFar;
        Material floor = forestFloor, wall = mossStone, course = mossBand;

        // Each wall gets three boxes: the wall itself, a low course at its foot and a coping on
        // top. The course is pushed 0.2 toward the yard and widened 0.4 across the wall's thin
        // axis. For the north wall (size.x 32 > size.z 1.2, centre.z positive) the shift is -0.2
        // in z; for the west wall (centre.x -16.6) it is +0.2 in x.
        void Wall(string name, Vector3 centre, Vector3 size)
        {
            ShapeKit.Box(name, root, centre, size, wall);
            // plinth course at the foot and a wider coping on top — sized per facing
            Block(root, name + " Course", new Vector3(centre.x, 0.35f, centre.z)
                + new Vector3(size.x > size.z ? 0f : -Mathf.Sign(centre.x) * 0.2f, 0f, size.x > size.z ? -Mathf.Sign(centre.z) * 0.2f : 0f),
                new Vector3(size.x + (size.x > size.z ? 0f : 0.4f), 0.7f, size.z + (size.x > size.z ? 0.4f : 0f)), course);
            // The coping is 0.2 thick and centred 0.1 above the wall top, so its underside meets
            // the top. With centre.y 3.5 and height 7 it spans 7.0 to 7.2.
            Block(root, name + " Coping", centre + Vector3.up * (size.y / 2f + 0.1f),
                new Vector3(size.x + 0.3f, 0.2f, size.z + 0.3f), CutStone);
        }

        // ---- forest floor: a stone terrace, broken by the wood's shadows ----
        float terraceEdge = 17.5f;
        // The reach starts 0.5 past the bed's far end because the far Bed End wall fills that 0.5
        // strip.
        float reachEdge = bedFar + 0.5f;
        // The terrace spans z -10 to 17.5, so it is centred at 3.75 and 27.5 deep; its centre at
        // -0.5 and thickness 1 put its top at y 0.
        ShapeKit.Box("Wood Terrace", root, new Vector3(0, -0.5f, (-10f + terraceEdge) / 2f), new Vector3(32, 1, terraceEdge - -10f), floor);
        // The reach covers reachEdge to far with the same top height as the terrace.
        ShapeKit.Box("Wood Reach", root, new Vector3(0, -0.5f, (reachEdge + far) / 2f), new Vector3(32, 1, far - reachEdge), floor);
        // the catch bed is dug into the floor so the ground never reads through the scatter
        ShapeKit.Box("Leaf Bed", root, new Vector3(0, -1.7f, (18f + bedFar) / 2f), new Vector3(32, 1, bedFar - 18f), course);
        // stone retaining walls along both flanks, closing the bed at its ends
        foreach (float side in new[] {-1f, 1f})
            ShapeKit.Box("Bed Wall", root, new Vector3(side * 16.25f, -0.6f, (18f + bedFar) / 2f), new Vector3(0.5f, 1.2f, bedFar - 18f), wall);
        // Each end wall sits on the outer side of its bed edge: at z 18 it spans 17.5 to 18,
        // closing the gap to the terrace edge, and at bedFar it spans bedFar to bedFar + 0.5.
        // Centred at -0.6 and 1.2 high, their tops are flush with the floor.
        foreach ((float z, float inward) in new[] { (18f, -1f), (bedFar, 1f) })
            ShapeKit.Box("Bed End", root, new Vector3(0, -0.6f, z + inward * 0.5f / 2f), new Vector3(32, 1.2f, 0.5f), wall);
        // the edge of the terrace is cut like the old steps the forest overgrew
        foreach ((float z, float inward) in new[] { (18f, -1f), (bedFar, 1f) })
            Block(root, "Wood Step", new Vector3(0f, -0.04f, z + inward * 0.245f),
                new Vector3(32f, 0.12f, 0.51f), CutStone, collider: false);
        // fallen cut blocks where the wood has worn through the wall
        foreach (float side in new[] {-1f, 1f})
            for (int block = 0; block < 5; block++)
            {
                // Heights climb in five equal steps from -0.96 for block 0 to 0 for block 4.
                float height = -1.2f + (block + 1) * 1.2f / 5f;
                // Blocks are spaced evenly from 18.5 to bedFar - 0.5 (block 4 gives 18.5 + bedFar
                // - 19).
                float z = 18.5f + block * (bedFar - 18f - 1f) / 4f;
                // Centring at (height - 1.2) / 2 with size height + 1.2 keeps every block's bottom
                // at -1.2, the bed surface, and its top at height.
                ShapeKit.Box("Fallen Block", root, new Vector3(side * 14.4f, (height - 1.2f) / 2f, z),
                    new Vector3(3.2f, height + 1.2f, 1.05f), CutStone);
            }
        // the deep catch is a darker reach of the floor
        FacetBatch leaves = new FacetBatch(4242);
        // The bed top is at -1.2 (centre -1.7, thickness 1), so clumps sit 0.1 to 0.5 above it and
        // stay 0.8 in from both bed ends.
        for (int clump = 0; clump < 26; clump++)
            leaves.Clump(new Vector3(leaves.Range(-14f, 14f), -1.2f + leaves.Range(0.1f, 0.5f),
                leaves.Range(18.8f, bedFar - 0.8f)), leaves.Range(0.9f, 1.7f), leafDark, leafLight, leafDark);
        // The catch leaves get a socket of their own so the layout can hold them apart from the
        // rest of the foliage.
        Transform bedLeaves = ShapeKit.Socket("Wood Catch Leaves", root, Vector3.zero);
        leaves.Build("Wood Catch Leaves", bedLeaves, false);
        layout.bedLeaves = bedLeaves;
        // pale lines marking the court's bounds on the floor
        foreach ((Vector3 at, Vector3 extent) in new[] {
            (new Vector3(0f, 0.012f, -9f), new Vector3(30f, 0.02f, 0.14f)),
            (new Vector3(0f, 0.012f, far - 1f), new Vector3(30f, 0.02f, 0.14f)),
            (new Vector3(-15f, 0.012f, 4.5f), new Vector3(0.14f, 0.02f, 27f)),
            (new Vector3(15f, 0.012f, 4.5f), new Vector3(0.14f, 0.02f, 27f)),
            (new Vector3(-15f, 0.012f, (bedFar + far) / 2f - 0.5f), new Vector3(0.14f, 0.02f, far - bedFar - 1f)),
            (new Vector3(15f, 0.012f, (bedFar + far) / 2f - 0.5f), new Vector3(0.14f, 0.02f, far - bedFar - 1f))})
            Block(root, "Court Line", at, extent, CourtLine, collider: false)
                .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // ---- the wood's bounds: a mossy wall on every side ----
        Wall("Wood Wall West", new Vector3(-16.6f, 3.5f, (-10f + far) / 2f), new Vector3(1.2f, 7f, far - -10f + 1.2f));
        // Side walls run 1.2 past the yard length so they overlap the end walls at the corners;
        // with 1.2 thickness their inner faces are at x ±16.
        Wall("Wood Wall East", new Vector3(16.6f, 3.5f, (-10f + far) / 2f), new Vector3(1.2f, 7f, far - -10f + 1.2f));
        Wall("Wood Wall South", new Vector3(0f, 3.5f, -10.6f), new Vector3(32f, 7f, 1.2f));
        // The north wall centred at far + 0.6 puts its inner face at far; the south wall at -10.6
        // does the same at -10.
        Wall("Wood Wall North", new Vector3(0f, 3.5f, far + 0.6f), new Vector3(32f, 7f, 1.2f));
        // invisible bounds above the walls, closed by a lid over the whole yard
        const float yardTop = 5.5f;
        // eastWest holds the yard's z midpoint and depth its length along z; both size the bounds
        // and veils below.
        float eastWest = (-10f + far) / 2f, depth = far - -10f;
        // The extensions rise from the 7 high wall tops to 12.5, and the 0.7 thick lid at 12.85
        // spans 12.5 to 13.2, resting on them.
        foreach ((string name, Vector3 c, Vector3 s) in new[] {
            ("Yard Canopy", new Vector3(0f, 12.85f, eastWest), new Vector3(34.4f, 0.7f, depth + 2.4f)),
            ("Yard Wall West", new Vector3(-16.6f, 7f + yardTop / 2, eastWest), new Vector3(1.2f, yardTop, depth + 1.2f)),
            ("Yard Wall East", new Vector3(16.6f, 7f + yardTop / 2, eastWest), new Vector3(1.2f, yardTop, depth + 1.2f)),
            ("Yard Wall South", new Vector3(0f, 7f + yardTop / 2, -10.6f), new Vector3(34.4f, yardTop, 1.2f)),
            ("Yard Wall North", new Vector3(0f, 7f + yardTop / 2, far + 0.6f), new Vector3(34.4f, yardTop, 1.2f))})
            Solid(root, name, c, s);
        // ---- thin veils under the lid and along the upper walls ----
        foreach ((string name, Vector3 c, Vector3 s, Vector3 tilt) in new (string, Vector3, Vector3, Vector3)[] {
            ("Yard Canopy Veil", new Vector3(0f, 12.485f, eastWest), new Vector3(33.2f, depth + 1.2f, 1f), new Vector3(90f, 0f, 0f)),
            ("Yard Canopy Veil West", new Vector3(-16.2f, 7f + yardTop / 2, eastWest), new Vector3(depth + 1.2f, yardTop, 1f), new Vector3(0f, -90f, 0f)),
            ("Yard Canopy Veil East", new Vector3(16.2f, 7f + yardTop / 2, eastWest), new Vector3(depth + 1.2f, yardTop, 1f), new Vector3(0f, 90f, 0f)),
            ("Yard Canopy Veil South", new Vector3(0f, 7f + yardTop / 2, -10.2f), new Vector3(33.2f, yardTop, 1f), new Vector3(0f, 180f, 0f)),
            ("Yard Canopy Veil North", new Vector3(0f, 7f + yardTop / 2, far + 0.2f), new Vector3(33.2f, yardTop, 1f), Vector3.zero)})
        {
            // Each veil plane lies 0.4 in from its bound's centre, within the invisible wall's
            // thickness, and the lid veil at 12.485 sits just under the lid's underside at 12.5.
            GameObject canopyVeil = ShapeKit.Primitive(name, PrimitiveType.Quad, root, c, s, Veil, false);
            // The tilt from the tuple turns each quad to face its side of the yard.
            canopyVeil.transform.localRotation = Quaternion.Euler(tilt);
            canopyVeil.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // ---- a timber pergola along the east side, hung with leaves ----
        const float heightBehind = 11.8f, wallHeight = 6.1f;
        // The loop value is used as the z position of each post, giving posts from z -5 to 35.
        foreach (float x in new[] {-5f, 5f, 15f, 25f, 35f})
        {
            ShapeKit.Box("Yard Post", root, new Vector3(heightBehind, wallHeight / 2f, x), new Vector3(0.5f, wallHeight, 0.5f), timber);
            Block(root, "Yard Post Base", new Vector3(heightBehind, 0.3f, x), new Vector3(0.9f, 0.6f, 0.9f), CutStone);
        }
        // The plate is centred 0.1 above the post tops (6.1) along the whole line.
        Block(root, "Yard Plate", new Vector3(heightBehind, wallHeight + 0.1f, (-10f + far) / 2f), new Vector3(0.55f, 0.55f, depth - 2f), timber, false);
        FacetBatch canopyLeaves = new FacetBatch(8181);
        // A rail and one leaf clump are placed every 2.2 from z -7 while z stays below far - 2.
        for (float z = -7f; z < far - 2f; z += 2.2f)
        {
            // Each rail is centred at 13.9 and 5.4 long, so it spans x 11.2 to 16.6, from the
            // posts to the east wall's centre line.
            Block(root, "Yard Rail", new Vector3((heightBehind + 16f) / 2f, wallHeight + 0.45f, z), new Vector3(16f - heightBehind + 1.2f, 0.3f, 0.3f), timber, false);
            // The first colour is leafGold when Next(5) returns 0, otherwise leafLight.
            canopyLeaves.Clump(new Vector3(heightBehind + canopyLeaves.Range(0f, 2.4f), wallHeight + 0.9f + canopyLeaves.Range(0f, 0.5f),
                z + canopyLeaves.Range(-0.6f, 0.6f)), canopyLeaves.Range(1.1f, 1.9f), canopyLeaves.Next(5) == 0 ? leafGold : leafLight, leafLight, leafDark);
        }
        for (int bay = 0; bay < 3; bay++)
        {
            // Sockets at x -16 sit on the west wall's inner face, turned by
            // LookRotation(Vector3.right) to face into the yard; bays fall at z -1, 14 and 29.
            Transform sideCanopyLeaves = ShapeKit.Socket("West Canopy Leaves", root, new Vector3(-16f, 0f, -1f + bay * 15f));
            sideCanopyLeaves.localRotation = Quaternion.LookRotation(Vector3.right);
            // Each bay passes its own number (300, 301, 302) to FlushIvy.
            FlushIvy(sideCanopyLeaves, new Vector3(0f, 6.1f, 0f), 5.5f, 300 + bay);
        }
        // Build is called once, after every rail clump has been added.
        canopyLeaves.Build("Yard Leaves", root, true);
        // ---- the heraldry: a banner at either close ----
        foreach (float x in new[] { -7f, 7f })
        {
            // The near banner hangs on the south wall at z -10 facing +z; the far one hangs at far
            // facing -z.
            Transform nearBanner = ShapeKit.Socket("Banner Kindling", root, new Vector3(x, 0f, -10f));
            nearBanner.localRotation = Quaternion.LookRotation(Vector3.forward);
            HangClear(Banner(nearBanner, new Vector3(0, 5.8f, 0.12f), Pennant, 4f, null));
            Transform farBanner = ShapeKit.Socket("Banner Sky", root, new Vector3(x, 0f, far));
            farBanner.localRotation = Quaternion.LookRotation(Vector3.back);
            HangClear(Banner(farBanner, new Vector3(0, 5.8f, 0.12f), Pennant, 4f, null));
            // The far socket is turned 180 degrees, so local x is mirrored: for x = 7 the local
            // -3.2 lands at world x 10.2, and for x = -7 at -10.2, each lantern on the outer side
            // of its banner.
            Lantern(farBanner, new Vector3(x > 0 ? -3.2f : 3.2f, 4.6f, 0.44f));
        }
        // ---- a path of stones out over the terrace ----
        const float watcherFloor = -8.4f;
        // Pairs of stones run from z -8.4 in 2.4 steps, stopping 2.5 short of the mark.
        for (float z = watcherFloor; z < PracticeYardLayout.Mark.z - 2.5f; z += 2.4f)
            foreach (float x in new[] {-1f, 1f})
                Block(root, "Path Stone", new Vector3(x * 1.9f, 0.012f, z), new Vector3(0.22f, 0.02f, 1.2f), CutStone, collider: false)
                    .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        foreach (float z in new[] {-3f, bedFar + 11f})
            Bunting(root, z, 16f, 10.3f);
        // ---- an old well ----
        Transform well = ShapeKit.Socket("Old Well", root, new Vector3(-11f, 0f, -5f));
        // The kerb and toprail are drawn here; their colliders are separate Solid boxes below.
        ShapeKit.Frustum("Well Kerb", well, Vector3.zero, 1.5f, 1.4f, 1f, mossStone, 14);
        ShapeKit.Frustum("Well Toprail", well, Vector3.up * 1f, 1f, 1f, 0.05f, mossBand, 14);
        foreach (float side in new[] {-1f, 1f})
            ShapeKit.Box("Well Post", well, new Vector3(side * 1.1f, 1.9f, 0f), new Vector3(0.22f, 1.9f, 0.22f), timber, false);
        Block(well, "Well Beam", new Vector3(0f, 3f, 0f), new Vector3(3.2f, 0.25f, 2f), timber, false);
        Block(well, "Well Bracket", new Vector3(0f, 2.6f, 0f), new Vector3(2.4f, 0.14f, 0.14f), Bronze, collider: false);
        // colliders for the kerb and the posts
        Solid(well, "Well Page", new Vector3(0f, 0.5f, 0f), new Vector3(2.8f, 1f, 2.8f));
        foreach (float side in new[] {-1f, 1f})
            Solid(well, "Well Post", new Vector3(side * 1.1f, 1.9f, 0f), new Vector3(0.22f, 1.9f, 0.22f));
        // a bench of two cut stones under a timber seat
        Transform stone = ShapeKit.Socket("Leaning Stone", root, new Vector3(11.5f, 0f, -6f));
        foreach (float side in new[] {-1f, 1f})
            ShapeKit.Box("Stone Step", stone, new Vector3(side * 1.1f, 0.3f, 0f), new Vector3(0.45f, 0.6f, 0.9f), CutStone);
        // The seat is centred at 0.68 and 0.16 thick, spanning 0.6 to 0.76, so it rests on the 0.6
        // high step stones.
        ShapeKit.Box("Stone Kerb", stone, new Vector3(0, 0.68f, 0f), new Vector3(3f, 0.16f, 1f), timber);
        // ---- a small scaffold ringed with bronze cages ----
        Transform scaffold = ShapeKit.Socket("Sky Scaffold", root, new Vector3(-9.5f, 0f, 1.5f));
        ShapeKit.Box("Scaffold Post", scaffold, new Vector3(0, 0.9f, 0f), new Vector3(0.3f, 1.8f, 0.3f), timber, false);
        Solid(scaffold, "Scaffold Post Collider", new Vector3(0, 1f, 0f), new Vector3(1f, 2f, 1f));
        Solid(scaffold, "Scaffold Deck Collider", new Vector3(0, 1.75f, 0f), new Vector3(1.8f, 0.3f, 1.8f));
        Block(scaffold, "Scaffold Step", new Vector3(0, 0.15f, 0f), new Vector3(0.9f, 0.3f, 0.9f), CutStone);
        // Three cages are spaced 120 degrees apart at radius 0.55 around the post, at deck height
        // 1.75, and turned 90 degrees about x.
        for (int light = 0; light < 3; light++)
            ShapeKit.Torus("Sky Lantern Cage", scaffold, new Vector3(0, 1.75f, 0f)
                + Quaternion.Euler(0, light * 120f, 0) * Vector3.forward * 0.55f, 0.32f, 0.05f, Bronze, 24, 8).transform.localRotation = Quaternion.Euler(90, 0, 0);
        // ---- lamps along the wood's paths ----
        foreach ((float x, float z) in new[] {(-5f, -7.5f), (5f, -7.5f), (-14.4f, bedFar + 4f), (14.4f, bedFar + 4f)})
        {
            ShapeKit.Box("Post Lamp Post", root, new Vector3(x, 1.1f, z), new Vector3(0.35f, 2.2f, 0.35f), CutStone);
            // The lantern socket is 0.3 above the 2.2 high post top.
            Lantern(ShapeKit.Socket("Post Lamp", root, new Vector3(x, 2.5f, z)), Vector3.zero);
        }
        // ---- low coverts flush against the walls, and a mass of forest in the deep ----
        FacetBatch forestLeaves = new FacetBatch(9191);
        foreach (float z in new[] {-6f, 4f, bedFar + 6f, bedFar + 14f})
        {
            // Coverts stand against the west wall, two beside the terrace and two beyond the bed.
            Transform covert = ShapeKit.Socket("Wall Covert", root, new Vector3(-14.7f, 0f, z));
            ShapeKit.Box("Covert Shoulder", covert, new Vector3(0, 0.45f, 0f), new Vector3(1.8f, 0.9f, 3.2f), wall);
            Block(covert, "Covert Cap", new Vector3(0, 0.95f, 0f), new Vector3(2f, 0.12f, 3.4f), CutStone);
            // (clump - 1) * 0.95 spreads the three clumps to z offsets -0.95, 0 and 0.95 along the
            // covert.
            for (int clump = 0; clump < 3; clump++)
                forestLeaves.Clump(new Vector3(-14.7f + forestLeaves.Range(-0.4f, 0.4f), 1.3f + forestLeaves.Range(0f, 0.3f),
                    z + (clump - 1) * 0.95f), forestLeaves.Range(0.75f, 1.05f), leafLight, leafLight, leafDark);
        }
        // Three more groups of three clumps fill corners of the yard, with random offsets up to
        // 1.2.
        foreach ((float x, float z) in new[] {(-13.8f, far - 2.2f), (13.4f, far - 2.4f), (13.8f, -7.8f)})
            for (int clump = 0; clump < 3; clump++)
                forestLeaves.Clump(new Vector3(x + forestLeaves.Range(-1.2f, 1.2f), 0.4f + forestLeaves.Range(0f, 0.4f),
                    z + forestLeaves.Range(-1.2f, 1.2f)), forestLeaves.Range(0.8f, 1.4f), leafDark, leafLight, leafDark);
        // As with the rail clumps, this batch is built once, after all its clumps are added.
        forestLeaves.Build("Forest", root, true);
        // ---- a practice hoop on posts at the far end ----
        Transform goal = ShapeKit.Socket("Forest Hoop", root, PracticeYardLayout.Hoop);
        // The hoop socket turns 180 degrees about y; local y stays world y, which the post
        // colliders rely on.
        goal.localRotation = Quaternion.LookRotation(-Vector3.forward);
        GoalVisual.Build(goal, apertureRadius: 2.4f, goalHeight: PracticeYardLayout.Hoop.y, Inlay, world.stoneLight, posts: false);
        // Post colliders stand at ±2.86 (halfWidth + 0.34); centred at -posts / 2 + 0.16 with
        // height posts + 0.32, each spans from the ground to 0.32 above the hoop centre.
        float halfWidth = 2.52f, posts = PracticeYardLayout.Hoop.y;
        foreach (float side in new[] {-1f, 1f})
            Solid(goal, "Forest Hoop Post", new Vector3(side * (halfWidth + 0.34f), -posts / 2 + 0.16f, 0f), new Vector3(0.62f, posts + 0.32f, 0.62f));
        // Segments are centred at (segment + 0.5) * 360 / 32 degrees, so segment 0 sits at 5.625
        // degrees.
        for (int segment = 0; segment < 32; segment++)
        {
            // an invisible ring of colliders along the rim
            float angle = (segment + 0.5f) * Mathf.PI * 2f / 32f;
            Vector3 normal = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
            // Each box is 0.535 long (2.52 * 2π / 32 ≈ 0.495, plus 0.04), so neighbours overlap
            // slightly and leave no gap in the rim.
            GameObject rimSegment = ShapeKit.Box("Practice Rim Segment", goal, normal * halfWidth,
                new Vector3(0.34f, 0.34f, halfWidth * Mathf.PI * 2f / 32 + 0.04f), null);
            // The box's z axis is turned along the rim's tangent at that angle, so its length
            // follows the curve.
            rimSegment.transform.localRotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0), Vector3.forward);
            // Removing the renderer and mesh filter leaves the box invisible; Unity's Destroy
            // takes effect at the end of the frame.
            UnityEngine.Object.Destroy(rimSegment.GetComponent<MeshRenderer>());
            UnityEngine.Object.Destroy(rimSegment.GetComponent<MeshFilter>());
        }
        layout.mark = Mark(root, "Far Horse", PracticeYardLayout.Mark, 2.2f);
        // The farthest mark starts hidden.
        layout.farMark = Mark(root, "Farthest Mark", PracticeYardLayout.FarMark, 2.6f);
        layout.farMark.SetActive(false);
        layout.dashMark = Mark(root, "Dash Horse", PracticeYardLayout.DashMark, 2.4f);
        // a glowing ring stands over the dash mark
        GameObject dashRing = ShapeKit.Torus("Dash Release Ring", layout.dashMark.transform, Vector3.up * 2.45f, 2.4f, 0.1f, WarmGlow, 48, 10);
        dashRing.transform.localRotation = Quaternion.LookRotation(Vector3.back);
        dashRing.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        layout.dashMark.SetActive(false);
        // a stone column, hidden until it is called for
        GameObject column = layout.column = ShapeKit.Socket("Spirit Column", root, PracticeYardLayout.Column).gameObject;
        ShapeKit.Frustum("Column Plinth", column.transform, Vector3.zero, 1.5f, 1.3f, 0.5f, CutStone, 12);
        ShapeKit.Frustum("Column Shaft", column.transform, Vector3.up * 0.5f, 0.8f, 0.65f, 5.5f, mossStone, 12);
        ShapeKit.Box("Column Light", column.transform, Vector3.up * 3.25f, new Vector3(1f, 6.5f, 1f), mossStone);
        ShapeKit.Frustum("Column Cap", column.transform, Vector3.up * 6f, 0.9f, 1.25f, 0.5f, CutStone, 12);
        ShapeKit.Box("Column Cap Band", column.transform, Vector3.up * 6.42f, new Vector3(2.2f, 0.16f, 2.2f), CutStone);
        column.SetActive(false);
        BuildYardLessons(layout);
        // ---- a stone arch over the gate, radiating cut stones up to the keystone ----
        Transform arch = ShapeKit.Socket("Wood Arch", root, new Vector3(0, 0, far - 0.12f));
        // The gate arch stands 0.12 inside the north wall face at far.
        YardArch(arch, 5.2f, 3.2f, 0.7f);
        foreach (float side in new[] {-1f, 1f})
        {
            Block(arch, "Arch Pier", new Vector3(side * 11, 4f, 0), new Vector3(0.9f, 8f, 0.65f), CutStone);
            Block(arch, "Arch Imposts", new Vector3(side * 11, 8.1f, 0), new Vector3(1.4f, 0.25f, 1f), CutStone, collider: false);
        }
        // The two five-sided frustums share one socket; the second is flipped 180 degrees about x
        // to point the other way.
        Transform arms = ShapeKit.Socket("Arch Rotation", arch, new Vector3(0, 6.6f, -0.55f));
        ShapeKit.Frustum("Arch Arm", arms, Vector3.zero, 0.46f, 0f, 0.85f, Inlay, 5);
        ShapeKit.Frustum("Counter Arch Arm", arms, Vector3.zero, 0.46f, 0f, 0.85f, Inlay, 5).transform.localRotation = Quaternion.Euler(180, 0, 0);
        foreach (float z in new[] {-1f, bedFar + 8f})
        {
            // Side arches sit at x -15.95, just off the west wall's inner face, turned 90 degrees
            // to stand along it.
            Transform side = ShapeKit.Socket("Grove Arch", root, new Vector3(-15.95f, 0f, z));
            side.localRotation = Quaternion.Euler(0, 90, 0);
            YardArch(side, 3.4f, 2.5f, 0.4f);
        }
        // six great forest trees around the wood
        foreach ((float x, float z, float scale, int seed) in new[] {
            (-21f, 2f, 3.2f, 11), (-23f, 24f, 2.8f, 12), (22f, 40f, 3.4f, 13),
            (-6f, far + 7f, 3f, 14), (14f, -18f, 2.6f, 15), (-20f, far + 3f, 2.9f, 16)})
            Tree(root, new Vector3(x, 0, z), scale, seed);
        // the wood's lanterns follow the time of day
        TimesOfDay.Lanterns(world.DayLook, root, scale: 0.4f);
        // The caller receives the layout with the farthest mark, dash mark, column and lesson
        // pieces inactive.
        return layout;
    }

    // ---- yard geometry, authored like the world: carved blocks ----

    void YardArch(Transform root, float radius, float spring, float width)
    {
        // Each pier is spring high and centred at ±radius, so the arch opens radius wide on each
        // side of the centre.
        foreach (float x in new[] {-1f, 1f})
        {
            Block(root, "Yard Arch Pier", new Vector3(x * radius, spring / 2, -0.2f), new Vector3(width, spring, 0.4f), CutStone);
            Block(root, "Yard Arch Springer", new Vector3(x * radius, spring, -0.24f), new Vector3(width + 0.3f, 0.22f, 0.5f), CutStone, collider: false);
        }
        // Seventeen stones give an odd count, so stone 8 sits at the top as the keystone.
        const int split = 17;
        for (int stone = 0; stone < split; stone++)
        {
            // Angles run from π/34 to π - π/34 at stone midpoints; stone 8 gives π/2, placing it
            // at spring + radius.
            float angle = (stone + 0.5f) * Mathf.PI / split, c = Mathf.Cos(angle), s = Mathf.Sin(angle);
            // Each stone's length is the arc per stone plus 0.03 of overlap: for radius 5.2 that
            // is 0.961 + 0.03 ≈ 0.991.
            GameObject block = Block(root, "Arch Stone", new Vector3(c * radius, spring + s * radius, -0.2f),
                new Vector3(radius * Mathf.PI / split + 0.03f, width, 0.4f), CutStone, collider: false);
            // wedge-cut stones radiate from the centre
            block.transform.localRotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg - 90);
        }
    }

    void BuildYardLessons(PracticeYardLayout layout)
    {
        // Everything here is parented under the yard root set by BuildPracticeYard.
        Transform root = layout.root;

        // the glide lane: two pairs of lit posts
        layout.glideLane = ShapeKit.Socket("Glide Lane", root, Vector3.zero).gameObject;
        // Four posts are placed, at z 1 and 8 and x ±2.8, each with a lantern and a 1 high
        // collider.
        foreach (float z in new[] {1f, 8f})
            foreach (float x in new[] {-2.8f, 2.8f})
            {
                Block(layout.glideLane.transform, "Glide Post", new Vector3(x, 0.16f, z), new Vector3(0.6f, 0.32f, 0.6f), CutStone);
                Lantern(layout.glideLane.transform, new Vector3(x, 0.65f, z));
                Solid(layout.glideLane.transform, "Glide Post Collider", new Vector3(x, 0.5f, z), new Vector3(0.6f, 1f, 0.6f));
            }

        // the launch brazier stands just below the ember
        layout.launchTray = ShapeKit.Socket("Spring Brazier", root, PracticeYardLayout.LaunchEmber - Vector3.up * 1.15f).gameObject;
        ShapeKit.Box("Brazier Foot", layout.launchTray.transform, Vector3.up * 0.06f, new Vector3(0.6f, 0.12f, 0.6f), CutStone);
        ShapeKit.Box("Brazier Stem", layout.launchTray.transform, Vector3.up * 0.35f, new Vector3(0.24f, 0.7f, 0.24f), Bronze);
        ShapeKit.Box("Brazier Pan", layout.launchTray.transform, Vector3.up * 0.73f, new Vector3(0.8f, 0.12f, 0.8f), CutStone);
        // the sky hoop rides with the brazier
        GameObject springHoop = ShapeKit.Torus("Spring Hoop", layout.launchTray.transform,
            PracticeYardLayout.SkyHoop - (PracticeYardLayout.LaunchEmber - Vector3.up * 1.15f), 2.4f, 0.1f, WarmGlow, 48, 10);
        // The hoop is turned to face back along SkyForward.
        springHoop.transform.localRotation = Quaternion.LookRotation(-PracticeYardLayout.SkyForward);
        springHoop.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Deactivating the tray also hides the hoop parented to it.
        layout.launchTray.SetActive(false);
        // The spring mark stands 7 units along x from FarMark.
        layout.springMark = Mark(root, "Spring Horse", PracticeYardLayout.FarMark + Vector3.right * 7f, 1.05f);

        // the lift ring
        layout.liftRing = ShapeKit.Socket("Lift Halo", root, PracticeYardLayout.LiftRing).gameObject;
        TakeoffRing(layout.liftRing.transform, Vector3.zero, "Lift Halo Ring");
        // The glide lane, spring mark and lift ring are hidden only after all of them are built,
        // so the lesson pieces start inactive along with the tray.
        layout.glideLane.SetActive(false);
        layout.springMark.SetActive(false);
        layout.liftRing.SetActive(false);
    }
}
}
