/*
 * Holds two pieces. The first is a component that runs while the local player drives an artillery
 * ally vehicle: it refreshes a list of hostile bodies every 0.2 s, locks the one closest to screen
 * centre within 900 m, and draws markers and a hint. Its static Validate repeats the range and aim
 * check for a target looked up by id. The second is a static builder that loads textures and a
 * binary mesh file from Root into a hidden, persistent template model with materials, anchor
 * transforms and icons. Every object it creates goes into owned so that Shutdown can destroy it.
 * Build must run after Root is set and does nothing once Model exists.
 */
using System;
using System.Collections.Generic;
using R2API;
using R2API.Networking.Interfaces;
using EntityStates;
using RoR2;
using RoR2.Artifacts;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothArtillerySight : MonoBehaviour {
        /// <summary>
        /// contacts is the cached candidate list, rebuilt at most every 0.2 s and rechecked for
        /// hostility on each use.
        /// </summary>
        private RoR2.CharacterBody body;private BehemothPilotController pilot;private RoR2.CharacterBody[] contacts=Array.Empty<RoR2.CharacterBody>();
        /// <summary>
        /// Locked is null whenever the sight is inactive. at is the next refresh time in unscaled
        /// seconds.
        /// </summary>
        internal RoR2.CharacterBody Locked;private float at;
        void Awake(){body=GetComponent<RoR2.CharacterBody>();pilot=GetComponent<BehemothPilotController>();}
        /// <summary>
        /// True only on the authoritative, player-controlled body while it drives a vehicle whose
        /// ally unit is of the Artillery kind.
        /// </summary>
        bool Active{get{return body&&body.hasEffectiveAuthority&&body.isPlayerControlled&&pilot&&pilot.Mode==BehemothPilotMode.Driving&&pilot.Vehicle&&pilot.Vehicle.GetComponent<BehemothAllyUnit>()&&pilot.Vehicle.GetComponent<BehemothAllyUnit>().Kind==BehemothAllyKind.Artillery;}}
        /// <summary>
        /// A target counts only when it is alive, both sides have teams, the teams differ and the
        /// target's team is neither None nor Neutral.
        /// </summary>
        internal static bool Hostile(RoR2.CharacterBody source,RoR2.CharacterBody target){
            return source&&target&&target.healthComponent&&target.healthComponent.alive&&source.teamComponent&&target.teamComponent&&source.teamComponent.teamIndex!=target.teamComponent.teamIndex&&target.teamComponent.teamIndex!=TeamIndex.None&&target.teamComponent.teamIndex!=TeamIndex.Neutral;
        }
        internal static RoR2.CharacterBody Validate(RoR2.CharacterBody rider,RoR2.CharacterBody vehicle,uint id,Vector3 aim){
            // An aim vector with squared length under 0.5 is rejected before normalizing, because
            // a near-zero vector has no usable direction.
            var target=BehemothPilotingManager.Find(id);if(!Hostile(vehicle,target)||aim.sqrMagnitude<0.5f)return null;
            // Direction is measured from the rider but range from the vehicle. CanLock receives
            // the cosine between aim and target direction, so aiming straight at the target passes
            // 1.
            Vector3 toTarget=(target.corePosition-rider.corePosition).normalized;
            float range=(target.corePosition-vehicle.corePosition).magnitude;
            return BehemothFortressRules.CanLock(true,true,range,Vector3.Dot(toTarget,aim.normalized))?target:null;
        }
        /// <summary>
        /// Picks the camera rig that targets this object and whose local viewer's body is this one,
        /// then reads its scene camera by reflection.
        /// </summary>
        private Camera Camera(){foreach(var c in RoR2.CameraRigController.readOnlyInstancesList){if(c&&c.target==gameObject&&c.localUserViewer!=null&&c.localUserViewer.cachedBody==body)return BehemothApi.Get(c,"sceneCam") as Camera;}return null;}
        /// <summary>
        /// Locking is dropped while the cursor is shown or time is stopped.
        /// </summary>
        void Update(){if(!Active||Cursor.visible||Time.timeScale<=0f){Locked=null;return;}var cam=Camera();if(!cam){Locked=null;return;}
            // Uses unscaled time, so the refresh keeps its 0.2 s pace under slow motion.
            if(Time.unscaledTime>=at){at=Time.unscaledTime+0.2f;var found=new List<RoR2.CharacterBody>();foreach(var b in RoR2.CharacterBody.readOnlyInstancesList)if(Hostile(pilot.Vehicle,b))found.Add(b);contacts=found.ToArray();}
            // The score is squared pixel distance from screen centre. The start value 1764 (42
            // squared) means only targets within 42 px can lock: 30 px across and 20 px up scores
            // 1300 and locks, 50 px across scores 2500 and does not. 810000 is 900 m squared, and
            // p.z<=0 skips targets behind the camera.
            Locked=null;float best=1764f;foreach(var target in contacts){if(!Hostile(pilot.Vehicle,target)||(target.corePosition-pilot.Vehicle.corePosition).sqrMagnitude>810000f)continue;Vector3 p=cam.WorldToScreenPoint(target.corePosition);if(p.z<=0f)continue;float score=(p.x-Screen.width*0.5f)*(p.x-Screen.width*0.5f)+(p.y-Screen.height*0.5f)*(p.y-Screen.height*0.5f);if(score<best){best=score;Locked=target;}}
        }
        /// <summary>
        /// GUI y runs top-down while screen-point y runs bottom-up, hence Screen.height-p.y. Green
        /// marks the locked target, red one in range, and gray one beyond 900 m.
        /// </summary>
        void OnGUI(){if(!Active||Cursor.visible)return;var cam=Camera();if(!cam)return;Color old=GUI.color;foreach(var target in contacts){if(!Hostile(pilot.Vehicle,target))continue;Vector3 p=cam.WorldToScreenPoint(target.corePosition);if(p.z<=0f||p.x<0f||p.x>Screen.width||p.y<0f||p.y>Screen.height)continue;bool inRange=(target.corePosition-pilot.Vehicle.corePosition).sqrMagnitude<=810000f;GUI.color=target==Locked?Color.green:inRange?new Color(1,0.3f,0.2f):Color.gray;GUI.Label(new Rect(p.x-65,Screen.height-p.y-18,160,40),(target==Locked?"[ LOCKED ]":"◇ TARGET")+"\n"+((target.corePosition-pilot.Vehicle.corePosition).magnitude).ToString("0")+" m");}
        // The saved GUI colour is restored before the hint box so that the box does not take the
        // last marker's tint.
        GUI.color=old;GUI.Box(new Rect(Screen.width*0.5f-200,Screen.height*0.5f+45,400,35),Locked?"TARGET LOCKED — M1 fires when barrel is aligned":"Aim at a marked enemy to lock — range 900 m");}
        void OnDisable(){Locked=null;contacts=Array.Empty<RoR2.CharacterBody>();}
    }
    internal static class BehemothAssets {
        internal static string Root;internal static GameObject Model;internal static Material BodyMaterial;internal static Material GlowMaterial;internal static Texture2D Portrait;internal static Sprite Icon;internal static Sprite SingleIcon,TripleIcon,TeleportIcon,StormIcon;
        internal static void Build(Material donor) {
            // Shell, hull and hub data load first, from the same Root.
            if(Model) return;BehemothShellProfile.Load(Root);BehemothHullGeometry.Load(Root);BehemothHubGeometry.Load(Root);
            // Slots are indexed by surface id 1 to 5, and slot 0 stays empty.
            var materials=new Material[6];
            BodyMaterial=materials[1]=new Material(donor){name="Behemoth original body"};owned.Add(BodyMaterial);
            Texture(BodyMaterial,"_MainTex",LoadTexture("BehemothHullComposite.png"));
            Texture(BodyMaterial,"_EmTex",LoadTexture("TANK_REDADD.PNG"));
            ColorValue(BodyMaterial,"_Color",Color.white);ColorValue(BodyMaterial,"_EmColor",Color.red);Float(BodyMaterial,"_EmPower",2f);BehemothSurfaceAppearance.Opaque(BodyMaterial,2000);Float(BodyMaterial,"_VertexColorOn",1f);BodyMaterial.EnableKeyword("VERTEXCOLOR");
            materials[2]=Emissive(donor,"M_GLOW_28.PNG",Color.white,3f);GlowMaterial=materials[3]=HubMaterial(donor);
            materials[4]=Transparent("Behemoth glowing tread shields","TANK_SHIELD_RED_ALPHA.png",new Color(1,0.015f,0.08f,0.65f));
            materials[5]=Transparent("Behemoth inner red armour","M_GLOW_19.png",new Color(0.70f,0f,0.09f,0.25f));
            // The template is inactive and survives scene loads, so copies can be made from it
            // without it showing up itself.
            Model=new GameObject("BehemothModel");Model.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(Model);owned.Add(Model);
            Transform ground=Child(Model.transform,"GroundOffset",new Vector3(0,-0.022227049f,0)),body=Child(ground,"tankbase",Vector3.zero),turret=Child(ground,"TurretYaw",new Vector3(0f,0.100f,0));
            Child(turret,"GunRecoil",Vector3.zero);Child(turret,"GunPitch",Vector3.zero);
            // Layout: "BHMT", version 1, then exactly four nodes. Each node holds a name of 1 to
            // 64 bytes, 3 to 65535 vertices of 14 floats each, and 1 to 6 surfaces. A surface
            // holds an id from 1 to 5 and an index count that is a multiple of 3, from 3 to
            // 100000, with each index below the vertex count. Any bytes left after the last node
            // are rejected.
            using(var r=new System.IO.BinaryReader(System.IO.File.OpenRead(System.IO.Path.Combine(Root,"behemoth_model.bin")))) {
                if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(4))!="BHMT"||r.ReadInt32()!=1)throw new System.IO.InvalidDataException("Wrong Behemoth model schema.");
                int nodeCount=r.ReadInt32();if(nodeCount!=4)throw new System.IO.InvalidDataException("Behemoth needs chassis, shields, wheels and hub.");
                for(int n=0;n<nodeCount;n++){int length=r.ReadInt32();if(length<1||length>64)throw new System.IO.InvalidDataException("Invalid Behemoth node name.");string name=System.Text.Encoding.UTF8.GetString(r.ReadBytes(length));
                    int vc=r.ReadInt32(),sc=r.ReadInt32();if(vc<3||vc>65535||sc<1||sc>6)throw new System.IO.InvalidDataException("Invalid Behemoth mesh counts.");
                    var v=new Vector3[vc];var nrm=new Vector3[vc];var uv=new Vector2[vc];var lightUv=new Vector2[vc];var c=new Color[vc];for(int i=0;i<vc;i++){v[i]=ReadVector(r);nrm[i]=ReadVector(r);uv[i]=new Vector2(r.ReadSingle(),r.ReadSingle());lightUv[i]=new Vector2(r.ReadSingle(),r.ReadSingle());c[i]=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
                    // The hub hangs under TurretYaw, which sits 0.1 up, so its vertices are
                    // lowered 0.1 to keep the same place in the model.
                    bool hub=name=="HUB"; if(hub)for(int i=0;i<vc;i++)v[i]-=new Vector3(0f,0.100f,0f);
                    // The node named "A" becomes "sidearmor", and the hub becomes "turretbase".
                    Transform parent=Child(hub?turret:body,hub?"turretbase":name=="A"?"sidearmor":name,Vector3.zero);
                    for(int s=0;s<sc;s++){int si=r.ReadInt32(),ic=r.ReadInt32();if(si<1||si>5||ic<3||ic>100000||ic%3!=0)throw new System.IO.InvalidDataException("Invalid Behemoth surface.");var tris=new int[ic];for(int i=0;i<ic;i++){tris[i]=r.ReadInt32();if(tris[i]<0||tris[i]>=vc)throw new System.IO.InvalidDataException("Invalid Behemoth vertex.");}
                        var mesh=new Mesh{name=name+" brush "+si,vertices=v,normals=nrm,uv=uv,uv2=lightUv,colors=c};mesh.SetTriangles(tris,0);mesh.RecalculateBounds();mesh.RecalculateTangents();owned.Add(mesh);
                        var child=Child(parent,"Surface"+si,Vector3.zero);
                        // Surfaces 4 and 5, the tread shields and inner armour, get one renderer
                        // of the raw mesh with no shadows.
                        if(si>=4){child.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;var rr=child.gameObject.AddComponent<MeshRenderer>();rr.sharedMaterial=materials[si];rr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
                        else{
                            // Surfaces 1 to 3 render a copy whose vertices come from
                            // BehemothRenderSeparation using normals and the effective scale. An
                            // underlay with the original mesh and a solid material is bound to it
                            // through BehemothSurfaceAppearance.
                            var aspect=UnityEngine.Object.Instantiate(mesh);aspect.name=mesh.name+" Aspect Surface";
                            aspect.vertices=BehemothRenderSeparation.Vertices(v,nrm,BehemothConfig.EffectiveScale);aspect.RecalculateBounds();owned.Add(aspect);
                            child.gameObject.AddComponent<MeshFilter>().sharedMesh=aspect;
                            var renderer=child.gameObject.AddComponent<MeshRenderer>();renderer.sharedMaterial=materials[si];renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                            var under=Child(child,"SolidUnderlay",Vector3.zero);under.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
                            var mainSolid=under.gameObject.AddComponent<MeshRenderer>();var solid=BehemothSurfaceAppearance.SolidMaterial(materials[si]);owned.Add(solid);mainSolid.sharedMaterial=solid;under.gameObject.AddComponent<BehemothSurfaceAppearance>().Bind(renderer,mainSolid);}
                    }
                }
                if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Unexpected Behemoth model trailing data.");
            }
            // The anchors are placed in unscaled model units before localScale is applied, so they
            // scale with the mesh.
            Child(ground,"BodyCenter",new Vector3(0,8f,0));Child(ground,"AimOrigin",new Vector3(0,16f,3f));Child(ground,"Head",new Vector3(0,148f,0));
            Child(turret,"muzzle",new Vector3(0,164f,0));Child(turret,"BarrelFace",new Vector3(0,164f,0));BehemothFeatures.AddMarkers(Model.transform);
            Model.transform.localScale=Vector3.one*BehemothConfig.EffectiveScale;
            // The icon covers the whole portrait with a centred pivot.
            Portrait=LoadTexture("BehemothPortrait.png");Icon=Sprite.Create(Portrait,new Rect(0,0,Portrait.width,Portrait.height),Vector2.one*.5f);owned.Add(Icon);
            SingleIcon=SkillIcon("HubLightning");TripleIcon=SkillIcon("SupportPulse");TeleportIcon=SkillIcon("Teleport");StormIcon=SkillIcon("ShieldGeneration");
        }
        /// <summary>
        /// White textures mean only the tint shows, and vertex colours are turned off so the hub
        /// reads as one uniform colour.
        /// </summary>
        private static Material HubMaterial(Material donor) {
            var glow=new Material(donor){name="Behemoth uniform soft light-red hub"};owned.Add(glow);
            Texture(glow,"_MainTex",Texture2D.whiteTexture);Texture(glow,"_EmTex",Texture2D.whiteTexture);Texture(glow,"_EmissionMap",Texture2D.whiteTexture);
            var red=new Color(1f,.34f,.39f);ColorValue(glow,"_Color",red);ColorValue(glow,"_EmColor",red);ColorValue(glow,"_EmissionColor",red*1.15f);
            Float(glow,"_EmPower",1.15f);Float(glow,"_VertexColorOn",0f);glow.DisableKeyword("VERTEXCOLOR");glow.EnableKeyword("_EMISSION");
            BehemothSurfaceAppearance.Opaque(glow,2000);
            return glow;
        }
        private static Material Emissive(Material donor,string file,Color tint,float gain) {
            var m=new Material(donor){name="Behemoth "+file};owned.Add(m);var tex=LoadTexture(file);Texture(m,"_MainTex",tex);Texture(m,"_EmTex",tex);Texture(m,"_EmissionMap",tex);
            ColorValue(m,"_Color",tint);ColorValue(m,"_EmColor",tint);ColorValue(m,"_EmissionColor",tint*gain);Float(m,"_EmPower",gain);m.EnableKeyword("_EMISSION");
            BehemothSurfaceAppearance.Opaque(m,2000);
            return m;
        }
        private static Material Transparent(string name,string file,Color tint) {
            // With no graphics device, such as on a headless server, a clone of BodyMaterial is
            // used instead of the FX material, so BodyMaterial must already exist.
            Material m=SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null?BehemothFxMaterials.Create(name,LoadTexture(file),3002,true):new Material(BodyMaterial){name=name};
            owned.Add(m);foreach(string p in new[]{"_Color","_TintColor","_EmColor"})ColorValue(m,p,tint);return m;
        }
        private static Sprite SkillIcon(string name) {var t=LoadTexture("HUD/"+name+".png");var s=Sprite.Create(t,new Rect(0,0,t.width,t.height),Vector2.one*.5f);owned.Add(s);return s;}
        /// <summary>
        /// The 2x2 texture is a placeholder that LoadImage resizes. A failed decode throws instead
        /// of keeping the placeholder.
        /// </summary>
        private static Texture2D LoadTexture(string name) {var t=new Texture2D(2,2,TextureFormat.RGBA32,true){name=name,wrapMode=TextureWrapMode.Repeat};
            if(!t.LoadImage(System.IO.File.ReadAllBytes(System.IO.Path.Combine(Root,name))))throw new System.IO.InvalidDataException("Invalid Behemoth PNG "+name);owned.Add(t);return t;}
        private static Vector3 ReadVector(System.IO.BinaryReader r){return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
        internal static Transform Child(Transform parent,string name,Vector3 position){var t=new GameObject(name).transform;t.SetParent(parent,false);t.localPosition=position;return t;}
        /// <summary>
        /// Properties the donor shader lacks are skipped silently rather than raising errors.
        /// </summary>
        private static void Texture(Material m,string p,Texture t){if(m.HasProperty(p))m.SetTexture(p,t);}private static void Float(Material m,string p,float f){if(m.HasProperty(p))m.SetFloat(p,f);}
        private static void ColorValue(Material m,string p,Color c){if(m.HasProperty(p))m.SetColor(p,c);}
        /// <summary>
        /// Clearing Model lets a later Build run again from scratch.
        /// </summary>
        internal static void Shutdown(){BehemothHullGeometry.Shutdown();foreach(var o in owned)if(o)UnityEngine.Object.Destroy(o);owned.Clear();Model=null;}
        private static readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
    }
}
