/*
 * Shows the spherical blast radius around a core and points each endangered local player toward
 * safety. Begin draws a fixed wireframe sphere once. Update pulses its colour, draws one exit line
 * per local player still inside, and removes the zone shortly after the blast time.
 */
using System; using System.Collections.Generic; using UnityEngine; using RoR2;
namespace NormeRix.Behemoth.Runtime010 {
 public sealed class BehemothCoreDangerZone:MonoBehaviour{readonly List<LineRenderer>exits=new List<LineRenderer>();Material material;LineRenderer[]boundary;internal Vector3 Center{get;private set;}internal float Age{get;private set;}internal float BlastAt{get{return BehemothCoreRules.Countdown+BehemothCorePlan.Data.voiceSeconds;}}
  /// <summary>
  /// ZTest 8 is Unity's CompareFunction.Always, so the boundary draws through walls. Rings 0 and 1
  /// are vertical great circles in the XY and YZ planes. Rings 2–8 are horizontal slices at
  /// −0.8…0.8 of Radius, each sized by HorizontalRadius(y). 129 points with loop=true make point
  /// 128 coincide with point 0. If anything fails, only the world lines are lost.
  /// </summary>
  internal void Begin(BehemothCoreMessage message){Center=message.Position;Age=message.Age;transform.position=Center;try{material=BehemothFxMaterials.Create("Behemoth 250 m core danger boundary",Texture2D.whiteTexture,3100,true);if(material.HasProperty("_ZTest"))material.SetFloat("_ZTest",8);boundary=new LineRenderer[9];for(int ring=0;ring<boundary.Length;ring++){var line=Line("Core danger sphere "+ring,2);line.loop=true;line.positionCount=129;boundary[ring]=line;float y=ring<2?0:new[]{-.8f,-.5f,-.25f,0,.25f,.5f,.8f}[ring-2]*BehemothCoreRules.Radius;float radius=BehemothCoreRules.HorizontalRadius(y);for(int point=0;point<=128;point++){float angle=point*Mathf.PI*2/128;float c=Mathf.Cos(angle),s=Mathf.Sin(angle);var relative=ring>=2?new Vector3(c*radius,y,s*radius):(ring==1?new Vector3(0,s*BehemothCoreRules.Radius,c*BehemothCoreRules.Radius):new Vector3(c*BehemothCoreRules.Radius,s*BehemothCoreRules.Radius,0));line.SetPosition(point,Center+relative);}}}catch(Exception exception){BehemothPlugin.Log.LogError("Behemoth world danger boundary failed; evacuation HUD remains active: "+exception);}}
  /// <summary>
  /// Age only ever advances, keeping the latest known countdown time.
  /// </summary>
  internal void Synchronize(float age){Age=Mathf.Max(Age,age);}
  /// <summary>
  /// A positive escape distance means still inside. The exit point is 252 units out along the line
  /// from the centre through the player. A player almost exactly at the centre is sent along
  /// forward instead of taking an undefined normal.
  /// </summary>
  internal float EscapeDistance(Vector3 point){var relative=point-Center;return BehemothCoreRules.DistanceToSafety(relative.x,relative.y,relative.z);}internal Vector3 ExitPoint(Vector3 point){var relative=point-Center;var direction=relative.sqrMagnitude>1e-4f?relative.normalized:Vector3.forward;return Center+direction*252f;}
  LineRenderer Line(string name,float width){var go=new GameObject(name);go.transform.SetParent(transform,false);var line=go.AddComponent<LineRenderer>();line.sharedMaterial=material;line.useWorldSpace=true;line.startWidth=line.endWidth=width;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;line.numCapVertices=2;return line;}
  void Update(){Age+=Time.deltaTime;
   // Pulse alpha swings between 0.3 and 1. After 45 seconds it beats at 9 instead of 4 rad/s.
   float pulse=.65f+.35f*Mathf.Sin(Time.time*(Age>45f?9:4));
   if(boundary!=null)foreach(var line in boundary)if(line){line.startColor=line.endColor=new Color(1,.12f,.04f,pulse);}
   int used=0;
   // Route lines are pooled: one is created only when there are more endangered players than
   // lines, and surplus lines are disabled rather than destroyed. Routes depend on the material,
   // so a failed Begin shows none.
   if(material){foreach(var user in LocalUserManager.readOnlyLocalUsersList){var body=user.cachedBody;if(!body||!body.healthComponent||!body.healthComponent.alive||EscapeDistance(body.corePosition)<=0)continue;if(used==exits.Count){var route=Line("Local route out of the core blast",1.3f);route.positionCount=2;exits.Add(route);}var line=exits[used++];line.enabled=true;line.endColor=line.startColor=new Color(.2f,1,.65f,.85f);line.SetPosition(0,body.corePosition+Vector3.up);line.SetPosition(1,ExitPoint(body.corePosition)+Vector3.up);}}for(int i=used;i<exits.Count;i++)if(exits[i])exits[i].enabled=false;if(Age>BlastAt+2)Destroy(gameObject);}
  void OnDestroy(){if(material)Destroy(material);}
}
}
