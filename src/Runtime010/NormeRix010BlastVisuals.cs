/*
 * Plays two recorded explosion effects by rebuilding them each frame from scene objects and a
 * recorded particle stream. The mega bomb player builds a ground-draped wall with six nested
 * copies, a camera-facing flare, a dome, spinning rays, a point light and four particle systems.
 * It drives all of them from one elapsed-time clock that Update advances. The suicide blast loader
 * parses a frame-indexed particle recording into static tables. Its player builds a smaller flash,
 * dome and light set and replays that recording at a scale the caller chooses. Both players
 * destroy themselves after 25.2 seconds and free the meshes and materials they created.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
namespace NormeRix.Behemoth.Runtime010 {
/// <summary>
/// Begin must be called once after AddComponent, because Update and Step dereference the parts it
/// creates.
/// </summary>
public sealed class BehemothRecordedMegaBombPlayer : MonoBehaviour{
    const float AgePerSecond=15f, Life=25.200f;
    /// <summary>
    /// fade only ever shrinks, once age passes 122. lastTerrain holds the 30 Hz tick of the last
    /// ground drape and starts at -1.
    /// </summary>
    Color team; float t,fade=1f; int lastTerrain=-1;
    Transform wall,flare,rays,glow; Mesh domeMesh; Vector3[] domeVerts,domeNormals; Color[] domeColors;
    Material wallMat,flareMat,raysMat,glowMat; Mesh wallMesh; Vector3[] wallBase,wallWork;
    /// <summary>
    /// The six inner walls share wallMesh with the outer wall, so each drape reshapes all seven;
    /// only their materials are separate copies.
    /// </summary>
    readonly Transform[] inner=new Transform[6]; readonly Material[] innerMat=new Material[6];
    /// <summary>
    /// Each particle system has its own reusable buffer, and counts holds how many entries of that
    /// buffer belong to the current frame.
    /// </summary>
    ParticleSystem[] systems=new ParticleSystem[4]; ParticleSystem.Particle[][] buffers=new ParticleSystem.Particle[4][]; readonly int[] counts=new int[4];
    Light light;
    /// <summary>
    /// Builds every child object, then calls Step(0) so the first rendered frame already has the
    /// correct scales and tints.
    /// </summary>
    internal void Begin(Color teamColor){
        team=teamColor;
        const float u=.2f;
        wallMesh=Instantiate(BehemothRecordedMegaBomb.Wall);
        // The mesh is instantiated so its vertices can be rewritten; wallBase keeps the undeformed
        // positions and wallWork is the scratch array Drape writes into.
        wallBase=wallMesh.vertices; wallWork=(Vector3[])wallBase.Clone();
        wall=Part("BLASTWALL",wallMesh,Mat("TU blast wall",BehemothRecordedMegaBomb.Mask,true,CullMode.Off),out wallMat);
        if(wallMat.HasProperty("_Cloud1Tex")){wallMat.SetTexture("_Cloud1Tex",BehemothRecordedMegaBomb.Sparks);wallMat.SetFloat("_CloudsOn",1f);wallMat.EnableKeyword("USE_CLOUDS");}
        for(int i=0;i<6;i++){
            inner[i]=Part("INNERWALL"+(i+1),wallMesh,Instantiate(wallMat),out innerMat[i]);
            inner[i].SetParent(wall,false);
            float n=i+1;
            // Inner wall n shrinks height faster than width: for n=6 the scale is (0.9, 0.5, 0.9)
            // of the parent wall.
            inner[i].localScale=new Vector3(1-n/60,1-n/12,1-n/60);
        }
        flare=Part("e_sprite",BehemothRecordedMegaBomb.Flare,Mat("TU flare",BehemothRecordedMegaBomb.Star,true,CullMode.Off),out flareMat);
        flareMat.SetTextureOffset("_MainTex",new Vector2(-1,-1));
        rays=Part("E_GLOBE",BehemothRecordedMegaBomb.Rays,Mat("TU light rays",BehemothRecordedMegaBomb.Gradient,true,CullMode.Off),out raysMat);
        rays.localScale=Vector3.one*2*u;
        domeMesh=Dome(16,48); domeVerts=domeMesh.vertices; domeNormals=domeMesh.normals; domeColors=new Color[domeVerts.Length];
        glow=Part("shockwave dome",domeMesh,Mat("TU shockwave dome",Texture2D.whiteTexture,true,CullMode.Off),out glowMat);
        glow.localScale=Vector3.zero;
        var lightObject=new GameObject("TU blast light"); lightObject.transform.SetParent(transform,false);
        light=lightObject.AddComponent<Light>(); light.type=LightType.Point; light.color=team; light.range=128f*u*4f; light.intensity=4f;
        // Buffers are sized from the largest recorded frame plus 16, so ShowParticles' per-shader
        // bound check should not drop records from valid data.
        int capacity=BehemothRecordedMegaBomb.MostParticles+16;
        for(int i=0;i<4;i++){
            var particleObject=new GameObject("recorded particles "+i); particleObject.transform.SetParent(transform,false);
            // Emission and shape are disabled and speed and gravity are zero, so the system only
            // draws the particles that SetParticles hands it each frame.
            var system=particleObject.AddComponent<ParticleSystem>(); system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=system.main; main.loop=false; main.playOnAwake=false; main.maxParticles=capacity;
            main.simulationSpace=ParticleSystemSimulationSpace.Local; main.startSpeed=0f; main.gravityModifier=0f;
            var emission=system.emission; emission.enabled=false;
            var shape=system.shape; shape.enabled=false;
            var renderer=particleObject.GetComponent<ParticleSystemRenderer>(); renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;
            // Particle set 2 gets a non-additive material; the other three are additive.
            renderer.sharedMaterial=Mat("TU particles "+i,BehemothRecordedMegaBomb.ParticleTex[i], i!=2, CullMode.Off);
            systems[i]=system; buffers[i]=new ParticleSystem.Particle[capacity]; system.Play();
        }
        Step(0);
    }
    /// <summary>
    /// Returns the child transform; the out parameter is simply the material passed in, handed back
    /// so the caller can tint it later.
    /// </summary>
    Transform Part(string name, Mesh mesh, Material material, out Material instance){
        var owner=new GameObject(name); owner.transform.SetParent(transform,false);
        owner.AddComponent<MeshFilter>().sharedMesh=mesh; var renderer=owner.AddComponent<MeshRenderer>();
        renderer.sharedMaterial=material; instance=material;
        renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;
        return owner.transform;
    }
    /// <summary>
    /// Applies the requested cull mode only when the created shader exposes _Cull.
    /// </summary>
    static Material Mat(string name, Texture texture, bool additive, CullMode cull){
        var result=BehemothFxMaterials.Create(name,texture,3100,additive);
        if(result.HasProperty("_Cull"))result.SetFloat("_Cull",(float)cull);
        return result;
    }
    /// <summary>
    /// The object is destroyed once t exceeds Life, so Step runs one final time at a time past 25.2
    /// s.
    /// </summary>
    void Update(){t+=Time.deltaTime;Step(t);if(t>Life)Destroy(gameObject);}
    void Step(float time){
        // Age advances at 15 steps per second, so 2 seconds is age 30.
        const float u=.2f; float age=Mathf.Floor(time*AgePerSecond);
        // Scaling the exponent by deltaTime*30 makes the decay frame-rate independent: fade loses
        // a factor of 1.3 per thirtieth of a second.
        if(age>122)fade*=Mathf.Pow(1/1.3f,Time.deltaTime*30f);
        // At age 0 the wall is 1 wide and 0.4 tall. Height stops growing at age 198 (200*0.2=40)
        // and width at age 299 (1500*0.2=300).
        float horizontal=Mathf.Min(5f*(age+1),1500),vertical=Mathf.Min(age+2,200); wall.localScale=new Vector3(horizontal,vertical,horizontal)*u;
        // Intensity stays 1 until age 240, then falls linearly to 0 at age 300; for example, age
        // 270 gives (300-270)/60=0.5.
        float intensity=age<240?1:Mathf.Clamp01((300-age)/60f); if(age>300)intensity=0;
        // The texture scroll advances one sixtieth per 30 Hz tick and wraps every 2 seconds.
        float offset=Mathf.Floor(time*30)%60/60f;
        Tint(wallMat,team,intensity); wallMat.SetTextureOffset("_MainTex",new Vector2(offset,1));
        if(wallMat.HasProperty("_Cloud1Tex"))wallMat.SetTextureOffset("_Cloud1Tex",new Vector2(-offset,1-offset));
        for(int i=0;i<6;i++){Tint(innerMat[i],team,intensity);innerMat[i].SetTextureOffset("_MainTex",new Vector2(offset,1));}
        var camera=Camera.main; if(!camera&&CameraRigController.readOnlyInstancesList.Count>0)camera=CameraRigController.readOnlyInstancesList[0].sceneCam;
        // y is zeroed so the wall only turns about the vertical axis toward the camera; a camera
        // directly overhead leaves the last rotation in place.
        if(camera){var away=camera.transform.position-transform.position; away.y=0; if(away.sqrMagnitude>1e-4f)wall.rotation=Quaternion.LookRotation(away);}
        int atThirtyHertz=Mathf.FloorToInt(time*30);
        // Terrain draping runs at most every third 30 Hz tick. The first call at tick 0 gives
        // 0-(-1)=1, so the first drape waits until tick 2.
        if(atThirtyHertz-lastTerrain>=3){lastTerrain=atThirtyHertz;Drape();}
        var flareScale=new Vector3(22*age,20*age,22*age)*u;
        // Flare and glow scale grows without limit with age, so only fade hides them, once it
        // drops below 0.01.
        if(camera)flare.LookAt(camera.transform.position); flare.localScale=flareScale; flare.gameObject.SetActive(fade>=.01f); Tint(flareMat,team,Mathf.Clamp01(10*fade));
        glow.localScale=flareScale*2; glow.gameObject.SetActive(fade>=.01f); Tint(glowMat,team,Mathf.Clamp01(fade));
        if(camera && fade>=.01f)Rim(camera.transform.position);
        rays.localRotation=Quaternion.Euler(0,30*time,0); Tint(raysMat,Color.white,fade*.5f); rays.gameObject.SetActive(fade>=.01f);
        // During the first 30 ages the light flashes in 3-age halves (0.2 s on, 0.2 s off). It
        // then stays on until age 122 and is off afterwards.
        if(light){light.enabled=age<30?age%6<3:age<122; light.intensity=4*Mathf.Clamp01(fade);}
        // Playback runs at 30 recorded frames per second; past the end the last frame index is
        // passed but hidden.
        ShowParticles(Mathf.Min(atThirtyHertz,BehemothRecordedMegaBomb.Frames-1),time*30<BehemothRecordedMegaBomb.Frames);
    }
    /// <summary>
    /// Moves each wall vertex vertically so the wall's base follows the ground beneath it, using
    /// the wall's current world scale and rotation.
    /// </summary>
    void Drape(){
        // Bails out when the vertical scale is near zero, because the height offset below divides
        // by scale.y.
        const float ceiling=400,distance=900; var scale=wall.lossyScale; if(scale.y<=1e-5f)return;
        var root=transform.position; var rotation=wall.rotation;
        for(int i=0;i<wallBase.Length;i++){
            var stock=wallBase[i];
            var world=root+rotation*new Vector3(stock.x*scale.x,0,stock.z*scale.z);
            float floor=root.y;
            var start=new Vector3(world.x,root.y+ceiling,world.z);
            // Casts from 400 above the blast for 900 units, reaching 500 below it; on a miss the
            // vertex keeps the blast's own height.
            if(Physics.Raycast(start,Vector3.down,out var ground,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))floor=ground.point.y;
            // The ground offset is divided by scale.y because the transform scales it back: ground
            // 10 below with scale.y 0.4 gives -25 mesh units.
            wallWork[i]=new Vector3(stock.x,(floor-root.y)/scale.y+stock.y,stock.z);
        }
        wallMesh.vertices=wallWork; wallMesh.RecalculateBounds();
    }
    /// <summary>
    /// Copies one recorded frame into the four systems and replaces their whole particle set; with
    /// visible false all four are emptied.
    /// </summary>
    void ShowParticles(int frame,bool visible){
        var data=BehemothRecordedMegaBomb.Data;
        for(int i=0;i<4;i++)counts[i]=0;
        if(visible){
            int cursor=BehemothRecordedMegaBomb.FrameOffset[frame],count=BehemothRecordedMegaBomb.FrameCount[frame];
            const float u=.2f,vanillaSpace=.5f*u;
            for(int n=0;n<count;n++,cursor+=13){
                // Each record has 13 bytes: three Int16 positions, a UInt16 size, four RGBA bytes
                // and a system index. Indices above 3, or a full buffer, skip the record.
                int shader=data[cursor+12]; if(shader>3||counts[shader]>=buffers[shader].Length)continue;
                buffers[shader][counts[shader]++]=new ParticleSystem.Particle{
                    position=new Vector3(BitConverter.ToInt16(data,cursor),BitConverter.ToInt16(data,cursor+2),BitConverter.ToInt16(data,cursor+4))*vanillaSpace,
                    startSize=2f*BitConverter.ToUInt16(data,cursor+6)*.01f*u,startColor=new Color32(data[cursor+8],data[cursor+9],data[cursor+10],data[cursor+11]),
                    startLifetime=1f,remainingLifetime=1f};
            }
        }
        // SetParticles with the fresh count replaces last frame's particles outright, so nothing
        // carries over between frames.
        for(int i=0;i<4;i++)if(systems[i])systems[i].SetParticles(buffers[i],counts[i]);
    }
    /// <summary>
    /// Writes the colour with alpha a to whichever of _TintColor and _Color the shader has; a
    /// destroyed or null material is ignored.
    /// </summary>
    static void Tint(Material m,Color c,float a){if(!m)return;var color=new Color(c.r,c.g,c.b,a);if(m.HasProperty("_TintColor"))m.SetColor("_TintColor",color);if(m.HasProperty("_Color"))m.SetColor("_Color",color);}
    /// <summary>
    /// Builds an upper hemisphere of radius 0.5 as a (rings+1) by (segments+1) grid. The seam
    /// column is duplicated, so 16 by 48 gives 17*49=833 vertices.
    /// </summary>
    static Mesh Dome(int rings,int segments){
        var vertices=new List<Vector3>();var triangles=new List<int>();
        for(int y=0;y<=rings;y++){float latitude=y/(float)rings*Mathf.PI*.5f;for(int x=0;x<=segments;x++){float longitude=x/(float)segments*Mathf.PI*2;vertices.Add(new Vector3(Mathf.Cos(latitude)*Mathf.Cos(longitude),Mathf.Sin(latitude),Mathf.Cos(latitude)*Mathf.Sin(longitude))*.5f);}}
        // Each grid cell becomes two triangles between ring y (a) and ring y+1 (b).
        for(int y=0;y<rings;y++)for(int x=0;x<segments;x++){int a=y*(segments+1)+x,b=a+segments+1;triangles.Add(a);triangles.Add(b);triangles.Add(a+1);triangles.Add(a+1);triangles.Add(b);triangles.Add(b+1);}
        var mesh=new Mesh{name="TU shockwave dome"};mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);
        var normals=new Vector3[vertices.Count];for(int i=0;i<normals.Length;i++)normals[i]=vertices[i].normalized;
        // Vertex colours start fully transparent until Rim runs. The bounds span y 0 to 0.5 and x
        // and z ±0.5, enclosing the hemisphere.
        mesh.normals=normals;mesh.colors=new Color[vertices.Count];mesh.bounds=new Bounds(new Vector3(0,.25f,0),Vector3.one);return mesh;
    }
    /// <summary>
    /// Edge-glow shading: alpha is (1-|n·v|)^4, so faces seen edge-on shine and faces seen head-on
    /// vanish; |n·v|=0.5 gives 0.0625.
    /// </summary>
    void Rim(Vector3 camera){
        var local=glow.InverseTransformPoint(camera);
        for(int i=0;i<domeVerts.Length;i++){var view=(local-domeVerts[i]).normalized;float dot=1-Mathf.Abs(Vector3.Dot(domeNormals[i],view));float shine=dot*dot*dot*dot;domeColors[i]=new Color(1,1,1,shine);}domeMesh.colors=domeColors;
    }
    /// <summary>
    /// Only the two instantiated meshes are destroyed; the flare and ray meshes borrowed from
    /// BehemothRecordedMegaBomb are left alone, while every child renderer's material is destroyed.
    /// </summary>
    void OnDestroy(){if(wallMesh)Destroy(wallMesh);if(domeMesh)Destroy(domeMesh);foreach(var r in GetComponentsInChildren<Renderer>(true))if(r&&r.sharedMaterial)Destroy(r.sharedMaterial);}
}

/// <summary>
/// Loads the suicide-tank particle recording once into static tables that every
/// BehemothRecordedSuicideBlastPlayer reads.
/// </summary>
internal static class BehemothRecordedSuicideBlast {
    internal const float UnitScale = 0.12f;
    internal const float TankScale = 0.05f;
    internal static bool Ready;
    internal static byte[] Data; internal static int[] FrameOffset, FrameCount; internal static int Frames, MostParticles;
    const int Rec=13;
    internal static void Initialize(string pluginFolder){
        // Ready is cleared first and stays false unless the mega bomb assets loaded, because the
        // player reuses its meshes and textures.
        Ready=false; if(!BehemothRecordedMegaBomb.Ready)return;
        try{
            Data=File.ReadAllBytes(Path.Combine(pluginFolder,"RuntimeAssets","TU1MegaBombRecorded","SuicideTank_particles.bytes"));
            // The header is 20 bytes, starting with the ASCII tag MBR1 and holding an Int32 frame
            // count at offset 4; bytes 8 to 19 are not read.
            if(Data.Length<20||Data[0]!='M'||Data[1]!='B'||Data[2]!='R'||Data[3]!='1')throw new InvalidDataException("not a recording");
            Frames=BitConverter.ToInt32(Data,4); if(Frames<=0||Frames>100000)throw new InvalidDataException("bad frame count");
            FrameOffset=new int[Frames];FrameCount=new int[Frames];int offset=20;MostParticles=0;
            for(int frame=0;frame<Frames;frame++){
                if(offset+4>Data.Length)throw new InvalidDataException("recording truncated");
                // count*(long)Rec stops the truncation test from overflowing int on a huge count.
                int count=BitConverter.ToInt32(Data,offset);if(count<0||offset+4+count*(long)Rec>Data.Length)throw new InvalidDataException("recording truncated");
                // Each frame is an Int32 count followed by count 13-byte records; a frame with 2
                // particles spans 4+26=30 bytes.
                FrameCount[frame]=count;FrameOffset[frame]=offset+4;offset+=4+count*Rec;MostParticles=Math.Max(MostParticles,count);
            }
            Ready=true;BehemothPlugin.Log.LogInfo("NormeRix suicide tank blast loaded: "+Frames+" frames.");
        }catch(Exception exception){BehemothPlugin.Log.LogError("Suicide tank blast unavailable, using the previous titan blast: "+exception.Message);}
    }
    /// <summary>
    /// Returns null when the recording isn't loaded; otherwise creates the player at position and
    /// starts it with the given scale.
    /// </summary>
    internal static GameObject Spawn(Vector3 position,Color team,float scale){
        if(!Ready)return null;
        var owner=new GameObject("TU1 suicide tank blast"){transform={position=position}};
        owner.AddComponent<BehemothRecordedSuicideBlastPlayer>().Begin(team,scale);
        return owner;
    }
}
/// <summary>
/// Replays the suicide recording at 30 frames per second alongside a flash, dome and light that
/// fade out geometrically.
/// </summary>
public sealed class BehemothRecordedSuicideBlastPlayer : MonoBehaviour {
    const float AgePerSecond=30f, Life=25.200f, FadePerAge=.85f;
    Color team;float t,u;Transform flash,dome;Material flashMat,domeMat;Mesh domeMesh;Vector3[] domeVerts,domeNormals;Color[] domeColors;
    readonly ParticleSystem[] systems=new ParticleSystem[4];readonly ParticleSystem.Particle[][] buffers=new ParticleSystem.Particle[4][];readonly int[] counts=new int[4];
    Light light;
    internal void Begin(Color teamColor,float scale){
        team=teamColor;u=scale;
        flash=Part("e_sprite",BehemothRecordedMegaBomb.Flare,Mat("TU suicide flash",BehemothRecordedMegaBomb.Star,true),out flashMat);flashMat.SetTextureOffset("_MainTex",new Vector2(-1,-1));
        domeMesh=Dome(14,40);domeVerts=domeMesh.vertices;domeNormals=domeMesh.normals;domeColors=new Color[domeVerts.Length];
        dome=Part("shockwave dome",domeMesh,Mat("TU suicide dome",Texture2D.whiteTexture,true),out domeMat);dome.localScale=Vector3.zero;
        var lightObject=new GameObject("TU suicide light");lightObject.transform.SetParent(transform,false);light=lightObject.AddComponent<Light>();light.type=LightType.Point;light.color=Color.Lerp(team,Color.white,.4f);light.range=500f*u;light.intensity=5;
        int capacity=BehemothRecordedSuicideBlast.MostParticles+16;
        for(int i=0;i<4;i++){
            var owner=new GameObject("recorded particles "+i);owner.transform.SetParent(transform,false);
            var s=owner.AddComponent<ParticleSystem>();s.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=s.main;main.loop=false;main.playOnAwake=false;main.maxParticles=capacity;main.simulationSpace=ParticleSystemSimulationSpace.Local;main.startSpeed=0;main.gravityModifier=0;var emission=s.emission;emission.enabled=false;var shape=s.shape;shape.enabled=false;
            var r=owner.GetComponent<ParticleSystemRenderer>();r.renderMode=ParticleSystemRenderMode.Billboard;r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;r.sharedMaterial=Mat("TU suicide particles "+i,BehemothRecordedMegaBomb.ParticleTex[i],i!=2);
            systems[i]=s;buffers[i]=new ParticleSystem.Particle[capacity];s.Play();
        }
        Step(0);
    }
    Transform Part(string name,Mesh mesh,Material material,out Material instance){
        var owner=new GameObject(name);owner.transform.SetParent(transform,false);owner.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=owner.AddComponent<MeshRenderer>();
        renderer.sharedMaterial=material;instance=material;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;return owner.transform;
    }
    static Material Mat(string name,Texture texture,bool additive){
        var result=BehemothFxMaterials.Create(name,texture,3100,additive);
        if(result.HasProperty("_Cull"))result.SetFloat("_Cull",(float)CullMode.Off);
        return result;
    }
    void Update(){t+=Time.deltaTime;Step(t);if(t>Life)Destroy(gameObject);}
    void Step(float time){
        // age starts at 1 and fade is 0.85^(age-1). After 15 steps fade is about 0.087, so the
        // flash's 10*fade alpha drops below 1.
        float age=Mathf.Floor(time*AgePerSecond)+1f,fade=Mathf.Pow(FadePerAge,Mathf.Max(0,age-1));
        var camera=Camera.main;if(!camera&&CameraRigController.readOnlyInstancesList.Count>0)camera=CameraRigController.readOnlyInstancesList[0].sceneCam;
        // fade stays at or above 0.01 through age 29 (0.85^28≈0.0106), so the flash and dome
        // vanish just under one second in.
        bool show=fade>=.01f;var scale=new Vector3(22*age,20*age,22*age)*u;
        flash.gameObject.SetActive(show);dome.gameObject.SetActive(show);
        if(show){
            // While hidden the flash and dome are not rescaled; they only reappear if show turns
            // true again.
            if(camera)flash.LookAt(camera.transform.position);flash.localScale=scale;Tint(flashMat,Color.Lerp(team,Color.white,.6f),Mathf.Clamp01(10*fade));
            dome.localScale=scale*2;Tint(domeMat,team,Mathf.Clamp01(fade*1.5f));if(camera)Rim(camera.transform.position);
        }
        // The light turns off once fade is at or below 0.02, which happens at age 26.
        if(light){light.enabled=fade>.02f;light.intensity=5*fade;}
        // The recording frame and age use the same 30 Hz clock, so the particles stay in step with
        // the flash.
        int recordedFrame=Mathf.FloorToInt(time*AgePerSecond);ShowParticles(Mathf.Min(recordedFrame,BehemothRecordedSuicideBlast.Frames-1),recordedFrame<BehemothRecordedSuicideBlast.Frames);
    }
    static Mesh Dome(int rings,int segments){
        var vertices=new List<Vector3>();var triangles=new List<int>();
        for(int y=0;y<=rings;y++){float latitude=y/(float)rings*Mathf.PI*.5f;for(int x=0;x<=segments;x++){float longitude=x/(float)segments*Mathf.PI*2;vertices.Add(new Vector3(Mathf.Cos(latitude)*Mathf.Cos(longitude),Mathf.Sin(latitude),Mathf.Cos(latitude)*Mathf.Sin(longitude))*.5f);}}
        for(int y=0;y<rings;y++)for(int x=0;x<segments;x++){int a=y*(segments+1)+x,b=a+segments+1;triangles.Add(a);triangles.Add(b);triangles.Add(a+1);triangles.Add(a+1);triangles.Add(b);triangles.Add(b+1);}
        var mesh=new Mesh{name="TU suicide dome"};mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);
        var normals=new Vector3[vertices.Count];for(int i=0;i<normals.Length;i++)normals[i]=vertices[i].normalized;
        mesh.normals=normals;mesh.colors=new Color[vertices.Count];mesh.bounds=new Bounds(new Vector3(0,.25f,0),Vector3.one);return mesh;
    }
    void Rim(Vector3 camera){
        var local=dome.InverseTransformPoint(camera);
        for(int i=0;i<domeVerts.Length;i++){var view=(local-domeVerts[i]).normalized;float dot=1-Mathf.Abs(Vector3.Dot(domeNormals[i],view));domeColors[i]=new Color(1,1,1,dot*dot*dot*dot);}domeMesh.colors=domeColors;
    }
    /// <summary>
    /// Same replay as the mega bomb player, but positions and sizes scale by the caller's u rather
    /// than a fixed 0.2.
    /// </summary>
    void ShowParticles(int f,bool on){
        byte[] data=BehemothRecordedSuicideBlast.Data;
        for(int i=0;i<4;i++)counts[i]=0;
        if(on){
            int cursor=BehemothRecordedSuicideBlast.FrameOffset[f],count=BehemothRecordedSuicideBlast.FrameCount[f];
            // With the caller's scale at 0.12, a recorded coordinate of 100 lands 6 units from the
            // blast centre.
            float vanillaSpace=.5f*u;
            for(int n=0;n<count;n++,cursor+=13){
                int shader=data[cursor+12];if(shader>3||counts[shader]>=buffers[shader].Length)continue;
                buffers[shader][counts[shader]++]=new ParticleSystem.Particle{
                    position=new Vector3(BitConverter.ToInt16(data,cursor),BitConverter.ToInt16(data,cursor+2),BitConverter.ToInt16(data,cursor+4))*vanillaSpace,
                    startSize=2f*BitConverter.ToUInt16(data,cursor+6)*.01f*u,startColor=new Color32(data[cursor+8],data[cursor+9],data[cursor+10],data[cursor+11]),
                    startLifetime=1f,remainingLifetime=1f};
            }
        }
        for(int i=0;i<4;i++)if(systems[i])systems[i].SetParticles(buffers[i],counts[i]);
    }
    static void Tint(Material m,Color c,float a){if(!m)return;var color=new Color(c.r,c.g,c.b,a);if(m.HasProperty("_TintColor"))m.SetColor("_TintColor",color);if(m.HasProperty("_Color"))m.SetColor("_Color",color);}
    /// <summary>
    /// Frees the dome mesh and every child material; the flare mesh belongs to
    /// BehemothRecordedMegaBomb and is kept.
    /// </summary>
    void OnDestroy(){if(domeMesh)Destroy(domeMesh);foreach(var r in GetComponentsInChildren<Renderer>(true))if(r&&r.sharedMaterial)Destroy(r.sharedMaterial);}
}
}
