/*
 * Runs a server-side AI for the Megaron ally that charges its three spikes when an enemy is within
 * 200 m and then launches a storm, or teleports next to its combat target when it drifts out of
 * range. The storm object picks its targets once and tracks them for 0.65 s. It then damages each
 * target, and anything within 12 m of an impact, once. Both the AI and the storm send fx messages,
 * and the static receiver turns those on every peer into charge glows, tracking bolts, impacts and
 * audio, keyed by owner net id and bolt id.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using RoR2; using HealthComponent = RoR2.HealthComponent;
using Object = UnityEngine.Object;
namespace NormeRix.Behemoth.Runtime010 {
// Ally-specific Megaron AI on the server: three-spike charge, 200 m storm, then a
// teleport near the target when it is beyond 350 m or closer than 20 m.
public sealed class BehemothAIMegaron : MonoBehaviour {
 CharacterBody body; BehemothAllyUnit unit;
 /// <summary>
 /// stormAt gates the next charge (18 s after a storm, 1 s after an aborted charge), teleportAt is
 /// the 12 s teleport cooldown and tryTeleportAt throttles failed placement searches to one per
 /// second.
 /// </summary>
 float stormAt,chargeUntil,teleportAt,tryTeleportAt; bool charging;
 void Start(){ body=GetComponent<CharacterBody>(); unit=GetComponent<BehemothAllyUnit>(); teleportAt=Time.time+12f; }
 /// <summary>
 /// Always returns three slots, one per spike transform by name; a slot is null when the owner, its
 /// model or that spike is missing, so callers must check each entry.
 /// </summary>
 internal static Transform[] Tips(CharacterBody owner){ var model=owner?owner.GetComponent<ModelLocator>():null; Transform[] tips=new Transform[3]; for(int i=0;i<3;i++)tips[i]=model?BehemothVisualRig.Find(model.modelTransform,"AllyMegaronSpike"+i):null; return tips; }
 /// <summary>
 /// Starts best at range squared so only hostiles strictly inside range qualify, e.g. 200 m gives
 /// 40000; returns null when none do.
 /// </summary>
 CharacterBody NearbyEnemy(float range){ CharacterBody nearest=null; float best=range*range; foreach(var candidate in CharacterBody.readOnlyInstancesList){ if(!BehemothAllyTargeting.Hostile(body,candidate))continue; float d=(candidate.corePosition-body.corePosition).sqrMagnitude; if(d<best){best=d;nearest=candidate;}} return nearest; }
 void FixedUpdate(){
  if(!NetworkServer.active||!Run.instance||!body||!unit||unit.Kind!=BehemothAllyKind.Megaron||!body.healthComponent||!body.healthComponent.alive)return;
  // A driven seat hands control to the pilot, so any visible charge is cancelled and the AI does
  // nothing else this tick.
  var seat=GetComponent<BehemothPilotSeat>(); if(seat&&seat.Driven){StopCharge();return;}
  var enemy=NearbyEnemy(200f);
  // A charge that runs its full 2 s ends without StopCharge, because Launch broadcasts the stop
  // message itself before firing.
  if(charging){ if(!enemy){StopCharge();stormAt=Time.time+1f;return;} if(Time.time>=chargeUntil){charging=false;stormAt=Time.time+18f;BehemothAIMegaronStorm.Launch(body);} return; }
  if(enemy&&Time.time>=stormAt){charging=true;chargeUntil=Time.time+2.0f;BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronCharge,body,body.corePosition,Vector3.zero,2f,0,0,0,0);return;}
  var target=unit.CombatTarget;
  // Teleporting needs a hostile combat target, the 12 s cooldown to have passed and the 1 s retry
  // throttle to have expired.
  if(!BehemothAllyTargeting.Hostile(body,target)||Time.time<teleportAt||Time.time<tryTeleportAt)return;
  // Only targets farther than 350 m or nearer than 20 m trigger a jump; anything between keeps the
  // current position.
  float d=(target.corePosition-body.corePosition).magnitude; if(d<=350f&&d>=20f)return;
  tryTeleportAt=Time.time+1f;
  // Tries 12 spots 30 degrees apart on a 90 m ring around the target's feet, e.g. i=3 gives angle
  // pi/2 and offset (0,0,90). A spot is skipped when it is over 500 m from the Megaron or has no
  // valid placement. The first valid spot wins and restarts the cooldown.
  for(int i=0;i<12;i++){ float angle=i*(float)Math.PI/6f; var candidate=target.footPosition+new Vector3(Mathf.Cos(angle)*90f,0,Mathf.Sin(angle)*90f); if((candidate-body.corePosition).sqrMagnitude>500f*500f)continue; if(!BehemothDeploymentPlacement.Find(body,BehemothAllyKind.Megaron,candidate,out var point,false))continue; var origin=transform.position; BehemothApi.Teleport(body,point); teleportAt=Time.time+12f; BehemothFxMessage.Broadcast(BehemothFxKind.Teleport,body,origin,point,.5f,BehemothAllyAssets.Data[BehemothAllyKind.Megaron].width*.5f,0,0,0);return;
  }
 }
 /// <summary>
 /// The stop message goes out only if a charge was actually showing, so repeated calls while idle
 /// send nothing.
 /// </summary>
 void StopCharge(){ if(charging&&NetworkServer.active) BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronStop,body,Vector3.zero,Vector3.zero,0,0,0,0,0); charging=false; }
 void OnDisable()=>StopCharge();
}
static class BehemothAIMegaronFx {
 static UnityEngine.Mesh section;
 /// <summary>
 /// Resolves a network id to a body through the server's object table when hosting and the client
 /// scene otherwise; returns null if the object is gone.
 /// </summary>
 static CharacterBody Find(uint id){var netId=new NetworkInstanceId(id);var owner=NetworkServer.active?NetworkServer.FindLocalObject(netId):ClientScene.FindLocalObject(netId);return owner?owner.GetComponent<CharacterBody>():null;}
 /// <summary>
 /// Builds the shell mesh from the Megaron's section profile on first use and caches it until Clear
 /// destroys it.
 /// </summary>
 internal static Mesh Section{get{if(section)return section;var model=BehemothAllyAssets.Data[BehemothAllyKind.Megaron];section=BehemothAIMegaronGeometry.Build(model.shellSection,model.shellLength);return section;}}
 internal static void Receive(BehemothFxMessage m){
  BehemothFx.Prepare(); var body=Find(m.Owner);
  // At most one charge visual exists per owner: any old one is destroyed first. A new one appears
  // only when all three spike tips are found.
  if(m.Kind==BehemothFxKind.AllyMegaronCharge){ if(charges.TryGetValue(m.Owner,out var old)&&old)UnityEngine.Object.Destroy(old.gameObject); charges.Remove(m.Owner); if(body){var tips=BehemothAIMegaron.Tips(body);if(tips[0]&&tips[1]&&tips[2]){var vfx=BehemothFx.New("AI Megaron three spike charge").AddComponent<BehemothStormVisual>();vfx.Begin(tips,m.Life,BehemothFx.Glow,BehemothFxSprites.Cloud);charges[m.Owner]=vfx;}} return; }
  if(m.Kind==BehemothFxKind.AllyMegaronStop||m.Kind==BehemothFxKind.AllyMegaronDetonate){ if(charges.TryGetValue(m.Owner,out var visual)&&visual)UnityEngine.Object.Destroy(visual.gameObject); charges.Remove(m.Owner); if(m.Kind==BehemothFxKind.AllyMegaronDetonate)BehemothAudio.Play(BehemothConfig.ClearAntiAir.Value?"AntiAirDry":"AntiAirEcho",m.Position,false,null,1,true,1,0);return;}
  if(m.Kind==BehemothFxKind.AllyMegaronDischarge){BehemothFx.New("AI Megaron storm discharge").AddComponent<BehemothLightningTeleportFx>().Begin(m.Position,m.Size,m.Id);return;}
  // A reused bolt id cancels the earlier bolt. The bolt starts at the tip named by the emitter
  // index, capped at 2. It steers toward the target's live position and keeps the last known
  // point, initially the launch end, once the target disappears.
  if(m.Kind==BehemothFxKind.AllyMegaronLaunch){if(bolts.TryGetValue(m.Id,out var previous)&&previous)previous.Cancel();var bolt=BehemothFx.New("AI Megaron original tracking lightning").AddComponent<BehemothStormBolt>();bolt.BeginFlight(m.Position,m.End,m.Id,m.Size,BehemothFx.Glow,BehemothFxSprites.Cloud,m.Life,4f,1.1f,4,30f,BehemothFxPlan.Data.teleportIntensityPulses,BehemothFxSprites.Halo);var tip=body?BehemothAIMegaron.Tips(body)[Mathf.Min(2,(int)m.Emitter)]:null;var target=Find(m.Target);Vector3 last=m.End;bolt.Follow(()=>tip?tip.position:m.Position,()=>{if(target)last=target.corePosition;return last;});bolts[m.Id]=bolt;return;}
  if(m.Kind==BehemothFxKind.AllyMegaronImpact||m.Kind==BehemothFxKind.AllyMegaronCancel){if(bolts.TryGetValue(m.Id,out var active)&&active)active.Cancel();bolts.Remove(m.Id);if(m.Kind==BehemothFxKind.AllyMegaronImpact)BehemothFx.New("AI Megaron tracking impact").AddComponent<BehemothStormImpact>().Begin(m.Position,m.Size,BehemothFxSprites.Cloud);}
 }
 /// <summary>
 /// Destroys every live charge visual, cancels every bolt and releases the cached section mesh, so
 /// the next Section access rebuilds it.
 /// </summary>
 internal static void Clear(){foreach(var visual in charges.Values)if(visual)UnityEngine.Object.Destroy(visual.gameObject);foreach(var bolt in bolts.Values)if(bolt)bolt.Cancel();charges.Clear();bolts.Clear();if(section)UnityEngine.Object.Destroy(section);section=null;}
 static readonly System.Collections.Generic.Dictionary<uint,BehemothStormVisual> charges=new System.Collections.Generic.Dictionary<uint,BehemothStormVisual>();
 static readonly System.Collections.Generic.Dictionary<uint,BehemothStormBolt> bolts=new System.Collections.Generic.Dictionary<uint,BehemothStormBolt>();
}
// Server storm: enemies within 200 m are tracked by bolts and hit once when the
// bolts land, together with enemies within 12 m of each impact.
public sealed class BehemothAIMegaronStorm : MonoBehaviour {
 readonly System.Collections.Generic.List<Target> targets=new System.Collections.Generic.List<Target>();
 readonly System.Collections.Generic.HashSet<HealthComponent> damaged=new System.Collections.Generic.HashSet<HealthComponent>();
 CharacterBody owner; float age;bool crit,finished;
 /// <summary>
 /// Crit is rolled once, so every hit from this storm shares the result.
 /// </summary>
 internal static void Launch(CharacterBody body){if(!NetworkServer.active||!body)return;var host=new GameObject("Megaron server tracking storm").AddComponent<BehemothAIMegaronStorm>();host.owner=body;host.crit=body.RollCrit();var seen=new System.Collections.Generic.HashSet<HealthComponent>();var tips=BehemothAIMegaron.Tips(body);BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronStop,body,body.corePosition,Vector3.zero,0,0,0,0,0);
   // Emitters rotate through the three spikes by target count (0,1,2,0...), and the seen set stops
   // a body from being targeted twice. The broadcast's 0.65 s life and 12 m size match the
   // server's flight time and splash radius, and its returned id names the bolt in later impact or
   // cancel messages.
   foreach(var enemy in CharacterBody.readOnlyInstancesList){if(!enemy)continue;if(!host.InRange(enemy.healthComponent)||!seen.Add(enemy.healthComponent))continue;byte emitter=(byte)(host.targets.Count%3);var identity=enemy.GetComponent<NetworkIdentity>();var start=tips!=null&&tips[emitter]?tips[emitter].position:body.corePosition+Vector3.up*6f;uint id=BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronLaunch,body,start,enemy.corePosition,0.65f,12,0,identity?identity.netId.Value:0,emitter);host.targets.Add(new Target{Health=enemy.healthComponent,Id=id,Emitter=emitter});}
  BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronDischarge,body,body.transform.position,Vector3.zero,BehemothFxPlan.LightningLife,BehemothAllyAssets.Data[BehemothAllyKind.Megaron].width*.5f,0,0,0);
   // With nothing in range the storm detonates at once and removes itself; finished is set so
   // OnDestroy sends no cancels.
   if(host.targets.Count==0){BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronDetonate,body,body.corePosition,Vector3.zero,3,0,0,0,0);host.finished=true;Object.Destroy(host.gameObject);}}
 /// <summary>
 /// Rejects dead or missing bodies, the owner itself, teamless, neutral and same-team bodies, then
 /// requires a body core within 200 m of the owner's current core.
 /// </summary>
 bool InRange(HealthComponent health){if(!owner||!owner.healthComponent.alive||!health||!health.alive||!health.body||health.body==owner||!owner.teamComponent||!health.body.teamComponent)return false;var team=health.body.teamComponent.teamIndex;if(team==TeamIndex.None||team==TeamIndex.Neutral||team==owner.teamComponent.teamIndex)return false;var d=health.body.corePosition-owner.corePosition;return BehemothRules.InSphere(d.x,d.y,d.z,200f);}
 /// <summary>
 /// Targets are rechecked every tick and leaving range cancels their bolt, so a target that moves
 /// away or dies escapes the hit.
 /// </summary>
 void FixedUpdate(){if(!NetworkServer.active||!Run.instance||!owner||!owner.healthComponent||!owner.healthComponent.alive){Destroy(gameObject);return;}age+=Time.fixedDeltaTime;for(int i=targets.Count-1;i>=0;i--){var t=targets[i];if(!InRange(t.Health)){BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronCancel,owner,Vector3.zero,Vector3.zero,0,0,t.Id,0,0);targets.RemoveAt(i);}}if(targets.Count==0){finished=true;Destroy(gameObject);return;}if(age<0.65f)return;
   // Impact points are taken from where each target's body is at 0.65 s.
   var points=new Vector3[targets.Count];for(int i=0;i<targets.Count;i++){points[i]=targets[i].Health.body.corePosition;BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronImpact,owner,points[i],Vector3.zero,2.4f,12,targets[i].Id,0,0);}
   BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronDetonate,owner,owner.corePosition,Vector3.zero,3,0,0,0,0);
   // The damaged set in Apply means a target inside another's 12 m splash is still hit only once.
   for(int i=0;i<targets.Count;i++){Apply(targets[i].Health,points[i]);foreach(var collider in Physics.OverlapSphere(points[i],12,RoR2.LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var hurt=collider.GetComponent<RoR2.HurtBox>();if(hurt&&InRange(hurt.healthComponent))Apply(hurt.healthComponent,points[i]);}}
   targets.Clear();finished=true;Destroy(gameObject);
 }
 /// <summary>
 /// Deals one hit of the owner's base damage with proc coefficient 1. On-hit and on-all events run
 /// only if the hit was not rejected.
 /// </summary>
 void Apply(HealthComponent health,Vector3 point){if(!InRange(health)||!damaged.Add(health))return;var info=new RoR2.DamageInfo{attacker=owner.gameObject,inflictor=gameObject,damage=owner.damage*1f,crit=crit,position=point,procCoefficient=1f,damageColorIndex=RoR2.DamageColorIndex.Default};health.TakeDamage(info);if(!info.rejected&&RoR2.GlobalEventManager.instance){RoR2.GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);RoR2.GlobalEventManager.instance.OnHitAll(info,health.gameObject);}}
 /// <summary>
 /// Cancels remaining bolts on clients when the storm ends early, for example when its owner dies,
 /// so none linger.
 /// </summary>
 void OnDestroy(){if(!finished&&NetworkServer.active)foreach(var target in targets)BehemothFxMessage.Broadcast(BehemothFxKind.AllyMegaronCancel,owner,Vector3.zero,Vector3.zero,0,0,target.Id,0,0);}
 sealed class Target{internal HealthComponent Health;internal uint Id;internal byte Emitter;}
}
}
