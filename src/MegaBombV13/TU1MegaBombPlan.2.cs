/*
 * Computes the shape of a 27.76-second explosion effect as pure functions of elapsed time: the
 * column, the lower and upper body, the ground ring, the blue dome, rays, pulse rings and eight
 * kinds of particles. Sample clamps a time and turns it into a Frame by reading smoothstep-eased
 * keyframe tables and fade windows. The ring, point and particle helpers call Sample again, often
 * at an earlier birth or cycle-start time, so repeating elements keep the shape they had when they
 * began. Noise hashes slot, cycle and seed, so the same inputs always give the same result, and no
 * state is kept between calls.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.MegaBombV13 {
    public static class TU1MegaBombPlan {
        /// <summary>
        /// Effect length in seconds. Sample clamps time to this value, and every keyframe table
        /// ends with a key at this time.
        /// </summary>
        public const float Duration = 27.757235f;
        public const float LowerRadiusScale = 1.18f;
        public const float LowerHeightScale = 1.12f;
        /// <summary>
        /// Scales time only for the blue dome fields, so the dome plays 1.18 times faster than
        /// everything else.
        /// </summary>
        public const float DomeSpeed = 1.18f;
        public const float WhiteWallHeightScale = 2f;
        public const float BaseSizeScale = 2f;
        public const float ConnectorWidthScale = 1.15f;
        public const int RayCount = 4;
        public const int ParticleKinds = 8;
        public const int PressureDiskCount = 4;
        public const int BlueWaveCount = 10;
        /// <summary>
        /// BodyPulse returns an empty ring for any index outside 0 to BodyPulseCount - 1.
        /// </summary>
        public const int BodyPulseCount = 8;

        /// <summary>
        /// Holds eight entries, the same count as ParticleKinds.
        /// </summary>
        public static readonly int[] Capacities =
            { 3000, 2400, 640, 240, 360, 1000, 192, 288 };

        /// <summary>
        /// Each keyframe table is a flat list of (time, value) pairs with rising times, read by
        /// Curve. Heights is the column height before Sample's plateau blend takes over.
        /// </summary>
        static readonly float[] Heights = { 0, 3, .4f, 10, .8f, 24, 1.5f, 47,
            2.4f, 50, 3.2f, 34, 4, 30, 5, 25, 8, 22, 12, 22, 16, 20, 20, 23,
            24, 16, 26, 6, Duration, 0 };
        static readonly float[] LowerRadii = { 0, 2, .25f, 4, .8f, 6.5f, 1.5f,
            8.5f, 2.7f, 8.8f, 3.5f, 9.5f, 5, 11, 7.5f, 12.5f, 11, 14, 16, 13,
            18, 11, 22, 5, 25, 2, Duration, 0 };
        static readonly float[] LowerHeights = { 0, 3, .5f, 9, .8f, 21, 1.5f,
            46, 2.4f, 48, 3.2f, 32, 4.2f, 23, 5.5f, 18, 7.5f, 15, 11, 13, 16,
            12, 19, 19, 24, 13, Duration, 0 };
        /// <summary>
        /// Midpoint of the upper body over time. Sample subtracts half of UpperHeights from it to
        /// get the upper body's base.
        /// </summary>
        static readonly float[] UpperCentre = { 0, 24, 3.5f, 24, 4.2f, 30, 5,
            38, 7, 52, 9, 67, 12, 77, 14, 82, 16, 87, 18, 94, 21, 109, 24,
            123, Duration, 130 };
        static readonly float[] UpperHeights = { 0, 0, 3.5f, 0, 4.2f, 12, 5,
            30, 7, 64, 9, 92, 12, 110, 14, 105, 16, 94, 17.5f, 76, 19, 48, 21,
            32, 24, 14, Duration, 0 };
        static readonly float[] UpperRadii = { 0, 0, 3.5f, .1f, 4.2f, 2, 5, 6,
            6.5f, 12, 8.5f, 19, 11, 22, 14, 22, 16, 20, 18, 17, 21, 14, 24,
            11, Duration, 0 };

        /// <summary>
        /// Snapshot of every animated size, position and opacity at one clamped time. Most alphas
        /// are products of smoothstep windows scaled by fixed peaks.
        /// </summary>
        public struct Frame {
            public float Time, Height, Width, CoreAlpha;
            public float GroundRadius, GroundHeight, GroundAlpha;
            public float BlueRadius, BlueHeight, BlueAlpha;
            public float HeadY, HeadRadius, HeadAlpha;
            public float CapRadius, CapHeight, CapY, CapAlpha;
            public float RayAlpha, RayAngle, RayLength;
            public float Afterburn, Fade;
            public float LowerRadius, LowerHeight, LowerAlpha;
            public float UpperBaseY, UpperHeight, UpperRadius, UpperAlpha;
            public float Flash;
        }

        public struct Particle {
            public Vector3 Position;
            public float Width, Height, Rotation;
            public Color Color;
        }

        public struct Ring {
            public float Radius, Height, Y, Alpha;
        }

        public static Color RayTint(float alpha) {
            return new Color(1.4f, .065f, .09f, alpha);
        }

        public static Color BodyPulseTint(float alpha) {
            return new Color(.035f, .14f, 1f, alpha);
        }

        public static float Saturate(float x) {
            return Math.Max(0f, Math.Min(1f, x));
        }

        /// <summary>
        /// Smoothstep: 0 at or before a, 1 at or after b, with an S-shaped ramp between. For a=0,
        /// b=2: t=1 gives u=.5 and returns .5, while t=.5 gives u=.25 and returns .15625. Fade
        /// windows throughout are written as Smooth(in) * (1 - Smooth(out)).
        /// </summary>
        public static float Smooth(float a, float b, float t) {
            float u = Saturate((t - a) / (b - a));
            return u * u * (3 - 2 * u);
        }

        /// <summary>
        /// The weight is clamped, so Mix never extrapolates past a or b.
        /// </summary>
        public static float Mix(float a, float b, float u) {
            return a + (b - a) * Saturate(u);
        }

        /// <summary>
        /// Hashes index and seed to a value from 0 to 1, so particle paths repeat exactly without
        /// being stored. unchecked lets the multiplications wrap instead of throwing in a checked
        /// context.
        /// </summary>
        public static float Noise(int i, int seed) {
            unchecked {
                uint x = (uint)(i * 374761393 + seed * 668265263);
                x = (x ^ (x >> 13)) * 1274126177u;
                return (float)(x ^ (x >> 16)) / 4294967296f;
            }
        }

        /// <summary>
        /// Finds the first key time at or after t and eases from the previous key's value to that
        /// key's value with Smooth. Past the last key it returns the last value. Example: in
        /// Heights at t=.2, the keys (0,3) and (.4,10) give Mix(3, 10, .5) = 6.5.
        /// </summary>
        static float Curve(float t, float[] a) {
            for (int i = 2; i < a.Length; i += 2) if (t <= a[i]) return
                Mix(a[i - 1], a[i + 1], Smooth(a[i - 2], a[i], t));
            return a[a.Length - 1];
        }

        /// <summary>
        /// raySeconds is when the rays have fully faded. raySpeed is added to RayAngle per second.
        /// </summary>
        public static Frame Sample(float time, float raySeconds = 5.2f,
                float raySpeed = 34f) {
            // Clamping means times before 0 or after Duration give the first or last frame instead
            // of extrapolating.
            float t = Math.Max(0f, Math.Min(Duration, time));
            // fade stays 1 until 24.2 s and reaches 0 at Duration. The afterburn ramps in over
            // 16.9–18.5 s and dies with fade.
            float fade = 1f - Smooth(24.2f, Duration, t);
            float after = Smooth(16.9f, 18.5f, t) * fade;
            // Over .25–1.4 s the lower body grows from its keyed size to 1.18x its radius and
            // 1.12x its height.
            float start = Smooth(.25f, 1.4f, t);
            float lowR = Curve(t, LowerRadii)
                * Mix(1, LowerRadiusScale, start);
            float lowH = Curve(t, LowerHeights)
                * Mix(1, LowerHeightScale, start);
            // Equals the final LowerHeight, so the upper body stacks directly on the lower body's
            // top.
            float topH = lowH * 2f;
            float centre = Curve(t, UpperCentre)
                - Curve(t, UpperHeights) * .5f + topH;
            // Fully on between 4.4 and 16.4 s. While it is on, Height stops following the Heights
            // table and reaches 7 above the upper body's base.
            float plateau = Smooth(3.6f, 4.4f, t)
                * (1f - Smooth(16.4f, 18.2f, t));
            // The ground ring keeps expanding and accelerating. At t=10 the radius is 6 + 88 + 13
            // = 107.
            float groundR = 6f + 8.8f * t + .13f * t * t;
            float e = t * DomeSpeed;
            // The RayAlpha fade-out window is floored at .2–.3 s, so its start always stays below
            // its end and Smooth never divides by zero; with the default 5.2 the rays fade between
            // 3.7 and 5.2 s. The blue dome reaches full size when e is 3.1, at about 2.63 s.
            return new Frame() {
                Time = t,
                Height = Mix(Curve(t, Heights), centre + 7f, plateau),
                Width = Mix(8, 3, Smooth(3, 19, t)) * ConnectorWidthScale,
                CoreAlpha = Math.Max(plateau * .78f, after * .65f) * fade,
                GroundRadius = groundR,
                GroundHeight = 2f * (.35f + 2.4f * Smooth(0, 16, t)),
                GroundAlpha = Smooth(0f, .2f, t)
                    * (1f - Smooth(17.5f, 23f, t)),
                BlueRadius = Mix(4, 110, Smooth(0f, 3.1f, e)),
                BlueHeight = Mix(3, 78, Smooth(0f, 3.1f, e)),
                BlueAlpha = .24f * Smooth(.1f, .45f, e)
                    * (1f - Smooth(2.7f, 3.7f, e)),
                HeadY = Mix(88, 132, Smooth(16.8f, 24f, t)) + topH,
                HeadRadius = Mix(17, 24, Smooth(16.4f, 21, t)),
                HeadAlpha = Smooth(16.4f, 17.8f, t)
                    * (1f - Smooth(21.5f, 25, t)),
                CapRadius = groundR * (1.02f
                    + .22f * Smooth(15.7f, 17.9f, t)),
                CapHeight = .2f + .5f * Smooth(15.7f, 18f, t),
                CapY = .35f,
                CapAlpha = .35f * Smooth(15.7f, 16.5f, t)
                    * (1f - Smooth(18, 20.5f, t)),
                RayAlpha = .31f * Smooth(0f, .12f, t)
                    * (1f - Smooth(Math.Max(.2f, raySeconds - 1.5f),
                        Math.Max(.3f, raySeconds), t)),
                RayAngle = 32f + t * raySpeed,
                RayLength = Mix(100, 235, Smooth(0f, 2.1f, t)),
                Afterburn = after, Fade = fade,
                LowerRadius = lowR * 2f,
                LowerHeight = lowH * 2f,
                LowerAlpha = Smooth(0f, .12f, t) * fade,
                UpperBaseY = centre, UpperHeight = Curve(t, UpperHeights),
                UpperRadius = Curve(t, UpperRadii),
                UpperAlpha = Smooth(3.5f, 4.35f, t)
                    * (1 - Smooth(16.3f, 18.9f, t)),
                Flash = Smooth(0f, .08f, t)
                    * (1 - Smooth(.28f, .85f, t)),
            };
        }

        /// <summary>
        /// A higher index gives a wider, thicker, higher disk that fades in slightly later. Index 3
        /// sits .705 of LowerHeight above .5, scales the radius by 1.265, and fades in over
        /// 1.86–2.78 s. The wobble term pulses radius and opacity, shifted by .85 rad per index.
        /// </summary>
        public static Ring PressureDisk(int index, float time) {
            var f = Sample(time);
            float wobble = .5f + .5f * (float)Math.Sin(
                time * 5.4f - index * .85f);
            return new Ring {
                Radius = f.LowerRadius * (1.04f + index * .075f)
                    * (.96f + .09f * wobble),
                Height = .38f + index * .08f,
                Y = .5f + f.LowerHeight * (.09f + index * .205f),
                Alpha = (.24f + .4f * wobble)
                    * Smooth(1.5f + index * .12f, 2.3f + index * .16f, time)
                    * (1f - Smooth(17f, 22f, time)) * f.Fade,
            };
        }

        /// <summary>
        /// Each index repeats a wave every 7.2 s, first born at .18 + .72 * index. leadTime is when
        /// the current cycle began, and the base radius comes from that moment's frame, so a
        /// running wave never jumps when the body changes size. Example: index 1 at time 10 gives
        /// birth .9, age0 9.1, cycle 1, age 1.9, leadTime 8.1.
        /// </summary>
        public static Ring BlueWave(int index, float time) {
            float birth = .18f + index * .72f;
            float age0 = time - birth;
            // Before the first birth, the default ring has zero alpha, so nothing shows.
            if (age0 < 0f) return default(Ring);
            float cycle = (float)Math.Floor(age0 / 7.2f);
            float age = age0 - cycle * 7.2f;
            float leadTime = time - age;
            var f = Sample(leadTime);
            float travel = Smooth(0f, 11f, leadTime);
            float alpha = Smooth(0f, .18f, age)
                * (1f - Smooth(4.9f, 7.2f, age))
                * (1f - Smooth(16f, 23f, time));
            // Cycles that begin after 17.8 s are hidden outright, so no new wave starts late in
            // the effect.
            if (leadTime > 17.8f) alpha = 0f;
            return new Ring {
                Radius = 6f + f.LowerRadius * .5f + age
                    * (34f + travel * 22f),
                Height = .14f + .26f * (1f - age / 7.2f),
                Y = .5f + f.LowerHeight * (index % 3) * .1f,
                Alpha = alpha * (.08f + .12f * travel),
            };
        }

        /// <summary>
        /// Returns a radius factor for a height fraction h, which ColumnPoint multiplies by
        /// Frame.Width. Outside the plateau the column is a rippled .7 tube that pinches to 0 over
        /// its top 15%. During the plateau (full between 4.4 and 17.3 s) it becomes a flare: .82
        /// plus up to .18 at the base and up to .55 near the top, closing only over the last 5%.
        /// </summary>
        public static float ColumnRadius(float time, float h) {
            float hh = Saturate(h);
            float r = (.7f + .06f * (float)Math.Sin(hh * 18f - time * 3f))
                * (1f - Smooth(.85f, 1f, hh));
            float plateau = Smooth(3.6f, 4.4f, time)
                * (1f - Smooth(17.3f, 18.1f, time));
            float flared = .82f
                + .18f * (1f - Smooth(.1f, .4f, hh))
                + .55f * Smooth(.55f, .91f, hh);
            r = Mix(r, flared * (1f - Smooth(.95f, 1f, hh)), plateau);
            return Math.Max(0f, r);
        }

        /// <summary>
        /// a is an angle in radians around the vertical axis, and h is a 0–1 fraction of
        /// Frame.Height. The bulge term adds a ±9% twisting ripple that scrolls with time.
        /// </summary>
        public static Vector3 ColumnPoint(Frame f, float h, float a) {
            float r = ColumnRadius(f.Time, h) * f.Width;
            float bulge = 1f + .09f * (float)Math.Sin(a * 7f + h * 25f
                - f.Time * 6f);
            return new Vector3(
                (float)Math.Cos(a) * r * bulge,
                h * f.Height,
                (float)Math.Sin(a) * r * bulge);
        }

        /// <summary>
        /// Indices 0–3 pulse on the lower body and 4–7 on the upper body, each repeating every 3.6
        /// s. ring (wave % 2) delays birth by half that period. phase (wave / 2) delays it by .55 s
        /// and picks a higher band on the body. Example: index 7 is upper, phase 1, ring 1, first
        /// born at 3.6 + 1.8 + .55 = 5.95 s.
        /// </summary>
        public static Ring BodyPulse(int index, float time) {
            if (index < 0 || index >= BodyPulseCount || time < 0f
                    || time >= Duration) return default(Ring);
            bool upper = index >= 4;
            int wave = index % 4;
            int phase = wave / 2;
            int ring = wave % 2;
            float birth = (upper ? 3.6f : 1.5f) + ring * 3.6f * .5f
                + phase * .55f;
            float age0 = time - birth;
            if (age0 < 0f) return default(Ring);
            float cycle = (float)Math.Floor(age0 / 3.6f);
            float age = age0 - cycle * 3.6f;
            float leadTime = time - age;
            // all, taken now, sets the ring's height and the end fade. f, taken at the cycle
            // start, sets where the radius starts, so the ring expands from a fixed origin.
            var all = Sample(time);
            var f = Sample(leadTime);
            float travel = Smooth(1.5f, 12f, leadTime);
            float radius = upper
                ? f.UpperRadius * 1.25f + age * (36f + travel * 15f)
                : f.LowerRadius * 1.4f + age * (32f + travel * 14f);
            float alpha = Smooth(0f, .22f, age)
                * (1f - Smooth(2f, 3.6f, age));
            float gate = upper
                ? Smooth(3.5f, 4.4f, time)
                    * (1f - Smooth(17.5f, 20.5f, time))
                : Smooth(1.5f, 2.5f, time) * (1f - Smooth(19f, 23f, time));
            // Cycles that start after 18.4 s (upper) or 19.5 s (lower) are dropped.
            if (leadTime > (upper ? 18.4f : 19.5f)) gate = 0f;
            return new Ring {
                Radius = radius,
                Height = .38f,
                Y = upper
                    ? all.UpperBaseY + all.UpperHeight * (.14f + phase * .4f)
                    : .6f + all.LowerHeight * (.35f + phase * .45f),
                Alpha = .085f * alpha * gate * all.Fade,
            };
        }

        /// <summary>
        /// Gives a point on the lower or upper body at height fraction h and angle a in radians.
        /// style is the radius profile along h; it is multiplied by the frame's base radius and a
        /// surface ripple of at most ±5.3%.
        /// </summary>
        public static Vector3 BodyPoint(Frame f, float h, float a,
                bool upper) {
            float baseR, wallH, baseY, style;
            if (upper) {
                baseR = f.UpperRadius;
                wallH = f.UpperHeight;
                baseY = f.UpperBaseY;
                // Over 9.5–14.5 s the upper profile morphs from a taper to a round arch.
                float tallCap = Smooth(9.5f, 14.5f, f.Time);
                // h^.55 * (1-h)^1.3 peaks near h = .3 at about .32, so the 3.08 factor brings the
                // taper's peak to about 1.
                float taper = (float)(Math.Pow(Math.Max(0f, h), .55)
                    * Math.Pow(Math.Max(0f, 1f - h), 1.3));
                float arch = (float)(Math.Pow(Math.Max(0d, Math.Sin(Math.PI * h)),
                    .48));
                style = Mix(3.08f * taper, arch, tallCap);
                // initStyle is the profile value at h = .28. entry ramps straight from 0 at the
                // base up to that value and is blended in with weight .3, fading out over h =
                // .18–.34, which softens the bottom of the upper body.
                float initTaper = 3.08f
                    * (float)(Math.Pow(.28, .55) * Math.Pow(.72, 1.3));
                float initArch = (float)Math.Pow(Math.Sin(Math.PI * .28),
                    .48);
                float initStyle = Mix(initTaper, initArch, tallCap);
                float entry = initStyle * Saturate(h / .28f);
                style = Mix(style, entry,
                    .3f * (1f - Smooth(.18f, .34f, h)));
            } else {
                baseR = f.LowerRadius;
                wallH = f.LowerHeight;
                baseY = 0f;
                float bloom = Smooth(3.5f, 6f, f.Time);
                float detail = (.11f - .065f * bloom)
                    * (float)Math.Sin(h * 17f - f.Time * 2.8f)
                    * Smooth(0f, .1f, h);
                // Base width .76, plus a Gaussian bump of .11 centred at h = .3, plus a travelling
                // ripple. The ripple shrinks from .11 to .045 as bloom completes and is kept off
                // the very base.
                float outwardBulge = .76f
                    + .11f * (float)Math.Exp(-Math.Pow((h - .3f) / .3f, 2f))
                    + detail;
                // edgeWeld widens the foot by up to .35 at h = 0 and is gone by h = .16.
                // initialCap closes the top to zero radius starting at h = .82 before bloom and h
                // = .94 after it.
                float edgeWeld = .35f * (1f - Smooth(0f, .16f, h));
                float initialCap = 1f - Smooth(Mix(.82f, .94f, bloom), 1f, h);
                style = (outwardBulge + edgeWeld) * initialCap;
            }
            float surface = .035f * (float)Math.Sin(a * 9f + h * 27f
                - f.Time * 5f)
                + .018f * (float)Math.Sin(a * 17f - h * 49f + f.Time * 7f);
            float radius = baseR * style * (1f + surface);
            return new Vector3((float)Math.Cos(a) * radius, baseY + h * wallH,
                (float)Math.Sin(a) * radius);
        }

        /// <summary>
        /// Both read the same Noise streams as r and s in SparkPath (seed + 82 and seed + 127),
        /// giving a curl time of .65–.9 s and a curl angle of .35–.6 rad that match the slot's
        /// other path values.
        /// </summary>
        public static float SparkCurlSeconds(int slot, int seed = 9137) {
            return .65f + .25f * Noise(slot, seed + 82);
        }

        public static float SparkCurlAngle(int slot, int seed = 9137) {
            return .35f + .25f * Noise(slot, seed + 127);
        }

        /// <summary>
        /// For the first curlSeconds the spark rises at v0 (40–54 per s) while its radius widens
        /// from innerR to outerR and its heading turns by curlAngle. After that it flies on from
        /// the hook's end point with radial speed vr and sideways speed vy, pulled down by a 7.5 *
        /// release² term and floored at height .15. Both branches meet at age = curlSeconds, so the
        /// path never jumps.
        /// </summary>
        public static Vector3 SparkPath(int slot, float age, float birth,
                int cycle = 0, int seed = 9137) {
            float r = Noise(slot, seed + 82), s = Noise(slot, seed + 127);
            float curlSeconds = SparkCurlSeconds(slot, seed);
            float curlAngle = SparkCurlAngle(slot, seed);
            var f = Sample(Math.Max(0f, birth));
            // Keyed by cycle, so each respawn picks a new heading.
            float phi = Noise(slot, cycle + seed + 73) * (float)Math.PI * 2f;
            // Starts at 72% of the lower height and moves toward 70% up the upper body as the
            // upper body is visible at birth.
            float spawnH = Mix(f.LowerHeight * .72f,
                f.UpperBaseY + f.UpperHeight * .7f, f.UpperAlpha * .85f);
            float innerR = f.LowerRadius * (.04f + r * .08f);
            float outerR = innerR + .7f + s * .8f;
            float v0 = 40f + s * 14f;
            float phase = Saturate(age / curlSeconds);
            float hookAngle = phi + curlAngle * Smooth(0f, curlSeconds, age);
            float hookCos = (float)Math.Cos(hookAngle);
            float hookSin = (float)Math.Sin(hookAngle);
            if (age <= curlSeconds) {
                float hookR = Mix(innerR, outerR, phase);
                return new Vector3(hookCos * hookR, spawnH + age * v0,
                    hookSin * hookR);
            }
            float release = age - curlSeconds;
            float vr = 7f + s * 12f, vy = 1.5f + r * 3.5f;
            return new Vector3(
                hookCos * outerR + release * (hookCos * vr - hookSin * vy),
                Math.Max(.15f, spawnH + curlSeconds * v0
                    + release * (9f + r * 7f) - 7.5f * release * release),
                hookSin * outerR + release * (hookSin * vr + hookCos * vy));
        }

        /// <summary>
        /// Computes one particle slot of one kind at a time from scratch. Each slot loops with a
        /// kind-specific lifetime, and r shifts its loop phase so slots do not respawn together.
        /// Example: kind 0 with r = .5 has lifetime 2.15; at time 3, u = 4.075, cycle 1, age 1.925,
        /// birth 1.075, p ≈ .895.
        /// </summary>
        public static Particle SampleParticle(int kind, int slot, float time,
                int seed = 9137) {
            float r = Noise(slot, seed + kind * 37);
            float offsetNoise = Noise(slot, seed + 82);
            float a = Noise(slot, seed + 127);
            float lifetime =
                kind == 0 ? 1.3f + r * 1.7f :
                kind == 1 ? 3.2f + r :
                kind == 2 ? .9f + r * 1.1f :
                kind == 3 ? 3f + r * 3f :
                kind == 4 ? 2.3f + r * 2f :
                kind == 5 ? 1.1f + r * 1.1f :
                kind == 6 ? .5f + r * .4f : 1.2f + r;
            float u = time + r * lifetime,
                cycle = (float)Math.Floor(u / lifetime),
                age = u - cycle * lifetime, birth = time - age,
                p = age / lifetime;
            // Kind 6 keys on 0 instead of the cycle, so it keeps a single heading.
            float n = Noise(slot, (kind == 6 ? 0 : (int)cycle) + seed + kind * 73),
                phi = n * (float)Math.PI * 2;
            // f is the frame now and g the frame at birth. Kinds that read g keep a spawn point
            // that does not drift as the body moves.
            Frame f = Sample(time), g = Sample(Math.Max(0f, birth));
            // Fades in over the first 6% of life and out over the last 30%.
            float alpha = Smooth(0f, .06f, p) * (1f - Smooth(.7f, 1f, p));
            // local gates emission by birth time. The kind-specific lines below replace or scale
            // it; kind 1, for example, bursts over 1.5–4.1 s and then emits a weaker .3 stream
            // from 4 to 20 s.
            float local = Smooth(0f, .25f, birth)
                * (1f - Smooth(22f, 25f, birth));
            if (kind == 1) local = Smooth(1.5f, 1.8f, birth)
                * (1f - Smooth(3f, 4.1f, birth))
                + .3f * Smooth(4f, 7f, birth) * (1f - Smooth(16.5f, 20f, birth));
            if (kind == 3) local *= Smooth(13f, 17f, birth);
            if (kind == 4) local = Smooth(16.2f, 17.2f, birth)
                * (1f - Smooth(18.8f, 20.8f, birth))
                * (1f - Smooth(19.2f, 22.3f, time));
            if (kind == 5) local *= 1f - Smooth(17.5f, 21.5f, birth);
            // Kind 6 does not loop. Each slot is born once within the first .22 s and shows only
            // during its single lifetime.
            if (kind == 6) {
                birth = a * .22f;
                age = time - birth;
                p = Saturate(age / lifetime);
                local = age >= 0f && age < lifetime ? 1f : 0f;
                alpha = Smooth(0f, .08f, p) * (1f - Smooth(.35f, 1f, p));
            }
            // Hides cycles that would have begun before time 0, so nothing appears to have been
            // emitted before the effect started.
            if (birth < 0f || time >= Duration || time < 0f) local = 0f;
            Vector3 point;
            float width, aspect = 1f;
            Color tint;
            if (kind == 0) {
                // Three of every four slots ride the body surface, climbing .4 of its height per
                // life and wrapping back to the bottom past the top. Every fourth slot is debris
                // thrown ballistically from the base.
                if (slot % 4 != 0) {
                    float h0 = (offsetNoise + p * .4f) % 1f;
                    bool uo = f.UpperAlpha > .3f && slot % 3 != 0;
                    point = BodyPoint(f, h0, phi + time * .6f, uo);
                    point.x *= 1.02f; point.z *= 1.02f;
                    // Before 3 s, lower-body points are lifted with the rising column height at
                    // birth.
                    if (!uo && time < 3f) point.y += p * g.Height * .4f;
                } else {
                    float r0 = 2f + age * (9f + offsetNoise * 35f);
                    point = new Vector3(
                        (float)Math.Cos(phi) * r0,
                        Math.Max(.15f, 1f + age * (16f + a * 31f) - 4.9f
                            * age * age),
                        (float)Math.Sin(phi) * r0);
                }
                width = (slot % 11 == 0
                    ? 1.7f + a * 1.8f : .4f + a) * (1f - .4f * p);
                tint = new Color(1f, .9f + offsetNoise * .1f,
                    .65f + offsetNoise * .35f, 1f);
            } else if (kind == 1) {
                point = SparkPath(slot, age, birth, (int)cycle, seed);
                width = (1f + offsetNoise * 1.05f) * (1f - p * .35f);
                aspect = 1f + a * .5f;
                float curl = Smooth(
                    SparkCurlSeconds(slot, seed) + .05f,
                    SparkCurlSeconds(slot, seed) + .65f, age);
                // Slots whose Noise exceeds .66 (about a third) start nearly white and the rest
                // start pink. All of them shift toward near white over the .6 s after the curl
                // ends.
                float cF = Noise(slot, seed + 211) > .66f
                    ? 1f : .08f + offsetNoise * .15f;
                float cG = Noise(slot, seed + 211) > .66f
                    ? .93f : .55f + a * .3f;
                tint = new Color(1f, Mix(cF, 1f, curl), Mix(cG, .95f, curl),
                    1f);
            } else if (kind == 2) {
                bool uo = g.UpperAlpha > .2f && slot % 3 != 0;
                float h0 = offsetNoise * .94f;
                point = BodyPoint(g, h0, phi, uo);
                // Particles born in the first 3.5 s are dust. Their point is replaced by one on
                // the lower body, pulled inward, drifted sideways and lifted at 12–21 per s.
                bool dust = birth < 3.5f;
                if (dust) {
                    point = BodyPoint(g, .12f + offsetNoise * .78f,
                        phi, false);
                    float scatter = (.2f + .65f * (float)Math.Sqrt((double)a))
                        * (1 - .22f * p);
                    point.x *= scatter; point.z *= scatter;
                    point.x += (float)Math.Sin(birth * 3.2f + age * 2 + offsetNoise
                        * .8f) * age;
                    point.z += (float)Math.Cos(birth * 2.7f + age * 1.8f
                        + offsetNoise) * age * .7f;
                    point.y += age * (12f + a * 9f);
                    width = (5.5f + offsetNoise * 5) * (1f
                        + .15f * Smooth(0, .5f, age)) * (1f - .35f * p);
                    aspect = .9f + a * .75f;
                    tint = new Color(1f, .99f, .95f, .32f);
                    if (slot % 8 == 0) tint = new Color(1f, .12f, .5f, .08f);
                } else {
                    float swirl = 1f + age * .08f;
                    point.x *= swirl; point.z *= swirl;
                    point.y += age * (5f + a * 10f);
                    width = (2.2f + offsetNoise * 4.6f) * (1f - .5f * p);
                    aspect = 1.6f + a * 1.8f;
                    tint = new Color(1f, .83f + (1f - p) * .17f,
                        .65f + (1f - p) * .3f, .27f);
                    if (slot % 4 == 0) tint = new Color(1f, .08f, .5f, .25f);
                }
                // Upper-body particles scale by the current UpperAlpha, so they vanish together
                // with the upper body.
                if (uo) tint.a *= f.UpperAlpha;
            } else if (kind == 3) {
                // Wide, faint haze around the upper body, emitted only by births after about 13 s.
                float r0 = (f.UpperRadius + 3f) * (.4f + offsetNoise) + age * 2f;
                point = new Vector3((float)Math.Cos(phi) * r0,
                    8f + offsetNoise * (f.UpperBaseY + f.UpperHeight) + age * 5f,
                    (float)Math.Sin(phi) * r0);
                width = (6f + offsetNoise * 11) * (1f + p * .5f);
                tint = new Color(.38f, .08f, .32f, .1f);
            } else if (kind == 4) {
                float r0 = f.HeadRadius * (.15f + offsetNoise * .85f)
                    * (1f + p * .25f);
                point = new Vector3((float)Math.Cos(phi) * r0,
                    f.HeadY + (a - .5f) * f.HeadRadius * 1.5f + age,
                    (float)Math.Sin(phi) * r0);
                width = (8f + offsetNoise * 14) * (1f + p * .25f);
                // head is 1 before 16.4 s and 0 after 18 s, which moves the tint from near white
                // to pink.
                float head = 1 - Smooth(16.4f, 18, time);
                tint = new Color(1, Mix(.03f, 1, head), Mix(.46f, .95f, head),
                    .35f);
            } else if (kind == 5) {
                // Spray launched outward from the ground ring's radius at birth, following a
                // ballistic arc floored at height .15.
                float r0 = g.GroundRadius + age * (12f + a * 9f);
                point = new Vector3((float)Math.Cos(phi) * r0,
                    Math.Max(.15f, .2f + age * (4f + offsetNoise * 7f)
                        - 2.8f * age * age),
                    (float)Math.Sin(phi) * r0);
                width = (.35f + offsetNoise * 1.2f) * (1f - .5f * p);
                aspect = 1.1f + a;
                tint = new Color(1, 1, .9f, .8f);
            } else if (kind == 6) {
                // Opening burst: radial spread and lift that grow linearly with age.
                float r0 = age * (8f + offsetNoise * 24f);
                point = new Vector3((float)Math.Cos(phi) * r0,
                    1f + age * (3f + a * 14f), (float)Math.Sin(phi) * r0);
                width = (4f + offsetNoise * 7f) * (1f - p * .4f);
                tint = slot % 3 == 0 ? new Color(1, 1, .9f, .7f)
                    : new Color(1, .1f, .48f, .35f);
            } else {
                // Kind 7, and any kind outside 0–6, is body glow. hot slots sit on the upper body
                // after 4 s, and corona slots form a thin column between the lower top and the
                // upper base.
                bool hot = time > 4f && slot % 3 != 0;
                bool corona = f.UpperAlpha > .05f && slot % 6 == 0;
                if (corona) {
                    float r0 = .4f + a * 1.3f;
                    point = new Vector3((float)Math.Cos(phi) * r0,
                        Mix(f.LowerHeight, f.UpperBaseY, offsetNoise),
                        (float)Math.Sin(phi) * r0);
                    width = 7f + offsetNoise * 9f;
                    aspect = 1.5f;
                } else {
                    point = BodyPoint(f, offsetNoise * .94f, phi, hot);
                    point.x *= 1.04f; point.z *= 1.04f;
                    width = hot ? 10f + offsetNoise * 10 : 8f + offsetNoise * 8;
                    aspect = 1.3f;
                }
                // coolFront shifts hot slots' green up and blue down between 3.2 and 5 s, then
                // back between 17 and 19 s. life drains blue from the other slots over 18–23 s.
                float coolFront = Smooth(3.2f, 5, time)
                        * (1 - Smooth(17, 19, time)),
                    h1 = (hot ? .65f + .25f * offsetNoise : .4f) * coolFront,
                    life = hot ? 0 : Smooth(18, 23, time);
                tint = corona ? new Color(1, .05f, .35f, .18f)
                    : new Color(1, .015f + h1 * .75f,
                        (.42f - h1 * .37f) * (1 - life * .88f), .24f);
                // This also applies to corona slots whose hot flag is set.
                if (hot) tint.a *= f.UpperAlpha;
            }
            // Kinds 0 and 1 flicker between .45 and 1 using a cubed sine at 18–34 rad per s that
            // varies per slot.
            float pulse = kind < 2 ? .45f + .55f * (float)Math.Pow(
                .5f + .5f * Math.Sin(time * (18f + offsetNoise * 16f)
                    + slot * 11), 3d) : 1f;
            // The final opacity multiplies the emission gate, the life fade, the flicker and the
            // global end fade.
            tint.a *= local * alpha * pulse * f.Fade;
            return new Particle {
                Position = point, Width = width, Height = width * aspect,
                Rotation = (float)Math.Sin(slot * 7 + time) * 12,
                Color = tint,
            };
        }
    }
}
