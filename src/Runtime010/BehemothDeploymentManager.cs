/*
 * Keeps, on the server, one list of entries for player-placed allies, drop zones and the units
 * that zones spawn, plus a deployment budget for each player. Place checks the caller, budget and
 * position, then summons the unit and sets its orders. Stock is committed only after the spawn
 * succeeds, and drop zones then try to spawn two guaranteed Titans. FixedUpdate adjusts each
 * zone's period for hub regions and buffs zone units. It also prunes destroyed masters, retries
 * guarantees and rolls a unit each period. Each player gets a status message every half second of
 * unscaled time. EnsureScope wipes all state whenever the run or cast scope changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API.Networking.Interfaces;

namespace NormeRix.Behemoth.Runtime010;

// Server-side owner of placed allies, drop zones and the units those zones spawn.
public sealed class BehemothDeploymentManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; OnDestroy clears it only if it still points at this instance.
    /// </summary>
    internal static BehemothDeploymentManager Instance;
    /// <summary>
    /// Holds the reason for the most recent denial, so a caller can report it after Place returns
    /// false; Place resets it on entry.
    /// </summary>
    internal string LastError { get; private set; } = "";
    /// <summary>
    /// One Entry per directly placed unit and per zone-spawned unit; FromZone tells them apart, and
    /// budget counts only include directly placed ones.
    /// </summary>
    private readonly List<Entry> entries = new();
    // Per-player deployment budgets.
    private readonly Dictionary<RoR2.CharacterMaster, BehemothDeploymentBudget> budgets = new();
    /// <summary>
    /// Together with scoped and run, this records which run and cast scope the current entries
    /// belong to; EnsureScope compares against them.
    /// </summary>
    private BehemothCastScope scope;
    private bool scoped;
    private RoR2.Run run;
    /// <summary>
    /// Pre-incremented for each status, so the first message carries 1; Valid rejects a zero
    /// sequence. Clear does not reset it.
    /// </summary>
    private uint statusSequence;
    /// <summary>
    /// Unscaled-time gates: statusAt spaces status broadcasts 0.5 s apart, deniedAt limits denial
    /// warnings to one per 2 s.
    /// </summary>
    private float statusAt, deniedAt;
    /// <summary>
    /// Latches after the first status delivery failure so only one warning is logged until Clear
    /// resets it.
    /// </summary>
    private bool statusWarning;
    /// <summary>
    /// Xorshift state for NextRandom; it must be nonzero, because a zero state stays zero forever.
    /// </summary>
    private uint randomState = 0x6a09e667;
    /// <summary>
    /// Recomputed on every read, so a changed setting reaches the next placement and the next
    /// FixedUpdate.
    /// </summary>
    private static float Interval => BehemothAllyCombatRules.Interval(BehemothSupportSettings.DropZoneInterval.Value);
    private void Awake() => Instance = this;
    /// <summary>
    /// Reuses state only when already scoped to the same Run object with a matching scope;
    /// otherwise Clear destroys every tracked unit before the new scope is adopted.
    /// </summary>
    private void EnsureScope()
    {
        var expected = BehemothCastScope.Current;
        if (scoped && ReferenceEquals(run, RoR2.Run.instance) && scope.Matches(expected)) return;
        Clear(); scope = expected; run = RoR2.Run.instance; scoped = true;
    }
    /// <summary>
    /// Creates the budget on first use and pushes the current count of occupied drop-zone slots
    /// into it on every call, so limit checks see up-to-date occupancy.
    /// </summary>
    private BehemothDeploymentBudget Budget(RoR2.CharacterMaster owner)
    {
        if (!budgets.TryGetValue(owner, out var b)) budgets.Add(owner, b = new BehemothDeploymentBudget());
        b.ZoneOccupancy(Count(owner, BehemothAllyKind.DropZone));
        return b;
    }
    private static bool Living(RoR2.CharacterMaster master)
    {
        var body = master ? master.GetBody() : null;
        return body && body.healthComponent && body.healthComponent.alive;
    }
    /// <summary>
    /// Example: a dead body whose master still has lives keeps its slot; a master with no body
    /// frees its slot once it is 2 s old.
    /// </summary>
    private static bool Occupied(Entry e)
    {
        if (!e.Master) return false;
        // A dead body keeps its slot until the server reports the master out of lives.
        if (!Living(e.Master))
        {
            if (e.Master.GetBody() && !e.Master.IsDeadAndOutOfLivesServer()) return true;
            // A freshly summoned master may not have its body yet; keep the slot for a short grace.
            return !e.Master.GetBody() && Time.time - e.Born < 2f;
        }
        return true;
    }
    /// <summary>
    /// Counts only this owner's directly placed, still-occupied units of one kind; zone-spawned
    /// units never use player slots.
    /// </summary>
    private int Count(RoR2.CharacterMaster owner, BehemothAllyKind kind) =>
        entries.Count(e => ReferenceEquals(e.Owner, owner) && !e.FromZone && e.Kind == kind && Occupied(e));
    /// <summary>
    /// Every failure before the spawn returns through Denied, so no stock is spent. The budget is
    /// committed only after the master exists and its orders are set.
    /// </summary>
    internal bool Place(RoR2.CharacterBody owner, BehemothAllyKind kind, Vector3 requested)
    {
        LastError = "";
        if (!NetworkServer.active || !RoR2.Run.instance || !BehemothDeploymentOwners.Allowed(owner, kind)
            || !owner.master || !owner.healthComponent || !owner.healthComponent.alive || !owner.isPlayerControlled
            || !BehemothAllyContent.Ready)
            return Denied(kind, "A living eligible player and ready vehicle assets are required.");
        EnsureScope();
        var budget = Budget(owner.master);
        int live = Count(owner.master, kind);
        if (!budget.Allowed(kind, Time.time, live))
            return Denied(kind, kind == BehemothAllyKind.DropZone
                ? "Drop-zone limit: " + live + "/2" +
                  " occupied slots. Destroy an existing zone before placing another."
                : "No stock available or the living-unit limit is reached.");
        if (!BehemothDeploymentPlacement.Evaluate(owner, kind, requested, out var pos, out var denial, true))
            return Denied(kind, denial);
        var master = Summon(owner, kind, pos, owner.master);
        if (!master) return Denied(kind, "The game could not spawn the vehicle; no stock was consumed.");
        // Runs before entries.Add so the new unit is not counted in its own guard tally.
        ConfigureOrders(master, owner.master, kind);
        budget.Commit(kind, Time.time);
        // The first wave is one full interval after placement. Only drop zones get two guaranteed
        // Titans.
        var e = new Entry { Owner = owner.master, Master = master, Kind = kind, NextWave = Time.time + Interval,
            Period = Interval, Born = Time.time,
            GuaranteedTitans = kind == BehemothAllyKind.DropZone ? 2 : 0 };
        entries.Add(e);
        // Spawns as many guaranteed Titans as fit now; FixedUpdate retries any left over every 2
        // s.
        if (e.GuaranteedTitans > 0) SpawnGuaranteed(e);
        BehemothFxMessage.Broadcast(BehemothFxKind.AllyDeploy, owner, pos, Vector3.zero, 0f, 0f, 0u, 0u, (byte)kind);
        SendStatus(owner);
        return true;
    }
    /// <summary>
    /// Always returns false and always sets LastError; only the log line is throttled to once per 2
    /// s of unscaled time.
    /// </summary>
    private bool Denied(BehemothAllyKind kind, string reason)
    {
        LastError = reason;
        if (Time.unscaledTime >= deniedAt) { deniedAt = Time.unscaledTime + 2f;
            BehemothPlugin.Log.LogWarning("Behemoth " + kind + " placement denied: " + reason); }
        return false;
    }
    /// <summary>
    /// The unit being configured is not yet in entries, so it is not counted. guards receives the
    /// number of counted units whose IsScout is false; count receives all counted units.
    /// </summary>
    private void ConfigureOrders(RoR2.CharacterMaster master, RoR2.CharacterMaster owner, BehemothAllyKind kind)
    {
        var body = master ? master.GetBody() : null;
        var ctrl = body ? body.GetComponent<BehemothAllyOrders>() : null;
        if (!ctrl) return;
        // Zone-spawned units of the same owner are counted too, and only units whose body carries
        // BehemothAllyOrders count at all.
        int guards = 0, count = 0;
        foreach (var e in entries.Where(e => ReferenceEquals(e.Owner, owner) && Occupied(e)))
        {
            var b = e.Master.GetBody();
            var o = b ? b.GetComponent<BehemothAllyOrders>() : null;
            if (o) { count++; if (!o.IsScout) guards++; }
        }
        ctrl.Configure(owner, BehemothAllyOrderRules.Scout(kind, guards), count);
    }
    /// <summary>
    /// The summon uses the owner's team and only the owner's yaw, and bypasses the team member
    /// limit. statOwner can differ from the summoning body, as with zone units summoned from the
    /// zone.
    /// </summary>
    private static RoR2.CharacterMaster Summon(RoR2.CharacterBody owner, BehemothAllyKind kind, Vector3 position, RoR2.CharacterMaster statOwner)
    {
        var master = new MasterSummon
        {
            masterPrefab = BehemothAllyContent.Masters[(int)kind],
            position = position,
            rotation = Quaternion.Euler(0f, owner.transform.eulerAngles.y, 0f),
            summonerBodyObject = owner.gameObject,
            teamIndexOverride = owner.teamComponent.teamIndex,
            ignoreTeamMemberLimit = true,
            useAmbientLevel = false
        }.Perform();
        // Summoned allies take their stat owner and the owner's bonuses instead of the ambient level.
        var summonedBody = master ? master.GetBody() : null;
        var scaling = summonedBody ? summonedBody.GetComponent<BehemothAllyScaling>() : null;
        // An owner body without BehemothAllyScaling passes default bonuses.
        var ownerScaling = owner.GetComponent<BehemothAllyScaling>();
        if (scaling) scaling.AssignOwner(statOwner, ownerScaling ? ownerScaling.Bonuses : default);
        return master;
    }
    private bool SpawnFactory(Entry e, BehemothAllyKind kind)
    {
        // ZoneTankLimit caps all of one owner's zone-spawned units together, not each zone
        // separately.
        if (!Living(e.Master) || entries.Count(x => ReferenceEquals(x.Owner, e.Owner) && x.FromZone && Occupied(x)) >= BehemothAllyBalance.ZoneTankLimit) return false;
        var zone = e.Master.GetBody();
        var owner = e.Owner ? e.Owner.GetBody() : null;
        // If the player's body is missing or dead, the zone body itself becomes the summoner.
        if (!owner || !owner.healthComponent || !owner.healthComponent.alive) owner = zone;
        for (int i = 0; i < 64; i++)
        {
            // Guaranteed Titans take the first slots; later rolls continue around the zone.
            float a = (i + (e.GuaranteedTitans > 0 ? 2 - e.GuaranteedTitans : 0)) * 3.14159265f * 0.764f;
            var local = BehemothAllyAssets.Data[BehemothAllyKind.Titan];
            var small = BehemothAllyAssets.Data[kind];
            // Clears half the larger Titan footprint plus half this kind's larger footprint plus 2
            // m, then adds 8 m per 16 tries: 0 for tries 0–15, up to 24 m for tries 48–63.
            float distance = Mathf.Max(local.width, local.length) * 0.5f
                + Mathf.Max(small.width, small.length) * 0.5f + 2f
                + i / 16 * 8;
            var candidate = zone.footPosition + new Vector3(Mathf.Cos(a) * distance, 0f, Mathf.Sin(a) * distance);
            if (BehemothDeploymentPlacement.Find(zone, kind, candidate, out var pos, false))
            {
                var master = Summon(owner, kind, pos, e.Owner);
                if (master)
                {
                    ConfigureOrders(master, e.Owner, kind);
                    // Zone links the unit to its spawning zone for the factory buff; NextWave and
                    // Period stay unset because only zones use them.
                    entries.Add(new Entry { Owner = e.Owner, Master = master, Zone = e.Master, FromZone = true, Kind = kind, Born = Time.time });
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Stops at the first failed spawn. A completed stage returns early without setting a retry
    /// time.
    /// </summary>
    private void SpawnGuaranteed(Entry entry)
    {
        var stage = Stage.instance;
        if (stage && stage.completed) return;
        while (entry.GuaranteedTitans > 0 && SpawnFactory(entry, BehemothAllyKind.Titan)) entry.GuaranteedTitans--;
        entry.NextGuarantee = Time.time + 2f;
    }
    private void FixedUpdate()
    {
        if (!NetworkServer.active) return;
        // Without a run the state is cleared once and left unscoped until a run exists again.
        if (!RoR2.Run.instance) { if (scoped) Clear(); scoped = false; return; }
        EnsureScope();
        float interval = Interval;
        foreach (var e in entries)
        {
            if (e.Kind != BehemothAllyKind.DropZone || e.FromZone) continue;
            // A zone standing in a hub uses the interval scaled by the fortress multiplier.
            float target = interval * (e.Master && BehemothFortressManager.InHub(e.Master.GetBody()) ? BehemothFortressRules.IntervalMultiplier : 1f);
            if (!Mathf.Approximately(target, e.Period))
            {
                // Never make an already-late zone arrive immediately when the region changes.
                // Only the distance remaining turns into the new cadence.
                e.NextWave = Mathf.Max(Time.time + 0.05f, e.NextWave + target - e.Period);
                e.Period = target;
            }
        }
        var factoryBuff = BehemothFortressContent.FactoryBuff;
        // The buff is 1 while the unit's zone is alive and in a hub, and 0 otherwise.
        if (factoryBuff) foreach (var e in entries)
        {
            if (!e.FromZone || !Living(e.Master)) continue;
            var body = e.Master.GetBody();
            bool hasHub = Living(e.Zone) && BehemothFortressManager.InHub(e.Zone.GetBody());
            BehemothSupport.SetMagnitude(body, factoryBuff, hasHub ? 1 : 0);
        }
        // Only destroyed masters are dropped here; dead masters stay so Occupied can keep their
        // slots.
        entries.RemoveAll(e => !e.Master);
        // Copied with ToArray because SpawnGuaranteed adds entries while this loop runs.
        foreach (var e in entries.Where(e => e.Kind == BehemothAllyKind.DropZone && !e.FromZone && Living(e.Master) && e.GuaranteedTitans > 0 && Time.time >= e.NextGuarantee).ToArray()) SpawnGuaranteed(e);
        foreach (var e in entries.Where(e => e.Kind == BehemothAllyKind.DropZone && !e.FromZone && Living(e.Master)).ToArray())
        {
            if (Time.time < e.NextWave) continue;
            // The next wave is scheduled before the stage check, so a completed stage skips waves
            // instead of retrying every tick.
            e.NextWave = Time.time + e.Period;
            var stage = Stage.instance;
            bool forbid = stage && stage.completed;
            // Rolled allies wait until every guaranteed Titan of this owner has spawned.
            if (!forbid && !entries.Any(x => ReferenceEquals(x.Owner, e.Owner) && !x.FromZone && x.GuaranteedTitans > 0 && Living(x.Master)))
                SpawnFactory(e, BehemothDeploymentBudget.ZoneRoll(NextRandom()));
        }
        // Every eligible body gets its own status twice per second of unscaled time.
        if (Time.unscaledTime >= statusAt)
        {
            statusAt = Time.unscaledTime + 0.5f;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && body.master && BehemothDeploymentOwners.Eligible(body)) SendStatus(body);
        }
    }
    /// <summary>
    /// Xorshift32 with shifts 13, 17 and 5.
    /// </summary>
    private float NextRandom()
    {
        randomState ^= randomState << 13; randomState ^= randomState >> 17; randomState ^= randomState << 5;
        // Exactly [0, 1).
        return (randomState >> 8) * (1f / 16777216f);
    }
    /// <summary>
    /// Refreshes and ticks the budget before reading it. A body without a NetworkIdentity returns
    /// before a sequence number is used.
    /// </summary>
    private void SendStatus(RoR2.CharacterBody body)
    {
        var budget = Budget(body.master);
        budget.Tick(Time.time);
        var id = body.GetComponent<NetworkIdentity>(); if (!id) return;
        var status = new BehemothDeploymentStatus { Scope = scope, Sequence = ++statusSequence, Owner = id.netId.Value,
            ReservedZones = (byte)Count(body.master, BehemothAllyKind.DropZone),
            MapZones = (uint)Math.Min(ushort.MaxValue, entries.Count(e => !e.FromZone && e.Kind == BehemothAllyKind.DropZone && Living(e.Master))),
            Charges = (byte)budget.Charges,
            Turrets = (byte)entries.Count(e => ReferenceEquals(e.Owner, body.master) && !e.FromZone && e.Kind == BehemothAllyKind.Turret && Living(e.Master)),
            TurretsPlaced = budget.TurretsPlaced,
            ZoneTanks = (byte)entries.Count(e => ReferenceEquals(e.Owner, body.master) && e.FromZone && Living(e.Master)),
            Medium = (byte)Count(body.master, BehemothAllyKind.Medium), ZoneUsed = budget.ZoneUsed,
            ActiveZones = (byte)entries.Count(e => ReferenceEquals(e.Owner, body.master) && !e.FromZone && e.Kind == BehemothAllyKind.DropZone && Living(e.Master)),
            NextCharge = (float)Math.Max(0, budget.NextCharge - Time.time), NextMedium = (float)Math.Max(0, budget.NextMedium - Time.time),
            SpawnInterval = entries.Where(e => ReferenceEquals(e.Owner, body.master) && e.Kind == BehemothAllyKind.DropZone && !e.FromZone && Living(e.Master))
                .Select(e => e.Period).DefaultIfEmpty(Interval).Min() };
        // An infinite remaining charge time is sent as 0, because Valid requires finite values.
        if (float.IsInfinity(status.NextCharge)) status.NextCharge = 0;
        // The server applies the status locally, then sends it to every peer.
        try { status.OnReceived(); }
        catch (Exception ex) { StatusFailure(ex); }
        // Each connection gets its own try so one failed send does not stop the others.
        foreach (var connection in NetworkServer.connections) if (connection != null)
        {
            try { status.Send(connection); }
            // A failed send to one peer does not stop delivery to the others.
            catch (Exception ex) { StatusFailure(ex); }
        }
    }
    private void StatusFailure(Exception error)
    {
        if (statusWarning) return;
        statusWarning = true;
        BehemothPlugin.Log.LogWarning("Behemoth deployment status delivery failed; the successful deployment and other peers continue: " + error.Message);
    }
    /// <summary>
    /// Destroys the body, then the master object, for each entry. statusAt goes to 0 so the next
    /// FixedUpdate sends status at once.
    /// </summary>
    private void Clear()
    {
        if (NetworkServer.active) foreach (var e in entries)
        {
            if (!e.Master) continue;
            var m = e.Master; var go = m.gameObject; var body = m.GetBody();
            if (body) NetworkServer.Destroy(body.gameObject);
            if (m && go) NetworkServer.Destroy(go);
        }
        BehemothAllyOrders.Clear();
        entries.Clear(); budgets.Clear(); run = null; statusAt = 0; statusWarning = false;
    }
    private void OnDestroy() { Clear(); if (Instance == this) Instance = null; }

    /// <summary>
    /// Owner is the player's master and Master the unit itself; Zone is set only on zone-spawned
    /// units. NextWave, Period and NextGuarantee matter only for drop zones.
    /// </summary>
    private sealed class Entry
    {
        internal RoR2.CharacterMaster Owner, Master, Zone;
        internal BehemothAllyKind Kind;
        internal bool FromZone;
        internal float NextWave, Born, Period, NextGuarantee;
        internal int GuaranteedTitans;
    }
}

/// <summary>
/// Serialize and Deserialize must list the fields in the same order and types; changing one without
/// the other corrupts every later field.
/// </summary>
public sealed class BehemothDeploymentStatus : R2API.Networking.Interfaces.INetMessage
{
    internal BehemothCastScope Scope;
    internal uint Owner, TurretsPlaced, Sequence;
    internal byte Charges, Turrets, Medium, ZoneTanks, ActiveZones, ReservedZones;
    internal uint MapZones;
    internal bool ZoneUsed;
    internal float NextCharge, NextMedium, SpawnInterval;
    public void Serialize(NetworkWriter w) { Scope.Write(w); w.Write(Owner); w.Write(Charges); w.Write(Turrets); w.Write(Medium); w.Write(ZoneUsed);
        w.Write(NextCharge); w.Write(NextMedium); w.Write(SpawnInterval); w.Write(TurretsPlaced); w.Write(ZoneTanks); w.Write(ActiveZones); w.Write(ReservedZones); w.Write(MapZones); w.Write(Sequence); }
    public void Deserialize(NetworkReader r) { Scope = BehemothCastScope.Read(r); Owner = r.ReadUInt32(); Charges = r.ReadByte(); Turrets = r.ReadByte(); Medium = r.ReadByte(); ZoneUsed = r.ReadBoolean();
        NextCharge = r.ReadSingle(); NextMedium = r.ReadSingle(); SpawnInterval = r.ReadSingle(); TurretsPlaced = r.ReadUInt32(); ZoneTanks = r.ReadByte(); ActiveZones = r.ReadByte(); ReservedZones = r.ReadByte(); MapZones = r.ReadUInt32(); Sequence = r.ReadUInt32(); }
    /// <summary>
    /// Bounds mirror the limits the server uses: at most 2 reserved zones, active zones within
    /// reserved and map totals, and a spawn interval of 2.5 to 300 s.
    /// </summary>
    internal bool Valid() => Owner != 0 && Sequence != 0 && Charges <= 3 && Turrets <= 3 && Medium <= 1 &&
        ActiveZones <= ReservedZones && ReservedZones <= 2 &&
        ZoneTanks <= BehemothAllyBalance.ZoneTankLimit &&
        MapZones >= ActiveZones && MapZones <= ushort.MaxValue && BehemothRules.Finite(NextCharge) && NextCharge >= 0 &&
        BehemothRules.Finite(NextMedium) && NextMedium >= 0 && BehemothRules.Finite(SpawnInterval) && SpawnInterval >= 2.5f && SpawnInterval <= 300f;
    /// <summary>
    /// Runs on the server directly and on clients on receipt. Stale-scope and invalid messages are
    /// ignored. The input component gets the status only when it is Local; the builder gets it
    /// whenever present.
    /// </summary>
    public void OnReceived()
    {
        if (!Valid() || !Scope.Matches(BehemothCastScope.Current)) return;
        var owner = NetworkServer.active ? NetworkServer.FindLocalObject(new NetworkInstanceId(Owner))
            : ClientScene.FindLocalObject(new NetworkInstanceId(Owner));
        var input = owner ? owner.GetComponent<BehemothDeploymentInput>() : null;
        if (input && input.Local) input.Status(this);
        var builder = owner ? owner.GetComponent<BehemothCitizenBuilder>() : null;
        if (builder) builder.Status(this);
    }
}
