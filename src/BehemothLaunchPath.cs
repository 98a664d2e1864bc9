using System;

namespace NormeRix.Behemoth
{
  // State of one loft: climb to the apex, cruise level to the point above the target, descend.
  public enum BehemothLoftPhase { Climb, Cruise, Drop }
  // The loft path as a pure integration: climb to an apex above the higher end, cruise level at
  // 75 m/s to the point above the target, then fall under 32 m/s². A moving target moves the aim
  // point and may raise the apex.
  public struct BehemothLoftFlight
  {
    public BehemothAllyPoint Position;
    public BehemothAllyPoint Velocity;
    public BehemothAllyPoint Goal;
    public BehemothLoftPhase Phase;
    public float Age;
    public float Apex;
    public BehemothLoftFlight(BehemothAllyPoint origin, BehemothAllyPoint velocity, BehemothAllyPoint goal)
    {
      Position = origin; Velocity = velocity; Goal = goal; Phase = BehemothLoftPhase.Climb; Age = 0;
      var run = new BehemothAllyPoint(goal.X - origin.X, 0, goal.Z - origin.Z).Length;
      // The apex clears the higher end by 18% of the horizontal run, between 45 and 100 m; a 300 m
      // run gives 54 m.
      Apex = Math.Max(origin.Y, goal.Y) + Math.Max(45f, Math.Min(100f, run * 0.18f));
    }
    public void Step(float delta, BehemothAllyPoint target, bool targetValid)
    {
      // Zero, negative or non-finite steps change nothing, not even the age.
      if (delta <= 0 || float.IsNaN(delta) || float.IsInfinity(delta)) return;
      Age += delta;
      // The aim point follows a valid target until the drop, and the apex rises to clear it.
      if (targetValid && Phase != BehemothLoftPhase.Drop)
      {
        Goal = target;
        // The apex only rises, and a rise during cruise sends the shell back to climbing with the
        // artillery launch velocity.
        if (Goal.Y + 25f > Apex)
        {
          Apex = Goal.Y + 25f;
          if (Phase == BehemothLoftPhase.Cruise)
          {
            Phase = BehemothLoftPhase.Climb;
            var d = new BehemothAllyPoint(Goal.X - Position.X, 0, Goal.Z - Position.Z);
            Velocity = d.Normalized * 23.25f + new BehemothAllyPoint(0, 49.85f, 0);
          }
        }
      }
      var left = delta;
      // At most three phase boundaries a step, each spending what the boundary took.
      for (var guard = 0; guard < 3 && left > 1e-06f; guard++)
      {
        if (Phase == BehemothLoftPhase.Climb)
        {
          // Climb speed is floored at 1 m/s in the time estimate so a slow or falling climb does
          // not divide by zero.
          var time = Math.Min(left, Math.Max(0, (Apex - Position.Y) / Math.Max(1f, Velocity.Y)));
          Position = Position + Velocity * time;
          left -= time;
          // A climb that has not reached the apex consumes the whole step, so the loop ends here.
          if (Position.Y >= Apex - 0.001f) { Position.Y = Apex; Phase = BehemothLoftPhase.Cruise; } else return;
        }
        else if (Phase == BehemothLoftPhase.Cruise)
        {
          var d = new BehemothAllyPoint(Goal.X - Position.X, 0, Goal.Z - Position.Z);
          var distance = d.Length;
          // Cruise heading is recomputed each step so it tracks the moving aim point.
          Velocity = d.Normalized * 75f;
          var time = Math.Min(left, distance / 75f);
          Position = Position + Velocity * time;
          left -= time;
          // On arrival the shell is snapped above the goal and begins its drop at 8 m/s downward.
          if (distance <= 75f * time + 0.001f)
          {
            Position.X = Goal.X; Position.Z = Goal.Z; Phase = BehemothLoftPhase.Drop; Velocity = new BehemothAllyPoint(0, -8f, 0);
          }
          else return;
        }
        else
        {
          // Exact constant-acceleration step: half of 32 m/s² times the squared time.
          Position = Position + Velocity * left + new BehemothAllyPoint(0, -16f * left * left, 0);
          Velocity.Y = Velocity.Y - 32f * left;
          left = 0;
        }
      }
    }
  }
}
