/*
 * Drives the Behemoth survivor through a simulated run and checks each behaviour by its visible
 * effect: skill slots and their stock, HUD text, body and hull position, buffs, health and
 * recharge intervals. Each test starts a fresh run with PluginHost.NewRun, then advances frames
 * with Step or Press. The tests assume 60 frames per second, as the stun wait below shows. Tests
 * that change a shared config entry or the mouse position restore it in a finally block, so later
 * tests see the defaults. SurvivorRuleTests calls the placement, damage, request and steering
 * rules directly rather than through input.
 */
using System.Linq;
using NormeRix.Behemoth.Runtime010;
using RoR2;
using UnityEngine;
using Xunit;

namespace NormeRix.Behemoth.Tests
{
    // The survivor's jobs as a player meets them: spawn, driving, the four skills, the dome and its protection.
    public class SurvivorTests
    {
        /// <summary>
        /// Joins every string drawn this frame, so one Contains check can find a status line
        /// wherever the HUD put it.
        /// </summary>
        static string Hud => string.Join(" | ", GUI.FrameText);
        static SkillLocator Skills(CharacterBody body) => body.GetComponent<SkillLocator>();
        static BehemothShieldEmitter Dome(CharacterBody body) => body.GetComponent<BehemothShieldEmitter>();
        /// <summary>
        /// Moves the cursor, then runs two frames so the new position is read before the next
        /// input.
        /// </summary>
        static void Mouse(float x, float y) { Input.SetMousePosition(new Vector3(x, y)); PluginHost.Step(2); }
        /// <summary>
        /// Holds the key for the given number of frames, then releases it and runs one more frame
        /// so the release is seen before the test reads positions.
        /// </summary>
        static void Hold(KeyCode key, int frames) { PluginHost.Set(key, true); PluginHost.Step(frames); PluginHost.Set(key, false); PluginHost.Step(); }

        // A box of the world layer (cover, obstacles).
        static void Wall(Vector3 center, Vector3 size)
        {
            // Only colliders on the world layer count as terrain and cover for line-of-sight and
            // placement checks.
            var box = new GameObject("wall") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
            box.transform.position = center; box.size = size;
        }

        [Fact]
        public void SpawnBindsTheFourSkillsToTheWeaponMachineAndRebindsAChangedSlot()
        {
            var body = PluginHost.NewRun();
            var skills = Skills(body);
            var slots = new[] { skills.primary, skills.secondary, skills.utility, skills.special };
            for (int i = 0; i < 4; i++)
            {
                // RuntimeSkills is indexed in slot order: 0 primary, 1 secondary, 2 utility, 3
                // special.
                Assert.Same(BehemothContent.RuntimeSkills[i], slots[i].skillDef);
                Assert.Equal("BehemothWeapon", slots[i].stateMachine.customName);
                Assert.Equal(1, slots[i].stock);
            }
            Assert.True(PluginHost.Logged("Behemoth slot 0: BehemothHubLightning, stock=1, machine=BehemothWeapon"));
            Assert.True(PluginHost.Logged("Behemoth slot 3: BehemothMassiveShieldGeneration, stock=1, machine=BehemothWeapon"));
            Assert.True(PluginHost.Logged("Behemoth HUD bound: master=PlayerMaster(Clone), body=resolved"));
            // Puts the secondary's definition into the primary slot; after 65 frames, just over a
            // second, the slot must hold definition 0 again.
            skills.primary.SetBaseSkill(BehemothContent.RuntimeSkills[1]);
            PluginHost.Step(65);
            Assert.Same(BehemothContent.RuntimeSkills[0], skills.primary.skillDef);
        }

