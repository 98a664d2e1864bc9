/*
 * Holds the shared visual state for the effects: one glow material, an octahedron mesh, a
 * per-frame view camera and registries of live effect objects. Receive dispatches each incoming
 * effect message by kind, either to ally handling, to a shield component on the owner, or to a new
 * effect object whose component is started with the message's fields. Objects made through New are
 * tracked so that ClearTransient can destroy them with the registries and other static caches, and
 * Shutdown also frees the shared assets. BehemothBurstFx is a short self-destroying burst built
 * from octahedron shapes.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothFx {
 /// <summary>
 /// Maps message ids to live effects; EndFlying removes entries and ClearTransient empties them
 /// all.
 /// </summary>
 static readonly Dictionary<uint,BehemothFlyingFx> Flying=new Dictionary<uint,BehemothFlyingFx>();
 static readonly Dictionary<uint,BehemothStormVisual> Charging=new Dictionary<uint,BehemothStormVisual>();
 static readonly Dictionary<uint,BehemothStormBolt> StormBolts=new Dictionary<uint,BehemothStormBolt>();
 /// <summary>
 /// Effect roots created through New; destroyed entries are purged on each New.
 /// </summary>
 static readonly List<GameObject> Active=new List<GameObject>();
 internal static Material Glow;internal static Mesh Octahedron;
 static int cameraFrame=-1;static Camera cached;static Camera[] cameras=new Camera[8];
 /// <summary>
 /// Resolved at most once per frame. Camera.main is preferred; otherwise the enabled camera with
 /// the highest depth that renders to the screen (no target texture) is used. The buffer grows to
 /// the next power of two when there are more cameras than slots. A null result is looked up again
 /// next frame.
 /// </summary>
 internal static Camera ViewCamera{get{if(cameraFrame==Time.frameCount)return cached;cameraFrame=Time.frameCount;cached=Camera.main;if(cached)return cached;if(Camera.allCamerasCount>cameras.Length)cameras=new Camera[Mathf.NextPowerOfTwo(Camera.allCamerasCount)];int count=Camera.GetAllCameras(cameras);float best=float.NegativeInfinity;for(int i=0;i<count;i++)if(cameras[i]&&cameras[i].enabled&&!cameras[i].targetTexture&&cameras[i].depth>best){cached=cameras[i];best=cached.depth;}return cached;}}

 internal static void Prepare(){
  // When both shared assets exist, only the sprite and shell-mesh setup is re-checked.
  if(Glow&&Octahedron){BehemothFxSprites.Ensure();BehemothShellProfile.EnsureMesh();return;}
  if(Glow)Object.Destroy(Glow);
  Glow=BehemothFxMaterials.Create("Behemoth FX Glow",Texture2D.whiteTexture,3000,true);
  // Six axis points and 24 indices forming eight triangles make an octahedron of radius 0.5.
  Vector3[] axes={Vector3.up,Vector3.right,Vector3.forward,Vector3.left,Vector3.back,Vector3.down};int[] faces={0,2,1,0,3,2,0,4,3,0,1,4,5,1,2,5,2,3,5,3,4,5,4,1};
  Vector3[] vertices=new Vector3[faces.Length];int[] triangles=new int[faces.Length];Color[] colors=new Color[faces.Length];
  // Each triangle gets its own vertices, so RecalculateNormals yields flat faces with hard edges.
  for(int i=0;i<faces.Length;i++){vertices[i]=axes[faces[i]]*.5f;triangles[i]=i;colors[i]=Color.white;}
  Octahedron=new Mesh{name="Behemoth Angular Blast",vertices=vertices,triangles=triangles,colors=colors};Octahedron.RecalculateNormals();Octahedron.RecalculateBounds();
  BehemothFxSprites.Ensure();
  BehemothShellProfile.EnsureMesh();
  BehemothPlugin.Log.LogInfo("Behemoth FX ready: shader="+Glow.shader.name+", shell/charge/lightning/impact textures loaded.");
 }

 internal static void Receive(BehemothFxMessage m){
  // Ally kinds are handed off before any actor lookup or asset preparation.
  if(m.Kind==BehemothFxKind.AllyShot||m.Kind==BehemothFxKind.AllyImpact||m.Kind==BehemothFxKind.AllyDeploy||m.Kind==BehemothFxKind.AllyAim||m.Kind==BehemothFxKind.AllyShellSync){BehemothAllyFx.Receive(m);return;}
  GameObject actorObject=FindActor(m.Owner);CharacterBody actorBody=actorObject?actorObject.GetComponent<CharacterBody>():null;
  // Shield status only updates an existing emitter on the owner and never creates visuals, so it
  // returns before Prepare.
  if(m.Kind==BehemothFxKind.ShieldStatus){BehemothShieldEmitter target=actorObject?actorObject.GetComponent<BehemothShieldEmitter>():null;if(target)target.ReceiveStatus(m.Size,m.Life);return;}
  Prepare();
  // Reuses the body's charge component when it has one, so repeated messages restart it instead of
  // adding another.
  if(m.Kind==BehemothFxKind.HubCharge){if(actorBody){BehemothHubChargeFx visual=actorBody.GetComponent<BehemothHubChargeFx>();if(!visual)visual=actorBody.gameObject.AddComponent<BehemothHubChargeFx>();visual.Begin(m.Life);}return;}
  if(m.Kind==BehemothFxKind.ArmorBlock){New("Behemoth side shield absorption").AddComponent<BehemothArmorImpact>().Begin(m.Position);return;}
  // The discharge sound plays only when Emitter is 0; the config option chooses between the dry
  // and echo clips.
  if(m.Kind==BehemothFxKind.HubLightning){GameObject target=FindActor(m.Target);BehemothHubArc arc=New("Behemoth hub lightning discharge").AddComponent<BehemothHubArc>();arc.Begin(actorBody,target?target.GetComponent<CharacterBody>():null,m.Position,m.End,m.Id);if(m.Emitter==0)BehemothAudio.Play(BehemothConfig.ClearAntiAir.Value?"AntiAirDry":"AntiAirEcho",m.Position,false,null,1,true,1,0);return;}
  if(m.Kind==BehemothFxKind.SupportPulse){New("Behemoth support wave").AddComponent<BehemothSupportWave>().Begin(m.Position,m.Size);return;}
  // Departure and arrival get separate seeds (Id*2 and Id*2+1), so the two ends do not look
  // identical.
  if(m.Kind==BehemothFxKind.Teleport){New("Behemoth lightning departure").AddComponent<BehemothLightningTeleportFx>().Begin(m.Position,m.Size,m.Id*2);New("Behemoth lightning arrival").AddComponent<BehemothLightningTeleportFx>().Begin(m.End,m.Size,m.Id*2+1);BehemothAudio.Play("Teleport",m.Position,false,null,1,false,1,0);return;}
 }

 internal static GameObject New(string name){Active.RemoveAll(x=>!x);GameObject g=new GameObject(name);Active.Add(g);return g;}
 /// <summary>
 /// Id 0 means no actor. The server-side lookup is tried first while a server is active, then the
 /// client-side one.
 /// </summary>
 static GameObject FindActor(uint id){if(id==0)return null;NetworkInstanceId actorId=new NetworkInstanceId(id);GameObject actor=NetworkServer.active?NetworkServer.FindLocalObject(actorId):null;return actor?actor:ClientScene.FindLocalObject(actorId);}
 internal static MeshRenderer Shape(Transform parent,Color color){GameObject g=new GameObject("Angular Energy");g.transform.SetParent(parent,false);g.AddComponent<MeshFilter>().sharedMesh=Octahedron;MeshRenderer r=g.AddComponent<MeshRenderer>();r.sharedMaterial=Glow;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;Tint(r,color);return r;}
 /// <summary>
 /// The same colour is written under four property names, for whichever of them the material's
 /// shader reads. A new block each call replaces any block set before.
 /// </summary>
 internal static void Tint(Renderer r,Color color){MaterialPropertyBlock block=new MaterialPropertyBlock();block.SetColor("_Color",color);block.SetColor("_TintColor",color);block.SetColor("_EmColor",color);block.SetColor("_EmissionColor",color);r.SetPropertyBlock(block);}
 /// <summary>
 /// The width tapers from the given value to zero. The 16 default points are overridden by callers
 /// that need more, such as the 49-point shell traces.
 /// </summary>
 internal static LineRenderer Line(Transform parent,float width,Color start,Color end){GameObject g=new GameObject("Shell Trail");g.transform.SetParent(parent,false);LineRenderer line=g.AddComponent<LineRenderer>();line.sharedMaterial=Glow;line.useWorldSpace=true;line.startWidth=width;line.endWidth=0;line.startColor=start;line.endColor=end;line.positionCount=16;line.numCapVertices=2;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;return line;}
 internal static void EndFlying(uint id){Flying.Remove(id);}
 /// <summary>
 /// Resets every registry, the ally and message state and the camera cache, so nothing from the
 /// previous scene is reused.
 /// </summary>
 internal static void ClearTransient(){BehemothAllyFx.Clear();BehemothAllyScaling.Clear();foreach(GameObject g in Active)if(g)Object.Destroy(g);Active.Clear();Flying.Clear();Charging.Clear();StormBolts.Clear();BehemothFxMessage.Reset();BehemothMegaBombFx.ResetScene();cached=null;cameraFrame=-1;}
 internal static void Shutdown(){ClearTransient();if(Glow)Object.Destroy(Glow);if(Octahedron)Object.Destroy(Octahedron);Glow=null;Octahedron=null;BehemothFxSprites.Shutdown();BehemothShellProfile.Shutdown();}
}

public sealed class BehemothBurstFx:MonoBehaviour{
 MeshRenderer[] puffs;Vector3[] directions;float age,life,radius;
 /// <summary>
 /// Steps of 2.399963 rad spread the puffs evenly around the centre. The vertical part cycles
 /// through thirteen levels between 0.2 and 1.0, so puffs rise at varied heights.
 /// </summary>
 internal void Begin(Vector3 point,float duration,float size,int count){transform.position=point;life=duration;radius=size;puffs=new MeshRenderer[count];directions=new Vector3[count];for(int i=0;i<count;i++){float angle=i*2.399963f;directions[i]=new Vector3(Mathf.Cos(angle),.2f+.8f*(i*7%13/13f),Mathf.Sin(angle));puffs[i]=BehemothFx.Shape(transform,Color.white);puffs[i].transform.localRotation=Quaternion.Euler(i*33,i*51,i*17);}}
 /// <summary>
 /// Expansion follows the square root of 3p and is full by a third of the life. Colour reaches red
 /// at p=0.4. Alpha is (1-p)*1.4, so it stays opaque until about p=0.29 and then fades to zero at
 /// the end.
 /// </summary>
 void Update(){age+=Time.deltaTime;if(age>=life){Destroy(gameObject);return;}float p=age/life,expansion=Mathf.Pow(Mathf.Clamp01(p*3),.5f);for(int i=0;i<puffs.Length;i++){puffs[i].transform.localPosition=directions[i]*radius*expansion*.7f+Vector3.up*p*radius*.35f;puffs[i].transform.localScale=Vector3.one*radius*(.28f+.12f*(i%3))*expansion;Color color=Color.Lerp(Color.white,new Color(1,.035f,.12f,1),Mathf.Clamp01(p*2.5f));color.a=Mathf.Clamp01((1-p)*1.4f);BehemothFx.Tint(puffs[i],color);}}
}
}
