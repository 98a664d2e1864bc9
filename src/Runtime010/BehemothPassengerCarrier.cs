/*
 * Lets players on the Behemoth's team board one of four seat anchors on its rig, and carries
 * players who stand on its moving deck surfaces. The carrier builds boarding markers and deck
 * surfaces lazily, once the rig and the deck filter exist. Each physics step it moves the decks
 * and drags locally controlled players standing on them along. On the server it also checks seated
 * riders. The server broadcasts seating and exits as BehemothPassengerMessage, and Apply turns
 * each message into a BehemothPassengerRider on the rider or into an exit placement. The static
 * Riding map, keyed by network id, is shared by every carrier, so each rider has at most one
 * binding entry.
 */
using KinematicCharacterController;
using R2API.Networking.Interfaces;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// Passenger carrier using a complete articulated floor made of the visible turret, both hull bays and both flaps.
    /// Riders are real walkable CharacterBodies carried along by that moving structure while authority remains normal.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class BehemothPassengerCarrier : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Carriers that have finished initializing; an entry is removed when the Behemoth dies or
        /// the component is disabled, and re-added on each live FixedUpdate.
        /// </summary>
        internal static readonly HashSet<BehemothPassengerCarrier> Active = new();
        // One passenger can only be riding one Behemoth. Keep it outside this component so a
        // brief destroy/rebuild of the anchor cannot leave a second slot with the same rider.
        private static readonly Dictionary<uint, BehemothPassengerRider> Riding = new();
        /// <summary>
        /// The Behemoth body this carrier belongs to; it is filled from the same GameObject on
        /// first initialization when not set.
        /// </summary>
        internal CharacterBody Body;
        /// <summary>
        /// Seat slots indexed 0 to 3, matching the PassengerSeat0..3 anchors. The server fills them
        /// directly; Apply mirrors them on every peer from messages.
        /// </summary>
        private CharacterBody[] occupants = new CharacterBody[4];
        private GameObject[] boarding;
        private Transform visual;
        private Transform[] seats;
        private List<BehemothDeckSurface> decks = new();
        /// <summary>
        /// Maps each locally controlled player to the deck surface found under their feet last
        /// step, so that next step they can be carried with it.
        /// </summary>
        private readonly Dictionary<CharacterBody, BehemothDeckSurface> standing = new();
        private bool started;
        /// <summary>
        /// Time.time after which the server rebroadcasts all current seat bindings.
        /// </summary>
        private float nextSeatSync;

        private void Start()
        {
            TryInitialize();
        }

        private bool TryInitialize()
        {
            // Any false result leaves started unset, so FixedUpdate and GetInteractability keep
            // retrying on later calls.
            if (!Body)
                Body = GetComponent<CharacterBody>();
            if (!BehemothConfig.PassengerEnabled.Value || !Body || !Body.healthComponent || !Body.healthComponent.alive)
                return false;

            // A rebuild must be retried until the final model exists; marking it
            // complete before discovery would strand the ride.
            if (started)
                return true;
            var driver = GetComponent<BehemothBodyDriver>();
            if (!driver || !driver.Rig)
                return false;
            visual = driver.Rig.transform;
            var found = new Transform[4];
            for (var i = 0; i < 4; i++)
            {
                // All four anchors must exist; if one is missing, nothing is kept and the whole
                // discovery is repeated later.
                found[i] = BehemothVisualRig.Find(visual, "PassengerSeat" + i);
                if (!found[i])
                    return false;
            }
            seats = found;
            EnsureBoarding();
            Active.Add(this);
            started = true;
            // EnsureDeck may still do nothing here if the driver's deck filter isn't ready;
            // FixedUpdate calls it again every step until decks exist.
            BehemothPlugin.Log.LogInfo("Behemoth boarding ready: four invisible deck interactions and four deck seat anchors.");
            EnsureDeck();
            return true;
        }

        private void EnsureBoarding()
        {
            // Markers are created once per life of the carrier; death and OnDisable null the array
            // so it can be rebuilt.
            if (boarding != null)
                return;
            boarding = BehemothBoardingPoints.Create(
                gameObject,
                seats,
                BehemothConfig.EffectiveScale);
        }

        private void EnsureDeck()
        {
            if (decks.Count > 0 || !visual)
                return;
            var driver = GetComponent<BehemothBodyDriver>();
            // The deck is built only after the driver reports its own filter ready, and is passed
            // the body's colliders.
            if (!driver || !driver.OwnDeckFilterReady)
                return;
            decks = BehemothHullGeometry.Deck(
                visual,
                this,
                Body.GetComponentsInChildren<Collider>());
            BehemothPlugin.Log.LogInfo(
                "Behemoth walkable structure ready: " + decks.Count.ToString() +
                " articulated parts, all six original hull/flap/turret surfaces.");
        }

        /// <summary>
        /// Returns the squared distance to the nearest live boarding marker, and that marker's
        /// position in point. With no markers the result is positive infinity and point is zero, so
        /// any threshold test fails.
        /// </summary>
        internal float BoardingDistance(Vector3 position, out Vector3 point)
        {
            point = Vector3.zero;
            var best = float.PositiveInfinity;
            if (boarding == null)
                return best;
            foreach (var marker in boarding)
            {
                if (!marker)
                    continue;
                var d = (marker.transform.position - position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    point = marker.transform.position;
                }
            }
            return best;
        }

        private void FixedUpdate()
        {
            if (!BehemothConfig.PassengerEnabled.Value)
            {
                // OnDisable also resets started, so turning the option back on rebuilds everything
                // through TryInitialize.
                if (started)
                    OnDisable();
                return;
            }

            // A dead hull drops its markers and, on the server, ejects every rider. TryDeckExit is
            // skipped because Eject requires a living hull for deck exits.
            if (Body && Body.healthComponent && !Body.healthComponent.alive)
            {
                Active.Remove(this);
                BehemothBoardingPoints.Clear(boarding);
                boarding = null;
                if (NetworkServer.active)
                    for (var i = 0; i < 4; i++)
                        if (occupants[i])
                            Eject(i);
                return;
            }

            if (!TryInitialize())
                return;

            EnsureBoarding();
            Active.Add(this);
            EnsureDeck();

            // Move the complete floor from the moving turret/body without physically colliding with the body's NoCollision parent chain.
            foreach (var deck in decks)
                if (deck)
                    deck.Follow();

            // Only players whose body this peer has authority over are moved here, so each peer
            // carries its own character and the movement reaches others through the normal network
            // sync.
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == Body || !other.isPlayerControlled ||
                    !other.healthComponent.alive || !other.characterMotor ||
                    other.characterMotor.Motor == null)
                    continue;
                var identity = other.GetComponent<NetworkIdentity>();
                if (!identity || !identity.hasAuthority)
                    continue;
                var id = identity.netId.Value;
                // Seated riders are positioned by their BehemothPassengerRider, not by deck
                // carrying.
                if (Riding.ContainsKey(id))
                    continue;

                // Pick up nearby characters who walked onto the structure.
                var attachedBody = BehemothApi.Get(other.characterMotor.Motor, "AttachedRigidbody") as Rigidbody;
                // A character is carried only while the motor is not already attached to that
                // surface's Platform rigidbody; this avoids moving them twice. Velocity is kept so
                // walking continues.
                if (standing.TryGetValue(other, out var surface) && surface &&
                    surface.Platform != attachedBody)
                {
                    // A real jump transfers momentum and releases them. Otherwise the
                    // complete check rides with the moving Behemoth floor.
                    if (!other.inputBank || !other.inputBank.jump.down)
                        Place(other, surface.Carry(other.transform.position), false);
                }
                if (other.inputBank && other.inputBank.jump.down)
                {
                    standing.Remove(other);
                    continue;
                }
                // The ray starts 0.35 above the feet and is 0.85 long, so it finds floor up to 0.5
                // below the feet.
                var point = other.footPosition + Vector3.up * 0.35f;
                if (Physics.Raycast(
                        point, Vector3.down, out var hit, 0.85f,
                        LayerIndex.world.mask | LayerIndex.collideWithCharacterHullOnly.mask,
                        QueryTriggerInteraction.Ignore) &&
                    IsOwnDeck(hit.collider, Body))
                {
                    // Remember the concrete deck the check used.
                    standing[other] = hit.collider.GetComponentInParent<BehemothDeckSurface>();
                }
                else
                    standing.Remove(other);
            }

            // Previous is overwritten only after every player has been carried this step, so the
            // Carry calls above still see the value from before this step.
            foreach (var deck in decks)
                if (deck)
                    deck.Previous = deck.Current;

            // The server is the only authority allowed to admit passengers or reject
            // their requests. It owns all four current seat bindings, not optimistic
            // client copies of whoever the message happened to reach.
            if (!NetworkServer.active)
                return;

            if (Time.time >= nextSeatSync)
            {
                // The periodic rebroadcast lets a peer that missed a message, or joined late, get
                // every binding. Apply ignores exact duplicates, so resends don't reset poses.
                nextSeatSync = Time.time + 2f;
                for (var i = 0; i < 4; i++)
                    if (occupants[i])
                        new BehemothPassengerMessage
                        {
                            Tank = NetId(Body),
                            Rider = NetId(occupants[i]),
                            Seat = i
                        }.Broadcast();
            }

            for (var i = 0; i < occupants.Length; i++)
            {
                var rider = occupants[i];
                if (!rider)
                    continue;
                var id = NetId(rider);
                BehemothPassengerRider binding;
                // A dead rider, or a seat whose binding is gone (for example, destroyed when its
                // anchor vanished), frees the seat.
                if (!rider.healthComponent.alive || !Riding.TryGetValue(id, out binding) || !binding)
                {
                    Eject(i);
                    continue;
                }
                // After a short grace period, jump or movement input leaves the seat.
                if (binding.Age > 0.5f && rider.inputBank &&
                    (rider.inputBank.jump.down || rider.inputBank.moveVector.sqrMagnitude > 0.1f))
                {
                    Eject(i);
                    continue;
                }
            }
        }

        public string GetContextString(Interactor activator)
        {
            return "Ride Behemoth — " + FreeSeats() + " / 4 seats free (move or jump to leave)";
        }

        public Interactability GetInteractability(Interactor activator)
        {
            // Initialization is retried here too, so boarding works even before the first
            // FixedUpdate succeeds.
            if (!started)
                TryInitialize();
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            // Boarding requires a living, player-controlled body on the same team that is not a
            // Behemoth itself and is not already riding any Behemoth.
            if (!started || !BehemothConfig.PassengerEnabled.Value || !Body ||
                !Body.healthComponent.alive || !body || body == Body ||
                !body.isPlayerControlled || body.GetComponent<BehemothBodyDriver>() ||
                !body.healthComponent.alive || !body.teamComponent || !Body.teamComponent ||
                body.teamComponent.teamIndex != Body.teamComponent.teamIndex ||
                Riding.ContainsKey(NetId(body)))
                return Interactability.Disabled;

            // Only characters close to one of the invisible boarding points can interact.
            var point = body.footPosition + Vector3.up * 1.3f;
            // 16 is a squared distance, so the reach is 4 units from a point 1.3 above the feet.
            if (BoardingDistance(point, out _) > 16f)
                return Interactability.Disabled;
            return FreeSeats() <= 0 ? Interactability.ConditionsNotMet : Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            // The server re-runs the full interactability check, because a client's request may be
            // stale or out of range.
            if (!NetworkServer.active || GetInteractability(activator) != Interactability.Available)
                return;
            var body = activator.GetComponent<CharacterBody>();

            var seat = -1;
            var best = float.PositiveInfinity;
            // Picks the free seat whose anchor is closest to the body's core. For example, with
            // seats 1 and 3 free at squared distances 9 and 4, seat 3 wins.
            for (var i = 0; i < 4; i++)
            {
                if (occupants[i])
                    continue;
                var d = (seats[i].position - body.corePosition).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    seat = i;
                }
            }
            if (seat < 0)
                return;

            // The slot is claimed right away so that a second request in the same frame can't take
            // it. Apply on receipt rebuilds the slot along with the rider binding.
            occupants[seat] = body;
            new BehemothPassengerMessage
            {
                Tank = NetId(Body),
                Rider = NetId(body),
                Seat = seat
            }.Broadcast();
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => false;

        private int FreeSeats()
        {
            var free = 0;
            foreach (var occupant in occupants)
                if (!occupant)
                    free++;
            return free;
        }

        private static uint NetId(CharacterBody b)
        {
            var identity = b ? b.GetComponent<NetworkIdentity>() : null;
            // Returns 0 for a missing body or identity. Apply treats rider id 0 as nothing to do.
            return identity ? identity.netId.Value : 0U;
        }

        private static GameObject Find(uint id)
        {
            // The server and clients resolve network ids through different registries.
            return NetworkServer.active
                ? NetworkServer.FindLocalObject(new NetworkInstanceId(id))
                : ClientScene.FindLocalObject(new NetworkInstanceId(id));
        }

        internal static void Apply(BehemothPassengerMessage message)
        {
            if (message.Rider == 0U)
                return;
            BehemothPassengerRider current;
            // Skips only an exact repeat of the rider's current tank and seat. Any other message,
            // including a seat change, tears the old binding down first.
            if (message.Seat >= 0 &&
                Riding.TryGetValue(message.Rider, out var exact) && exact &&
                exact.TankId == message.Tank && exact.SeatIndex == message.Seat)
                return; // Duplicate broadcasts must preserve the original pose.
            if (Riding.TryGetValue(message.Rider, out current) && current)
            {
                // The old component is disabled and restored right away because Destroy is
                // deferred. Its later OnDestroy then restores again, which is harmless since
                // Restore empties its bone list, and its ReleaseBinding leaves any newer binding
                // in place.
                current.enabled = false;
                current.Restore();
                Destroy(current);
            }
            Riding.Remove(message.Rider);
            var riderObject = Find(message.Rider);
            var body = riderObject ? riderObject.GetComponent<CharacterBody>() : null;
            if (!body)
                return;

            var tankObject = Find(message.Tank);
            var carrier = tankObject ? tankObject.GetComponent<BehemothPassengerCarrier>() : null;
            // The rider is removed from every slot of the target carrier, so a seat change never
            // leaves it in two slots.
            if (carrier)
                for (var i = 0; i < 4; i++)
                    if (carrier.occupants[i] == body)
                        carrier.occupants[i] = null;

            // A negative seat means an exit: the rider is moved to the chosen position and their
            // velocity is zeroed.
            if (message.Seat < 0)
            {
                Place(body, message.Exit, true);
                return;
            }
            // All network paths must admit only real seats. A malformed or malicious
            // local message is not allowed to parent a rider to a world-space anchor.
            if (message.Seat > 3)
                return;
            // Initialization is retried so that a client whose rig has just been rebuilt can still
            // find its anchors.
            if (!carrier || !carrier.TryInitialize() || carrier.seats == null ||
                !carrier.seats[message.Seat])
                return;
            var binding = body.gameObject.AddComponent<BehemothPassengerRider>();
            binding.TankId = message.Tank;
            binding.RiderId = message.Rider;
            binding.SeatIndex = message.Seat;
            binding.Begin(body, carrier.seats[message.Seat]);
            Riding[message.Rider] = binding;
            carrier.occupants[message.Seat] = body;
        }

        private void Eject(int index)
        {
            var body = occupants[index];
            // The slot is freed before the broadcast, so a rider that is already gone still frees
            // the seat.
            occupants[index] = null;
            if (!body)
                return;

            // A living hull lets the rider step off onto its own deck first.
            if (Body.healthComponent && Body.healthComponent.alive &&
                TryDeckExit(body, index, out var deckPosition))
            {
                new BehemothPassengerMessage
                {
                    Tank = NetId(Body),
                    Rider = NetId(body),
                    Seat = -1,
                    Exit = deckPosition
                }.Broadcast();
                return;
            }

            // This is the fallback when no probe finds room: 2 units above where the rider is now.
            var exit = body.transform.position + Vector3.up * 2f;
            for (var i = 0; i < 4; i++)
            {
                // Probes in order: i=0 left and i=1 right at half Width plus 3, then i=2 back and
                // i=3 front at half Length plus 3, all turned by the visual's rotation. For
                // example, a Width of 10 puts the side probes 8 units out.
                var offset = i < 2
                    ? Vector3.right * (BehemothConfig.Width * 0.5f + 3f) * (i == 0 ? -1 : 1)
                    : Vector3.forward * (BehemothConfig.Length * 0.5f + 3f) * (i == 2 ? -1 : 1);
                var ray = Body.transform.position + visual.rotation * offset + Vector3.up * 15f;
                // Rays start 15 above and reach 60 down on world geometry only, and a hit on this
                // Behemoth's own deck is rejected.
                if (Physics.Raycast(
                        ray, Vector3.down, out var hit, 60f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                    !IsOwnDeck(hit.collider, Body))
                {
                    var point = hit.point + Vector3.up * 0.7f;
                    var up = hit.point + Vector3.up * 2f;
                    const float radius = 0.55f;
                    // The capsule runs 0.7 to 2 above the hit with radius 0.55, so its bottom sits
                    // 0.15 above the ground and doesn't touch the floor it was cast from.
                    if (!Physics.CheckCapsule(
                            point, up, radius,
                            LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        // Adding the offset from feet to root places the root so that the feet
                        // land 0.15 above the hit.
                        exit = hit.point + (body.transform.position - body.footPosition) + Vector3.up * 0.15f;
                        break;
                    }
                }
            }

            new BehemothPassengerMessage
            {
                Tank = NetId(Body),
                Rider = NetId(body),
                Seat = -1,
                Exit = exit
            }.Broadcast();
        }

        private bool TryDeckExit(CharacterBody rider, int index, out Vector3 position)
        {
            position = Vector3.zero;
            if (seats == null || !seats[index])
                return false;
            // The seat anchor itself may lie a little above the structural floor. Probe
            // downward from above the anchor and around it, accepting only upward-facing
            // surfaces of this Behemoth's own deck with room for the rider.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // Five probes: straight above the seat, then 1.6 to the seat's right and left,
                // then 1.6 forward and back, all in the seat's local axes.
                var sideways = attempt == 0
                    ? Vector3.zero
                    : attempt < 3
                        ? seats[index].right * (attempt == 1 ? 1.6f : -1.6f)
                        : seats[index].forward * (attempt == 3 ? 1.6f : -1.6f);
                var origin = seats[index].position + sideways + Vector3.up * 4f;
                // Each ray starts 4 above and is 8 long, so it covers 4 units either side of the
                // seat height.
                var hits = Physics.RaycastAll(
                    origin, Vector3.down, 8f,
                    LayerIndex.collideWithCharacterHullOnly.mask,
                    QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order; sorting takes the highest usable floor
                // first.
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits)
                {
                    // A normal y of at least 0.5 accepts slopes up to 60 degrees from flat.
                    if (!IsOwnDeck(hit.collider, Body) || hit.normal.y < 0.5f)
                        continue;
                    var point = hit.point + Vector3.up * 0.65f;
                    var up = hit.point + Vector3.up * 1.6f;
                    var hitMask = LayerIndex.world.mask |
                        LayerIndex.collideWithCharacterHullOnly.mask;
                    const float radius = 0.5f;
                    // The capsule's lower sphere ends 0.15 above the floor (0.65 − 0.5), so the
                    // deck itself doesn't count as blocking.
                    if (!Physics.CheckCapsule(
                            point, up, radius, hitMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        position = hit.point + (rider.transform.position - rider.footPosition) +
                            Vector3.up * 0.12f;
                        return true;
                    }
                }
            }
            return false;
        }

        internal static void Place(CharacterBody body, Vector3 position, bool clearVelocity)
        {
            if (body.characterMotor && body.characterMotor.Motor != null)
            {
                // With a kinematic motor the position goes through the motor, with interpolation
                // bypassed. Setting the transform alone would be undone by the motor.
                body.characterMotor.Motor.SetPosition(position, true);
                if (clearVelocity)
                    body.characterMotor.velocity = Vector3.zero;
            }
            else
                body.transform.position = position;
        }

        internal static bool IsOwnDeck(Collider c, CharacterBody owner)
        {
            var surface = c ? c.GetComponentInParent<BehemothDeckSurface>() : null;
            // True only when the collider belongs to a deck surface whose carrier serves the given
            // body, so another Behemoth's deck does not count.
            return surface && surface.Carrier && surface.Carrier.Body == owner;
        }

        internal static void ReleaseBinding(uint id, BehemothPassengerRider binding)
        {
            // The entry is removed only if it still points at this binding, so a destroyed old
            // binding can't remove the newer one Apply has just stored.
            if (Riding.TryGetValue(id, out var current) && current == binding)
                Riding.Remove(id);
        }

        private void OnDisable()
        {
            // Riders are ejected before the decks are destroyed, so TryDeckExit can still use
            // them.
            if (NetworkServer.active && started)
                for (var i = 0; i < 4; i++)
                    if (occupants[i])
                        Eject(i);
            Active.Remove(this);
            BehemothBoardingPoints.Clear(boarding);
            boarding = null;
            foreach (var deck in decks)
                if (deck)
                    Destroy(deck.gameObject);
            decks.Clear();
            started = false;
            standing.Clear();
        }
    }

    /// <summary>
    /// Order 1500 runs after the carrier's 1200, so seats are handled before this pinning.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public sealed class BehemothPassengerRider : MonoBehaviour
    {
        /// <summary>
        /// Seconds since binding, counted in physics steps; the carrier uses it for the 0.5 second
        /// leave grace.
        /// </summary>
        internal float Age;
        private CharacterBody body;
        private Transform anchor;
        /// <summary>
        /// bones, rests and poses are parallel lists: each leg bone, its local rotation when
        /// seated, and the pitch to apply on top.
        /// </summary>
        private readonly List<Transform> bones = new();
        private readonly List<Quaternion> rests = new();
        private readonly List<Quaternion> poses = new();

        internal uint TankId;
        internal uint RiderId;
        internal int SeatIndex;

        internal void Begin(CharacterBody rider, Transform seat)
        {
            body = rider;
            anchor = seat;
            // Sit cross-legged: thighs forward-horizontal, shins folded back under.
            // A quaternion keeps the original rest pose.
            const float thighPitch = -75f, shinPitch = 105f;
            // A humanoid Mecanim model exposes its leg bones directly. Never guess by
            // name for that case.
            var locator = body.GetComponent<ModelLocator>();
            var animator = locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<Animator>()
                : null;
            // A humanoid rig yields up to four bones; any bone the avatar lacks comes back null
            // and Add skips it.
            if (animator && animator.isHuman)
            {
                Add(animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg), thighPitch);
                Add(animator.GetBoneTransform(HumanBodyBones.RightUpperLeg), thighPitch);
                Add(animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg), shinPitch);
                Add(animator.GetBoneTransform(HumanBodyBones.RightLowerLeg), shinPitch);
                return;
            }
            if (locator && locator.modelTransform)
                foreach (var t in locator.modelTransform.GetComponentsInChildren<Transform>())
                {
                    // Names are lowercased with underscores and dots removed before matching. For
                    // example, "Thigh_L" becomes "thighl" and "Calf.R" becomes "calfr".
                    var n = t.name.ToLowerInvariant().Replace("_", "").Replace(".", "");
                    if (n == "thighl" || n == "thighr" ||
                        n == "leftupleg" || n == "rightupleg")
                        Add(t, thighPitch);
                    if (n == "calfl" || n == "calfr" ||
                        n == "leftleg" || n == "rightleg")
                        Add(t, shinPitch);
                }
        }

        private void Add(Transform bone, float degrees)
        {
            if (!bone)
                return;
            bones.Add(bone);
            // The rest rotation is captured once at boarding and used both to build the pose and
            // to undo it.
            rests.Add(bone.localRotation);
            poses.Add(Quaternion.Euler(degrees, 0f, 0f));
        }

        private void FixedUpdate()
        {
            Age += Time.fixedDeltaTime;
            // The binding ends itself when the rider dies or the seat anchor is gone or inactive.
            // OnDestroy then frees the Riding entry.
            if (!body || !body.healthComponent.alive || !anchor || !anchor.gameObject.activeInHierarchy)
            {
                Restore();
                Destroy(this);
                return;
            }
            // Hold the rider slightly above the seat anchor.
            BehemothPassengerCarrier.Place(body, anchor.position + Vector3.up * 0.8f, true);
        }

        /// <summary>
        /// This runs every rendered frame after animation, overriding the animated leg rotations
        /// with rest times pitch, so the pose doesn't drift.
        /// </summary>
        private void LateUpdate()
        {
            if (!anchor || !body)
                return;
            // Keep root, helmet and legs on one rotation. This is safely after Animator/IK.
            var model = body.GetComponent<ModelLocator>();
            if (model && model.modelBaseTransform)
                model.modelBaseTransform.rotation = anchor.rotation;
            for (var i = 0; i < bones.Count; i++)
                if (bones[i])
                    bones[i].localRotation = rests[i] * poses[i];
        }

        internal void Restore()
        {
            // Clearing the list makes a second call a no-op. This matters because Apply and
            // OnDestroy can both call Restore on the same binding.
            for (var i = 0; i < bones.Count; i++)
                if (bones[i])
                    bones[i].localRotation = rests[i];
            bones.Clear();
        }

        private void OnDestroy()
        {
            Restore();
            BehemothPassengerCarrier.ReleaseBinding(RiderId, this);
        }
    }
}
