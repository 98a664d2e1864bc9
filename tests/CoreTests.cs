/*
 * Drives the core meltdown end to end through PluginHost and GameHost, then checks the pure rules
 * underneath it. The host tests lower the survivor's health with HitTo and advance frames with
 * PluginHost.Step. They read results from three places: the private message sequence counter
 * (Sent), objects found in the scene, and the log. Frame counts are set against 1/60 s steps, so a
 * count just past a threshold proves an event fires and one just short proves it has not. The last
 * four tests feed BehemothCoreClock, BehemothCoreRules, BehemothMegaBombWallRules and
 * BehemothCoreMessage edge values directly, and the wall test also runs its damage on a host.
 */
using System;
using System.Linq;
using System.Reflection;
using NormeRix.Behemoth.MegaBombV13;
using NormeRix.Behemoth.Runtime010;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace NormeRix.Behemoth.Tests
{
    /// <summary>Core meltdown and Mega Bomb: warnings, the host countdown and blast, the client countdown, the visual.</summary>
    public class CoreTests
    {
        // Each core message the host broadcasts takes the next sequence number.
        static uint Sent => (uint)typeof(BehemothCoreMessage).GetField("nextSequence", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        /// <summary>
        /// Joins this frame's GUI.FrameText entries into one string, so Assert.Contains can match a
        /// banner whichever entry it lands in.
        /// </summary>
        static string Hud => string.Join(" | ", GUI.FrameText);
        static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();
        /// <summary>
        /// A cue counts as playing while any BehemothAudioVoice in the scene carries it, so the
        /// check turns false only once no voice holds that cue.
        /// </summary>
        static bool Playing(string cue) => All<BehemothAudioVoice>().Any(v => v.Cue == cue);

        // A hit from the world, as the start's --damage gives: leaves the body at this share of its health (armor counted).
        static void HitTo(CharacterBody body, float fraction)
        {
            var health = body.healthComponent;
            // Takes the damage that would bring combinedHealth down to fraction of
            // fullCombinedHealth and scales it by (100 + armor) / 100, the inverse of the 100 /
            // (100 + armor) factor the wall test divides out. Example: 1000 of 1000 health, armor
            // 20, fraction .25 gives (1000 - 250) × 1.2 = 900 dealt, 750 after armor, 250 left. A
            // fraction of 0 or below uses 1e9 instead, a killing hit.
            float damage = fraction > 0 ? (health.combinedHealth - fraction * health.fullCombinedHealth) * (100f + body.armor) / 100f : 1e9f;
            health.TakeDamage(new DamageInfo { damage = damage, position = body.corePosition });
        }

        [Fact]
        public void FallingHealthSendsTheTiersAndTheClientShowsSmokeThenAlarmAndArcs()
        {
            var body = PluginHost.NewRun();
            // Snapshot of the counter; the later asserts count messages relative to it.
            uint sent = Sent;
            HitTo(body, .25f); PluginHost.Step();
            Assert.Equal(sent + 2, Sent); // the pylon crash and the Damaged tier, which shows no smoke
            Assert.True(Playing("CorePylonCrash"));
            // No warning effect may be running yet: the Damaged tier shows nothing.
            Assert.DoesNotContain(All<BehemothCoreWarningFx>(), fx => !fx.Stopped);
            // .15 is in the Smoke tier. Exactly one running warning effect must exist, its
            // particle emission must be on, and the alarm must still be silent.
            HitTo(body, .15f); PluginHost.Step();
            var smoke = Assert.Single(All<BehemothCoreWarningFx>(), fx => !fx.Stopped);
            Assert.True(smoke.GetComponentInChildren<ParticleSystem>().emission.enabled);
            Assert.False(Playing("CoreAlarm"));
            // .05 reaches Critical. sent + 4 counts the two earlier messages plus Smoke and
            // Critical, and the same effect now has six enabled arcs.
            HitTo(body, .05f); PluginHost.Step();
            Assert.Equal(sent + 4, Sent);
            Assert.True(Playing("CoreAlarm"));
            Assert.Equal(6, smoke.GetComponentsInChildren<LineRenderer>().Count(l => l.enabled));
            // 46 steps of 1/60 s are about 0.77 s, just past one 0.75 s resend interval, so
            // exactly one more message is counted.
            PluginHost.Step(46); // a held tier is sent again every 0.75 s
            Assert.Equal(sent + 5, Sent);
        }

        [Fact]
        public void DeathCountsDownHoldingTheRunThenTheBlastHitsOnlyInsideAndTheWreckGoes()
        {
            var body = PluginHost.NewRun();
            var master = body.master;
            var inside = GameHost.SpawnMonster(new Vector3(40, 0, 0));
            var outside = GameHost.SpawnMonster(new Vector3(0, 0, 300));
            var friend = GameHost.SpawnMonster(new Vector3(-40, 0, 0), TeamIndex.Player);
            // A fraction of 0 kills the survivor and starts the meltdown; the log must name the 50
            // s countdown and the 4 s voice.
            HitTo(body, 0); PluginHost.Step();
            Assert.True(PluginHost.Logged("Behemoth meltdown") && PluginHost.Logged(": 50 s countdown, voice 4 s"));
            // preventGameOver keeps the run open while the dead survivor's countdown plays out.
            Assert.True(master.preventGameOver);
            uint sent = Sent;
            // 100 steps are about 1.67 s, which covers the resends at 0.75 s and 1.5 s, hence sent
            // + 2.
            PluginHost.Step(100); // the countdown goes out every 0.75 s
            Assert.Equal(sent + 2, Sent);
            // 1 + 100 + 2899 = 3000 frames, 50 s after the death, when the detonation voice
            // starts.
            PluginHost.Step(3000 - 101);
            Assert.True(Playing("CoreDetonate")); // the voice at 50 s
            PluginHost.Step(240);
            Assert.False(PluginHost.Logged("detonated once"));
            PluginHost.Step(); // 50 s + 4 s voice: 3241 frames after the death (54 s of summed 1/60 s steps fall just short at 3240)
            // The two targets are inside and friend, each 40 m from the core; outside, at 300 m,
            // is beyond 250 m and is not counted.
            Assert.True(PluginHost.Logged("detonated once: 2 targets within 250 m, damage=" + BehemothCoreRules.Damage(body.damage)));
            Assert.False(inside.healthComponent.alive || friend.healthComponent.alive); // friendly fire
            // The instant blast leaves outside untouched; only the travelling wall reaches it.
            Assert.Equal(outside.healthComponent.fullHealth, outside.healthComponent.health);
            // Advances the one wall object by 14 s directly instead of stepping frames.
            Assert.Single(All<BehemothMegaBombWallDamage>()).Step(14f); // 14 s on, the wall has swept past 300 m
            Assert.False(outside.healthComponent.alive); // 2000% of the survivor's 500 damage
            Assert.Single(All<BehemothRecordedMegaBombAudio>()); // the recorded Mega Bomb (setting on)
            PluginHost.Step(180);
            // Unity's bool operator reports a destroyed object as false, so this checks the wreck
            // was removed within the 180 frames (3 s).
            Assert.False(body);
            Assert.False(master.preventGameOver); // released once the 3 s aftermath is over
        }

        [Fact]
        public void ClientCountdownShowsSphereBeamEngineMeltdownAndBanner()
        {
            var body = PluginHost.NewRun();
            var ally = GameHost.SpawnMonster(new Vector3(100, 0, 0), TeamIndex.Player);
            // 62 frames, just over 1 s after the death, so the banner shows 49 s left.
            HitTo(body, 0); PluginHost.Step(61);
            Assert.Contains("CORE MELTDOWN — 49 s  |  250 m BLAST  |  FRIENDLY FIRE", Hud);
            var zone = Assert.Single(All<BehemothCoreDangerZone>());
            Assert.Single(All<BehemothCoreEngineFx>());
            Assert.True(Playing("CoreAlarm"));
            Assert.False(PluginHost.Logged("failed"));
            // A second local player, alive inside the sphere, is told the way out and gets the green beam.
            LocalUserManager.readOnlyLocalUsersList[0].cachedMaster = ally.master;
            PluginHost.Step();
            // DistanceToSafety(200, 0, 0) is 50.1, so 100 m out leaves 150.1, which the banner
            // shows as 151 m.
            Assert.Contains("EVACUATE — 151 m TO SAFETY  |  FOLLOW GREEN BEAM", Hud);
            var beam = zone.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "Local route out of the core blast");
            Assert.True(beam.enabled);
            // The beam's far end, lowered by one unit, must lie 252 m from the zone centre to two
            // decimals, beyond the 250 m blast edge.
            Assert.Equal(252f, Vector3.Distance(beam.GetPosition(1) - Vector3.up, zone.Center), 2);
        }

        [Fact]
        public void RunChangeCancelsTheCountdownAndReleasesTheRun()
        {
            var body = PluginHost.NewRun();
            var master = body.master;
            HitTo(body, 0); PluginHost.Step();
            Assert.True(master.preventGameOver);
            // Destroying the Run object ends the run; one step later the countdown must have
            // released preventGameOver.
            Object.Destroy(Run.instance.gameObject); PluginHost.Step();
            Assert.False(master.preventGameOver);
        }

        [Fact]
        public void MegaBombPlaysRecordingElseBundleElseCoreMeshFallbackOncePerId()
        {
            PluginHost.NewRun();
            // Held by reflection so the test can plant a prefab and clear it again.
            var prefab = typeof(BehemothMegaBombFx).GetField("prefab", BindingFlags.NonPublic | BindingFlags.Static);
            BehemothMegaBombFx.Spawn(901, Vector3.zero, BehemothCoreFx.Root);
            // A second Spawn with the same id 901 must not add another recording.
            BehemothMegaBombFx.Spawn(901, Vector3.zero, BehemothCoreFx.Root);
            Assert.Single(All<BehemothRecordedMegaBombAudio>());
            // With the recording setting off, the other paths are taken. The finally block turns
            // the setting back on and clears prefab for later tests.
            BehemothConfig.RecordedMegaBomb.Value = false;
            try
            {
                BehemothMegaBombFx.Spawn(902, Vector3.zero, BehemothCoreFx.Root);
                // With no prefab set, the fallback is the core-mesh explosion with eight exploded
                // layers, the same eight transforms BombModelAcceptsShippedFile expects.
                var fallback = Assert.Single(All<BehemothCoreExplosionFx>());
                Assert.Equal(8, fallback.transform.Find("Exploded supplied bomb layers").childCount); // behemoth_core.bin
                Assert.True(Playing("CoreMegaBomb"));
                // A bare GameObject with the bundle's name is enough to send Spawn down the bundle
                // path. The effect and its playback appear after one step.
                prefab.SetValue(null, new GameObject("TU1_MegaBomb_VisualsOnly")); // as the bundle would give
                BehemothMegaBombFx.Spawn(903, Vector3.zero, BehemothCoreFx.Root);
                PluginHost.Step();
                Assert.Single(All<TU1MegaBombEffect>());
                Assert.Single(All<BehemothMegaBombPlayback>());
            }
            finally { BehemothConfig.RecordedMegaBomb.Value = true; prefab.SetValue(null, null); }
        }

        [Fact]
        public void TitanDeathPlaysItsMegaBombNineSecondsLater()
        {
            PluginHost.NewRun();
            // Summons the titan ally on the player team from its master prefab and takes its body.
            var titan = new MasterSummon { masterPrefab = BehemothAllyContent.Masters[(int)BehemothAllyKind.Titan], position = new Vector3(60, 0, 0), teamIndexOverride = TeamIndex.Player }.Perform().GetBody();
            // 539 frames are about 8.98 s after the kill, still short of 9 s. Two more frames,
            // about 9.02 s, bring the recorded blast player.
            HitTo(titan, 0); PluginHost.Step(539);
            Assert.Empty(All<BehemothRecordedSuicideBlastPlayer>());
            PluginHost.Step(2);
            Assert.Single(All<BehemothRecordedSuicideBlastPlayer>());
            Assert.True(Playing("TitanExplosion"));
        }

        [Fact]
        public void ClockFiresVoiceBlastAndCompleteOnceEach()
        {
            // Voice length 4 s. The Advance calls show the voice at 50 s, the blast 4 s later and
            // completion 3 s after that.
            var clock = new BehemothCoreClock(4);
            Assert.Equal(BehemothCoreEvents.None, clock.Advance(49.99f));
            // NaN and negative steps are ignored: the clock stays at 49.99 s, so the next .01
            // reaches 50.
            Assert.Equal(BehemothCoreEvents.None, clock.Advance(float.NaN));
            Assert.Equal(BehemothCoreEvents.None, clock.Advance(-1));
            Assert.Equal(BehemothCoreEvents.Voice, clock.Advance(.01f));
            Assert.Equal(BehemothCoreEvents.Blast, clock.Advance(4));
            Assert.Equal(BehemothCoreEvents.Complete, clock.Advance(3));
            // After Complete nothing fires again, however large the step.
            Assert.Equal(BehemothCoreEvents.None, clock.Advance(100));
            // One step of 63 = 50 + 10 + 3 with a 10 s voice crosses all three moments and returns
            // all three flags combined.
            Assert.Equal(BehemothCoreEvents.Voice | BehemothCoreEvents.Blast | BehemothCoreEvents.Complete, new BehemothCoreClock(10).Advance(63));
            // Voice lengths of 0, above 10 and NaN are refused, which matches the voiceSeconds <=
            // 10 that the core plan test checks.
            foreach (float bad in new[] { 0f, 10.5f, float.NaN })
                Assert.Throws<ArgumentOutOfRangeException>(() => new BehemothCoreClock(bad));
        }

        [Fact]
        public void CoreRulesGiveTiersDamageReachAndWayOut()
        {
            // Above .3 the tier falls back to Healthy even from Critical; .3, .2 and .1 give
            // Damaged, Smoke and Critical; NaN keeps the tier passed in.
            Assert.Equal(BehemothCoreWarning.Healthy, BehemothCoreRules.Warning(BehemothCoreWarning.Critical, .31f));
            Assert.Equal(BehemothCoreWarning.Damaged, BehemothCoreRules.Warning(BehemothCoreWarning.Healthy, .3f));
            Assert.Equal(BehemothCoreWarning.Smoke, BehemothCoreRules.Warning(BehemothCoreWarning.Healthy, .2f));
            Assert.Equal(BehemothCoreWarning.Critical, BehemothCoreRules.Warning(BehemothCoreWarning.Healthy, .1f));
            Assert.Equal(BehemothCoreWarning.Smoke, BehemothCoreRules.Warning(BehemothCoreWarning.Smoke, float.NaN));
            // Damage is 500 times the damage stat (2 gives 1000). NaN gives 0, and float.MaxValue
            // is capped at float.MaxValue / 1024 instead of growing to infinity.
            Assert.Equal(1000f, BehemothCoreRules.Damage(2));
            Assert.Equal(0f, BehemothCoreRules.Damage(float.NaN));
            Assert.Equal(float.MaxValue / 1024f, BehemothCoreRules.Damage(float.MaxValue));
            // The 250 m edge itself counts as inside. (200, 0, 151) lies √(200² + 151²) ≈ 250.6 m
            // out and is excluded.
            Assert.True(BehemothCoreRules.InBlast(0, 250, 0));
            Assert.False(BehemothCoreRules.InBlast(200, 0, 151));
            // Safety starts at 250.1 m: 200 m out leaves 50.1, the edge leaves .1 and a point
            // already outside gives 0. An infinite coordinate yields NaN.
            Assert.Equal(50.1f, BehemothCoreRules.DistanceToSafety(200, 0, 0), 3);
            Assert.Equal(.1f, BehemothCoreRules.DistanceToSafety(0, 0, 250), 3);
            Assert.Equal(0f, BehemothCoreRules.DistanceToSafety(300, 0, 0));
            Assert.True(float.IsNaN(BehemothCoreRules.DistanceToSafety(float.PositiveInfinity, 0, 0)));
        }

        [Fact]
        public void WallHitsWhatItSweepsWithinItsHeightAtTwentyTimesTheDamage()
        {
            // The wall deals 20 times the damage it is given (50 gives 1000) and nothing for
            // negative input.
            Assert.Equal(1000f, BehemothMegaBombWallRules.Damage(50));
            Assert.Equal(0f, BehemothMegaBombWallRules.Damage(-1));
            Assert.True(BehemothMegaBombWallRules.RadialContact(90, 100, 95, 95, 2));
            Assert.False(BehemothMegaBombWallRules.RadialContact(90, 100, 50, 50, 2)); // already behind the front
            Assert.False(BehemothMegaBombWallRules.RadialContact(90, 100, 110, 110, 2)); // not reached yet
            // Contact keeps the radial case and adds two more checks. It fails when the 0–3 pair
            // becomes 6–9 (above the wall) or when the last argument falls to 0 (faded out).
            Assert.True(BehemothMegaBombWallRules.Contact(90, 100, 95, 95, 2, 0, 3, 5, 1));
            Assert.False(BehemothMegaBombWallRules.Contact(90, 100, 95, 95, 2, 6, 9, 5, 1)); // above the wall
            Assert.False(BehemothMegaBombWallRules.Contact(90, 100, 95, 95, 2, 0, 3, 5, 0)); // faded out
            // On the host: an enemy swept by the ring is hit once; the owner's team is spared without friendly fire.
            var body = PluginHost.NewRun();
            var enemy = GameHost.SpawnMonster(new Vector3(30, 0, 0));
            var friend = GameHost.SpawnMonster(new Vector3(0, 0, 30), TeamIndex.Player);
            // With 1 as its damage argument, the wall hits for Damage(1) = 20, the figure the
            // range check below uses; the final false spares the Player team.
            BehemothMegaBombWallDamage.Start(body, Vector3.zero, 1, 2, TeamIndex.Player, false);
            // 75 frames are 1.25 s, enough for the ring to pass the enemy at 30 m.
            PluginHost.Step(75); // the ring reaches 30 m after about 1 s
            float dealt = enemy.healthComponent.fullHealth - enemy.healthComponent.health;
            // The upper bound is one 20-point hit after armor, so anything above it means a second
            // hit; the lower 15 leaves room for health regained since.
            Assert.InRange(dealt, 15f, 20f * 100f / (100f + enemy.armor)); // one hit of 20 (then some regeneration)
            Assert.Equal(friend.healthComponent.fullHealth, friend.healthComponent.health);
        }

        [Fact]
        public void CoreMessageIsDroppedForAnotherSceneAZeroOrRepeatedSequence()
        {
            PluginHost.NewRun();
            // Builds a countdown with scale 1 for the active scene unless another scene name is
            // given.
            BehemothCoreMessage Countdown(uint core, uint sequence, string scene = null) => new BehemothCoreMessage
                { Kind = BehemothCoreKind.Countdown, Core = core, Sequence = sequence, Scale = 1, Scene = scene ?? SceneManager.GetActiveScene().name };
            // Neither a message for another scene nor one with sequence 0 creates a danger zone.
            Countdown(1, 4000000001, "another scene").OnReceived();
            Countdown(2, 0).OnReceived();
            Assert.Empty(All<BehemothCoreDangerZone>());
            // The first acceptable sequence creates the zone.
            Countdown(3, 4000000002).OnReceived();
            Assert.Single(All<BehemothCoreDangerZone>());
            Countdown(4, 4000000002).OnReceived(); // the same sequence again: already played
            Assert.Single(All<BehemothCoreDangerZone>());
            // Scale 9 is refused even with a fresh sequence, so there is still one zone.
            var bad = Countdown(5, 4000000003); bad.Scale = 9; bad.OnReceived();
            Assert.Single(All<BehemothCoreDangerZone>());
        }
    }
}
