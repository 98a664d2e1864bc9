/*
 * Maps each ally kind to fixed stats (health, damage, armor, burst size, reload, shot gap,
 * placement range, sound cue names), and scales health and damage linearly with level. Every chain
 * of kind checks ends in a fallback value that any kind not named earlier receives. Non-finite
 * inputs are replaced rather than propagated: a level becomes at least 1, and other values at
 * least 0.
 */
using System;

namespace NormeRix.Behemoth
{
  // Pure arithmetic. The drop zone carries no weapon gain.
  public static class BehemothAllyBalance
  {
    public const int ZoneTankLimit = 6;
    /// <summary>
    /// A non-finite level counts as 1, and levels below 1 clamp to 1, so level scaling never lowers
    /// a stat below its base.
    /// </summary>
    public static float Level(float level) { return float.IsNaN(level) || float.IsInfinity(level) ? 1f : Math.Max(1f, level); }
    public static float BaseHealth(BehemothAllyKind k)
    {
      // Medium and Turret are not named here, so they take the final 1500.
      return k == BehemothAllyKind.Skirmisher ? 500f : k == BehemothAllyKind.Artillery ? 1750f : k == BehemothAllyKind.Heavy ? 3500f : k == BehemothAllyKind.DropZone ? 25000f : 1500f;
    }
    public static float BaseDamage(BehemothAllyKind k)
    {
      return k == BehemothAllyKind.Turret ? 50f : k == BehemothAllyKind.Skirmisher ? 25f : k == BehemothAllyKind.Artillery ? 1000f : k == BehemothAllyKind.Heavy ? 500f : k == BehemothAllyKind.DropZone ? 0f : 200f;
    }
    public static float Armor(BehemothAllyKind k)
    {
      return k == BehemothAllyKind.Skirmisher ? 50f : k == BehemothAllyKind.Artillery ? 125f : k == BehemothAllyKind.Heavy ? 200f : k == BehemothAllyKind.Turret ? 150f : 100f;
    }
    public static float HealthGain(BehemothAllyKind k) { return k == BehemothAllyKind.DropZone ? 5000f : 100f; }
    public static float DamageGain(BehemothAllyKind k) { return k == BehemothAllyKind.DropZone ? 0f : 100f; }
    /// <summary>
    /// Base plus one gain per level above the first, e.g. Heavy at level 3 is 3500 + 2 * 100 = 3700
    /// and DropZone at level 3 is 25000 + 2 * 5000 = 35000.
    /// </summary>
    public static float Health(BehemothAllyKind k, float level) { return BaseHealth(k) + (Level(level) - 1f) * HealthGain(k); }
    public static float Damage(BehemothAllyKind k, float level) { return BaseDamage(k) + (Level(level) - 1f) * DamageGain(k); }
    public static float Positive(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, value); }
    /// <summary>
    /// Five percent of the sanitized value, e.g. 200 gives 10; NaN or negative gives 0.
    /// </summary>
    public static float Share(float value) { return Positive(value) * 0.05f; }
    public static float PercentBonus(float actual, float baseline)
    {
      // A baseline at or below 0.0001 returns 0 instead of dividing. An actual below the baseline
      // also gives 0, e.g. 150 over 100 gives 0.5 and 80 over 100 gives 0.
      return baseline > 0.0001f ? Positive(actual / baseline - 1f) : 0f;
    }
    public static int BurstCount(BehemothAllyKind k) { return k == BehemothAllyKind.Artillery || k == BehemothAllyKind.Skirmisher || k == BehemothAllyKind.Turret ? 3 : 1; }
    public static float Reload(BehemothAllyKind k)
    {
      return k == BehemothAllyKind.Turret || k == BehemothAllyKind.Skirmisher ? 4f : k == BehemothAllyKind.Artillery || k == BehemothAllyKind.Heavy ? 3f : 1.5f;
    }
    public static float ShotGap(BehemothAllyKind k, float attackSpeed)
    {
      // Artillery ignores attack speed. Other kinds use 0.15 divided by attack speed, with attack
      // speed floored at 0.1 and the gap floored at 0.06. For example, speed 2 gives 0.075 and
      // speed 3 gives 0.05, which rises to 0.06.
      return k == BehemothAllyKind.Artillery ? 0.5f : Math.Max(0.06f, 0.15f / Math.Max(0.1f, Positive(attackSpeed)));
    }
    public static float PlacementRange(BehemothAllyKind k) { return k == BehemothAllyKind.DropZone ? 250f : 150f; }
    /// <summary>
    /// Skirmisher returns null, meaning no flight cue name.
    /// </summary>
    public static string FlightCue(BehemothAllyKind k) { return k == BehemothAllyKind.Skirmisher ? null : k == BehemothAllyKind.Artillery ? "AllyArtilleryFlight" : "AllyShellFlight"; }
    /// <summary>
    /// The id modulo 3 plus 1 gives a suffix from 1 to 3, e.g. id 7 gives suffix 2.
    /// </summary>
    public static string ImpactCue(BehemothAllyKind k, uint id) { return (k == BehemothAllyKind.Heavy || k == BehemothAllyKind.Artillery ? "AllyBigImpact" : "AllyImpact") + (1u + id % 3u); }

  }
}
