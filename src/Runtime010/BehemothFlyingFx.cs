/*
 * Animates one in-flight shell from a received effect message, as a red core mesh with a white
 * veil, a camera-facing halo and smoke envelope, three particle emitters and three red trace
 * lines. Begin builds every child object once and must run before Update does anything, because
 * Update returns early while message is null. Each frame Update moves the object to the sampled
 * flight position, re-aims it and redraws the traces from earlier flight times. EndFlight, reached
 * through Update or from outside, freezes the shell at the impact point, hides the solid parts and
 * lets the trails fade before the object destroys itself.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothFlyingFx:MonoBehaviour{
 /// <summary>
 /// Child renderers and emitters created in Begin and switched off or stopped in EndFlight.
 /// </summary>
 BehemothFxMessage message;MeshRenderer redCore,coreVeil,headHalo,plumeShell;
 ParticleSystem head,wake,smoke;LineRenderer[] traces;
 /// <summary>
 /// age is flight time in seconds; tailAge counts time after the flight ended and drives the trail
 /// fade.
 /// </summary>
 float age,tailAge;bool ended;Vector3 shellUp;
 /// <summary>
 /// Each trace line holds 49 samples, so 48 equal time steps span the trace life.
 /// </summary>
 const int TracePoints=49;BehemothAudioVoice whistle;
 internal void Begin(BehemothFxMessage m,Vector3 up){
  BehemothFxSprites.Ensure();
  // A near-zero up vector falls back to world up, so LookRotation in AlignBillboards always has a
  // usable hint.
  message=m;transform.position=m.Position;BehemothFxData d=BehemothFxPlan.Data;shellUp=up.sqrMagnitude>0.001f?up:Vector3.up;
  // Converts configured particle and trace sizes to the current shell width; the 0.01 floor
  // prevents division by zero when the configured core diameter is zero.
  float trailScale=BehemothShellProfile.Width/Mathf.Max(.01f,d.shellCoreDiameter);
  redCore=Section("Full barrel-section red shell",new Color(3f,.025f,.015f,1f),1);
  coreVeil=Section("Thin white veil over barrel-section shell",new Color(1,1,1,.075f),1.045f);
  headHalo=BehemothFxSprites.Sprite(transform,"White head glow",BehemothFxSprites.Halo,new Color(1,1,1,.20f));
  headHalo.transform.localScale=Vector3.one*BehemothShellProfile.Width*d.shellHeadHaloScale;
  plumeShell=BehemothFxSprites.Sprite(transform,"Irregular white smoke envelope",BehemothFxSprites.Cloud,new Color(2.8f,2.8f,2.8f,.76f));
  plumeShell.transform.localScale=Vector3.one*BehemothShellProfile.Width*3.6f;
  // Seeds are derived from the message id plus 1, 2 and 3, so each emitter of a given shell gets
  // its own fixed random seed.
  head=Emitter("Flashing white smoke around red shell",true,BehemothShellProfile.Width*2.1f,BehemothShellProfile.Width*3.5f,.075f,.16f,0,d.shellHeadEmissionPerSecond,new Color(1.8f,1.8f,1.8f,.88f),false,m.Id+1);
  wake=Emitter("Dense white pink cannon wake",false,d.shellParticleSizeMin*trailScale,d.shellParticleSizeMax*trailScale,d.shellParticleLifetime*.65f,d.shellParticleLifetime,d.shellEmissionPerMeter,0,Color.white,false,m.Id+2);
  // The wake and smoke emit from the shell's tail, half a shell length behind the centre.
  wake.transform.localPosition=Vector3.back*(BehemothShellProfile.Length*.5f);
  smoke=Emitter("Soft white outer wake",false,BehemothShellProfile.Width*.9f,BehemothShellProfile.Width*1.8f,d.shellSmokeLifetime*.7f,d.shellSmokeLifetime,.4f,0,new Color(.9f,.9f,.94f,.38f),true,m.Id+3);
  smoke.transform.localPosition=wake.transform.localPosition;
  traces=new LineRenderer[3];
  // Trace 0 is full width and the two side traces are 0.55 of it. All points start at the launch
  // tail position, so no line stretches from the origin on the first frame.
  for(int i=0;i<traces.Length;i++){traces[i]=BehemothFx.Line(transform,d.shellTraceWidth*trailScale*(i==0?1:.55f),new Color(2,.10f,.08f,.85f),new Color(1,0,.03f,0));traces[i].positionCount=TracePoints;Gradient g=new Gradient();g.SetKeys(new[]{new GradientColorKey(new Color(1,.70f,.75f),0),new GradientColorKey(new Color(1,.03f,.02f),.16f),new GradientColorKey(new Color(.7f,0,.02f),1)},new[]{new GradientAlphaKey(.85f,0),new GradientAlphaKey(.55f,.35f),new GradientAlphaKey(0,1)});traces[i].colorGradient=g;for(int p=0;p<TracePoints;p++)traces[i].SetPosition(p,TraceAt(0));}
  AlignBillboards();whistle=BehemothAudio.Play("ShellWhistle",m.Position,true,transform,.65f,false,1,0);
 }
 MeshRenderer Section(string name,Color color,float scale){
  BehemothShellProfile.EnsureMesh();GameObject g=new GameObject(name);g.transform.SetParent(transform,false);
  g.transform.localScale=Vector3.one*BehemothConfig.EffectiveScale*scale;
  g.AddComponent<MeshFilter>().sharedMesh=BehemothShellProfile.Mesh;
  MeshRenderer r=g.AddComponent<MeshRenderer>();r.sharedMaterial=BehemothFx.Glow;
  r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
  BehemothFx.Tint(r,color);return r;
 }
 ParticleSystem Emitter(string name,bool local,float sizeMin,float sizeMax,float lifeMin,float lifeMax,float perMeter,float perSecond,Color color,bool grey,uint seed){
  // The object stays inactive while the particle system is configured, and is activated and played
  // only at the end.
  GameObject g=new GameObject(name);g.SetActive(false);g.transform.SetParent(transform,false);
  // A fixed seed replaces automatic seeding, so emission is repeatable for a given seed.
  ParticleSystem p=g.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);p.useAutoRandomSeed=false;p.randomSeed=seed;
  var main=p.main;main.playOnAwake=false;main.loop=true;main.duration=8;main.simulationSpace=local?ParticleSystemSimulationSpace.Local:ParticleSystemSimulationSpace.World;
  main.startLifetime=new ParticleSystem.MinMaxCurve(lifeMin,lifeMax);main.startSize=new ParticleSystem.MinMaxCurve(sizeMin,sizeMax);main.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2f);
  main.startSpeed=local?new ParticleSystem.MinMaxCurve(0):new ParticleSystem.MinMaxCurve(.1f,.6f);main.startColor=color;
  // Local emitters have zero start speed and a 64-particle cap. World emitters drift and need up
  // to 1024 because rateOverDistance keeps spawning along the path.
  main.maxParticles=local?64:1024;main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
  var emission=p.emission;emission.rateOverTime=perSecond;emission.rateOverDistance=perMeter;
  var shape=p.shape;shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=local?.04f:.12f;
  var size=p.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,local?.8f:.35f),new Keyframe(.22f,1),new Keyframe(1,grey?1.9f:1.5f)));
  var fade=p.colorOverLifetime;fade.enabled=true;Gradient gradient=new Gradient();gradient.SetKeys(grey?new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.65f,.65f,.70f),1)}:new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,.48f),new GradientColorKey(new Color(.85f,.85f,.9f),1)},new[]{new GradientAlphaKey(local?.55f:grey?.9f:.65f,0),new GradientAlphaKey(local?.3f:grey?.58f:.2f,.5f),new GradientAlphaKey(0,1)});fade.color=gradient;
  ParticleSystemRenderer r=p.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=grey?BehemothFxSprites.Smoke:BehemothFxSprites.Cloud;r.renderMode=ParticleSystemRenderMode.Billboard;r.sortingOrder=1;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
  // Local emitters burst three particles at once, so the head smoke is visible on the first frame.
  g.SetActive(true);p.Play();if(local)p.Emit(3);return p;
 }
 Vector3 At(float t)=>BehemothShellFlight.At(message.Position,message.End,t);
 /// <summary>
 /// The message's End field serves as the travel direction, and the direction is the same at every
 /// t.
 /// </summary>
 Vector3 DirectionAt(float t)=>message.End.normalized;
 /// <summary>
 /// Trace samples sit at the shell's tail, half a length behind the sampled centre along the travel
 /// direction.
 /// </summary>
 Vector3 TraceAt(float t)=>At(t)-DirectionAt(t)*(BehemothShellProfile.Length*.5f);
 void AlignBillboards(){
  Vector3 direction=DirectionAt(age);
  Vector3 upHint=Vector3.ProjectOnPlane(shellUp,direction);
  // When shellUp is parallel to the direction the projection vanishes, so world forward is used as
  // the up hint instead.
  if(upHint.sqrMagnitude<.001f)upHint=Vector3.ProjectOnPlane(Vector3.forward,direction);
  transform.rotation=Quaternion.LookRotation(direction,upHint);
  Camera c=BehemothFx.ViewCamera;
  if(c){
   Quaternion face=Quaternion.LookRotation(-c.transform.forward,c.transform.up);
   headHalo.transform.rotation=face;
   // Besides facing the camera, the plume spins 137 degrees per second, offset by a per-id angle
   // (Id%31*37 degrees), so neighbouring shells do not turn in step.
   plumeShell.transform.rotation=face*Quaternion.Euler(0,0,age*137+message.Id%31*37);
  }
  float pulse=BehemothShellFlight.PlumePulse(age,message.Id);
  plumeShell.transform.localScale=Vector3.one*BehemothShellProfile.Width*(3.3f+pulse*.35f);
  BehemothFx.Tint(plumeShell,new Color(2.8f*pulse,2.8f*pulse,2.8f*pulse,.60f+.16f*pulse));
 }
 void Update(){
  if(message==null)return;
  // After the flight, trail alpha falls linearly to 0 over shellTraceLife. The object is destroyed
  // once tailAge passes shellSmokeLifetime plus 0.05 s, giving the stopped smoke time to die out.
  if(ended){tailAge+=Time.deltaTime;float a=Mathf.Clamp01(1-tailAge/BehemothFxPlan.Data.shellTraceLife);foreach(LineRenderer l in traces)BehemothFx.Tint(l,new Color(1,1,1,a));if(tailAge>BehemothFxPlan.Data.shellSmokeLifetime+.05f)Destroy(gameObject);return;}
  age+=Time.deltaTime;
  if(age>=message.Life){EndFlight(At(message.Life));return;}
  // Restarts the looping whistle if the audio voice has gone away during flight.
  if(!whistle)whistle=BehemothAudio.Play("ShellWhistle",transform.position,true,transform,.65f,false,1,0);
  // A vertical travel direction makes the cross product zero, so world right is used for the
  // side-trace offset.
  transform.position=At(age);AlignBillboards();Vector3 travel=message.End.normalized;Vector3 right=Vector3.Cross(travel,Vector3.up).normalized;if(right.sqrMagnitude<.01f)right=Vector3.right;
  // Point p samples the flight at age minus p/48 of the trace life, clamped at launch. With a 0.96
  // s trace life each step is 0.02 s, and point 48 lies 0.96 s back.
  for(int i=0;i<traces.Length;i++)for(int p=0;p<TracePoints;p++){float t=Mathf.Max(0,age-p*BehemothFxPlan.Data.shellTraceLife/(TracePoints-1));float offset=i==0?0:(i==1?-BehemothShellProfile.Width*.30f:BehemothShellProfile.Width*.30f);traces[i].SetPosition(p,TraceAt(t)+right*offset);}
 }
 internal void EndFlight(Vector3 impact){
  if(ended)return;
  // Converts the impact point into flight time: its distance along the travel direction divided by
  // the direction vector's length, floored at 1 and clamped to [0, Life]. With End=(0,0,20) and an
  // impact 50 m ahead this gives 2.5 s. age is only raised, never rewound.
  float hit=Mathf.Clamp(Vector3.Dot(impact-message.Position,message.End.normalized)/Mathf.Max(1,message.End.magnitude),0,message.Life);age=Mathf.Max(age,hit);
  Vector3 right=Vector3.Cross(DirectionAt(age),Vector3.up).normalized;if(right.sqrMagnitude<.01f)right=Vector3.right;
  // The trace is redrawn once more with point 0 pinned to the exact impact point, so the frozen
  // lines end where the shell hit.
  for(int i=0;i<traces.Length;i++)for(int p=0;p<TracePoints;p++){float t=Mathf.Max(0,age-p*BehemothFxPlan.Data.shellTraceLife/(TracePoints-1));float offset=i==0?0:(i==1?-BehemothShellProfile.Width*.30f:BehemothShellProfile.Width*.30f);traces[i].SetPosition(p,(p==0?impact:TraceAt(t))+right*offset);}
  ended=true;transform.position=impact;if(redCore)redCore.enabled=false;if(coreVeil)coreVeil.enabled=false;if(headHalo)headHalo.enabled=false;if(plumeShell)plumeShell.enabled=false;
  // Head smoke is cleared at once, while wake and smoke only stop emitting, so their existing
  // particles fade out during the tail phase.
  if(head)head.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
  if(wake)wake.Stop(true,ParticleSystemStopBehavior.StopEmitting);
  if(smoke)smoke.Stop(true,ParticleSystemStopBehavior.StopEmitting);
  if(whistle)whistle.Release();
  BehemothFx.EndFlying(message.Id);
 }
 /// <summary>
 /// Also releases the whistle and removes the registry entry when the object is destroyed without
 /// going through EndFlight.
 /// </summary>
 void OnDestroy(){if(whistle)whistle.Release();if(message!=null)BehemothFx.EndFlying(message.Id);}
}
}
