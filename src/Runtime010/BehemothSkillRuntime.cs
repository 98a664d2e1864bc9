/*
 * Carries Behemoth casts from the owning client to the server and back. Begin stamps each request
 * with a rising sequence, the server-issued token and the cast scope. The server's Receive checks
 * ownership and ordering, runs the shield toggle, deployment, teleport or combat action, and
 * answers through Respond. Replies pass Reply's filter against the newest sequence sent for that
 * kind and are applied in LateUpdate, where a rejected cast refunds a stock and an accepted
 * teleport moves the body. On the server, BindOwner rotates the token whenever the run, scope or
 * owner connection changes, and Grant adopts it on the client. BehemothStormVolley is a one-shot
 * server object that tracks hostiles, then detonates on them after a flight time.
 */
using BepInEx;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
namespace NormeRix.Behemoth.Runtime010 {
 /// <summary>
 /// Order -400 runs this component's Unity callbacks before scripts at the default order of 0.
 /// </summary>
 [DefaultExecutionOrder(-400)] public sealed class BehemothSkillRuntime : MonoBehaviour {
  /// <summary>
  /// Indexed by (byte)kind, so its 8 entries match the "kind &gt; 7" guards; each holds the newest
  /// unanswered sequence for that kind, with 0 meaning none.
  /// </summary>
  readonly uint[] submitted = new uint[8];
  readonly Queue<BehemothSkillReply> deferred = new Queue<BehemothSkillReply>();
  /// <summary>
  /// token is the shared secret a remote request must echo; sequence is the client's counter shared
  /// across all kinds; lastServerSequence is the server's high-water mark; nextGrant throttles
  /// grant messages.
  /// </summary>
  CharacterBody body; NetworkConnection connection; ulong token; BehemothCastScope scope; uint sequence, lastServerSequence; float nextGrant; Run run;
  void Awake() {
   body = GetComponent<CharacterBody>();
  }
  bool Local => body && body.isPlayerControlled && body.hasEffectiveAuthority;
  /// <summary>
  /// A host needs only local ownership. A remote client also needs a nonzero token from a grant, a
  /// scope that still matches, and, for a Behemoth body, native cooldowns ready.
  /// </summary>
  internal static bool Ready(CharacterBody actor) { var c = actor ? actor.GetComponent<BehemothSkillRuntime>() : null; return c && c.Local && (NetworkServer.active || c.token!=0 && c.scope.Matches(BehemothCastScope.Current) && (!BehemothApi.IsBehemoth(actor.gameObject) || BehemothPilotController.NativeCooldownsReady(actor))); }
  static bool Finite(Vector3 p) => BehemothRules.Finite(p.x)&&BehemothRules.Finite(p.y)&&BehemothRules.Finite(p.z);
  internal static uint Begin(CharacterBody actor,BehemothCastKind kind,float timing,Vector3 aim,bool hasDestination=false,Vector3 destination=default) {
   // Returns 0 for any refusal, so callers can treat 0 as "no cast sent".
   var c=actor?actor.GetComponent<BehemothSkillRuntime>():null; if((byte)kind>7||!c||!Ready(actor)||!BehemothDeploymentOwners.CanCast(actor,kind))return 0;
   var id=actor.GetComponent<NetworkIdentity>(); if(!id||id.netId.Value==0)return 0;
   // Skips 0 on wraparound: from uint.MaxValue the increment gives 0, so seq becomes 1. Recording
   // it in submitted makes only the reply to the newest request of each kind count.
   c.sequence++; uint seq=c.sequence; if(seq==0)seq=++c.sequence; c.submitted[(byte)kind]=seq;
   var r=new BehemothSkillRequest{Owner=id.netId.Value,Sequence=seq,Token=c.token,Scope=BehemothCastScope.Current,Kind=kind,Timing=timing,Aim=aim,HasDestination=hasDestination,Destination=destination};
   // A host runs Receive inline with local=true. If sending fails, a queued rejection still lets
   // ApplyReply refund the stock.
   try { if(NetworkServer.active)c.Receive(r,true); else r.Send(NetworkDestination.Server); } catch(Exception ex) { BehemothPlugin.Log.LogError("Behemoth cast request failed: "+ex); c.QueueFailure(r); }
   return seq;
  }
  internal static void Cancel(CharacterBody actor,uint seq) {
   var c=actor?actor.GetComponent<BehemothSkillRuntime>():null; if(!c||!c.Local||seq==0)return;
   var id=actor.GetComponent<NetworkIdentity>(); if(!id)return;
   // On the server a cancel passes the same scope and ownership checks, then returns before the
   // sequence check, so lastServerSequence is left unchanged.
   var msg=new BehemothSkillRequest{Owner=id.netId.Value,Sequence=seq,Token=c.token,Scope=BehemothCastScope.Current,Cancel=true};
   try { if(NetworkServer.active)c.Receive(msg,true); else msg.Send(NetworkDestination.Server); } catch(Exception ex) { BehemothPlugin.Log.LogWarning("Behemoth cast cancel failed: "+ex.Message); }
  }
  void BindOwner() {
   var scope=BehemothCastScope.Current; var id=GetComponent<NetworkIdentity>(); var owner=id?BehemothApi.Get(id,"clientAuthorityOwner") as NetworkConnection:null;
   // Falls back to the player master's network user connection when the object has no
   // client-authority owner; the connection stays null for a host-owned body.
   if(owner==null&&body&&body.master) { var c=body.master.GetComponent<PlayerCharacterMasterController>(); owner=BehemothApi.Get(c?BehemothApi.Get(c,"networkUser"):null,"connectionToClient") as NetworkConnection; }
   // Any change of run, scope or owner starts a fresh session with a random 64-bit token taken
   // from a Guid. A result of 0 is remapped to 1 because 0 means "no token". Resetting
   // lastServerSequence lets the client's restarted counter be accepted.
   if(token==0||run!=Run.instance||!this.scope.Matches(scope)||!ReferenceEquals(connection,owner)) { StopCast(); run=Run.instance; this.scope=scope; connection=owner; token=BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(),0); if(token==0)token=1; lastServerSequence=0; nextGrant=0; }
   // Grants are resent every 0.5 s of unscaled time, so a lost or early message is repaired
   // without flooding.
   if(!ReferenceEquals(connection,null)&&Time.unscaledTime>=nextGrant) { nextGrant=Time.unscaledTime+0.5f; try { new BehemothSkillGrant { Owner=id.netId.Value,Token=token,Scope=this.scope }.Send(connection); } catch(Exception ex) { BehemothPlugin.Log.LogWarning("Behemoth owner grant delayed: "+ex.Message); } }
  }
  internal void Grant(BehemothSkillGrant grant) {
   if(!Local||grant.Token==0)return;
   // A new token or scope restarts the client counter at 0 and drops pending replies, matching the
   // server's reset of lastServerSequence.
   if(token!=grant.Token||!this.scope.Matches(grant.Scope)) { sequence=0; Array.Clear(submitted,0,submitted.Length); deferred.Clear(); }
   token=grant.Token; scope=grant.Scope;
  }
  /// <summary>
  /// Teleport maps to utility, Secondary to secondary, Primary to primary, and every other kind,
  /// Storm included, to special.
  /// </summary>
  GenericSkill Slot(BehemothCastKind kind) { var l=GetComponent<SkillLocator>(); if(!l)return null; return kind==BehemothCastKind.Teleport?l.utility:kind==BehemothCastKind.Secondary?l.secondary:kind==BehemothCastKind.Primary?l.primary:l.special; }
  internal void Receive(BehemothSkillRequest request,bool local) {
   if(!NetworkServer.active||!Run.instance||!body||!body.isPlayerControlled||!body.healthComponent||!body.healthComponent.alive||!BehemothDeploymentOwners.CanCast(body,request.Kind))return;
   // A local host request needs local ownership instead of a token; a remote one needs a known
   // connection and the exact nonzero token.
   BindOwner(); if(!request.Scope.Matches(this.scope)||(local?!Local:(connection==null||request.Token==0||request.Token!=token)))return;
   if(request.Cancel)return;
   // Replays and late earlier requests are dropped without a reply. The check spans all kinds
   // because the client uses a single counter.
   if(request.Sequence==0||request.Sequence<=lastServerSequence||(byte)request.Kind>7)return;
   // The number is consumed before the action runs, so a request that later fails cannot be
   // replayed.
   lastServerSequence=request.Sequence; GenericSkill s;
   if(request.Kind==BehemothCastKind.ToggleShield) {
    var emitter=GetComponent<BehemothShieldEmitter>(); if(emitter)emitter.ToggleShield();
    Respond(request,true,BehemothPlacementCode.Fits,body.corePosition,local); }
   else if((byte)request.Kind>=5) {
    var allyKind=request.Kind==BehemothCastKind.DeployTurret?BehemothAllyKind.Turret:request.Kind==BehemothCastKind.DeployMedium?BehemothAllyKind.Medium:BehemothAllyKind.DropZone;
    bool ok=false; try { ok=request.HasDestination&&BehemothDeploymentManager.Instance&&BehemothDeploymentManager.Instance.Place(body,allyKind,request.Destination); } catch(Exception ex) { BehemothPlugin.Log.LogError("Behemoth deployment failed: "+ex); }
    Respond(request,ok,ok?BehemothPlacementCode.Fits:BehemothPlacementCode.InvalidPoint,request.Destination,local,ok?"":BehemothDeploymentManager.Instance?BehemothDeploymentManager.Instance.LastError:"Deployment service is unavailable."); }
   else {
    // The slot's skill def must be a Behemoth combat or teleport def; otherwise the request is
    // dropped silently.
    s=Slot(request.Kind); if(!s||(!(s.skillDef is BehemothCombatSkillDef)&&!(s.skillDef is BehemothTeleportSkillDef))||!Finite(request.Aim)||!BehemothRules.Finite(request.Timing))return;
    if(request.Kind==BehemothCastKind.Teleport) {
     var placement=request.HasDestination&&Finite(request.Destination)?BehemothTeleportPlacement.Evaluate(body,request.Destination):new BehemothPlacement{ Code=BehemothPlacementCode.InvalidPoint };
     if(!placement.Fits) { Respond(request,false,placement.Code,Vector3.zero,local); return; }
     // The 0.15 s immunity covers the jump, and the FX runs from the pre-teleport origin. The
     // reply carries the final position so the client can move passengers.
     StopCast(); var origin=body.transform.position; body.AddTimedBuff(RoR2Content.Buffs.Immune,0.15f); BehemothApi.Teleport(body,placement.Position); BehemothFxMessage.Broadcast(BehemothFxKind.Teleport,body,origin,placement.Position,BehemothFxPlan.LightningLife,BehemothConfig.Width*0.5f); Respond(request,true,BehemothPlacementCode.Fits,placement.Position,local);
    } else {
     // Needs an aim vector of length at least 0.1 (sqrMagnitude 0.01) and a timing in [0, 1]. A
     // silent drop leaves submitted set until a later cast of that kind replaces it.
     if(request.Aim.sqrMagnitude<0.01f||request.Timing<0||request.Timing>1)return;
     try {
      if(request.Kind==BehemothCastKind.Primary) BehemothHubLightning.Fire(body);
      else if(request.Kind==BehemothCastKind.Secondary) { var emitter=GetComponent<BehemothShieldEmitter>(); if(emitter==null||!emitter.ShieldActive) { Respond(request,false,BehemothPlacementCode.InvalidPoint,Vector3.zero,local); return; } BehemothSupport.Pulse(body); }
      else if(request.Kind==BehemothCastKind.Storm) { var emitter=GetComponent<BehemothShieldEmitter>(); if(emitter!=null)emitter.ActivateUltimate(); }
      Respond(request,true,BehemothPlacementCode.Fits,body.corePosition,local);
     } catch(Exception ex) { BehemothPlugin.Log.LogError("Behemoth server ability failed: "+ex); Respond(request,false,BehemothPlacementCode.InvalidPoint,Vector3.zero,local); }
    }
   }
  }
  void Respond(BehemothSkillRequest request,bool accepted,BehemothPlacementCode reason,Vector3 position,bool local,string note="") {
   // Stamps the server's current token and scope, which Reply checks on remote clients.
   var r=new BehemothSkillReply{Owner=request.Owner,Sequence=request.Sequence,Token=token,Scope=scope,Kind=request.Kind,Accepted=accepted,Reason=reason,Position=position,Note=note};
   // A remote requester with no known connection gets no reply.
   if(local)Reply(r); else if(connection!=null)r.Send(connection);
  }
  /// <summary>
  /// Built locally without a token, which ApplyReply does not check; the request's own scope lets
  /// it pass the scope test.
  /// </summary>
  void QueueFailure(BehemothSkillRequest request) { deferred.Enqueue(new BehemothSkillReply { Sequence=request.Sequence,Kind=request.Kind,Accepted=false,Reason=BehemothPlacementCode.InvalidPoint,Scope=request.Scope }); }
  internal void Reply(BehemothSkillReply reply) {
   // Only the reply to the newest submitted sequence of a kind in the current scope is kept.
   if(!Local||(byte)reply.Kind>7||submitted[(byte)reply.Kind]!=reply.Sequence||!reply.Scope.Matches(BehemothCastScope.Current))return;
   if(!NetworkServer.active&&reply.Token!=token)return;
   // Queued rather than applied, so a host reply produced inside Begin takes effect in LateUpdate
   // and not in the middle of the entity state's OnEnter.
   deferred.Enqueue(reply);
  }
  void LateUpdate() { while(deferred.Count>0) ApplyReply(deferred.Dequeue()); }
  void ApplyReply(BehemothSkillReply reply) {
   // Checked again because a Grant or a newer Begin may have replaced the pending sequence since
   // queuing. Clearing it afterwards makes a duplicate reply a no-op.
   if(!Local||submitted[(byte)reply.Kind]!=reply.Sequence||!reply.Scope.Matches(BehemothCastScope.Current))return;
   submitted[(byte)reply.Kind]=0;
   if((byte)reply.Kind>=5) { var input=GetComponent<BehemothDeploymentInput>(); if(input)input.Reply(reply.Accepted,reply.Note); return; }
   if(!reply.Accepted) {
    // A rejected slot cast gives back one stock; ToggleShield has no slot to refund.
    var s=reply.Kind==BehemothCastKind.ToggleShield?null:Slot(reply.Kind); if(s)s.AddOneStock();
    if(reply.Kind==BehemothCastKind.Teleport) { var map=GetComponent<BehemothTeleportMap>(); if(map)map.Rejected(new BehemothPlacement{Code=reply.Reason}.Message); }
   } else if(reply.Kind==BehemothCastKind.Teleport) { BehemothPassengerCarrier.Place(body,reply.Position,true); var driver=GetComponent<BehemothBodyDriver>(); if(driver)driver.ResetGrounding(); }
  }
  void FixedUpdate() {
   if(!NetworkServer.active)return;
   // A dead or missing body, or no run, stops any cast each tick.
   if(!body||!body.healthComponent||!body.healthComponent.alive||!Run.instance) { StopCast(); return; }
   // BindOwner runs every server tick, which keeps the token current and the periodic grants
   // going.
   BindOwner(); try { Advance(Time.fixedDeltaTime); } catch(Exception ex) { StopCast(); BehemothPlugin.Log.LogError("Behemoth server cast tick failed: "+ex); }
  }
  internal void Advance(float dt) {
  }
  void StopCast() {
  }
  /// <summary>
  /// Clearing the token makes Ready fail for a remote client and forces the next BindOwner to issue
  /// a new one.
  /// </summary>
  void OnDisable() { this.StopCast(); token=0; deferred.Clear(); }
 }
 public sealed class BehemothStormVolley : MonoBehaviour {
  sealed class Target { internal HealthComponent Health; internal uint Id; internal byte Emitter; }
  readonly List<Target> targets=new List<Target>(); readonly HashSet<HealthComponent> damaged=new HashSet<HealthComponent>(); CharacterBody owner; float age;bool crit,finished;
  internal static void Launch(CharacterBody body) {
   if(!NetworkServer.active||!body)return;
   // A single crit roll covers every hit in the volley.
   var v=new GameObject("Behemoth server tracking storm").AddComponent<BehemothStormVolley>(); v.owner=body; v.crit=body.RollCrit();
   var seen=new HashSet<HealthComponent>(); var driver=body.GetComponent<BehemothBodyDriver>(); var spikes=driver&&driver.Rig?BehemothFeatures.Spikes(driver.Rig.transform):null;
   BehemothFxMessage.Broadcast(BehemothFxKind.StormStop,body,body.corePosition,Vector3.zero);
   // Targets cycle through emitters 0, 1, 2 by index, so a fourth target uses emitter 0 again.
   // Without spike transforms the origin is 6 m above the body's core. The FX id is kept to cancel
   // or detonate that bolt later.
   foreach(var c in CharacterBody.readOnlyInstancesList) if(c&&v.InRange(c.healthComponent)&&seen.Add(c.healthComponent)) { byte emitter=(byte)(v.targets.Count%3); var id=c.GetComponent<NetworkIdentity>(); var origin=spikes!=null&&spikes[emitter]?spikes[emitter].position:body.corePosition+Vector3.up*6; uint fx=BehemothFxMessage.Broadcast(BehemothFxKind.StormLaunch,body,origin,c.corePosition,BehemothFeatures.Data.antiAirFlightSeconds,BehemothConfig.StormBlastRadius.Value,0,id?id.netId.Value:0,emitter); v.targets.Add(new Target { Health=c.healthComponent,Id=fx,Emitter=emitter }); }
   BehemothPlugin.Log.LogInfo("Behemoth storm launched: "+v.targets.Count+" hostile target(s) within 200 m.");
   BehemothFxMessage.Broadcast(BehemothFxKind.StormDischarge,body,body.transform.position,Vector3.zero,BehemothFxPlan.LightningLife,BehemothConfig.Width*0.5f);
   // With no targets the volley detonates at once and is marked finished, so OnDestroy sends no
   // cancels.
   if(v.targets.Count==0) { BehemothFxMessage.Broadcast(BehemothFxKind.StormDetonate,body,body.corePosition,Vector3.zero,3); v.finished=true; Destroy(v.gameObject); }
  }
  /// <summary>
  /// A target must be alive, on a team other than None, Neutral or the owner's, and inside the
  /// anti-air sphere. If the owner dies, every target fails this check.
  /// </summary>
  bool InRange(HealthComponent health) { if(!owner||!owner.healthComponent.alive||!health||!health.alive||!health.body||health.body==owner||!owner.teamComponent||!health.body.teamComponent)return false; var t=health.body.teamComponent.teamIndex; if(t==TeamIndex.None||t==TeamIndex.Neutral||t==owner.teamComponent.teamIndex)return false; var v=health.body.corePosition-owner.corePosition; return BehemothRules.InSphere(v.x,v.y,v.z,BehemothFeatures.Data.antiAirRange); }
  void FixedUpdate() {
   if(!NetworkServer.active) { Destroy(gameObject); return; }
   age+=Time.fixedDeltaTime;
   // Iterates backwards so RemoveAt does not skip the next entry.
   for(int i=targets.Count-1;i>=0;i--) { var target=targets[i]; if(!InRange(target.Health)) { BehemothFxMessage.Broadcast(BehemothFxKind.StormCancel,owner,Vector3.zero,Vector3.zero,0,0,target.Id); targets.RemoveAt(i); } }
   if(targets.Count==0) { finished=true; Destroy(gameObject); return; }
   if(age<BehemothFeatures.Data.antiAirFlightSeconds)return;
   // Impact points are snapshotted before any damage, so splash is centred where each target stood
   // at detonation.
   var points=new Vector3[targets.Count]; for(int i=0;i<targets.Count;i++) { points[i]=targets[i].Health.body.corePosition; BehemothFxMessage.Broadcast(BehemothFxKind.StormImpact,owner,points[i],Vector3.zero,2.4f,BehemothConfig.StormBlastRadius.Value,targets[i].Id); } BehemothFxMessage.Broadcast(BehemothFxKind.StormDetonate,owner,owner.corePosition,Vector3.zero,3);
   // Each target takes a direct hit, plus splash on any in-range hurtbox within the blast radius.
   for(int i=0;i<targets.Count;i++) { Apply(targets[i].Health,points[i]); Vector3 center=points[i]; float r=BehemothConfig.StormBlastRadius.Value; foreach(Collider c in Physics.OverlapSphere(center,r,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){ HurtBox box=c.GetComponent<HurtBox>(); if(box&&InRange(box.healthComponent))Apply(box.healthComponent,points[i]); } }
   targets.Clear(); finished=true; Destroy(gameObject);
  }
  void Apply(HealthComponent health,Vector3 point) {
   // The damaged set makes each health component take damage at most once, even when blasts
   // overlap.
   if(!InRange(health)||!damaged.Add(health))return;
   // Damage is the owner's damage times StormCoefficient, e.g. 12 × 2.5 = 30, with a proc
   // coefficient of 1.
   var info=new DamageInfo{attacker=owner.gameObject,inflictor=gameObject,damage=owner.damage*BehemothConfig.StormCoefficient.Value,crit=crit,position=point,procCoefficient=1,damageColorIndex=DamageColorIndex.Default};
   health.TakeDamage(info);
   // On-hit item effects fire only for damage that was not rejected.
   if(!info.rejected&&GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(info,health.gameObject); GlobalEventManager.instance.OnHitAll(info,health.gameObject); }
  }
  /// <summary>
  /// A volley destroyed before detonating cancels the FX of every still-tracked bolt.
  /// </summary>
  void OnDestroy() { if(!finished&&NetworkServer.active)foreach(var target in targets)BehemothFxMessage.Broadcast(BehemothFxKind.StormCancel,owner,Vector3.zero,Vector3.zero,0,0,target.Id); }
 }
}
