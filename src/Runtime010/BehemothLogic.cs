/*
 * Lets player characters ride a vehicle body, either seated in one of four seat anchors on its rig
 * or standing on its deck surfaces, which carry them along. The server chooses seats and ejections
 * and broadcasts a BehemothPassengerMessage. Apply turns that message into local state by
 * attaching a rider component that pins the body above its seat and bends its legs into a sitting
 * pose. The static Riding map, keyed by network id, links each player to at most one binding
 * across all carriers. Setup first needs the body driver's rig with all four seats, then the
 * driver's deck filter before deck surfaces are built.
 */
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// Order 1200 puts this carrier's updates after scripts at the default order 0 and before the
    /// rider component at 1500.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class BehemothPassengerCarrier : MonoBehaviour, IInteractable {
        /// <summary>
        /// Carriers currently accepting passengers. An entry is added on setup and each live
        /// physics step, and removed on death or disable.
        /// </summary>
        internal static readonly HashSet<BehemothPassengerCarrier> Active = new HashSet<BehemothPassengerCarrier>();
        /// <summary>
        /// Shared by every carrier, so a player already seated on any carrier cannot board another
        /// one.
        /// </summary>
        private static readonly Dictionary<uint, BehemothPassengerRider> Riding = new Dictionary<uint, BehemothPassengerRider>();
        internal CharacterBody Body;
        /// <summary>
        /// Index is the seat number, and null means the seat is free.
        /// </summary>
        private CharacterBody[] occupants = new CharacterBody[4];
        private GameObject[] boarding;
        private Transform visual;
        private Transform[] seats;
        private bool started;
        private float nextSeatSync;
        private void Start() {
            TryInitialize();
        }
        /// <summary>
        /// Returns false while the feature is off, the body is dead, or the rig or any of the four
        /// seats is missing, so callers simply retry later. Seats are stored only when all four
        /// resolve.
        /// </summary>
        private bool TryInitialize() {
            if (!Body) Body = GetComponent<CharacterBody>();
            if (!(BehemothConfig.PassengerEnabled.Value && Body && Body.healthComponent && Body.healthComponent.alive)) return false;
            if (started) return true;
            var driver = GetComponent<BehemothBodyDriver>();
            if (!driver || !driver.Rig) return false;
            visual = driver.Rig.transform;
            var found = new Transform[4];
            for (var index = 0; index < 4; index++) {
                found[index] = BehemothVisualRig.Find(visual, "PassengerSeat" + index);
                if (!found[index]) return false;
            }
            seats = found;
            // Boarding points are built from the seats, so seats must be assigned first.
            EnsureBoarding();
            Active.Add(this);
            started = true;
            BehemothPlugin.Log.LogInfo("Behemoth boarding ready: four invisible deck interactions and four deck seat anchors.");
            // May do nothing until the driver reports its deck filter ready. FixedUpdate keeps
            // calling it.
            EnsureDeck();
            return true;
        }
        private void EnsureBoarding() {
            if (boarding == null) boarding = BehemothBoardingPoints.Create(gameObject, seats, BehemothConfig.EffectiveScale);
        }
        private void EnsureDeck() {
            // A non-empty list means the deck has already been built.
            if (decks.Count > 0 || !visual) return;
            var driver = GetComponent<BehemothBodyDriver>();
            if (!driver || !driver.OwnDeckFilterReady) return;
            decks = BehemothHullGeometry.Deck(visual, this, Body.GetComponentsInChildren<Collider>());
            BehemothPlugin.Log.LogInfo("Behemoth walkable structure ready: " + decks.Count + " articulated parts, all six original hull/flap/turret surfaces.");
        }
        /// <summary>
        /// Returns the squared distance to the nearest boarding point, or infinity with point left
        /// at zero when there are none. Callers compare it against squared thresholds.
        /// </summary>
        internal float BoardingDistance(Vector3 position, out Vector3 point) {
            point = Vector3.zero;
            var best = float.PositiveInfinity;
            if (boarding == null) return best;
            foreach (var entry in boarding) if (entry) {
                var distance = (entry.transform.position - position).sqrMagnitude;
                if (distance < best) { best = distance; point = entry.transform.position; }
            }
            return best;
        }
        private void FixedUpdate() {
            // Turning the config off tears everything down through the same path as disabling the
            // component.
            if (!BehemothConfig.PassengerEnabled.Value) { if (started) OnDisable(); return; }
            // While the body is dead this runs on every step. It clears boarding points and, on
            // the server, ejects every occupant, but leaves started set.
            if (Body && Body.healthComponent && !Body.healthComponent.alive) {
                Active.Remove(this);
                BehemothBoardingPoints.Clear(boarding);
                boarding = null;
                if (NetworkServer.active) for (var index = 0; index < 4; index++) if (occupants[index]) Eject(index);
                return;
            }
            if (!TryInitialize()) return;
            // Recreates the boarding points and the Active entry if they were cleared while the
            // body was dead and it is alive again.
            EnsureBoarding();
            Active.Add(this);
            EnsureDeck();
            foreach (var deck in decks) if (deck) deck.Follow();
            // Handles only player bodies this machine has authority over, so each machine moves
            // its own player. Seated riders are skipped.
            foreach (var candidate in CharacterBody.readOnlyInstancesList) {
                if (!candidate || candidate == Body || !candidate.isPlayerControlled || !candidate.healthComponent.alive ||
                    !candidate.characterMotor || candidate.characterMotor.Motor == null) continue;
                var network = candidate.GetComponent<NetworkIdentity>();
                if (!network || !network.hasAuthority) continue;
                var id = network.netId.Value;
                if (Riding.ContainsKey(id)) continue;
                // If the motor is already attached to the surface's own Platform rigidbody, the
                // physics attachment carries the player and Carry is skipped.
                var rigidbody = BehemothApi.Get(candidate.characterMotor.Motor, "AttachedRigidbody") as Rigidbody;
                // Uses the surface recorded in the previous step to move the player with the deck,
                // keeping velocity. It does not apply while jump is held.
                if (standing.TryGetValue(candidate, out var support) && support && rigidbody != support.Platform &&
                    (!candidate.inputBank || !candidate.inputBank.jump.down))
                    Place(candidate, support.Carry(candidate.transform.position), false);
                // Jumping drops the record so the deck does not pull the player back during a
                // jump.
                if (candidate.inputBank && candidate.inputBank.jump.down) { standing.Remove(candidate); continue; }
                // Casts from 0.35 above the feet, 0.85 down, so it reaches 0.5 below the feet.
                // Only a hit on this carrier's own deck counts.
                var own = Physics.Raycast(candidate.footPosition + Vector3.up * 0.35f, Vector3.down, out var hit, 0.85f,
                    LayerIndex.world.mask | LayerIndex.collideWithCharacterHullOnly.mask, QueryTriggerInteraction.Ignore) && IsOwnDeck(hit.collider, Body);
                if (own) standing[candidate] = hit.collider.GetComponentInParent<BehemothDeckSurface>();
                else standing.Remove(candidate);
            }
            // Copied only after every player has been carried in this step.
            foreach (var deck in decks) if (deck) deck.Previous = deck.Current;
            if (!NetworkServer.active) return;
            // Every 2 seconds the server re-sends each seat assignment. Apply ignores a message
            // that matches a binding it already holds.
            if (Time.time >= nextSeatSync) {
                nextSeatSync = Time.time + 2f;
                for (var index = 0; index < 4; index++) if (occupants[index])
                    new BehemothPassengerMessage { Tank = NetId(Body), Rider = NetId(occupants[index]), Seat = index }.Broadcast();
            }
            for (var index = 0; index < occupants.Length; index++) {
                var rider = occupants[index];
                if (!rider) continue;
                var riderId = NetId(rider);
                // Ejects when the rider is dead or its binding is missing or destroyed. After a
                // 0.5 s grace period, jump or a move input with squared length above 0.1 (stick
                // beyond about 0.32) also ejects.
                if (!rider.healthComponent.alive || !Riding.TryGetValue(riderId, out var binding) || !binding) Eject(index);
                else if (binding.Age > 0.5f && rider.inputBank && (rider.inputBank.jump.down || rider.inputBank.moveVector.sqrMagnitude > 0.1f)) Eject(index);
            }
        }
        public string GetContextString(Interactor activator) => "Ride Behemoth — " + FreeSeats() + " / 4 seats free (move or jump to leave)";
        /// <summary>
        /// Boarding requires the same team, a live player body that is not itself a driven vehicle,
        /// and no seat held on any carrier. Squared distance above 16 means farther than 4 units
        /// from 1.3 above the feet. If all seats are full, the result is ConditionsNotMet rather
        /// than Disabled.
        /// </summary>
        public Interactability GetInteractability(Interactor activator) {
            if (!started) TryInitialize();
            var rider = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!started || !BehemothConfig.PassengerEnabled.Value || !Body || !Body.healthComponent.alive || !rider || rider == Body ||
                !rider.isPlayerControlled || rider.GetComponent<BehemothBodyDriver>() || !rider.healthComponent.alive ||
                !rider.teamComponent || !Body.teamComponent || rider.teamComponent.teamIndex != Body.teamComponent.teamIndex || Riding.ContainsKey(NetId(rider)))
                return Interactability.Disabled;
            if (BoardingDistance(rider.footPosition + Vector3.up * 1.3f, out _) > 16f) return Interactability.Disabled;
            return FreeSeats() > 0 ? Interactability.Available : Interactability.ConditionsNotMet;
        }
        /// <summary>
        /// Server only. It picks the free seat whose anchor is nearest the rider's core, marks it
        /// taken locally, then broadcasts. For example, with seats 0 and 2 free at squared
        /// distances 9 and 4, seat 2 is chosen.
        /// </summary>
        public void OnInteractionBegin(Interactor activator) {
            if (!NetworkServer.active || GetInteractability(activator) != Interactability.Available) return;
            var rider = activator.GetComponent<CharacterBody>();
            var best = -1; var distance = float.PositiveInfinity;
            for (var index = 0; index < 4; index++) if (!occupants[index]) {
                var candidate = (seats[index].position - rider.corePosition).sqrMagnitude;
                if (candidate < distance) { distance = candidate; best = index; }
            }
            if (best < 0) return;
            occupants[best] = rider;
            new BehemothPassengerMessage { Tank = NetId(Body), Rider = NetId(rider), Seat = best }.Broadcast();
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => false;
        private int FreeSeats() { var free = 0; foreach (var rider in occupants) if (!rider) free++; return free; }
        /// <summary>
        /// Yields 0 when the body or its identity is missing. Apply ignores rider 0.
        /// </summary>
        private static uint NetId(CharacterBody body) { var identity = body ? body.GetComponent<NetworkIdentity>() : null; return identity ? identity.netId.Value : 0; }
        /// <summary>
        /// Resolves the id through the server table on the host and the client scene elsewhere.
        /// </summary>
        private static GameObject Find(uint id) => NetworkServer.active
            ? NetworkServer.FindLocalObject(new NetworkInstanceId(id))
            : ClientScene.FindLocalObject(new NetworkInstanceId(id));
        /// <summary>
        /// A message with Seat -1 places the rider at Exit with velocity cleared. A seat from 0 to
        /// 3 binds the rider to that seat. Any previous binding for the rider is torn down first.
        /// The rider is cleared from every seat of the named tank, but other carriers are not
        /// touched.
        /// </summary>
        internal static void Apply(BehemothPassengerMessage message) {
            if (message.Rider == 0u) return;
            if (message.Seat >= 0 && Riding.TryGetValue(message.Rider, out var attached) && attached && attached.TankId == message.Tank && attached.SeatIndex == message.Seat) return;
            // Destroy is deferred to the end of the frame, so the old binding is disabled and its
            // bones restored now to stop it pinning or posing in the meantime.
            if (Riding.TryGetValue(message.Rider, out var old) && old) { old.enabled = false; old.Restore(); Destroy(old); }
            Riding.Remove(message.Rider);
            var riderObject = Find(message.Rider);
            var rider = riderObject ? riderObject.GetComponent<CharacterBody>() : null;
            if (!rider) return;
            var tankObject = Find(message.Tank);
            var tank = tankObject ? tankObject.GetComponent<BehemothPassengerCarrier>() : null;
            if (tank) for (var index = 0; index < 4; index++) if (tank.occupants[index] == rider) tank.occupants[index] = null;
            if (message.Seat < 0) Place(rider, message.Exit, true);
            else if (message.Seat <= 3 && tank && tank.TryInitialize() && tank.seats != null && tank.seats[message.Seat]) {
                var binding = riderObject.gameObject.AddComponent<BehemothPassengerRider>();
                binding.TankId = message.Tank; binding.RiderId = message.Rider; binding.SeatIndex = message.Seat;
                binding.Begin(rider, tank.seats[message.Seat]);
                Riding[message.Rider] = binding;
                tank.occupants[message.Seat] = rider;
            }
        }
        /// <summary>
        /// Frees the seat before anything else. While the body lives, the server prefers a spot on
        /// the deck. Otherwise it probes left, right, back and front in that order, at half the
        /// width or length plus 3 in the rig's rotation; a width of 10 gives 8 units to each side.
        /// The first ground hit that is not on the deck and has a free capsule wins. If none
        /// qualifies, the rider goes 2 units above where they are.
        /// </summary>
        private void Eject(int index) {
            var rider = occupants[index]; occupants[index] = null;
            if (!rider) return;
            Vector3 deck;
            if (Body.healthComponent && Body.healthComponent.alive && TryDeckExit(rider, index, out deck)) {
                new BehemothPassengerMessage { Tank = NetId(Body), Rider = NetId(rider), Seat = -1, Exit = deck }.Broadcast();
                return;
            }
            var result = rider.transform.position + Vector3.up * 2f;
            for (var direction = 0; direction < 4; direction++) {
                var offset = direction < 2 ? Vector3.right * ((BehemothConfig.Width * 0.5f + 3f) * (direction == 0 ? -1 : 1)) : Vector3.forward * ((BehemothConfig.Length * 0.5f + 3f) * (direction == 2 ? -1 : 1));
                var origin = Body.transform.position + visual.rotation * offset;
                if (Physics.Raycast(origin + Vector3.up * 15f, Vector3.down, out var hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                    !IsOwnDeck(hit.collider, Body) && !Physics.CheckCapsule(hit.point + Vector3.up * 0.7f, hit.point + Vector3.up * 2f, 0.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                    // Adding the offset from the feet to the transform puts the feet 0.15 above
                    // the hit point.
                    result = hit.point + (rider.transform.position - rider.footPosition) + Vector3.up * 0.15f;
                    break;
                }
            }
            new BehemothPassengerMessage { Tank = NetId(Body), Rider = NetId(rider), Seat = -1, Exit = result }.Broadcast();
        }
        /// <summary>
        /// Probes the seat itself, then points 1.6 units to its right, left, front and back in the
        /// seat's own frame. Each probe casts from 4 above, 8 down, against the hull-only layer.
        /// </summary>
        private bool TryDeckExit(CharacterBody rider, int index, out Vector3 position) {
            position = Vector3.zero;
            if (seats == null || !seats[index]) return false;
            var offsets = new[] { Vector3.zero, seats[index].right * 1.6f, -seats[index].right * 1.6f, seats[index].forward * 1.6f, -seats[index].forward * 1.6f };
            foreach (var offset in offsets) {
                var hits = Physics.RaycastAll(seats[index].position + offset + Vector3.up * 4f, Vector3.down, 8f,
                    LayerIndex.collideWithCharacterHullOnly.mask, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order, so they are sorted nearest first.
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits) {
                    // Accepts only this carrier's deck where normal.y is at least 0.5, meaning
                    // slopes up to 60 degrees.
                    if (!IsOwnDeck(hit.collider, Body) || hit.normal.y < 0.5f) continue;
                    if (Physics.CheckCapsule(hit.point + Vector3.up * 0.65f, hit.point + Vector3.up * 1.6f, 0.5f,
                        LayerIndex.world.mask | LayerIndex.collideWithCharacterHullOnly.mask, QueryTriggerInteraction.Ignore)) continue;
                    position = hit.point + (rider.transform.position - rider.footPosition) + Vector3.up * 0.12f;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Bodies with a kinematic motor are moved through it. Otherwise the transform is set
        /// directly.
        /// </summary>
        internal static void Place(CharacterBody body, Vector3 position, bool clearVelocity) {
            if (body.characterMotor && body.characterMotor.Motor != null) {
                body.characterMotor.Motor.SetPosition(position, true);
                if (clearVelocity) body.characterMotor.velocity = Vector3.zero;
            } else body.transform.position = position;
        }
        /// <summary>
        /// Walks up the collider's parents to a deck surface and checks that its carrier's body is
        /// the owner.
        /// </summary>
        internal static bool IsOwnDeck(Collider c, CharacterBody owner) {
            var surface = c ? c.GetComponentInParent<BehemothDeckSurface>() : null;
            return surface && surface.Carrier && surface.Carrier.Body == owner;
        }
        /// <summary>
        /// Removes the entry only if it still points at this binding. Apply registers the new
        /// binding before the old one's deferred OnDestroy runs, and this check keeps the new one.
        /// </summary>
        internal static void ReleaseBinding(uint id, BehemothPassengerRider binding) {
            if (Riding.TryGetValue(id, out var active) && active == binding) Riding.Remove(id);
        }
        /// <summary>
        /// Only the server ejects. Every machine drops its boarding points, deck objects and
        /// standing records, and setup must then run again.
        /// </summary>
        private void OnDisable() {
            if (NetworkServer.active && started) for (var i = 0; i < 4; i++) if (occupants[i]) Eject(i);
            Active.Remove(this);
            BehemothBoardingPoints.Clear(boarding);
            boarding = null;
            foreach (var deck in decks) if (deck) Destroy(deck.gameObject);
            decks.Clear();
            started = false;
            standing.Clear();
        }

        private List<BehemothDeckSurface> decks = new List<BehemothDeckSurface>();
        /// <summary>
        /// Maps each player body to the surface it stood on last step, which is used to carry it on
        /// the next step.
        /// </summary>
        private readonly Dictionary<CharacterBody, BehemothDeckSurface> standing = new Dictionary<CharacterBody, BehemothDeckSurface>();
    }

    /// <summary>
    /// Order 1500 runs after the carrier, so the carrier's eject checks see this binding's current
    /// Age.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public sealed class BehemothPassengerRider : MonoBehaviour {
        private CharacterBody body;
        private Transform anchor;
        private readonly List<Transform> bones = new List<Transform>();
        private readonly List<Quaternion> rests = new List<Quaternion>();
        private readonly List<Quaternion> poses = new List<Quaternion>();
        /// <summary>
        /// Counts seconds in fixed steps since the binding was added. The carrier uses it for the
        /// 0.5 s eject grace period.
        /// </summary>
        internal float Age;
        internal uint TankId, RiderId;
        internal int SeatIndex;
        /// <summary>
        /// Humanoid rigs use the standard leg bones. Other rigs match names after lowercasing and
        /// removing underscores and dots, so "Thigh_L" becomes "thighl".
        /// </summary>
        internal void Begin(CharacterBody rider, Transform seat) {
            body = rider; anchor = seat;
            var locator = body.GetComponent<ModelLocator>();
            var animator = locator && locator.modelTransform ? locator.modelTransform.GetComponent<Animator>() : null;
            if (animator && animator.isHuman) {
                Add(animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg), -75f);
                Add(animator.GetBoneTransform(HumanBodyBones.RightUpperLeg), -75f);
                Add(animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg), 105f);
                Add(animator.GetBoneTransform(HumanBodyBones.RightLowerLeg), 105f);
            } else if (locator && locator.modelTransform) {
                foreach (var bone in locator.modelTransform.GetComponentsInChildren<Transform>()) {
                    var value = bone.name.ToLowerInvariant().Replace("_", "").Replace(".", "");
                    if (value == "thighl" || value == "thighr" || value == "leftupleg" || value == "rightupleg") Add(bone, -75f);
                    if (value == "calfl" || value == "calfr" || value == "leftleg" || value == "rightleg") Add(bone, 105f);
                }
            }
        }
        /// <summary>
        /// Records the rest rotation and a pose about local X: -75 degrees for upper legs and 105
        /// degrees for lower legs.
        /// </summary>
        private void Add(Transform bone, float degrees) {
            if (!bone) return;
            bones.Add(bone); rests.Add(bone.localRotation); poses.Add(Quaternion.Euler(degrees, 0f, 0f));
        }
        private void FixedUpdate() {
            Age += Time.fixedDeltaTime;
            // Removes itself once the body dies or the seat anchor is gone or inactive, restoring
            // the legs first.
            if (!body || !body.healthComponent.alive || !anchor || !anchor.gameObject.activeInHierarchy) { Restore(); Destroy(this); return; }
            // Puts the body 0.8 above the seat and clears its velocity on every step.
            BehemothPassengerCarrier.Place(body, anchor.position + Vector3.up * 0.8f, true);
        }
        private void LateUpdate() {
            if (!anchor || !body) return;
            var locator = body.GetComponent<ModelLocator>();
            if (locator && locator.modelBaseTransform) locator.modelBaseTransform.rotation = anchor.rotation;
            // Builds each pose from the rest rotation captured in Begin rather than the current
            // rotation, so it never accumulates across frames.
            for (var i = 0; i < bones.Count; i++) if (bones[i]) bones[i].localRotation = rests[i] * poses[i];
        }
        internal void Restore() {
            for (var i = 0; i < bones.Count; i++) if (bones[i]) bones[i].localRotation = rests[i];
            // An empty list makes later LateUpdate and Restore calls do nothing.
            bones.Clear();
        }
        /// <summary>
        /// Clears the Riding entry only if it still points at this instance.
        /// </summary>
        private void OnDestroy() { Restore(); BehemothPassengerCarrier.ReleaseBinding(RiderId, this); }
    }
}
