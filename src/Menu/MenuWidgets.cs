using System;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>A turning three-quarter ring: the menu's "working" mark.</summary>
    public sealed class ShopLoadingSpinner : MaskableGraphic
    {
        public float degreesPerSecond = 300f;

        public ShopLoadingSpinner() => useLegacyMeshGeneration = false;

        void Update() => rectTransform.localRotation = Quaternion.Euler(0f, 0f, -Time.unscaledTime * degreesPerSecond);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            const int Segments = 24;
            Rect r = rectTransform.rect;
            float outer = Mathf.Min(r.width, r.height) * .5f, inner = outer * .68f;
            for (int i = 0; i <= Segments; i++)
            {
                float angle = Mathf.Deg2Rad * 270f * i / Segments;
                var direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle));
                var faded = new Color(color.r, color.g, color.b, color.a * (.25f + .75f * i / Segments));
                vh.AddVert(r.center + (Vector2)(direction * inner), faded, Vector2.zero);
                vh.AddVert(r.center + (Vector2)(direction * outer), faded, Vector2.zero);
                if (i == 0) continue;
                int v = (i - 1) * 2;
                vh.AddTriangle(v, v + 1, v + 3);
                vh.AddTriangle(v, v + 3, v + 2);
            }
        }
    }

    /// <summary>The ember mark: a flame-shaped lozenge with a lit core, tinted by its colour.</summary>
    public sealed class EmberSigil : MaskableGraphic
    {
        public EmberSigil() => useLegacyMeshGeneration = false;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            Vector2 c = r.center;
            float w = r.width * .5f, h = r.height * .5f;
            var core = Color.Lerp(color, Color.white, .35f);
            // The outer flame: a tall point above, a rounder belly below.
            vh.AddVert(c, core, Vector2.zero);
            Vector2[] rim =
            {
                new Vector2(0f, h), new Vector2(w * .55f, h * .2f), new Vector2(w, -h * .25f), new Vector2(w * .6f, -h * .8f),
                new Vector2(0f, -h), new Vector2(-w * .6f, -h * .8f), new Vector2(-w, -h * .25f), new Vector2(-w * .55f, h * .2f),
            };
            foreach (var point in rim) vh.AddVert(c + point, color, Vector2.zero);
            for (int i = 0; i < rim.Length; i++) vh.AddTriangle(0, 1 + i, 1 + (i + 1) % rim.Length);
        }
    }

    /// <summary>Counts down to the end of a shop offer, and says so once when it ends.</summary>
    public sealed class ShopOfferCountdown : MonoBehaviour
    {
        public Text label;
        public Image backing;
        public Func<DateTimeOffset> Now = () => DateTimeOffset.UtcNow;
        public DateTimeOffset EndsAt;
        public Action Expired;
        bool ended;

        void Update()
        {
            if (ended) return;
            TimeSpan left = EndsAt - Now();
            if (left <= TimeSpan.Zero)
            {
                ended = true;
                if (label != null) label.text = "Offer ended";
                Expired?.Invoke();
                return;
            }
            if (label != null)
                label.text = "Ends in " + (left.TotalDays >= 1 ? (int)left.TotalDays + "d " + left.Hours + "h"
                    : left.TotalHours >= 1 ? (int)left.TotalHours + "h " + left.Minutes + "m" : left.Minutes + "m " + left.Seconds + "s");
            if (backing != null && left.TotalHours < 1)
            {
                var tint = backing.color;
                backing.color = new Color(tint.r, tint.g, tint.b, .18f + .12f * Mathf.PingPong(Time.unscaledTime, 1f));
            }
        }
    }

    /// <summary>The "new in the shop" glow on the Home row: a soft wash, and a rim while the row is focused.</summary>
    public sealed class ShopNewFlair : MonoBehaviour
    {
        public Image wash, rim;
        public bool Focused;

        void Update()
        {
            if (wash != null)
            {
                var tint = wash.color;
                wash.color = new Color(tint.r, tint.g, tint.b, .10f + .08f * Mathf.PingPong(Time.unscaledTime * .8f, 1f));
            }
            if (rim != null) rim.enabled = Focused;
        }
    }
}
