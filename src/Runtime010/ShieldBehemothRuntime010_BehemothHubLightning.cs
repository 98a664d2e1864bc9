/*
 * Loads hub crack and vent points and runs the hub lightning attack. Fire attaches a
 * BehemothHubVolley that counts down ChargeSeconds in FixedUpdate and broadcasts a charge effect.
 * When the countdown ends, Discharge picks visible enemies in range and sends BoltCount bolts,
 * each broadcast as a HubLightning effect and applied as damage if the target is still a live
 * enemy. BehemothHubChargeFx supplies the glow curve read by BehemothHubFx, and BehemothHubArc
 * draws one bolt.
 */
using BepInEx.Configuration;
using RoR2;
using R2API.Networking.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using EntityStates.TitanMonster;
namespace NormeRix.Behemoth.Runtime010 {
using V=UnityEngine.Vector3;
internal static class BehemothHubGeometry {
    internal static Vector3[][] Cracks; internal static Vector3[] Vents;
    /// <summary>
    /// The file must hold a matching header and version 1, the SHA-256 of behemoth_model.bin, 1 to
    /// 128 cracks of 2 to 64 points each, then 1 to 8 vents, and nothing after them; any mismatch
    /// throws before the static arrays are complete.
    /// </summary>
    internal static void Load(string root){using(var r=new BinaryReader(File.OpenRead(Path.Combine(root,"behemoth_hub_cracks.bin")))){if(r.ReadUInt32()!=0x58434842||r.ReadInt32()!=1)throw new InvalidDataException("Invalid hub crack schema.");byte[] d=r.ReadBytes(32);using(var s=SHA256.Create()){if(BitConverter.ToString(d)!=BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(Path.Combine(root,"behemoth_model.bin")))))throw new InvalidDataException("Hub cracks do not match model.");}int count=r.ReadInt32();if(count<1||count>128)throw new InvalidDataException("Invalid crack count.");Cracks=new Vector3[count][];for(int c=0;c<count;c++){int n=r.ReadInt32();if(n<2||n>64)throw new InvalidDataException("Invalid crack points.");Cracks[c]=new Vector3[n];for(int i=0;i<n;i++)Cracks[c][i]=Read(r);}int vents=r.ReadInt32();if(vents<1||vents>8)throw new InvalidDataException("Invalid hub vents.");Vents=new Vector3[vents];for(int i=0;i<vents;i++)Vents[i]=Read(r);if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unexpected hub crack data.");}}
    /// <summary>
    /// Any non-finite coordinate rejects the whole file.
    /// </summary>
    static Vector3 Read(BinaryReader r){var v=new V(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(!BehemothSupportRules.Finite(v.x)||!BehemothSupportRules.Finite(v.y)||!BehemothSupportRules.Finite(v.z))throw new InvalidDataException("Invalid hub point.");return v;}
}
/// <summary>
/// Serializable data shapes: a named part with vertex and triangle arrays, and a profile listing
/// pieces with a version and model hash.
/// </summary>
[Serializable] internal sealed class BehemothCollisionPiece {public string part;public V[] vertices;public int[] triangles;} [Serializable] internal sealed class BehemothCollisionProfile {public string version,modelSha256;public BehemothCollisionPiece[] pieces;}
internal static class BehemothHubLightning {
    internal const int BoltCount=15; internal const float ChargeSeconds=.30f;
    /// <summary>
    /// Prefers the rig muzzle, then the body's core position, then the origin when there is no
    /// body.
    /// </summary>
    internal static V Origin(CharacterBody body){var d=body?body.GetComponent<BehemothBodyDriver>():null;return d&&d.Rig&&d.Rig.muzzle?d.Rig.muzzle.position:body?body.corePosition:V.zero;}
    /// <summary>
    /// Runs only on the server for a live body.
    /// </summary>
    internal static void Fire(CharacterBody body){if(!NetworkServer.active||!body||!body.healthComponent||!body.healthComponent.alive)return;body.gameObject.AddComponent<BehemothHubVolley>().Begin(body);BehemothFxMessage.Broadcast(BehemothFxKind.HubCharge,body,Origin(body),V.zero,ChargeSeconds,1,0,0,0);}
    /// <summary>
    /// Excludes the source itself, its own team, the None and Neutral teams, and dead targets.
    /// </summary>
    internal static bool Enemy(CharacterBody source,CharacterBody target){return target&&target!=source&&target.teamComponent&&source.teamComponent&&target.teamComponent.teamIndex!=source.teamComponent.teamIndex&&target.teamComponent.teamIndex!=TeamIndex.None&&target.teamComponent.teamIndex!=TeamIndex.Neutral&&target.healthComponent&&target.healthComponent.alive;}
    /// <summary>
    /// Range is measured from the body's core, but sight lines are cast from the muzzle origin and
    /// stop 0.2 short of the target. Targets are sorted nearest first.
    /// </summary>
    internal static void Discharge(CharacterBody body){float range=BehemothSupportSettings.LightningRange.Value;V origin=Origin(body);var targets=new List<CharacterBody>();var characters=CharacterBody.readOnlyInstancesList.ToArray();for(int i=0;i<characters.Length;i++){var target=characters[i];if(!Enemy(body,target)||(target.corePosition-body.corePosition).sqrMagnitude>range*range)continue;V delta=target.corePosition-origin;RaycastHit blocked;if(!BehemothTeleportPlacement.RaycastExternal(body,new Ray(origin,delta.normalized),Mathf.Max(0f,delta.magnitude-.2f),(int)LayerIndex.world.mask,out blocked))targets.Add(target);}targets.Sort((a,b)=>((a.corePosition-body.corePosition).sqrMagnitude).CompareTo((b.corePosition-body.corePosition).sqrMagnitude));if(targets.Count==0)return;
        // Bolts cycle through targets still alive: with four, the three nearest get four bolts and
        // the fourth gets three. If all have died, bolts still cycle the full list for visuals
        // only.
        for(int i=0;i<BoltCount;i++){var enemies=targets.Where(t=>Enemy(body,t)).ToArray();var target=enemies.Length>0?enemies[i%enemies.Length]:targets[i%targets.Count];if(!target)continue;V end=target.corePosition;uint netId=0;var net=target.GetComponent<NetworkIdentity>();if(net)netId=net.netId.Value;BehemothFxMessage.Broadcast(BehemothFxKind.HubLightning,body,origin,end,.55f,1,0,netId,(byte)i);
        // Hit events fire only when the damage was not rejected.
        if(!Enemy(body,target))continue;DamageInfo damage=new DamageInfo{attacker=body.gameObject,inflictor=body.gameObject,damage=body.damage*BehemothSupportSettings.LightningCoefficient.Value,crit=body.RollCrit(),position=end,procCoefficient=1,damageColorIndex=DamageColorIndex.Default};target.healthComponent.TakeDamage(damage);if(!damage.rejected&&GlobalEventManager.instance){GlobalEventManager.instance.OnHitEnemy(damage,target.gameObject);GlobalEventManager.instance.OnHitAll(damage,target.gameObject);}}
    }
}
public sealed class BehemothHubVolley : MonoBehaviour {
    CharacterBody body;Run run;int scene;float age;bool fired;
    internal void Begin(CharacterBody owner){body=owner;run=Run.instance;scene=SceneManager.GetActiveScene().handle;}
    /// <summary>
    /// The countdown is cancelled if the server stops, the body dies, or the run or scene changes.
    /// The small epsilon lets summed fixed steps that land just under 0.30 still fire.
    /// </summary>
    void FixedUpdate(){if(fired)return;if(!NetworkServer.active||!body||!body.healthComponent||!body.healthComponent.alive||run!=Run.instance||scene!=SceneManager.GetActiveScene().handle){fired=true;Destroy(this);return;}age+=Time.fixedDeltaTime;if(age+.0001f<BehemothHubLightning.ChargeSeconds)return;fired=true;BehemothHubLightning.Discharge(body);Destroy(this);}
}
/// <summary>
/// Glow rises smoothly from 0 to 1 over the duration, then falls back to 0 over 0.20 seconds.
/// </summary>
public sealed class BehemothHubChargeFx : MonoBehaviour { float start,duration;internal void Begin(float seconds){start=Time.time;duration=Mathf.Max(.01f,seconds);}internal float Glow{get{float a=Time.time-start;return a<duration?Mathf.SmoothStep(0,1,a/duration):1-Mathf.SmoothStep(0,1,(a-duration)/.20f);}}}
/// <summary>
/// The bolt follows the live owner muzzle and target core, falling back to the given points once
/// either is destroyed.
/// </summary>
public sealed class BehemothHubArc : MonoBehaviour {internal void Begin(CharacterBody owner,CharacterBody target,V start,V finish,uint seed){gameObject.AddComponent<BehemothRedBolt>().Begin(()=>owner?BehemothHubLightning.Origin(owner):start,()=>target?target.corePosition:finish,BehemothFxPlan.Data.teleportMainBoltWidth*1.5f,.55f,seed,false);}}
}
