/*
 * Loads ally vehicle assets from JSON descriptions and PNG textures and builds one hidden,
 * scene-persistent prefab hierarchy per ally kind, using a material taken from the Commando body's
 * renderers as the base; the Titan kind is delegated. Each hierarchy has a turret yaw node, a gun
 * pitch node, a muzzle and, for the Megaron, named spike nodes that the Megaron AI looks up. Every
 * created texture, mesh, material and root is recorded so Shutdown can destroy them and clear the
 * lookup tables, after which Build can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace NormeRix.Behemoth.Runtime010 {
[System.Serializable] sealed class BehemothAllySurface { public string part,name,texture,emissionTexture,rawAlbedo,rawEmission; public Color tint, emissionTint; public bool fullBright,wheel; public Vector3 nodePivot; public Vector3[] vertices, normals; public Color[] colors; public Vector2[] uv; public int[] indices; }
[System.Serializable] sealed class BehemothAllyModel {
 public int schema; public string kind; public float width,height,length,shellLength; public Vector3 mount,gunPivot,barrelForward,muzzle; public Vector3[] spikeTips;
 public Vector3[] shellSection; public BehemothAllySurface[] surfaces;
}
static class BehemothAllyAssets {
 internal static readonly Dictionary<BehemothAllyKind,BehemothAllyModel> Data=new Dictionary<BehemothAllyKind,BehemothAllyModel>();
 internal static readonly Dictionary<BehemothAllyKind,GameObject> Models=new Dictionary<BehemothAllyKind,GameObject>();
 internal static readonly Dictionary<BehemothAllyKind,Texture2D> Portraits=new Dictionary<BehemothAllyKind,Texture2D>();
 static readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
 /// <summary>
 /// Starts as a 2x2 placeholder that LoadImage replaces; an undecodable file throws, and a missing
 /// file throws from ReadAllBytes.
 /// </summary>
 static Texture2D Texture(string directory,string name){var t=new Texture2D(2,2,TextureFormat.RGBA32,true){name=name};t.wrapMode=TextureWrapMode.Repeat;t.filterMode=FilterMode.Trilinear;if(!t.LoadImage(File.ReadAllBytes(Path.Combine(directory,name)))) throw new InvalidDataException("Invalid ally texture "+name);owned.Add(t);return t;}
 internal static void Build(){
  // A non-empty Models table makes later calls return at once. The first renderer material found
  // on the Commando model becomes the base for every ally surface, and Build fails if there is
  // none.
  if(Models.Count!=0)return; var commandoBody=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"); var loc=commandoBody?commandoBody.GetComponent<ModelLocator>():null; var commandoModel=loc?loc.modelTransform.GetComponent<CharacterModel>():null; Material material=null; if(commandoModel)foreach(var info in commandoModel.baseRendererInfos){if(info.defaultMaterial){material=info.defaultMaterial;break;}} if(!material)throw new InvalidOperationException("Native ally surface material unavailable.");
  foreach(BehemothAllyKind kind in Enum.GetValues(typeof(BehemothAllyKind))){
   if(kind==BehemothAllyKind.Titan){BehemothTitanAssets.Register(material);continue;}
   // Accepts only schema 2 or 3, between 1 and 128 surfaces and a finite height in (0, 100].
   var sourceDir=Path.Combine(BehemothAssets.Root,"Vehicles"); var model=JsonUtility.FromJson<BehemothAllyModel>(File.ReadAllText(Path.Combine(sourceDir,kind+".json"))); if(model==null||(model.schema!=2&&model.schema!=3)||model.surfaces==null||model.surfaces.Length<1||model.surfaces.Length>128||!BehemothRules.Finite(model.height)||model.height<=0f||model.height>100f) throw new InvalidDataException("Invalid ally model "+kind+"; install the complete matching update.");
   Portraits.Add(kind,Texture(BehemothAssets.Root,"HUD/Ally"+kind+".png"));
   var root=new GameObject("Behemoth Ally "+kind); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); owned.Add(root);
   // Nodes are placed relative to their parent, so the pitch node gets gunPivot minus mount and
   // ends up at gunPivot in model space.
   var yaw=BehemothAssets.Child(root.transform,"AllyTurretYaw",model.mount); var pitch=BehemothAssets.Child(yaw,"AllyGunPitch",model.gunPivot-model.mount);
   if(kind==BehemothAllyKind.Megaron&&model.spikeTips!=null)for(int i=0;i<model.spikeTips.Length;i++)BehemothAssets.Child(yaw,"AllyMegaronSpike"+i,model.spikeTips[i]-model.mount);
   int n=0;
   foreach(var surface in model.surfaces){
    // Caps vertices at 65535 to fit 16-bit mesh indices, needs whole triangles, and requires one
    // normal, UV and color per vertex.
    if(surface.vertices==null||surface.vertices.Length<3||surface.vertices.Length>65535||surface.indices==null||surface.indices.Length%3!=0||surface.normals==null||surface.normals.Length!=surface.vertices.Length||surface.uv==null||surface.uv.Length!=surface.vertices.Length||surface.colors==null||surface.colors.Length!=surface.vertices.Length)throw new InvalidDataException("Invalid ally surface "+kind);
    foreach(var p in surface.vertices)if(!BehemothRules.Finite(p.x)||!BehemothRules.Finite(p.y)||!BehemothRules.Finite(p.z))throw new InvalidDataException("Nonfinite ally geometry");foreach(var i in surface.indices)if(i<0||i>=surface.vertices.Length)throw new InvalidDataException("Invalid ally triangle");
    // Vertices are moved so their pivot becomes the origin of the node they hang under. For
    // example, a Gun vertex at gunPivot+(0,0,1) becomes (0,0,1) under the pitch node, which sits
    // at gunPivot, so the mesh renders where authored but rotates about the pivot.
    var vertices=(Vector3[])surface.vertices.Clone(); Vector3 pivot=surface.wheel?surface.nodePivot:surface.part=="Gun"?model.gunPivot:surface.part=="Turret"?model.mount:Vector3.zero; for(int i=0;i<vertices.Length;i++)vertices[i]-=pivot;
    var mesh=new Mesh{name=kind+" "+surface.name,vertices=vertices,normals=surface.normals,colors=surface.colors,uv=surface.uv}; mesh.SetTriangles(surface.indices,0); mesh.RecalculateBounds(); owned.Add(mesh);
    Material mat;
    // Schema 3 uses white when no raw texture is named. Tangents lie perpendicular to each normal
    // in the horizontal plane, e.g. normal (0,0,1) gives (-1,0,0), and switch axes for
    // near-vertical normals to avoid a zero vector.
    if(model.schema==3){var hull=string.IsNullOrEmpty(surface.rawAlbedo)?Texture2D.whiteTexture:Texture(sourceDir,surface.rawAlbedo);var mask=string.IsNullOrEmpty(surface.rawEmission)?Texture2D.whiteTexture:Texture(sourceDir,surface.rawEmission);mat=BehemothAllyTextureMaterial.Create(kind+" "+surface.name+" original hull/mask",hull,mask,surface.tint,surface.emissionTint,surface.fullBright,material);owned.Add(mat);var tangents=new Vector4[surface.normals.Length];for(int i=0;i<tangents.Length;i++){var normal=surface.normals[i];var tangent=(Mathf.Abs(normal.y)<.99f?new Vector3(-normal.z,0,normal.x):new Vector3(0,normal.z,-normal.y)).normalized;tangents[i]=new Vector4(tangent.x,tangent.y,tangent.z,1f);}mesh.tangents=tangents;}
    else{
     // Schema 2 clones the base material and sets each property only if the shader has it. Medium
     // surfaces other than Base and full-bright ones get a fixed brown tint, and normal maps are
     // reset to the flat default.
     mat=new Material(material){name=kind+" "+surface.name+" original layers"}; owned.Add(mat); mat.SetTexture("_MainTex",Texture(sourceDir,surface.texture));mat.SetTextureScale("_MainTex",Vector2.one);mat.SetTextureOffset("_MainTex",Vector2.zero);BehemothSurfaceAppearance.Opaque(mat,2000);if(mat.HasProperty("_Color"))mat.SetColor("_Color",kind==BehemothAllyKind.Medium&&surface.part!="Base"&&!surface.fullBright?new Color(.548f,.435f,.394f,1f):Color.white);if(mat.HasProperty("_EmColor"))mat.SetColor("_EmColor",Color.white);if(mat.HasProperty("_EmPower"))mat.SetFloat("_EmPower",surface.fullBright?1f:.85f);if(mat.HasProperty("_EmTex")){mat.SetTexture("_EmTex",Texture(sourceDir,surface.emissionTexture));mat.SetTextureScale("_EmTex",Vector2.one);mat.SetTextureOffset("_EmTex",Vector2.zero);}foreach(var name in new[]{"_EliteIndex"})if(mat.HasProperty(name))mat.SetFloat(name,0);if(mat.HasProperty("_Fade"))mat.SetFloat("_Fade",1);foreach(var name in new[]{"_NormalTex","_NormalMap","_BumpMap"})if(mat.HasProperty(name))mat.SetTexture(name,Texture2D.normalTexture);foreach(var name in new[]{"_SpecularStrength","_RimPower","_RimStrength"})if(mat.HasProperty(name))mat.SetFloat(name,0);if(mat.HasProperty("_VertexColorOn"))mat.SetFloat("_VertexColorOn",1);mat.EnableKeyword("VERTEXCOLOR");}
    // Wheel surfaces sit at their node pivot under the root, matching the pivot subtracted from
    // their vertices.
    var parent=surface.part=="Gun"?pitch:surface.part=="Turret"?yaw:root.transform; var target=BehemothAssets.Child(parent,surface.name+"__Surface_"+(n++),surface.wheel?surface.nodePivot:Vector3.zero); target.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;var target_renderer=target.gameObject.AddComponent<MeshRenderer>();target_renderer.sharedMaterial=mat;target_renderer.shadowCastingMode=ShadowCastingMode.On;
   }
   BehemothAssets.Child(pitch,"AllyMuzzle",model.muzzle-model.gunPivot); Data.Add(kind,model); Models.Add(kind,root);
  }
 }
 /// <summary>
 /// Titan assets are released first; clearing Models re-enables Build.
 /// </summary>
 internal static void Shutdown(){BehemothTitanAssets.Shutdown();foreach(var o in owned)if(o)UnityEngine.Object.Destroy(o);owned.Clear();Data.Clear();Models.Clear();Portraits.Clear();}
}
}
