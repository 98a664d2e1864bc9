/*
 * Lets a player-controlled body switch between its own state, walking as a citizen avatar, and
 * driving an allied vehicle seat. The owning client turns keys and aim into request messages that
 * carry a token, a scope and a rising sequence number. The server's Receive checks these against
 * the token that BindOwner issued, then steers the seat or boards, ejects, teleports, builds or
 * leaves home. SendState stamps a revision and broadcasts the server's view to clients, whose
 * Apply rebuilds the presentation only when that revision changes. Stage resets, body swaps and
 * disabling all end in ResetForStage unless a body swap is in progress.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Networking;
using TMPro;
using R2API;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace NormeRix.Behemoth.Runtime010;

/// <summary>
/// Native is the body's own state, OnFoot is set for bodies with BehemothCitizenBody, and Driving
/// means Vehicle holds the seated body.
/// </summary>
internal enum BehemothPilotMode : byte { Native, OnFoot, Driving }
/// <summary>
/// Sent as a byte; Receive drops values above 7 and treats BuildTurret and everything after it as a
/// build interaction, so the order of members matters.
/// </summary>
internal enum BehemothPilotAction : byte
{
    TakeOff, Board, Drive, Teleport, BuildTurret, BuildZone, BuildHub, BuildArmory
}

/// <summary>
/// Runs before scripts at the default order, so its input, seat and placement work each frame comes
/// first.
/// </summary>
[DefaultExecutionOrder(-300)]
public sealed class BehemothPilotController : MonoBehaviour
{
    internal BehemothPilotMode Mode;
    internal CharacterBody Vehicle;
    private CharacterBody body, home = null;
    /// <summary>
    /// revision counts server state changes and receivedRevision is the last one a client applied;
    /// sequence is the client's outgoing request counter and lastSequence the highest one the
    /// server accepted.
    /// </summary>
    private uint homeId, revision, receivedRevision, sequence, lastSequence;
    private bool citizen, locked, received, teleportSelecting, validTarget;
    /// <summary>
    /// Random 64-bit value the server issues per connection and scope; zero means unbound, and
    /// remote requests must echo it.
    /// </summary>
    private ulong token;
    private BehemothCastScope scope;
    private NetworkConnection connection;
    /// <summary>
    /// Unscaled or game-time deadlines: regrant every 0.5 s, state sync every 1 s, drive input
    /// every 0.05 s, non-drive actions every 0.15 s, and the client's copy of the teleport
    /// cooldown.
    /// </summary>
    private float grantAt, syncAt, inputAt, nextAction, teleportUntil;
    private BehemothPilotView view;
    /// <summary>
    /// Last exit point known to be clear, used by a forced eject when the vehicle can no longer
    /// give one.
    /// </summary>
    private Vector3 safeExit, teleportPoint;
    private bool hasSafe;
    private LineRenderer ring;
    /// <summary>
    /// restoring stops ResetForStage re-entering itself; changingBody marks a body swap, during
    /// which OnDisable and ResetForStage leave state alone.
    /// </summary>
    private bool restoring, changingBody, networkWarning;
    /// <summary>
    /// Skill stocks and recharge stopwatches saved for the native body, plus the time they were
    /// saved, so elapsed recharge can be added back later.
    /// </summary>
    private int[] restoredStocks;
    private float[] restoredRecharge;
    private float restoredAt;
    /// <summary>
    /// pendingCooldowns means a client holds saved values not yet written to its skills;
    /// appliedCooldowns stops them being written twice.
    /// </summary>
    private bool pendingCooldowns, appliedCooldowns;
    private string prompt = "", notice = "";
    private float buildYaw, buildScale = 1f, buildWalls = 1f;
    /// <summary>
    /// The server always reports ready; a client reports ready only after it has applied at least
    /// one state and has no cooldowns still waiting, and a missing actor reports not ready.
    /// </summary>
    internal static bool NativeCooldownsReady(CharacterBody actor)
    {
        if (NetworkServer.active) return true;
        BehemothPilotController controller = actor ? actor.GetComponent<BehemothPilotController>() : null;
        return controller && controller.received && !controller.pendingCooldowns;
    }
    /// <summary>
    /// Citizens may board only while on foot; other bodies may board from any mode except Driving.
    /// </summary>
    internal bool EligibleToBoard => !locked && Mode != BehemothPilotMode.Driving && (!citizen || Mode == BehemothPilotMode.OnFoot);
    /// <summary>
    /// Stores yaw, scale and wall settings, which Request packs into Aim.x, Move.x and Move.y for
    /// build actions; kinds outside 0..3 are dropped without a message.
    /// </summary>
    internal void BuildCitizen(int kind, Vector3 point, float yaw, float scale, float walls = 1f)
    {
        // Kinds 0..3 map onto BuildArmory..BuildTurret in reverse, so kind 1 (hub) becomes action 6 (BuildHub).
        if (kind < 0 || kind > 3) return;
        buildYaw = yaw; buildScale = scale; buildWalls = walls;
        Request((BehemothPilotAction)(7 - kind), 0, point);
    }
    /// <summary>
    /// True only on the machine whose player owns this body.
    /// </summary>
    private bool Local => body && body.isPlayerControlled && body.hasEffectiveAuthority;

    /// <summary>
    /// A body counts as a citizen if it is a Behemoth or carries a citizen body, and only the
    /// latter starts on foot; the scope is captured at creation.
    /// </summary>
    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        citizen = body && (BehemothApi.IsBehemoth(gameObject) || GetComponent<BehemothCitizenBody>());
        if (GetComponent<BehemothCitizenBody>()) Mode = BehemothPilotMode.OnFoot;
        view = new BehemothPilotView(body);
        scope = BehemothCastScope.Current;
    }
    private static bool Finite(Vector3 v) => BehemothPilotingRules.Finite(v.x) && BehemothPilotingRules.Finite(v.y) && BehemothPilotingRules.Finite(v.z);

    /// <summary>
    /// Server side. The connection comes from the identity's client-authority owner, or else from
    /// the master's player network user.
    /// </summary>
    private void BindOwner()
    {
        NetworkIdentity id = GetComponent<NetworkIdentity>();
        NetworkConnection newConnection = id ? BehemothApi.Get(id, "clientAuthorityOwner") as NetworkConnection : null;
        if (newConnection == null && body.master)
        {
            PlayerCharacterMasterController player = body.master.GetComponent<PlayerCharacterMasterController>();
            newConnection = BehemothApi.Get(player ? BehemothApi.Get(player, "networkUser") : null, "connectionToClient") as NetworkConnection;
        }
        BehemothCastScope current = BehemothCastScope.Current;
        // A new token is made when none exists, the connection changed or the scope moved on;
        // changing connection while holding a token ejects the old driver first.
        if (token == 0 || !ReferenceEquals(connection, newConnection) || !scope.Matches(current))
        {
            if (token != 0 && !ReferenceEquals(connection, newConnection)) Eject(forced: true);
            scope = current; connection = newConnection;
            // Zero is reserved for "unbound", so a random zero becomes 1; lastSequence and grantAt
            // reset so the new client's counter starts fresh and the grant goes out at once.
            token = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0); if (token == 0) token = 1;
            lastSequence = 0; grantAt = 0f;
        }
        // The grant is resent every half second while connected, so a lost message is repaired on
        // a later tick.
        if (connection != null && Time.unscaledTime >= grantAt)
        {
            grantAt = Time.unscaledTime + 0.5f;
            try { new BehemothPilotGrant { Rider = BehemothPilotingManager.Id(body), Token = token, Scope = scope }.Send(connection); }
            catch (Exception error) { NetworkFailure(error); }
        }
    }
    /// <summary>
    /// Client side: takes a non-zero token for the local player only, and restarts the request
    /// counter whenever the token or scope differs from the current one.
    /// </summary>
    internal void Grant(BehemothPilotGrant m) { if (!Local || m.Token == 0) return; if (token != m.Token || !scope.Matches(m.Scope)) sequence = 0; token = m.Token; scope = m.Scope; }
    /// <summary>
    /// Casts up to the vehicle's weapon range (500 m otherwise), lengthened by the camera offset
    /// from ModifyAimRayIfApplicable. RaycastAll is unordered, so hits are sorted and the first one
    /// not on the pilot or vehicle wins; with no such hit the point at full range along the ray is
    /// used.
    /// </summary>
    private Vector3 ReticlePoint()
    {
        if (!body.inputBank) return transform.position + transform.forward * 500f;
        Ray ray = body.inputBank.GetAimRay(); float minimumDistance; ray = CameraRigController.ModifyAimRayIfApplicable(ray, gameObject, out minimumDistance);
        float range = Vehicle && Vehicle.GetComponent<BehemothAllyUnit>() ? BehemothAllyCombatRules.Range(Vehicle.GetComponent<BehemothAllyUnit>().Kind) : 500f;
        RaycastHit[] hits = Physics.RaycastAll(ray, range + minimumDistance, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits) if (hit.collider && !hit.collider.transform.IsChildOf(transform) && (!Vehicle || !hit.collider.transform.IsChildOf(Vehicle.transform))) return hit.point;
        return ray.origin + ray.direction * (range + minimumDistance);
    }
    /// <summary>
    /// Drops requests unless the local player is alive in a run; clients also need a bound token
    /// and a matching scope.
    /// </summary>
    private void Request(BehemothPilotAction action, uint target = 0, Vector3 point = default)
    {
        if (!Local || !Run.instance || !body.healthComponent || !body.healthComponent.alive) return;
        if (!NetworkServer.active && (token == 0 || !scope.Matches(BehemothCastScope.Current))) return;
        InputBankTest input = body.inputBank; bool interactionAction = action >= BehemothPilotAction.BuildTurret;
        BehemothArtillerySight artilleryAiming = GetComponent<BehemothArtillerySight>();
        // With an artillery lock, the driver's target and point become the locked body and its
        // core position, overriding the reticle.
        if (action == BehemothPilotAction.Drive && artilleryAiming && artilleryAiming.Locked) { target = BehemothPilotingManager.Id(artilleryAiming.Locked); point = artilleryAiming.Locked.corePosition; }
        // Build actions reuse Move as (scale, walls, 0) and Aim as (yaw, 0, 0); fire is suppressed
        // while a teleport point is being chosen.
        BehemothPilotRequest message = new()
        {
            Scope = BehemothCastScope.Current, Token = token, Sequence = ++sequence,
            Rider = BehemothPilotingManager.Id(body), Action = action, Target = target,
            Point = action == BehemothPilotAction.Drive && target == 0 ? ReticlePoint() : point,
            Move = interactionAction ? new Vector3(buildScale, buildWalls, 0f) : input ? input.moveVector : Vector3.zero, Aim = interactionAction ? new Vector3(buildYaw, 0f, 0f) : input ? input.aimDirection : transform.forward,
            Fire = input && input.skill1.down && !teleportSelecting
        };
        // On the host the request is handled directly with local set to true instead of being sent
        // over the network.
        try { if (NetworkServer.active) Receive(message, true); else message.Send(NetworkDestination.Server); }
        catch (Exception error) { NetworkFailure(error); }
    }
    /// <summary>
    /// Server side. Drops the message if the rider is not a living player, the action byte is out
    /// of range, the scope differs, or any vector holds a non-finite value.
    /// </summary>
    internal void Receive(BehemothPilotRequest m, bool local)
    {
        if (!NetworkServer.active || !Run.instance || !body || !body.isPlayerControlled || !BehemothPilotingManager.Alive(body) || (byte)m.Action > 7 ||
            !m.Scope.Matches(BehemothCastScope.Current) || !Finite(m.Move) || !Finite(m.Aim) || !Finite(m.Point)) return;
        BindOwner();
        // Host requests need only Local; remote ones need a bound connection and the same non-zero
        // token. The sequence must rise, so with lastSequence 12 a request numbered 11 or 12 is
        // dropped and 13 is accepted.
        if ((local ? !Local : connection == null || m.Token == 0 || m.Token != token) || m.Sequence == 0 || m.Sequence <= lastSequence) return;
        lastSequence = m.Sequence;
        // Drive input updates the seat on every request and is not held back by the 0.15 s action
        // limit below.
        if (m.Action == BehemothPilotAction.Drive)
        {
            if (Mode != BehemothPilotMode.Driving || !Vehicle) return; BehemothPilotSeat seat = Vehicle.GetComponent<BehemothPilotSeat>();
            if (!seat || seat.Driver != this) return;
            // Movement is flattened onto the ground plane and capped at length 1.
            seat.Move = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(m.Move, Vector3.up), 1f);
            seat.Aim = m.Aim.sqrMagnitude > .01f ? m.Aim.normalized : Vehicle.transform.forward;
            // The aim point is pulled to weapon range around the vehicle core; with range 100, a
            // point 250 m away becomes the point 100 m along the same direction.
            seat.AimPoint = Vehicle.corePosition + Vector3.ClampMagnitude(m.Point - Vehicle.corePosition, BehemothAllyCombatRules.Range(seat.Unit.Kind));
            // A point within about 0.32 m of the core counts as no aim point.
            seat.HasAimPoint = (m.Point - Vehicle.corePosition).sqrMagnitude > .1f;
            // Artillery aims and fires only at a target that BehemothArtillerySight.Validate
            // accepts; other kinds fire freely.
            seat.LockedTarget = seat.Unit.Kind == BehemothAllyKind.Artillery ? BehemothArtillerySight.Validate(body, Vehicle, m.Target, m.Aim) : null;
            if (seat.Unit.Kind == BehemothAllyKind.Artillery) { seat.HasAimPoint = seat.LockedTarget; if (seat.LockedTarget) seat.AimPoint = seat.LockedTarget.corePosition; }
            seat.Fire = m.Fire && (seat.Unit.Kind != BehemothAllyKind.Artillery || seat.LockedTarget);
            seat.Received = Time.time; return;
        }
        // Every other action is limited to one per 0.15 s; a request dropped here has already
        // advanced lastSequence.
        if (Time.unscaledTime < nextAction) return;
        nextAction = Time.unscaledTime + 0.15f;
        // Building needs an on-foot citizen with a citizen body. Turrets and drop zones go to the
        // deployment manager, while hubs and armories go to the fortress manager with yaw, scale
        // and walls unpacked.
        if (m.Action >= BehemothPilotAction.BuildTurret)
        {
            if (!citizen || Mode != BehemothPilotMode.OnFoot || !GetComponent<BehemothCitizenBody>()) return;
            bool deployment = m.Action == BehemothPilotAction.BuildZone || m.Action == BehemothPilotAction.BuildTurret;
            bool built = deployment
                ? BehemothDeploymentManager.Instance && BehemothDeploymentManager.Instance.Place(body, m.Action == BehemothPilotAction.BuildTurret ? BehemothAllyKind.Turret : BehemothAllyKind.DropZone, m.Point)
                : BehemothFortressManager.Instance && BehemothFortressManager.Instance.Build(body, m.Action == BehemothPilotAction.BuildHub, m.Point, m.Aim.x, m.Move.x, m.Move.y);
            if (built && deployment) BehemothFxMessage.Broadcast(BehemothFxKind.CitizenBuild, body, body.corePosition, Vector3.zero, 1f, 0f, 0, 0, 0);
            // The notice shows success or the LastError of the manager that was used, and
            // SendState delivers it to the client.
            notice = built ? "Construction complete." : !deployment && BehemothFortressManager.Instance ? BehemothFortressManager.Instance.LastError : BehemothDeploymentManager.Instance ? BehemothDeploymentManager.Instance.LastError : "Deployment service is unavailable."; SendState(); return;
        }
        if (m.Action == BehemothPilotAction.TakeOff)
        {
            // The P key means different things by mode: eject from a vehicle, return to the home
            // Behemoth on foot, or leave the Behemoth as a citizen.
            if (Mode == BehemothPilotMode.Driving) Eject(false); else if (citizen && Mode == BehemothPilotMode.OnFoot) ReturnHome(false); else if (citizen && Mode == BehemothPilotMode.Native) LeaveHome();
        }
        else if (m.Action == BehemothPilotAction.Board)
        {
            CharacterBody vehicle = BehemothPilotingManager.Find(m.Target); BehemothPilotSeat seat = vehicle ? vehicle.GetComponent<BehemothPilotSeat>() : null; if (seat) Board(seat);
        }
        else if (m.Action == BehemothPilotAction.Teleport) TeleportVehicle(m.Point);
    }
    /// <summary>
    /// Server side. An exit point is found before the seat is reserved in the registry, so a later
    /// eject has a fallback; the reservation is released if Change fails.
    /// </summary>
    internal void Board(BehemothPilotSeat seat)
    {
        if (!NetworkServer.active || locked || BehemothPilotingManager.Locked || Mode == BehemothPilotMode.Driving || citizen && Mode != BehemothPilotMode.OnFoot ||
            !seat || !seat.Available(body) || GetComponent<BehemothPassengerRider>()) return;
        if (!BehemothPilotingManager.ExitPoint(seat.Body, body, out Vector3 exit) || !BehemothPilotingManager.Seats.Board(BehemothPilotingManager.Id(body), BehemothPilotingManager.Id(seat.Body), seat.Unit.Kind)) return;
        safeExit = exit; hasSafe = true;
        if (!Change(BehemothPilotMode.Driving, seat.Body, seat.ViewPosition)) BehemothPilotingManager.Seats.Release(BehemothPilotingManager.Id(body));
    }
    /// <summary>
    /// Server side. Spawns a parked master where the body stands, then copies health, damage,
    /// armor, regen and shield with level growth set to zero so the values stay fixed.
    /// </summary>
    private void LeaveHome()
    {
        if (locked || BehemothPilotingManager.Locked) { Reject("Exit locked until the next stage."); return; }
        if (!BehemothPilotingContent.ParkedMaster) { Reject("Parked tank content is unavailable."); return; }
        if (!BehemothPilotingManager.ExitPoint(body, body, out Vector3 exit)) { Reject("No clear ground at least 25 m away. Move the Behemoth to an open area."); return; }
        Vector3 homePosition = transform.position; Quaternion homeRotation = transform.rotation;
        CharacterMaster master = new MasterSummon { masterPrefab = BehemothPilotingContent.ParkedMaster, position = body.footPosition,
            rotation = homeRotation, summonerBodyObject = gameObject, teamIndexOverride = body.teamComponent.teamIndex,
            useAmbientLevel = false, ignoreTeamMemberLimit = true }.Perform();
        CharacterBody parked = master ? master.GetBody() : null;
        if (!parked) { if (master) NetworkServer.Destroy(master.gameObject); Reject("Parked tank could not spawn; you remain in the Behemoth."); return; }
        BehemothParkedTank anchor = parked.GetComponent<BehemothParkedTank>() ?? parked.gameObject.AddComponent<BehemothParkedTank>();
        anchor.Anchor(homePosition, homeRotation);
        parked.baseMaxHealth = body.maxHealth; parked.levelMaxHealth = 0; parked.baseDamage = body.damage; parked.levelDamage = 0;
        parked.baseArmor = body.armor; parked.levelArmor = 0; parked.baseRegen = body.regen; parked.levelRegen = 0;
        parked.baseMaxShield = body.maxShield; parked.levelMaxShield = 0; parked.RecalculateStats();
        // Health and shield carry over as fractions: 600 of 1000 on the body gives 600 on a
        // 1000-health parked tank, and Max(1, …) avoids dividing by zero.
        parked.healthComponent.Networkhealth = parked.healthComponent.fullHealth * (body.healthComponent.health / Mathf.Max(1, body.healthComponent.fullHealth));
        parked.healthComponent.Networkshield = parked.healthComponent.fullShield * (body.healthComponent.shield / Mathf.Max(1, body.healthComponent.fullShield));
        CopyShield(body, parked);
        home = parked; homeId = BehemothPilotingManager.Id(home); safeExit = exit; hasSafe = true;
        BehemothPilotSession session = body.master ? body.master.GetComponent<BehemothPilotSession>() : null;
        if (!session && body.master) session = body.master.gameObject.AddComponent<BehemothPilotSession>();
        // The exit target is moved by the gap between pivot and feet so the feet land on the exit
        // point; if the session cannot exit, the parked home is destroyed and the state resent.
        if (!session || !session.Exit(body, home, exit - (transform.position - body.footPosition))) { BehemothPilotingManager.DestroyHome(home); home = null; homeId = 0; SendState(); }
    }
    /// <summary>
    /// Copies shield settings by reflection, turning the remaining ultimate duration into an
    /// absolute end time on the clone.
    /// </summary>
    internal static void CopyShield(CharacterBody from, CharacterBody to)
    {
        BehemothShieldEmitter source = from ? from.GetComponent<BehemothShieldEmitter>() : null, clone = to ? to.GetComponent<BehemothShieldEmitter>() : null;
        if (!source || !clone) return;
        BehemothApi.TrySet(clone, "normalEnabled", BehemothApi.Get(source, "normalEnabled"));
        BehemothApi.TrySet(clone, "ultimateUntil", Time.time + source.UltimateRemaining);
    }
    /// <summary>
    /// Server side, Driving only. A fresh exit point from the vehicle is preferred. An unforced
    /// eject without one is refused, while a forced one falls back to the saved exit or to 2 m
    /// above the pilot.
    /// </summary>
    internal void Eject(bool forced)
    {
        if (restoring || !NetworkServer.active || Mode != BehemothPilotMode.Driving) return;
        CharacterBody previousVehicle = Vehicle; Vector3 previousExit = safeExit;
        Vector3 currentExit = default;
        bool current = previousVehicle && BehemothPilotingManager.ExitPoint(previousVehicle, body, out currentExit);
        if (current) previousExit = currentExit;
        if (!current && !forced) { Reject("No clear ground at least 25 m away. Move the vehicle to an open area."); return; }
        if (!current && !hasSafe) previousExit = transform.position + Vector3.up * 2f;
        // The registry seat is released only after Change succeeds.
        if (Change(citizen ? BehemothPilotMode.OnFoot : BehemothPilotMode.Native, null, previousExit)) BehemothPilotingManager.Seats.Release(BehemothPilotingManager.Id(body));
    }
    /// <summary>
    /// Passes the lock to the session before Return; a failed return shows the range message and
    /// leaves the avatar in place.
    /// </summary>
    private void ReturnHome(bool forced)
    {
        if (!citizen || Mode == BehemothPilotMode.Native) return;
        BehemothPilotSession session = BehemothPilotSession.Find(body);
        if (!session || !session.Active) { Reject("Citizen session unavailable; the avatar was left intact. Check the Behemoth log."); return; }
        session.Locked = locked; if (!session.Return(body, forced)) Reject("Return within 35 m of your living Behemoth, then press P.");
    }
    /// <summary>
    /// Locks before returning, so the session sees the lock and Board and LeaveHome refuse until
    /// the next reset.
    /// </summary>
    internal void ReturnForStage()
    {
        if (!NetworkServer.active) return; locked = true;
        if (citizen) ReturnHome(true); else Eject(true); SendState();
    }
    /// <summary>
    /// Skipped during a body swap or session switch. On the server an active session first tries a
    /// forced return and stops there if it succeeds. Otherwise a one-time teardown frees seat and
    /// home and clears token, revisions and the received flag, so the next grant and state start
    /// clean.
    /// </summary>
    internal void ResetForStage()
    {
        if (changingBody) return;
        BehemothPilotSession session = BehemothPilotSession.Find(body);
        if (session && session.Switching) return;
        if (NetworkServer.active && session && session.Active) { session.Locked = false; if (session.Return(body, true)) return; }
        if (restoring) return;
        restoring = true;
        if (NetworkServer.active) { BehemothPilotingManager.Seats.Release(BehemothPilotingManager.Id(body)); BehemothPilotingManager.DestroyHome(home); }
        BehemothPilotSeat seat = Vehicle ? Vehicle.GetComponent<BehemothPilotSeat>() : null;
        if (seat && seat.Driver == this) seat.Release();
        Vehicle = null; home = null; homeId = 0; view?.Restore(); Mode = BehemothPilotMode.Native; locked = false;
        token = 0; received = false; revision = receivedRevision = 0; hasSafe = false; CancelTarget(); restoring = false;
    }
    internal void CancelBodySwap() => changingBody = false;
    /// <summary>
    /// Keeps copies of the arrays, so later changes by the caller do not affect the saved values.
    /// </summary>
    internal void RememberNativeCooldowns(int[] stocks, float[] progress)
    {
        restoredStocks = (int[])stocks.Clone();
        restoredRecharge = (float[])progress.Clone();
        restoredAt = Time.time;
    }
    /// <summary>
    /// Adds the time since saving to each stopwatch, so 2.0 s saved three seconds ago gives 5.0; it
    /// expects at least four entries.
    /// </summary>
    private float[] RestoredProgress()
    {
        if (restoredRecharge == null) return null;
        float[] recharge = new float[4];
        for (int i = 0; i < 4; i++)
            recharge[i] = restoredRecharge[i] + Mathf.Max(0, Time.time - restoredAt);
        return recharge;
    }
    /// <summary>
    /// Runs from LateUpdate and writes once to primary, secondary, utility and special, by
    /// reflection and with elapsed time added; it waits while the skill locator is missing.
    /// </summary>
    private void RestoreOwnerCooldowns()
    {
        if (!pendingCooldowns || appliedCooldowns) return;
        SkillLocator locator = GetComponent<SkillLocator>();
        if (!locator) return;
        GenericSkill[] skills = { locator.primary, locator.secondary, locator.utility, locator.special };
        for (int i = 0; i < 4; i++)
            if (skills[i])
            {
                BehemothApi.TrySet(skills[i], "stock", restoredStocks[i]);
                BehemothApi.TrySet(skills[i], "rechargeStopwatch", restoredRecharge[i] + Mathf.Max(0, Time.time - restoredAt));
            }
        appliedCooldowns = true;
        pendingCooldowns = false;
    }
    /// <summary>
    /// Frees the seat and view but keeps home; changingBody stays set until AdoptSession or
    /// CancelBodySwap clears it.
    /// </summary>
    internal void PrepareBodySwap()
    {
        changingBody = true;
        BehemothPilotSeat seat = Vehicle ? Vehicle.GetComponent<BehemothPilotSeat>() : null;
        if (seat && seat.Driver == this) seat.Release();
        BehemothPilotingManager.Seats.Release(BehemothPilotingManager.Id(body));
        Vehicle = null; view?.Restore(); CancelTarget();
    }
    /// <summary>
    /// Called on the new body after a swap; the revision bump makes clients rebuild their view.
    /// </summary>
    internal void AdoptSession(CharacterBody parked, bool native, bool stageLocked)
    {
        changingBody = false; citizen = true; home = parked; homeId = BehemothPilotingManager.Id(parked); locked = stageLocked;
        Mode = native ? BehemothPilotMode.Native : BehemothPilotMode.OnFoot; revision++; SendState();
    }
    /// <summary>
    /// The view and position are applied, and seats are reassigned, before Mode and Vehicle are
    /// committed. If that throws, the new seat is freed and the old state reapplied; if that also
    /// throws, the pilot falls back to Native with no vehicle. Both paths bump the revision and
    /// resend so clients follow.
    /// </summary>
    private bool Change(BehemothPilotMode next, CharacterBody vehicle, Vector3 point)
    {
        BehemothPilotMode oldMode = Mode; CharacterBody oldVehicle = Vehicle; Vector3 oldPosition = transform.position;
        BehemothPilotSeat oldSeat = oldVehicle ? oldVehicle.GetComponent<BehemothPilotSeat>() : null; BehemothPilotSeat newSeat = vehicle ? vehicle.GetComponent<BehemothPilotSeat>() : null;
        try
        {
            view.Apply(next, citizen, vehicle); PlacePilot(point);
            if (newSeat) newSeat.Assign(this);
            if (oldSeat && oldSeat != newSeat && oldSeat.Driver == this) oldSeat.Release();
            Mode = next; Vehicle = vehicle; notice = ""; revision++; CancelTarget(); SendState(); return true;
        }
        catch (Exception error)
        {
            if (newSeat && newSeat != oldSeat && newSeat.Driver == this) newSeat.Release();
            try { view.Apply(oldMode, citizen, oldVehicle); PlacePilot(oldPosition); if (oldSeat && oldSeat.Driver != this) oldSeat.Assign(this); }
            catch (Exception recoveryError) { view.Restore(); oldMode = BehemothPilotMode.Native; oldVehicle = null; BehemothPilotingManager.Seats.Release(BehemothPilotingManager.Id(body)); BehemothPlugin.Log.LogError("Pilot recovery failed: " + recoveryError); }
            Mode = oldMode; Vehicle = oldVehicle; revision++; notice = "Vehicle change failed; your previous state was restored. See the Behemoth log."; CancelTarget();
            BehemothPlugin.Log.LogError("Pilot transition " + oldMode + " -> " + next + " failed: " + error); SendState(); return false;
        }
    }
    /// <summary>
    /// Clears motor velocities and root motion by reflection so the pilot carries no momentum after
    /// being placed.
    /// </summary>
    private void PlacePilot(Vector3 point)
    {
        BehemothPassengerCarrier.Place(body, point, true);
        object motor = BehemothApi.Get(body, "characterMotor");
        if (motor != null)
        {
            BehemothApi.TrySet(motor, "lastVelocity", Vector3.zero);
            BehemothApi.TrySet(motor, "rootMotion", Vector3.zero);
            BehemothApi.TrySet(BehemothApi.Get(motor, "Motor"), "BaseVelocity", Vector3.zero);
        }
    }
    /// <summary>
    /// Server side, sent to all clients. Home position prefers the parked tank's anchor. Teleport
    /// cooldown is sent as a remaining duration, which Apply turns back into a local deadline.
    /// </summary>
    private void SendState()
    {
        if (!NetworkServer.active || !body || !Run.instance) return;
        if (home) homeId = BehemothPilotingManager.Id(home);
        BehemothParkedTank anchor = home ? home.GetComponent<BehemothParkedTank>() : null;
        BehemothPilotSeat seat = Vehicle ? Vehicle.GetComponent<BehemothPilotSeat>() : null;
        try { new BehemothPilotState { Scope = BehemothCastScope.Current, Rider = BehemothPilotingManager.Id(body),
            Vehicle = BehemothPilotingManager.Id(Vehicle), Home = homeId, HomePosition = anchor ? anchor.Position : home ? home.transform.position : Vector3.zero,
            HasCitizenStats = GetComponent<BehemothCitizenBody>() != null, CitizenStats = GetComponent<BehemothCitizenBody>() ? BehemothPilotSession.CaptureStats(body) : null,
            HasCooldowns = restoredStocks != null, Stocks = restoredStocks, Recharge = RestoredProgress(),
            Revision = revision, Mode = Mode, Citizen = citizen, Locked = locked, Position = transform.position,
            TeleportRemaining = seat ? Mathf.Max(0, seat.NextTeleport - Time.time) : 0, Note = notice }.Send(NetworkDestination.Clients); }
        catch (Exception error) { NetworkFailure(error); }
    }
    /// <summary>
    /// Client side. Once a state has been applied, older revisions are ignored; an equal revision
    /// still updates notice, lock and home but skips the view rebuild. A driving state waits until
    /// the vehicle exists locally.
    /// </summary>
    internal void Apply(BehemothPilotState m)
    {
        if (NetworkServer.active || received && m.Revision < receivedRevision || !Finite(m.Position) || !Finite(m.HomePosition)) return;
        CharacterBody vehicle = BehemothPilotingManager.Find(m.Vehicle); if (m.Mode == BehemothPilotMode.Driving && !vehicle) return;
        // Saved cooldowns are queued only for a citizen back in Native mode on a Behemoth body,
        // and only until they have been applied once.
        if (m.HasCooldowns && m.Citizen && m.Mode == BehemothPilotMode.Native && !appliedCooldowns && BehemothApi.IsBehemoth(gameObject)) { RememberNativeCooldowns(m.Stocks, m.Recharge); pendingCooldowns = true; }
        if (m.HasCitizenStats && GetComponent<BehemothCitizenBody>()) BehemothPilotSession.ApplyStats(body, m.CitizenStats);
        notice = m.Note ?? ""; locked = m.Locked; homeId = m.Home; citizen = m.Citizen; teleportUntil = Time.time + Mathf.Max(0, m.TeleportRemaining);
        CharacterBody parked = BehemothPilotingManager.Find(m.Home);
        if (parked) { BehemothParkedTank anchor = parked.GetComponent<BehemothParkedTank>(); if (anchor) anchor.Anchor(m.HomePosition, parked.transform.rotation); }
        if (!received || m.Revision != receivedRevision)
        {
            BehemothPilotMode oldMode = Mode; CharacterBody oldVehicle = Vehicle; Vector3 oldPosition = transform.position;
            // A seat component is added locally if the vehicle lacks one. The revision is recorded
            // only on success, so a failed setup is retried when a later message brings the same
            // revision.
            try { view.Apply(m.Mode, m.Citizen, vehicle); BehemothPilotSeat oldSeat = Vehicle ? Vehicle.GetComponent<BehemothPilotSeat>() : null; if (oldSeat && oldSeat.Driver == this) oldSeat.Release(); Mode = m.Mode; Vehicle = vehicle; if (vehicle) { BehemothPilotSeat seat = vehicle.GetComponent<BehemothPilotSeat>() ?? vehicle.gameObject.AddComponent<BehemothPilotSeat>(); seat.Assign(this); } PlacePilot(m.Position); CancelTarget(); receivedRevision = m.Revision; received = true; }
            catch (Exception error)
            {
                try { view.Apply(oldMode, citizen, oldVehicle); PlacePilot(oldPosition); }
                catch { view.Restore(); oldMode = BehemothPilotMode.Native; oldVehicle = null; }
                Mode = oldMode; Vehicle = oldVehicle; BehemothPlugin.Log.LogError("Pilot observer setup failed for " + m.Mode + ": " + error); notice = "Vehicle presentation failed; your previous view was restored. Check the Behemoth log.";
            }
        }
    }

    private void Reject(string message) { notice = message; SendState(); }
    /// <summary>
    /// Logs only the first failure for the life of this controller.
    /// </summary>
    private void NetworkFailure(Exception error)
    {
        if (networkWarning) return;
        networkWarning = true;
        BehemothPlugin.Log.LogWarning("Pilot request or connection failed: " + error);
    }
    private void TeleportVehicle(Vector3 point)
    {
        // Rejects points beyond TeleportRange by comparing squared distances from the vehicle's
        // feet.
        if (Mode != BehemothPilotMode.Driving || !BehemothPilotingManager.Alive(Vehicle) || !Finite(point) || (point - Vehicle.footPosition).sqrMagnitude > BehemothPilotingRules.TeleportRange * BehemothPilotingRules.TeleportRange) return;
        BehemothPilotSeat seat = Vehicle.GetComponent<BehemothPilotSeat>(); BehemothAllyUnit unit = Vehicle.GetComponent<BehemothAllyUnit>();
        // The driver must own the seat, be off cooldown and get a placement from
        // BehemothDeploymentPlacement.Find; teleportUntil copies the seat's cooldown for the
        // host's display.
        if (!seat || !unit || seat.Driver != this || Time.time < seat.NextTeleport || !BehemothDeploymentPlacement.Find(Vehicle, unit.Kind, point, out Vector3 destination, false)) return;
        Vector3 source = Vehicle.transform.position; BehemothApi.Teleport(Vehicle, destination); seat.NextTeleport = Time.time + BehemothConfig.TeleportCooldown.Value; teleportUntil = seat.NextTeleport;
        BehemothFxMessage.Broadcast(BehemothFxKind.Teleport, Vehicle, source, destination, BehemothFxPlan.LightningLife, unit.Radius, 0, 0, 0); SendState();
    }
    /// <summary>
    /// On the server, a dead rider cleans up its session, ejects and destroys home; BindOwner runs
    /// each tick and a 1 s sync also refreshes the safe exit.
    /// </summary>
    private void FixedUpdate()
    {
        if (!body) return;
        if (NetworkServer.active)
        {
            if (!BehemothPilotingManager.Alive(body)) { BehemothPilotSession deadSession = BehemothPilotSession.Find(body); if (deadSession) deadSession.DeathCleanup(); Eject(true); BehemothPilotingManager.DestroyHome(home); home = null; homeId = 0; return; }
            BindOwner();
            if (Time.unscaledTime >= syncAt)
            {
                syncAt = Time.unscaledTime + 1f;
                if (Vehicle && BehemothPilotingManager.ExitPoint(Vehicle, body, out Vector3 currentExit)) { safeExit = currentExit; hasSafe = true; }
                SendState();
            }
        }
        if (Mode == BehemothPilotMode.Driving)
        {
            // Falling below y = -350 counts as lost and forces an eject.
            if (NetworkServer.active && Vehicle && Vehicle.transform.position.y < -350) { Eject(true); return; }
            if (!BehemothPilotingManager.Alive(Vehicle)) { if (NetworkServer.active) Eject(true); return; }
            BehemothPilotSeat seat = Vehicle.GetComponent<BehemothPilotSeat>();
            // Pins the pilot to the seat's view position every physics tick on every machine.
            BehemothPassengerCarrier.Place(body, seat ? seat.ViewPosition : Vehicle.corePosition, true);
        }
    }
    /// <summary>
    /// Blocks pilot input while paused, while the cursor or a menu is open, or while a text field
    /// is focused.
    /// </summary>
    private bool Available()
    {
        if (!Local || !Run.instance || !BehemothPilotingManager.Alive(body) || Time.timeScale <= 0f || Cursor.visible) return false;
        foreach (RoR2.LocalUser user in RoR2.LocalUserManager.readOnlyLocalUsersList)
            if (user.cachedBody == body && user.eventSystem && user.eventSystem.cursorOpenerCount > 0) return false;
        EventSystem events = EventSystem.current; GameObject selected = events ? events.currentSelectedGameObject : null;
        return !selected || (!selected.GetComponent<InputField>() && !selected.GetComponent<TMP_InputField>());
    }
    private void Update()
    {
        view?.Animate();
        // The prompt is cleared each frame and OnGUI shows it only when the scan below sets it
        // again.
        prompt = "";
        if (!Available()) { CancelTarget(); return; }
        if (Input.GetKeyDown(KeyCode.P)) Request(BehemothPilotAction.TakeOff);
        if (Mode != BehemothPilotMode.Driving)
        {
            // The boarding scan is skipped while locked, while the builder is blocking, as a
            // native citizen, or when the normal interaction driver has a target.
            if (locked) return; BehemothCitizenBuilder builder = GetComponent<BehemothCitizenBuilder>();
            if (builder && builder.Blocking) return;
            if (citizen && Mode == BehemothPilotMode.Native) return;
            RoR2.InteractionDriver interactionDriver = GetComponent<RoR2.InteractionDriver>();
            if (interactionDriver && interactionDriver.FindBestInteractableObject()) return;
            BehemothPilotSeat closest = null; float best = BehemothPilotingRules.BoardRange;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                BehemothPilotSeat seat = candidate ? candidate.GetComponent<BehemothPilotSeat>() : null;
                if (seat && seat.Available(body))
                {
                    Vector3 toCandidate = candidate.corePosition - body.corePosition;
                    // Candidates more than about 81° off the aim direction (dot below 0.15) are
                    // skipped, except ones almost exactly at the pilot's core.
                    if (toCandidate.sqrMagnitude > 0.1f && Vector3.Dot(body.inputBank.aimDirection, toCandidate.normalized) < 0.15f) continue;
                    float distance = seat.Distance(body);
                    if (distance < best) { best = distance; closest = seat; }
                }
            }
            if (closest)
            {
                prompt = "Interact (default E): " + closest.GetContextString(GetComponent<RoR2.Interactor>());
                // Board requests carry the chosen vehicle's id; the server checks availability
                // again.
                if (body.inputBank.interact.justPressed) Request(BehemothPilotAction.Board, BehemothPilotingManager.Id(closest.Body));
            }
            return;
        }
        // While driving, input goes to the server at most every 0.05 s, about 20 times a second.
        if (Time.unscaledTime >= inputAt) { inputAt = Time.unscaledTime + .05f; Request(BehemothPilotAction.Drive); }
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { CancelTarget(); return; }
        // The first Shift press starts choosing a point if the cooldown has run out; a second
        // press sends a valid point and ends the choice.
        if (body.inputBank.skill3.justPressed)
        {
            if (!teleportSelecting) { if (Time.time >= teleportUntil) teleportSelecting = true; }
            else if (validTarget) { Request(BehemothPilotAction.Teleport, point: teleportPoint); CancelTarget(); }
        }
        if (teleportSelecting) UpdateTarget();
    }
    /// <summary>
    /// Casts against world geometry up to 500 m; with no hit the last point is kept but marked
    /// invalid.
    /// </summary>
    private void UpdateTarget()
    {
        validTarget = false;
        if (!Vehicle || !body.inputBank) return;
        Ray ray = body.inputBank.GetAimRay();
        float maxDistance = 500f;
        if (Physics.Raycast(ray, out RaycastHit hit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            teleportPoint = hit.point;
            BehemothAllyUnit unit = Vehicle.GetComponent<BehemothAllyUnit>();
            validTarget = unit && BehemothDeploymentPlacement.Find(Vehicle, unit.Kind, teleportPoint, out _, false);
        }
        if (!ring)
        {
            // The preview ring is created once and reused; OnDisable destroys it.
            GameObject go = new("Driven tank teleport preview"); ring = BehemothFx.Line(go.transform, .08f, Color.green, Color.green);
            ring.positionCount = 65; ring.loop = true;
        }
        ring.enabled = true; ring.startColor = ring.endColor = validTarget ? Color.green : Color.red;
        BehemothAllyModel model = BehemothAllyAssets.Data[Vehicle.GetComponent<BehemothAllyUnit>().Kind];
        // The radius is half the larger footprint side, so a 6 by 10 model gives 5.
        float radius = Mathf.Max(model.width, model.length) * .5f;
        // 65 points spaced π/32 apart make 64 segments over a full circle, lifted 0.12 m off the
        // ground.
        for (int i = 0; i < 65; i++)
        {
            float angle = i * Mathf.PI / 32f;
            ring.SetPosition(i, teleportPoint + new Vector3(Mathf.Cos(angle) * radius, .12f, Mathf.Sin(angle) * radius));
        }
    }
    /// <summary>
    /// Ends teleport selection and hides the ring.
    /// </summary>
    private void CancelTarget() { teleportSelecting = validTarget = false; if (ring) ring.enabled = false; }
    /// <summary>
    /// Writes saved cooldowns before posing the view each frame.
    /// </summary>
    private void LateUpdate() { RestoreOwnerCooldowns(); view?.Pose(); }
    private void OnGUI()
    {
        if (!Local) return;
        if (prompt.Length > 0) GUI.Box(new(Screen.width*.5f-260, Screen.height*.68f, 520, 40), prompt);
        if (Mode == BehemothPilotMode.Driving)
        {
            // The host reads the cooldown from the seat; clients use the deadline rebuilt from the
            // last state.
            float remaining = NetworkServer.active && Vehicle ? Mathf.Max(0, Vehicle.GetComponent<BehemothPilotSeat>().NextTeleport-Time.time) : Mathf.Max(0,teleportUntil-Time.time);
            GUI.depth = -100; GUI.Box(new(Screen.width-360, Screen.height-195, 350, 180), (Vehicle && Vehicle.GetComponent<BehemothAllyUnit>() ? Vehicle.GetComponent<BehemothAllyUnit>().Kind+" — DRIVER" : "DRIVER")+
                "\nVehicle HP: " + (Vehicle && Vehicle.healthComponent ? Vehicle.healthComponent.health.ToString("0") + " / " + Vehicle.healthComponent.fullHealth.ToString("0") : "--")+
                            "\nM1  Cannon / primary fire"+
                            "\nShift  Teleport: "+(remaining>0?remaining.ToString("0")+" s":(teleportSelecting?"aim circle; Shift confirms":"ready"))+
                            "\nP  Exit vehicle"+
                "\nYour character and inventory are preserved.");
        }
        else if (citizen) GUI.Box(new(Screen.width-325, Screen.height-95, 315, 80), locked ? "Returned to Behemoth\nExit locked until next stage" : Mode==BehemothPilotMode.OnFoot?"Red Citizen\nE: drive a friendly tank | P: return near Behemoth":"P: exit Behemoth as Red Citizen");
        if (notice.Length > 0) GUI.Box(new(Screen.width*.5f-300, Screen.height*.75f, 600, 44), notice);
    }
    /// <summary>
    /// During a body swap or session switch teardown is skipped; otherwise the server cleans up an
    /// active session before ResetForStage runs.
    /// </summary>
    private void OnDisable()
    {
        BehemothPilotSession session = BehemothPilotSession.Find(body);
        if (!changingBody && !(session && session.Switching)) { if (NetworkServer.active && session && session.Active) session.DeathCleanup(); ResetForStage(); }
        if (ring) Destroy(ring.gameObject);
    }
}
