/*
 * Adds a circular radar to each game HUD while any living body carrying a BehemothBodyDriver
 * exists and the radar setting is on. BehemothRadarManager scans every half second, hides or shows
 * existing panels, drops panels whose HUD or panel is gone, and builds a BehemothRadarPanel for
 * each new HUD. BehemothRadarPanel loads its textures and disc geometry in Begin, then redraws
 * unit and chest markers ten times a second. BehemothRadarData reads and validates the binary disc
 * mesh that the panel's disc uses.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothRadarManager : MonoBehaviour {
 readonly Dictionary<HUD,BehemothRadarPanel> panels=new Dictionary<HUD,BehemothRadarPanel>();
 readonly Dictionary<HUD,float> retryAt=new Dictionary<HUD,float>(); float nextScan;
 /// <summary>
 /// Throttled on unscaled time so the scan keeps its half-second pace even when time scale changes
 /// or the game is paused.
 /// </summary>
 void Update(){ if(Time.unscaledTime<nextScan)return; nextScan=Time.unscaledTime+.5f; bool needed=false;
  if(Run.instance && BehemothConfig.RadarEnabled.Value){ foreach(var b in CharacterBody.readOnlyInstancesList) if(b && b.GetComponent<BehemothBodyDriver>() && b.healthComponent.alive){needed=true;break;} }
  // An entry is stale when its HUD or its panel has been destroyed; a panel left behind by a
  // destroyed HUD is destroyed here as well.
  var stale=new List<HUD>(); foreach(var p in panels){ if(!p.Key||!p.Value){ if(p.Value)UnityEngine.Object.Destroy(p.Value.gameObject); stale.Add(p.Key);} else p.Value.gameObject.SetActive(needed); }
  // Stale keys are removed after the loop because a dictionary can't change while it is being
  // enumerated. When no radar is needed the panels stay in the dictionary, already hidden above,
  // so they come back without being rebuilt.
  foreach(var h in stale)panels.Remove(h); if(!needed){BehemothChestRadar.Clear();return;} BehemothChestRadar.Refresh();
  // HUDs that already have a panel, or whose last build failed less than ten seconds ago, are
  // skipped.
  foreach(var hud in UnityEngine.Object.FindObjectsOfType<HUD>()){ if(!hud||panels.ContainsKey(hud)||(retryAt.TryGetValue(hud,out float retry)&&Time.unscaledTime<retry))continue;
   // The object stays inactive until Begin has finished, so a half-built panel never updates or
   // shows.
   var go=new GameObject("Behemoth 250 m radar",typeof(RectTransform)); object main=BehemothApi.Get(hud,"mainContainer"); go.SetActive(false);
   // The parent is the HUD's main container, whether the lookup returns a GameObject or a
   // Component, and otherwise the HUD itself.
   try{var parent=(main as GameObject)?.transform??(main as Component)?.transform??hud.transform;go.transform.SetParent(parent,false);go.layer=LayerIndex.ui.intVal;
    // Pinned to the top-left corner, 28 units right of and below it, as a square whose side is the
    // configured radar diameter.
    var rt=go.GetComponent<RectTransform>();rt.anchorMax=rt.pivot=new Vector2(0,1);rt.anchorMin=new Vector2(0,1);rt.anchoredPosition=new Vector2(28,-28);rt.sizeDelta=Vector2.one*BehemothFeatures.Data.radarDiameter;
    var controller=go.AddComponent<BehemothRadarPanel>();controller.Begin(hud);panels[hud]=controller;retryAt.Remove(hud);go.SetActive(true);
   }catch(Exception e){UnityEngine.Object.Destroy(go);if(!retryAt.ContainsKey(hud))BehemothPlugin.Log.LogError("Behemoth radar initialization failed; the standard HUD remains active: "+e);retryAt[hud]=Time.unscaledTime+10;}
  }
 }
 void OnDestroy(){foreach(var p in panels.Values)if(p)UnityEngine.Object.Destroy(p.gameObject);panels.Clear();retryAt.Clear();}
}
/// <summary>
/// Owns the radar's UI tree and the textures and sprites it loaded. Begin must run first, because
/// Update does nothing until initialized is set.
/// </summary>
public sealed class BehemothRadarPanel : MonoBehaviour {
 HUD hud; RectTransform contacts; BehemothHudData data; Texture2D radarTexture;
 Sprite tank,turret,dot,chest,mask; readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
 /// <summary>
 /// markers and turretMarkers are parallel pools: index i in both lists belongs to the same
 /// contact, and each turret image is a child of its marker.
 /// </summary>
 readonly List<Image> markers=new List<Image>(),turretMarkers=new List<Image>(); float nextUpdate; bool reportedContacts, initialized;
 /// <summary>
 /// Any missing or undecodable file throws out of Begin to the manager's catch. initialized is set
 /// only as the last step, so a partial setup never draws.
 /// </summary>
 internal void Begin(HUD source){hud=source;var root=System.IO.Path.Combine(BehemothAssets.Root,"HUD");data=BehemothRadarData.Load(root);radarTexture=Load(root,"radar.PNG");
  tank=Sprite(root,"BehemothRadarIcon.png");turret=Sprite(root,"BehemothRadarTurret.png");dot=Sprite(root,"ContactDot.png");chest=Sprite(root,"ChestMarker.png");mask=Sprite(root,"RadarMask.png");
  // Everything placed under clip is cut to the shape of the mask sprite, while the mask image
  // itself stays hidden.
  var clip=Rect("Radar circle",transform);var maskImage=clip.gameObject.AddComponent<Image>();maskImage.sprite=mask;maskImage.raycastTarget=false;var m=clip.gameObject.AddComponent<Mask>();m.showMaskGraphic=false;
  var ring=Rect("Original B3D radar disc",clip);var disc=ring.gameObject.AddComponent<BehemothRadarDisc>();disc.Data=data.disc;disc.Texture=radarTexture;disc.color=new Color(.86f,.9f,1,.92f);disc.raycastTarget=false;
  var sweep=Rect("Radar sweep",clip).gameObject.AddComponent<BehemothRadarSweep>();sweep.raycastTarget=false;
  contacts=Rect("Contacts within 250 meters",clip); var label=Rect("Range label",transform);label.anchorMin=label.anchorMax=new Vector2(.5f,0);label.sizeDelta=new Vector2(260,22);label.anchoredPosition=new Vector2(0,-5);
  var t=label.gameObject.AddComponent<Text>();t.text="250 m  •  BEHEMOTH RADAR";t.font=Resources.GetBuiltinResource<Font>("Arial.ttf");t.fontSize=13;t.alignment=TextAnchor.MiddleCenter;t.color=new Color(.65f,.85f,1);t.raycastTarget=false;initialized=true;}
 /// <summary>
 /// The new rect stretches to fill its parent with zero offsets; callers change the anchors when
 /// they need a fixed size.
 /// </summary>
 RectTransform Rect(string name,Transform parent){var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);r.gameObject.layer=LayerIndex.ui.intVal;r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=r.offsetMax=Vector2.zero;return r;}
 /// <summary>
 /// The texture is added to owned before decoding, so OnDestroy can release it even if LoadImage
 /// rejects the data and this method throws.
 /// </summary>
 Texture2D Load(string root,string name){var t=new Texture2D(2,2,TextureFormat.RGBA32,false){name=name,wrapMode=TextureWrapMode.Clamp};owned.Add(t);if(!ImageConversion.LoadImage(t,System.IO.File.ReadAllBytes(System.IO.Path.Combine(root,name))))throw new System.IO.InvalidDataException(name);return t;}
 Sprite Sprite(string root,string name){var t=Load(root,name); var s=UnityEngine.Sprite.Create(t,new UnityEngine.Rect(0,0,t.width,t.height),Vector2.one*.5f);owned.Add(s);return s;}
 /// <summary>
 /// The pool grows only when an index has no marker yet, and later passes reuse the same marker for
 /// that index. Each new marker gets a turret child whose sprite is set once.
 /// </summary>
 Image Marker(int index){if(index<markers.Count)return markers[index];var rt=Rect("Radar contact",contacts);rt.anchorMin=rt.anchorMax=new Vector2(.5f,.5f);rt.pivot=Vector2.one*.5f;var img=rt.gameObject.AddComponent<Image>();img.raycastTarget=false;markers.Add(img);
  var turretRt=Rect("Original rotating turret icon",rt);var turretImage=turretRt.gameObject.AddComponent<Image>();turretImage.sprite=turret;turretImage.raycastTarget=false;turretMarkers.Add(turretImage);return img;}
 /// <summary>
 /// Redraws at most every 0.1 s. With no resolved body for the HUD, every marker is hidden.
 /// </summary>
 void Update(){ if(!initialized||!hud||Time.unscaledTime<nextUpdate)return;nextUpdate=Time.unscaledTime+.1f;var body=BehemothHudBody.Resolve(hud);
  if(!body){foreach(var m in markers)m.gameObject.SetActive(false);return;}
  // The radar is drawn with a fixed heading of zero, and contacts fill up to 47% of the diameter.
  // A 200-unit diameter gives a maximum radius of 94.
  float self=0,maxRadius=BehemothFeatures.Data.radarDiameter*.47f;int used=0;
  // Dead bodies and bodies with no team, TeamIndex.None or Neutral never get a marker.
  foreach(var b in CharacterBody.readOnlyInstancesList){if(!b||!b.healthComponent||!b.healthComponent.alive||!b.teamComponent||b.teamComponent.teamIndex==TeamIndex.None||b.teamComponent.teamIndex==TeamIndex.Neutral)continue;
   // Only the horizontal x/z offset decides whether a contact is in range, so height difference is
   // ignored.
   Vector3 d=b.corePosition-body.corePosition;if(!BehemothRules.InRadar(d.x,d.z,BehemothFeatures.Data.radarRange))continue;bool behemoth=b.GetComponent<BehemothBodyDriver>();bool ally=body.teamComponent&&b.teamComponent.teamIndex==body.teamComponent.teamIndex;
   var img=Marker(used);var weapon=turretMarkers[used++];img.gameObject.SetActive(true);img.sprite=behemoth?tank:dot;weapon.gameObject.SetActive(behemoth);
   BehemothRules.RadarPoint(d.x,d.z,self,BehemothFeatures.Data.radarRange,maxRadius,out float x,out float y);img.rectTransform.anchoredPosition=new Vector2(x,y);
   // A Behemoth marker is at least the configured tank size, or its scaled length if larger.
   // Length 10 on a 94-unit radius over 250 m gives 3.76, so the configured size wins. Otherwise
   // the player's own body is 11, other players 8 and everything else 6.
   float minimumVisual=behemoth?Mathf.Max(BehemothConfig.RadarTankMarker.Value,BehemothConfig.Length*maxRadius/BehemothFeatures.Data.radarRange):(b==body?11:b.isPlayerControlled?8:6);
   img.rectTransform.sizeDelta=Vector2.one*minimumVisual;
   float facing=b.GetComponent<ModelLocator>()&&b.GetComponent<ModelLocator>().modelBaseTransform?b.GetComponent<ModelLocator>().modelBaseTransform.eulerAngles.y:b.transform.eulerAngles.y;
   // World yaw turns clockwise seen from above, while a UI z rotation turns counterclockwise, so
   // the facing is negated.
   img.rectTransform.localRotation=behemoth?Quaternion.Euler(0,0,self-facing):Quaternion.identity;
   img.color=behemoth?new Color(1f,.18f,.54f,1):b==body?Color.white:ally?new Color(.15f,.9f,1,1):new Color(1,.15f,.12f,1);
   // Without a turret rig the turret yaw falls back to facing, which gives the turret icon zero
   // relative rotation.
   if(behemoth){ var driver=b.GetComponent<BehemothBodyDriver>(); float turretYaw=driver&&driver.Rig&&driver.Rig.turretYaw?driver.Rig.turretYaw.eulerAngles.y:facing;
    // The turret icon is a child of the hull marker, so its angle is relative to the hull. Facing
    // 90 and turret 120 gives -30 here, and the icon ends up at -120 overall.
    weapon.rectTransform.localRotation=Quaternion.Euler(0,0,Mathf.DeltaAngle(turretYaw,facing));weapon.color=img.color;}
   // Moving the player's own marker to the end of the sibling list draws it above all other
   // contacts.
   if(b==body)img.transform.SetAsLastSibling();
  }
  // Chest markers share the unit marker pool but hide their turret child. Putting them first among
  // siblings draws them beneath unit markers.
  foreach(var contact in BehemothChestRadar.Contacts){if(!BehemothChestRadar.Available(contact.Chest))continue;Vector3 d=contact.Chest.transform.position-body.corePosition;if(!BehemothRules.InRadar(d.x,d.z,BehemothFeatures.Data.radarRange))continue;var img=Marker(used);turretMarkers[used++].gameObject.SetActive(false);img.gameObject.SetActive(true);img.sprite=chest;
   BehemothRules.RadarPoint(d.x,d.z,self,BehemothFeatures.Data.radarRange,maxRadius,out float x,out float y);img.rectTransform.anchoredPosition=new Vector2(x,y);
   img.rectTransform.sizeDelta=Vector2.one*(contact.Legendary?12:10);img.rectTransform.localRotation=Quaternion.identity;img.color=contact.Legendary?new Color(1,.43f,.035f):new Color(1,.92f,.08f);img.transform.SetAsFirstSibling();}
  // Pool entries that weren't used in this pass are hidden. The bind message is logged only once
  // for each panel.
  for(int i=used;i<markers.Count;i++)markers[i].gameObject.SetActive(false);if(!reportedContacts){reportedContacts=true;BehemothPlugin.Log.LogInfo("Behemoth radar bound: "+body.name+", visible contacts="+used+", range=250 m; chest markers and independent turret enabled.");}}
 /// <summary>
 /// Destroys every texture and sprite that Load and Sprite created.
 /// </summary>
 void OnDestroy(){foreach(var o in owned)if(o)UnityEngine.Object.Destroy(o);owned.Clear();}
}
[System.Serializable] internal sealed class BehemothHudMesh { public Vector2[] vertices; public Vector2[] uv; public int[] triangles; }
[System.Serializable] internal sealed class BehemothHudData { public string version; public BehemothHudMesh disc; }
/// <summary>
/// Expects a fixed layout: a header, then 18 vertices of x, y, u and v floats, then 48 triangle
/// indices. Any deviation throws instead of returning a partial mesh.
/// </summary>
internal static class BehemothRadarData { internal static BehemothHudData Load(string root) {
  var path=System.IO.Path.Combine(root,"radar_geometry.bin"); if(!System.IO.File.Exists(path))throw new System.IO.InvalidDataException("Missing radar geometry: "+path+". Install the complete 0.3.5 package.");
  // The header holds a tag, schema 1, and the counts 18 and 48. Short-circuit evaluation stops
  // reading at the first mismatch.
  using(var reader=new System.IO.BinaryReader(System.IO.File.OpenRead(path))){if(reader.ReadUInt32()!=0x4452474D||reader.ReadInt32()!=1||reader.ReadInt32()!=18||reader.ReadInt32()!=48)throw new System.IO.InvalidDataException("Invalid radar geometry header: "+path);
   var mesh=new BehemothHudMesh{vertices=new Vector2[18],uv=new Vector2[18],triangles=new int[48]};
   // Positions must lie within a half-unit square around the centre, with .001 of tolerance, and
   // UVs within 0 to 1.
   for(int i=0;i<18;i++){float x=reader.ReadSingle(),y=reader.ReadSingle(),u=reader.ReadSingle(),v=reader.ReadSingle();if(!Finite(x)||!Finite(y)||!Finite(u)||!Finite(v)||Math.Abs(x)>.501f||Math.Abs(y)>.501f||u<0||u>1||v<0||v>1)throw new System.IO.InvalidDataException("Invalid radar vertex: "+path);mesh.vertices[i]=new Vector2(x,y);mesh.uv[i]=new Vector2(u,v);}
   for(int i=0;i<48;i++){int index=reader.ReadInt32();if(index<0||index>=18)throw new System.IO.InvalidDataException("Invalid radar triangle: "+path);mesh.triangles[i]=index;}
   // Bytes left over after the last index are treated as corruption.
   if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new System.IO.InvalidDataException("Unexpected radar trailing data: "+path);return new BehemothHudData{version="binary schema 1",disc=mesh};}
 } static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);}
}
