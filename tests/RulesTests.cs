/*
 * Unit tests for the Behemoth runtime's rule helpers: piloting eligibility and the pilot ledger,
 * titan sequence and animation maths, attack timing, snapshot playback, blast colouring,
 * support-area geometry and scaling, and body-size migration. Static rules are called with literal
 * inputs. The ledger, attack and playback objects are driven through a fixed sequence of calls,
 * and each assert depends on the state left by the calls before it.
 */
using NormeRix.Behemoth;
using NormeRix.Behemoth.Runtime010;
using Xunit;

namespace NormeRix.Behemoth.Tests
{
    public class PilotingRulesTests
    {
        [Fact]
        public void OnlyDrivableTanksAreBoardable()
        {
            Assert.True(BehemothPilotingRules.Boardable(BehemothAllyKind.Heavy));
            Assert.True(BehemothPilotingRules.Boardable(BehemothAllyKind.Megaron));
            Assert.False(BehemothPilotingRules.Boardable(BehemothAllyKind.Turret));
            Assert.False(BehemothPilotingRules.Boardable(BehemothAllyKind.DropZone));
            Assert.False(BehemothPilotingRules.Boardable(BehemothAllyKind.Titan));
        }

        [Fact]
        public void InputIsFreshOnlyWithinTheTimeout()
        {
            // The asserts put the freshness window above 0.3 s and within 0.5 s. A second argument
            // later than the first, or a NaN first argument, counts as stale.
            Assert.True(BehemothPilotingRules.Fresh(10f, 9.7f));
            Assert.False(BehemothPilotingRules.Fresh(10f, 9.5f));
            Assert.False(BehemothPilotingRules.Fresh(10f, 10.1f));
            Assert.False(BehemothPilotingRules.Fresh(float.NaN, 10f));
        }

        [Fact]
        public void LedgerKeepsOneDriverPerVehicleAndOneVehiclePerRider()
        {
            var ledger = new BehemothPilotLedger();
            // Rider 0, a rider whose id equals the vehicle id, and a non-boardable kind are all
            // refused before any seat is taken.
            Assert.False(ledger.Board(0, 5, BehemothAllyKind.Heavy));
            Assert.False(ledger.Board(5, 5, BehemothAllyKind.Heavy));
            Assert.False(ledger.Board(1, 5, BehemothAllyKind.Turret));
            Assert.True(ledger.Board(1, 5, BehemothAllyKind.Heavy));
            // Once vehicle 5 has a driver, a second rider is refused, and rider 1 cannot hold a
            // second vehicle.
            Assert.False(ledger.Board(2, 5, BehemothAllyKind.Heavy));
            Assert.False(ledger.Board(1, 6, BehemothAllyKind.Heavy));
            Assert.Equal(1u, ledger.Driver(5));
            // Release is keyed by rider. Afterwards Driver reports 0 for the empty seat, and a
            // Medium can board again.
            ledger.Release(1);
            Assert.Equal(0u, ledger.Driver(5));
            Assert.True(ledger.Board(2, 5, BehemothAllyKind.Medium));
        }
    }

    public class TitanRulesTests
    {
        [Fact]
        public void SequenceIdsSurviveWraparound()
        {
            // Ids compare modulo wraparound: 1 beats 0xFFFFFFFF because the counter wrapped, and 7
            // beats 0.
            Assert.True(BehemothTitanRules.Newer(1, 0xFFFFFFFF));
            Assert.False(BehemothTitanRules.Newer(0, 5));
            Assert.False(BehemothTitanRules.Newer(4, 5));
            Assert.True(BehemothTitanRules.Newer(7, 0));
        }

        [Fact]
        public void SampleLoopsOrHoldsTheLastFrame()
        {
            // The expected values fit 4 s into a 3 s clip of 10 frames. Looping wraps to 1 s, a
            // third of the clip, which is frame 3.333. Held, it stops on frame 9, the last index.
            // A zero length yields frame 0.
            Assert.Equal(3.333f, BehemothTitanRules.Sample(4f, 3f, 10, true), 3);
            Assert.Equal(9f, BehemothTitanRules.Sample(4f, 3f, 10, false));
            Assert.Equal(0f, BehemothTitanRules.Sample(1f, 0f, 10, true));
        }

        [Fact]
        public void LandMarksCountOncePerCycle()
        {
            // The single land mark sits at 0.5 in a cycle of length 2. Stepping from 2.4 to 2.6
            // crosses the same mark one period later. A backwards step and a step spanning a whole
            // period both report no landing.
            var lands = new[] { 0.5f };
            Assert.True(BehemothTitanRules.Landed(0.4f, 0.6f, 2f, lands));
            Assert.True(BehemothTitanRules.Landed(2.4f, 2.6f, 2f, lands));
            Assert.False(BehemothTitanRules.Landed(0.6f, 0.4f, 2f, lands));
            Assert.False(BehemothTitanRules.Landed(0f, 2f, 2f, lands));
            Assert.True(BehemothTitanRules.Footstep(1.1f, 1.2f));
            Assert.False(BehemothTitanRules.Footstep(1.2f, 2.0f));
        }

