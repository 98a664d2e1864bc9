/*
 * Drives the local visuals of a Behemoth core countdown from a BehemothCoreMessage snapshot. Begin
 * builds an alarm, smoke, sparks, arcs and a light, and places a wreck. Update then advances Age
 * and scales every effect by escalation, which goes from 0 to 1 over the first 50 seconds.
 * EnsureWreck runs from both Begin and Update. While the owner's body is alive, it keeps one wreck
 * model posed in shutdown. Once the body is dead, it shuts down the body's own rig and removes the
 * wreck. The object destroys itself 6 seconds after the voice line should have finished.
 */
using System; using System.Collections.Generic; using UnityEngine; using RoR2;
namespace NormeRix.Behemoth.Runtime010 {
 public sealed class BehemothCoreCountdownFx:MonoBehaviour{BehemothCoreMessage snapshot;float height;Transform wreck;BehemothVisualRig wreckRig;BehemothHubFx wreckHub;Material smokeMaterial;ParticleSystem smoke,sparks;BehemothAudioVoice alarm;LineRenderer[]arcs;Light coreLight;internal float Age{get;private set;}
  /// <summary>
  /// Height is the scale times a fixed factor, and the effects sit at 65% of that height above the
  /// message position. The alarm only starts when the countdown is joined before 50 seconds.
  /// </summary>
  internal void Begin(BehemothCoreMessage message){snapshot=message;Age=message.Age;height=message.Scale*34.428566f;transform.position=message.Position+Vector3.up*height*.65f;if(Age<50f)alarm=BehemothAudio.Play("CoreAlarm",transform.position,true,transform,1f,true,1f,0f);
   // Engine effects are isolated in try/catch so a failure there leaves smoke, arcs, light and
   // wreck still running.
   try {var engine=new GameObject("Rear engine core meltdown");engine.transform.SetParent(transform,false);var fx=engine.AddComponent<BehemothCoreEngineFx>();fx.Begin(message,this);} catch (Exception exception){BehemothPlugin.Log.LogError("Rear engine core effects failed; countdown continues: "+exception);}
   BehemothFx.Prepare();BehemothFxSprites.Ensure();
   smokeMaterial=BehemothFxMaterials.Create("Unstable core smoke",BehemothFxSprites.Cloud.mainTexture,3040,false);
   smoke=BehemothCoreParticles.Smoke(transform,smokeMaterial,height*.4f);var main=smoke.main;main.startColor=new Color(.7f,.01f,.035f,.65f);main.startLifetime=new ParticleSystem.MinMaxCurve(6,9);var emission=smoke.emission;emission.rateOverTime=60;
   // Sparks reuse the smoke system but emit nothing on their own. Update fills them with manual
   // bursts, and each particle shrinks linearly to zero over its lifetime.
   sparks=BehemothCoreParticles.Smoke(transform,BehemothFxSprites.Core,.3f);var sparkEmission=sparks.emission;sparkEmission.rateOverTime=0;var sparkMain=sparks.main;sparkMain.maxParticles=384;var size=sparks.sizeOverLifetime;size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,1,1,0));
   // Nine arcs with 13 points each. Update rewrites every point each frame.
   arcs=new LineRenderer[9];for(int i=0;i<arcs.Length;i++){arcs[i]=BehemothFx.Line(transform,.15f,new Color(3,.015f,.04f,.85f),new Color(2,.01f,.03f));arcs[i].positionCount=13;}coreLight=gameObject.AddComponent<Light>();coreLight.type=LightType.Point;coreLight.shadows=LightShadows.None;coreLight.color=new Color(1,.05f,.15f);coreLight.range=height*5;
   EnsureWreck();}
  /// <summary>
  /// Age never moves backward, so a late or stale sync cannot rewind the countdown. Reaching 50
  /// here also releases the alarm.
  /// </summary>
  internal void Synchronize(float age){Age=Mathf.Max(Age,age);if(Age>=50f&&alarm){alarm.Release();alarm=null;}}
  void EnsureWreck(){
   var body=BehemothCoreFx.Body(snapshot.Owner);
   if(body&&body.healthComponent&&!body.healthComponent.alive){var driver=body.GetComponent<BehemothBodyDriver>();if(driver&&driver.Rig)driver.Rig.SetShutdown(snapshot.TurretYaw,snapshot.HubSpeed,Age,8f);}
   // A dead body makes any wreck copy redundant. The wreck is deactivated before Destroy so it
   // disappears this frame rather than at the end of it.
   if(body&&body.healthComponent&&!body.healthComponent.alive){if(wreck){wreck.gameObject.SetActive(false);Destroy(wreck.gameObject);wreck=null;}return;}
   if(wreck){
    if(wreckRig)wreckRig.SetShutdown(snapshot.TurretYaw,snapshot.HubSpeed,Age,8f);
    if(wreckHub)wreckHub.WreckAge(Age);
    return;}
   var root=Instantiate(BehemothAssets.Model);root.name="Behemoth abandoned meltdown wreck";wreck=root.transform;wreck.SetParent(transform,true);var rotation=Quaternion.Euler(snapshot.HullAngles);
   // The wreck sinks further when the hull is tilted. upright is floored at 0.55, and drop =
   // min(17.18·scale, 0.25·height)·(1/upright−1). At scale 1 the cap is 8.61. Upright gives a drop
   // of 0, while the 0.55 floor gives 8.61·0.818 ≈ 7.0 below the base offset of half the height.
   float upright=Mathf.Max(.55f,(rotation*Vector3.up).y);float drop=Mathf.Min(85.89091f*snapshot.Scale*.2f,height*.25f)*(1/upright-1);wreck.SetPositionAndRotation(snapshot.Position-Vector3.up*(height*.5f+drop),rotation);wreck.localScale=Vector3.one*snapshot.Scale;var turret=BehemothVisualRig.Find(wreck,"TurretYaw");if(turret)turret.localRotation=Quaternion.Euler(0,snapshot.TurretYaw,0);var gun=BehemothVisualRig.Find(wreck,"GunPitch");if(gun)gun.localRotation=Quaternion.Euler(snapshot.GunPitch,0,0);root.SetActive(true);wreckRig=root.AddComponent<BehemothVisualRig>();wreckRig.Bind();wreckRig.SetShutdown(snapshot.TurretYaw,snapshot.HubSpeed,Age,8f);wreckHub=root.AddComponent<BehemothHubFx>();wreckHub.BeginWreck(wreckRig,Age);}
  /// <summary>
  /// Flicker frequency rises from 4 to 16 rad/s as escalation grows. Spark count is at least 1 per
  /// frame: at 60 fps it rounds (10+60e)/60 to 0 or 1, so the floor dominates. Seeds change every
  /// 0.01 s of Age, and arc turbulence reseeds every 1/14 s. sin(πt) zeroes the turbulence at both
  /// arc ends, so arcs stay pinned to the core and the target.
  /// </summary>
  void Update(){Age+=Time.deltaTime;EnsureWreck();if(Age>=50f){if(alarm){alarm.Release();alarm=null;}snapshot.Age=Age;BehemothCoreFx.PlayVoice(snapshot);}float escalation=Mathf.Clamp01(Age/50f);float flicker=.5f+.5f*Mathf.Sin(Age*(4+escalation*12));if(coreLight)coreLight.intensity=1+escalation*8*flicker;if(smoke){var emission=smoke.emission;emission.rateOverTime=40+escalation*70;}if(sparks&&Time.deltaTime>0){int count=Mathf.Max(1,Mathf.RoundToInt((10+escalation*60)*Time.deltaTime));BehemothCoreParticles.Burst(sparks,count,transform.position,height*.025f,height*(.4f+escalation),new Color(3,.02f,.045f,1),.4f+escalation*.5f,snapshot.Core+(uint)(Age*100));}if(arcs!=null)for(int i=0;i<arcs.Length;i++){var direction=BehemothCoreParticles.Direction(snapshot.Core,i);direction.y=Mathf.Abs(direction.y)*.5f;var target=transform.position+direction*height*(.5f+escalation);for(int j=0;j<13;j++){float time=j/12f;var envelope=Mathf.Sin(time*Mathf.PI);var turbulence=BehemothCoreParticles.Direction(snapshot.Core+(uint)(Age*14),i*13+j)*height*.1f*envelope;arcs[i].SetPosition(j,Vector3.Lerp(transform.position,target,time)+turbulence);}arcs[i].startWidth=arcs[i].endWidth=.08f+escalation*.32f;arcs[i].startColor=new Color(2+escalation*3,.015f,.045f,.4f+escalation*.6f);}if(Age>50f+BehemothCorePlan.Data.voiceSeconds+6f)Destroy(gameObject);}
  /// <summary>
  /// The smoke material was created here, so it is destroyed here. The alarm is released in case
  /// the object dies before 50 seconds.
  /// </summary>
  void OnDestroy(){if(alarm)alarm.Release();if(smokeMaterial)Destroy(smokeMaterial);}
}
}
