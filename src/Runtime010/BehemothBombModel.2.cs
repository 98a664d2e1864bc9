/*
 * Loads a fixed-layout binary mesh file once, builds one Unity mesh per surface, and instantiates
 * those shared meshes as child renderers. Ensure validates the header, the counts, every index
 * count and triangle index, and the absence of trailing data, and it normalizes vertices so the
 * model is one unit tall. Create calls Ensure, scales the root to the requested height and picks
 * the hull or glow material per surface. Shutdown destroys the cached meshes so that the next
 * Create reloads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothBombModel
    {
        /// <summary>
        /// The cached meshes and the per-surface texture flags share indexes. Both are null until a
        /// load succeeds.
        /// </summary>
        private static Mesh[] meshes;
        private static bool[] textured;

        private static void Ensure()
        {
            if (meshes != null) return;
            var loaded = new List<Mesh>();
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(Path.Combine(BehemothAssets.Root, "behemoth_core.bin"))))
                {
                    // Requires the tag MGCR and version 1, then exactly 1126 points and 8
                    // surfaces. Anything else throws.
                    if (new string(reader.ReadChars(4)) != "MGCR" || reader.ReadInt32() != 1) throw new InvalidDataException("Invalid core mesh header");
                    int points = reader.ReadInt32(), surfaces = reader.ReadInt32();
                    if (points != 1126 || surfaces != 8) throw new InvalidDataException("Unexpected original bomb mesh dimensions");
                    var min = Vector(reader); var max = Vector(reader);
                    var center = (min + max) * .5f; float height = max.y - min.y;
                    if (height <= 0) throw new InvalidDataException("Invalid bomb model height");
                    var vertices = new Vector3[points]; var normals = new Vector3[points]; var uvs = new Vector2[points]; var colors = new Color[points];
                    for (int i = 0; i < points; i++)
                    {
                        // Vertices are centered on the bounds and divided by height, so a model
                        // spanning y 0 to 4 maps to -.5 to .5.
                        vertices[i] = (Vector(reader) - center) / height;
                        normals[i] = Vector(reader);
                        uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        colors[i] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    }
                    textured = new bool[surfaces];
                    for (int s = 0; s < surfaces; s++)
                    {
                        textured[s] = reader.ReadInt32() != 0;
                        int count = reader.ReadInt32();
                        // An index count must be whole triangles and at most 100000, and every
                        // index must address a loaded vertex.
                        if (count < 0 || count % 3 != 0 || count > 100000) throw new InvalidDataException("Invalid bomb surface");
                        var triangles = new int[count];
                        for (int i = 0; i < count; i++) { triangles[i] = reader.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= points) throw new InvalidDataException("Bomb vertex index out of range"); }
                        // All surface meshes share the same vertex, normal, uv and color arrays
                        // and differ only in their triangle lists.
                        var mesh = new Mesh { name = "Original bomb.b3d surface " + s, vertices = vertices, normals = normals, uv = uvs, colors = colors };
                        mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
                        loaded.Add(mesh);
                    }
                    if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing bomb data");
                }
                meshes = loaded.ToArray();
            }
            catch
            {
                // On any failure, partial meshes are destroyed and the exception is rethrown.
                // meshes stays null, so the next call tries the load again.
                foreach (var mesh in loaded) if (mesh) UnityEngine.Object.Destroy(mesh);
                textured = null;
                throw;
            }
        }

        private static Vector3 Vector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        internal static Transform[] Create(Transform root, float height, Material hull, Material glow)
        {
            Ensure();
            var layers = new Transform[meshes.Length];
            // Because the vertices are one unit tall, this scale makes the model height units tall
            // relative to root's parent.
            root.localScale = Vector3.one * height;
            for (int i = 0; i < layers.Length; i++)
            {
                var go = new GameObject("Original bomb layer " + i);
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = textured[i] ? hull : glow;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                layers[i] = go.transform;
            }
            return layers;
        }

        internal static void Shutdown()
        {
            // Any MeshFilter built by an earlier Create shares these meshes, so it loses its mesh
            // once this runs.
            if (meshes != null) foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
            meshes = null; textured = null;
        }
    }
}
