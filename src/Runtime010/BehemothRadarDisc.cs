/*
 * UI graphic that draws a mesh whose vertices are given as fractions of its rect, and uses a white
 * texture when no texture is set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothRadarDisc : MaskableGraphic
    {
        internal BehemothHudMesh Data;
        internal Texture Texture;
        public override Texture mainTexture { get { return Texture ? Texture : Texture2D.whiteTexture; } }
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper helper)
        {
            helper.Clear(); if (Data == null) return;
            // Each vertex is scaled by the rect size, so 0.5, 0.5 lands at half the width and
            // height; triangles are read in groups of three indices.
            for (int i = 0; i < Data.vertices.Length; i++)
                helper.AddVert(new Vector3(Data.vertices[i].x * rectTransform.rect.width,
                    Data.vertices[i].y * rectTransform.rect.height), color, Data.uv[i]);
            for (int i = 0; i < Data.triangles.Length; i += 3)
                helper.AddTriangle(Data.triangles[i], Data.triangles[i + 1], Data.triangles[i + 2]);
        }
    }
}
