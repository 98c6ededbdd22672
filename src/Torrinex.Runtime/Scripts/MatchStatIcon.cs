/*
 * Builds a flat, single-coloured UI mesh for one of several fixed outlines picked by the kind
 * string. Shapes are written in 0–1 coordinates and stretched over the RectTransform's rect, so
 * they scale with the element. Each outline is split into polygons that a local helper
 * fan-triangulates. Any kind no branch matches, null included, falls through to the final
 * six-point outline.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class MatchStatIcon : MaskableGraphic
    {
        public string kind;

        /// <summary>
        /// Turning off legacy mesh generation makes Unity call the VertexHelper overload of
        /// OnPopulateMesh below.
        /// </summary>
        public MatchStatIcon()
        {
            useLegacyMeshGeneration = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Clearing first drops the vertices of any earlier rebuild, since AddVert appends to
            // what is already there.
            vh.Clear();
            Rect r = rectTransform.rect;
            void Polygon(Vector2[] points)
            {
                // Indices are offset by the vertex count before this polygon, so several polygons
                // can share one VertexHelper.
                int first = vh.currentVertCount;
                foreach (Vector2 p in points)
                    vh.AddVert(new Vector3(r.xMin + p.x * r.width, r.yMin + p.y * r.height), color, Vector2.zero);
                // The sign of the signed area gives the polygon's orientation.
                float twiceArea = 0f;
                for (int i = 0; i < points.Length; i++)
                {
                    Vector2 a = points[i], b = points[(i + 1) % points.Length];
                    twiceArea += a.x * b.y - b.x * a.y;
                }
                // Fan triangles from the first vertex are wound against the points' order when
                // that order is counterclockwise and with it otherwise, so every triangle ends up
                // clockwise whatever order a shape lists its points in.
                bool counterClockwise = twiceArea > 0f;
                for (int i = 1; i < points.Length - 1; i++)
                    if (counterClockwise) vh.AddTriangle(first, first + i + 1, first + i);
                    else vh.AddTriangle(first, first + i, first + i + 1);
            }
            if (kind == "sun")
                Polygon(new[] { new Vector2(.5f, .02f), new Vector2(.16f, .19f), new Vector2(.1f, .43f), new Vector2(.25f, .7f), new Vector2(.56f, .98f), new Vector2(.7f, .61f), new Vector2(.88f, .41f), new Vector2(.82f, .18f) });
            else if (kind == "people")
            {
                // Forty quads along a spiral. Each step turns 0.24 rad and grows the inner radius
                // by 0.0085, from 0.06 to 0.40 over about 1.5 turns. The band is 0.075 wide, so
                // its outer edge peaks at 0.475 and stays inside the rect.
                for (int i = 0; i < 40; i++)
                {
                    float a0 = i * 0.24f, a1 = (i + 1) * 0.24f;
                    float r0 = 0.06f + i * 0.0085f, r1 = 0.06f + (i + 1) * 0.0085f;
                    Polygon(new[]
                    {
                        new Vector2(.5f + Mathf.Cos(a0) * r0, .5f + Mathf.Sin(a0) * r0),
                        new Vector2(.5f + Mathf.Cos(a1) * r1, .5f + Mathf.Sin(a1) * r1),
                        new Vector2(.5f + Mathf.Cos(a1) * (r1 + .075f), .5f + Mathf.Sin(a1) * (r1 + .075f)),
                        new Vector2(.5f + Mathf.Cos(a0) * (r0 + .075f), .5f + Mathf.Sin(a0) * (r0 + .075f))
                    });
                }
            }
            else if (kind == "key" || kind == "trophy")
            {
                // A ring of 24 quads, each spanning 15 degrees between radii 0.32 and 0.44,
                // followed by a square at the centre.
                for (int i = 0; i < 24; i++)
                {
                    float a0 = i * Mathf.PI / 12, a1 = (i + 1) * Mathf.PI / 12;
                    Polygon(new[] { new Vector2(.5f + Mathf.Cos(a0) * .44f, .5f + Mathf.Sin(a0) * .44f), new Vector2(.5f + Mathf.Cos(a1) * .44f, .5f + Mathf.Sin(a1) * .44f), new Vector2(.5f + Mathf.Cos(a1) * .32f, .5f + Mathf.Sin(a1) * .32f), new Vector2(.5f + Mathf.Cos(a0) * .32f, .5f + Mathf.Sin(a0) * .32f) });
                }
                Polygon(new[] { new Vector2(.42f, .42f), new Vector2(.58f, .42f), new Vector2(.58f, .58f), new Vector2(.42f, .58f) });
            }
            else if (kind == "wings" || kind == "mountain")
                Polygon(new[] { new Vector2(.12f, .83f), new Vector2(.5f, .97f), new Vector2(.88f, .83f), new Vector2(.8f, .35f), new Vector2(.5f, .05f), new Vector2(.2f, .35f) });
            else if (kind == "crown" || kind == "burst")
            {
                // Four spikes at right angles. Each is a quad from the centre through points 0.4
                // rad to either side at radius 0.18, out to a tip at radius 0.48.
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI / 2;
                    Polygon(new[] { new Vector2(.5f, .5f), new Vector2(.5f + Mathf.Cos(a - .4f) * .18f, .5f + Mathf.Sin(a - .4f) * .18f), new Vector2(.5f + Mathf.Cos(a) * .48f, .5f + Mathf.Sin(a) * .48f), new Vector2(.5f + Mathf.Cos(a + .4f) * .18f, .5f + Mathf.Sin(a + .4f) * .18f) });
                }
            }
            else
                Polygon(new[] { new Vector2(.57f, .98f), new Vector2(.15f, .43f), new Vector2(.47f, .43f), new Vector2(.36f, .02f), new Vector2(.88f, .61f), new Vector2(.55f, .61f) });
        }
    }
}
