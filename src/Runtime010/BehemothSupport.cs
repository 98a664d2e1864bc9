/*
 * Client-side visuals and server-side armor checks for the Behemoth's support kit.
 * BehemothShieldVisual builds two textured sphere layers and a ground ring around the shield
 * emitter. Each frame it fades them in or out with the emitter's state, keeps a hum sound playing
 * and keeps ally tethers up while the ultimate runs. BehemothSideArmor decides on the server
 * whether a hit struck a plate tagged with BehemothSideArmorTag, and throttles the broadcast of
 * impact effects. BehemothSupportWave and BehemothArmorImpact are short-lived effects that destroy
 * their own GameObject.
 */
using RoR2;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using EntityStates;
using R2API.Networking;
using UnityEngine;
using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothShieldVisual:MonoBehaviour {
 /// <summary>
 /// Everything in owned is created here, and OnDestroy destroys all of it.
 /// </summary>
 BehemothShieldEmitter emitter;GameObject root;LineRenderer perimeter;readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();MeshRenderer[] layers;Material[] flowMaterials;
 readonly Dictionary<CharacterBody,BehemothRedBolt> tethers=new Dictionary<CharacterBody,BehemothRedBolt>();
 float nextTargets,fade,radius;BehemothAudioVoice shieldHum;bool wasUltimate;
 void Start(){
  emitter=GetComponent<BehemothShieldEmitter>();BehemothFx.Prepare();
  root=new GameObject("Behemoth shield presentation");root.transform.SetParent(transform,false);
  // 129 points at steps of pi/64 span angles 0 to 2pi, so the last point lands on the first.
  perimeter=BehemothFx.Line(root.transform,0.18f,Color.red,Color.red);perimeter.endWidth=0.18f;perimeter.positionCount=129;perimeter.loop=true;
  layers=new MeshRenderer[2];flowMaterials=new Material[2];
  for(int layer=0;layer<2;layer++){
   string file=layer==0?"B1_SHIELD_01.PNG":"B2_SHIELD_02.PNG";
   var texture=new Texture2D(2,2,TextureFormat.RGBA32,true){name="Behemoth "+file};
   texture.wrapMode=TextureWrapMode.Repeat;
   owned.Add(texture);
   // A texture that fails to decode throws, and the layers built after it are not made.
   if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(BehemothAssets.Root,file))))throw new InvalidDataException("Invalid shield texture: "+file);
   Material material=BehemothFxMaterials.Create("Behemoth red shield flow "+layer,texture,3010+layer,true);owned.Add(material);flowMaterials[layer]=material;
   material.mainTextureScale=new Vector2(2.5f,2.5f);
   GameObject shield=GameObject.CreatePrimitive(PrimitiveType.Sphere);shield.name="Flowing red shield layer "+layer;shield.transform.SetParent(root.transform,false);
   // The collider is disabled before Destroy, because Destroy only takes effect at the end of the
   // frame.
   var collider=shield.GetComponent<Collider>();collider.enabled=false;Destroy(collider);
   // The mesh is copied before its colors and UVs are edited, so the shared built-in sphere mesh
   // stays unchanged.
   MeshFilter filter=shield.GetComponent<MeshFilter>();Mesh mesh=UnityEngine.Object.Instantiate(filter.sharedMesh);owned.Add(mesh);
   Color[] colors=new Color[mesh.vertexCount];for(int k=0;k<colors.Length;k++)colors[k]=Color.white;
   mesh.colors=colors;
   // 0.965926 and 0.258819 are cos and sin of 15 degrees: layer 0 turns its UVs by -15 degrees and
   // layer 1 by +15 degrees, so the two scrolling textures cross each other.
   Vector2[] uv=mesh.uv;for(int k=0;k<uv.Length;k++){float x=uv[k].x,y=uv[k].y;uv[k]=layer==0?new Vector2(x*0.965926f+y*0.258819f,y*0.965926f-x*0.258819f):new Vector2(x*0.965926f-y*0.258819f,x*0.258819f+y*0.965926f);}
   mesh.uv=uv;
   filter.sharedMesh=mesh;layers[layer]=shield.GetComponent<MeshRenderer>();layers[layer].sharedMaterial=material;layers[layer].shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;layers[layer].receiveShadows=false;layers[layer].enabled=false;
  }
 }
 void LateUpdate(){if(!emitter||!root)return;bool alive=emitter.Alive,active=emitter.ShieldActive;
  // The radius snaps to the emitter's value when it is unset, and otherwise eases toward it at a
  // rate that does not depend on frame rate. While the shield is inactive the radius is held.
  fade=BehemothSupportRules.Fade(fade,active,Time.deltaTime,BehemothSupportSettings.ShieldFade.Value);if(active)radius=radius<=0?emitter.Radius:Mathf.Lerp(radius,emitter.Radius,1-Mathf.Exp(-Time.deltaTime*3));Vector3 c=emitter.Body?emitter.Body.corePosition:transform.position;
  // HubDisconnect plays once, on the frame the ultimate timer reaches zero, and only while the
  // emitter is alive.
  bool ultimate=emitter.UltimateRemaining>0;if(wasUltimate&&!ultimate&&alive)BehemothAudio.Play("HubDisconnect",c,false,null,1f,false,1f,0f);wasUltimate=ultimate;
  // Smoothstep of fade: a fade of 0.25 gives 0.15625, and a fade of 0.5 gives 0.5.
  float presence=fade*fade*(3-2*fade);float flow=BehemothSupportSettings.ShieldFlowSpeed.Value;
  // The primitive sphere has diameter 1, hence radius*2. Layer 1 is 0.1% larger so its surface
  // does not sit exactly on layer 0.
  for(int layer=0;layer<layers.Length;layer++){layers[layer].enabled=presence>0.001f;layers[layer].transform.position=c;layers[layer].transform.localScale=Vector3.one*radius*2*(layer==0?1:1.001f);
   flowMaterials[layer].mainTextureOffset=layer==0?new Vector2(Time.time*flow,Time.time*flow*.6f):new Vector2(Time.time*flow*.35f,Time.time*flow*.65f);
   BehemothFx.Tint(layers[layer],new Color(2.5f,0.008f,0.025f,presence*BehemothSupportSettings.ShieldOpacity.Value*(layer==0?1:.35f)));}
  perimeter.enabled=presence>0.001f;perimeter.startColor=perimeter.endColor=new Color(2,0.01f,0.04f,presence*.25f);
  for(int i=0;i<129;i++){float a=i*Mathf.PI/64;perimeter.SetPosition(i,c+new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius));}
  if(presence>0.001f&&!shieldHum)shieldHum=BehemothAudio.Play("ShieldHum",c,true,transform,1f,false,0f,0f);
  // The hum is released only when fade has fully reached zero, not when presence drops below the
  // display threshold.
  if(shieldHum){shieldHum.SphereRadius=radius;shieldHum.SetAudibility(presence);if(fade<=0){shieldHum.Release();shieldHum=null;}}
  // Tether targets are re-checked every 0.15 s, not every frame.
  if(Time.time>=nextTargets){nextTargets=Time.time+.15f;
   // ToArray copies the keys, so entries can be removed while looping.
   foreach(var target in tethers.Keys.ToArray())if(!target||!ultimate||!active||!BehemothSupport.Allied(emitter.Body,target)||!emitter.Contains(target)){if(tethers[target])tethers[target].Release(0.65f);tethers.Remove(target);}
   if(ultimate&&active){foreach(var b in CharacterBody.readOnlyInstancesList){if(BehemothSupport.Allied(emitter.Body,b)&&emitter.Contains(b)&&!tethers.ContainsKey(b)){var go=new GameObject("Faint thin ally tether");go.transform.SetParent(root.transform,false);var bolt=go.AddComponent<BehemothRedBolt>();bolt.SetAllyTether();bolt.Begin(()=>BehemothHubLightning.Origin(emitter.Body),()=>b?b.corePosition:default(Vector3),BehemothFxPlan.Data.teleportMainBoltWidth*.12f,0,(uint)b.GetInstanceID(),true);tethers.Add(b,bolt);}}}
  }
 }
 void OnDisable(){if(shieldHum)shieldHum.Release();shieldHum=null;if(root)root.SetActive(false);}void OnEnable(){if(root)root.SetActive(true);}
 /// <summary>
 /// Also destroys the textures, materials and mesh copies kept in owned.
 /// </summary>
 void OnDestroy(){if(shieldHum)shieldHum.Release();if(root)Destroy(root);foreach(var item in owned)if(item)Destroy(item);owned.Clear();tethers.Clear();}
}
public sealed class BehemothSupportWave:MonoBehaviour {
 LineRenderer ring;float age,radius;internal void Begin(Vector3 point,float size){transform.position=point;radius=size;ring=BehemothFx.Line(transform,1.3f,Color.red,Color.red);ring.endWidth=1.3f;ring.positionCount=97;ring.loop=true;}
 /// <summary>
 /// The ring grows linearly from zero to full size over one second while its alpha falls from 1 to
 /// 0; it is drawn 1 unit above the start point.
 /// </summary>
 void Update(){age+=Time.deltaTime;if(age>=1){Destroy(gameObject);return;}float r=radius*Mathf.Clamp01(age);ring.startColor=ring.endColor=new Color(2,0.04f,0.08f,1-age);for(int i=0;i<97;i++){float a=i*Mathf.PI/48;ring.SetPosition(i,transform.position+new Vector3(Mathf.Cos(a)*r,1,Mathf.Sin(a)*r));}}
}
/// <summary>
/// Marker component: any child collider carrying it counts as an armor plate.
/// </summary>
public sealed class BehemothSideArmorTag:MonoBehaviour {
}
public sealed class BehemothSideArmor:MonoBehaviour {
 CharacterBody body;Collider[] plates;float nextRefresh,nextImpact;
 void Awake(){body=GetComponent<CharacterBody>();}
 internal bool Blocks(DamageInfo info){
  if(!NetworkServer.active||!BehemothSupportSettings.SideArmorEnabled.Value||!body||!body.healthComponent||!body.healthComponent.alive)return false;
  // The plate list is rebuilt at most once per second and includes inactive children, so plates
  // added or removed later are picked up within a second.
  if(plates==null||Time.time>=nextRefresh){
   nextRefresh=Time.time+1;var tags=GetComponentsInChildren<BehemothSideArmorTag>(true);plates=new Collider[tags.Length];
   for(int i=0;i<tags.Length;i++)plates[i]=tags[i].GetComponent<Collider>();
  }
  if(plates.Length==0)return false;
  Vector3 point=info.position;if(!BehemothSupportRules.Finite(point.x)||!BehemothSupportRules.Finite(point.y)||!BehemothSupportRules.Finite(point.z))return false;
  // First test: the hit point lies within 0.4 m of a plate (0.16 is 0.4 squared).
  foreach(var plate in plates)if(plate&&plate.enabled&&(plate.ClosestPoint(point)-point).sqrMagnitude<=0.16f)return true;
  if(!info.attacker||info.attacker==gameObject)return false;
  var attackerBody=info.attacker.GetComponent<CharacterBody>();Vector3 origin=attackerBody?attackerBody.corePosition:info.attacker.transform.position;Vector3 delta=point-origin;
  if(delta.sqrMagnitude<1E-3f)return false;float distance=delta.magnitude;
  // Second test: a ray from the attacker's core to the hit point, with 0.05 m slack past the
  // point, so a plate between the two blocks the hit.
  Ray ray=new Ray(origin,delta/distance);
  foreach(var plate in plates)if(plate&&plate.enabled&&plate.Raycast(ray,out _,distance+0.05f))return true;
  return false;
 }
 /// <summary>
 /// At most one armor-block effect is broadcast every 0.1 s.
 /// </summary>
 internal void ShowImpact(Vector3 point){if(Time.time<nextImpact)return;nextImpact=Time.time+.1f;BehemothFxMessage.Broadcast(BehemothFxKind.ArmorBlock,body,point,Vector3.up,.3f,1,0,0,0);}
}
public sealed class BehemothArmorImpact:MonoBehaviour {
 MeshRenderer spark;float age;internal void Begin(Vector3 point){transform.position=point;spark=BehemothFx.Shape(transform,new Color(3,0.03f,0.07f));}
 /// <summary>
 /// The spark grows from scale 0.4 to about 1.9 over 0.3 s as its alpha fades to zero.
 /// </summary>
 void Update(){age+=Time.deltaTime;if(age>.3f){Destroy(gameObject);return;}spark.transform.localScale=Vector3.one*(.4f+age*5);BehemothFx.Tint(spark,new Color(3,.05f,.1f,1-age/.3f));}
}
}
