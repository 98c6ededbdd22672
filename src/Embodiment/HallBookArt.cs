/*
 * Builds the hall's art. HallBookGraphic emits an open-book mesh from layered quads drawn back to
 * front in normalized coordinates. HallStoryArt holds the four wall posters, which share one index
 * across the title, detail, file, texture and position lookups. It also provides nine-slice frame
 * geometry and a test for which poster a visitor stands in front of.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>Draws an open book as a UI mesh: a soft shadow, the cover,
    /// stacked page edges, two shaded page spreads and a ribbon.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HallBookGraphic : MaskableGraphic
    {
        public HallBookGraphic()
        {
            // With legacy generation off, the UI system builds this graphic's mesh through the
            // VertexHelper override below.
            useLegacyMeshGeneration = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Fold peaks at 1 at the spine (x = .5) and falls off sharply; at x = .45 it is about
            // 0.15. Top curves the page tops, and Fold lowers them by .012 right at the spine.
            // Bottom sinks the page bottoms toward the outer edges.
            static float Fold(float x) => Mathf.Pow(1f - Mathf.Abs(x - .5f) * 2f, 18f);
            static float Top(float x) => .018f + Mathf.Abs(x - .5f) * .048f + Fold(x) * .012f;
            static float Bottom(float x) => .948f + Mathf.Abs(x - .5f) * .052f;
            vh.Clear();
            Rect r = rectTransform.rect;
            // Maps normalized x (left to right) and y (measured downward from the top) into the
            // rect, so y = 1 is the bottom edge.
            Vector2 P(float x, float y) => new(r.xMin + x * r.width, r.yMax - y * r.height);
            void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint)
            {
                int i = vh.currentVertCount;
                vh.AddVert(a, tint, Vector2.zero); vh.AddVert(b, tint, Vector2.zero);
                vh.AddVert(c, tint, Vector2.zero); vh.AddVert(d, tint, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
            }
            // Adds two quads that meet at the spine. A positive inset narrows the spread, a
            // negative one widens it, and drop moves it downward.
            void Spread(float inset, float drop, Color tint)
            {
                Quad(P(.01f + inset, .045f + drop), P(.5f, .012f + drop), P(.5f, .954f + drop), P(.018f + inset, .99f + drop), tint);
                Quad(P(.5f, .012f + drop), P(.99f - inset, .045f + drop), P(.982f - inset, .99f + drop), P(.5f, .954f + drop), tint);
            }
            // Later quads cover earlier ones, so the shadow is drawn first. Twelve faint,
            // progressively larger layers stack into a soft edge.
            for (int i = 12; i >= 1; i--)
            {
                Spread(-i * .0015f, i * .0025f, new Color(.015f, .028f, .028f, .018f));
            }
            // The cover is slightly wider than the pages and shifted down, so it shows around
            // them.
            Spread(-.008f, .009f, new Color(.23f, .14f, .095f));
            // Seven page-edge layers run from light (raised by .012) to dark (at rest), giving a
            // stacked-paper rim.
            for (int i = 6; i >= 0; i--)
            {
                Spread(.004f, -i * .002f, Color.Lerp(new Color(.54f, .40f, .23f), new Color(.89f, .79f, .58f), i / 6f));
            }
            for (int side = 0; side < 2; side++)
            {
                for (int i = 0; i < 32; i++)
                {
                    float a = i / 32f;
                    float b = (i + 1) / 32f;
                    float xa = side == 0 ? Mathf.Lerp(.025f, .500f, a) : Mathf.Lerp(.500f, .975f, a);
                    float xb = side == 0 ? Mathf.Lerp(.025f, .500f, b) : Mathf.Lerp(.500f, .975f, b);
                    // Each side is split into 32 strips so the shading can vary across the page.
                    // Fold darkens the strips near the spine, and gutter grows toward the outer
                    // edge; at x = .025 it is about 0.6, which darkens the tint by about 0.07.
                    float gutter = Mathf.Pow(Mathf.Abs((xa - .5f) * 2f), 10f);
                    Color tint = Color.Lerp(new Color(.95f, .875f, .69f), new Color(.66f, .52f, .31f), Fold((xa + xb) * .5f) * .42f + gutter * .12f);
                    Quad(P(xa, Top(xa)), P(xb, Top(xb)), P(xb, Bottom(xb)), P(xa, Bottom(xa)), tint);
                }
            }
            // The ribbon is drawn last, just right of the spine, and hangs past the bottom of the
            // rect (y above 1).
            Quad(P(.501f, .910f), P(.520f, .911f), P(.523f, 1.055f), P(.504f, 1.040f), new Color(.20f, .22f, .36f));
        }
    }

    /// <summary>Story posters along the hall wall: their titles, textures,
    /// positions and frame geometry.</summary>
    public static class HallStoryArt
    {
        public const int Count = 4;
        public const float FrameThickness = .24f;
        public const float CanvasWidth = 4.7f;
        public const float CanvasHeight = 2.8658535f;
        public static readonly string[] Titles = { "Let the first note go", "Wish freely, then open once", "Return what you do not keep", "Share the last page" };
        public static readonly string[] Details = { "A small singing board", string.Empty, string.Empty, "Thrift Pile and Library Return in the side rooms" };
        private static readonly string[] Files = { "building_a_entry_let_go", "commons_wish_shelf_once", "room_b_to_c_return_books", "room_c_share_last_page" };
        /// <summary>
        /// Textures are loaded on first use and cached. A failed load leaves the slot null, so it
        /// is tried again on the next call.
        /// </summary>
        private static readonly Texture2D[] textures = new Texture2D[Count];
        /// <summary>
        /// The painted area inside each poster texture. Its aspect ratio of 1312/800 = 1.64 matches
        /// CanvasWidth / CanvasHeight.
        /// </summary>
        public static readonly Rect CanvasUV = new(112f / 1536f, 112f / 1024f, 1312f / 1536f, 800f / 1024f);

        public static Texture2D Texture(int index)
        {
            if (textures[index] == null)
            {
                textures[index] = Resources.Load<Texture2D>("StoryPoster/x4_" + Files[index]);
            }
            return textures[index];
        }

        public static Vector3 Position(int index)
        {
            // Posters sit in a line at z = -17, -9, -1 and 7, eight units apart.
            return new(11.04f, 4.35f, -17f + index * 8f);
        }

        public static void FrameQuads(Rect rect, float thickness, Action<Rect, Rect> quad)
        {
            // The border is clamped to half the smaller side, so opposite slices never overlap.
            // For example, a 0.3-high rect gets a 0.15 border.
            float side = Mathf.Min(thickness, Mathf.Min(rect.width, rect.height) / 2f);
            float[] xs = { rect.xMin, rect.xMin + side, rect.xMax - side, rect.xMax };
            float[] ys = { rect.yMin, rect.yMin + side, rect.yMax - side, rect.yMax };
            float[] us = { 0, 52f / 1024f, 972f / 1024f, 1f };
            float[] vs = { 0, 82f / 1024f, 946f / 1024f, 1f };
            // Emits the eight border cells of a 3×3 grid in rows from yMin and skips the centre.
            // Each call gets the geometric rect and the matching UV rect within the frame texture.
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    if (row == 1 && col == 1)
                    {
                        continue;
                    }
                    quad(Rect.MinMaxRect(xs[col], ys[row], xs[col + 1], ys[row + 1]),
                        Rect.MinMaxRect(us[col], vs[row], us[col + 1], vs[row + 1]));
                }
            }
        }

        public static int Nearby(Vector3 visitor)
        {
            // Only a visitor standing in the strip between x 7.8 and 10 counts.
            if (visitor.x is < 7.8f or > 10f)
            {
                return -1;
            }
            for (int i = 0; i < Count; i++)
            {
                // With eight units between posters and a 2.6 reach, at most one poster matches. z
                // = -15 gives poster 0, while z = -13 is 4 from both posters 0 and 1 and gives -1.
                if (Mathf.Abs(visitor.z - Position(i).z) < 2.6f)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
