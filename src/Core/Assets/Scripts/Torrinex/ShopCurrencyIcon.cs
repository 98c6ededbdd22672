/*
 * Draws a Sparks or Embers currency icon as a single textured quad, optionally with a slight idle
 * animation. Each texture is loaded from Resources on first use and cached in a static table
 * shared by all icons. ArtBounds picks the region of the texture that holds the art, and
 * OnPopulateMesh fits that region into the rect at its own aspect ratio. When animated, Update
 * marks the vertices dirty so the mesh is rebuilt with the current time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    // Which artwork a currency icon draws: the trimmed icon, the icon on its base plate, or the second design
    // (the Resources suffixes _icon, _icon_底, _icon_type2, in that order).
    public enum CurrencyIconStyle { Icon, Plate, Alternate }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ShopCurrencyIcon : MaskableGraphic
    {
        /// <summary>
        /// Indexed by currency (0 for embers, 1 for sparks) and then by style; each entry is loaded
        /// once and then reused.
        /// </summary>
        static readonly Texture2D[,] artwork = new Texture2D[2, 3];
        static readonly string[] suffix = { "_icon", "_icon_底", "_icon_type2" };
        public bool sparks;
        public bool animated;
        public CurrencyIconStyle style;
        float nextFrame;

        Rect ArtBounds
        {
            get
            {
                // Only the plain Icon style uses a cropped UV rectangle; the plate and alternate
                // art use the whole texture, giving an aspect of 1.
                if (style != default(CurrencyIconStyle)) return new Rect(0, 0, 1, 1);
                return sparks ? new Rect(0.21929824f, 0.042264752f, 0.5877193f, 0.91945773f) : new Rect(0.114832535f, 0.07575758f, 0.7703349f, 0.8484849f);
            }
        }
        /// <summary>
        /// Width over height of that UV rectangle; for the cropped sparks icon, 0.5877 / 0.9195 is
        /// about 0.64.
        /// </summary>
        public float ArtAspect { get { var r = ArtBounds; return r.width / r.height; } }
        public override Texture mainTexture
        {
            get
            {
                int image = sparks ? 1 : 0, variant = (int)style;
                if (artwork[image, variant] == null) artwork[image, variant] = Resources.Load<Texture2D>("Currency/" + (sparks ? "sparks" : "embers") + suffix[variant]);
                return artwork[image, variant];
            }
        }
        void Update()
        {
            // Rebuilds at most 30 times a second on unscaled time, so the animation keeps running
            // while the game's time scale is zero.
            if (!animated || Time.unscaledTime < nextFrame) return;
            nextFrame = Time.unscaledTime + 1f / 30f;
            SetVerticesDirty();
        }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (mainTexture == null) return;
            var bounds = rectTransform.rect;
            var art = ArtBounds;
            // Fits the art inside the rect without stretching: for a 100 by 40 rect and aspect 1,
            // height is min(40, 100) = 40 and width is 40.
            float height = Mathf.Min(bounds.height, bounds.width / ArtAspect), width = height * ArtAspect;
            float burns = height, beat = Time.unscaledTime;
            // Sparks pulse by ±1.8% and bob by 1.8% of the height at 1.7 rad/s, while embers pulse
            // by ±0.7% and rock by up to 0.018 rad at 1 rad/s.
            float scale = animated ? 1 + Mathf.Sin(beat * (sparks ? 1.7f : 1f)) * (sparks ? 0.018f : 0.007f) : 1;
            float tilt = animated && !sparks ? Mathf.Sin(beat) * 0.018f : 0;
            Vector2 center = (Vector2)bounds.center + new Vector2(0, animated && sparks ? Mathf.Sin(beat * 1.7f) * burns * 0.018f : 0);
            void Corner(float x, float y)
            {
                var local = new Vector2((x - 0.5f) * width, (y - 0.5f) * height) * scale;
                local = new Vector2(local.x * Mathf.Cos(tilt) - local.y * Mathf.Sin(tilt), local.x * Mathf.Sin(tilt) + local.y * Mathf.Cos(tilt));
                // The vertex color is white with only the graphic's alpha, so the color setting
                // fades the icon but never tints it; the UVs map each unit corner into the art
                // rectangle.
                mesh.AddVert(center + local, new Color(1, 1, 1, color.a), new Vector2(art.x + x * art.width, art.y + y * art.height));
            }
            // Corners go bottom-left, top-left, top-right, bottom-right, so triangles 0-1-2 and
            // 2-3-0 together cover the quad.
            Corner(0, 0); Corner(0, 1); Corner(1, 1); Corner(1, 0);
            mesh.AddTriangle(0, 1, 2); mesh.AddTriangle(2, 3, 0);
        }
    }
}