        [Fact]
        public void EachSolidUnderlayIsDrawnWhileTheModelIsVisible()
        {
            var body = PluginHost.NewRun();
            PluginHost.Step(30);
            // The visibility level is read only after 30 frames, once the model has had time to
            // become visible.
            var model = body.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>();
            Assert.Equal(VisibilityLevel.Visible, model.visibility);
            var underlays = model.GetComponentsInChildren<BehemothSurfaceAppearance>();
            // Exactly three underlays are expected, and each must keep its MeshRenderer enabled.
            Assert.Equal(3, underlays.Length);
            Assert.All(underlays, u => Assert.True(u.GetComponent<MeshRenderer>().enabled));
        }

        [Fact]
        public void WasdDrivesTheHullForwardAndTurnsItAtTheConfiguredRate()
        {
            var body = PluginHost.NewRun();
            var hull = body.GetComponent<ModelLocator>().modelBaseTransform;
            Assert.True(BehemothConfig.TankSteering.Value);
            // The active dome costs 15% of MoveSpeed.
            Assert.Equal(BehemothConfig.MoveSpeed.Value * 0.85f, body.moveSpeed, 3);
            // 120 frames is two seconds, so z can be at most 2 × moveSpeed; the lower bound of 12
            // m shows the tank actually drove.
            Hold(KeyCode.W, 120);
            Assert.InRange(body.transform.position.z, 12f, 2f * body.moveSpeed);
            // Driving straight forward must leave x and the hull yaw at zero.
            Assert.Equal(0f, body.transform.position.x, 2);
            Assert.Equal(0f, hull.eulerAngles.y, 2);
            float rate = BehemothConfig.TankTurnRate.Value;
            try
            {
                // D asks for a quarter turn: the hull pivots at TankTurnRate (70° in half a second at 140°/s).
                BehemothConfig.TankTurnRate.Value = 140f;
                Hold(KeyCode.D, 30);
                Assert.Equal(70f, hull.eulerAngles.y, 0);
                // Without tank steering A turns the hull to face west (a tank would back up, nose east).
                BehemothConfig.TankSteering.Value = false;
                float x = body.transform.position.x;
                // 90 frames is 1.5 s of A; the body has to end more than 1 m west of where it
                // started.
                Hold(KeyCode.A, 90);
                Assert.True(body.transform.position.x < x - 1f);
                Assert.Equal(270f, hull.eulerAngles.y, 0);
            }
            finally { BehemothConfig.TankTurnRate.Value = rate; BehemothConfig.TankSteering.Value = true; }
        }

        [Fact]
        public void HubLightningHitsEnemiesInRangeAndSightThenRecharges()
        {
            var body = PluginHost.NewRun();
            // Only near, 20 m east, should be hit. Far is 20 m past LightningRange, and hidden is
            // 30 m west, behind the wall built next.
            var near = GameHost.SpawnMonster(new Vector3(20, 0, 0));
            var far = GameHost.SpawnMonster(new Vector3(BehemothSupportSettings.LightningRange.Value + 20, 0, 0));
            var hidden = GameHost.SpawnMonster(new Vector3(-30, 0, 0));
            // This wall is 20 m tall and 20 m deep, centred at x = −15, so it stands between the
            // tank and the hidden monster.
            Wall(new Vector3(-15, 10, 0), new Vector3(2, 20, 20));
            PluginHost.Step(2);
            PluginHost.Press(KeyCode.Mouse0);
            // The stock is spent the moment Mouse0 is pressed, before any frame of the strike has
            // run.
            Assert.Equal(0, Skills(body).primary.stock);
            PluginHost.Step(30);
            // The near monster is expected to be dead after 30 frames, while the other two stay at
            // full health.
            Assert.False(near.healthComponent.alive);
            Assert.Equal(far.healthComponent.fullHealth, far.healthComponent.health);
            Assert.Equal(hidden.healthComponent.fullHealth, hidden.healthComponent.health);
            // 0.7 s, 15% longer while the dome is up.
            PluginHost.Step(20);
            Assert.Equal(1, Skills(body).primary.stock);
        }

