/*
 * Turret aiming and projectile launch math built on the point struct. A direction becomes a yaw
 * and an elevation in degrees; the barrel then steps toward those angles at per-kind rates, with
 * pitch kept between -15 and 85. Aligned decides whether the barrel points closely enough at the
 * target to fire. Launch gives the initial projectile velocity for each kind.
 */
using System;

namespace NormeRix.Behemoth
{
  // Float arithmetic should be checkable without Unity, so the combat rules are stated here.
  public static class BehemothAllyCombatRules
  {
    public static float Cadence(BehemothAllyKind kind) { return BehemothAllyBalance.Reload(kind); }
    public static float Range(BehemothAllyKind kind)
    {
      return kind == BehemothAllyKind.Artillery ? 900f : kind == BehemothAllyKind.Heavy ? 400f : kind == BehemothAllyKind.Skirmisher ? 220f : 250f;
    }
    public static float YawRate(BehemothAllyKind kind)
    {
      return kind == BehemothAllyKind.Skirmisher ? 120f : kind == BehemothAllyKind.Artillery ? 42f : kind == BehemothAllyKind.Heavy ? 48f : 90f;
    }
    public static float PitchRate(BehemothAllyKind kind)
    {
      return kind == BehemothAllyKind.Artillery ? 40f : kind == BehemothAllyKind.Heavy ? 42f : 70f;
    }
    public static float Elevation(BehemothAllyPoint direction)
    {
      // Elevation in degrees above the horizontal plane, from the height and the horizontal length
      // of the direction.
      return (float)(Math.Atan2(direction.Y, Math.Sqrt(direction.X * direction.X + direction.Z * direction.Z)) * 180d / Math.PI);
    }
    /// <summary>
    /// Atan2 of X over Z, so a direction along +Z has yaw 0.
    /// </summary>
    public static float Yaw(BehemothAllyPoint direction) { return (float)(Math.Atan2(direction.X, direction.Z) * 180d / Math.PI); }
    public static float Wrap(float angle)
    {
      // The C# remainder keeps the sign of the input, so the two corrections below bring the
      // result into [-180, 180], e.g. 270 becomes -90 and -270 becomes 90.
      angle = angle % 360f;
      if (angle > 180f) angle -= 360f;
      if (angle < -180f) angle += 360f;
      return angle;
    }
    public static float StepAngle(float current, float target, float speed, float dt)
    {
      // Takes the shortest way round, limited to speed * dt, and a negative dt moves nothing. For
      // example, 170 toward -170 wraps to +20 and yields 190 with a large enough step, so the
      // result is not itself wrapped.
      return current + Math.Max(-speed * Math.Max(0f, dt), Math.Min(speed * Math.Max(0f, dt), Wrap(target - current)));
    }
    public static float StepPitch(float current, float target, float speed, float dt)
    {
      // Both the target and the result are clamped to [-15, 85].
      return Math.Max(-15f, Math.Min(85f, StepAngle(current, Math.Max(-15f, Math.Min(85f, target)), speed, dt)));
    }
    /// <summary>
    /// Non-finite values give 30 seconds; other values clamp to [5, 300].
    /// </summary>
    public static float Interval(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 30f : Math.Max(5f, Math.Min(300f, value)); }
    public static bool Aligned(BehemothAllyPoint barrel, BehemothAllyPoint desired)
    {
      if (barrel.Length < 0.001f || desired.Length < 0.001f) return false;
      barrel = barrel.Normalized;
      desired = desired.Normalized;
      // Compares the dot product of the unit vectors with the cosine of about 0.35 degrees. A
      // zero-length vector never counts as aligned.
      return barrel.X * desired.X + barrel.Y * desired.Y + barrel.Z * desired.Z >= (float)Math.Cos(0.006108652381980153);
    }
    public static BehemothAllyPoint Launch(BehemothAllyKind kind, BehemothAllyPoint from, BehemothAllyPoint target)
    {
      var d = target - from;
      if (kind == BehemothAllyKind.Artillery)
      {
        var flat = new BehemothAllyPoint(d.X, 0, d.Z).Normalized;
        // Artillery always gets the same speed: 23.25 horizontally toward the target plus 49.85
        // upward, whatever the distance.
        return flat * 23.25f + new BehemothAllyPoint(0, 49.85f, 0);
      }
      var speed = kind == BehemothAllyKind.Heavy ? 270f : kind == BehemothAllyKind.Turret ? 400f : kind == BehemothAllyKind.Skirmisher ? 220f : 180f;
      // The flight time is distance over the kind's speed, floored at 0.03 seconds, e.g. Heavy at
      // 540 gives 2 seconds.
      var seconds = Math.Max(0.03f, d.Length / speed);
      var lead = kind == BehemothAllyKind.Medium ? 3f : 0;
      // The velocity covers d in that time. Medium adds 1.5 * seconds upward, which is LaunchY's
      // term for its gravity of 3 (e.g. 3 up for a 2-second flight).
      return d * (1f / seconds) + new BehemothAllyPoint(0, lead * seconds * 0.5f, 0);
    }
    /// <summary>
    /// Only Artillery retreats, and only when closer than 110.
    /// </summary>
    public static bool Retreat(BehemothAllyKind kind, float distance) { return kind == BehemothAllyKind.Artillery && distance < 110f; }
  }
}
