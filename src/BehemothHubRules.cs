using System;

namespace NormeRix.Behemoth
{
  // The engine-hub damage state: two persistent bolts, an eight-second shutdown at death, and a
  // cabinet shake that starts once life falls to 30%.
  public static class BehemothHubRules
  {
    public const int PersistentBolts = 2;
    public const float ShutdownSeconds = 8f;
    public static float Power(bool dead, float age)
    {
      if (!dead) return 1f;
      if (!BehemothSupportRules.Finite(age)) return 0;
      var t = Math.Max(0, Math.Min(1, age / ShutdownSeconds));
      // Smoothstep fade from full power to zero over eight seconds, with zero slope at both ends.
      return 1f - t * t * (3f - 2f * t);
    }
    // Angle of a spin that decelerates linearly to rest over the shutdown.
    public static float ShutdownAngle(float start, float speed, float age, float seconds)
    {
      if (!BehemothSupportRules.Finite(start) || !BehemothSupportRules.Finite(speed) || !BehemothSupportRules.Finite(age) || !BehemothSupportRules.Finite(seconds) || seconds <= 0) return start;
      var t = Math.Max(0, Math.Min(seconds, age));
      // The integral of a speed falling linearly to zero, so the angle stops at start + speed *
      // seconds / 2 and holds there.
      return start + speed * (t - t * t / (2 * seconds));
    }
    public static float ShutdownSpeed(float speed, float age, float seconds) { return BehemothSupportRules.Finite(speed) && BehemothSupportRules.Finite(age) && BehemothSupportRules.Finite(seconds) && seconds > 0 ? speed * Math.Max(0, 1 - Math.Max(0, age) / seconds) : 0; }
    // Unit severity of the cabinet shake: nothing above 30% life, then rising from 0.2 to full at zero.
    public static float DamageSeverity(float health, bool dead)
    {
      // Health 0.15 gives 0.2 + 0.8 * 0.5 = 0.6.
      return dead ? 1f : BehemothSupportRules.Finite(health) && health <= 0.3f ? 0.2f + 0.8f * Math.Max(0, Math.Min(1, (0.3f - health) / 0.3f)) : 0;
    }
  }
}