        [Fact]
        public void SupportPulseBuffsAlliesInsideTheDomeAndIsRefundedWithTheDomeDown()
        {
            var body = PluginHost.NewRun();
            // The ally at 10 m stands inside the dome; the one at 150 m stands outside it.
            var inside = GameHost.SpawnMonster(new Vector3(10, 0, 0), TeamIndex.Player);
            var outside = GameHost.SpawnMonster(new Vector3(150, 0, 0), TeamIndex.Player);
            PluginHost.Step(2);
            float health = inside.healthComponent.fullHealth;
            PluginHost.Press(KeyCode.Mouse1, 5);
            Assert.True(inside.HasBuff(BehemothSupport.SupportBuff));
            Assert.False(outside.HasBuff(BehemothSupport.SupportBuff));
            // The support buff raises the ally's full health by a quarter, for example 100 → 125.
            Assert.Equal(health * 1.25f, inside.healthComponent.fullHealth, 2);
            Assert.Equal(0, Skills(body).secondary.stock);
            // With the dome down the host refuses the pulse and gives the stock back.
            PluginHost.Press(KeyCode.K, 5);
            Assert.False(Dome(body).ShieldActive);
            // Casts the secondary directly, bypassing input, so the host's dome check is what
            // rejects it.
            BehemothSkillRuntime.Begin(body, BehemothCastKind.Secondary, 0, Vector3.forward);
            PluginHost.Step();
            Assert.Equal(1, Skills(body).secondary.stock);
            Assert.False(outside.HasBuff(BehemothSupport.SupportBuff));
        }

        [Fact]
        public void ShiftAimsThenTeleportsAndRefusesATooClosePoint()
        {
            var body = PluginHost.NewRun();
            try
            {
                // A y of −300 tips the aim down onto the tank's own footprint, so the chosen point
                // is too close.
                Mouse(0, -300); // look straight down at the tank's own footprint
                // The first Shift press enters aiming; the second tries to confirm.
                PluginHost.Press(KeyCode.LeftShift, 3);
                Assert.Contains("TELEPORT: aim the ground circle", Hud);
                PluginHost.Press(KeyCode.LeftShift, 3);
                Assert.Contains("BLOCKED — destination too close", Hud);
                // Only the horizontal position is compared, so a refused teleport must leave x and
                // z at zero.
                Assert.Equal(Vector3.zero, Vector3.ProjectOnPlane(body.transform.position, Vector3.up));
                // Centring the cursor aims ahead, which gives a point far enough away to confirm.
                Mouse(0, 0);
                PluginHost.Press(KeyCode.LeftShift, 3);
                Assert.True(body.transform.position.z > 3f);
                // After a teleport the body carries the Immune buff and the utility stock is
                // spent.
                Assert.True(body.HasBuff(RoR2Content.Buffs.Immune));
                Assert.Equal(0, Skills(body).utility.stock);
            }
            finally { Input.SetMousePosition(Vector3.zero); }
        }

        [Fact]
        public void TeleportMapPicksAPointAndTheButtonMovesTheBody()
        {
            var body = PluginHost.NewRun();
            try
            {
                PluginHost.Press(KeyCode.T);
                Assert.Contains("BEHEMOTH — TELEPORT DESTINATION", Hud);
                // The map (540 px for 1000 m) sits at the right; 27 px right of its centre is 50 m east.
                Mouse(1631, 602); PluginHost.Press(KeyCode.Mouse0);
                Assert.Contains("READY — grounded landing", Hud);
                // The second click, at a point away from the map, presses the button that performs
                // the move and closes the map.
                Mouse(1400, 225); PluginHost.Press(KeyCode.Mouse0, 3);
                Assert.Equal(50f, body.transform.position.x, 0);
                Assert.DoesNotContain("TELEPORT DESTINATION", Hud);
            }
            finally { Input.SetMousePosition(Vector3.zero); }
        }

