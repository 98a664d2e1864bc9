/*
 * Server-side manager that places allies requested by players, keeps one record per spawned ally,
 * and has drop-zone allies spawn further allies on a timer. Place checks the owner's budget and
 * placement, summons the master and records it. FixedUpdate rescales wave timers, prunes destroyed
 * records, runs due waves and pushes status every half second. All records and budgets belong to
 * one run and cast scope, and EnsureScope clears everything when either changes. Status messages
 * are applied locally and sent to every connection, and each side routes them to the owner's local
 * input component.
 */
using RoR2;
using RoR2.Navigation;
using R2API.Networking;
using R2API.Networking.Interfaces;
using System; using System.Collections.Generic; using System.Linq; using UnityEngine;
using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothDeploymentManager : MonoBehaviour { internal static BehemothDeploymentManager Instance;
BehemothCastScope scope;bool scoped;Run run;float statusAt;bool statusWarning;
static float Interval{get{return BehemothAllyCombatRules.Interval(BehemothSupportSettings.DropZoneInterval.Value);}}
void Awake(){Instance=this;}
/// <summary>
/// Resets all state when the run instance changes or the current cast scope no longer matches the
/// stored one, so records never outlive their run.
/// </summary>
void EnsureScope(){var s=BehemothCastScope.Current;if(scoped&&run==Run.instance&&scope.Matches(s))return;Clear();scope=s;run=Run.instance;scoped=true;}
/// <summary>
/// One tracked ally. FromZone marks allies spawned by a drop zone, whose Zone field holds that
/// zone's master; only entries with FromZone false use NextWave and Period.
/// </summary>
sealed class Entry{internal CharacterMaster Owner,Master,Zone;internal BehemothAllyKind Kind;internal bool FromZone;internal float NextWave,Born,Period;}
readonly Dictionary<CharacterMaster,BehemothDeploymentBudget>budgets=new Dictionary<CharacterMaster,BehemothDeploymentBudget>();
readonly List<Entry>entries=new List<Entry>();
/// <summary>
/// Budgets are created lazily per owner, and each lookup refreshes the owner's current drop-zone
/// occupancy before returning.
/// </summary>
BehemothDeploymentBudget Budget(CharacterMaster owner){BehemothDeploymentBudget v;if(!budgets.TryGetValue(owner,out v))budgets.Add(owner,v=new BehemothDeploymentBudget());v.ZoneOccupancy(Count(owner,BehemothAllyKind.DropZone));return v;}
static bool Living(CharacterMaster master){var body=master?master.GetBody():null;return body&&body.healthComponent&&body.healthComponent.alive;}
/// <summary>
/// An ally holds a slot while it lives, while its body exists and the master still has lives, or
/// for 2 s after birth before any body appears, so a just-summoned ally is not missed.
/// </summary>
static bool Occupied(Entry e)=>e.Master?(Living(e.Master)||(e.Master.GetBody()&&!e.Master.IsDeadAndOutOfLivesServer())||(!e.Master.GetBody()&&Time.time-e.Born<2f)):false;
/// <summary>
/// Counts only allies the owner placed directly; zone-spawned allies never use the owner's slots.
/// </summary>
int Count(CharacterMaster owner,BehemothAllyKind kind)=>entries.Count(e=>e.Owner==owner&&!e.FromZone&&e.Kind==kind&&Occupied(e));
internal bool Place(CharacterBody owner,BehemothAllyKind kind,Vector3 requested){
    // Server only; rejects dead, non-player or disallowed owners, and any request made before ally
    // content is ready.
    if(!(NetworkServer.active&&Run.instance&&BehemothDeploymentOwners.Allowed(owner,kind)&&owner.master&&owner.healthComponent&&owner.healthComponent.alive&&owner.isPlayerControlled)||!BehemothAllyContent.Ready)return false;EnsureScope();var budget=Budget(owner.master);Vector3 pos;
    if(!budget.Allowed(kind,Time.time,Count(owner.master,kind))||!BehemothDeploymentPlacement.Find(owner,kind,requested,out pos,true))return false;
    // Orders are configured before the new entry is added, so the count passed to them excludes
    // this ally. The first wave is due one Interval after placement.
    var master=Summon(owner,kind,pos,owner.master);if(!master)return false;ConfigureOrders(master,owner.master,kind);budget.Commit(kind,Time.time);entries.Add(new Entry{Owner=owner.master,Master=master,Kind=kind,NextWave=Time.time+Interval,Period=Interval,Born=Time.time});
    BehemothFxMessage.Broadcast(BehemothFxKind.AllyDeploy,owner,pos,Vector3.zero,0,0,0,0,(byte)kind);
    SendStatus(owner);return true;
}
void ConfigureOrders(CharacterMaster master,CharacterMaster owner,BehemothAllyKind kind){
    var body=master?master.GetBody():null;var orders=body?body.GetComponent<BehemothAllyOrders>():null;if(!orders)return;int scouts=0,count=0;
    // count tallies the owner's occupied allies that carry orders; scouts tallies those among them
    // whose IsScout is false.
    foreach(var entry in entries)if(entry.Owner==owner&&Occupied(entry)){var item=entry.Master.GetBody();var existing=item?item.GetComponent<BehemothAllyOrders>():null;if(existing){count++;if(!existing.IsScout)scouts++;}}
    orders.Configure(owner,BehemothAllyOrderRules.Scout(kind,scouts),count);
}
static CharacterMaster Summon(CharacterBody owner,BehemothAllyKind kind,Vector3 position,CharacterMaster statOwner){
    // The master prefab is picked by the kind's numeric value; the ally faces the owner's yaw and
    // joins the owner's team.
    var summon=new MasterSummon{masterPrefab=BehemothAllyContent.Masters[(int)(byte)kind],position=position,rotation=Quaternion.Euler(0,owner.transform.eulerAngles.y,0),summonerBodyObject=owner.gameObject,teamIndexOverride=owner.teamComponent.teamIndex,ignoreTeamMemberLimit=false,useAmbientLevel=false};
    var master=summon.Perform();
    var body=master?master.GetBody():null;var scaling=body?body.GetComponent<BehemothAllyScaling>():null;var ownerScaling=owner.GetComponent<BehemothAllyScaling>();
    // Falls back to default bonuses when the summoning body has no scaling component.
    if(scaling)scaling.AssignOwner(statOwner,ownerScaling?ownerScaling.Bonuses:new BehemothOwnerBonuses());
    return master;
}
void FixedUpdate(){
    if(!NetworkServer.active)return;
    if(!Run.instance){if(scoped)Clear();scoped=false;return;}
    EnsureScope();
    float legs=Interval;
    // When the configured interval changes, pending waves shift by the difference: with Period 10,
    // a new interval of 6 and NextWave at t+8, the wave moves to t+4, but never closer than 0.05 s
    // ahead.
    foreach(var e in entries)if(e.Kind==BehemothAllyKind.DropZone&&!e.FromZone&&!Mathf.Approximately(legs,e.Period)){e.NextWave=Mathf.Max(Time.time+.05f,e.NextWave+legs-e.Period);e.Period=legs;}
    // Drops records whose master object has been destroyed.
    entries.RemoveAll(e=>!e.Master);
    // Iterates a copy because successful spawns append to entries.
    foreach(var e in entries.ToArray()){
        if(e.Kind!=BehemothAllyKind.DropZone||e.FromZone||!Living(e.Master)||Time.time<e.NextWave)continue;
        // The next wave is scheduled before any check, so a skipped or failed wave waits a full
        // interval instead of retrying every tick. Each owner keeps at most 6 occupying
        // zone-spawned allies.
        e.NextWave=Time.time+legs;var stage=Stage.instance;if(stage&&stage.completed)continue;if(entries.Count(x=>x.Owner==e.Owner&&x.FromZone&&Occupied(x))>=6)continue;
        var owner=e.Master.GetBody();
        // Uses the zone itself as summoner when the owner's body is missing or dead; stats still
        // go to the owner's master.
        var ownerBody=e.Owner?e.Owner.GetBody():null;if(!ownerBody||!ownerBody.healthComponent||!ownerBody.healthComponent.alive)ownerBody=owner;
        var kind=BehemothDeploymentBudget.ZoneRoll(NextRandom());
        for(int a=0;a<64;a++){
            // Up to 64 candidate points on a spiral around the zone, starting just outside both
            // footprints plus 2 m. Integer division a/16 widens the ring by 8 m every 16 attempts:
            // for a=20 the extra distance is 8.
            float angle=a*Mathf.PI*.764f;var medium=BehemothAllyAssets.Data[BehemothAllyKind.Medium];var model=BehemothAllyAssets.Data[kind];float distance=Mathf.Max(medium.width,medium.length)*.5f+Mathf.Max(model.width,model.length)*.5f+2f+a/16*8;
            if(!BehemothDeploymentPlacement.Find(owner,kind,owner.footPosition+new Vector3(Mathf.Cos(angle)*distance,0,Mathf.Sin(angle)*distance),out Vector3 spawn,false))continue;
            var tank=Summon(ownerBody,kind,spawn,e.Owner);
            if(tank)ConfigureOrders(tank,e.Owner,kind);
            if(tank)entries.Add(new Entry{Owner=e.Owner,Master=tank,Zone=e.Master,FromZone=true,Kind=kind,Born=Time.time});if(tank)break;
        }
    }
    // Uses unscaled time so status still flows while the game is paused or slowed.
    if(Time.unscaledTime>=statusAt){statusAt=Time.unscaledTime+.5f;foreach(var body in CharacterBody.readOnlyInstancesList)if(body&&body.master&&BehemothDeploymentOwners.Eligible(body))SendStatus(body);}
}
uint randomState=0x6a09e667;
/// <summary>
/// Xorshift32 with shifts 13, 17 and 5; the top 24 bits divided by 2^24 give a value in [0,1).
/// </summary>
float NextRandom(){randomState^=randomState<<13;randomState^=randomState>>17;randomState^=randomState<<5;return(randomState>>8)/16777216f;}
void SendStatus(CharacterBody body){
    // Ticks the budget first so Charges and the timers are current.
    var b=Budget(body.master);b.Tick(Time.time);var net=body.GetComponent<NetworkIdentity>();if(!net)return;

    var status=new BehemothDeploymentStatus{Scope=scope,Owner=net.netId.Value,Charges=(byte)b.Charges,
        Turrets=(byte)entries.Count(e=>e.Owner==body.master&&!e.FromZone&&(byte)e.Kind==(byte)BehemothAllyKind.Basic&&Living(e.Master)),
        TurretsPlaced=b.TurretsPlaced,
        ZoneTanks=(byte)entries.Count(e=>e.Owner==body.master&&e.FromZone&&Living(e.Master)),
        Medium=(byte)Count(body.master,BehemothAllyKind.Medium),ZoneUsed=b.ZoneUsed,NextCharge=(float)Math.Max(0.0,b.NextCharge-Time.time),NextMedium=(float)Math.Max(0.0,b.NextMedium-Time.time),SpawnInterval=Interval};

    // A charge time of infinity is sent as zero.
    if(float.IsInfinity(status.NextCharge))status.NextCharge=0f;
    // Apply the status locally first; remote delivery remains best effort.
    try{status.OnReceived();}catch(Exception e){StatusFailure(e);}
    // Each send is isolated so one failing connection does not stop the others.
    foreach(var connection in NetworkServer.connections)if(connection!=null)try{status.Send(connection);}catch(Exception e){StatusFailure(e);}
}
/// <summary>
/// Warns once per scope; Clear re-arms the warning.
/// </summary>
void StatusFailure(Exception error){if(statusWarning)return;statusWarning=true;BehemothPlugin.Log.LogWarning("Behemoth deployment status delivery failed; the successful deployment and other peers continue: "+error.Message);}
/// <summary>
/// Destroys bodies and masters only on the server, then empties all records and budgets; resetting
/// statusAt makes the next tick send status at once.
/// </summary>
void Clear(){if(NetworkServer.active)foreach(var entry in entries){if(!entry.Master)continue;var master=entry.Master;var gameObject=master.gameObject;var body=master.GetBody();if(body)NetworkServer.Destroy(body.gameObject);if(master&&gameObject)NetworkServer.Destroy(gameObject);}BehemothAllyOrders.Clear();entries.Clear();budgets.Clear();run=null;statusAt=0;statusWarning=false;}
void OnDestroy(){Clear();if(Instance==this)Instance=null;}
}
public sealed class BehemothDeploymentStatus:INetMessage{internal BehemothCastScope Scope;internal uint Owner,TurretsPlaced;internal byte Charges,Turrets,Medium,ZoneTanks;internal bool ZoneUsed;internal float NextCharge,NextMedium,SpawnInterval;
/// <summary>
/// Field order here must match Deserialize exactly.
/// </summary>
public void Serialize(NetworkWriter w){Scope.Write(w);w.Write(Owner);w.Write(Charges);w.Write(Turrets);w.Write(Medium);w.Write(ZoneUsed);w.Write(NextCharge);w.Write(NextMedium);w.Write(SpawnInterval);w.Write(TurretsPlaced);w.Write(ZoneTanks);}
public void Deserialize(NetworkReader r){Scope=BehemothCastScope.Read(r);Owner=r.ReadUInt32();Charges=r.ReadByte();Turrets=r.ReadByte();Medium=r.ReadByte();ZoneUsed=r.ReadBoolean();NextCharge=r.ReadSingle();NextMedium=r.ReadSingle();SpawnInterval=r.ReadSingle();TurretsPlaced=r.ReadUInt32();ZoneTanks=r.ReadByte();}
/// <summary>
/// Ignores status that belongs to another cast scope.
/// </summary>
public void OnReceived(){if(!Scope.Matches(BehemothCastScope.Current))return;

// Resolves the owner by net id on whichever side is running; only the owner's local input applies
// the status.
var g=NetworkServer.active?NetworkServer.FindLocalObject(new NetworkInstanceId(Owner)):ClientScene.FindLocalObject(new NetworkInstanceId(Owner));
var input=g?g.GetComponent<BehemothDeploymentInput>():null;if(input&&input.Local)input.Status(this);
}
}
}
