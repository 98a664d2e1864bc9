/*
 * Tests for the Behemoth ally system, from content built at load through deployment, placement,
 * orders, firing, stat scaling and client snapshots. Tests that need a live game go through Run.
 * Run starts a run with PluginHost and drives frames with PluginHost.Step and Press. Input is
 * simulated by moving the mouse with Aim and pressing keys, and results are read from spawned
 * bodies, named effect objects and the HUD text that the GUI stub records each frame. Pure rule
 * tests build BehemothDeploymentBudget or BehemothAllyBurst directly and pass the clock by hand.
 * Static state changed by a test, such as a config value or a stat hook, is put back in a finally
 * block.
 */
using System;
using System.Linq;
using NormeRix.Behemoth.Runtime010;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace NormeRix.Behemoth.Tests
{
    public class AllyTests
    {
        /// <summary>
        /// The `b &amp;&amp;` check uses Unity's overloaded bool, so bodies that are destroyed but
        /// still in the static instance list are skipped before GetComponent is called on them.
        /// </summary>
        static CharacterBody[] Allies(BehemothAllyKind kind) =>
            CharacterBody.readOnlyInstancesList.Where(b => b && b.GetComponent<BehemothAllyUnit>() && b.GetComponent<BehemothAllyUnit>().Kind == kind).ToArray();
        /// <summary>
        /// GUI.FrameText holds only the strings drawn since the last GUI.BeginFrame cleared it, so
        /// this is the HUD as of the most recent frame stepped.
        /// </summary>
        static string Hud() => string.Join(" | ", GUI.FrameText);
        /// <summary>
        /// Effects are found by the exact name of their GameObject, so a rename of a visual breaks
        /// the test that looks for it. The search covers every Transform in the scene.
        /// </summary>
        static bool Exists(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.name == name);

        // The camera rig turns with the mouse: +100 X is 20° to the right, +60 Y raises the aim from 20° to 8° down,
        // so the aim ray meets the ground about 12 m ahead of the Behemoth.
        static void Aim(float x, float y = 60f) { Input.SetMousePosition(new Vector3(x, y, 0f)); PluginHost.Step(2); }
        /// <summary>
        /// The first press arms placement and shows the aim circle, and the second press places the
        /// unit. Each press is held for three frames.
        /// </summary>
        static void Twice(KeyCode key) { PluginHost.Press(key, 3); PluginHost.Press(key, 3); }
        /// <summary>
        /// Spawns an ally directly through MasterSummon with the team limit ignored. The deployment
        /// keys, budget and placement checks play no part in this spawn.
        /// </summary>
        static CharacterBody Summon(CharacterBody owner, BehemothAllyKind kind, Vector3 at) =>
            new MasterSummon { masterPrefab = BehemothAllyContent.Masters[(int)kind], position = at, summonerBodyObject = owner.gameObject, ignoreTeamMemberLimit = true }.Perform().GetBody();
        /// <summary>
        /// 50000 health is far above any damage dealt here, so the enemy survives, and damage is
        /// read as 50000 minus the current health. Health is set after RecalculateStats so that it
        /// matches the new maximum.
        /// </summary>
        static CharacterBody Enemy(Vector3 at, float health = 50000f)
        {
            var enemy = GameHost.SpawnMonster(at);
            enemy.baseMaxHealth = health; enemy.RecalculateStats(); enemy.healthComponent.health = health;
            return enemy;
        }
        // Runs the body with the mouse back at rest afterwards, so the next test's camera starts untouched.
        static void Run(Action<CharacterBody> test)
        {
            var body = PluginHost.NewRun();
            // The finally block also runs when an assertion throws. This keeps a failing test from
            // leaving the mouse offset for the next one.
            try { test(body); }
            finally { Input.SetMousePosition(Vector3.zero); PluginHost.Step(); }
        }

        [Fact]
        public void ContentBuildsNineAllyPrefabsWithTheirStatsSkillAndParts()
        {
            // Loads the plugin without starting a run. Only the prefabs that were built are
            // inspected, and no unit is spawned.
            PluginHost.Load();
            Assert.True(BehemothAllyContent.Ready);
            foreach (BehemothAllyKind kind in Enum.GetValues(typeof(BehemothAllyKind)))
            {
                var master = BehemothAllyContent.Masters[(int)kind];
                var body = master.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>();
                Assert.True(master.GetComponent<CharacterMaster>().destroyOnBodyDeath && !master.GetComponents<Component>().Any(c => c.GetType().Name == "MinionLeash"));
                Assert.Equal("BEHEMOTH_ALLY_" + kind.ToString().ToUpperInvariant() + "_NAME", body.baseNameToken);
                Assert.Equal((BehemothAllyBalance.BaseHealth(kind), BehemothAllyBalance.BaseDamage(kind), BehemothAllyBalance.Armor(kind)), (body.baseMaxHealth, body.baseDamage, body.baseArmor));
                Assert.Same(BehemothAllyAssets.Portraits[kind], body.portraitIcon);
                var skill = body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef;
                Assert.IsType(kind == BehemothAllyKind.Titan ? typeof(BehemothTitanSkillDef) : typeof(BehemothAllySkillDef), skill);
                Assert.Equal(BehemothAllyCombatRules.Cadence(kind), skill.baseRechargeInterval);
                // Turret and DropZone never move: they get no BehemothAllyOrders, and they count
                // as stationary in the driver count below.
                bool stationary = kind == BehemothAllyKind.Turret || kind == BehemothAllyKind.DropZone;
                Assert.Equal(kind, body.GetComponent<BehemothAllyUnit>().Kind);
                Assert.Equal(!stationary, (bool)body.GetComponent<BehemothAllyOrders>());
                Assert.Equal(kind == BehemothAllyKind.Megaron, (bool)body.GetComponent<BehemothAIMegaron>());
                Assert.Equal(kind == BehemothAllyKind.Titan, (bool)body.GetComponent<BehemothTitan>());
                Assert.Equal(kind != BehemothAllyKind.Titan && kind != BehemothAllyKind.DropZone, (bool)body.GetComponent<BehemothAllyAudio>());
                // Drivers: none for the pad (its AI is off), the cannon for the turret, three moving ones more for movers, two more for artillery.
                int drivers = kind == BehemothAllyKind.DropZone ? 0 : stationary ? 1 : kind == BehemothAllyKind.Artillery ? 6 : 4;
                Assert.Equal(drivers, master.GetComponents<AISkillDriver>().Length);
                // The DropZone pad is the only kind whose BaseAI is expected to be disabled.
                Assert.Equal(kind != BehemothAllyKind.DropZone, master.GetComponent<BaseAI>().enabled);
            }
        }

        [Fact]
        public void PressingGTwicePlacesATurretOwnedByThePlayer() => Run(body =>
        {
            // Mouse X of 0 aims straight ahead. With the default Y of 60, the turret is expected
            // about 12 m forward, inside the 10 to 14 m window checked below.
            Aim(0f);
            PluginHost.Press(KeyCode.G, 3);
            Assert.Contains("Turret: aim the circle, press G again.", Hud());
            // After only the first press, no turret may exist yet: the first press only arms
            // targeting.
            Assert.Empty(Allies(BehemothAllyKind.Turret));
            PluginHost.Press(KeyCode.G, 3);
            var turret = Assert.Single(Allies(BehemothAllyKind.Turret));
            Assert.Same(body.master, turret.master.minionOwnership.ownerMaster);
            Assert.Equal(TeamIndex.Player, turret.teamComponent.teamIndex);
            Assert.InRange(turret.transform.position.z, 10f, 14f);
            // One placement leaves 2 of 3 charges and counts 1 turret placed this stage.
            Assert.Contains("G Turrets: alive 1/3 | placed 1 this stage | charges 2/3", Hud());
        });

        [Fact]
        public void AFourthTurretIsRefusedWithTheManagersReason() => Run(body =>
        {
            // X of 0, 100 and 200 aim 0°, 20° and 40° to the right, so each of the three turrets
            // is placed at a different spot.
            for (int i = 0; i < 3; i++) { Aim(i * 100f); Twice(KeyCode.G); }
            Assert.Equal(3, Allies(BehemothAllyKind.Turret).Length);
            // X of -100 aims 20° left at fresh ground. The refusal therefore comes from the budget
            // limit and not from an overlapping footprint.
            Aim(-100f); Twice(KeyCode.G);
            const string reason = "No stock available or the living-unit limit is reached.";
            Assert.Equal(reason, BehemothDeploymentManager.Instance.LastError);
            Assert.Contains(reason, Hud());
            Assert.Equal(3, Allies(BehemothAllyKind.Turret).Length);
            // The same reason must appear in three places: on the manager, in the HUD and in the
            // log.
            Assert.True(PluginHost.Logged("Behemoth Turret placement denied: " + reason));
        });

        [Fact]
        public void ADropZoneSpawnsTwoTitansThenAUnitEachInterval()
        {
            // DropZoneInterval is a static config entry shared by every test. It is saved here and
            // restored in the outer finally, even when Run fails.
            PluginHost.Load(); float interval = BehemothSupportSettings.DropZoneInterval.Value;
            BehemothSupportSettings.DropZoneInterval.Value = 5f;
            try
            {
                Run(body =>
                {
                    Aim(0f); Twice(KeyCode.J);
                    Assert.Single(Allies(BehemothAllyKind.DropZone));
                    // Placing the pad creates two Titans at once, before any interval has passed.
                    Assert.Equal(2, Allies(BehemothAllyKind.Titan).Length);
                    Assert.Contains("J Drop zone: 1 active / 1 slots of 2; map 1; tanks 2/10 | 5 s/spawn", Hud());
                    PluginHost.Step(5 * 60 + 90); // a unit lands a moment after its roll; the status reaches the HUD every 0.5 s
                    // After one 5 s interval, a third unit has landed, so the count goes from 2 to
                    // 3.
                    Assert.Contains("tanks 3/10", Hud());
                });
            }
            finally { BehemothSupportSettings.DropZoneInterval.Value = interval; }
        }

        [Fact]
        public void ATurretShellFliesAndItsBlastDamagesAnEnemy() => Run(body =>
        {
            Aim(0f); Twice(KeyCode.G);
            // The enemy stands 45 m ahead, well beyond the turret's spot about 12 m out.
            var enemy = Enemy(new Vector3(0f, 0f, 45f));
            bool shell = false, laser = false;
            // Over 90 frames, the loop records whether either named visual ever existed, even
            // briefly.
            for (int i = 0; i < 90; i++) { PluginHost.Step(); shell |= Exists("Ally shell visual"); laser |= Exists("Ally white laser bolt"); }
            float damage = Allies(BehemothAllyKind.Turret)[0].damage;
            // This expects exactly one salvo of three hits, each at most the turret's damage. For
            // example, at level 1 with damage 50, the enemy loses between 145 and 150.
            Assert.InRange(50000f - enemy.healthComponent.health, 3f * damage - 5f, 3f * damage);
            // The turret's shell (its message carries a velocity) is drawn as a flying shell, not as a beam.
            Assert.True(shell && !laser);
        });

        [Fact]
        public void SkirmisherBulletsAndTheSuicideTankBlastHitEnemies() => Run(body =>
        {
            var enemy = Enemy(new Vector3(0f, 0f, 60f));
            var skirmisher = Summon(body, BehemothAllyKind.Skirmisher, new Vector3(0f, 0f, 20f));
            LineRenderer beam = null;
            // The loop stops at the first tracer found under a bolt object, or after 90 frames.
            for (int i = 0; i < 90 && !beam; i++) { PluginHost.Step(); beam = UnityEngine.Object.FindObjectsOfType<LineRenderer>().FirstOrDefault(l => l.transform.parent && l.transform.parent.name == "Ally white laser bolt"); }
            // A bullet's message carries its end point: the tracer ends at the enemy, not somewhere off along a velocity.
            Assert.True(beam);
            Assert.InRange(Vector3.Distance(beam.GetPosition(1), enemy.corePosition), 0f, 2f);
            PluginHost.Step(20);
            // More than two shots' worth of damage must land within the next 20 frames.
            Assert.True(enemy.healthComponent.health < 50000f - skirmisher.damage * 2f);
            // The skirmisher is removed so that any damage from here on comes from the suicide
            // tank alone.
            UnityEngine.Object.Destroy(skirmisher.gameObject);

            float before = enemy.healthComponent.health;
            var tank = Summon(body, BehemothAllyKind.SuicideTank, new Vector3(0f, 0f, 40f));
            // Stepping stops as soon as the tank dies, or after 180 frames.
            for (int i = 0; i < 180 && tank.healthComponent.alive; i++) PluginHost.Step();
            Assert.False(tank.healthComponent.alive);
            // The tank must have died within its attack range (plus 1 m) of the enemy. This shows
            // it drove up to the enemy before blowing up.
            Assert.True(Vector3.Distance(tank.transform.position, enemy.transform.position) < BehemothAllyCombatRules.Range(BehemothAllyKind.SuicideTank) + 1f);
            Assert.True(before - enemy.healthComponent.health > tank.damage * 0.5f);
            Assert.True(Exists("TU1 suicide tank blast"));
        });

        [Fact]
        public void AlliesTakeTheOwnersLevelAndAShareOfItsBonusesAndClientsApplyTheSnapshot()
        {
            // This hook adds 1000 base health only to player-controlled bodies, so the owner gains
            // the bonus and the turret can receive only its share. The hook is a static event, so
            // the outer finally unsubscribes it.
            RecalculateStatsAPI.StatHookEventHandler extra = (b, a) => { if (b && b.isPlayerControlled) a.baseHealthAdd += 1000f; };
            try
            {
                Run(body =>
                {
                    Aim(0f); Twice(KeyCode.G);
                    var turret = Allies(BehemothAllyKind.Turret)[0];
                    // 1500 is the turret's level 1 health with no owner bonuses.
                    Assert.Equal(1500f, turret.maxHealth);
                    // The owner's level and extra health change here. The 40 steps that follow
                    // give the allies time to take up the new values.
                    body.level = 3f; RecalculateStatsAPI.GetStatCoefficients += extra; body.RecalculateStats();
                    PluginHost.Step(40);
                    // Level 3 turret: 1500 + 2 × 100 health, 50 + 2 × 100 damage, 40% crit; plus 5% of the owner's 1000 extra health.
                    Assert.Equal((1750f, 250f, 40f), (turret.maxHealth, turret.damage, turret.crit));

                    var unit = turret.GetComponent<NetworkIdentity>().netId.Value;
                    var snapshot = new BehemothAllyStatsMessage { Scope = BehemothCastScope.Current, Unit = unit, Sequence = 7, Bonuses = new BehemothOwnerBonuses { Level = 2f, Health = 100f } };
                    // With the server marked inactive, the sent snapshot is handled as a client
                    // would handle it. The finally block restores the server flag.
                    NetworkServer.active = false;
                    try
                    {
                        snapshot.Send(NetworkServer.connections[0]);
                        // Level 2 gives 1500 + 100 = 1600 health. The snapshot's Health of 100 is
                        // then added as is, for 1700.
                        Assert.Equal(1600f + 100f, turret.maxHealth);
                        // Sequence 6 is older than the 7 already applied, so its 900 health is
                        // expected to be ignored and the maximum stays 1700.
                        snapshot.Sequence = 6; snapshot.Bonuses.Health = 900f; snapshot.Send(NetworkServer.connections[0]);
                        Assert.Equal(1700f, turret.maxHealth);
                    }
                    finally { NetworkServer.active = true; }
                });
            }
            finally { RecalculateStatsAPI.GetStatCoefficients -= extra; }
        }

        [Fact]
        public void ZoneTitansGuardTheOwnerAndALaterMediumScoutsForChests() => Run(body =>
        {
            // A chest 60 m out on both axes gives a scout something to search for.
            var chest = new GameObject("Chest");
            chest.transform.position = new Vector3(60f, 0f, 60f);
            chest.AddComponent<ChestBehavior>(); chest.AddComponent<PurchaseInteraction>();
            Aim(0f); Twice(KeyCode.J);
            // X of -150 aims 30° left, away from the drop zone pad. The Medium is deployed while
            // the zone's two Titans already exist.
            Aim(-150f); Twice(KeyCode.H);
            var medium = Assert.Single(Allies(BehemothAllyKind.Medium));
            PluginHost.Step(40);
            // The goal is read from the AI's custom target, which the orders move around.
            Vector3 Goal(CharacterBody b) => b.master.GetComponent<BaseAI>().customTarget.gameObject.transform.position;
            foreach (var titan in Allies(BehemothAllyKind.Titan))
            {
                Assert.False(titan.GetComponent<BehemothAllyOrders>().IsScout);
                // Titans stay guards, with goals within 8 to 35 m of the owner's feet.
                Assert.InRange(Vector3.Distance(Goal(titan), body.footPosition), 8f, 35f);
            }
            Assert.True(medium.GetComponent<BehemothAllyOrders>().IsScout);
            // With two guards present, the Medium scouts, and its goal is the chest's exact
            // position.
            Assert.Equal(chest.transform.position, Goal(medium));
        });

        [Fact]
        public void AMegaronAllyTeleportsToAFarTargetThenChargesItsStorm() => Run(body =>
        {
            // The enemy stands 400 m ahead, far beyond walking reach within the test's time.
            var enemy = Enemy(new Vector3(0f, 0f, 400f));
            var megaron = Summon(body, BehemothAllyKind.Megaron, new Vector3(0f, 0f, 15f));
            PluginHost.Step(11 * 60);
            // After 11 s the Megaron is still near where it spawned, so it has not walked toward
            // the enemy.
            Assert.True(megaron.transform.position.z < 20f);
            bool charged = false, storm = false;
            for (int i = 0; i < 5 * 60; i++) { PluginHost.Step(); charged |= Exists("AI Megaron three spike charge"); storm |= UnityEngine.Object.FindObjectsOfType<BehemothAIMegaronStorm>().Length > 0; }
            // Ending 80 to 100 m from the enemy shows that it teleported to engagement distance
            // rather than onto the target.
            Assert.InRange(Vector3.Distance(megaron.footPosition, enemy.footPosition), 80f, 100f);
            Assert.True(charged && storm);
            Assert.True(enemy.healthComponent.health < 50000f - megaron.damage);
        });

        [Fact]
        public void ATitanStompsNearbyEnemiesAndItsDeathBlastHitsThemNineSecondsLater() => Run(body =>
        {
            // The enemy stands 13 m from the Titan, close enough to be stomped.
            var enemy = Enemy(new Vector3(0f, 0f, 28f));
            var titan = Summon(body, BehemothAllyKind.Titan, new Vector3(0f, 0f, 15f));
            // Stepping stops once damage within 5 of one stomp has landed, or after 180 frames.
            for (int i = 0; i < 180 && enemy.healthComponent.health > 50000f - titan.damage + 5f; i++) PluginHost.Step();
            Assert.InRange(50000f - enemy.healthComponent.health, titan.damage - 5f, titan.damage);
            Assert.True(Exists("Titan stomp target lightning"));
            float before = enemy.healthComponent.health, damage = titan.damage;
            // The Titan is killed directly so that its death sequence can be observed.
            titan.healthComponent.Suicide();
            PluginHost.Step(60);
            Assert.IsType<BehemothTitanDeathState>(titan.GetComponents<EntityStateMachine>().First(m => m.customName == "Body").state);
            Assert.True(titan.GetComponentInChildren<BehemothTitanDyingFx>());
            PluginHost.Step(9 * 60);
            // Nine seconds after the death, the blast is expected to take about two stomps' worth
            // of damage (within 15) from the enemy.
            Assert.InRange(before - enemy.healthComponent.health, 2f * damage - 15f, 2f * damage);
        });

        [Fact]
        public void TheMegaronSurvivorHookIsJoinedAndSkipsOtherBodies() => Run(body =>
        {
            // The static event's private backing field is read through reflection to list the
            // handlers subscribed to it.
            var field = typeof(CharacterBody).GetField("onBodyStartGlobal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var hooks = ((Delegate)field.GetValue(null)).GetInvocationList();
            Assert.Contains(hooks, h => h.Method.DeclaringType == typeof(BehemothDeploymentOwners) && h.Method.Name == "Attach");
            // Same name token, but no Megaron.RoR2Mod body driver: not that survivor, so it gets no deployment controls.
            var other = GameHost.SpawnMonster(new Vector3(30f, 0f, 0f), TeamIndex.Player);
            other.baseNameToken = "MEGARON_NAME";
            // Two frames give the body start hook its chance to run on the new body.
            PluginHost.Step(2);
            Assert.False(other.GetComponent<BehemothDeploymentInput>() || other.GetComponent<BehemothSkillRuntime>());
            Assert.False(BehemothDeploymentOwners.Eligible(other) || BehemothDeploymentOwners.Allowed(other, BehemothAllyKind.Turret));
            Assert.True(BehemothDeploymentOwners.Allowed(body, BehemothAllyKind.Medium));
        });

        [Fact]
        public void BudgetRulesLimitTurretsMediumsAndZones()
        {
            var budget = new BehemothDeploymentBudget();
            // Three turrets are allowed at time 0 with 0, 1 and 2 living, and each commit spends a
            // charge.
            for (int i = 0; i < 3; i++) { Assert.True(budget.Allowed(BehemothAllyKind.Turret, 0, i)); budget.Commit(BehemothAllyKind.Turret, 0); }
            // With no charges left, a fourth turret is refused even when none are alive.
            Assert.False(budget.Allowed(BehemothAllyKind.Turret, 10, 0));
            // Committing without an allowance throws rather than going into debt.
            Assert.Throws<InvalidOperationException>(() => budget.Commit(BehemothAllyKind.Turret, 10));
            // One charge comes back 60 s after the first was spent, the next 60 s after that.
            Assert.True(budget.Allowed(BehemothAllyKind.Turret, 60, 2));
            // At 60 s a charge is back, but 3 living turrets hit the alive limit.
            Assert.False(budget.Allowed(BehemothAllyKind.Turret, 60, 3));
            budget.Tick(130);
            // By 130 s the charges from 60 s and 120 s have both returned. The count of turrets
            // placed stays at 3.
            Assert.Equal((2, 3u), (budget.Charges, budget.TurretsPlaced));
            // A NaN clock is refused rather than treated as any time.
            Assert.False(budget.Allowed(BehemothAllyKind.Turret, float.NaN, 0));
            Assert.True(budget.Allowed(BehemothAllyKind.Medium, 0, 0));
            budget.Commit(BehemothAllyKind.Medium, 0);
            // A Medium has a 60 s cooldown after its commit, so 59 s is too early.
            Assert.False(budget.Allowed(BehemothAllyKind.Medium, 59, 0));
            // At 60 s, a Medium is allowed only while no other Medium is alive.
            Assert.False(budget.Allowed(BehemothAllyKind.Medium, 60, 1));
            Assert.True(budget.Allowed(BehemothAllyKind.Medium, 60, 0));
            Assert.True(budget.Allowed(BehemothAllyKind.DropZone, 0, 1) && budget.ZoneUsed);
            // A drop zone is allowed with one living unit of its kind but not with two.
            Assert.False(budget.Allowed(BehemothAllyKind.DropZone, 0, 2));
            // Heavy cannot be deployed by the player directly. It comes only from zone rolls.
            Assert.False(budget.Allowed(BehemothAllyKind.Heavy, 0, 0));
            // Zone rolls: seven equal bands from Heavy to SuicideTank, out-of-range rolls clamped.
            Assert.Equal(new[] { BehemothAllyKind.Heavy, BehemothAllyKind.Artillery, BehemothAllyKind.SuicideTank, BehemothAllyKind.SuicideTank },
                new[] { -1f, 0.5f, 0.99f, 2f }.Select(BehemothDeploymentBudget.ZoneRoll));
            Assert.Throws<ArgumentException>(() => BehemothDeploymentBudget.ZoneRoll(float.NaN));
        }

        [Fact]
        public void PlacementNeedsRangeFiniteSupportedGroundAndAClearFootprint() => Run(body =>
        {
            string reason;
            Assert.True(BehemothDeploymentPlacement.Evaluate(body, BehemothAllyKind.Turret, new Vector3(0f, 0f, 20f), out var at, out reason));
            // The returned point is lifted above the ground by half of 1.95 plus 0.025, which is
            // 1.0.
            Assert.True(Vector3.Distance(new Vector3(0f, 1.95f * 0.5f + 0.025f, 20f), at) < 1e-4f);
            Assert.False(BehemothDeploymentPlacement.Evaluate(body, BehemothAllyKind.Turret, new Vector3(0f, 0f, 160f), out _, out reason));
            Assert.Equal("Placement must be within 150 m.", reason);
            // The 150 m limit does not apply to drop zones.
            Assert.True(BehemothDeploymentPlacement.Evaluate(body, BehemothAllyKind.DropZone, new Vector3(0f, 0f, 160f), out _, out _));
            Assert.False(BehemothDeploymentPlacement.Evaluate(body, BehemothAllyKind.Turret, new Vector3(float.NaN, 0f, 0f), out _, out reason));
            Assert.Equal("Invalid placement point.", reason);
            // A point 100 m up has no solid ground under it.
            Assert.False(BehemothDeploymentPlacement.Evaluate(body, BehemothAllyKind.Turret, new Vector3(0f, 100f, 20f), out _, out reason));
            Assert.Equal("Aim at supported solid ground.", reason);
            Summon(body, BehemothAllyKind.Heavy, new Vector3(0f, 0f, 40f));
            // One step lets the summoned Heavy settle at 40 m before its footprint is tested.
            PluginHost.Step();
            Assert.False(BehemothDeploymentPlacement.Evaluate(body, BehemothAllyKind.Turret, new Vector3(0f, 0f, 40f), out _, out reason));
            Assert.Equal("The footprint overlaps a vehicle or solid obstacle; move the circle clear.", reason);
            // Without the deployment range check (zone spawns, recovery), far points are fine.
            Assert.True(BehemothDeploymentPlacement.Find(body, BehemothAllyKind.Turret, new Vector3(0f, 0f, 300f), out _, false));
        });

        [Fact]
        public void OrderRulesMakeScoutsOnlyBehindTwoGuardsAndKeepGuardsNearTheirAnchor()
        {
            // A Medium scouts only when at least two guards exist.
            Assert.False(BehemothAllyOrderRules.Scout(BehemothAllyKind.Medium, 1));
            Assert.True(BehemothAllyOrderRules.Scout(BehemothAllyKind.Medium, 2));
            Assert.True(BehemothAllyOrderRules.Scout(BehemothAllyKind.Titan, 2));
            // These kinds never scout, even with five guards.
            foreach (var kind in new[] { BehemothAllyKind.Artillery, BehemothAllyKind.Turret, BehemothAllyKind.DropZone })
                Assert.False(BehemothAllyOrderRules.Scout(kind, 5));
            // Guards search 600 m, scouting Mediums 2400 m, and Artillery 900 m.
            Assert.Equal((600f, 2400f, 900f), (BehemothAllyOrderRules.SearchRange(BehemothAllyKind.Medium, false),
                BehemothAllyOrderRules.SearchRange(BehemothAllyKind.Medium, true), BehemothAllyOrderRules.SearchRange(BehemothAllyKind.Artillery, false)));
            // A guard may engage up to and including 600 m, while a scout has no such limit.
            Assert.True(BehemothAllyOrderRules.CanEngage(false, 600f));
            Assert.False(BehemothAllyOrderRules.CanEngage(false, 601f));
            Assert.True(BehemothAllyOrderRules.CanEngage(true, 5000f));
            // TargetScore returns its first value when the flag is true and its second when it is
            // false.
            Assert.Equal((1f, 2f), (BehemothAllyOrderRules.TargetScore(true, 1f, 2f), BehemothAllyOrderRules.TargetScore(false, 1f, 2f)));
        }

        [Fact]
        public void BurstRulesFireTheKindsSalvoThenReload()
        {
            var burst = new BehemothAllyBurst();
            // A turret burst holds three shots.
            Assert.True(burst.Begin(BehemothAllyKind.Turret, 0f));
            Assert.Equal(3, burst.Remaining);
            burst.Fired(BehemothAllyKind.Turret, 0f, 1f);
            // A shot 0.1 s after the last one is too soon, while the next call, 0.15 s after the
            // first shot, is accepted.
            Assert.Throws<InvalidOperationException>(() => burst.Fired(BehemothAllyKind.Turret, 0.1f, 1f));
            burst.Fired(BehemothAllyKind.Turret, 0.15f, 1f); burst.Fired(BehemothAllyKind.Turret, 0.3f, 1f);
            Assert.False(burst.Ready(4.29f));
            // The last shot is at 0.3 s, so reload ends exactly 4 s later, at 4.3 s.
            Assert.True(burst.Ready(4.3f));
            Assert.True(burst.Begin(BehemothAllyKind.Megaron, 5f, 9) && burst.Remaining == 3);
            Assert.True(burst.TimedOut(7.1f));
            // Cancelling a Megaron burst that timed out at 7.1 s empties it and starts a reload
            // that ends at 7.9 s.
            burst.Cancel(BehemothAllyKind.Megaron, 7.1f);
            Assert.Equal((0, 7.9f), (burst.Remaining, burst.ReloadUntil));
            // The gap between Heavy shots shrinks as the second argument grows, from 0.075 at 2 to
            // 0.06 at 3.
            Assert.Equal((0.5f, 0.075f, 0.06f), (BehemothAllyBalance.ShotGap(BehemothAllyKind.Artillery, 2f),
                BehemothAllyBalance.ShotGap(BehemothAllyKind.Heavy, 2f), BehemothAllyBalance.ShotGap(BehemothAllyKind.Heavy, 3f)));
        }
    }
}
