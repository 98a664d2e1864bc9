/*
 * Derives blast colours: the brightest finite, non-negative channel becomes red, green and blue
 * are fixed fractions of it, Flame scales those fractions by heat clamped to 0..1, and WhiteWall
 * matches effect names exactly or by prefix.
 */
using System;

namespace NormeRix.Behemoth {
    public static class BehemothTitanBlastRules {
        public static void Tint(float r, float g, float b, bool wave, out float red, out float green, out float blue) {
            // Any NaN or infinite channel zeroes the tint; e.g. (2, 1, 0.5) with wave false gives
            // red 2, green 0.44, blue 0.03.
            red = BehemothTitanRules.Finite(r) && BehemothTitanRules.Finite(g) && BehemothTitanRules.Finite(b) ? Math.Max(0f, Math.Max(r, Math.Max(g, b))) : 0f;
            green = red * (wave ? 0.006f : 0.22f);
            blue = red * (wave ? 0.03f : 0.015f);
        }
        public static void Flame(float r, float g, float b, float heat, out float red, out float green, out float blue) {
            Tint(r, g, b, false, out red, out green, out blue);
            float a = Math.Max(0f, Math.Min(1f, heat));
            green = red * (0.12f + 0.6f * a);
            blue = red * (0.008f + 0.045f * a);
        }
        public static bool WhiteWall(string name) {
            return name == "Continuous_White_Wave" || name == "BLAST_COLLAR" || name == "STREAKS" || name != null && name.StartsWith("Late_Expanding_Cap_", StringComparison.Ordinal);
        }
    }
}
