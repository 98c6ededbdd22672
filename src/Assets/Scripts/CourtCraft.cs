/*
 * Builds a decorative forest setting around an arena field out of Unity meshes: materials, piers,
 * a fence that follows the boundary, two end arches, rope-hung lanterns, trees, stepping seats,
 * triumphal platforms, standing stones and a roof ivy lattice. BuildMonolithForest drives the
 * scene. It calls GroveMaterials first, because the grove material fields it fills are read by
 * every later builder. Trunks, ropes and twigs from many helpers are gathered into one shared
 * Tubes buffer, and leaf sprays into one FacetBatch. Each is turned into a mesh only once, after
 * every contributor has added to it. Build is the shared step that turns vertex and triangle lists
 * into a shadowless mesh object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class CourtCraft : MonoBehaviour
    {
        /// <summary>A hung lantern: a timber post and cap, an iron hanging rod, and below it a caged lamp
        ///          on a swivel joint with a pin, rings, bars and a small flame light that casts no shadow.</summary>
        void FinishedForestLantern(Transform root, float x, float height, float z)
        {
            // The whole lantern hangs from this socket, 2.2 above the given height and 1.1 forward
            // in z. Every later offset is local to it.
            var hung = ShapeKit.Socket(Piece("GroveLanternHung"), root, new Vector3(x, height + 2.2f, z + 1.1f));
            hung.gameObject.AddComponent<ArenaDressing>();
            Block(hung, Piece("GroveLanternPost"), new Vector3(0, -0.65f, -0.7f), new Vector3(0.24f, 1.7f, 0.28f), finishedTimber, true);
            Block(hung, Piece("GroveLanternCap"), new Vector3(0, 0.12f, -0.32f), new Vector3(0.25f, 0.23f, 1.05f), finishedTimber, true);
            // Combine runs here, when only the post and cap have been placed under hung. The rod
            // and lamp are added after this call.
            Combine(hung);
            Block(hung, Piece("GroveLanternHang"), new Vector3(0, -1.1f, 0), new Vector3(0.035f, 2.2f, 0.035f), jointIron, false);
            // The rod is 2.2 long and centred at -1.1, so it spans 0 to -2.2 and ends exactly at
            // this lamp socket.
            var lamp = ShapeKit.Socket(Piece("GroveLanternLamp"), hung, Vector3.down * 2.2f);
            lamp.gameObject.AddComponent<LanternTarget>();
            ShapeKit.Torus(Piece("GroveLanternJoint"), lamp, new Vector3(0, -0.1f, 0), 0.12f, 0.028f, jointIron, 16, 5);
            Block(lamp, Piece("GroveLanternPin"), new Vector3(0, -0.3f, 0), new Vector3(0.035f, 0.28f, 0.035f), jointIron, false);
            // Flame, rings and bars share the centre -0.8. Bars of length 0.74 reach from -1.17 to
            // -0.43, meeting the rings at -1.18 and -0.42.
            Block(lamp, Piece("GroveLanternFlame"), new Vector3(0, -0.8f, 0), new Vector3(0.46f, 0.65f, 0.46f), WarmGlow, true);
            foreach (float y in new[] { -0.42f, -1.18f }) Block(lamp, Piece("GroveLanternRing"), new Vector3(0, y, 0), new Vector3(0.67f, 0.14f, 0.67f), jointIron, true);
            // Four bars, one at each corner of a square with offsets of ±0.27.
            foreach (float sx in new[] { -0.27f, 0.27f }) foreach (float sz in new[] { -0.27f, 0.27f })
                Block(lamp, Piece("GroveLanternBar"), new Vector3(sx, -0.8f, sz), new Vector3(0.045f, 0.74f, 0.045f), Bronze, false);
            Combine(lamp);
            var light = new GameObject(Piece("GroveLanternCandle")).AddComponent<Light>();
            // Passing false keeps local coordinates, so the next line puts the light at the
            // flame's centre.
            light.transform.SetParent(lamp, false);
            light.transform.localPosition = new Vector3(0, -0.8f, 0);
            light.type = LightType.Point; light.range = 9; light.intensity = 8f; light.color = new Color(1f, 0.57f, 0.22f); light.shadows = LightShadows.None;
            var swing = lamp.gameObject.AddComponent<LanternSwing>();
            swing.stiffness = 19f; swing.damping = 1.9f;
            // The swing is configured but left disabled, so Unity sends it no updates until it is
            // enabled.
            swing.enabled = false;
        }

        void GroveMaterials()
        {
            ForestMaterials();
            ForestFinishMaterials();
            // groveBark is the first field assigned below, so it acts as the done flag. Later
            // calls still run the two material calls above but skip the rest.
            if (groveBark != null) return;
            // Each leaf material copies leafLight with its own name and tint, then turns on the
            // _LEAVES shader keyword.
            Material Leaves(string name, Color color)
            {
                var mat = Copy(leafLight, name, color, 0);
                mat.EnableKeyword("_LEAVES");
                return mat;
            }

            groveBark = Copy(world.stone, Piece("GroveBark"), new Color(0.30f, 0.25f, 0.19f), 0);
            MonolithLook.Dress(groveBark, MonolithLook.Surface.Rock);
            // These floats are written after Dress, so they are the values left on the bark
            // material.
            groveBark.SetFloat("_FacetJitter", 3f);
            groveBark.SetFloat("_BrushFreq", 0.85f);
            groveBark.SetFloat("_Matte", 0.12f);
            groveEarth = Copy(world.stone, Piece("GroveEarth"), new Color(0.26f, 0.30f, 0.20f), 0);
            MonolithLook.Dress(groveEarth, MonolithLook.Surface.Rock);
            groveRock = Copy(world.stone, Piece("GroveRock"), new Color(0.47f, 0.49f, 0.38f), 0);
            MonolithLook.Dress(groveRock, MonolithLook.Surface.Rock);
            groveLight = Leaves(Piece("GroveLeafLight"), new Color(0.37f, 0.45f, 0.25f));
            groveShade = Leaves(Piece("GroveLeafShade"), new Color(0.20f, 0.30f, 0.21f));
            groveGold = Leaves(Piece("GroveLeafGold"), new Color(0.51f, 0.51f, 0.28f));
        }

        void BuildMonolithForest(Transform root, float height)
        {
            // Materials come first, because every builder below reads the grove and monolith
            // material fields.
            GroveMaterials();
            MonolithMaterials();
            BuildOpenBoundary(root, height, mossStone, monolithWard, Piece("GroveStoneStep"), Piece("GroveStoneCoping"), 0.85f);
            FloorLine(root, ForestField.Outline(6.7f, 0.03f, 12), 0.1f, CourtLine);

            RimSlab(root, Piece("GroveMossDeck"), -0.1f, -250f, -1.1f, -0.8f, groveEarth);

            GroveFence(root, height);
            WallDressing(root, height);

            // Stepped stone piers along both long sides, and a pair beside each end.
            var supports = ShapeKit.Socket(Piece("GroveWindowPiers"), root, Vector3.zero);
            float lintelBottom = height - 7f;
            // z = 4 is the field's centre line throughout, and half is the usable half length for
            // piers and tree rows.
            float half = ForestField.HalfLength - 16f;
            foreach (float sx in new[] { -1f, 1f })
                for (int m = 0; m < 7; m++)
                {
                    // m / 6 runs from 0 to 1, spacing seven piers evenly from -half+6 to half-6 on
                    // each side.
                    float zCentre = 4f + Mathf.Lerp(-half + 6f, half - 6f, m / 6f);
                    // Pier tops step 1.5, 2.8 and 4.1 above lintelBottom as m % 3 cycles.
                    float top = lintelBottom + 1.5f + (m % 3) * 1.3f;
                    // A centre at (top-0.8)/2 with a height of top+0.8 makes each pier run from
                    // -0.8 up to exactly top.
                    MonolithBlock(supports, Piece("GroveRetainingWall"), new Vector3(sx * (ForestField.HalfWidth + 2.8f), (top - 0.8f) / 2f, zCentre),
                        new Vector3(5.5f, top + 0.8f, 4.2f), mossStone);
                }
            foreach (float sz in new[] { -1f, 1f })
                foreach (float sx in new[] { -1f, 1f })
                {
                    float xCenter = sx * (ForestField.HalfWidth - 16f) * 0.55f;
                    // Same pattern as above: the pier runs from -0.8 to lintelBottom+1. It sits
                    // HalfLength+2.8 beyond the centre at each end.
                    MonolithBlock(supports, Piece("GroveDoorPier"), new Vector3(xCenter, (lintelBottom + 0.2f) / 2f, 4f + sz * (ForestField.HalfLength + 2.8f)),
                        new Vector3(4.8f, lintelBottom + 1.8f, 5.5f), mossStone);
                }
            Combine(supports);
            supports.gameObject.AddComponent<ArenaDressing>();

            GroveArch(root, height, 1);
            GroveArch(root, height, -1);

            var forest = ShapeKit.Socket(Piece("GroveForestInlay"), root, Vector3.zero);
            forest.gameObject.AddComponent<ArenaDressing>();
            // Everything built under forest, including both big batch meshes and the standing
            // stones, sits 2.7 lower than root.
            forest.localPosition = Vector3.down * 2.7f;
            var trunks = new Tubes();
            var leaves = new FacetBatch(20261020, true);
            for (int j = 0; j < 9; j++)
            {
                // Nine rows, with j / 8 spreading them from -half to half around z = 4.
                float z = 4f + Mathf.Lerp(-half, half, j / 8f);
                foreach (float side in new[] { -1f, 1f })
                {
                    // Trees stand HalfWidth+12 out on each side, stepped 0, 3 or 6 further by j %
                    // 3.
                    var foot = new Vector3(side * (ForestField.HalfWidth + 12f + j % 3 * 3f), 2f, z);
                    // For example, j = 2 gives 14 % 13 = 1, so the tree is height+21 tall.
                    float treeHeight = height + 20f + (j * 7 % 13);
                    float trunkRadius = 3.2f + (j % 3) * 0.4f;
                    // Adding 3 on the positive side gives mirrored trees different seeds, so they
                    // differ in shape.
                    GroveTree(trunks, leaves, foot, treeHeight, trunkRadius, j * 13 + (side > 0f ? 3 : 0));

                    // A rope from each tree towards the middle, with leafy branches along it.
                    float crown = j % 2 == 1 ? -3.5f : 18f + (j % 3) * 5f;
                    var rail = new List<Vector3>();
                    // There are 17 samples. Height rises from height+7.7 at the tree by
                    // sin(along·π/2) times 8 to 10, peaking at the far end. z bows sideways by up
                    // to 3 at the midpoint and returns at both ends.
                    for (int s = 0; s <= 16; s++)
                    {
                        float along = s / 16f;
                        rail.Add(new Vector3(
                            Mathf.Lerp(foot.x, side * crown, along),
                            height + 7.7f + Mathf.Sin(along * Mathf.PI * 0.5f) * (8f + j % 3),
                            z + Mathf.Sin(along * Mathf.PI) * side * 3f));
                    }
                    trunks.Add(rail, 1.25f, 0.14f, 12);
                    // Branches start at samples 3, 6, 9, 12 and 15, five per rope, each with a
                    // leaf spray 1.1 above the rope.
                    for (int s = 3; s <= 16; s += 3)
                    {
                        var branchEnd = rail[s] + Vector3.up * 1.1f;
                        leaves.Spray(branchEnd, 3.1f, groveLight, groveShade, groveGold, 160);
                        trunks.Add(new Vector3[] { rail[s], branchEnd }, 0.20f, 0.06f, 7);
                    }
                }
                // Odd rows get three lanterns, at x = -23, 0 and 23.
                if (j % 2 == 1)
                for (int sx = -1; sx <= 1; sx++)
                {
                    float x = sx * 23f;
                    // u is 1 at x = 0 and falls toward the sides. The cord's top height uses the
                    // rope's sine profile with u in place of along.
                    float u = 1f - Mathf.Abs(x) / (ForestField.HalfWidth + 13f);
                    float crown = height + 7.7f + Mathf.Sin(u * Mathf.PI * 0.5f) * (8f + j % 3);
                    // A hung lamp on every second row, its cord running up to the rope above.
                    FinishedForestLantern(root, x, height, z);
                    // The cord drops from that top point to height+5, at the same z+1.1 offset the
                    // lantern uses.
                    trunks.Add(new Vector3[] { new Vector3(x, crown, z), new Vector3(x, height + 5f, z + 1.1f) }, 0.06f, 0.04f, 6);
                }
            }
            foreach (float side in new[] { -1f, 1f })
                for (int k = 0; k < 9; k++)
                {
                    // Nine trees beyond each end, 17 apart from x = -68 to 68, each nudged by up
                    // to 6.
                    float x = (k - 4) * 17f + Mathf.Sin(k * 5.3f) * 6f;
                    // The extra distance k*13 % 25 varies the row depth, for example 1 when k = 2.
                    float z = 4f + side * (ForestField.HalfLength + 34f + k * 13 % 25);
                    GroveTree(
                        trunks, leaves, new Vector3(x, 2f, z),
                        height + 23f + k * 11 % 22, 2.8f + (k % 3) * 0.5f, k + 70 + (side > 0f ? 10 : 0));
                }
            // A smaller tree of fixed height 17 to 26 stands at each outline point, ringed by
            // three leafy plants on twigs up to 5 away.
            var treeLine = ForestField.Outline(-25f, 0f, 7);
            for (int k = 0; k < treeLine.Count; k++)
            {
                var seat = treeLine[k] + Vector3.up * 2f;
                GroveTree(trunks, leaves, seat, 17 + k * 7 % 10, 1.15f, k + 430);
                for (int j = 0; j < 3; j++)
                {
                    var plant = seat + new Vector3(Mathf.Sin(k + j) * 5f, 1.3f, Mathf.Cos(k * 3f + j) * 5f);
                    leaves.Spray(plant, 2.7f, groveLight, groveShade, groveGold, 150);
                    trunks.Add(new Vector3[] { seat, plant }, 0.16f, 0.03f, 6);
                }
            }
            // GroveDiscoveries sprays into the same leaves batch, so it has to run before that
            // batch is built below.
            GroveDiscoveries(root, leaves);
            var hiddenGlade = ForestField.Outline(-100f, 0f, 5);
            // Every second outline point gets a tall tree. Since k is even, k % 5 cycles 0, 2, 4,
            // 1, 3, giving heights height+35 to height+63.
            for (int k = 0; k < hiddenGlade.Count; k += 2)
                GroveTree(trunks, leaves, hiddenGlade[k] + Vector3.up * 2f,
                    height + 35f + (k % 5) * 7, 2.6f, k + 200);
            // Build turns shadows off, so this call turns them back on for the trunks.
            Build(Piece("GroveOutsideTreeTrunks"), forest, trunks.vertices, trunks.triangles, groveBark).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The canopy is built once, after every spray from the trees, ropes, plants and
            // discoveries has been added.
            leaves.Build(Piece("GroveOutsideTreeCanopy"), forest, recenter: true);

            // A ring of standing stones around the field.
            var stones = ShapeKit.Socket(Piece("GroveStandingStones"), forest, Vector3.zero);
            var stoneSeat = ForestField.Outline(-9f, 0f, 5);
            // Each stone is lofted through three points that lean and bend upward, tapering from
            // radius 4.5 to 0.8.
            for (int k = 0; k < stoneSeat.Count; k += 2)
            {
                var c = stoneSeat[k] + Vector3.up * 2.1f;
                ShapeKit.SoftLoft(Piece("GroveStandingStone"), stones, c, new[]
                {
                    Vector3.zero, new Vector3(0.5f, 2.4f, 0.3f), new Vector3(-0.2f, 4.5f, 0f)
                }, new[] { 4.5f, 3.8f, 0.8f }, groveRock, 12, 0.13f);
            }
            Combine(stones);

            root.gameObject.AddComponent<ForestWeather>().Initialize(world);
        }

        /// <summary>A fence of thin pickets following the boundary's cross-section, every fourth one
        ///          thicker, with thin cross rails, two heavy rails, and low guard lines on the floor.</summary>
        void GroveFence(Transform root, float height)
        {
            var fence = ShapeKit.Socket(Piece("GroveFence"), root, Vector3.zero);
            fence.gameObject.AddComponent<ArenaDressing>();
            var wood = new Tubes();
            var rails = new Tubes();

            // Pickets and rails are placed on the boundary's surface frame, addressed by a
            // distance along the perimeter and a distance up the profile.
            var outerFrame = ForestField.Shape(height);
            Vector3 AtOuter(float along, float up, float radius)
            {
                Vector3 n, r, f;
                var p = outerFrame.Frame(along, up, out n, out r, out f);
                // Moving the point against the frame normal by the tube radius plus 0.008 leaves a
                // small gap between the tube's surface and the frame point.
                return p - n * (radius + 0.008f);
            }

            // Posts and rows are about 2.8 apart. For example, a 280-long perimeter gives 100
            // posts.
            int posts = Mathf.CeilToInt(outerFrame.PerimeterLength / 2.8f);
            int rows = Mathf.CeilToInt(outerFrame.ProfileLength / 2.8f);
            for (int p = 0; p < posts; p++)
            {
                float along = outerFrame.PerimeterLength * p / posts;
                // Every fourth post is thick at 0.105 and goes into the rails batch. The rest are
                // 0.032 and go into wood.
                bool tall = p % 4 == 0;
                float postRadius = tall ? 0.105f : 0.032f;
                var track = new List<Vector3>();
                // Each post follows the profile in steps of about 0.5, from the bottom to the full
                // profile length.
                for (int s = 0, steps = Mathf.CeilToInt(outerFrame.ProfileLength / 0.5f); s <= steps; s++)
                    track.Add(AtOuter(along, outerFrame.ProfileLength * s / steps, postRadius));
                (tall ? (Action<Tubes>)(t => t.Add(track, postRadius, postRadius, 6)) : t => t.Add(track, 0.032f, 0.032f, 6)).Invoke(tall ? rails : wood);
            }

            // Rows start at 1, so there is no cross rail at the profile's base. The last row lies
            // at the full profile length.
            for (int row = 1; row <= rows; row++)
            {
                float up = outerFrame.ProfileLength * row / rows;
                var rail = new List<Vector3>();
                for (int s = 0, steps = Mathf.CeilToInt(outerFrame.PerimeterLength / 0.5f); s <= steps; s++)
                    rail.Add(AtOuter(outerFrame.PerimeterLength * s / steps, up, 0.032f));
                wood.Add(rail, 0.032f, 0.032f, 6);
            }
            // The two heavy rails mark where the lower arc ends and where the wall section ends.
            foreach (float up in new[] { outerFrame.LowerArcLength, outerFrame.LowerArcLength + outerFrame.WallLength })
            {
                var rail = new List<Vector3>();
                for (int s = 0, steps = Mathf.CeilToInt(outerFrame.PerimeterLength / 0.5f); s <= steps; s++)
                    rail.Add(AtOuter(outerFrame.PerimeterLength * s / steps, up, 0.13f));
                rails.Add(rail, 0.13f, 0.13f, 8);
            }

            // Floor guard lines run on a 5.6 grid, 0.04 above the floor. Only sample points where
            // PlanDistance is negative are kept.
            for (float x = -ForestField.HalfWidth; x <= ForestField.HalfWidth; x += 5.6f)
            {
                var rail = new List<Vector3>();
                for (float z = -ForestField.HalfLength; z <= ForestField.HalfLength; z += 0.5f)
                {
                    Vector3 position = new Vector3(x, height + 0.04f, 4f + z);
                    if (ForestField.PlanDistance(position, 7f) < 0f) rail.Add(position);
                }
                wood.Add(rail, 0.032f, 0.032f, 6);
            }
            for (float z = -ForestField.HalfLength; z <= ForestField.HalfLength; z += 5.6f)
            {
                var rail = new List<Vector3>();
                for (float x = -ForestField.HalfWidth; x <= ForestField.HalfWidth; x += 0.5f)
                {
                    Vector3 position = new Vector3(x, height + 0.04f, 4f + z);
                    if (ForestField.PlanDistance(position, 7f) < 0f) rail.Add(position);
                }
                wood.Add(rail, 0.032f, 0.032f, 6);
            }

            // Thin pickets, rows and floor lines use jointIron. Thick posts and the two heavy
            // rails use Bronze.
            Build(Piece("GroveIronLivingBoundary"), fence, wood.vertices, wood.triangles, jointIron);
            Build(Piece("GroveWoodenTruss"), fence, rails.vertices, rails.triangles, Bronze);
        }

        /// <summary>Stepping platforms with lamp posts beyond each end, and a triumphal arch with a jewel.</summary>
        void GroveDiscoveries(Transform root, FacetBatch foliage)
        {
            var clue = ShapeKit.Socket(Piece("GroveDiscoveries"), root, Vector3.zero);
            clue.gameObject.AddComponent<ArenaDressing>();
            foreach (float side in new[] { -1f, 1f })
            {
                for (int j = 0; j < 12; j++)
                {
                    // Twelve seats per side, each 4.2 further out, starting HalfLength+9 from the
                    // centre z.
                    float z = j * 4.2f;
                    // zOffset is used as the seat's x position. It swings up to 17 sideways, and
                    // is 0 for the first seat.
                    float zOffset = Mathf.Sin(z * 0.045f) * 17f;
                    float zRoad = 4f + side * (ForestField.HalfLength + 9f + z);
                    MonolithBlock(clue, Piece("GroveBridgeSeat"), new Vector3(zOffset, -0.65f, zRoad),
                        new Vector3(3.5f, 0.2f, 2.9f), mossStone);
                    // j = 1, 4, 7 and 10 give four lamp posts per side, 3.8 to the +x of their
                    // seat.
                    if (j % 3 == 1)
                    {
                        MonolithBlock(clue, Piece("GroveLanternPost"), new Vector3(zOffset + 3.8f, 0.6f, zRoad),
                            new Vector3(0.7f, 2.7f, 0.7f), mossStone);
                        MonolithBlock(clue, Piece("GroveLanternCap"), new Vector3(zOffset + 3.8f, 2.2f, zRoad),
                            new Vector3(0.65f, 0.85f, 0.65f), jointIron);
                        MonolithBlock(clue, Piece("GroveLanternFlame"), new Vector3(zOffset + 3.8f, 2.2f, zRoad),
                            new Vector3(0.48f, 0.6f, 0.68f), WarmGlow);
                    }
                }
                var triumph = ShapeKit.Socket(Piece("GroveTriumphPlatform"), clue, new Vector3(side * 39f, -0.8f, 4f + side * (ForestField.HalfLength + 38f)));
                // The platform sits at x = ±39 past each end and is turned 18 degrees, mirrored by
                // side.
                triumph.localRotation = Quaternion.Euler(0, side * 18f, 0);
                MonolithBlock(triumph, Piece("GroveTriumphPlatform"), new Vector3(0, 0.4f, 0), new Vector3(16f, 0.8f, 12f), mossStone);
                foreach (float px in new[] { -6f, 6f })
                {
                    MonolithBlock(triumph, Piece("GroveTriumphPier"), new Vector3(px, 6.5f, 0), new Vector3(2f, 13f, 2.6f), mossStone);
                    MonolithBlock(triumph, Piece("GroveTriumphPierCap"), new Vector3(px, 12.8f, 0), new Vector3(3f, 0.8f, 3.3f), mossStone);
                }
                MonolithBlock(triumph, Piece("GroveTriumphHeader"), new Vector3(0, 13.6f, 0), new Vector3(16f, 1.2f, 3f), mossStone);
                MonolithBlock(triumph, Piece("GroveTriumphReliquary"), new Vector3(0, 2.2f, 0), new Vector3(2.2f, 3.6f, 2.2f), mossStone);
                var gem = ShapeKit.Socket(Piece("GroveTriumphJewelSeat"), triumph, new Vector3(0, 5f, 0));
                // Two four-sided frustums meet at their 0.65 base: one rises from a point 1.2
                // below, the other narrows to a point 1.2 above, forming a double pyramid.
                ShapeKit.Frustum(Piece("GroveTriumphJewel"), gem, Vector3.down * 1.2f, 0, 0.65f, 1.2f, Inlay, 4);
                ShapeKit.Frustum(Piece("GroveTriumphJewel"), gem, Vector3.zero, 0.65f, 0, 1.2f, Inlay, 4);
                // This point is 5 to -x and 18 above the platform's local position. The platform's
                // rotation is not applied to it.
                var lampCenter = triumph.localPosition + new Vector3(-5f, 15.3f, 0) + Vector3.up * 2.7f;
                foliage.Spray(lampCenter, 4f, groveLight, groveShade, groveGold, 210);
            }
            Combine(clue);
        }

        /// <summary>A leaning trunk with root flares, eight limbs, and leaf masses at each limb's tip.</summary>
        void GroveTree(Tubes wood, FacetBatch leaves, Vector3 foot, float height, float radius, int seed)
        {
            // The lean reaches up to ±4 in x and grows with along², so the trunk bends more toward
            // its top.
            float lean = Mathf.Sin(seed * 2.7f) * 4f;
            // 2.39996 radians, about 137.5 degrees, is also the step between limbs below,
            // spreading them unevenly around the trunk.
            float yaw = seed * 2.39996f;
            var trunk = new List<Vector3>();
            for (int s = 0; s <= 12; s++)
            {
                float along = s / 12f;
                // Besides the lean, x wiggles by up to 0.5, and z sways by an amount that grows to
                // 2 at the top.
                trunk.Add(foot + new Vector3(lean * along * along + Mathf.Sin(along * 5f) * 0.5f,
                    height * along, Mathf.Sin(along * 3f + seed) * along * 2f));
            }
            wood.Add(trunk, radius, 0.18f, 14);
            // Six root flares at 60-degree steps, each curving from 5 up the trunk to 2.3 radii
            // out at the ground.
            for (int b = 0; b < 6; b++)
            {
                float a = yaw + b * 2f * Mathf.PI / 6f;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                wood.Add(new[] { foot + Vector3.up * 5f, foot + dir * radius * 1.1f + Vector3.up * 0.8f,
                    foot + dir * radius * 2.3f }, radius * 0.44f, 0.1f, 8);
            }
            for (int b = 0; b < 8; b++)
            {
                float a = yaw + b * 2.39996f;
                // t is 0.6, 0.675, 0.75 or 0.825. The next line maps it to fractions 0.06, 0.28,
                // 0.5 and 0.72 between trunk points 7 and 11.
                float t = 0.6f + b % 4 * 0.075f;
                var junction = Vector3.Lerp(trunk[7], trunk[11], (t - 0.58f) / 0.34f);
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Reach is min(8, height·0.25) plus 0, 2 or 4, and the tip rises 7 to 9. For a
                // 40-tall tree, reach is 8 to 12.
                var tip = junction + dir * (Mathf.Min(8f, height * 0.25f) + b % 3 * 2f) +
                    Vector3.up * (7 + b % 3);
                wood.Add(new[] { junction, junction + dir * 4f + Vector3.up * 3f, tip }, radius * 0.37f, 0.09f, 10);
                leaves.Spray(tip, 4.1f + b % 3 * 0.35f, groveLight, groveShade, groveGold, 150);
                // Two side twigs per limb, each with a smaller leaf mass.
                foreach (int side in new[] { -1, 1 })
                {
                    // The twig end is 3 to one horizontal side of the limb's direction. The y term
                    // gives +0.9 on one side and -0.9 on the other.
                    var rib = tip + new Vector3(-dir.z, 0.3f, dir.x) * side * 3f;
                    wood.Add(new[] { Vector3.Lerp(junction, tip, 0.7f), rib },
                        0.2f, 0.04f, 6);
                    leaves.Spray(rib, 2.4f, groveLight, groveShade, groveGold, 60);
                }
            }
        }

        /// <summary>A stone arch beyond one end of the field: two piers on plinths, a half-ring span and
        ///          a keystone, with a banner and ivy on each pier.</summary>
        void GroveArch(Transform root, float height, int end)
        {
            var arch = ShapeKit.Socket(end > 0 ? Piece("GroveArchNorth") : Piece("GroveArchSouth"), root,
                new Vector3(0, -0.8f, 4f + end * (ForestField.HalfLength + 14f)));
            // The south arch is turned 180 degrees, so both arches mirror each other about the
            // field.
            arch.localRotation = Quaternion.Euler(0, end > 0 ? 0 : 180, 0);
            arch.gameObject.AddComponent<ArenaDressing>();
            var masonry = ShapeKit.Socket(Piece("GroveArchMasonry"), arch, Vector3.zero);
            float spring = 12f;
            float span = 17f;
            foreach (float side in new[] { -1f, 1f })
            {
                // Piers run from 0 to the spring height of 12, centred at x = ±17.
                MonolithBlock(masonry, Piece("GroveArchPier"), new Vector3(side * span, spring / 2f, 0), new Vector3(4.6f, spring, 5.5f), mossStone);
                MonolithBlock(masonry, Piece("GroveArchPlinth"), new Vector3(side * span, 0.8f, 0), new Vector3(6.3f, 1.6f, 6.7f), mossStone);
            }
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Each quad becomes the two triangles a-b-c and a-c-d.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int start = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            Vector3 OnArc(float angle, float radius, float z)
            {
                // Angles from 0 to π trace a half circle centred at the spring height.
                return new Vector3(Mathf.Cos(angle) * radius, spring + Mathf.Sin(angle) * radius, z);
            }
            // Radii 14.7 and 19.3 centre the ring at 17, over the piers. Its 4.6 width and ±2.75
            // depth match the pier's 4.6 by 5.5 section. The four quads build the front face, back
            // face, outer surface and soffit of each of 56 segments.
            for (int s = 0; s < 56; s++)
            {
                float a0 = s * Mathf.PI / 56f;
                float a1 = (s + 1) * Mathf.PI / 56f;
                Quad(OnArc(a0, 14.7f, -2.75f), OnArc(a1, 14.7f, -2.75f), OnArc(a1, 19.3f, -2.75f), OnArc(a0, 19.3f, -2.75f));
                Quad(OnArc(a0, 19.3f, 2.75f), OnArc(a1, 19.3f, 2.75f), OnArc(a1, 14.7f, 2.75f), OnArc(a0, 14.7f, 2.75f));
                Quad(OnArc(a0, 19.3f, -2.75f), OnArc(a1, 19.3f, -2.75f), OnArc(a1, 19.3f, 2.75f), OnArc(a0, 19.3f, 2.75f));
                Quad(OnArc(a0, 14.7f, 2.75f), OnArc(a1, 14.7f, 2.75f), OnArc(a1, 14.7f, -2.75f), OnArc(a0, 14.7f, -2.75f));
            }
            ShapeKit.MeshObject(Piece("GroveArchSpan"), masonry, Vector3.zero, vertices, triangles, mossStone);
            // The keystone sits at 12 + 17 = 29, the top of the ring's centre line.
            MonolithBlock(masonry, Piece("GroveArchKeystone"), new Vector3(0, spring + span, 0), new Vector3(2.6f, 5.8f, 6.1f), crownStone);
            Combine(masonry);
            foreach (float side in new[] { -1f, 1f })
            {
                Banner(arch, new Vector3(side * 17f, 15f, -3f), forestIndigo, 6.6f, null).transform.parent.localRotation = Quaternion.Euler(0, 180f, 0);
                var ivy = ShapeKit.Socket(Piece("GroveArchIvy"), arch, new Vector3(side * 17f, 0, -2.8f));
                ivy.localRotation = Quaternion.Euler(0, 180f, 0);
                // The seed depends on end and side. For example, end 1 gives 40 and 42.
                FlushIvy(ivy, new Vector3(0, 19f, 0), 9f, 40 + end + (int)side);
                // The light flag is cleared on every dressing component in the ivy hierarchy.
                foreach (var dressing in ivy.GetComponentsInChildren<ArenaDressing>())
                    dressing.light = false;
            }
        }

        static GameObject Build(string name, Transform root, List<Vector3> vertices, List<int> triangles, Material material)
        {
            var built = ShapeKit.MeshObject(name, root, Vector3.zero, vertices, triangles, material);
            var mesh = built.GetComponent<MeshFilter>().sharedMesh;
            // Past this count, indices no longer fit the default 16-bit format, whose limit is
            // 65535. The format is switched, the triangles set again and the normals recomputed.
            if (vertices.Count > 65000)
            {
                // Large meshes need 32-bit indices before the triangles are set again.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
            }
            // Every mesh made here starts with shadows off. Callers that want shadows turn them
            // back on, as the trunk mesh does.
            built.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return built;
        }

        /// <summary>Ivy strands waving along each roof rib, hangs from each cluster to its rib's strand,
        ///          and drooping runs between neighbouring ribs.</summary>
        void RoofVines(Transform root, float height, float w, float bottom,
            IList<float> ribZ, List<(Vector3 tip, int rib)> clusters, VineStyle style)
        {
            // Seeding from style.seed makes the same style give the same lattice every time.
            var rng = new System.Random(style.seed);
            var tubes = new Tubes();
            float crownY = bottom + 0.6f;
            var crown = new List<List<Vector3>>();
            for (int r = 0; r < ribZ.Count; r++)
            {
                var strand = new List<Vector3>();
                float phase = (float)rng.NextDouble() * 6.28f;
                // One strand per rib, sampled every 0.5 across the width. The wave moves each
                // point around the rib on an ellipse, 0.6 high and 0.72 deep.
                for (float x = -w + 0.4f; x <= w - 0.4f; x += 0.5f)
                {
                    float wave = Mathf.Sin(x * 0.45f + phase) * 1.7f;
                    strand.Add(new Vector3(x, crownY + 0.6f * Mathf.Cos(wave), ribZ[r] + 0.72f * Mathf.Sin(wave)));
                }
                tubes.Add(strand, 0.16f, -1, 6);
                crown.Add(strand);
            }
            // Each hang runs from its cluster to the nearest point of its rib's strand.
            foreach (var (vine, rib) in clusters)
            {
                // A linear search finds the strand point nearest the cluster by squared distance.
                // The rib index must be a valid index into crown.
                var near = crown[rib]; Vector3 best = near[0]; float bestGap = float.MaxValue;
                foreach (var q in near) { float g = (q - vine).sqrMagnitude; if (g < bestGap) { bestGap = g; best = q; } }
                // The hang bends at its midpoint, raised 0.15.
                var elbow = Vector3.Lerp(best, vine, 0.5f) + Vector3.up * 0.15f;
                tubes.Add(new[] { best, elbow, vine }, 0.12f, 0.07f, 6);
            }
            // Drooping runs between neighbouring ribs.
            int runs = Mathf.Max(2, Mathf.RoundToInt(w * 2 * style.density));
            for (int r = 0; r + 1 < ribZ.Count; r++)
                for (int i = 0; i < runs; i++)
                {
                    // Each run starts in its own slot between -w+3 and w-3, jittered by up to 0.6
                    // of a slot. The far end shifts by up to ±2.
                    float x = Mathf.Lerp(-w + 3f, w - 3f, (i + (float)rng.NextDouble() * 0.6f) / runs);
                    float x1 = x + ((float)rng.NextDouble() - 0.5f) * 4f;
                    // Run ends stop 0.5 short of each rib.
                    var a = new Vector3(x, crownY + 0.45f, ribZ[r] + 0.5f);
                    var b = new Vector3(x1, crownY + 0.45f, ribZ[r + 1] - 0.5f);
                    var run = new List<Vector3>();
                    for (int s = 0; s <= 16; s++)
                    {
                        float u = s / 16f;
                        var p = Vector3.Lerp(a, b, u);
                        // 4u(1-u) is 0 at both ends and 1 at u = 0.5, so the sag at the middle
                        // equals style.droop.
                        p.y -= style.droop * 4f * u * (1 - u);
                        run.Add(p);
                    }
                    tubes.Add(run, 0.11f, -1, 6);
                }
            Build(Piece("GroveIvyLattice"), root, tubes.vertices, tubes.triangles, Bronze);
        }
    }
}
