/*
 * Guarded numeric helpers for support effects: double-precision sphere tests, speed and cooldown
 * multipliers from hundredths of a percent, a distance audio gain, a linear fade step and pickup
 * bounds for a rotated footprint. Inside, SphereAudioGain and Fade turn non-finite input into
 * false, 0 or a snapped value.
 */
using System;

namespace NormeRix.Behemoth
{
    public static class BehemothSupportRules
    {
        public static bool Inside(float x, float y, float z, float tx, float ty, float tz, float radius)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(tx) || !Finite(ty) || !Finite(tz)
                || !Finite(radius) || radius <= 0f) return false;
            // Doubles keep the squared terms from overflowing for large coordinates.
            double dx = (double)tx - x, dy = (double)ty - y, dz = (double)tz - z;
            return dx * dx + dy * dy + dz * dz <= (double)radius * radius;
        }
        /// <summary>
        /// 10000 is 100%: 2500 gives 0.75, negatives count as 0, and the 0.01 floor stops speed
        /// reaching zero.
        /// </summary>
        public static float SpeedMultiplier(int hundredthsPercent) =>
            Math.Max(0.01f, 1f - Math.Max(0, hundredthsPercent) / 10000f);
        /// <summary>
        /// 2500 gives 1.25, with no upper limit.
        /// </summary>
        public static float CooldownMultiplier(int hundredthsPercent) =>
            1f + Math.Max(0, hundredthsPercent) / 10000f;
        /// <summary>
        /// Full gain inside the radius, falling linearly to 0 over beyondRange; radius 10,
        /// beyondRange 5 and distance 12.5 give 0.5.
        /// </summary>
        public static float SphereAudioGain(float distance, float radius, float beyondRange)
        {
            if (!Finite(distance) || !Finite(radius) || !Finite(beyondRange) || beyondRange <= 0f) return 0f;
            float outside = Math.Max(0f, distance - Math.Max(0f, radius));
            return Math.Max(0f, Math.Min(1f, 1f - outside / beyondRange));
        }
        public static float Fade(float current, bool enabled, float dt, float seconds)
        {
            // Invalid input snaps straight to the target value.
            if (!Finite(current) || !Finite(dt) || !Finite(seconds) || seconds <= 0f) return enabled ? 1f : 0f;
            // A full fade takes seconds; with seconds 0.5 and dt 0.1 each step is 0.2.
            float delta = Math.Max(0f, dt) / seconds;
            return enabled ? Math.Min(1f, current + delta) : Math.Max(0f, current - delta);
        }
        /// <summary>
        /// Half-extents of the yaw-rotated footprint on x and z; yaw 90 swaps width and length, and
        /// y grows from 1.2 with pitch and roll tilt.
        /// </summary>
        public static void PickupExtents(float width, float length, float yaw, float pitch,
            float roll, out float x, out float y, out float z)
        {
            double cy = yaw * Math.PI / 180.0;
            double cp = pitch * Math.PI / 180.0;
            double cr = roll * Math.PI / 180.0;
            x = (float)(Math.Abs(Math.Cos(cy)) * width * .5 + Math.Abs(Math.Sin(cy)) * length * .5);
            z = (float)(Math.Abs(Math.Sin(cy)) * width * .5 + Math.Abs(Math.Cos(cy)) * length * .5);
            y = 1.2f + (float)(Math.Abs(Math.Sin(cp)) * length * .5 + Math.Abs(Math.Sin(cr)) * width * .5);
        }
        public static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }
}
