using System;

namespace NormeRix.Behemoth
{
  // The burst arithmetic in pure form: a finished or cancelled burst starts the reload, a
  // cancellation drops any remainder, and a burst that stops firing times out after two seconds.
  public sealed class BehemothAllyBurst
  {
    public int Remaining { get; private set; }
    public float NextShot { get; private set; }
    public float ReloadUntil { get; private set; }
    public float LastShot { get; private set; }
    public bool Active { get { return Remaining > 0; } }
    /// <summary>
    /// A new burst needs both the last burst finished or cancelled and the reload elapsed.
    /// </summary>
    public bool Ready(float now) { return !Active && now >= ReloadUntil; }
    public bool Begin(BehemothAllyKind kind, float now)
    {
      if (!Ready(now)) return false;
      Remaining = BehemothAllyBalance.BurstCount(kind);
      NextShot = now;
      LastShot = now;
      return true;
    }
    public bool Due(float now) { return Active && now >= NextShot; }
    public void Fired(BehemothAllyKind kind, float now, float attackSpeed)
    {
      // Firing off schedule is treated as a caller error, so a shot count never goes below zero.
      if (!Due(now)) throw new InvalidOperationException("Salvo fired before its schedule");
      Remaining--;
      LastShot = now;
      // The last shot of a burst starts the reload from that shot's time, not from the burst
      // start.
      if (Active) NextShot = now + BehemothAllyBalance.ShotGap(kind, attackSpeed); else ReloadUntil = now + BehemothAllyBalance.Reload(kind);
    }
    /// <summary>
    /// Measured from the later of the last shot and the scheduled next shot, so a long scheduled
    /// gap does not count as stalling.
    /// </summary>
    public bool TimedOut(float now) { return Active && now - Math.Max(LastShot, NextShot) > 2f; }
    public void Cancel(BehemothAllyKind kind, float now)
    {
      // Cancelling an idle burst must not restart the reload.
      if (!Active) return;
      Remaining = 0;
      ReloadUntil = now + BehemothAllyBalance.Reload(kind);
    }
  }
}
