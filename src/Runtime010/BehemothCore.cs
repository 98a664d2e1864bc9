/*
 * Watches a Behemoth's health on the server and turns it into warning tiers and pylon-crash
 * alerts, which go out as sequenced network messages that each machine checks, de-duplicates and
 * hands to the visual and audio layer. Fixed rules set the warning thresholds, the blast damage,
 * the blast sphere and a countdown clock that raises the voice, blast and completion events once
 * each. A JSON plan is loaded and rejected unless its values match those rule constants.
 * BehemothCoreWarningFx draws smoke, arcs, sparks and an alarm from repeated messages and removes
 * itself once they stop arriving. Helpers also subscribe to the game's character-death event by
 * reflection and carry riders on a moving deck.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using Object=UnityEngine.Object;

namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothCoreMessage : INetMessage, ISerializableObject {
  /// <summary>
  /// Owner holds the sender's network id value, or 0 when the body has no NetworkIdentity; Sequence
  /// is set by Broadcast and 0 is never accepted.
  /// </summary>
  internal BehemothCoreKind Kind;internal uint Sequence,Core,Owner;internal byte Warning;
  internal string Scene;internal Vector3 Position;internal Vector3 HullAngles;
  internal float Scale,Age,TurretYaw,GunPitch,HubSpeed;
  /// <summary>
  /// Shared by every message on this machine: received de-duplicates sequences, errors lets each
  /// failure kind log once, and nextSequence is not cleared by Reset.
  /// </summary>
  static readonly HashSet<uint> received=new HashSet<uint>();static readonly HashSet<string> errors=new HashSet<string>();static uint nextSequence;
  /// <summary>
  /// Field order here must match Deserialize exactly; a null Scene is sent as an empty string.
  /// </summary>
  public void Serialize(NetworkWriter w){w.Write((byte)Kind);w.Write(Scene??"");w.Write(Sequence);w.Write(Core);w.Write(Owner);w.Write(Warning);w.Write(Position);w.Write(HullAngles);w.Write(Scale);w.Write(Age);w.Write(TurretYaw);w.Write(GunPitch);w.Write(HubSpeed);}
  public void Deserialize(NetworkReader r){Kind=(BehemothCoreKind)r.ReadByte();Scene=r.ReadString();Sequence=r.ReadUInt32();Core=r.ReadUInt32();Owner=r.ReadUInt32();Warning=r.ReadByte();Position=r.ReadVector3();HullAngles=r.ReadVector3();Scale=r.ReadSingle();Age=r.ReadSingle();TurretYaw=r.ReadSingle();GunPitch=r.ReadSingle();HubSpeed=r.ReadSingle();}
  public void OnReceived(){
    // Drops messages for another scene and any out-of-range kind, tier, scale, speed or non-finite
    // vector, so nothing below has to guard against NaN or infinity.
    if(Scene!=UnityEngine.SceneManagement.SceneManager.GetActiveScene().name||(byte)Kind>5||Sequence==0||Warning>3||!Finite(Scale)||Scale<=0||Scale>8||!Finite(Age)||Age<0||!Finite(HubSpeed)||HubSpeed<0||HubSpeed>100||!Finite(Position.x)||!Finite(Position.y)||!Finite(Position.z)||!Finite(HullAngles.x)||!Finite(HullAngles.y)||!Finite(HullAngles.z))return;
    // The headless check comes before Add, so a machine without graphics never records sequences;
    // Add returning false drops a second delivery of the same sequence, including the host's own
    // copy.
    if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null||!received.Add(Sequence))return;
    // Caps memory: past 16384 entries the set restarts holding only the current sequence.
    if(received.Count>16384){received.Clear();received.Add(Sequence);}
    // Visual failures are caught so they never stop the server logic; the key is kind plus
    // exception type, so each pairing is logged once.
    try{BehemothCoreFx.Receive(this);}catch(Exception e){if(errors.Add(Kind.ToString()+"/"+e.GetType().FullName))BehemothPlugin.Log.LogError("Behemoth core visuals/audio failed; server countdown continues: "+e);}
  }
  internal static void Broadcast(BehemothCoreMessage message){
    if(!NetworkServer.active)return;
    if(message.Scene==null)message.Scene=UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
    // Pre-increment makes the first sequence 1, which keeps clear of the 0 that OnReceived
    // rejects.
    message.Sequence=++nextSequence;
    // The server applies the message locally before sending, so a host sees the effects even when
    // sending to clients fails.
    message.OnReceived();
    try{((INetMessage)message).Send(R2API.Networking.NetworkDestination.Clients);}
    catch(Exception e){if(errors.Add("send/"+e.GetType().FullName))BehemothPlugin.Log.LogError("Behemoth core transport failed; server countdown continues: "+e);}
  }
  static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
  internal static void Reset(){received.Clear();errors.Clear();}
}

/// <summary>One latched defeated-pylon alarm for each living Behemoth.</summary>
public sealed class BehemothCoreMonitor : MonoBehaviour {
  CharacterBody body;BehemothCoreWarning warning;float heartbeat;
  readonly BehemothPylonLatch pylon=new BehemothPylonLatch();
  /// <summary>
  /// armed is a one-shot latch: Latch returns true only on the first call until Unlatch or a living
  /// FixedUpdate clears it.
  /// </summary>
  internal uint DeathCore;bool armed;
  void Awake(){body=GetComponent<CharacterBody>();}
  internal bool Latch(){if(armed)return false;armed=true;return true;}
  internal void Unlatch(){armed=false;}
  internal void ClearWarning(){
    warning=BehemothCoreWarning.Healthy;
    if(body)BehemothCoreMessage.Broadcast(WarningMessage());
  }
  /// <summary>
  /// Scale comes from the current configuration, not from the body, so every warning carries the
  /// same effective scale.
  /// </summary>
  BehemothCoreMessage WarningMessage(){
    NetworkIdentity identity=GetComponent<NetworkIdentity>();
    return new BehemothCoreMessage{Kind=BehemothCoreKind.Warning,Owner=identity?identity.netId.Value:0,
      Warning=(byte)warning,Position=body.corePosition,Scale=BehemothConfig.EffectiveScale};
  }
  void FixedUpdate(){
    if(!NetworkServer.active||!Run.instance||!body||!body.healthComponent)return;
    // A dead body reports a fraction of 0, so the pylon latch sees the drop on the death tick as
    // well.
    bool pylonDown=pylon.Observe(body.healthComponent.alive?body.healthComponent.combinedHealthFraction:0f);
    if(pylonDown){
      BehemothCoreMessage message=WarningMessage();message.Kind=BehemothCoreKind.PylonCrash;
      BehemothCoreMessage.Broadcast(message);
    }
    // While dead, this hands off to the death path on every server tick and skips the warning
    // logic below.
    if(!body.healthComponent.alive){BehemothCoreManager.BeginDeath(body);return;}
    armed=false;
    BehemothCoreWarning next=BehemothCoreRules.Warning(warning,body.healthComponent.combinedHealthFraction);
    heartbeat+=Time.fixedDeltaTime;
    // Reads as changed OR (not Healthy AND heartbeat at least 0.75 s): tier changes go out at
    // once, and non-healthy tiers are re-sent as a heartbeat that keeps client effects alive.
    if(next!=warning||(byte)next!=(byte)BehemothCoreWarning.Healthy&&heartbeat>=.75f){
      warning=next;heartbeat=0;
      BehemothCoreMessage.Broadcast(WarningMessage());
    }
  }
}

[Serializable] sealed class BehemothCoreData {
  public string version,bombSourceSha256;
  public float lowHealthFraction,lowClearFraction,criticalHealthFraction,criticalClearFraction;
  public float countdownSeconds,voiceSeconds,aftermathSeconds,damageCoefficient,blastRadius;
  public int bombVertexCount,bombSurfaceCount;
}
static class BehemothCorePlan {
  internal static BehemothCoreData Data;
  /// <summary>
  /// Loads the plan from behemoth_core.json under root; a missing file or bad JSON throws from the
  /// read or parse.
  /// </summary>
  internal static void Load(string root){Data=JsonUtility.FromJson<BehemothCoreData>(File.ReadAllText(Path.Combine(root,"behemoth_core.json")));
    // Every timing and damage value must equal the compiled constants in BehemothCoreRules, and
    // voiceSeconds must lie in (0,10], otherwise loading throws rather than running with a
    // mismatched plan.
    if(Data==null||Data.version!="0.3.5"||Data.countdownSeconds!=50||Data.damageCoefficient!=500||Data.blastRadius!=250
      ||Data.lowHealthFraction!=.2f||Data.lowClearFraction!=.2f||Data.criticalHealthFraction!=.1f
      ||Data.criticalClearFraction!=.1f||Data.aftermathSeconds!=3||Data.voiceSeconds<=0||Data.voiceSeconds>10||Data.bombVertexCount!=1126
      ||Data.bombSurfaceCount!=8)throw new InvalidDataException("Invalid Behemoth meltdown plan.");}
}
static class BehemothCoreRules {
  internal const float Countdown=50,DamageCoefficient=500,Radius=250,Aftermath=3;
  /// <summary>
  /// Thresholds are inclusive and checked from the lowest: 0.25 gives Damaged, 0.2 gives Smoke, 0.1
  /// gives Critical. previous is returned only for NaN or infinite input.
  /// </summary>
  internal static BehemothCoreWarning Warning(BehemothCoreWarning previous,float fraction){
    if(float.IsNaN(fraction)||float.IsInfinity(fraction))return previous;
    if(fraction<=.1f)return BehemothCoreWarning.Critical;if(fraction<=.2f)return BehemothCoreWarning.Smoke;
    if(fraction<=.3f)return BehemothCoreWarning.Damaged;return BehemothCoreWarning.Healthy;
  }
  /// <summary>
  /// Multiplies in double and caps at float.MaxValue/1024; for example 2 becomes 1000, while
  /// negative or non-finite input gives 0.
  /// </summary>
  internal static float Damage(float value){return float.IsNaN(value)||float.IsInfinity(value)||value<0?0:(float)Math.Min(float.MaxValue/1024d,value*(double)DamageCoefficient);}
  /// <summary>
  /// 62500 is Radius squared (250 x 250), so this is a sphere test around the origin with its
  /// boundary included.
  /// </summary>
  internal static bool InBlast(float x,float y,float z){return x*x+y*y+z*z<=62500;}
  internal static float DistanceToSafety(float x,float y,float z){
    if(float.IsNaN(x)||float.IsNaN(y)||float.IsNaN(z)||float.IsInfinity(x)||float.IsInfinity(y)||float.IsInfinity(z))return float.NaN;
    // Returns how far to move outward to leave the sphere, plus 0.1: at (0,0,150) the distance is
    // 150, giving 100.1. The floor is 0.1 at the edge, and points outside return 0.
    if(!InBlast(x,y,z))return 0;double d=Math.Sqrt((double)x*x+(double)y*y+(double)z*z);return (float)Math.Max(.1,Radius-d+.1);
  }
  /// <summary>
  /// Gives the circle radius of the blast sphere at a height: at 150 it is sqrt(62500-22500)=200,
  /// and above 250 it clamps to 0.
  /// </summary>
  internal static float HorizontalRadius(float height){return (float)Math.Sqrt(Math.Max(0,62500-(double)height*height));}
}
internal sealed class BehemothCoreClock {
  internal readonly float BlastAt,CompleteAt;
  internal float Age{get;private set;}internal bool VoiceSent{get;private set;}internal bool BlastSent{get;private set;}internal bool Complete{get;private set;}
  /// <summary>
  /// With voiceSeconds 4, the blast falls at 54 s and completion at 57 s.
  /// </summary>
  internal BehemothCoreClock(float voiceSeconds){if(float.IsNaN(voiceSeconds)||float.IsInfinity(voiceSeconds)||voiceSeconds<=0||voiceSeconds>10)throw new ArgumentOutOfRangeException("voiceSeconds");BlastAt=BehemothCoreRules.Countdown+voiceSeconds;CompleteAt=BlastAt+BehemothCoreRules.Aftermath;}
  internal BehemothCoreEvents Advance(float dt){
    // A negative, non-finite or post-completion step changes nothing; the three checks below are
    // independent, so one large step can raise several events together.
    if(Complete||float.IsNaN(dt)||float.IsInfinity(dt)||dt<0)return BehemothCoreEvents.None;Age+=dt;BehemothCoreEvents e=BehemothCoreEvents.None;
    // The 0.0001 tolerance lets accumulated float steps reach a threshold they would otherwise
    // just miss.
    if(!VoiceSent&&Age+.0001f>=BehemothCoreRules.Countdown){VoiceSent=true;e|=BehemothCoreEvents.Voice;}
    if(!BlastSent&&Age+.0001f>=BlastAt){BlastSent=true;e|=BehemothCoreEvents.Blast;}
    if(!Complete&&Age+.0001f>=CompleteAt){Complete=true;e|=BehemothCoreEvents.Complete;}return e;
  }
}
public sealed class BehemothCoreWarningFx:MonoBehaviour {
  /// <summary>
  /// lastSeen is refreshed by every message, and Update uses it to stop the effect after 2 s
  /// without one.
  /// </summary>
  uint owner;byte tier;float lastSeen;float height;
  ParticleSystem smoke,sparks;BehemothAudioVoice alarm;LineRenderer[] arcs;bool stopped;float sparkBudget;
  Material material;internal bool Stopped{get{return stopped;}}
  internal void Refresh(BehemothCoreMessage message){
    owner=message.Owner;height=message.Scale*34.428566f;lastSeen=Time.time;
    transform.position=message.Position+Vector3.up*height*.56f;
    // Leaving Critical releases the looping alarm, and the next line starts one only when Critical
    // and none is playing, so at most one alarm runs.
    if(tier!=message.Warning){tier=message.Warning;if(tier!=(byte)BehemothCoreWarning.Critical&&alarm){alarm.Release();alarm=null;}}
    if(tier==(byte)BehemothCoreWarning.Critical&&!alarm)alarm=BehemothAudio.Play("CoreAlarm",transform.position,true,transform,.8f,true,1,0);
    // The smoke and its material are made once per effect; OnDestroy destroys the material.
    if(!smoke){
      BehemothFxSprites.Ensure();
      material=BehemothFxMaterials.Create("Behemoth damaged hull smoke",BehemothFxSprites.Cloud.mainTexture,3040,false);
      smoke=BehemothCoreParticles.Smoke(transform,material,1);var shape=smoke.shape;shape.shapeType=ParticleSystemShapeType.Cone;shape.radius=height*.14f;shape.angle=16;
      BehemothCoreParticles.Burst(smoke,12,transform.position,height*.30f,3,new Color(.72f,.015f,.04f,.6f),6,owner);
    }
    var emission=smoke.emission;emission.enabled=true;emission.rateOverTime=tier==(byte)BehemothCoreWarning.Critical?70:35;
    var main=smoke.main;main.startLifetime=new ParticleSystem.MinMaxCurve(6,9);main.startSpeed=new ParticleSystem.MinMaxCurve(5,10);
    main.startSize=tier==(byte)BehemothCoreWarning.Critical?height*.45f:height*.30f;
    main.startColor=tier==(byte)BehemothCoreWarning.Critical?new Color(.85f,.02f,.04f,.7f):new Color(.65f,.015f,.04f,.55f);
    // Arcs and sparks are created the first time Critical arrives, then only enabled or disabled
    // on later refreshes.
    if(tier==(byte)BehemothCoreWarning.Critical&&arcs==null){
      BehemothFx.Prepare();arcs=new LineRenderer[6];
      for(int a=0;a<arcs.Length;a++){arcs[a]=BehemothFx.Line(transform,.22f,new Color(3,.015f,.04f),new Color(2,.01f,.03f));arcs[a].positionCount=11;}
      sparks=BehemothCoreParticles.Smoke(transform,BehemothFxSprites.Core,.15f);
      var emitter=sparks.emission;emitter.enabled=false;
      var size=sparks.sizeOverLifetime;size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,1,1,0));
    }
    if(arcs!=null) foreach(var arc in arcs) if(arc)arc.enabled=tier==(byte)BehemothCoreWarning.Critical;
    // Dropping out of Critical clears sparks already emitted instead of letting them finish.
    if(tier!=(byte)BehemothCoreWarning.Critical&&sparks)sparks.Clear();
  }
  void Update(){
    if(stopped)return;
    CharacterBody body=BehemothCoreFx.Body(owner);
    if(body&&body.healthComponent&&body.healthComponent.alive)transform.position=body.corePosition+Vector3.up*height*.56f;
    // Stops when messages stop for 2 s or the tracked body is present but dead; a body not found
    // does not stop it alone.
    if(Time.time-lastSeen>2||(body&&(!body.healthComponent||!body.healthComponent.alive))){Stop();return;}
    if(tier!=(byte)BehemothCoreWarning.Critical)return;
    if(arcs!=null)for(int i=0;i<arcs.Length;i++){
      float angle=i*Mathf.PI*2/arcs.Length;
      Vector3 end=transform.position+new Vector3(Mathf.Cos(angle)*height*.48f,-height*.42f,Mathf.Sin(angle)*height*.42f);
      for(int j=0;j<11;j++){float u=j/10f;
        // The seed changes 18 times a second, so the jitter flickers, and sin(u*PI) is 0 at both
        // ends, so each arc stays fixed to its start and end points.
        Vector3 offset=BehemothCoreParticles.Direction(owner+(uint)(Time.time*18),i*11+j)*height*.07f*Mathf.Sin(u*Mathf.PI);
        arcs[i].SetPosition(j,Vector3.Lerp(transform.position,end,u)+offset);
      }
    }
    if(sparks){
      // Accumulates 35 sparks per second and emits the whole part, keeping the fraction; at dt
      // 0.0167 about 0.58 builds up per frame, so one spark goes out roughly every other frame.
      sparkBudget+=Time.deltaTime*35;int count=(int)sparkBudget;sparkBudget-=count;
      if(count>0)BehemothCoreParticles.Burst(sparks,count,transform.position,height*.025f,height*.7f,
        new Color(3,.02f,.045f,1),.65f,owner+(uint)(Time.time*100));
    }
  }
  internal void Stop(){
    if(stopped)return;stopped=true;
    if(alarm)alarm.Release();
    if(arcs!=null)foreach(var arc in arcs)if(arc)arc.enabled=false;
    if(sparks)sparks.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
    // Smoke already in the air has its remaining life capped at 0.65 s, so it fades just before
    // the object is destroyed 1 s later.
    if(smoke){var emission=smoke.emission;emission.enabled=false;var fade=new ParticleSystem.Particle[smoke.particleCount];int count=smoke.GetParticles(fade);
      for(int i=0;i<count;i++)fade[i].remainingLifetime=Mathf.Min(fade[i].remainingLifetime,.65f);smoke.SetParticles(fade,count);}
    Destroy(gameObject,1);
  }
  void OnDestroy(){if(alarm)alarm.Release();if(material)Destroy(material);}
}
static class BehemothCoreParticles {
  internal static ParticleSystem Smoke(Transform parent,Material material,float scale){
    GameObject particleObject=new GameObject("Core smoke plume");
    // The object stays inactive while the system is configured, then is activated and played at
    // the end.
    particleObject.SetActive(false);
    particleObject.transform.SetParent(parent,false);
    ParticleSystem particles=particleObject.AddComponent<ParticleSystem>();
    particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
    var main=particles.main;main.loop=true;main.playOnAwake=false;
    main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=768;
    main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
    main.startLifetime=new ParticleSystem.MinMaxCurve(3.5f,5.5f);
    main.startSpeed=new ParticleSystem.MinMaxCurve(2*scale,4*scale);
    main.startSize=scale;main.startColor=new Color(.25f,.20f,.25f,.30f);
    var shape=particles.shape;shape.shapeType=ParticleSystemShapeType.Cone;
    shape.angle=18;shape.radius=scale*.8f;
    // Turns the emitter's forward axis upward so the cone emits upward.
    particleObject.transform.localRotation=Quaternion.Euler(-90,0,0);
    var size=particles.sizeOverLifetime;size.enabled=true;
    size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.6f,1,4));
    var color=particles.colorOverLifetime;color.enabled=true;Gradient gradient=new Gradient();
    gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},
      new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.12f),new GradientAlphaKey(.65f,.6f),new GradientAlphaKey(0,1)});
    color.color=gradient;
    var renderer=particles.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;
    renderer.renderMode=ParticleSystemRenderMode.Billboard;
    particleObject.SetActive(true);particles.Play();
    return particles;
  }
  internal static void Burst(ParticleSystem particles,int count,Vector3 position,float size,float speed,Color tint,float lifetime,uint seed){
    for(int i=0;i<count;i++){
      Vector3 direction=Direction(seed,i);
      // Uses hash indices offset from those Direction uses (i and i+1000), so size, speed and life
      // do not repeat the direction values.
      float random=BehemothRules.LightningHash(seed,i+2000);
      var emit=new ParticleSystem.EmitParams{position=position,velocity=direction*speed*(.3f+.7f*random),
        startSize=size*(.55f+random*.8f),startColor=tint,startLifetime=lifetime*(.7f+.3f*random)};
      particles.Emit(emit,1);
    }
  }
  internal static Vector3 Direction(uint seed,int i){
    // With hash values in 0..1, z spans -1..1 and the angle a full turn; choosing z evenly and the
    // ring radius from it spreads directions evenly over the unit sphere.
    float z=BehemothRules.LightningHash(seed,i)*2-1;
    float angle=BehemothRules.LightningHash(seed,i+1000)*Mathf.PI*2;
    float radius=Mathf.Sqrt(Mathf.Max(0,1-z*z));
    return new Vector3(Mathf.Cos(angle)*radius,z,Mathf.Sin(angle)*radius);
  }
}

sealed class BehemothDeathSubscription : IDisposable {
  EventInfo source;FieldInfo field;Action<DamageReport> handler;
  internal static BehemothDeathSubscription Bind(Action<DamageReport> handler){return Bind(typeof(GlobalEventManager),handler);}
  internal static BehemothDeathSubscription Bind(Type type,Action<DamageReport> handler){
    const BindingFlags flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static;
    // Tries each name in order, first as an event and then as a static field of type
    // Action<DamageReport>; the first match wins, and if none matches it throws.
    foreach(string name in new[]{"onCharacterDeathServer","onCharacterDeathGlobal"}){
      EventInfo e=type.GetEvent(name,flags);
      if(e!=null&&e.EventHandlerType==typeof(Action<DamageReport>)){
        e.AddEventHandler(null,handler);return new BehemothDeathSubscription{source=e,handler=handler};
      }
      FieldInfo f=type.GetField(name,flags);
      if(f!=null&&f.FieldType==typeof(Action<DamageReport>)){
        // The handler is combined into the field's existing delegate, which keeps other
        // subscribers and also works when the field is null.
        f.SetValue(null,Delegate.Combine(f.GetValue(null) as Delegate,handler));
        return new BehemothDeathSubscription{field=f,handler=handler};
      }
    }
    throw new MissingMemberException(type.FullName,"supported character death event");
  }
  public void Dispose(){
    if(source!=null)source.RemoveEventHandler(null,handler);
    if(field!=null)field.SetValue(null,Delegate.Remove(field.GetValue(null) as Delegate,handler));
    // Clearing the references makes a second Dispose do nothing.
    source=null;field=null;handler=null;
  }
}

/// <summary>A server-owned moving surface. Riders are carried by its transform.</summary>
public sealed class BehemothDeckSurface:MonoBehaviour {
  internal BehemothPassengerCarrier Carrier;
  internal Transform Source;
  internal Rigidbody Platform;
  internal Matrix4x4 Previous;
  /// <summary>
  /// Uses Source's transform when set, otherwise this object's.
  /// </summary>
  internal Matrix4x4 Current{get{return Source?Source.localToWorldMatrix:transform.localToWorldMatrix;}}
  /// <summary>
  /// Maps a point through the inverse of Previous and then Current; with Previous as the last
  /// frame's matrix and a pure shift of +2 in x, (5,0,0) becomes (7,0,0).
  /// </summary>
  internal Vector3 Carry(Vector3 position){return Current.MultiplyPoint3x4(Previous.inverse.MultiplyPoint3x4(position));}
  /// <summary>
  /// Moves the Rigidbody through physics calls to Source's pose, and only when both are set.
  /// </summary>
  internal void Follow(){if(Source&&Platform){Platform.MovePosition(Source.position);Platform.MoveRotation(Source.rotation);}}
}
}