        [Fact]
        public void DomeToggleKeyFlipsTheDomeAndItsStatus()
        {
            var body = PluginHost.NewRun();
            // At spawn the dome is on, and the HUD shows its move and cooldown cost.
            Assert.Contains("K — DOME ACTIVE  |  -15% MOVE / +15% COOLDOWNS", Hud);
            PluginHost.Press(KeyCode.K, 2);
            Assert.False(Dome(body).ShieldActive);
            Assert.Contains("K — DOME OFFLINE", Hud);
            // With the dome offline the move speed returns to the full configured value, without
            // the 0.85 factor.
            Assert.Equal(BehemothConfig.MoveSpeed.Value, body.moveSpeed, 3);
            PluginHost.Step(15); // toggles closer than 0.25 s are ignored
            PluginHost.Press(KeyCode.K, 2);
            Assert.True(Dome(body).ShieldActive);
            Assert.Contains("K — DOME ACTIVE", Hud);
        }

        [Fact]
        public void MassiveShieldGenerationExpandsTheDomeUntilKEndsIt()
        {
            var body = PluginHost.NewRun();
            // This ally stands 150 m away, the same distance at which the pulse test's ally got no
            // buff, so reaching it depends on the ultimate's wider radius.
            var ally = GameHost.SpawnMonster(new Vector3(150, 0, 0), TeamIndex.Player);
            PluginHost.Press(KeyCode.R, 10);
            Assert.Equal(BehemothSupportSettings.UltimateRadius.Value, Dome(body).Radius);
            Assert.True(body.HasBuff(BehemothSupport.UltimateBuff));
            Assert.True(ally.HasBuff(BehemothSupport.TetherBuff) && ally.HasBuff(BehemothSupport.SupportBuff));
            Assert.Equal(0, Skills(body).special.stock);
            PluginHost.Press(KeyCode.K, 2);
            Assert.False(Dome(body).ShieldActive);
            // Ending the dome with K also clears the ultimate buff.
            Assert.Equal(0, body.GetBuffCount(BehemothSupport.UltimateBuff));
        }

        [Fact]
        public void DomeMovesAllyHitsToTheGeneratorBlocksSidePlatesAndHoldsEnemies()
        {
            var body = PluginHost.NewRun();
            var ally = GameHost.SpawnMonster(new Vector3(10, 0, 0), TeamIndex.Player);
            var enemy = GameHost.SpawnMonster(new Vector3(0, 0, 30));
            PluginHost.Step(10);
            Assert.True(ally.HasBuff(BehemothSupport.ProtectionBuff));
            // The penalty buff counts are checked exactly, so changing how the penalty is stored
            // means changing these numbers.
            Assert.Equal(1500, body.GetBuffCount(BehemothSupport.SpeedPenaltyBuff));
            Assert.Equal(1500, body.GetBuffCount(BehemothSupport.CooldownPenaltyBuff));
            // The primary's 0.7 s recharge, lengthened by the dome's 15%.
            Assert.Equal(0.7f * 1.15f, Skills(body).primary.finalRechargeInterval, 3);
            float generator = body.healthComponent.health;
            // An enemy hits the ally for 100 inside the dome. The ally keeps full health, and the
            // generator's health drops instead.
            ally.healthComponent.TakeDamage(new DamageInfo { damage = 100, attacker = enemy.gameObject, position = ally.corePosition });
            Assert.Equal(ally.healthComponent.fullHealth, ally.healthComponent.health);
            Assert.True(body.healthComponent.health < generator);
            Assert.Equal(enemy.healthComponent.fullHealth - 2.5f, enemy.healthComponent.health, 3); // 5% of the halved 50
            generator = body.healthComponent.health;
            var plate = body.GetComponentsInChildren<BehemothSideArmorTag>(true)[0].GetComponent<Collider>();
            // A hit placed at a side plate's centre must leave the generator's health unchanged.
            body.healthComponent.TakeDamage(new DamageInfo { damage = 100, attacker = enemy.gameObject, position = plate.bounds.center });
            Assert.Equal(generator, body.healthComponent.health);
            // The enemy inside the dome is slowed right away, and is stunned once
            // EnemyStunInterval seconds (converted to frames, plus a 10-frame margin) have passed.
            Assert.Equal(4000, enemy.GetBuffCount(BehemothSupport.EnemySlowBuff));
            Assert.True(enemy.moveSpeed < enemy.baseMoveSpeed);
            PluginHost.Step((int)(BehemothSupportSettings.EnemyStunInterval.Value * 60) + 10);
            Assert.True(enemy.GetComponent<SetStateOnHurt>().isStunned);
        }

