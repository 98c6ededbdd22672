/*
 * Builds the hall's wall of story paintings, and separately holds head measurements for seating
 * hats. HallGallery.Build adds a "Story Bays" child under the hall and runs Create, which lays out
 * four bays, each with a backing box, a textured picture quad, a border mesh and a world-space
 * title canvas. The UI HallPaintingFrame and the 3D border mesh both get their border shapes from
 * HallStoryArt.FrameQuads, turning each rect/UV pair it reports into a two-triangle quad.
 * Materials and meshes made at runtime are kept in a list and destroyed along with the gallery
 * component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>
    /// UI graphic that draws a picture frame border, sampled from the hall art
    /// texture, around its rect.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HallPaintingFrame : MaskableGraphic
    {
        /// <summary>
        /// Border thickness in rect units, passed to FrameQuads as the width of the frame band.
        /// </summary>
        public float thickness = 50f;

        /// <summary>
        /// With legacy generation off, Unity builds this graphic's mesh through the VertexHelper
        /// overload of OnPopulateMesh below.
        /// </summary>
        public HallPaintingFrame() { useLegacyMeshGeneration = false; }
        /// <summary>
        /// Texture 1 is the same sheet that Create uses for the 3D frame material, so the UI frame
        /// and the wall frames sample one texture.
        /// </summary>
        public override Texture mainTexture { get { return HallStoryArt.Texture(1); } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            HallStoryArt.FrameQuads(rectTransform.rect, thickness, (r, uv) =>
            {
                // Base index of the four vertices about to be added, so the triangles point at
                // this quad even after earlier quads have been appended.
                int i = vh.currentVertCount;
                // Corners go bottom-left, top-left, top-right, bottom-right, with matching UV
                // corners, and the two triangles (0,1,2) and (0,2,3) split the quad along its
                // diagonal.
                vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(uv.xMin, uv.yMin));
                vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(uv.xMin, uv.yMax));
                vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(uv.xMax, uv.yMax));
                vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(uv.xMax, uv.yMin));
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i, i + 2, i + 3);
            });
        }
    }

    /// <summary>
    /// Four story paintings on the hall wall. Each bay has a standing backing
    /// board, a picture quad, a border mesh sampled from the shared picture
    /// sheet, and a world-space title plate below it.
    /// </summary>
    public sealed class HallGallery : MonoBehaviour
    {
        public static void Build(Transform hall, Material backing)
        {
            var go = new GameObject("Story Bays");
            go.transform.SetParent(hall, false);
            go.AddComponent<HallGallery>().Create(backing);
        }

        /// <summary>
        /// Runtime-created materials and meshes, which destroying the GameObjects does not free;
        /// OnDestroy releases them.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        /// A picture material showing the given texture at the given UV window.
        private Material PictureMaterial(string name, Texture texture, Rect uv)
        {
            // The UV window maps to offset and scale. For example, Rect(0,0,1,1) gives offset
            // (0,0) and scale (1,1), showing the whole texture.
            var m = new Material(Resources.Load<Shader>("Hall Picture")) { name = name, mainTexture = texture };
            m.mainTextureOffset = uv.position;
            m.mainTextureScale = uv.size;
            owned.Add(m);
            return m;
        }

        private void Create(Material backing)
        {
            // One full-sheet material is shared by all four border meshes, which pick their part
            // of the sheet through their own UVs.
            var picture = PictureMaterial("Hall Picture Sheet", HallStoryArt.Texture(1),
                new Rect(0f, 0f, 1f, 1f));

            const float canvasW = 4.7f;
            const float canvasH = 2.8658535f;
            const float border = 0.24f;
            for (int i = 0; i < 4; i++)
            {
                var bay = new GameObject("Tapestry " + (i + 1));
                bay.transform.SetParent(transform, false);
                bay.transform.localPosition = HallStoryArt.Position(i);
                bay.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                // The backing box sits at z 0.07, behind the picture at z 0 and the frame at
                // -0.015. It is 4.7 + 2·0.24 = 5.18 wide and about 3.35 high, so it shows the
                // border width past the canvas on each side.
                ShapeKit.Box("Standing Frame", bay.transform, new Vector3(0f, 0f, 0.07f),
                             new Vector3(canvasW + 2f * border, canvasH + 2f * border, 0.12f), backing, false);

                // Per-bay material named after the bay's title, showing texture i cropped to
                // CanvasUV.
                var canvas = PictureMaterial(HallStoryArt.Titles[i],
                    HallStoryArt.Texture(i), HallStoryArt.CanvasUV);
                var faceGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                faceGo.name = "Picture Field";
                faceGo.transform.SetParent(bay.transform, false);
                // CreatePrimitive adds a collider, and removing it leaves the picture with no
                // physics presence.
                Destroy(faceGo.GetComponent<Collider>());
                // The quad primitive is one unit square, so this scale sets the picture size
                // directly.
                faceGo.transform.localScale = new Vector3(canvasW, canvasH, 1f);
                var faceRend = faceGo.GetComponent<MeshRenderer>();
                faceRend.sharedMaterial = canvas;
                faceRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                faceRend.receiveShadows = false;

                // Border quads around the canvas, slightly in front of it.
                var vertices = new List<Vector3>();
                var uvs = new List<Vector2>();
                var triangles = new List<int>();
                // The outer rect is centred on the bay origin and spans the canvas plus one border
                // on each side, from x = -2.59 to 2.59, the same outline as the backing board.
                HallStoryArt.FrameQuads(new Rect(-canvasW / 2f - border, -canvasH / 2f - border,
                    canvasW + 2f * border, canvasH + 2f * border), border, (r, tex) =>
                {
                    int v = vertices.Count;
                    // All frame vertices use z = -0.015, so the frame sits off the picture plane
                    // instead of sharing its depth.
                    vertices.AddRange(new[]
                    {
                        new Vector3(r.xMin, r.yMin, -0.015f), new Vector3(r.xMin, r.yMax, -0.015f),
                        new Vector3(r.xMax, r.yMax, -0.015f), new Vector3(r.xMax, r.yMin, -0.015f)
                    });
                    uvs.AddRange(new[]
                    {
                        new Vector2(tex.xMin, tex.yMin), new Vector2(tex.xMin, tex.yMax),
                        new Vector2(tex.xMax, tex.yMax), new Vector2(tex.xMax, tex.yMin)
                    });
                    // Same vertex order and winding as HallPaintingFrame.
                    triangles.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
                });
                var frameMesh = new Mesh { name = "Painted Frame Mesh " + (i + 1) };
                frameMesh.SetVertices(vertices);
                frameMesh.SetUVs(0, uvs);
                frameMesh.SetTriangles(triangles, 0);
                // Bounds are needed for culling and normals for lit shading, because the mesh is
                // built from raw arrays.
                frameMesh.RecalculateBounds();
                frameMesh.RecalculateNormals();
                owned.Add(frameMesh);
                var frameGo = new GameObject("Painted Frame");
                frameGo.transform.SetParent(bay.transform, false);
                frameGo.AddComponent<MeshFilter>().sharedMesh = frameMesh;
                var frameRend = frameGo.AddComponent<MeshRenderer>();
                frameRend.sharedMaterial = picture;
                frameRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                frameRend.receiveShadows = false;

                // Title plate below the frame.
                var plate = new GameObject("Title Plate", typeof(RectTransform), typeof(Canvas));
                plate.transform.SetParent(bay.transform, false);
                // The plate centre sits about 1.43 + 0.24 + 0.38 ≈ 2.05 below the bay centre and
                // slightly in front of the frame.
                plate.transform.localPosition = new Vector3(0f, -canvasH / 2f - border - 0.38f, -0.04f);
                // At scale 0.008, the 620×76 canvas becomes about 4.96×0.61 world units.
                plate.transform.localScale = Vector3.one * 0.008f;
                plate.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                ((RectTransform)plate.transform).sizeDelta = new Vector2(620f, 76f);
                var labelGo = new GameObject("Title", typeof(RectTransform), typeof(Text));
                labelGo.transform.SetParent(plate.transform, false);
                var labelRect = (RectTransform)labelGo.transform;
                // Stretched anchors with zero offsets make the text fill the whole plate.
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
                var label = labelGo.GetComponent<Text>();
                label.font = Resources.Load<Font>("Fonts/Title");
                label.fontSize = 38;
                label.color = new Color(0.95f, 0.86f, 0.67f);
                label.alignment = TextAnchor.MiddleCenter;
                label.text = HallStoryArt.Titles[i];
                // The label ignores UI raycasts.
                label.raycastTarget = false;
            }
        }

        private void OnDestroy()
        {
            // Entries that are already destroyed compare equal to null and are skipped.
            foreach (var o in owned) if (o != null) Destroy(o);
        }
    }

    /// <summary>Shared head measurements for seating a hat on a character.</summary>
    public static class HatFit
    {
        public const float SeatingY = 1.54f;
        public const float HeadTop = 1.68f;
        public const float EyeTop = 1.4475f;

        // Oval centre and full extents.
        public static readonly Vector3 HeadCenter = new Vector3(0f, 1.36f, 0f);
        /// <summary>
        /// Full extents of the head oval: width, height and depth.
        /// </summary>
        public static readonly Vector3 HeadSize = new Vector3(0.65f, 0.64f, 0.57f);

        // Half-extents (X, Z) of the head's horizontal slice at height y, treating
        // the head as an ellipsoid: zero outside its vertical range.
        public static Vector2 HeadSection(float y)
        {
            // u is the height relative to the centre, in half-heights. For example, y = 1.36 gives
            // u = 0 and returns (0.325, 0.285). y = 1.54 gives u ≈ 0.5625, root ≈ 0.827 and about
            // (0.269, 0.236). y = 1.68, which is HeadTop, gives u = 1 and zero.
            float u = (y - HeadCenter.y) / (HeadSize.y * 0.5f);
            // Clamping at zero keeps the square root defined when y is outside the head, so those
            // heights return a zero section.
            float root = Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
            return new Vector2(HeadSize.x, HeadSize.z) * (0.5f * root);
        }

    }
}
