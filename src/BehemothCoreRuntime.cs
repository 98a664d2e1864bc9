// FILE: runtime/BehemothCoreRuntime.cs
using System;
using System.Collections.Generic;
using BepInEx;
using HG;
using R2API;

namespace NormeRix.Behemoth {

/// <summary>
/// Per-kind stat tables and input sanitizers for allied vehicles. Each table is a chain of
/// conditional expressions, and any kind not named falls through to the final value, so adding a
/// kind without a branch silently takes that default. Level scaling is linear: the stat at level L
/// is the base plus (L − 1) times the per-level gain.
/// </summary>
public static class BehemothAllyBalance {
    public const int ZoneTankLimit = 10;
    public const float SuicideTrigger = 7f;
    public const float SuicideRadius = 16f;

    /// <summary>
    /// A NaN or infinite level becomes 1, and anything below 1 is raised to 1, so level scaling
    /// never subtracts from the base stats. For example, 0.4 becomes 1.
    /// </summary>
    public static float Level(float level) {
        return Single.IsNaN(level) || Double.IsInfinity(level) ? 1f : Math.Max(1f, level);
    }
    /// <summary>
    /// Medium, which has no branch here, gets the 1500 fallback, the same value as Turret.
    /// </summary>
    public static float BaseHealth(BehemothAllyKind k) {
        return k == BehemothAllyKind.SuicideTank ? 450 :
            k == BehemothAllyKind.Titan ? 15000 :
            k == BehemothAllyKind.Megaron ? 7500 :
            k == BehemothAllyKind.DropZone ? 25000 :
            k == BehemothAllyKind.Artillery ? 1750 :
            k == BehemothAllyKind.Heavy ? 3500 :
            k == BehemothAllyKind.Skirmisher ? 500 :
            k == BehemothAllyKind.Turret ? 1500 : 1500;
    }
    /// <summary>
    /// DropZone deals no base damage and, through DamageGain, gains none per level. Unlisted kinds
    /// such as Medium fall back to 200.
    /// </summary>
    public static float BaseDamage(BehemothAllyKind k) {
        return k == BehemothAllyKind.SuicideTank ? 1500 :
            k == BehemothAllyKind.Titan ? 1200 :
            k == BehemothAllyKind.Megaron ? 750 :
            k == BehemothAllyKind.DropZone ? 0 :
            k == BehemothAllyKind.Artillery ? 1000 :
            k == BehemothAllyKind.Heavy ? 500 :
            k == BehemothAllyKind.Skirmisher ? 25 :
            k == BehemothAllyKind.Turret ? 50 : 200;
    }
    /// <summary>
    /// DropZone has no branch here and takes the 100 fallback.
    /// </summary>
    public static float Armor(BehemothAllyKind k) {
        return k == BehemothAllyKind.SuicideTank ? 25 :
            k == BehemothAllyKind.Titan ? 200 :
            k == BehemothAllyKind.Megaron ? 350 :
            k == BehemothAllyKind.Artillery ? 125 :
            k == BehemothAllyKind.Heavy ? 200 :
            k == BehemothAllyKind.Skirmisher ? 50 :
            k == BehemothAllyKind.Turret ? 150 : 100;
    }
    public static float HealthGain(BehemothAllyKind k) { return k == BehemothAllyKind.DropZone ? 5000 : 100; }
    public static float DamageGain(BehemothAllyKind k) { return k == BehemothAllyKind.DropZone ? 0 : 100; }
    /// <summary>
    /// For example, Titan at level 3 has 15000 + 2 × 100 = 15200, and DropZone at level 3 has 25000
    /// + 2 × 5000 = 35000.
    /// </summary>
    public static float Health(BehemothAllyKind k, float level) { return BaseHealth(k) + (Level(level) - 1) * HealthGain(k); }
    public static float Damage(BehemothAllyKind k, float level) { return BaseDamage(k) + (Level(level) - 1) * DamageGain(k); }
    /// <summary>
    /// NaN, infinity and negatives all collapse to 0, so this is the standard guard before scaling
    /// or dividing by a caller value.
    /// </summary>
    public static float Positive(float value) { return Single.IsNaN(value) || Double.IsInfinity(value) ? 0f : Math.Max(0f, value); }
    /// <summary>
    /// Five percent of the sanitized value, so 200 gives 10 and a negative input gives 0.
    /// </summary>
    public static float Share(float value) { return Positive(value) * 0.05f; }
    /// <summary>Converts regular pickup amounts into one proportional bonus.</summary>
    public static float PercentBonus(float actual, float baseline) {
        // Actual 150 against baseline 100 gives 0.5. Actual below baseline clamps to 0 through
        // Positive. A near-zero or negative baseline returns 0 instead of dividing.
        return baseline <= 0.0001f ? 0 : Positive(actual / baseline - 1);
    }
    /// <summary>
    /// Turret, Skirmisher and Artillery fire three-round bursts, and every other kind fires one
    /// round per burst.
    /// </summary>
    public static int BurstCount(BehemothAllyKind k) {
        return k == BehemothAllyKind.Turret || k == BehemothAllyKind.Skirmisher || k == BehemothAllyKind.Artillery ? 3 : 1;
    }
    /// <summary>
    /// Seconds of cooldown after a burst finishes or is cancelled. Kinds without a branch fall back
    /// to 1.5.
    /// </summary>
    public static float Reload(BehemothAllyKind k) {
        return k == BehemothAllyKind.Megaron ? 0.8f :
            k == BehemothAllyKind.Artillery || k == BehemothAllyKind.Heavy ? 3 :
            k == BehemothAllyKind.Turret || k == BehemothAllyKind.Skirmisher ? 4 : 1.5f;
    }
    /// <summary>
    /// Artillery and Megaron use a fixed 0.5 gap. Other kinds use 0.15 divided by attack speed,
    /// with a floor of 0.06. Attack speed 2 gives 0.075, and attack speed 3 would give 0.05, which
    /// is raised to 0.06. A NaN or non-positive attack speed is treated as 0.1, giving a 1.5 gap.
    /// </summary>
    public static float ShotGap(BehemothAllyKind k, float attackSpeed) {
        return k == BehemothAllyKind.Artillery || k == BehemothAllyKind.Megaron ? 0.5f :
            Math.Max(0.06f, 0.15f / Math.Max(0.1f, Positive(attackSpeed)));
    }
    public static float PlacementRange(BehemothAllyKind k) { return k == BehemothAllyKind.DropZone ? 250 : 150; }
    /// <summary>
    /// Skirmisher returns null, so callers must handle having no flight cue.
    /// </summary>
    public static string FlightCue(BehemothAllyKind k) { return k == BehemothAllyKind.Artillery ? "AllyArtilleryFlight" : k == BehemothAllyKind.Skirmisher ? null : "AllyShellFlight"; }
    /// <summary>
    /// The numeric suffix cycles from 1 to 3 by id. For example, a non-big kind with id 7 gives 7 %
    /// 3 = 1, so the result is "AllyImpact2".
    /// </summary>
    public static string ImpactCue(BehemothAllyKind k, uint id) { return (k == BehemothAllyKind.Heavy || k == BehemothAllyKind.Artillery ? "AllyBigImpact" : "AllyImpact") + (1 + id % 3); }
}

/// <summary>
/// Burst scheduler driven by a caller-supplied clock. Call Ready, then Begin, then Fired each time
/// Due is true, and reload starts when the last round fires. TimedOut and Cancel let the caller
/// abandon a burst that stalls.
/// </summary>
public sealed class BehemothAllyBurst {
    public int Remaining { get; private set; }
    public float NextShot { get; private set; }
    public float ReloadUntil { get; private set; }
    public float LastShot { get; private set; }
    public bool Active { get { return Remaining > 0; } }
    public bool Ready(float now) { return !Active && now >= ReloadUntil; }
    /// <summary>
    /// A positive rounds argument overrides the kind's burst size but is capped at 3. NextShot is
    /// set to now so the first round is due immediately.
    /// </summary>
    public bool Begin(BehemothAllyKind kind, float now, int rounds = 0) {
        if (!Ready(now)) return false;
        Remaining = rounds > 0 ? Math.Min(3, rounds) : BehemothAllyBalance.BurstCount(kind);
        NextShot = now; LastShot = now; return true;
    }
    public bool Due(float now) { return Active && now >= NextShot; }
    /// <summary>
    /// Throws if called when no shot is due, so callers must check Due first. For example, a Turret
    /// at attack speed 1 starting at time t fires at t, t + 0.15 and t + 0.30, then reloads until t
    /// + 4.30.
    /// </summary>
    public void Fired(BehemothAllyKind kind, float now, float attackSpeed) {
        if (!Due(now)) throw new InvalidOperationException("Salvo fired before its schedule");
        Remaining--; LastShot = now;
        if (Active) NextShot = now + BehemothAllyBalance.ShotGap(kind, attackSpeed); else ReloadUntil = now + BehemothAllyBalance.Reload(kind);
    }
    /// <summary>
    /// True once an active burst is more than 2 seconds past the later of its last shot and its
    /// scheduled shot.
    /// </summary>
    public bool TimedOut(float now) { return Active && now - Math.Max(LastShot, NextShot) > 2; }
    /// <summary>
    /// Ends the burst as if its last round had fired, starting the normal reload. Calling it on an
    /// idle burst does nothing, so an existing reload is not extended.
    /// </summary>
    public void Cancel(BehemothAllyKind kind, float now) { if (Active) { Remaining = 0; ReloadUntil = now + BehemothAllyBalance.Reload(kind); } }
}

public struct BehemothOwnerBonuses {
    public float Level, Health, Damage, Armor, Shield, Regen, Crit, AttackSpeed, MoveSpeed, CritDamage;
    /// <summary>
    /// Uses exact float equality on all ten fields. A NaN in any field makes a value unequal even
    /// to itself.
    /// </summary>
    public bool Same(BehemothOwnerBonuses b) { return Level == b.Level && Health == b.Health && Damage == b.Damage && Armor == b.Armor && Shield == b.Shield && Regen == b.Regen && Crit == b.Crit && AttackSpeed == b.AttackSpeed && MoveSpeed == b.MoveSpeed && CritDamage == b.CritDamage; }
}

public struct BehemothAllyPoint {
    public float X, Y, Z;
    public BehemothAllyPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
    /// <summary>
    /// Y is treated as the vertical axis by Elevation, Yaw and the flight code, with X and Z
    /// forming the ground plane.
    /// </summary>
    public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
    /// <summary>
    /// The negated comparison also catches a NaN length. Zero-length or NaN vectors become the zero
    /// vector instead of dividing by zero.
    /// </summary>
    public BehemothAllyPoint Normalized { get { return !(Length > 0.00001f) ? new BehemothAllyPoint() : this * (1 / Length); } }
    public static BehemothAllyPoint operator +(BehemothAllyPoint a, BehemothAllyPoint b) { return new BehemothAllyPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static BehemothAllyPoint operator -(BehemothAllyPoint a, BehemothAllyPoint b) { return new BehemothAllyPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static BehemothAllyPoint operator *(BehemothAllyPoint p, float value) { return new BehemothAllyPoint(p.X * value, p.Y * value, p.Z * value); }
}

public static class BehemothAllyCombatRules {
    public static float Cadence(BehemothAllyKind kind) { return BehemothAllyBalance.Reload(kind); }
    /// <summary>
    /// Kinds without a branch (Turret, Medium, DropZone) use 250.
    /// </summary>
    public static float Range(BehemothAllyKind kind) { return kind == BehemothAllyKind.SuicideTank ? 7 : kind == BehemothAllyKind.Titan ? 15 : kind == BehemothAllyKind.Megaron ? 650 : kind == BehemothAllyKind.Artillery ? 900 : kind == BehemothAllyKind.Skirmisher ? 220 : kind == BehemothAllyKind.Heavy ? 400 : 250; }
    public static float YawRate(BehemothAllyKind kind) { return kind == BehemothAllyKind.SuicideTank ? 140 : kind == BehemothAllyKind.Artillery ? 42 : kind == BehemothAllyKind.Heavy ? 48 : kind == BehemothAllyKind.Skirmisher ? 120 : 90; }
    public static float PitchRate(BehemothAllyKind kind) { return kind == BehemothAllyKind.Artillery ? 40 : kind == BehemothAllyKind.Heavy ? 42 : 70; }
    /// <summary>
    /// Angle in degrees above the X/Z plane. Yaw measures 0 along +Z and 90 along +X.
    /// </summary>
    public static float Elevation(BehemothAllyPoint direction) { return (float)(Math.Atan2(direction.Y, Math.Sqrt(direction.X * direction.X + direction.Z * direction.Z)) * 180 / Math.PI); }
    public static float Yaw(BehemothAllyPoint direction) { return (float)(Math.Atan2(direction.X, direction.Z) * 180 / Math.PI); }
    /// <summary>
    /// Maps an angle into the range -180 to 180. For example, 350 becomes -10 and -190 becomes 170.
    /// </summary>
    public static float Wrap(float angle) { angle %= 360; if (angle > 180) angle -= 360; if (angle < -180) angle += 360; return angle; }
    /// <summary>
    /// Turns along the shorter direction by at most speed × dt, treating a negative dt as 0. The
    /// result is not re-wrapped: current 170 toward target -170 steps +20 to 190.
    /// </summary>
    public static float StepAngle(float current, float target, float speed, float dt) { return current + Math.Max(-speed * Math.Max(0, dt), Math.Min(speed * Math.Max(0, dt), Wrap(target - current))); }
    /// <summary>
    /// Both the target and the stepped result are clamped to the -15 to 85 degree band.
    /// </summary>
    public static float StepPitch(float current, float target, float speed, float dt) { return Math.Max(-15, Math.Min(85, StepAngle(current, Math.Max(-15, Math.Min(85, target)), speed, dt))); }
    /// <summary>
    /// Non-finite input becomes 30, and finite input is clamped to the range 5 to 300.
    /// </summary>
    public static float Interval(float value) { return Single.IsNaN(value) || Double.IsInfinity(value) ? 30 : Math.Max(5, Math.Min(300, value)); }
    public static bool Aligned(BehemothAllyPoint barrel, BehemothAllyPoint desired) {
        if (barrel.Length < 0.001f || desired.Length < 0.001f) return false;
        barrel = barrel.Normalized; desired = desired.Normalized;
        // Passes only when the unit vectors are within 0.35 degrees, measured as a dot product
        // against the cosine of that angle.
        return barrel.X * desired.X + barrel.Y * desired.Y + barrel.Z * desired.Z >= (float)Math.Cos(0.35 * Math.PI / 180);
    }
    /// <summary>
    /// Artillery ignores distance and always uses the same lob: 23.25 horizontal toward the target
    /// plus 49.85 upward. Other kinds compute a flight time from distance divided by their speed
    /// (minimum 0.03) and aim straight at the target.
    /// </summary>
    public static BehemothAllyPoint Launch(BehemothAllyKind kind, BehemothAllyPoint from, BehemothAllyPoint target) {
        BehemothAllyPoint delta = target - from;
        if (kind == BehemothAllyKind.Artillery)
            return new BehemothAllyPoint(delta.X, 0, delta.Z).Normalized * 23.25f + new BehemothAllyPoint(0, 49.85f, 0);
        float speed = kind == BehemothAllyKind.Heavy ? 270 :
            kind == BehemothAllyKind.Skirmisher ? 220 : kind == BehemothAllyKind.Turret ? 400 : 180;
        float time = Math.Max(0.03f, delta.Length / speed);
        // Medium adds half its gravity (3) times the flight time upward, cancelling the drop that
        // BehemothAllyGeometry.Gravity applies. At 360 units the time is 2, so it adds 3 upward,
        // exactly offsetting the 0.5 × 3 × 2² = 6 fall.
        float drop = kind == BehemothAllyKind.Medium ? 3 : 0;
        return delta * (1 / time) + new BehemothAllyPoint(0, drop * time * 0.5f, 0);
    }
    /// <summary>
    /// Only Artillery retreats, and only when closer than 110.
    /// </summary>
    public static bool Retreat(BehemothAllyKind kind, float distance) { return kind == BehemothAllyKind.Artillery && distance < 110; }
}

/// <summary>
/// Three-phase lofted shot. It climbs at its launch velocity to Apex, cruises level at 75 toward
/// Goal, then drops under an acceleration of 32. The Drop phase never ends on its own, so the
/// caller must detect impact.
/// </summary>
public struct BehemothLoftFlight {
    public BehemothAllyPoint Position, Velocity, Goal;
    public BehemothLoftPhase Phase;
    public float Age;
    public float Apex;
    public BehemothLoftFlight(BehemothAllyPoint origin, BehemothAllyPoint velocity, BehemothAllyPoint goal) {
        Position = origin; Velocity = velocity; Goal = goal; Phase = BehemothLoftPhase.Climb; Age = 0;
        // Apex sits above the higher of the origin and goal by 0.18 of the ground distance,
        // clamped to the range 45 to 100. A 300-unit shot rises 54; a 1000-unit shot rises 100.
        Apex = Math.Max(origin.Y, goal.Y) + Math.Max(45, Math.Min(100, new BehemothAllyPoint(goal.X - origin.X, 0, goal.Z - origin.Z).Length * 0.18f));
    }
    public void Step(float delta, BehemothAllyPoint target, bool targetValid) {
        // A zero, negative or non-finite step is ignored without advancing Age.
        if (delta <= 0 || Single.IsNaN(delta) || Double.IsInfinity(delta)) return;
        Age += delta;
        // A valid target keeps steering Goal until the drop begins. If the new goal rises to
        // within 25 of the apex, the apex is raised, and a cruising shot returns to Climb using
        // the same launch velocity as the Artillery branch of Launch.
        if (targetValid && Phase != BehemothLoftPhase.Drop) {
            Goal = target;
            if (Goal.Y + 25 > Apex) {
                Apex = Goal.Y + 25;
                if (Phase == BehemothLoftPhase.Cruise) {
                    Phase = BehemothLoftPhase.Climb;
                    Velocity = new BehemothAllyPoint(Goal.X - Position.X, 0, Goal.Z - Position.Z).Normalized * 23.25f + new BehemothAllyPoint(0, 49.85f, 0);
                }
            }
        }
        float remaining = delta;
        // Each pass consumes part of delta. Up to three passes let a single large step cross
        // Climb, then Cruise, then Drop.
        for (int guard = 0; guard < 3 && remaining > 0.000001f; guard++) {
            if (Phase == BehemothLoftPhase.Climb) {
                // Time needed to reach the apex at the current vertical speed. Velocity.Y is
                // floored at 1 so a zero or downward velocity cannot divide by zero or give
                // negative time. Horizontal velocity also applies during the climb.
                float climbTime = Math.Min(remaining, Math.Max(0, (Apex - Position.Y) / Math.Max(1, Velocity.Y)));
                Position += Velocity * climbTime; remaining -= climbTime;
                // The apex was not reached, so all of delta has been spent climbing.
                if (Position.Y < Apex - 0.001f) break;
                Position.Y = Apex; Phase = BehemothLoftPhase.Cruise;
            } else if (Phase == BehemothLoftPhase.Cruise) {
                BehemothAllyPoint aim = new BehemothAllyPoint(Goal.X - Position.X, 0, Goal.Z - Position.Z);
                float horizontal = aim.Length;
                Velocity = aim.Normalized * 75;
                // Time to cover the remaining ground distance at cruise speed 75.
                float cruiseTime = Math.Min(remaining, horizontal / 75);
                Position += Velocity * cruiseTime; remaining -= cruiseTime;
                // Still short of the goal, so the step ends mid-cruise.
                if (horizontal > 75 * cruiseTime + 0.001f) break;
                // Snapping to the goal's X and Z removes drift, so the drop falls straight down
                // from above the goal, starting at 8 downward.
                Position.X = Goal.X; Position.Z = Goal.Z; Phase = BehemothLoftPhase.Drop; Velocity = new BehemothAllyPoint(0, -8, 0);
            } else {
                // Constant-acceleration update: v·t plus ½ × (−32) × t², then the velocity is
                // reduced by 32·t.
                Position += Velocity * remaining + new BehemothAllyPoint(0, -16 * remaining * remaining, 0);
                Velocity.Y -= 32 * remaining; remaining = 0;
            }
        }
    }
}

public static class BehemothCameraRules {
    public const float DefaultDistance = 45f;
    public const float DefaultHeight = 20f;
    public const float MaximumDistance = 300f;
    public const float MaximumHeight = 120f;
    /// <summary>
    /// Non-finite requests fall back to the default, and finite ones are clamped to the range 0 to
    /// MaximumDistance. Height works the same way.
    /// </summary>
    public static float Distance(float requested) { return BehemothSupportRules.Finite(requested) ?
        Math.Max(0f, Math.Min(MaximumDistance, requested)) : DefaultDistance; }
    public static float Height(float requested) { return BehemothSupportRules.Finite(requested) ?
        Math.Max(0f, Math.Min(MaximumHeight, requested)) : DefaultHeight; }
    /// <summary>Only old untouched binary defaults move forward; ordinary low values remain the player's choice.</summary>
    public static float UpgradeLegacyDefault(float requested, int revision) {
        // For example, revision 0 with 130 becomes 45, and revision 2 with 25 becomes 45. Revision
        // 2 with 55 is no longer matched, so it passes through Distance unchanged.
        return revision < 1 && (Math.Abs(requested - 130f) < 0.001f || Math.Abs(requested - 110f) < 0.001f ||
            Math.Abs(requested - 80f) < 0.001f) ||
            revision < 2 && Math.Abs(requested - 55f) < 0.001f ||
            revision < 3 && Math.Abs(requested - 25f) < 0.001f ? DefaultDistance : Distance(requested);
    }
    /// <summary>
    /// Half the length plus 2, so a length of 10 gives 7. A negative length gives 2, and a
    /// non-finite one gives 22.
    /// </summary>
    public static float RearOffset(float length) { return BehemothSupportRules.Finite(length) ?
        Math.Max(0f, length) * 0.5f + 2f : 22f; }
    /// <summary>
    /// Exponential approach toward the target. The time step is capped at 0.1 so a long frame
    /// cannot overshoot, and seconds is floored at 0.01. For example, current 0, target 10, dt 0.1
    /// and seconds 0.1 give about 6.32. A non-finite current snaps straight to the target.
    /// </summary>
    public static float Ease(float current, float target, float dt, float seconds) {
        if (!BehemothSupportRules.Finite(current)) return target;
        if (!BehemothSupportRules.Finite(target) || !BehemothSupportRules.Finite(dt) || dt <= 0) return current;
        return target + (current - target) * (float)Math.Exp(-Math.Min(dt, 0.1f) / Math.Max(0.01f, seconds));
    }
    public static bool TakesDamage(string part) { return part == "tankbase" || part == "sidearmor"; }
}

/// <summary>
/// Deployment limits. Three turret charges each recharge 60 time units apart, Medium has a 60-unit
/// cooldown, and drop zones are tracked by occupancy. Call Allowed before Commit; Commit assumes
/// the check passed and only enforces turret stock.
/// </summary>
public sealed class BehemothDeploymentBudget {
    public int Charges { get; private set; } = 3;
    public double NextCharge { get; private set; } = Double.PositiveInfinity;
    public double NextMedium { get; private set; }
    public uint TurretsPlaced { get; private set; }
    public bool ZoneUsed { get; private set; }
    public void ZoneOccupancy(int occupied) { ZoneUsed = occupied > 0; }
    public void Tick(double now) {
        if (Double.IsNaN(now) || Double.IsInfinity(now)) return;
        // Catches up several charges after a long gap, each scheduled 60 after the previous one
        // rather than after now. With 1 charge, NextCharge 100 and now 230, charges reach 2 at 100
        // and 3 at 160, and the timer becomes infinite.
        while (Charges < 3 && now >= NextCharge) { Charges++; NextCharge = Charges < 3 ? NextCharge + 60 : Double.PositiveInfinity; }
    }
    /// <summary>
    /// living is the caller's count of that kind currently alive. Medium needs its cooldown over
    /// and none alive, Turret needs a charge and fewer than 3 alive, and DropZone needs fewer than
    /// 2. Any other kind is refused.
    /// </summary>
    public bool Allowed(BehemothAllyKind kind, double now, int living) {
        Tick(now); if (Double.IsNaN(now) || Double.IsInfinity(now)) return false;
        // Checking a DropZone also refreshes ZoneUsed from the live count, so it clears once every
        // zone is gone.
        if (kind == BehemothAllyKind.DropZone) ZoneOccupancy(living);
        switch (kind) {
            case BehemothAllyKind.Medium: return now >= NextMedium && living < 1;
            case BehemothAllyKind.Turret: return Charges > 0 && living < 3;
            case BehemothAllyKind.DropZone: return living < 2;
        }
        return false;
    }
    public void Commit(BehemothAllyKind kind, double now) {
        Tick(now);
        if (kind == BehemothAllyKind.Turret) {
            // Throws when stock is empty, so Allowed must be checked first.
            if (Charges <= 0) throw new InvalidOperationException("No turret stock");
            // The placement counter saturates at its maximum instead of wrapping to 0.
            if (TurretsPlaced < UInt32.MaxValue) TurretsPlaced++;
            // The recharge timer only starts when spending from a full stock. Spending while
            // already recharging keeps the earlier schedule.
            if (Charges == 3) NextCharge = now + 60;
            Charges--;
        }
        else if (kind == BehemothAllyKind.Medium) NextMedium = now + 60;
        else if (kind == BehemothAllyKind.DropZone) ZoneUsed = true;
    }
    public static float TurretHealth(float level) { return BehemothAllyBalance.Health(BehemothAllyKind.Turret, level); }
    public static float TurretDamage(float level) { return BehemothAllyBalance.Damage(BehemothAllyKind.Turret, level); }
    /// <summary>
    /// 20 per level above 1, capped at 100. Level 3 gives 40, and level 6 or higher gives 100.
    /// </summary>
    public static float TurretCrit(float level) { return Math.Min(100, Math.Max(0, level - 1) * 20); }
    public static BehemothAllyKind ZoneRoll(float roll) {
        if (Single.IsNaN(roll) || Double.IsInfinity(roll)) throw new ArgumentException("Invalid roll");
        // The roll is scaled into seven slots and clamped, so 0.5 maps to index 3 (Artillery). A
        // roll of 1 or more gives SuicideTank, and a negative roll gives Heavy.
        return new[] { BehemothAllyKind.Heavy, BehemothAllyKind.Medium, BehemothAllyKind.Skirmisher, BehemothAllyKind.Artillery,
            BehemothAllyKind.Megaron, BehemothAllyKind.Titan, BehemothAllyKind.SuicideTank }[Math.Min(6, Math.Max(0, (int)(roll * 7)))];
    }
}

public static class BehemothAllyGeometry {
    /// <summary>
    /// Non-finite or non-positive bounds throw. For width 4, length 6 and height 3, the radius is
    /// 0.3 × 4 = 1.2 (kept within 0.5 to 2) and the motor height is max(2.4, 1.95) = 2.4.
    /// </summary>
    public static void Motor(float width, float height, float length, out float radius, out float motorHeight) {
        if (Single.IsNaN(width) || Double.IsInfinity(width) || Single.IsNaN(height) || Double.IsInfinity(height) ||
            Single.IsNaN(length) || Double.IsInfinity(length) || width <= 0 || height <= 0 || length <= 0)
            throw new ArgumentException("Invalid vehicle bounds");
        radius = Math.Max(0.5f, Math.Min(2, Math.Min(width, length) * 0.3f));
        motorHeight = Math.Max(radius * 2, height * 0.65f);
    }
    public static float Gravity(BehemothAllyKind kind) { return kind == BehemothAllyKind.Artillery ? 18 : kind == BehemothAllyKind.Medium ? 3 : 0; }
    /// <summary>
    /// Artillery takes distance divided by 55, clamped to the range 1 to 4, so 110 gives 2. Other
    /// kinds take distance divided by 180, with a minimum of 0.05.
    /// </summary>
    public static float FlightSeconds(BehemothAllyKind kind, float distance) { return kind == BehemothAllyKind.Artillery
        ? Math.Max(1, Math.Min(4, distance / 55)) : Math.Max(0.05f, distance / 180); }
    /// <summary>
    /// Vertical launch speed that reaches a height change of dy after the given seconds under
    /// gravity. A dy of 0 over 2 seconds at gravity 18 needs 18.
    /// </summary>
    public static float LaunchY(float dy, float seconds, float gravity) { return dy / seconds + gravity * seconds * 0.5f; }
}

public struct BehemothFortressEdge { public BehemothAllyPoint A, B; public bool Alive; public BehemothFortressEdge(BehemothAllyPoint a, BehemothAllyPoint b, bool alive = true) { A = a; B = b; Alive = alive; } }
public static class BehemothFortressRules {
    public const float MinimumHubRadius = 25f;
    public const float MaximumHubRadius = 70f;
    public const float HubRadius = 45f;
    public const float Reduction = 0.55f;
    public const float HealFraction = 0.015f;
    public const float HealInterval = 2f;
    public const float FactoryMultiplier = 1.5f;
    public const float IntervalMultiplier = 0.5f;
    public const int MaxFortresses = 3, MaxHubs = 4, ZoneLimit = 2, Segments = 16;
    public const float MinScale = 0.3f, MaxScale = 1f, MaxSide = 110f, BuildRange = 180f, ConnectionTolerance = 0.3f;
    public static bool Finite(float x) { return !Single.IsNaN(x) && !Double.IsInfinity(x); }
    public static bool Valid(float yaw, float scale) { return Finite(yaw) && Finite(scale) && scale >= MinScale && scale <= MaxScale; }
    /// <summary>
    /// A hub has 10000 health, or 25000 when flagged as a fortress hub. A gate has 30000, and every
    /// other fortress kind falls to 20000.
    /// </summary>
    public static float Health(BehemothFortressKind kind, bool fortressHub = false) {
        return kind == BehemothFortressKind.Hub ? (fortressHub ? 25000 : 10000) : kind == BehemothFortressKind.Gate ? 30000f : 20000f;
    }
    public static float HubRange(float scale) {
        // Scale is mapped linearly from the range 0.3–1 to 0–1. Scale 0.3 gives 25, scale 1 gives
        // 70 and scale 0.65 gives 47.5.
        return MinimumHubRadius + HubRadius * Math.Max(0, Math.Min(1, (scale - MinScale) / (MaxScale - MinScale)));
    }
    public static bool ValidWalls(float scale) { return Finite(scale) && scale >= MinScale && scale <= MaxScale; }
    public static bool Covered(IReadOnlyList<BehemothFortressEdge> walls, BehemothAllyPoint center,
                               BehemothAllyPoint point, float height, float wallHeight = 0) {
        // Tests whether a point lies under a dome spanning the wall loop. It casts a ground-plane
        // ray from the center through the point and takes the nearest wall crossing. Fewer than 4
        // walls, non-finite input, or a wall height outside the range 0 to height always fails.
        if (walls == null || walls.Count < 4 || !PointValid(center) || !PointValid(point) || !Finite(height) ||
            height <= 0 || !Finite(wallHeight) || wallHeight < 0 || wallHeight > height) return false;
        float fraction;
        float boundary = 0, boundaryY = center.Y;
        float dx = point.X - center.X, dz = point.Z - center.Z;
        for (int i = 0; i < walls.Count; i++) {
            BehemothFortressEdge edge = walls[i];
            float ex = edge.B.X - edge.A.X, ez = edge.B.Z - edge.A.Z;
            float rx = edge.A.X - center.X, rz = edge.A.Z - center.Z;
            float cross = dx * ez - dz * ex;
            // Edges parallel to the ray never cross it.
            if (Math.Abs(cross) < 0.00001f) continue;
            // t is the crossing measured in multiples of the center-to-point vector, and u is the
            // position along the edge from A to B.
            float t = (rx * ez - rz * ex) / cross;
            float u = (rx * dz - rz * dx) / cross;
            // Crossings behind the center, or outside the segment beyond a small tolerance, are
            // ignored.
            if (t <= 0 || u < -0.0001f || u > 1.0001f) continue;
            // Keeps the nearest crossing. A boundary of 0 means none has been found yet.
            if (boundary == 0 || t < boundary) {
                boundary = t;
                boundaryY = edge.A.Y + (edge.B.Y - edge.A.Y) * u;
            }
        }
        // A point straight above the center gets full dome height, since every edge is skipped as
        // parallel and boundaryY stays at the center height.
        if (dx * dx + dz * dz < 0.000001f) fraction = 0f;
        else if (boundary <= 0f || boundary < 0.9999f) return false;
        else fraction = 1f / boundary;
        // Elliptical profile from the full height at the center down to wallHeight at the wall.
        // With the wall at t = 2, fraction 0.5, height 20, wallHeight 5 and flat ground, the
        // ceiling is 5 + 15 × 0.866 ≈ 18.0.
        float ceiling = center.Y + (boundaryY - center.Y) * fraction + wallHeight + (height - wallHeight) * (float)Math.Sqrt(Math.Max(0, 1 - fraction * fraction));
        // Points more than 8 below the lower of the center and wall heights are also rejected.
        return point.Y >= Math.Min(center.Y, boundaryY) - 8 && point.Y <= ceiling + 0.05f;
    }
    public static bool PointValid(BehemothAllyPoint p) { return Finite(p.X) && Finite(p.Y) && Finite(p.Z); }
    /// <summary>
    /// Requires a living hub and a closed loop of at least 4 edges. Each edge must be alive, finite
    /// and at least 0.1 long, with its end within 0.3 of the next edge's start, the last edge
    /// wrapping to the first.
    /// </summary>
    public static bool Powered(IReadOnlyList<BehemothFortressEdge> walls, bool hubAlive) {
        if (!hubAlive || walls == null || walls.Count < 4) return false;
        double area = 0;
        for (int i = 0; i < walls.Count; i++) {
            BehemothFortressEdge edge = walls[i], next = walls[(i + 1) % walls.Count];
            if (!edge.Alive || !PointValid(edge.A) || !PointValid(edge.B) || (edge.A - edge.B).Length < 0.1f ||
                (edge.B - next.A).Length > ConnectionTolerance) return false;
            // The shoelace sum is twice the signed area, so the check after the loop requires an
            // enclosed area above 2 in either winding.
            area += edge.A.X * edge.B.Z - edge.B.X * edge.A.Z;
        }
        return Math.Abs(area) > 4.0;
    }
    public static bool Inside(IReadOnlyList<BehemothFortressEdge> walls, BehemothAllyPoint p) {
        if (walls == null || !PointValid(p)) return false;
        bool inside = false;
        foreach (BehemothFortressEdge edge in walls) {
            BehemothAllyPoint a = edge.A, b = edge.B;
            // Even-odd ray cast toward +X on the ground plane. The Z comparison skips edges
            // parallel to the ray, avoiding the division by zero. Edge Alive flags are not
            // consulted.
            if ((a.Z > p.Z) != (b.Z > p.Z) && p.X < (b.X - a.X) * (p.Z - a.Z) / (b.Z - a.Z) + a.X) inside = !inside;
        }
        return inside;
    }
    public static BehemothAllyPoint CanopyPoint(BehemothAllyPoint center, BehemothAllyPoint boundary, float fraction, float height, float wallHeight) {
        // Quarter-circle parameter. Fraction 0 gives the center raised by the full height, and
        // fraction 1 gives the boundary raised by wallHeight. At 0.5 both the cosine and the sine
        // are about 0.707.
        float angle = Math.Max(0f, Math.Min(1f, fraction)) * 3.1415927f * 0.5f;
        float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
        return new BehemothAllyPoint(center.X + (boundary.X - center.X) * cos,
            center.Y + (boundary.Y - center.Y) * cos + wallHeight + (height - wallHeight) * sin,
            center.Z + (boundary.Z - center.Z) * cos);
    }
    /// <summary>
    /// Requires a hostile, living target at a finite distance from 1 to 900, with a finite aim dot
    /// product at or above the fixed threshold.
    /// </summary>
    public static bool CanLock(bool hostile, bool alive, float distance, float aimDot) { return hostile && alive && Finite(distance) && distance >= 1 && distance <= 900 && Finite(aimDot) && aimDot >= 0.9659257899736147f; }
    /// <summary>
    /// Zero is never accepted, and a sequence must strictly exceed the previous one, so repeated or
    /// older values are rejected.
    /// </summary>
    public static bool LockSequence(uint sequence, uint previous) { return sequence != 0 && sequence > previous; }
}

/// <summary>Fires once when health falls to 30% or below; it rearms only after health rises above 35%.</summary>
public sealed class BehemothPylonLatch {
    /// <summary>
    /// Starts armed, so the first drop to 30% or below fires.
    /// </summary>
    bool ready = true;
    /// <summary>
    /// Non-finite readings change nothing. The sequence 0.29, 0.25, 0.33, 0.36, 0.30 returns true,
    /// false, false, false, true, because only 0.36 rearms the latch.
    /// </summary>
    public bool Observe(float health) {
        if (!BehemothSupportRules.Finite(health)) return false;
        if (health > 0.35f) ready = true;
        if (health > 0.30f || !ready) return false;
        ready = false;
        return true;
    }
}

public static class BehemothHubRules {
    public const int PersistentBolts = 2;
    public const float ShutdownSeconds = 8f;

    /// <summary>
    /// A living hub has full power. A dead hub fades from 1 to 0 over ShutdownSeconds along a
    /// smoothstep curve: age 2 gives 0.84375 and age 4 gives 0.5. A non-finite age gives 0.
    /// </summary>
    public static float Power(bool dead, float age) {
        if (!dead) return 1f;
        if (!BehemothSupportRules.Finite(age)) return 0f;
        float t = Math.Max(0f, Math.Min(1f, age / ShutdownSeconds));
        return 1f - t * t * (3f - 2f * t);
    }
    public static float ShutdownAngle(float start, float speed, float age, float seconds) {
        if (!BehemothSupportRules.Finite(start) || !BehemothSupportRules.Finite(speed) ||
            !BehemothSupportRules.Finite(age) || !BehemothSupportRules.Finite(seconds) || seconds <= 0f) return start;
        // Age is clamped to the range 0 to seconds, so the angle stops advancing once spin-down
        // ends. With speed 360 over 8 seconds, the final angle is start + 360 × (8 − 4) = start +
        // 1440.
        float t = Math.Max(0f, Math.Min(seconds, age));
        // Integral of a linear deceleration: the total revolutions equal the continuously sampled path.
        return start + speed * (t - t * t / (2f * seconds));
    }
    public static float ShutdownSpeed(float speed, float age, float seconds) {
        if (!BehemothSupportRules.Finite(speed) || !BehemothSupportRules.Finite(age) ||
            !BehemothSupportRules.Finite(seconds) || seconds <= 0f) return 0f;
        // Linear decrease to 0 at the given seconds, which is the rate at which ShutdownAngle
        // advances. Age 2 of 8 keeps 75% of the speed, and a negative age is treated as 0.
        return speed * Math.Max(0f, 1f - Math.Max(0f, age) / seconds);
    }
    public static float DamageSeverity(float health, bool dead) {
        // Zero above 30% health. At 30% and below it ramps linearly from 0.2 to 1: 0.3 gives 0.2,
        // 0.15 gives 0.6 and 0 gives 1. A dead hub is always 1.
        return dead ? 1f : !BehemothSupportRules.Finite(health) || health > 0.3f ? 0f :
            0.2f + 0.8f * Math.Max(0f, Math.Min(1f, (0.3f - health) / 0.3f));
    }
}
}