        [Fact]
        public void CooldownSyncWritesTheFixedCooldownsBackEverySecond()
        {
            var body = PluginHost.NewRun();
            var defs = BehemothContent.RuntimeSkills;
            // Corrupts two definitions; the sync running within the next 65 frames must restore
            // all four fixed values.
            defs[0].baseRechargeInterval = 5f; defs[3].baseRechargeInterval = 1f;
            PluginHost.Step(65);
            Assert.Equal(new[] { 0.7f, 25f, BehemothConfig.TeleportCooldown.Value, 90f }, defs.Select(d => d.baseRechargeInterval));
            // A value outside 0.1-600 s drops the whole update.
            new BehemothSkillTuningMessage { Primary = 2f, Secondary = 2f, Utility = 2f, Special = 601f }.Apply();
            // The rejected message leaves the primary at 0.7, not 2.
            Assert.Equal(0.7f, defs[0].baseRechargeInterval);
        }

        [Fact]
        public void InteractionReachIsHalfTheHullDiagonalPlusPadding()
        {
            var body = PluginHost.NewRun();
            var interactor = body.GetComponent<Interactor>();
            // Half the Width × Length diagonal is the distance from the hull's centre to a corner;
            // InteractionPadding is added on top.
            float diagonal = Mathf.Sqrt(BehemothConfig.Width * BehemothConfig.Width + BehemothConfig.Length * BehemothConfig.Length);
            Assert.Equal(diagonal * 0.5f + BehemothSupportSettings.InteractionPadding.Value, interactor.maxInteractionDistance, 3);
            // The pickup trigger is the tread footprint grown by PickupPadding on each side.
            var pickup = body.GetComponents<BoxCollider>().First(b => b.isTrigger);
            Assert.Equal(BehemothConfig.Length + 2f * BehemothSupportSettings.PickupPadding.Value, pickup.size.z, 2);
            float padding = BehemothSupportSettings.InteractionPadding.Value;
            try
            {
                BehemothSupportSettings.InteractionPadding.Value = padding + 4f;
                // Eight frames are enough for the interactor to pick up the changed padding.
                PluginHost.Step(8);
                Assert.Equal(diagonal * 0.5f + padding + 4f, interactor.maxInteractionDistance, 3);
            }
            finally { BehemothSupportSettings.InteractionPadding.Value = padding; }
        }
    }

