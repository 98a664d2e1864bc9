/*
 * Stateless numeric helpers for the behemoth: range tests for a sphere and a flat radar disc, a
 * seeded hash that varies lightning, easing and flare curves for bolts, terrain and tread plane
 * fitting, map zoom and radar projection, round timing and an engine audio mix. StormReach and
 * EngineGains build on Smooth, and TreadSupport runs TreadPlane first and falls back to
 * TreadClearance. The finiteness checks all go through Finite.
 */
using System;

namespace NormeRix.Behemoth
{
    public static class BehemothRules
    {
        /// <summary>
        /// Compares squared distance with squared radius, so no square root is taken; radius 0
        /// accepts only the exact centre and a negative radius rejects everything. Offsets (3, 4,
        /// 0) with radius 5 give 25 &lt;= 25, so the point is inside.
        /// </summary>
        public static bool InSphere(float dx, float dy, float dz, float radius) =>
            radius >= 0 && dx * dx + dy * dy + dz * dz <= radius * radius;
        /// <summary>
        /// Ignores height, and unlike InSphere a zero radius rejects every point.
        /// </summary>
        public static bool InRadar(float dx, float dz, float radius) =>
            radius > 0 && dx * dx + dz * dz <= radius * radius;
        /// <summary>
        /// The same seed and index always give the same value in [0, 1], so a bolt's shape repeats
        /// for its seed.
        /// </summary>
        public static float LightningHash(uint seed, int index)
        {
            // The constant is cast through unchecked because it is larger than int.MaxValue; the
            // scaled index is then folded into the seed by XOR.
            uint k = seed ^ (uint)(index * unchecked((int)0x9E3779B9));
            // Alternating xor-shift and multiply rounds spread each input bit across the whole
            // word.
            k ^= k >> 16; k *= 0x7FEB352Du; k ^= k >> 15; k *= 0x846CA68Bu; k ^= k >> 16;
            // Keeps the low 24 bits, which a float holds exactly, and divides by 2^24 - 1, so 0
            // maps to 0 and 0xFFFFFF maps to exactly 1.
            return (k & 0xFFFFFFu) / 16777215f;
        }
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Eased fraction of the bolt that has been drawn; a non-positive duration gives full reach
        /// at once. Elapsed 0.325 of 0.65 gives t 0.5 and Smooth returns 0.5.
        /// </summary>
        public static float StormReach(float elapsed, float duration) =>
            duration > 0 ? Smooth(elapsed / duration) : 1f;
        /// <summary>
        /// Sine hump over t clamped to [0, 1], zero at both ends and peaking at 0.5, with amplitude
        /// 18% of the distance capped at maximum. Distance 30 with maximum 8 peaks at 5.4, and
        /// distance 100 caps at 8.
        /// </summary>
        public static float StormFlare(float t, float distance, float maximum) =>
            (float)Math.Sin(Math.Max(0f, Math.Min(1f, t)) * Math.PI)
            * Math.Min(maximum, Math.Max(0f, distance) * 0.18f);
        /// <summary>
        /// Needs at least four height samples paired one to one with normals, every value finite,
        /// every normal at or above minimumNormal, and highest minus lowest height within
        /// maximumSpread.
        /// </summary>
        public static bool SupportedFootprint(float[] heights, float[] normals, float minimumNormal, float maximumSpread)
        {
            if (heights == null || normals == null || heights.Length < 4 || heights.Length != normals.Length) return false;
            float low = Single.PositiveInfinity, high = Single.NegativeInfinity;
            for (int i = 0; i < heights.Length; i++)
            {
                if (!Finite(heights[i]) || !Finite(normals[i]) || normals[i] < minimumNormal) return false;
                low = Math.Min(low, heights[i]); high = Math.Max(high, heights[i]);
            }
            // Heights 1.0, 1.2, 0.9 and 1.1 give a spread of 0.3.
            return high - low <= maximumSpread;
        }
        /// <summary>
        /// Maps u and v in [0, 1] to a square centred on (centerX, centerZ); 0.5 is the centre and
        /// 0 or 1 the edges. With u 0.75, halfExtent 100 and centre 0, x is 50.
        /// </summary>
        public static void MapPoint(float u, float v, float centerX, float centerZ, float halfExtent, out float x, out float z)
        {
            x = centerX + (u - 0.5f) * halfExtent * 2;
            z = centerZ + (v - 0.5f) * halfExtent * 2;
        }
        /// <summary>
        /// Builds (-slope across width, 1, -slope along length) from the four corner heights and
        /// normalises it. Right corners 1 higher with width 2 give x -0.5, so the normal is about
        /// (-0.447, 0.894, 0).
        /// </summary>
        public static void TerrainNormal(float frontLeft, float frontRight, float rearLeft, float rearRight,
            float width, float length, out float x, out float y, out float z)
        {
            if (width <= 0 || length <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            x = -(frontRight + rearRight - frontLeft - rearLeft) / (2 * width);
            y = 1;
            z = -(frontLeft + frontRight - rearLeft - rearRight) / (2 * length);
            // y is 1 before normalising, so the magnitude is at least 1 and never zero.
            float m = (float)Math.Sqrt(x * x + y * y + z * z);
            x /= m; y /= m; z /= m;
        }
        /// <summary>
        /// Rotates the offset by the heading and scales it so range lands on pixelRadius. At
        /// heading 0, dx 50 with range 100 and pixelRadius 64 gives x 32.
        /// </summary>
        public static void RadarPoint(float dx, float dz, float headingDegrees, float range, float pixelRadius, out float x, out float y)
        {
            if (range <= 0 || pixelRadius <= 0) throw new ArgumentOutOfRangeException(nameof(range));
            double forward = headingDegrees * Math.PI / 180.0;
            x = (float)((dx * Math.Cos(forward) - dz * Math.Sin(forward)) * pixelRadius / range);
            y = (float)((dx * Math.Sin(forward) + dz * Math.Cos(forward)) * pixelRadius / range);
        }
        /// <summary>
        /// Least-squares plane y = height + slopeX * x + slopeZ * z over samples whose y is finite;
        /// other samples are skipped in both passes.
        /// </summary>
        public static bool TreadPlane(float[] xs, float[] ys, float[] zs, out float height, out float slopeX, out float slopeZ)
        {
            // Outputs are zeroed first so every failure returns a flat plane.
            slopeX = slopeZ = height = 0f;
            if (xs == null || ys == null || zs == null || xs.Length != ys.Length || xs.Length != zs.Length) return false;
            int count = 0, left = 0, right = 0; double sx = 0, sy = 0, sz = 0;
            for (int i = 0; i < ys.Length; i++)
            {
                if (!Finite(ys[i])) continue;
                count++; sx += xs[i]; sy += ys[i]; sz += zs[i];
                // x exactly 0 counts as right; at least two samples on each side keep the fit
                // spanning both treads.
                if (xs[i] < 0) left++; else right++;
            }
            if (count < 4 || left < 2 || right < 2) return false;
            // Sums are centred on the mean so the slope solve works on small offsets.
            sx /= count; sy /= count; sz /= count;
            double xx = 0, zz = 0, xz = 0, xy = 0, zy = 0;
            for (int i = 0; i < ys.Length; i++)
            {
                if (!Finite(ys[i])) continue;
                double dx = xs[i] - sx, dz = zs[i] - sz, dy = ys[i] - sy;
                xx += dx * dx; zz += dz * dz; xz += dx * dz; xy += dx * dy; zy += dz * dy;
            }
            // Determinant of the 2x2 normal equations; below 1e-4 the samples are nearly collinear
            // in x-z and there is no unique slope.
            double determinant = xx * zz - xz * xz;
            if (determinant < 1e-4) return false;
            slopeX = (float)((xy * zz - zy * xz) / determinant);
            slopeZ = (float)((zy * xx - xy * xz) / determinant);
            // Moves the intercept from the centroid to x = z = 0.
            height = (float)(sy - slopeX * sx - slopeZ * sz);
            return Finite(height) && Finite(slopeX) && Finite(slopeZ);
        }
        /// <summary>
        /// Each scroll unit scales the half extent by e^0.12, about 1.127, within the bounds, and
        /// dx, dz shift the centre so the point under (u, v) stays put. With u 1, half 100 and next
        /// 90, dx is 10 and the edge stays at 10 + 90 = 100.
        /// </summary>
        public static void ZoomMap(float u, float v, float half, float scroll, float minimum, float maximum,
            out float next, out float dx, out float dz)
        {
            // If the bounds are swapped, minimum drops to maximum so the clamp below stays within
            // them.
            minimum = Math.Min(minimum, maximum);
            next = Math.Max(minimum, Math.Min(maximum, half * (float)Math.Exp(scroll * 0.12f)));
            dx = (u * 2f - 1f) * (half - next);
            dz = (v * 2f - 1f) * (half - next);
        }
        /// <summary>
        /// Zero-based round fired becomes due once elapsed reaches fired * spacing; the 0.0001
        /// slack catches exact boundaries and negative spacing counts as zero. With spacing 0.25,
        /// round 2 is due at 0.5, and fired equal to count means none remain.
        /// </summary>
        public static bool RoundDue(float elapsed, int fired, int count, float spacing) =>
            fired >= 0 && fired < count && elapsed + 0.0001f >= fired * Math.Max(0f, spacing);

        /// <summary>
        /// Searches every triple of finite samples for the lowest plane within maximumSlope that no
        /// sample sits more than 0.002 above, then falls back to the clamped least-squares slope
        /// lifted by TreadClearance.
        /// </summary>
        public static bool TreadSupport(float[] xs, float[] ys, float[] zs, float maximumSlope,
            out float height, out float slopeX, out float slopeZ)
        {
            slopeX = slopeZ = height = 0f;
            if (!TreadPlane(xs, ys, zs, out float desiredHeight, out float desiredX, out float desiredZ))
            { slopeX = slopeZ = 0f; return false; }
            float lowestZ = Single.PositiveInfinity, highestZ = Single.NegativeInfinity;
            for (int i = 0; i < ys.Length; i++) if (Finite(ys[i]))
            { lowestZ = Math.Min(lowestZ, zs[i]); highestZ = Math.Max(highestZ, zs[i]); }
            // Fails when every finite sample lies beyond z 0.5 or all below -0.5.
            if (lowestZ > 0.5f || highestZ < -0.5f) { slopeX = slopeZ = 0f; return false; }

            float bestHeight = Single.PositiveInfinity;
            for (int center = 0; center < ys.Length - 2; center++) if (Finite(ys[center]))
            for (int second = center + 1; second < ys.Length - 1; second++) if (Finite(ys[second]))
            for (int third = second + 1; third < ys.Length; third++) if (Finite(ys[third]))
            {
                float x1 = xs[second] - xs[center], z1 = zs[second] - zs[center];
                float x2 = xs[third] - xs[center], z2 = zs[third] - zs[center];
                float determinant = x1 * z2 - x2 * z1;
                if (Math.Abs(determinant) < 1e-4f) continue;
                float triSlopeX = ((ys[second] - ys[center]) * z2 - (ys[third] - ys[center]) * z1) / determinant;
                float triSlopeZ = (x1 * (ys[third] - ys[center]) - x2 * (ys[second] - ys[center])) / determinant;
                // Squared slope against the squared limit, with a small tolerance.
                if (triSlopeX * triSlopeX + triSlopeZ * triSlopeZ > maximumSlope * maximumSlope + 1e-4f) continue;
                float triHeight = ys[center] - triSlopeX * xs[center] - triSlopeZ * zs[center];
                // A plane no lower than the best so far is skipped before the coverage scan, so
                // the lowest valid plane wins.
                if (triHeight >= bestHeight) continue;
                bool covered = true;
                for (int i = 0; i < ys.Length; i++) if (Finite(ys[i])
                    && triHeight + triSlopeX * xs[i] + triSlopeZ * zs[i] < ys[i] - 0.002f)
                { covered = false; break; }
                if (!covered) continue;
                bestHeight = triHeight;
                slopeX = triSlopeX; slopeZ = triSlopeZ;
            }
            // bestHeight is still infinite when no triple qualified.
            if (Finite(bestHeight)) { height = bestHeight; return true; }

            // Shrinks the slope to maximumSlope but keeps its direction: (0.3, 0.4) has length
            // 0.5, so with limit 0.25 it becomes (0.15, 0.2).
            float desiredLength = (float)Math.Sqrt(desiredX * desiredX + desiredZ * desiredZ);
            float ratio = desiredLength > maximumSlope ? maximumSlope / desiredLength : 1f;
            slopeX = desiredX * ratio;
            slopeZ = desiredZ * ratio;
            height = TreadClearance(xs, ys, zs, slopeX, slopeZ, desiredHeight);
            return Finite(height);
        }

        /// <summary>
        /// Lowest intercept at which a plane with the given slopes clears every finite sample; with
        /// slopes 0 and heights 1.0 and 1.3 it is 1.3. Without finite samples the fallback is
        /// returned.
        /// </summary>
        public static float TreadClearance(float[] xs, float[] ys, float[] zs, float slopeX, float slopeZ, float fallback)
        {
            float required = Single.NegativeInfinity;
            for (int i = 0; i < ys.Length; i++) if (Finite(ys[i]))
                required = Math.Max(required, ys[i] - slopeX * xs[i] - slopeZ * zs[i]);
            return Finite(required) ? required : fallback;
        }
        /// <summary>
        /// Clamps, then applies 3t^2 - 2t^3: 0, 0.5 and 1 map to themselves, with zero slope at
        /// both ends.
        /// </summary>
        public static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Warmup 1 and speedBlend 0 give tone 0.35, churn 0.65 and drive 0; at speedBlend 1 they
        /// are 0, 0.2275 and 1.
        /// </summary>
        public static void EngineGains(float warmup, float speedBlend, out float tone, out float churn, out float drive)
        {
            float spool = Smooth(warmup), go = Smooth(speedBlend);
            tone = (1f - 0.65f * spool) * (1f - go);
            churn = 0.65f * spool * (1f - 0.65f * go);
            drive = go;
        }
    }
}
