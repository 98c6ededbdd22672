/*
 * Draws a controller or keyboard prompt symbol as a vector mesh inside a UI graphic's rect, with
 * every point given as a fraction of that rect. OnPopulateMesh first picks a background shape from
 * the control: a disc with a ring border for face buttons and stick-like controls, a hexagon for
 * shoulders and triggers, and an octagon for everything else. It then draws a symbol for that
 * control, shaped by the device. A few start-button variants replace the whole drawing and return
 * early. Legend gives the text to place over the glyph, and it is empty where the mesh itself
 * carries the symbol.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace Torrinex
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class InputGlyph : MaskableGraphic
    {
        public string control;
        public PromptDevice device;
        public bool Face => control == "buttonWest" || control == "buttonSouth" || control == "buttonEast" || control == "buttonNorth";
        /// <summary>
        /// Controls that have a drawn symbol get an empty legend. spin and leftStick show "D",
        /// raise and rightStick show "R", and all other controls fall back to
        /// InputPresentation.Name for the current device.
        /// </summary>
        public string Legend => Face || control is "select" or "start" or "dpad/up" or "dpad/down" or "dpad/left" or "enter" or "escape" or "tab" or "backspace" ? "" : control is "spin" or "leftStick" ? "D" : control is "raise" or "rightStick" ? "R" : InputPresentation.Name(control, device);
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The mesh is cleared on each rebuild. Every shape below appends vertices, and the
            // helpers read currentVertCount so their triangle indices start after whatever was
            // already added.
            vh.Clear(); var r = GetPixelAdjustedRect();
            // Stroke scale is 1 for rects up to 36 px on their shorter side and grows linearly
            // above that; e.g. a 72×90 rect gives k = 2, which doubles every stroke width.
            float k = Mathf.Max(1, Mathf.Min(r.width, r.height) / 36f);
            var c = color;
            // Maps normalized 0..1 coordinates into the rect, with x scaled by the width and y by
            // the height independently.
            static Vector2 P(float x, float y, Rect r) => new(r.xMin + x * r.width, r.yMin + y * r.height);
            // Adds the points as a triangle fan from the first vertex, so it only fills correctly
            // for convex polygons whose points are listed in order around the edge.
            void Convex(Color cc, params Vector2[] p)
            {
                int i = vh.currentVertCount; foreach (Vector2 pt in p)
                    vh.AddVert(pt, cc, Vector2.zero); for (int t = 1; t < p.Length - 1; t++)
                    vh.AddTriangle(i, i + t, i + t + 1);
            }

            void Seg(float x, float y, float xx, float yy, float th, Color cc)
            {
                // d is the segment's unit normal scaled to th·k pixels, so the quad is 2·th·k
                // pixels wide and centered on the line.
                Vector2 a = P(x, y, r), b = P(xx, yy, r), d = new Vector2(-(b - a).y, (b - a).x).normalized * th * k;
                Convex(cc, a - d, a + d, b + d, b - d);
            }

            void Ring(float cx, float cy, float radius, float thick, Color cc)
            {
                // Thickness is converted from pixels into the normalized unit used for radius by
                // dividing by the shorter side. The inner radius is clamped at 0 so a band thicker
                // than its radius never turns inside out.
                float th = thick * k / Mathf.Max(1, Mathf.Min(r.width, r.height)), outer = radius + th, inner = Mathf.Max(0, radius - th); int i = vh.currentVertCount;
                for (int s = 0; s < 64; s++)
                {
                    float a = s * Mathf.PI * 2 / 64;
                    vh.AddVert(P(cx + Mathf.Cos(a) * outer, cy + Mathf.Sin(a) * outer, r), cc, Vector2.zero);
                    vh.AddVert(P(cx + Mathf.Cos(a) * inner, cy + Mathf.Sin(a) * inner, r), cc, Vector2.zero);
                }

                for (int s = 0; s < 64; s++)
                {
                    // Each step owns one outer/inner vertex pair, and the modulo joins the last
                    // pair back to the first to close the band.
                    int a = i + s * 2, b = i + (s + 1) % 64 * 2;
                    vh.AddTriangle(a, b, a + 1);
                    vh.AddTriangle(a + 1, b, b + 1);
                }
            }
            // The PS5 start symbol is drawn on the bare rect with no background, and the mesh ends
            // here.
            if (control == "start" && device == PromptDevice.PlayStation5) { Seg(.5f, .34f, .5f, .8f, 1.45f, c); Seg(.1f, .62f, .28f, .3f, 1.45f, c); Seg(.72f, .3f, .9f, .62f, 1.45f, c); return; }
            // Xbox and Generic start buttons draw two overlapping window outlines instead of the
            // usual octagon, and they also skip everything after.
            if (control == "start" &&
                (device == PromptDevice.Xbox || device == PromptDevice.Generic))
            {
                Seg(.08f, .85f, .61f, .85f, 1.15f, c); Seg(.08f, .85f, .08f, .42f, 1.15f, c); Seg(.08f, .42f, .25f, .42f, 1.15f, c);
                Seg(.61f, .85f, .61f, .70f, 1.15f, c);
                Seg(.39f, .57f, .92f, .57f, 1.15f, c);
                Seg(.92f, .57f, .92f, .14f, 1.15f, c); Seg(.92f, .14f, .39f, .14f, 1.15f, c);
                Seg(.39f, .14f, .39f, .57f, 1.15f, c);
                return;
            }
            if (Face || control is "spin" or "raise" or "leftStick" or "rightStick")
            {
                // The border is 1.6·k pixels wide, measured against the width; e.g. a width of 72
                // (k = 2) gives inner = .47 − 3.2/72 ≈ .426.
                float outer = .47f, inner = outer - 1.6f * k / Mathf.Max(1, r.width);
                var o = new Vector2[64];
                for (int i = 0; i < 64; i++)
                    o[i] = P(.5f + Mathf.Cos(i * Mathf.PI * 2 / 64) * inner, .5f + Mathf.Sin(i * Mathf.PI * 2 / 64) * inner, r);
                // The inner disc is filled with MenuArt.Surface first, and a 64-step tinted band
                // is then built on top of it between the inner and outer radius.
                Convex(MenuArt.Surface, o); int bi = vh.currentVertCount; for (int i = 0; i < 64; i++)
                {
                    float a = i * Mathf.PI * 2 / 64; vh.AddVert(P(.5f + Mathf.Cos(a) * outer, .5f + Mathf.Sin(a) * outer, r), c, Vector2.zero); vh.AddVert(P(.5f + Mathf.Cos(a) * inner, .5f + Mathf.Sin(a) * inner, r), c, Vector2.zero);
                }
                for (int i = 0; i < 64; i++)
                {
                    int a = bi + i * 2, b = bi + (i + 1) % 64 * 2; vh.AddTriangle(a, b, a + 1); vh.AddTriangle(a + 1, b, b + 1);
                }
            }
            else if (control is "leftShoulder" or "rightShoulder" or "leftTrigger" or "rightTrigger")
            {
                // Shoulders use a flatter hexagon and triggers a taller one; both are convex, so
                // the Convex fan fills them.
                var q = control is "leftShoulder" or "rightShoulder"
                    ? new[] { P(.05f, .2f, r), P(.95f, .2f, r), P(.95f, .7f, r), P(.8f, .93f, r), P(.2f, .93f, r), P(.05f, .7f, r) }
                    : new[] { P(.16f, .1f, r), P(.84f, .1f, r), P(.96f, .86f, r), P(.7f, .96f, r), P(.3f, .96f, r), P(.04f, .86f, r) };
                Convex(MenuArt.Surface, q);
                for (int i = 0; i < q.Length; i++)
                {
                    Vector2 a = q[i], b = q[(i + 1) % q.Length];
                    // The normal is unit length and not multiplied by k, so this outline stays 2
                    // pixels wide at any size.
                    Vector2 n = new Vector2(-(b - a).y, (b - a).x).normalized;
                    Convex(c, a - n, a + n, b + n, b - n);
                }
            }
            else
            {
                // Keys and all remaining controls get a beveled octagon, and its outline reuses
                // the same eight corners as Seg strokes.
                Convex(MenuArt.Surface, P(.08f, .07f, r), P(.92f, .07f, r), P(.98f, .25f, r), P(.98f, .78f, r), P(.87f, .94f, r), P(.13f, .94f, r), P(.02f, .78f, r), P(.02f, .25f, r));
                Seg(.08f, .07f, .92f, .07f, 1, c); Seg(.92f, .07f, .98f, .25f, 1, c); Seg(.98f, .25f, .98f, .78f, 1, c); Seg(.98f, .78f, .87f, .94f, 1, c); Seg(.87f, .94f, .13f, .94f, 1, c); Seg(.13f, .94f, .02f, .78f, 1, c); Seg(.02f, .78f, .02f, .25f, 1, c); Seg(.02f, .25f, .08f, .07f, 1, c);
            }
            if (Face)
            {
                // Generic pads show all four buttons as small rings arranged in a diamond. The
                // ring for this control is drawn thicker (2 instead of .6), and no other symbol is
                // added.
                if (device == PromptDevice.Generic)
                { foreach (string g in new[] { "buttonNorth", "buttonEast", "buttonSouth", "buttonWest" }) { float x = g == "buttonWest" ? .28f : g == "buttonEast" ? .72f : .5f, y = g == "buttonSouth" ? .28f : g == "buttonNorth" ? .72f : .5f; Ring(x, y, .07f, g == control ? 2 : .6f, c); } return; }
                // Sony devices get shape symbols: circle, square, triangle and cross. Other
                // devices reuse the cross for buttonWest and draw letter-like strokes for the
                // rest, with the final branch handling buttonEast.
                bool sony = InputPresentation.Sony(device);
                if (sony && control == "buttonEast") Ring(.5f, .5f, .23f, 1.3f, c);
                else if (sony && control == "buttonWest") { Seg(.28f, .28f, .72f, .28f, 1.2f, c); Seg(.72f, .28f, .72f, .72f, 1.2f, c); Seg(.72f, .72f, .28f, .72f, 1.2f, c); Seg(.28f, .72f, .28f, .28f, 1.2f, c); }
                else if (sony && control == "buttonNorth") { Seg(.25f, .3f, .75f, .3f, 1.2f, c); Seg(.75f, .3f, .5f, .75f, 1.2f, c); Seg(.5f, .75f, .25f, .3f, 1.2f, c); }
                else if ((sony && control == "buttonSouth") || (!sony && control == "buttonWest")) { Seg(.3f, .3f, .7f, .7f, 1.3f, c); Seg(.3f, .7f, .7f, .3f, 1.3f, c); }
                else if (control == "buttonSouth") { Seg(.29f, .28f, .5f, .75f, 1.3f, c); Seg(.5f, .75f, .71f, .28f, 1.3f, c); Seg(.38f, .45f, .62f, .45f, 1.3f, c); }
                else if (control == "buttonNorth") { Seg(.29f, .73f, .5f, .5f, 1.3f, c); Seg(.71f, .73f, .5f, .5f, 1.3f, c); Seg(.5f, .5f, .5f, .26f, 1.3f, c); }
                else { Seg(.33f, .27f, .33f, .75f, 1.3f, c); Seg(.33f, .75f, .62f, .75f, 1.3f, c); Seg(.62f, .75f, .72f, .63f, 1.3f, c); Seg(.72f, .63f, .6f, .51f, 1.3f, c); Seg(.33f, .51f, .6f, .51f, 1.3f, c); Seg(.6f, .51f, .72f, .39f, 1.3f, c); Seg(.72f, .39f, .62f, .27f, 1.3f, c); Seg(.62f, .27f, .33f, .27f, 1.3f, c); }
                // The face glyph is complete at this point, so the control-specific branches below
                // are skipped.
                return;
            }
            if (control == "select")
            {
                // PS3 select is a filled triangle pointing right; every other device shows three
                // horizontal bars.
                if (device == PromptDevice.PlayStation3) { Convex(c, P(.36f, .24f, r), P(.72f, .5f, r), P(.36f, .76f, r)); }
                else for (int i = 0; i < 3; i++) Seg(.3f, .3f + i * .2f, .7f, .3f + i * .2f, 1.2f, c);
            }
            else if (control == "start")
            {
                // Only start on devices not already handled by the early returns reaches this
                // point. PS3 gets a rectangle, other Sony devices get three vertical strokes, and
                // the rest get a rectangle with a partial offset frame.
                if (device == PromptDevice.PlayStation3) { Seg(.28f, .37f, .72f, .37f, 1.1f, c); Seg(.72f, .37f, .72f, .63f, 1.1f, c); Seg(.72f, .63f, .28f, .63f, 1.1f, c); Seg(.28f, .63f, .28f, .37f, 1.1f, c); }
                else if (InputPresentation.Sony(device) && device != PromptDevice.PlayStation3) { Seg(.5f, .28f, .5f, .65f, 1.1f, c); Seg(.28f, .5f, .28f, .7f, 1.1f, c); Seg(.72f, .5f, .72f, .7f, 1.1f, c); }
                else
                { Seg(.28f, .3f, .64f, .3f, 1, c); Seg(.64f, .3f, .64f, .65f, 1, c); Seg(.64f, .65f, .28f, .65f, 1, c); Seg(.28f, .65f, .28f, .3f, 1, c); Seg(.42f, .78f, .78f, .78f, 1, c); Seg(.78f, .78f, .78f, .43f, 1, c); }
            }
            else if (control is "enter" or "escape" or "tab" or "backspace")
            {
                // Each key gets a filled triangle pointing a different way: up for enter, down for
                // escape, left for tab and right for backspace.
                if (control == "enter") Convex(c, P(.5f, .76f, r), P(.25f, .3f, r), P(.75f, .3f, r));
                else if (control == "escape") Convex(c, P(.5f, .24f, r), P(.75f, .7f, r), P(.25f, .7f, r));
                else if (control == "tab") Convex(c, P(.24f, .5f, r), P(.7f, .75f, r), P(.7f, .25f, r));
                else Convex(c, P(.76f, .5f, r), P(.3f, .25f, r), P(.3f, .75f, r));
            }
            else if (control is "dpad/up" or "dpad/down" or "dpad/left")
            { Convex(c, P(.12f, .5f, r), P(.34f, .67f, r), P(.34f, .33f, r)); Convex(c, P(.88f, .5f, r), P(.66f, .33f, r), P(.66f, .67f, r)); if (control != "dpad/up") { Convex(c, P(.5f, .88f, r), P(.33f, .66f, r), P(.67f, .66f, r)); Convex(c, P(.5f, .12f, r), P(.67f, .34f, r), P(.33f, .34f, r)); } }
            else if (control is "leftStick" or "rightStick")
                Ring(.5f, .5f, .35f, .7f, c);
        }
    }
}