    /// <summary>
    /// Calls the rule classes directly with chosen inputs, checking each outcome code, damage
    /// value, accepted request or steering step.
    /// </summary>
    public class SurvivorRuleTests
    {
        [Fact]
        public void PlacementGivesACodeForEachWayAPointFails()
        {
            var body = PluginHost.NewRun();
            // One point for each outcome: 20 m away on the ground fits, 1 m past TeleportRange is
            // out of range, 0.3 m is too close, 50 m below has no ground, and NaN is invalid.
            Assert.Equal(BehemothPlacementCode.Fits, BehemothTeleportPlacement.Evaluate(body, new Vector3(20, 0, 0)).Code);
            Assert.Equal(BehemothPlacementCode.OutOfRange, BehemothTeleportPlacement.Evaluate(body, new Vector3(BehemothConfig.TeleportRange.Value + 1, 0, 0)).Code);
            Assert.Equal(BehemothPlacementCode.TooClose, BehemothTeleportPlacement.Evaluate(body, new Vector3(0.3f, 0, 0)).Code);
            Assert.Equal(BehemothPlacementCode.NoGround, BehemothTeleportPlacement.Evaluate(body, new Vector3(20, -50, 0)).Code);
            Assert.Equal(BehemothPlacementCode.InvalidPoint, BehemothTeleportPlacement.Evaluate(body, new Vector3(float.NaN, 0, 0)).Code);
            var box = new GameObject("overhang") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
            // The box runs from Height − 1 to Height above the floor, so it clips the top of a
            // tank standing at x = 20.
            box.transform.position = new Vector3(20, BehemothConfig.Height - 0.5f, 0); box.size = new Vector3(2, 1, 2);
            var blocked = BehemothTeleportPlacement.Evaluate(body, new Vector3(20, 0, 0));
            Assert.Equal(BehemothPlacementCode.Blocked, blocked.Code);
            Assert.Equal("BLOCKED — the movement capsule cannot fit here", blocked.Message);
            // Aimed at a wall, the point steps back off its face onto the floor in front.
            var wall = new GameObject("wall") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(40, 10, 0); wall.size = new Vector3(2, 20, 40);
            // The wall's near face is at x = 39; a ray along +x hits it, and the result must lie
            // between 38 and 39, just in front of the face.
            Assert.InRange(BehemothTeleportPlacement.FromAim(body, new Ray(new Vector3(0, 2, 0), Vector3.right)).Surface.x, 38f, 39f);
        }

        [Fact]
        public void DomeHalvesAllyHitsAndTransfersThemUnlessVoidOrSwitchedOff()
        {
            var body = PluginHost.NewRun();
            var ally = GameHost.SpawnMonster(new Vector3(10, 0, 0), TeamIndex.Player);
            var voidling = GameHost.SpawnMonster(new Vector3(0, 0, 300), TeamIndex.Void);
            PluginHost.Step(2);
            var receiver = ally.GetComponent<BehemothShieldDamageReceiver>();
            // Passes the DamageInfo straight to the ally's receiver and returns the same object,
            // so the test can read what the receiver changed.
            DamageInfo Hit(GameObject attacker) { var info = new DamageInfo { damage = 100, attacker = attacker, position = ally.corePosition }; receiver.OnIncomingDamageServer(info); return info; }
            var moved = Hit(null);
            // With a null attacker the hit is moved to the generator: the info is rejected and its
            // damage set to 0.
            Assert.True(moved.rejected); Assert.Equal(0f, moved.damage);
            var from = Hit(voidling.gameObject); // Void bypasses the dome
            Assert.False(from.rejected); Assert.Equal(100f, from.damage);
            BehemothSupportSettings.TransferAlliedDamage.Value = false;
            // With transfer off the ally keeps the hit, but only half of it: 100 → 50.
            try { var kept = Hit(null); Assert.False(kept.rejected); Assert.Equal(50f, kept.damage); }
            finally { BehemothSupportSettings.TransferAlliedDamage.Value = true; }
            // Outside the dome a support buff still cuts a quarter.
            ally.AddTimedBuff(BehemothSupport.SupportBuff, 10f);
            BehemothApi.Teleport(ally, new Vector3(300, 1, 0));
            // Teleported 300 m away, outside the dome, the ally still takes 100 × 0.75 = 75
            // because of its support buff.
            Assert.Equal(75f, Hit(null).damage);
            // The generator keeps its own hits whole unless ProtectGenerator is on.
            var own = new DamageInfo { damage = 100, position = body.corePosition + Vector3.up * 3 };
            body.GetComponent<BehemothShieldDamageReceiver>().OnIncomingDamageServer(own);
            Assert.Equal(100f, own.damage);
        }

