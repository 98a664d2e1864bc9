/*
 * Coordinates piloting each frame during a run. It resets every controller and the static seat
 * ledger whenever the run or the cast scope changes. On the server it locks piloting once, when
 * the teleporter is charged or the stage completes, and sends every controller back. Every quarter
 * second of unscaled time it attaches missing components: a controller and sight to player bodies,
 * a builder to citizen bodies, and a seat to boardable ally units. Static helpers map between
 * bodies and net ids, check liveness, find a free exit spot beside a tank, and destroy a home body
 * with its master.
 */
using System;using System.Collections;using System.Linq;using RoR2;using UnityEngine;using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010{
public sealed class BehemothPilotingManager:MonoBehaviour{
 internal static readonly BehemothPilotLedger Seats=new BehemothPilotLedger();
 /// <summary>
 /// Locked is static and stays set until Clear runs. The at field holds the unscaled time of the
 /// next component scan.
 /// </summary>
 internal static bool Locked;BehemothCastScope scope;bool scoped;Run run;float at;
 /// <summary>
 /// Leaving a run clears state only once, guarded by scoped. A different Run instance or a scope
 /// mismatch clears state and adopts the new scope.
 /// </summary>
 void Update(){if(!Run.instance){if(scoped)Clear();return;}BehemothCastScope now=BehemothCastScope.Current;if(!scoped||run!=Run.instance||!scope.Matches(now)){Clear();scoped=true;scope=now;run=Run.instance;}
  // isCharged is read through BehemothApi.Get; any result other than a true bool counts as not
  // charged.
  TeleporterInteraction tp=TeleporterInteraction.instance;bool complete=tp&&BehemothApi.Get(tp,"isCharged") is bool value&&value;
  // Locked is set before the loop so the return runs once per stage. The loop walks a copy of the
  // instance list, so changes to the live list during the calls do not disturb it.
  if(NetworkServer.active&&!Locked&&(complete||Stage.instance&&Stage.instance.completed)){Locked=true;CharacterBody[] bodies=CharacterBody.readOnlyInstancesList.ToArray();foreach(CharacterBody b in bodies){BehemothPilotController c=b?b.GetComponent<BehemothPilotController>():null;if(c)c.ReturnForStage();}}
  // Unscaled time keeps the 0.25 second scan going even when the time scale is changed.
  if(Time.unscaledTime<at)return;at=Time.unscaledTime+.25f;CharacterBody[] all=CharacterBody.readOnlyInstancesList.ToArray();foreach(CharacterBody b in all){if(!b)continue;
   if(b.isPlayerControlled&&!b.GetComponent<BehemothPilotController>())b.gameObject.AddComponent<BehemothPilotController>();
   if(b.isPlayerControlled&&!b.GetComponent<BehemothArtillerySight>())b.gameObject.AddComponent<BehemothArtillerySight>();
   if(b.GetComponent<BehemothCitizenBody>()&&!b.GetComponent<BehemothCitizenBuilder>())b.gameObject.AddComponent<BehemothCitizenBuilder>();
   BehemothAllyUnit unit=b.GetComponent<BehemothAllyUnit>();if(unit&&BehemothPilotingRules.Boardable(unit.Kind)&&!b.GetComponent<BehemothPilotSeat>())b.gameObject.AddComponent<BehemothPilotSeat>();}}
 /// <summary>
 /// Clear also resets Locked and scoped, so the next Update adopts the scope again and can lock
 /// again.
 /// </summary>
 void Clear(){CharacterBody[] all=CharacterBody.readOnlyInstancesList.ToArray();foreach(CharacterBody b in all){BehemothPilotController c=b?b.GetComponent<BehemothPilotController>():null;if(c)c.ResetForStage();}Seats.Clear();Locked=false;scoped=false;run=null;} void OnDisable(){Clear();}
 /// <summary>
 /// An id of 0 means no body or no network identity, and Find treats 0 as no body.
 /// </summary>
 internal static uint Id(CharacterBody b){NetworkIdentity i=b?b.GetComponent<NetworkIdentity>():null;return i?i.netId.Value:0;}
 internal static CharacterBody Find(uint id){if(id==0)return null;GameObject g=NetworkServer.active?NetworkServer.FindLocalObject(new NetworkInstanceId(id)):ClientScene.FindLocalObject(new NetworkInstanceId(id));return g?g.GetComponent<CharacterBody>():null;}
 internal static bool Alive(CharacterBody b){return b&&b.healthComponent&&b.healthComponent.alive;}
 internal static bool ExitPoint(CharacterBody tank,out Vector3 point){return ExitPoint(tank,null,out point);}
 /// <summary>
 /// Probes 4 rings on each side at three rows along the length (centre, then minus and plus 15%),
 /// 24 probes in all. The offset is at least 25 or half width plus 4, and each ring adds 4, so a
 /// half width of 5 gives 25, 29, 33 and 37. Hits are sorted by height closeness to the tank's
 /// feet, then filtered for walkable slope, height window and a clear 0.5 radius capsule. The
 /// rider's foot offset is added so their feet land on the ground.
 /// </summary>
 internal static bool ExitPoint(CharacterBody tank,CharacterBody rider,out Vector3 point){point=Vector3.zero;if(!tank)return false;BehemothAllyUnit ally=tank.GetComponent<BehemothAllyUnit>();ModelLocator model=tank.GetComponent<ModelLocator>();Transform visual=model&&model.modelBaseTransform?model.modelBaseTransform:tank.transform;if(ally&&model&&model.modelTransform){Transform prepared=BehemothVisualRig.Find(model.modelTransform,"AllyVehicleModel");if(prepared)visual=prepared;}Vector3 right=Vector3.ProjectOnPlane(visual.right,Vector3.up).normalized,forward=Vector3.ProjectOnPlane(visual.forward,Vector3.up).normalized;if(right.sqrMagnitude<.5f)right=Vector3.right;if(forward.sqrMagnitude<.5f)forward=Vector3.forward;float width=ally?BehemothAllyAssets.Data[ally.Kind].width*.5f:BehemothConfig.Width*.5f,length=ally?BehemothAllyAssets.Data[ally.Kind].length:BehemothConfig.Length;Vector3 origin=tank.footPosition;float offset=Mathf.Max(25f,width+4f);for(int ring=0;ring<4;ring++)foreach(int side in new[]{1,-1})foreach(float row in new[]{0f,-.15f,.15f}){Vector3 start=origin+right*(side*(offset+ring*4))+forward*(row*length)+Vector3.up*4f;RaycastHit[] hits=Physics.RaycastAll(start,Vector3.down,12f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);Array.Sort(hits,(x,y)=>Mathf.Abs(x.point.y-origin.y).CompareTo(Mathf.Abs(y.point.y-origin.y)));foreach(RaycastHit hit in hits){if(!hit.collider||hit.normal.y<.65f||BehemothTeleportPlacement.OwnCollider(hit.collider,tank)||hit.collider.GetComponentInParent<CharacterBody>()||hit.point.y>origin.y+3f||hit.point.y<origin.y-8f)continue;Vector3 a=hit.point+Vector3.up*.6f,b=hit.point+Vector3.up*1.6f;if(!Physics.CheckCapsule(a,b,.5f,LayerIndex.world.mask|LayerIndex.collideWithCharacterHullOnly.mask,QueryTriggerInteraction.Ignore)){point=hit.point+Vector3.up*.1f+(rider?rider.transform.position-rider.footPosition:Vector3.zero);return true;}}}return false;}
 /// <summary>
 /// This does nothing off the server. The core monitor is disabled before the body and then its
 /// master are destroyed.
 /// </summary>
 internal static void DestroyHome(CharacterBody b){if(!NetworkServer.active||!b)return;CharacterMaster m=b.master;BehemothCoreMonitor monitor=b.GetComponent<BehemothCoreMonitor>();if(monitor)monitor.enabled=false;NetworkServer.Destroy(b.gameObject);if(m)NetworkServer.Destroy(m.gameObject);} }
}
