/*
 * Damage scaling and hit tests for an expanding ring-shaped wall swept outward from a center.
 * Contact first filters out faded walls and bodies vertically clear of the wall, then defers to
 * RadialContact. RadialContact compares the body's distance from the center against the ring
 * radius on both the previous and current frames.
 */
using System;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NormeRix.Behemoth {
public static class BehemothMegaBombWallRules {
    public const float DamageCoefficient = 20;
    public const float PlayerScale = 2, TitanScale = 0.5f;
    public static float Damage(float value) {
        // Scales positive finite damage by 20, so 50 becomes 1000, and caps the result at a fixed
        // large limit. Zero, negative or non-finite input deals nothing.
        return !BehemothTitanRules.Finite(value) || value <= 0 ? 0 : (float)Math.Min(3.3230697913918834E+35, value * (double)DamageCoefficient);
    }
    public static bool Contact(float previousRadius, float radius, float previousDistance, float distance, float bodyRadius,
                               float bottom, float top, float wallHeight, float alpha) {
        // An alpha at or below 0.01 means the wall no longer hits. A body entirely below 0, or
        // starting above the wall height, is also missed.
        if (!BehemothTitanRules.Finite(bottom) || !BehemothTitanRules.Finite(top) || !BehemothTitanRules.Finite(wallHeight) ||
            !BehemothTitanRules.Finite(alpha) || alpha <= 0.01f || wallHeight < 0 || top < 0 || bottom > wallHeight) return false;
        return RadialContact(previousRadius, radius, previousDistance, distance, bodyRadius);
    }
    public static bool RadialContact(float previousRadius, float radius, float previousDistance, float distance, float bodyRadius) {
        if (!BehemothTitanRules.Finite(previousRadius) || !BehemothTitanRules.Finite(radius) || !BehemothTitanRules.Finite(previousDistance) ||
            !BehemothTitanRules.Finite(distance) || !BehemothTitanRules.Finite(bodyRadius) || radius < 0 || previousRadius < 0 || bodyRadius < 0) return false;
        // Current footprint containment plus recent radial sweep, so a body whose surface
        // crosses the wall between two frames is also caught.
        float sweptInside = Math.Min(previousDistance - previousRadius, distance - radius);
        // Together these treat the wall as a shell from 93% to 100% of its radius, widened by the
        // body radius. With radius 100 and body radius 1, a body at distance 95 is hit, while one
        // at 80 on both frames is not.
        float sweptOutside = Math.Max(previousDistance - previousRadius * 0.93f, distance - radius * 0.93f);
        return sweptInside <= bodyRadius && sweptOutside >= -bodyRadius;
    }
}
}
