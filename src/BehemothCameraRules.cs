/*
 * Clamps camera distance and height to fixed ranges, with defaults for non-finite requests. It
 * also migrates saved distances from older revisions, and eases values toward their targets.
 */
using System;
using RoR2;
using RoR2.UI;

namespace NormeRix.Behemoth
{
  // The hull's requested rearward offset: half its length, so the camera stands outside it.
  public static class BehemothCameraRules
  {
    public const float DefaultDistance = 45f;
    public const float DefaultHeight = 20f;
    public const float MaximumDistance = 300f;
    public const float MaximumHeight = 120f;
    public static float Distance(float requested) { return !BehemothSupportRules.Finite(requested) ? DefaultDistance : Math.Max(0, Math.Min(MaximumDistance, requested)); }
    public static float Height(float requested) { return !BehemothSupportRules.Finite(requested) ? DefaultHeight : Math.Max(0, Math.Min(MaximumHeight, requested)); }
    public static float UpgradeLegacyDefault(float requested, int revision)
    {
      // Old defaults reset to 45 by revision: revision 0 resets 130, 110, 80, 55 and 25; revision
      // 1 resets 55 and 25; revision 2 resets only 25; revision 3 and above keep any value,
      // clamped by Distance.
      return (revision >= 1 || Math.Abs(requested - 130f) >= 0.001f && Math.Abs(requested - 110f) >= 0.001f && Math.Abs(requested - 80f) >= 0.001f) && (revision >= 2 || Math.Abs(requested - 55f) >= 0.001f) && (revision >= 3 || Math.Abs(requested - 25f) >= 0.001f) ? Distance(requested) : DefaultDistance;
    }
    /// <summary>
    /// A non-finite length gives 22, otherwise half the length plus 2, e.g. length 40 gives 22.
    /// </summary>
    public static float RearOffset(float length) { return BehemothSupportRules.Finite(length) ? Math.Max(0, length) * 0.5f + 2f : 22f; }
    /// <summary>
    /// Exponential approach with dt capped at 0.1 and the time constant floored at 0.01. A
    /// non-finite current snaps to the target; a bad target, a bad dt or dt &lt;= 0 keeps the
    /// current value.
    /// </summary>
    public static float Ease(float current, float target, float dt, float seconds) { if (!BehemothSupportRules.Finite(current)) return target; if (!(BehemothSupportRules.Finite(target) && BehemothSupportRules.Finite(dt)) || dt <= 0) return current; return target + (current - target) * (float)Math.Exp(-Math.Min(dt, 0.1f) / Math.Max(0.01f, seconds)); }
    /// <summary>
    /// Only these two part names take damage.
    /// </summary>
    public static bool TakesDamage(string part) { return part == "tankbase" || part == "sidearmor"; }
  }
}
