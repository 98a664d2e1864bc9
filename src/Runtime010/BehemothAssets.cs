/*
 * Builds the Behemoth model once as a hidden, persistent template: it reads a binary mesh file and
 * PNG textures under Root and derives materials from a donor material. It also loads the portrait
 * and skill icons. Every Unity object it creates goes into owned, so Shutdown can destroy all of
 * them and clear Model, letting Build run again. The model file holds a tag, version 1 and exactly
 * four nodes, each with vertex data and up to six surfaces.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
namespace NormeRix.Behemoth.Runtime010 ;
internal static class BehemothAssets {
 internal static string Root; internal static GameObject Model; internal static Material BodyMaterial,GlowMaterial;
 internal static Texture2D Portrait; internal static Sprite Icon, SingleIcon, TripleIcon, TeleportIcon, StormIcon;
 internal static void Build(Material donor) {
  // A non-null Model means the build is done, and Root must be set first. The geometry loaders run
  // before any mesh work.
  if(Model) return; BehemothShellProfile.Load(Root); BehemothHullGeometry.Load(Root); BehemothHubGeometry.Load(Root);
  // Slots are indexed by brush number 1 to 5; slot 0 stays empty because surface validation
  // rejects brush 0.
  Material[]mats=new Material[6];
  mats[1]=BodyMaterial=new Material(donor){name="Behemoth original body"}; owned.Add(BodyMaterial);
    Texture(BodyMaterial,"_MainTex",LoadTexture("BehemothHullComposite.png"));
    Texture(BodyMaterial,"_EmTex",LoadTexture("TANK_REDADD.PNG"));
    ColorValue(BodyMaterial,"_Color",Color.white); ColorValue(BodyMaterial,"_EmColor",Color.red); Float(BodyMaterial,"_EmPower",2f);
    BehemothSurfaceAppearance.Opaque(BodyMaterial,2000); Float(BodyMaterial,"_VertexColorOn",1f); BodyMaterial.EnableKeyword("VERTEXCOLOR");
    mats[2]=Emissive(donor,"M_GLOW_28.PNG",Color.white,3f); mats[3]=GlowMaterial=HubMaterial(donor);
    mats[4]=Transparent("Behemoth glowing tread shields","TANK_SHIELD_RED_ALPHA.png",new Color(1f,.015f,.08f,.65f));
    mats[5]=Transparent("Behemoth inner red armour","M_GLOW_19.png",new Color(.7f,0,.09f,.25f));
  // The template is inactive and survives scene loads.
  Model=new GameObject("BehemothModel"); Model.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(Model); owned.Add(Model);
  Transform ground=Child(Model.transform,"GroundOffset",new Vector3(0,-0.022227049f,0));
  Transform body=Child(ground,"tankbase",Vector3.zero), turretYaw=Child(ground,"TurretYaw",new Vector3(0,.1f,0));
  Child(turretYaw,"GunRecoil",Vector3.zero); Child(turretYaw,"GunPitch",Vector3.zero);
  using(var r=new BinaryReader(File.OpenRead(Path.Combine(Root,"behemoth_model.bin")))){
   // The file must start with the ASCII tag "BHMT" and then an int32 version of 1.
   if(Encoding.ASCII.GetString(r.ReadBytes(4))!="BHMT" || r.ReadInt32()!=1)throw new InvalidDataException("Wrong Behemoth model schema.");
   int nodes=r.ReadInt32(); if(nodes!=4)throw new InvalidDataException("Behemoth needs chassis, shields, wheels and hub.");
   for(int node=0;node<nodes;node++){
    int ncount=r.ReadInt32(); if(ncount<1||ncount>64)throw new InvalidDataException("Invalid Behemoth node name.");
    string name=Encoding.UTF8.GetString(r.ReadBytes(ncount)); int vertices=r.ReadInt32(), surfaces=r.ReadInt32();
    if(vertices<3||vertices>65535||surfaces<1||surfaces>6)throw new InvalidDataException("Invalid Behemoth mesh counts.");
    var P=new Vector3[vertices];var N=new Vector3[vertices];var U=new Vector2[vertices];var U2=new Vector2[vertices];var C=new Color[vertices];
    // Each vertex is 15 floats, 60 bytes: position, normal, two UV pairs and an RGBA colour.
    for(int v=0;v<vertices;v++){P[v]=ReadVector(r);N[v]=ReadVector(r);U[v]=new Vector2(r.ReadSingle(),r.ReadSingle());U2[v]=new Vector2(r.ReadSingle(),r.ReadSingle());C[v]=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
    bool hub=name=="HUB";
    // TurretYaw sits 0.1 up, so hub vertices are lowered 0.1 to keep the hub at its authored
    // height while it turns with the turret.
    if(hub)for(int v=0;v<vertices;v++)P[v]-=new Vector3(0f,.1f,0f);
    // The hub goes under TurretYaw as turretbase, node "A" becomes sidearmor, and every other node
    // keeps its own name under tankbase.
    Transform role=Child(hub?turretYaw:body,hub?"turretbase":(name=="A"?"sidearmor":name),Vector3.zero);
    // Brush must be 1 to 5 and the index count a multiple of three between 3 and 100000.
    for(int surface=0;surface<surfaces;surface++){int brush=r.ReadInt32(),indices=r.ReadInt32();if(brush<1||brush>5||indices<3||indices>100000||indices%3!=0)throw new InvalidDataException("Invalid Behemoth surface.");
     var I=new int[indices];for(int i=0;i<indices;i++){I[i]=r.ReadInt32();if(I[i]<0||I[i]>=vertices)throw new InvalidDataException("Invalid Behemoth vertex.");}
     // Each surface is its own mesh with the node's full vertex arrays and only that brush's
     // triangles.
     var mesh=new Mesh(){name=name+" brush "+brush,vertices=P,normals=N,uv=U,uv2=U2,colors=C}; mesh.SetTriangles(I,0);mesh.RecalculateBounds();mesh.RecalculateTangents();owned.Add(mesh);
     var child=Child(role,"Surface"+brush,Vector3.zero);
     // Brushes 4 and 5 are the transparent shield and armour layers and render the mesh directly.
     if(brush>=4){
      child.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
      var renderer=child.gameObject.AddComponent<MeshRenderer>();
      renderer.sharedMaterial=mats[brush]; renderer.shadowCastingMode=ShadowCastingMode.Off;
     } else {
      // Opaque brushes render a clone whose vertices are moved by BehemothRenderSeparation at the
      // effective scale, over a solid underlay that keeps the original mesh.
      var aspect=UnityEngine.Object.Instantiate(mesh);aspect.name=mesh.name+" Aspect Surface";aspect.vertices=BehemothRenderSeparation.Vertices(P,N,BehemothConfig.EffectiveScale);aspect.RecalculateBounds();owned.Add(aspect);
      child.gameObject.AddComponent<MeshFilter>().sharedMesh=aspect;
      var renderer=child.gameObject.AddComponent<MeshRenderer>();
      renderer.sharedMaterial=mats[brush]; renderer.shadowCastingMode=ShadowCastingMode.Off;
      var underlay=Child(child,"SolidUnderlay",Vector3.zero);
      underlay.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
      var solidRenderer=underlay.gameObject.AddComponent<MeshRenderer>();
      var solid=BehemothSurfaceAppearance.SolidMaterial(mats[brush]);owned.Add(solid);solidRenderer.sharedMaterial=solid;
      underlay.gameObject.AddComponent<BehemothSurfaceAppearance>().Bind(renderer,solidRenderer);
     }
    }}
   // Any bytes left after the last node make the file invalid.
   if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unexpected Behemoth model trailing data.");}
  // Marker offsets are in unscaled model units; the next line's localScale scales them with the
  // mesh.
  Child(ground,"BodyCenter",new Vector3(0,8f,0));Child(ground,"AimOrigin",new Vector3(0,16f,3f));Child(ground,"Head",new Vector3(0,148f,0));Child(turretYaw,"muzzle",new Vector3(0,164f,0));Child(turretYaw,"BarrelFace",new Vector3(0,164f,0));
  BehemothFeatures.AddMarkers(Model.transform); Model.transform.localScale=Vector3.one*BehemothConfig.EffectiveScale;
  Portrait=LoadTexture("BehemothPortrait.png");Icon=Sprite.Create(Portrait,new Rect(0,0,Portrait.width,Portrait.height),Vector2.one*.5f);owned.Add(Icon);
  SingleIcon=SkillIcon("HubLightning");TripleIcon=SkillIcon("SupportPulse");TeleportIcon=SkillIcon("Teleport");StormIcon=SkillIcon("ShieldGeneration");
 }
 private static Material HubMaterial(Material donor){var material=new Material(donor){name="Behemoth uniform soft light-red hub"};owned.Add(material);
  Texture(material,"_MainTex",Texture2D.whiteTexture);Texture(material,"_EmTex",Texture2D.whiteTexture);Texture(material,"_EmissionMap",Texture2D.whiteTexture);
  var soft=new Color(1f,.34f,.39f);
  ColorValue(material,"_Color",soft);ColorValue(material,"_EmColor",soft);ColorValue(material,"_EmissionColor",soft*1.15f);Float(material,"_EmPower",1.15f);
  Float(material,"_VertexColorOn",0f);material.DisableKeyword("VERTEXCOLOR");material.EnableKeyword("_EMISSION");
  BehemothSurfaceAppearance.Opaque(material,2000);return material;}
 private static Material Emissive(Material donor,string file,Color tint,float gain){var m=new Material(donor){name="Behemoth "+file};owned.Add(m);var t=LoadTexture(file);
  Texture(m,"_MainTex",t);Texture(m,"_EmTex",t);Texture(m,"_EmissionMap",t);ColorValue(m,"_Color",tint);ColorValue(m,"_EmColor",tint);ColorValue(m,"_EmissionColor",tint*gain);Float(m,"_EmPower",gain);m.EnableKeyword("_EMISSION");BehemothSurfaceAppearance.Opaque(m,2000);return m;}
 /// <summary>
 /// With a Null graphics device a copy of BodyMaterial is used, so this must run after BodyMaterial
 /// is assigned in Build.
 /// </summary>
 private static Material Transparent(string name,string file,Color tint){var m=SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null?new Material(BodyMaterial){name=name}:BehemothFxMaterials.Create(name,LoadTexture(file),3002,true);owned.Add(m);foreach(var key in new[]{"_Color","_TintColor","_EmColor"})ColorValue(m,key,tint);return m;}
 private static Sprite SkillIcon(string name){var t=LoadTexture("HUD/"+name+".png");var s=Sprite.Create(t,new Rect(0,0,t.width,t.height),Vector2.one*.5f);owned.Add(s);return s;}
 /// <summary>
 /// The 2x2 texture is only a placeholder that LoadImage resizes; a file that fails to decode
 /// throws.
 /// </summary>
 private static Texture2D LoadTexture(string name){var t=new Texture2D(2,2,TextureFormat.RGBA32,true){name=name};t.wrapMode=TextureWrapMode.Repeat;if(!ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(Root,name))))throw new InvalidDataException("Invalid Behemoth PNG "+name);owned.Add(t);return t;}
 private static Vector3 ReadVector(BinaryReader r)=>new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
 internal static Transform Child(Transform parent,string name,Vector3 position){var t=new GameObject(name).transform;t.SetParent(parent,false);t.localPosition=position;return t;}
 /// <summary>
 /// Properties the donor's shader lacks are skipped rather than set.
 /// </summary>
 private static void Texture(Material m,string p,Texture t){if(m.HasProperty(p))m.SetTexture(p,t);}
 private static void Float(Material m,string p,float f){if(m.HasProperty(p))m.SetFloat(p,f);}
 private static void ColorValue(Material m,string p,Color c){if(m.HasProperty(p))m.SetColor(p,c);}
 /// <summary>
 /// Hull geometry is shut down first, then every owned object is destroyed, and clearing Model
 /// allows a rebuild.
 /// </summary>
 internal static void Shutdown(){BehemothHullGeometry.Shutdown();foreach(var o in owned)if(o)UnityEngine.Object.Destroy(o);owned.Clear();Model=null;}
 private static readonly List<UnityEngine.Object> owned=new();
}
