/*
 * Drives the plug-in end to end through simulated keys, mouse moves and frame steps to check the
 * Behemoth's citizen mode: leaving and returning to the parked tank, riding its deck, driving
 * allied vehicles, teleporting them, locking artillery targets, and building turrets, drop zones,
 * hubs and fortresses. Most tests go through Run, which starts a fresh run and restores the mouse
 * afterwards. Helpers such as Citizen, Place, Aim and Summon set up bodies and positions, and Hud
 * joins the frame's drawn text so prompts can be matched. Static state such as
 * BehemothPilotingManager.Locked and NetworkServer.active is changed only inside try blocks and
 * restored in finally.
 */
using System;
using System.Linq;
using NormeRix.Behemoth.Runtime010;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace NormeRix.Behemoth.Tests
{
    using BehemothPilotMode = NormeRix.Behemoth.Runtime010.BehemothPilotMode;

    // Boarding, piloting, the citizen and its constructions (jobs.md §E), joined as the start program does.
    public class PilotingTests
    {
        /// <summary>
        /// Reread on every use, because leaving or returning swaps the local user's body: after
        /// Citizen this is the citizen, and after a return it is the Behemoth again.
        /// </summary>
        static CharacterBody Local => LocalUserManager.GetFirstLocalUser().cachedBody;
        /// <summary>
        /// Entries are joined with " | ", so an expected string containing "\n" must lie within a
        /// single drawn text to match.
        /// </summary>
        static string Hud() => string.Join(" | ", GUI.FrameText);
        /// <summary>
        /// Only pieces with a living body are counted, so a wall killed with Suicide drops out of
        /// the wall count.
        /// </summary>
        static BehemothFortressPiece[] Pieces(BehemothFortressKind kind) =>
            UnityEngine.Object.FindObjectsOfType<BehemothFortressPiece>().Where(p => p.Kind == kind && p.Body.healthComponent.alive).ToArray();
        /// <summary>
        /// The b check runs before GetComponent because a destroyed Unity object compares false.
        /// The kind filter keeps a turret, a drop zone and its titans apart.
        /// </summary>
        static CharacterBody[] Allies(BehemothAllyKind kind) =>
            CharacterBody.readOnlyInstancesList.Where(b => b && b.GetComponent<BehemothAllyUnit>() && b.GetComponent<BehemothAllyUnit>().Kind == kind).ToArray();
        /// <summary>
        /// Sets an absolute mouse position rather than an offset, then lets two frames pass so the
        /// new aim is read before the next assertion. Run puts the mouse back to zero, so each
        /// test's aims start from the same rest point.
        /// </summary>
        static void Aim(float x, float y) { Input.SetMousePosition(new Vector3(x, y, 0f)); PluginHost.Step(2); }
        /// <summary>
        /// The first press opens the placement preview and the second confirms it, as the B, J and
        /// H steps in CitizenKeysBuildWhatTheirLabelsSay show one press at a time.
        /// </summary>
        static void Twice(KeyCode key) { PluginHost.Press(key, 3); PluginHost.Press(key, 3); }
        /// <summary>
        /// Moves the body through its character motor rather than its transform, so the motor's own
        /// position agrees with the new spot on the next frame.
        /// </summary>
        static void Place(CharacterBody body, Vector3 at) => body.characterMotor.Motor.SetPosition(at);
        // The piloting manager hands out controllers, seats and builders every 0.25 s, so P waits for one pass, and
        // the citizen for the next.
        static CharacterBody Citizen() { PluginHost.Step(16); PluginHost.Press(KeyCode.P, 16); return Local; }
        /// <summary>
        /// Masters is indexed by the enum's integer value, so its order must follow
        /// BehemothAllyKind. The summoner is the owner body, and ignoreTeamMemberLimit keeps the
        /// team cap from refusing the spawn.
        /// </summary>
        static CharacterBody Summon(CharacterBody owner, BehemothAllyKind kind, Vector3 at) =>
            new MasterSummon { masterPrefab = BehemothAllyContent.Masters[(int)kind], position = at, summonerBodyObject = owner.gameObject, ignoreTeamMemberLimit = true }.Perform().GetBody();
        // Each test starts a new run and ends with the mouse at rest, so the next camera starts untouched.
        static void Run(Action<CharacterBody> test)
        {
            // NewRun returns the Behemoth body as the local player's body.
            var body = PluginHost.NewRun();
            // The finally block still resets the mouse and steps a frame when an assertion throws,
            // so a failing test does not leave the pointer aimed for the next one.
            try { test(body); }
            finally { Input.SetMousePosition(Vector3.zero); PluginHost.Step(); }
        }

        [Fact]
        public void ECitizenRidesTheParkedBehemothDeckAndJumpingLeaves() => Run(body =>
        {
            // Leaving turns the Behemoth into a parked tank, and Single also asserts that exactly
            // one exists.
            var rider = Citizen();
            var tank = CharacterBody.readOnlyInstancesList.Single(b => b.GetComponent<BehemothParkedTank>());
            // Beside the right front boarding point, looking 30° up at it.
            Place(rider, tank.transform.position + new Vector3(2.6f, -0.8f, 1.8f));
            // The ride prompt appears only while the citizen looks at the boarding point from this
            // spot.
            Aim(0f, 250f);
            Assert.Contains("Interact (default E): Ride Behemoth — 4 / 4 seats free (move or jump to leave)", Hud());
            // Seat index 1 is the seat whose anchor is the child transform named PassengerSeat1
            // checked below.
            PluginHost.Press(KeyCode.E, 5);
            var seat = rider.GetComponent<BehemothPassengerRider>();
            Assert.Equal(1, seat.SeatIndex);
            Assert.Equal(BehemothPilotingManager.Id(tank), seat.TankId);
            var anchor = tank.GetComponentsInChildren<Transform>().Single(t => t.name == "PassengerSeat1");
            // The rider sits 0.8 m above the anchor, within one centimetre.
            Assert.True((rider.transform.position - (anchor.position + Vector3.up * 0.8f)).magnitude < 0.01f);
            Assert.DoesNotContain("Ride Behemoth", Hud());
            PluginHost.Step(30);
            // Space is held for two frames and released. Three frames later the rider component
            // must be gone, and Unity's bool conversion of a removed component is false.
            PluginHost.Set(KeyCode.Space, true); PluginHost.Step(2); PluginHost.Set(KeyCode.Space, false); PluginHost.Step(3);
            Assert.False(rider.GetComponent<BehemothPassengerRider>());
            // The exit puts the feet on the deck beside the seat.
            Assert.True((rider.footPosition - anchor.position).magnitude < 1f && rider.footPosition.y >= anchor.position.y - 0.1f);
        });

        [Fact]
        public void ECitizenDrivesAMediumWithWShiftTeleportsItAndPTakesOff() => Run(body =>
        {
            // Place returns false when the deployment is refused. The Medium stands 25 m east of
            // the origin, where the Behemoth starts.
            Assert.True(BehemothDeploymentManager.Instance.Place(body, BehemothAllyKind.Medium, new Vector3(25f, 0f, 5f)));
            var tank = Allies(BehemothAllyKind.Medium).Single();
            // The Medium is placed before Citizen, so the manager's pass that gives out seats
            // already includes it. The drive prompt then shows without any aiming.
            var pilot = Citizen();
            var controller = pilot.GetComponent<BehemothPilotController>();
            Assert.Contains("Interact (default E): Drive Medium (P to exit)", Hud());
            PluginHost.Press(KeyCode.E, 3);
            // Comparing a tuple checks the mode and the vehicle together in one assertion.
            Assert.Equal((BehemothPilotMode.Driving, tank), (controller.Mode, controller.Vehicle));
            Assert.Same(controller, tank.GetComponent<BehemothPilotSeat>().Driver);
            // The driver HUD shows the vehicle at full health, 1500 of 1500.
            Assert.Contains("Medium — DRIVER\nVehicle HP: 1500 / 1500", Hud());
            var start = tank.transform.position;
            // W is held for 60 frames. The 3–8 m window on +z covers both the acceleration and the
            // exact speed.
            PluginHost.Set(KeyCode.W, true); PluginHost.Step(60); PluginHost.Set(KeyCode.W, false); PluginHost.Step();
            Assert.InRange(tank.transform.position.z - start.z, 3f, 8f);
            // While driving, the pilot body is kept at the seat's view position, within 0.5 m.
            Assert.True((pilot.transform.position - tank.GetComponent<BehemothPilotSeat>().ViewPosition).magnitude < 0.5f);
            // Shift opens the aim circle on the ground ahead, the second Shift sends the vehicle there.
            PluginHost.Press(KeyCode.LeftShift, 3);
            Assert.Contains("Shift  Teleport: aim circle; Shift confirms", Hud());
            var before = tank.transform.position;
            // The second Shift confirms the aim circle. The vehicle must move more than 5 m, and
            // the HUD then shows a 10 s cooldown.
            PluginHost.Press(KeyCode.LeftShift, 12);
            Assert.True((tank.transform.position - before).magnitude > 5f);
            Assert.Contains("Shift  Teleport: 10 s", Hud());
            // P takes off. The seat's Driver is cleared, and the pilot lands 25–38 m from the
            // tank's feet.
            PluginHost.Press(KeyCode.P, 3);
            Assert.Equal(BehemothPilotMode.OnFoot, controller.Mode);
            Assert.False(tank.GetComponent<BehemothPilotSeat>().Driver);
            Assert.InRange(Vector3.Distance(pilot.footPosition, tank.footPosition), 25f, 38f);
        });

        [Fact]
        public void AVehicleFallenOutOfTheMapPutsThePilotAtTheLastSafeExit() => Run(body =>
        {
            Assert.True(BehemothDeploymentManager.Instance.Place(body, BehemothAllyKind.Medium, new Vector3(25f, 0f, 5f)));
            var tank = Allies(BehemothAllyKind.Medium).Single();
            var pilot = Citizen();
            PluginHost.Press(KeyCode.E, 3);
            // The tank is moved on solid ground and given 70 frames, so the safe exit is taken at
            // this new spot before the fall.
            Place(tank, new Vector3(200f, 0f, 200f)); PluginHost.Step(70);
            // The safe point is read before the fall so the pilot's landing spot can be compared
            // with it afterwards.
            Assert.True(BehemothPilotingManager.ExitPoint(tank, pilot, out Vector3 safe));
            // A drop to y = −400 counts as falling out of the map. Within three frames the pilot
            // must be ejected and on foot.
            Place(tank, new Vector3(200f, -400f, 200f)); PluginHost.Step(3);
            Assert.Equal(BehemothPilotMode.OnFoot, pilot.GetComponent<BehemothPilotController>().Mode);
            Assert.True((pilot.transform.position - safe).magnitude < 1f);
        });

        [Fact]
        public void DrivenArtilleryFiresOnlyAtTheEnemyLockedOnScreen() => Run(body =>
        {
            var pilot = Citizen();
            // The artillery is summoned 7 m ahead on +z, with the citizen as its owner, so it
            // counts as a friendly vehicle.
            var artillery = Summon(pilot, BehemothAllyKind.Artillery, pilot.footPosition + new Vector3(0f, 0f, 7f));
            // Sixteen frames let the manager give the new vehicle its seat before E boards it.
            PluginHost.Step(16); PluginHost.Press(KeyCode.E, 3);
            var seat = artillery.GetComponent<BehemothPilotSeat>();
            Assert.True(seat.Driven);
            // The inner finally releases Mouse0 even on a failed assertion, because Run's finally
            // only resets the mouse position.
            PluginHost.Set(KeyCode.Mouse0, true);
            try
            {
                PluginHost.Step(30);
                Assert.Contains("Aim at a marked enemy to lock — range 900 m", Hud());
                // Fire held with nothing locked produces neither a fire order nor an aim point.
                Assert.False(seat.Fire || seat.HasAimPoint);
                // The enemy stands 60 m ahead, which is why the marker and the lock both read 60
                // m.
                var enemy = GameHost.SpawnMonster(pilot.footPosition + new Vector3(0f, 0f, 60f));
                PluginHost.Step(15);
                Assert.Contains("◇ TARGET\n60 m", Hud());
                // A marked enemy alone does not fire: no projectile exists until the lock.
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<BehemothAllyProjectile>());
                // Raising the aim from 20° to 4° down brings the enemy within 42 px of the screen centre.
                Aim(0f, 80f); PluginHost.Step(10);
                // Once locked, the seat fires at the locked body, and after 60 more frames at
                // least one projectile exists.
                Assert.Contains("[ LOCKED ]\n60 m", Hud());
                Assert.Same(enemy, seat.LockedTarget);
                Assert.True(seat.Fire && seat.HasAimPoint);
                PluginHost.Step(60);
                Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<BehemothAllyProjectile>());
            }
            finally { PluginHost.Set(KeyCode.Mouse0, false); }
        });

        [Fact]
        public void AChargedTeleporterSendsThePilotHomeAndLocksTheExit() => Run(body =>
        {
            Assert.True(BehemothDeploymentManager.Instance.Place(body, BehemothAllyKind.Medium, new Vector3(25f, 0f, 5f)));
            var tank = Allies(BehemothAllyKind.Medium).Single();
            var pilot = Citizen();
            PluginHost.Press(KeyCode.E, 3);
            Assert.True(tank.GetComponent<BehemothPilotSeat>().Driven);
            // A bare TeleporterInteraction with chargeFraction 1 is enough for the manager to
            // treat the teleporter as charged.
            new GameObject("Teleporter").AddComponent<TeleporterInteraction>().chargeFraction = 1f;
            // Sixteen frames cover one 0.25 s pass of the manager.
            PluginHost.Step(16);
            Assert.True(BehemothPilotingManager.Locked);
            // The citizen body is destroyed, so the reference compares false, and the local body
            // is the Behemoth again.
            Assert.False(pilot);
            Assert.Equal("BEHEMOTH_NAME", Local.baseNameToken);
            Assert.False(tank.GetComponent<BehemothPilotSeat>().Driver);
            // The parked tank is removed because the Behemoth body is back in play.
            Assert.Empty(CharacterBody.readOnlyInstancesList.Where(b => b.GetComponent<BehemothParkedTank>()));
            Assert.Contains("Returned to Behemoth\nExit locked until next stage", Hud());
            // While Locked, P only shows the refusal, and the Behemoth's controller stays in
            // Native mode.
            PluginHost.Press(KeyCode.P, 3);
            Assert.Contains("Exit locked until the next stage.", Hud());
            Assert.Equal(BehemothPilotMode.Native, Local.GetComponent<BehemothPilotController>().Mode);
        });

        [Fact]
        public void PLeavesTheParkedBehemothAsAnAnimatedCitizenAndPReturnsHome() => Run(body =>
        {
            // Deals 40% of full health.
            body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullHealth * 0.4f, position = body.corePosition });
            // The fraction is read back instead of assumed to be 0.6, since the damage taken can
            // differ from the damage dealt.
            float fraction = body.healthComponent.health / body.healthComponent.fullHealth;
            var home = body.transform.position;
            var citizen = Citizen();
            Assert.True(citizen.GetComponent<BehemothCitizenBody>());
            Assert.Equal(BehemothPilotMode.OnFoot, citizen.GetComponent<BehemothPilotController>().Mode);
            var parked = CharacterBody.readOnlyInstancesList.Single(b => b.GetComponent<BehemothParkedTank>());
            // The parked tank stays where the Behemoth stood, within 0.1 m.
            Assert.True((parked.transform.position - home).magnitude < 0.1f);
            // The parked tank carries the same health fraction, to three decimals.
            Assert.Equal(fraction, parked.healthComponent.health / parked.healthComponent.fullHealth, 3);
            Assert.Contains("Red Citizen\nE: drive a friendly tank | P: return near Behemoth", Hud());
            // The visible model is the one from Citizen/citizen.json, walking while the citizen moves.
            var model = citizen.GetComponentInChildren<BehemothCitizen>();
            Assert.Equal(8, model.GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount);
            // After D is held for ten frames, the model walks and faces +x within 1°.
            PluginHost.Set(KeyCode.D, true); PluginHost.Step(10);
            Assert.True(model.Walking);
            Assert.True(Vector3.Angle(model.transform.forward, Vector3.right) < 1f);
            // Three frames after D is released, the walking state ends.
            PluginHost.Set(KeyCode.D, false); PluginHost.Step(3);
            Assert.False(model.Walking);
            // Too far from the parked tank, P is refused; near it, P returns into the Behemoth.
            Place(citizen, home + new Vector3(40f, 0f, 0f)); PluginHost.Step();
            PluginHost.Press(KeyCode.P, 3);
            Assert.Contains("Return within 35 m of your living Behemoth, then press P.", Hud());
            // At 20 m, inside the 35 m limit, the return goes through. The ten frames let the
            // manager see the new spot first.
            Place(citizen, home + new Vector3(20f, 0f, 0f)); PluginHost.Step(10);
            PluginHost.Press(KeyCode.P, 3);
            // The parked tank is destroyed on return.
            Assert.False(parked);
            Assert.Equal("BEHEMOTH_NAME", Local.baseNameToken);
            // The Behemoth gets back the fraction it left with, to two decimals.
            Assert.Equal(fraction, Local.healthComponent.health / Local.healthComponent.fullHealth, 2);
            Assert.Contains("P: exit Behemoth as Red Citizen", Hud());
        });

        [Fact]
        public void CitizenKeysBuildWhatTheirLabelsSay() => Run(body =>
        {
            var citizen = Citizen();
            Assert.Contains("CITIZEN: G Fortress | H Support hub | J Drop zone | B Turret", Hud());
            // A single B opens the turret preview, and the next B confirms it.
            PluginHost.Press(KeyCode.B, 3);
            Assert.Contains("FIXED TURRET | B / M1 confirm", Hud());
            PluginHost.Press(KeyCode.B, 3);
            // The turret is a minion of the citizen's master, not the Behemoth's.
            Assert.Same(citizen.master, Allies(BehemothAllyKind.Turret).Single().master.minionOwnership.ownerMaster);
            // After one turret, the count reads 1 of 3 and the stock 2 of 3.
            Assert.Contains("B Turret (1/3, stock 2/3)", Hud());
            // Each build is aimed at a different mouse position, so each piece goes to its own
            // spot.
            Aim(450f, 0f);
            PluginHost.Press(KeyCode.J, 3);
            // The drop zone preview starts with no active and no reserved slots, out of 2.
            Assert.Contains("DROP ZONE | 0 active / 0 reserved slots of 2", Hud());
            PluginHost.Press(KeyCode.J, 3);
            Assert.Single(Allies(BehemothAllyKind.DropZone));
            Aim(900f, 0f);
            PluginHost.Press(KeyCode.H, 3);
            // The default wheel setting shows a 44 m shield radius for the hub.
            Assert.Contains("SUPPORT HUB | wheel: shield radius 44 m | 10,000 HP", Hud());
            PluginHost.Press(KeyCode.H, 3);
            Assert.Equal(BehemothFortressRules.HubRange(0.6f), Pieces(BehemothFortressKind.Hub).Single().ShieldRadius);
            // A hub alone builds no walls.
            Assert.Empty(Pieces(BehemothFortressKind.Wall));
            // R turns the fortress 15°, two wheel notches widen it to 0.7 and E raises the walls to 0.7.
            Aim(1350f, 0f);
            // G opens the fortress preview, and R turns it once before it is confirmed.
            PluginHost.Press(KeyCode.G, 2); PluginHost.Press(KeyCode.R, 2);
            // A scroll of 2 is applied for one frame and then cleared, so the wheel counts exactly
            // two notches.
            Input.SetScroll(new Vector2(0f, 2f)); PluginHost.Step(); Input.SetScroll(Vector2.zero);
            PluginHost.Press(KeyCode.E, 2);
            // At scale 0.7 the base reads 77 m, which is 0.7 × 110, the 110 m side that Layout
            // gives at scale 1 (corners ±55 m).
            Assert.Contains("FORTRESS | wheel: base 77 m | E/Q: wall height/thickness 2.4 m", Hud());
            PluginHost.Press(KeyCode.G, 3);
            var walls = Pieces(BehemothFortressKind.Wall);
            // The fortress brings its own hub, making 2 hubs with the earlier one. Fifteen walls
            // and one gate match the 16 points Layout returns.
            Assert.Equal((15, 1, 2), (walls.Length, Pieces(BehemothFortressKind.Gate).Length, Pieces(BehemothFortressKind.Hub).Length));
            // Each wall's yaw, taken modulo 90, is the 15° turn from R.
            Assert.All(walls, w => Assert.Equal(15f, w.Rotation.eulerAngles.y % 90f, 2));
            Assert.All(walls, w => Assert.Equal((19.33, 2.41), (Math.Round(w.Size.x, 2), Math.Round(w.Size.y, 2))));
            Assert.Contains("Construction complete.", Hud());
            // The map count now reads 1 of 3 fortresses and 2 of 4 hubs.
            Assert.Contains("Map: 1/3 fortresses, 2/4 hubs", Hud());
        });

        [Fact]
        public void APoweredFortressEjectsKillsAtTheGateShieldsHealsAndBoostsItsFactory() => Run(body =>
        {
            var citizen = Citizen();
            // Builds a fortress at the default scale, so the loop is closed and both the hub and
            // the gate are powered.
            Twice(KeyCode.G);
            var hub = Pieces(BehemothFortressKind.Hub).Single();
            var gate = Pieces(BehemothFortressKind.Gate).Single();
            Assert.True(hub.Powered && gate.Powered);
            // The monster spawns 3 m from the hub, inside the walls. Two frames later it must be
            // alive and already outside.
            var intruder = GameHost.SpawnMonster(hub.Position + new Vector3(3f, 0f, 3f));
            PluginHost.Step(2);
            // The walls stand 33 m around the hub (scale 0.6).
            bool Outside(CharacterBody b) => Mathf.Max(Mathf.Abs(b.transform.position.x - hub.Position.x), Mathf.Abs(b.transform.position.z - hub.Position.z)) > 33f;
            Assert.True(intruder.healthComponent.alive && Outside(intruder));
            // With no clear ground outside, an intruder is held still until a way out opens.
            var rock = new GameObject("Rock") { layer = LayerIndex.world.intVal };
            rock.transform.position = hub.Position; rock.AddComponent<BoxCollider>().size = new Vector3(300f, 20f, 300f);
            var held = GameHost.SpawnMonster(hub.Position + new Vector3(-3f, 0f, 3f));
            PluginHost.Step(2);
            // While held, both the motor and the state machine are disabled.
            Assert.False(held.characterMotor.enabled || held.GetComponent<EntityStateMachine>().enabled);
            // Once the rock is gone, one manager pass re-enables the monster and puts it outside.
            UnityEngine.Object.Destroy(rock); PluginHost.Step(16);
            Assert.True(held.characterMotor.enabled && held.GetComponent<EntityStateMachine>().enabled && Outside(held));
            // The monster starts 6 m in front of the gate and is then moved into the gate. A
            // powered gate kills it.
            var passer = GameHost.SpawnMonster(gate.Position + new Vector3(0f, 0f, -6f));
            PluginHost.Step(16);
            Place(passer, gate.Position + Vector3.up); PluginHost.Step(16);
            Assert.False(passer.healthComponent.alive);
            // A friendly body inside the hub takes 0.45 of a hit and heals 1.5% of its health every 2 s.
            var friend = GameHost.SpawnMonster(hub.Position + new Vector3(5f, 0f, 5f), TeamIndex.Player);
            // With 10,000 health, the cut and the healing come out in whole numbers.
            friend.baseMaxHealth = 10000f; friend.RecalculateStats(); friend.healthComponent.health = 10000f;
            PluginHost.Step(16);
            friend.healthComponent.TakeDamage(new DamageInfo { damage = 1000f, position = friend.corePosition });
            // 1000 × 0.45 = 450 taken, so 10,000 − 450 = 9550.
            Assert.Equal(9550f, friend.healthComponent.health, 0);
            // About 130 frames span one 2 s heal: 1.5% of 10,000 is 150, lifting 9550 to 9700, and
            // the range stops short of a second tick.
            PluginHost.Step(130);
            Assert.InRange(friend.healthComponent.health, 9700f, 9800f);
            // Units from a drop zone inside the hub get the factory buff: +50% health.
            Assert.True(BehemothDeploymentManager.Instance.Place(citizen, BehemothAllyKind.DropZone, hub.Position + new Vector3(20f, 0f, 0f)));
            PluginHost.Step(3);
            // First is used because the drop zone may produce more than one titan.
            var titan = Allies(BehemothAllyKind.Titan).First();
            Assert.True(titan.HasBuff(BehemothFortressContent.FactoryBuff));
            // The factory buff makes maxHealth 1.5 times the base.
            Assert.Equal(titan.baseMaxHealth * 1.5f, titan.maxHealth, 0);
            // One wall down breaks the loop: no power, no cut, and the gate lets enemies through.
            var wall = Pieces(BehemothFortressKind.Wall).First();
            wall.Body.healthComponent.Suicide();
            PluginHost.Step(16);
            // Losing the wall takes power from the hub and the gate, and the friend no longer
            // counts as inside the hub.
            Assert.False(hub.Powered || gate.Powered || BehemothFortressManager.InHub(friend));
            var second = GameHost.SpawnMonster(gate.Position + new Vector3(0f, 0f, -6f));
            PluginHost.Step(16);
            Place(second, gate.Position + Vector3.up); PluginHost.Step(16);
            // The same gate crossing that killed the first monster now leaves the second alive.
            Assert.True(second.healthComponent.alive);
        });

        [Fact]
        public void ClientsTakeOnlyNewerValidFortressCountsAndPieceStates() => Run(body =>
        {
            Citizen();
            Twice(KeyCode.H);
            var hub = Pieces(BehemothFortressKind.Hub).Single();
            // Taken once, so every message below carries the current run's scope and only the
            // sequence and values change.
            var scope = BehemothCastScope.Current;
            // The default width of 16 gives a valid size. A width of 0 makes the size invalid.
            BehemothFortressState State(uint sequence, bool powered, float width = 16f) => new BehemothFortressState { Scope = scope,
                Body = BehemothPilotingManager.Id(hub.Body), Sequence = sequence, Position = hub.Position, Rotation = hub.Rotation,
                Size = new Vector3(width, 16f, 16f), Powered = powered, Radius = hub.ShieldRadius };
            // With the server off, messages sent to Clients are handled by the local peer as a
            // client. The finally block turns the server back on for later code.
            NetworkServer.active = false;
            try
            {
                // Sequence 5 is applied (1 fortress, 2 hubs). Sequence 4 is older and dropped.
                // Sequence 6 is newer but dropped, since 4 fortresses is more than the 3 the map
                // allows.
                new BehemothFortressBudgetState { Scope = scope, Sequence = 5, Fortresses = 1, Hubs = 2 }.Send(NetworkDestination.Clients);
                new BehemothFortressBudgetState { Scope = scope, Sequence = 4, Fortresses = 0, Hubs = 3 }.Send(NetworkDestination.Clients);
                new BehemothFortressBudgetState { Scope = scope, Sequence = 6, Fortresses = 4, Hubs = 2 }.Send(NetworkDestination.Clients);
                BehemothFortressManager.Counts(out int fortresses, out int hubs);
                Assert.Equal((1, 2), (fortresses, hubs));
                // Sequence 100 is applied, so the hub is unpowered. Sequence 99 is older, and 101
                // has a zero width, so both are dropped. Only 102 powers the hub.
                State(100, false).Send(NetworkDestination.Clients);
                Assert.False(hub.Powered);
                State(99, true).Send(NetworkDestination.Clients);
                State(101, true, 0f).Send(NetworkDestination.Clients);
                Assert.False(hub.Powered);
                State(102, true).Send(NetworkDestination.Clients);
                Assert.True(hub.Powered);
            }
            finally { NetworkServer.active = true; }
        });

        [Fact]
        public void FortressLayoutHubRangeAndPowerFollowTheRules()
        {
            // The centre (10, 0, 10), a 90° turn and scale 1 give 16 points, with the centre
            // returned unchanged.
            Assert.True(BehemothFortressManager.Layout(new Vector3(10f, 0f, 10f), 90f, 1f, out var points, out var center));
            Assert.Equal((16, new Vector3(10f, 0f, 10f)), (points.Length, center));
            // Corners 55 m out on each axis, turned 90°: the first corner (-55, -55) lands at (-55, +55).
            Assert.True((points[0] - new Vector3(-45f, 0f, 65f)).magnitude < 0.01f);
            // Corner 4 is (−55, −55) turned 90° and added to the centre. Point 2 lies midway
            // between corners 0 and 4, four points per side.
            Assert.True((points[4] - new Vector3(-45f, 0f, -45f)).magnitude < 0.01f);
            Assert.True((points[2] - new Vector3(-45f, 0f, 10f)).magnitude < 0.01f);
            // Scale 0.2 and a NaN rotation are both refused.
            Assert.False(BehemothFortressManager.Layout(Vector3.zero, 0f, 0.2f, out _, out _));
            Assert.False(BehemothFortressManager.Layout(Vector3.zero, float.NaN, 0.5f, out _, out _));
            Assert.False(BehemothFortressRules.ValidWalls(1.1f));
            // HubRange rises from 25 at 0.3 to 70 at 1, and 2 is held at 70.
            Assert.Equal((25f, 47.5f, 70f, 70f), (BehemothFortressRules.HubRange(0.3f), BehemothFortressRules.HubRange(0.65f), BehemothFortressRules.HubRange(1f), BehemothFortressRules.HubRange(2f)));
            // Builds a closed 20 m square of four edges. dead marks one edge as not alive, and gap
            // moves the end of edge 0 along +x so it no longer meets edge 1.
            BehemothFortressEdge[] Square(int dead = -1, float gap = 0f)
            {
                var c = new[] { new Vector3(0f, 0f, 0f), new Vector3(20f, 0f, 0f), new Vector3(20f, 0f, 20f), new Vector3(0f, 0f, 20f) };
                return Enumerable.Range(0, 4).Select(i => new BehemothFortressEdge(BehemothAllyRig.Point(c[i]),
                    BehemothAllyRig.Point(c[(i + 1) % 4] + (i == 0 ? Vector3.right * gap : Vector3.zero)), i != dead)).ToArray();
            }
            // Power needs all four edges alive and a true second argument. A 0.2 m gap still
            // closes the loop, but 0.5 m does not.
            Assert.True(BehemothFortressRules.Powered(Square(), true));
            Assert.False(BehemothFortressRules.Powered(Square(), false));
            Assert.False(BehemothFortressRules.Powered(Square(dead: 2), true));
            Assert.True(BehemothFortressRules.Powered(Square(gap: 0.2f), true));
            Assert.False(BehemothFortressRules.Powered(Square(gap: 0.5f), true));
            // (10, 10) is inside the 20 m square and (25, 10) is outside it.
            Assert.True(BehemothFortressRules.Inside(Square(), BehemothAllyRig.Point(new Vector3(10f, 1f, 10f))));
            Assert.False(BehemothFortressRules.Inside(Square(), BehemothAllyRig.Point(new Vector3(25f, 1f, 10f))));
        }

        [Fact]
        public void SeatsTakeOnlyEligibleRidersWithinFourMetresAndNoneWhileLocked() => Run(body =>
        {
            Assert.True(BehemothDeploymentManager.Instance.Place(body, BehemothAllyKind.Medium, new Vector3(25f, 0f, 5f)));
            var tank = Allies(BehemothAllyKind.Medium).Single();
            PluginHost.Step(16);
            var seat = tank.GetComponent<BehemothPilotSeat>();
            // The Behemoth itself never drives: only its citizen, or another survivor, may.
            Place(body, tank.footPosition + new Vector3(4f, 0f, 0f)); PluginHost.Step();
            // The Behemoth is refused even at 4 m.
            Assert.False(seat.Available(body));
            var citizen = Citizen();
            Place(citizen, tank.footPosition + new Vector3(0f, 0f, -5f)); PluginHost.Step();
            // Distance is not the distance between feet: 5 m from the tank's foot position gives 2
            // m. At 8 m the seat is refused, and 6 m is used for boarding.
            Assert.Equal(2f, seat.Distance(citizen), 1);
            Assert.True(seat.Available(citizen));
            Place(citizen, tank.footPosition + new Vector3(0f, 0f, -8f)); PluginHost.Step();
            Assert.False(seat.Available(citizen));
            Place(citizen, tank.footPosition + new Vector3(0f, 0f, -6f)); PluginHost.Step();
            var controller = citizen.GetComponent<BehemothPilotController>();
            // Locked is set only around the first Board call and cleared in finally, so the second
            // call shows that the lock alone caused the refusal.
            BehemothPilotingManager.Locked = true;
            try { controller.Board(seat); }
            finally { BehemothPilotingManager.Locked = false; }
            Assert.Equal(BehemothPilotMode.OnFoot, controller.Mode);
            controller.Board(seat);
            Assert.Equal(BehemothPilotMode.Driving, controller.Mode);
            // The shared seat table records the citizen's id as the driver of the tank's id.
            Assert.Equal(BehemothPilotingManager.Id(citizen), BehemothPilotingManager.Seats.Driver(BehemothPilotingManager.Id(tank)));
        });

        [Fact]
        public void PilotRequestsNeedTheScopeAFreshSequenceFiniteValuesAndTheOwnersToken() => Run(body =>
        {
            // Sixteen frames let the manager give the Behemoth its controller.
            PluginHost.Step(16);
            var controller = body.GetComponent<BehemothPilotController>();
            var id = BehemothPilotingManager.Id(body);
            // The token defaults to 0 for local calls, and every request is for this body's id.
            BehemothPilotRequest Request(uint sequence, BehemothPilotAction action, Vector3 point = default, ulong token = 0) =>
                new BehemothPilotRequest { Scope = BehemothCastScope.Current, Token = token, Sequence = sequence, Rider = id, Action = action, Point = point };
            // The stage is raised by one, so the scope differs from the current one and the
            // request is dropped.
            var otherStage = Request(3, BehemothPilotAction.TakeOff); otherStage.Scope.Stage++;
            controller.Receive(otherStage, true);
            // Sequence 0 is dropped, and so is a request with a NaN point.
            controller.Receive(Request(0, BehemothPilotAction.TakeOff), true);
            controller.Receive(Request(3, BehemothPilotAction.TakeOff, new Vector3(float.NaN, 0f, 0f)), true);
            // From a remote peer the request also needs the token granted to the body's owner.
            Request(3, BehemothPilotAction.TakeOff, token: 12345).Send(NetworkDestination.Server);
            // Building is for the citizen only.
            controller.Receive(Request(3, BehemothPilotAction.BuildTurret, new Vector3(0f, 0f, 20f)), true);
            // None of the requests above took effect: the Behemoth is still local and there is no
            // turret.
            PluginHost.Step(10);
            Assert.Same(body, Local);
            Assert.Empty(Allies(BehemothAllyKind.Turret));
            // Sequence 4, valid and in scope, takes off, and the local body becomes the citizen.
            controller.Receive(Request(4, BehemothPilotAction.TakeOff), true);
            PluginHost.Step();
            var citizen = Local.GetComponent<BehemothPilotController>();
            Assert.True(citizen.GetComponent<BehemothCitizenBody>());
            // A repeated sequence is a replay, and an action within 0.15 s of the last one is dropped.
            var at = Local.footPosition + new Vector3(0f, 0f, 12f);
            // Sequence 7 builds a turret 12 m ahead. The ten frames that follow, about 0.17 s,
            // pass the 0.15 s spacing.
            citizen.Receive(Request(7, BehemothPilotAction.BuildTurret, at), true);
            PluginHost.Step(10);
            // Sequence 7 again is a replay and is dropped.
            citizen.Receive(Request(7, BehemothPilotAction.BuildTurret, at + Vector3.right * 8f), true);
            Assert.Single(Allies(BehemothAllyKind.Turret));
            // Sequence 8 is accepted. Sequence 9 comes in the same frame, within 0.15 s, and is
            // dropped, leaving two turrets.
            citizen.Receive(Request(8, BehemothPilotAction.BuildTurret, at + Vector3.right * 8f), true);
            citizen.Receive(Request(9, BehemothPilotAction.BuildTurret, at - Vector3.right * 8f), true);
            Assert.Equal(2, Allies(BehemothAllyKind.Turret).Length);
        });
    }
}
