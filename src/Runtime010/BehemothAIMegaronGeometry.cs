/*
 * Builds a closed prism mesh by pushing a ring of points out along the z axis, centered on the
 * origin.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothAIMegaronGeometry
    {
        /// <summary>
        /// Vertex i is ring point i on the back cap at z minus half the length, and vertex count +
        /// i is the same point on the front cap. Six ring points give 12 vertices and 8 cap plus 12
        /// side triangles.
        /// </summary>
        internal static Mesh Build(Vector3[] ring, float length)
        {
            int count = ring.Length;
            Vector3[] vertices = new Vector3[count * 2];
            Color[] colors = new Color[count * 2];
            List<int> triangles = new List<int>();
            for (int i = 0; i < count; i++)
            {
                vertices[i] = ring[i] + Vector3.back * (length * 0.5f);
                vertices[count + i] = ring[i] + Vector3.forward * (length * 0.5f);
                colors[i] = colors[count + i] = Color.white;
            }
            // Each cap is a fan from its first vertex, which covers the face when the ring is
            // convex. The two caps list their vertices in opposite orders so they face away from
            // each other.
            for (int i = 1; i < count - 1; i++)
            {
                triangles.Add(0); triangles.Add(i + 1); triangles.Add(i);
                triangles.Add(count); triangles.Add(count + i); triangles.Add(count + i + 1);
            }
            // Two triangles join each ring edge to its copy on the other cap. The modulo closes
            // the last edge back to point 0.
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                triangles.Add(i); triangles.Add(next); triangles.Add(count + next);
                triangles.Add(i); triangles.Add(count + next); triangles.Add(count + i);
            }
            Mesh mesh = new Mesh { name = "AI Megaron original barrel-section shell", vertices = vertices, colors = colors, triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