        [Fact]
        public void SkillRequestsNeedTheCurrentScopeAndARisingSequence()
        {
            var body = PluginHost.NewRun();
            // A teleport refused by the host gives its stock back.
            PluginHost.Press(KeyCode.LeftShift); PluginHost.Press(KeyCode.LeftShift);
            Assert.Equal(0, body.GetComponent<SkillLocator>().utility.stock);
            BehemothSkillRuntime.Begin(body, BehemothCastKind.Teleport, 0, Vector3.forward, true, new Vector3(900, 0, 0));
            PluginHost.Step();
            Assert.Equal(1, body.GetComponent<SkillLocator>().utility.stock);
            var runtime = body.GetComponent<BehemothSkillRuntime>();
            // Sends one teleport request through Receive and reports whether the body moved, which
            // shows whether the request ran.
            bool Moved(uint sequence, float x, BehemothCastScope scope, bool cancel = false)
            {
                var before = body.transform.position;
                runtime.Receive(new BehemothSkillRequest { Sequence = sequence, Scope = scope, Kind = BehemothCastKind.Teleport, Aim = Vector3.forward, HasDestination = true, Destination = new Vector3(x, 0, 0), Cancel = cancel }, true);
                return body.transform.position != before;
            }
            var current = BehemothCastScope.Current;
            var other = current; other.Scene = "elsewhere";
            // 10 is accepted. A second 10, a lower 5 and 0 are all refused, and so is a request
            // from another scene. A cancel numbered 30 does not raise the bar, so 25 is still
            // accepted.
            Assert.True(Moved(10, 20, current));
            Assert.False(Moved(10, 40, current));   // repeated
            Assert.False(Moved(5, 40, current));    // late
            Assert.False(Moved(0, 40, current));    // reserved
            Assert.False(Moved(20, 40, other));     // another stage
            Assert.False(Moved(30, 40, current, true)); // a cancel runs nothing and takes no number
            Assert.True(Moved(25, 40, current));
        }

        [Fact]
        public void TankSteeringPivotsReversesAndTilts()
        {
            // At 70°/s for 0.1 s the hull turns 7° toward a target 90° away. The remaining 83° is
            // too wide to drive, so throttle stays 0.
            var turn = BehemothTankSteering.Step(0f, Vector3.right, 70f, 0.1f, true);
            Assert.Equal(7f, turn.Yaw, 3); Assert.Equal(0f, turn.Throttle, 3); // 83° still off: pivot in place
            var ahead = BehemothTankSteering.Step(0f, Vector3.forward, 70f, 0.5f, true);
            Assert.Equal(0f, ahead.Yaw, 3); Assert.Equal(1f, ahead.Throttle, 3);
            // A target straight behind gives negative throttle at ReverseSpeed, with no turn.
            var back = BehemothTankSteering.Step(0f, Vector3.back, 70f, 0.5f, true);
            Assert.Equal(-BehemothTankSteering.ReverseSpeed, back.Throttle, 3);
            // A NaN yaw gives zero throttle.
            Assert.Equal(0f, BehemothTankSteering.Step(float.NaN, Vector3.forward, 70f, 0.5f, true).Throttle);
            var slope = Quaternion.AngleAxis(20f, Vector3.forward) * Vector3.up;
            // A 20° slope scaled by 1.5 tilts 30°. Scaled by 2.5 it tilts 40°, not the 50° a plain
            // product would give. A scale of 0 keeps the body upright.
            Assert.Equal(30f, Vector3.Angle(Vector3.up, BehemothGrounding.ScaleTilt(slope, 1.5f)), 2);
            Assert.Equal(40f, Vector3.Angle(Vector3.up, BehemothGrounding.ScaleTilt(slope, 2.5f)), 2);
            Assert.Equal(Vector3.up, BehemothGrounding.ScaleTilt(slope, 0f));
        }
    }
}
