using System;
using R2API; using RoR2;
using KinematicCharacterController;

namespace NormeRix.Behemoth
{
  // The deployment budget in pure form: three turret charges recharging one a minute, a one-minute
  // medium hull cooldown with one living at a time, and a drop zone that is refused while one is
  // occupied, while the living count decides each button press and a real placement commits its cost.
  public sealed class BehemothDeploymentBudget
  {
    public int Charges { get; private set; } = 3;
    /// <summary>
    /// Infinity means no recharge is pending while stock is full.
    /// </summary>
    public double NextCharge { get; private set; } = double.PositiveInfinity;
    public double NextMedium { get; private set; }
    public uint TurretsPlaced { get; private set; }
    public bool ZoneUsed { get; private set; }
    public void ZoneOccupancy(int occupied) { ZoneUsed = occupied > 0; }
    public void Tick(double now)
    {
      if (double.IsNaN(now) || double.IsInfinity(now)) return;
      // Catches up on several missed recharges in one tick, each scheduled 60 s after the previous
      // one.
      while (Charges < 3 && now >= NextCharge)
      {
        Charges++;
        NextCharge = Charges < 3 ? NextCharge + 60d : double.PositiveInfinity;
      }
    }
    public bool Allowed(BehemothAllyKind kind, double now, int living)
    {
      Tick(now);
      if (double.IsNaN(now) || double.IsInfinity(now)) return false;
      if (kind == BehemothAllyKind.DropZone) ZoneOccupancy(living);
      // Turrets also need fewer than three living; the medium hull needs its cooldown over and
      // none living.
      return kind == BehemothAllyKind.Turret ? Charges > 0 && living < 3 : kind == BehemothAllyKind.Medium ? now >= NextMedium && living < 1 : kind == BehemothAllyKind.DropZone && !ZoneUsed;
    }
    public void Commit(BehemothAllyKind kind, double now)
    {
      Tick(now);
      if (kind == BehemothAllyKind.Turret)
      {
        if (Charges <= 0) throw new InvalidOperationException("No turret stock");
        // The placed count saturates instead of wrapping.
        if (TurretsPlaced < uint.MaxValue) TurretsPlaced++;
        // The recharge clock only starts when leaving full stock; a pending recharge keeps its
        // time.
        if (Charges == 3) NextCharge = now + 60d;
        Charges--;
      }
      else if (kind == BehemothAllyKind.Medium) NextMedium = now + 60d;
      else if (kind == BehemothAllyKind.DropZone) ZoneUsed = true;
    }
    public static float TurretHealth(float level) { return BehemothAllyBalance.Health(BehemothAllyKind.Turret, level); }
    public static float TurretDamage(float level) { return BehemothAllyBalance.Damage(BehemothAllyKind.Turret, level); }
    /// <summary>
    /// 20% crit per level above 1, capped at 100% from level 6.
    /// </summary>
    public static float TurretCrit(float level) { return Math.Min(100f, Math.Max(0, level - 1f) * 20f); }
    // A unit roll in [0, 1) picks, in order: heavy, medium, skirmisher, artillery.
    public static BehemothAllyKind ZoneRoll(float roll)
    {
      if (float.IsNaN(roll) || float.IsInfinity(roll)) throw new ArgumentException("Invalid roll");
      var kinds = new BehemothAllyKind[] { BehemothAllyKind.Heavy, BehemothAllyKind.Medium, BehemothAllyKind.Skirmisher, BehemothAllyKind.Artillery };
      // The index is clamped, so rolls below 0 give heavy and 1 or more give artillery.
      return kinds[Math.Min(kinds.Length - 1, Math.Max(0, (int)(roll * kinds.Length)))];
    }
  }
  public static class BehemothAllyGeometry
  {
    // Capsule radius clamp(min(width, length) * 0.3, 0.5, 2), and a motor height of at least
    // twice the radius and 65% of the hull height.
    public static void Motor(float width, float height, float length, out float radius, out float motorHeight)
    {
      if (float.IsNaN(width) || float.IsInfinity(width) || float.IsNaN(height) || float.IsInfinity(height) || float.IsNaN(length) || float.IsInfinity(length) || width <= 0 || height <= 0 || length <= 0) throw new ArgumentException("Invalid vehicle bounds");
      // A 2 by 4 m hull gives radius 0.6; narrow hulls floor at 0.5 and wide ones cap at 2.
      radius = Math.Max(0.5f, Math.Min(2f, Math.Min(width, length) * 0.3f));
      motorHeight = Math.Max(radius * 2f, height * 0.65f);
    }
    // Flight gravity by kind; the other kinds fly straight.
    public static float Gravity(BehemothAllyKind kind) { return kind == BehemothAllyKind.Artillery ? 18f : kind == BehemothAllyKind.Medium ? 3f : 0f; }
    /// <summary>
    /// Artillery takes one second per 55 m, limited to 1 through 4 s.
    /// </summary>
    public static float FlightSeconds(BehemothAllyKind kind, float distance) { return kind == BehemothAllyKind.Artillery ? Math.Max(1f, Math.Min(4f, distance / 55f)) : Math.Max(0.05f, distance / 180f); }
    // The vertical speed that lands dy after seconds under that gravity.
    public static float LaunchY(float dy, float seconds, float gravity) { return dy / seconds + gravity * seconds * 0.5f; }
  }
  // The impending-danger latch: a pylon signals once at 30% health, then rearms when it is
  // healed above 35%, so a pylon pinned at the threshold does not chatter the cue.
  public sealed class BehemothPylonLatch
  {
    private bool ready = true;
    public bool Observe(float health)
    {
      if (!BehemothSupportRules.Finite(health)) return false;
      // Rearming is checked first, so one reading above 35% rearms before the threshold test.
      if (health > 0.35f) ready = true;
      if (health > 0.3f || !ready) return false;
      ready = false;
      return true;
    }
  }
}
