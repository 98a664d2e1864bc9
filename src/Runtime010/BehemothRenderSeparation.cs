/*
 * Pushes each mesh vertex outward along its normal so the rendered copy sits a fixed 2.5 cm off
 * the surface in world units. It throws on mismatched arrays, a bad scale or a degenerate normal.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothRenderSeparation
    {
        internal const float GapMeters = 0.025f;
        internal static Vector3[] Vertices(Vector3[] source, Vector3[] normals,
            float worldScale)
        {
            if (source == null || normals == null || source.Length != normals.Length
                || float.IsNaN(worldScale) || float.IsInfinity(worldScale) || worldScale <= 0f)
                throw new ArgumentException("Invalid Behemoth render separation inputs.");
            Vector3[] result = new Vector3[source.Length];
            // The world gap is converted to local units; for example, a world scale of 2 gives
            // 0.0125 per vertex.
            float localGap = GapMeters / worldScale;
            for (int i = 0; i < source.Length; i++)
            {
                if (float.IsNaN(normals[i].sqrMagnitude) || float.IsInfinity(
                        normals[i].sqrMagnitude) || normals[i].sqrMagnitude < 0.00001f)
                    throw new ArgumentException("Invalid Behemoth surface normal.");
                result[i] = source[i] + normals[i].normalized * localGap;
            }
            return result;
        }
    }
}