        [Fact]
        public void AttackImpactsOnceAndReloadsFromItsStart()
        {
            // Tick reports the impact once, then the attack goes inactive. ReadyAt counts from the
            // start at 10, not from the impact.
            var attack = new BehemothTitanAttack();
            Assert.True(attack.Begin(10f));
            Assert.False(attack.Begin(10.5f));
            Assert.False(attack.Tick(10.5f));
            Assert.True(attack.Tick(20f));
            Assert.False(attack.Active);
            Assert.Equal(10f + BehemothTitanRules.StrikeSeconds + BehemothTitanRules.ReloadSeconds, attack.ReadyAt);
            Assert.False(attack.Begin(15f));
            // Die blocks Begin outright. After Revive at 100, a start is refused at 101 and
            // accepted at 104.
            attack.Die();
            Assert.False(attack.Begin(100f));
            attack.Revive(100f);
            Assert.False(attack.Begin(101f));
            Assert.True(attack.Begin(104f));
        }

        [Fact]
        public void PlaybackTakesOnlyNewerSnapshotsAndStepsOncePerStride()
        {
            var playback = new BehemothTitanPlayback();
            // A repeated id 1 is rejected, and so is pose value 7 even with a newer id.
            Assert.True(playback.Snapshot(BehemothTitanPose.Walk, 1f, 1));
            Assert.False(playback.Snapshot(BehemothTitanPose.Idle, 0f, 1));
            Assert.False(playback.Snapshot((BehemothTitanPose)7, 0f, 2));
            Assert.True(playback.Snapshot(BehemothTitanPose.Walk, 5f, 2));
            // Age stays 1 after the second accepted snapshot. Advance reports a step for the first
            // 0.2 s but not the next, while Age accumulates both.
            Assert.Equal(1f, playback.Age);
            Assert.True(playback.Advance(0.2f));
            Assert.False(playback.Advance(0.2f));
            Assert.Equal(1.4f, playback.Age, 4);
        }

        [Fact]
        public void BlastTintFollowsTheBrightestChannel()
        {
            // The brightest input channel, 0.8, becomes red. Flame scales green to 0.72 of that
            // peak.
            BehemothTitanBlastRules.Tint(0.5f, 0.8f, 0.2f, false, out var r, out var g, out var b);
            Assert.Equal(0.8f, r, 4); Assert.Equal(0.176f, g, 4); Assert.Equal(0.012f, b, 4);
            BehemothTitanBlastRules.Flame(0.5f, 0.8f, 0.2f, 2f, out r, out g, out _);
            Assert.Equal(0.8f * 0.72f, g, 4);
            Assert.True(BehemothTitanBlastRules.WhiteWall("Late_Expanding_Cap_3"));
            Assert.False(BehemothTitanBlastRules.WhiteWall(null));
        }
    }

    public class SupportRulesTests
    {
        [Fact]
        public void InsideCountsTheBoundaryAndRejectsBadInput()
        {
            // The point (3,4,0) lies exactly 5 from the origin, so the boundary counts as inside.
            // A zero radius refuses even the centre, and NaN is rejected.
            Assert.True(BehemothSupportRules.Inside(0, 0, 0, 3, 4, 0, 5));
            Assert.False(BehemothSupportRules.Inside(0, 0, 0, 3, 4, 0.1f, 5));
            Assert.False(BehemothSupportRules.Inside(0, 0, 0, 0, 0, 0, 0));
            Assert.False(BehemothSupportRules.Inside(float.NaN, 0, 0, 0, 0, 0, 5));
        }

        [Fact]
        public void MultipliersAndGainFollowTheirScales()
        {
            // The results fit 1 minus value/10000 with a floor of 0.01 and a cap of 1. The
            // cooldown multiplier mirrors it upward.
            Assert.Equal(0.75f, BehemothSupportRules.SpeedMultiplier(2500), 5);
            Assert.Equal(0.01f, BehemothSupportRules.SpeedMultiplier(20000), 5);
            Assert.Equal(1f, BehemothSupportRules.SpeedMultiplier(-50), 5);
            Assert.Equal(1.25f, BehemothSupportRules.CooldownMultiplier(2500), 5);
            // The expected gain fits 1 - (12 - 10) / 5 = 0.6. A zero third argument gives 0.
            Assert.Equal(0.6f, BehemothSupportRules.SphereAudioGain(12, 10, 5), 5);
            Assert.Equal(0f, BehemothSupportRules.SphereAudioGain(12, 10, 0), 5);
            Assert.Equal(0.5f, BehemothSupportRules.Fade(0f, true, 0.5f, 1f), 5);
            Assert.Equal(0f, BehemothSupportRules.Fade(0.25f, false, 0.5f, 1f), 5);
        }

        [Fact]
        public void PickupExtentsSwapWithAQuarterTurn()
        {
            // A 90-degree yaw swaps the footprint: half of 10 lands on x and half of 4 on z, while
            // the vertical extent stays 1.2.
            BehemothSupportRules.PickupExtents(4, 10, 90, 0, 0, out var x, out var y, out var z);
            Assert.Equal(5f, x, 3); Assert.Equal(2f, z, 3); Assert.Equal(1.2f, y, 3);
        }

        [Fact]
        public void BodySizeMigratesOnlyTheLegacyDefaults()
        {
            // 1.012 and 1.1 are migrated to 1.3, while a custom size such as 1.05 is kept.
            Assert.Equal(1.3f, BehemothBodySize.Migrate(1.012f, 1.3f));
            Assert.Equal(1.3f, BehemothBodySize.Migrate(1.1f, 1.3f));
            Assert.Equal(1.05f, BehemothBodySize.Migrate(1.05f, 1.3f));
        }
    }
}
