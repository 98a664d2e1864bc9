/*
 * Two canvas graphics draw a radar. One turns a shared mesh, given in rect-relative units, into UI
 * vertices. The other rebuilds a fading, rotating sweep wedge every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothRadarDisc : MaskableGraphic {
        internal BehemothHudMesh Data;
        internal Texture Texture;
        /// <summary>
        /// Falls back to Unity's built-in white texture when none is set, so the vertex color alone
        /// decides how the disc looks.
        /// </summary>
        public override Texture mainTexture => Texture ? Texture : Texture2D.whiteTexture;
        protected override void OnPopulateMesh(VertexHelper helper) {
            helper.Clear();
            if (Data == null) return;
            // Vertex coordinates are fractions of the rect. For example, (0.5, -0.5) in a 200×100
            // rect becomes (100, -50). The uv array must be at least as long as vertices.
            for (var index = 0; index < Data.vertices.Length; index++)
                helper.AddVert(new Vector3(Data.vertices[index].x * rectTransform.rect.width, Data.vertices[index].y * rectTransform.rect.height),
                    color, Data.uv[index]);
            // Reads triangles three indices at a time, so its length must be a multiple of three.
            for (var index = 0; index < Data.triangles.Length; index += 3)
                helper.AddTriangle(Data.triangles[index], Data.triangles[index + 1], Data.triangles[index + 2]);
        }
    }

    public sealed class BehemothRadarSweep : MaskableGraphic {
        /// <summary>
        /// Dirtying the vertices every frame makes OnPopulateMesh run again, so the sweep follows
        /// Time.time.
        /// </summary>
        private void Update() { SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper helper) {
            helper.Clear();
            var radius = rectTransform.rect.width * 0.49f;
            // The heading advances 30 degrees per second. The 30 slices of 2 degrees each form a
            // 60-degree wedge that trails behind it.
            var heading = Time.time * 30f;
            for (var index = 0; index < 30; index++) {
                var start = (heading - index * 2f) * Mathf.Deg2Rad;
                var end = (heading - (index + 1) * 2f) * Mathf.Deg2Rad;
                // Captures the vertex count before adding, so the triangle indexes the three
                // vertices added just below.
                var start2 = helper.currentVertCount;
                // Alpha fades linearly: slice 0 gets 0.13, slice 15 gets 0.065, and slice 29 gets
                // about 0.004.
                var opacity = new Color(0.2f, 0.65f, 1f, 0.13f * (1f - index / 30f));
                helper.AddVert(Vector3.zero, opacity, Vector2.zero);
                // Sin for x and Cos for y put angle 0 straight up, with angles growing clockwise.
                // Subtracting from the heading places the slices behind the leading edge.
                helper.AddVert(new Vector3(Mathf.Sin(start), Mathf.Cos(start)) * radius, opacity, Vector2.zero);
                helper.AddVert(new Vector3(Mathf.Sin(end), Mathf.Cos(end)) * radius, opacity, Vector2.zero);
                helper.AddTriangle(start2, start2 + 1, start2 + 2);
            }
        }
    }
}
