/*
 * Runs a dome shield around a CharacterBody: the host decides whether the dome is on, how large it
 * is and who is inside, and clients mirror radius and remaining ultimate time from status
 * messages. Every enabled emitter sits in a static set, so the static queries can pick which dome
 * protects or controls a given body. On the host, FixedUpdate reapplies movement and cooldown
 * penalties every tick and scans bodies every 0.1 s, buffing allies and handing hostiles to enemy
 * control. It also broadcasts a status message each second, which ReceiveStatus turns into client
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Path = System.IO.Path;
using RoR2;
using NormeRix.Behemoth.Runtime010;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothShieldEmitter : MonoBehaviour
    {
        /// <summary>
        /// Filled in OnEnable, emptied in OnDisable and cleared wholesale by ResetAll; the static
        /// queries only ever look at this set.
        /// </summary>
        private static readonly HashSet<BehemothShieldEmitter> active=new HashSet<BehemothShieldEmitter>();
        internal CharacterBody Body;
        private float ultimateUntil;
        /// <summary>
        /// remoteUntil and remoteRadius are client copies written only by ReceiveStatus.
        /// </summary>
        private float nextScan;private float nextHeartbeat;private float lastToggle=-1f;private float remoteUntil;private float remoteRadius;
        private bool normalEnabled;
        private bool remoteKnown;
        internal bool Alive=>Body&&Body.healthComponent&&Body.healthComponent.alive;
        /// <summary>
        /// The host counts down its own deadline and clients count down the broadcast one; with a
        /// deadline of 40 and Time.time 32 this gives 8.
        /// </summary>
        internal float UltimateRemaining=>NetworkServer.active?Mathf.Max(0f,ultimateUntil-Time.time):Mathf.Max(0f,remoteUntil-Time.time);
        /// <summary>
        /// A client that has not yet received a status message assumes the dome matches the
        /// StartShieldOn setting.
        /// </summary>
        internal bool ShieldActive=>Alive&&(NetworkServer.active?normalEnabled||UltimateRemaining>0f:remoteKnown?remoteRadius>0f:BehemothSupportSettings.StartShieldOn.Value);
        /// <summary>
        /// During the ultimate the radius is the larger of the passive and ultimate radii, so
        /// passive 100 and ultimate 200 gives 200.
        /// </summary>
        internal float Radius=>!ShieldActive?0:NetworkServer.active?(UltimateRemaining>0f?Mathf.Max(BehemothSupportSettings.ShieldRadius.Value,BehemothSupportSettings.UltimateRadius.Value):BehemothSupportSettings.ShieldRadius.Value):remoteKnown?remoteRadius:BehemothSupportSettings.ShieldRadius.Value;
        private void OnEnable(){Body=GetComponent<CharacterBody>();normalEnabled=BehemothSupportSettings.StartShieldOn.Value;active.Add(this);}
        private void Start(){if(NetworkServer.active){BehemothSupport.EnsureReceiver(Body);if(!GetComponent<BehemothSideArmor>())gameObject.AddComponent<BehemothSideArmor>();SyncPenalty();}if(SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null)gameObject.AddComponent<BehemothShieldVisual>();}
        internal bool Contains(CharacterBody target) { return ShieldActive && target && BehemothSupportRules.Inside(Body.corePosition.x, Body.corePosition.y, Body.corePosition.z, target.corePosition.x, target.corePosition.y, target.corePosition.z, Radius); }
        /// <summary>
        /// A dome qualifies when it is allied to the target, or when it is the target's own dome
        /// and ProtectGenerator is on; the nearest dome by squared distance wins, and the lower
        /// instance ID breaks exact ties so set order cannot change the result.
        /// </summary>
        internal static BehemothShieldEmitter Protector(CharacterBody t) { BehemothShieldEmitter best=null;float d=float.PositiveInfinity;foreach(var e in active)if(e && (BehemothSupport.Allied(e.Body,t)||(e.Body==t&&BehemothSupportSettings.ProtectGenerator.Value)) && e.Contains(t)){float v=(e.Body.corePosition-t.corePosition).sqrMagnitude;if(!best||v<d||(v==d&&e.GetInstanceID()<best.GetInstanceID())){best=e;d=v;}}return best; }
        /// <summary>
        /// Controls is true as soon as any hostile dome contains the body, with no nearest-dome
        /// choice.
        /// </summary>
        internal static bool Protects(CharacterBody t)=>Protector(t); internal static bool Controls(CharacterBody t) { foreach (var e in active) if (e && BehemothSupport.Hostile(e.Body, t) && e.Contains(t)) return true; return false; }
        /// <summary>
        /// Toggling flips the state that is currently visible, ignoring the stored flag alone, and
        /// clears any running ultimate, so pressing it during an ultimate switches the dome fully
        /// off. Presses closer than 0.25 s apart are ignored, and resetting nextHeartbeat forces a
        /// broadcast on the next FixedUpdate.
        /// </summary>
        internal void ToggleShield(){ if(!NetworkServer.active || !Alive || Time.time-lastToggle<0.25f)return; lastToggle=Time.time;bool was=ShieldActive;ultimateUntil=0;normalEnabled=!was;nextHeartbeat=0;SyncPenalty();if(BehemothSupport.UltimateBuff)BehemothSupport.SetMagnitude(Body,BehemothSupport.UltimateBuff,0); }
        /// <summary>
        /// A repeat activation restarts the deadline from now and does not add to the remaining
        /// time.
        /// </summary>
        internal void ActivateUltimate(){if(!NetworkServer.active || !Alive) return;ultimateUntil=Time.time+BehemothSupportSettings.UltimateDuration.Value;if(BehemothSupport.UltimateBuff)Body.AddTimedBuff(BehemothSupport.UltimateBuff,BehemothSupportSettings.UltimateDuration.Value);BehemothSupport.Pulse(Body);nextHeartbeat=0;SyncPenalty();}
        /// <summary>
        /// Negative inputs are clamped to zero, and the remaining time becomes a local deadline.
        /// </summary>
        internal void ReceiveStatus(float radius,float remaining){remoteKnown=true;remoteRadius=Mathf.Max(0,radius);remoteUntil=Time.time+Mathf.Max(0,remaining);}
        private void SyncPenalty(){BehemothSupport.SetMagnitude(Body,BehemothSupport.SpeedPenaltyBuff,ShieldActive?BehemothSupport.Units(BehemothSupportSettings.ShieldSpeedPenalty.Value):0);BehemothSupport.SetMagnitude(Body,BehemothSupport.CooldownPenaltyBuff,ShieldActive?BehemothSupport.Units(BehemothSupportSettings.ShieldCooldownPenalty.Value):0);}
        /// <summary>
        /// The 0.2 s buffs are renewed every 0.1 s scan, so they lapse shortly after a body leaves.
        /// The loop walks an array copy, so a change to the instance list during the loop cannot
        /// break enumeration.
        /// </summary>
        private void FixedUpdate(){if(!NetworkServer.active||!Body)return;SyncPenalty();if(Time.time>=nextScan){nextScan=Time.time+.1f;if(Alive)BehemothSupport.EnsureReceiver(Body); if(ShieldActive)foreach(var body in CharacterBody.readOnlyInstancesList.ToArray())if(Contains(body)){if(BehemothSupport.Allied(Body,body)){BehemothSupport.EnsureReceiver(body);if(BehemothSupport.ProtectionBuff)body.AddTimedBuff(BehemothSupport.ProtectionBuff,.2f);if(UltimateRemaining>0f&&BehemothSupport.TetherBuff)body.AddTimedBuff(BehemothSupport.TetherBuff,.2f);}else if(BehemothSupportSettings.EnemyControlEnabled.Value&&BehemothSupport.Hostile(Body,body)) BehemothEnemyControl.Touch(body); } BehemothEnemyControl.Prune();}if(Time.time>=nextHeartbeat){nextHeartbeat=Time.time+1f;BehemothFxMessage.Broadcast(BehemothFxKind.ShieldStatus,Body,Body.corePosition,Vector3.zero,UltimateRemaining,Radius,0u,0u,0);}}
        /// <summary>
        /// With both deadlines and the flag cleared, ShieldActive is false, so the host sync sets
        /// both penalties to zero.
        /// </summary>
        private void OnDisable(){active.Remove(this);ultimateUntil=remoteUntil=0;normalEnabled=false;if(NetworkServer.active)SyncPenalty();}
        internal static void ResetAll(){active.Clear();}
    }
}
