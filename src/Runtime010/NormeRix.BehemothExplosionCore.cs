/*
 * Plays a timed explosion effect at a message's position. Begin builds spheres, line renderers,
 * particle systems, a point light and debris transforms, and fires the opening particle bursts.
 * Update then drives all of them from one accumulated age. Begin must run before the first Update,
 * because Update emits into the particle systems Begin creates. At 13 seconds the object destroys
 * itself, and OnDestroy frees the meshes and materials this component instantiated.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothCoreExplosionFx : MonoBehaviour {
    BehemothCoreMessage snapshot;
    /// <summary>
    /// cloudBudget and stemBudget carry fractional emission counts between frames. height scales
    /// with message.Scale and sets the debris size and the ring heights.
    /// </summary>
    float age, cloudBudget, stemBudget, height;
    MeshRenderer fireball, shockDome;
    LineRenderer ring;
    LineRenderer[] rays;
    LineRenderer[] pressureRings;
    ParticleSystem hot,clouds,shards,fire;
    Light flashLight;
    /// <summary>
    /// Fire particles still owed, accumulated at 100 per second.
    /// </summary>
    float fireBudget;
    bool secondSparkBurst;
    Transform debrisRoot;
    Transform[] debris;
    Vector3[] debrisVelocity;
    Material smokeMaterial, hullMaterial, glowMaterial;
    /// <summary>
    /// Cloned sphere meshes from Sphere, destroyed in OnDestroy.
    /// </summary>
    readonly List<Mesh> ownedMeshes = new List<Mesh>();
    /// <summary>
    /// One block reused by every Colorize call.
    /// </summary>
    readonly MaterialPropertyBlock tint=new MaterialPropertyBlock();
    /// <summary>
    /// Running particle index shared by fire and cloud emission, so each emitted particle hashes
    /// from a different input.
    /// </summary>
    int emitted;
    internal void Begin(BehemothCoreMessage message){
        snapshot=message;height=34.428566f*message.Scale;
        transform.position=message.Position;BehemothFx.Prepare();BehemothFxSprites.Ensure();
        fireball=Sphere("White-hot core fireball");
        shockDome=Sphere("Expanding 250 m pressure dome");
        // The 97 points are filled in Update at angle i*PI/48, so point 96 lands at 2π and meets
        // point 0.
        ring=BehemothFx.Line(transform,6.0f,new Color(2.8f,1.8f,2.4f,1f),Color.white);ring.loop=true;ring.positionCount=97;
        pressureRings=new LineRenderer[2];
        // Ring widths come out as 4 and 3. The rings stay disabled until Update's staggered start
        // times.
        for(int i=0;i<pressureRings.Length;i++){pressureRings[i]=BehemothFx.Line(transform,4-i,Color.white,new Color(1,0.3f,0.6f));pressureRings[i].loop=true;pressureRings[i].positionCount=97;pressureRings[i].enabled=false;}
        // 17 points per ray, matching Update's step loop of 0..16.
        rays=new LineRenderer[40];for(int i=0;i<rays.Length;i++){rays[i]=BehemothFx.Line(transform,2.7f,Color.white,new Color(2,0.3f,0.7f,0.95f));rays[i].positionCount=17;}
        smokeMaterial=BehemothFxMaterials.Create("Behemoth mushroom cloud",BehemothFxSprites.Cloud.mainTexture,3040,false);
        hot=System("White pink detonation plasma",BehemothFxSprites.Cloud,512,true);
        clouds=System("Rising 360 m core cloud",smokeMaterial,768,false);
        shards=System("Core spark fragments",BehemothFxSprites.Core,1024,true);
        // Replaces the gradient System gave this particle system with a hotter fire ramp.
        fire=System("Bright rolling core fire",BehemothFxSprites.Cloud,512,true);var colorByLife=fire.colorOverLifetime;Gradient g=new Gradient();g.SetKeys(new[]{new GradientColorKey(new Color(3,2.5f,1.5f),0f),new GradientColorKey(new Color(2.5f,0.8f,0.15f),0.4f),new GradientColorKey(new Color(1,0.12f,0.04f),1f)},new[]{new GradientAlphaKey(0.9f,0f),new GradientAlphaKey(0.7f,0.5f),new GradientAlphaKey(0,1f)});colorByLife.color=g;
        var renderer=shards.GetComponent<ParticleSystemRenderer>();renderer.renderMode=ParticleSystemRenderMode.Stretch;renderer.velocityScale=0.05f;renderer.lengthScale=2;
        BehemothCoreParticles.Burst(hot,220,message.Position,26,150,new Color(2.5f,2.0f,0.93f,0.95f),2.3f,message.Core);
        // The seed is offset by 53 so shard directions differ from the plasma burst.
        BehemothCoreParticles.Burst(shards,640,message.Position,1.8f,360,new Color(2.5f,1.4f,1.9f,1f),4.5f,message.Core+53u);
        flashLight=gameObject.AddComponent<Light>();flashLight.type=LightType.Point;flashLight.range=1000;flashLight.color=new Color(1,0.65f,0.75f);flashLight.shadows=LightShadows.None;
        hullMaterial=new Material(BehemothAssets.BodyMaterial);glowMaterial=new Material(BehemothAssets.GlowMaterial);
        debrisRoot=new GameObject("Exploded supplied bomb layers").transform;debrisRoot.SetParent(transform,false);
        debris=BehemothBombModel.Create(debrisRoot,height*0.65f,hullMaterial,glowMaterial);debrisVelocity=new Vector3[debris.Length];
        // y is forced positive and raised by 0.45 before normalizing, so every piece flies upward.
        // Speed is 25+6i, so piece 3 starts at 43 units per second.
        for(int i=0;i<debris.Length;i++){Vector3 outward=BehemothCoreParticles.Direction(message.Core,i+400);outward.y=Mathf.Abs(outward.y)+0.45f;debrisVelocity[i]=outward.normalized*(25+i*6);}
    }
    /// <summary>
    /// The collider is removed and the primitive mesh is cloned so white vertex colors can be
    /// written without touching the shared mesh. The clone is recorded for cleanup.
    /// </summary>
    MeshRenderer Sphere(string name){var sphere=GameObject.CreatePrimitive(PrimitiveType.Sphere);sphere.name=name;sphere.transform.SetParent(transform,false);var collider=sphere.GetComponent<Collider>();if(collider){collider.enabled=false;Destroy(collider);}var filter=sphere.GetComponent<MeshFilter>();var mesh=Instantiate(filter.sharedMesh);var colors=new Color[mesh.vertexCount];for(int i=0;i<colors.Length;i++)colors[i]=Color.white;mesh.colors=colors;filter.sharedMesh=mesh;ownedMeshes.Add(mesh);var renderer=sphere.GetComponent<MeshRenderer>();renderer.sharedMaterial=BehemothFx.Glow;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;return renderer;}
    /// <summary>
    /// The object stays inactive while it is configured, and emission is off, so particles come
    /// only from explicit Burst or Emit calls. World simulation space leaves particles where they
    /// were emitted.
    /// </summary>
    ParticleSystem System(string name,Material material,int capacity,bool bright){var gameObject=new GameObject(name);gameObject.SetActive(false);gameObject.transform.SetParent(transform,false);var system=gameObject.AddComponent<ParticleSystem>();system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var main=system.main;main.playOnAwake=false;main.loop=false;main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=capacity;main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;var emission=system.emission;emission.enabled=false;var renderer=system.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;var size=system.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,bright?0.6f:0.5f,1,bright?1.8f:2.1f));
        // Bright systems fade white to pink, and smoke fades grey to dark. The system is activated
        // and played only after setup.
        var color=system.colorOverLifetime;color.enabled=true;Gradient gradient=new Gradient();gradient.SetKeys(bright?new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(1,0.16f,0.35f),0.5f),new GradientColorKey(new Color(0.4f,0.04f,0.14f),1)}:new[]{new GradientColorKey(new Color(0.75f,0.6f,0.65f),0),new GradientColorKey(new Color(0.2f,0.13f,0.2f),0.4f),new GradientColorKey(new Color(0.1f,0.08f,0.12f),1)},new[]{new GradientAlphaKey(bright?0.9f:0.5f,0),new GradientAlphaKey(bright?0.6f:0.35f,0.4f),new GradientAlphaKey(0,1)});color.color=gradient;gameObject.SetActive(true);system.Play();return system;}
    /// <summary>
    /// The same colour is written under three property names, and the last block applied wins for
    /// that renderer.
    /// </summary>
    void Colorize(Renderer renderer,Color color){if(!renderer)return;tint.SetColor("_Color",color);tint.SetColor("_TintColor",color);tint.SetColor("_EmColor",color);renderer.SetPropertyBlock(tint);}
    /// <summary>
    /// growthProgress reaches 1 at 0.85 s, and domeRadius eases out. At 0.425 s the progress is
    /// 0.5, giving a radius of 250*(1-0.25)=187.5. The fireball scale lerps from 12 to 350 over 0.6
    /// s.
    /// </summary>
    void Update(){age+=Time.deltaTime;float growthProgress=Mathf.Clamp01(age/0.85f);float fireballScale=Mathf.Lerp(12,350,Mathf.Clamp01(age/0.6f));float domeRadius=250*(1-Mathf.Pow(1-growthProgress,2));
        // Alpha falls to 0 at 1.0 s, and the renderer is disabled just after.
        if(fireball){fireball.transform.localScale=Vector3.one*fireballScale;Colorize(fireball,new Color(3,2.4f,2.8f,Mathf.Clamp01(1-age/1.0f)*0.98f));if(age>1.05f)fireball.enabled=false;}
        // The primitive sphere has a diameter of 1, so scaling by twice domeRadius gives it that
        // radius.
        if(shockDome){shockDome.transform.localScale=Vector3.one*domeRadius*2;Colorize(shockDome,new Color(2.8f,0.9f,1.7f,Mathf.Clamp01(1-age/1.5f)*0.17f));if(age>1.6f)shockDome.enabled=false;}
        // The ring sits just below half the height under the centre and tracks the dome radius.
        if(ring){ring.startColor=ring.endColor=new Color(2.8f,1.7f,2.3f,Mathf.Clamp01(1-age/1.6f));for(int i=0;i<97;i++){float angle=i*Mathf.PI/48f;ring.SetPosition(i,transform.position+new Vector3(Mathf.Cos(angle)*domeRadius,-height*0.5f+0.5f,Mathf.Sin(angle)*domeRadius));}if(age>1.7f)ring.enabled=false;}
        // Ring p starts 0.18*(p+1) s late, at 0.18 s and 0.36 s. Each ring expands over 1.1 s,
        // shows for 1.7 s, and sits 4 units above the previous one.
        if(pressureRings!=null)for(int p=0;p<pressureRings.Length;p++){float localAge=age-0.18f*(p+1);var line=pressureRings[p];line.enabled=localAge>=0&&localAge<1.7f;if(line.enabled){float radius=250*(1-Mathf.Pow(1-Mathf.Clamp01(localAge/1.1f),2));line.startColor=line.endColor=new Color(2.5f,1.3f,1.8f,Mathf.Clamp01(1-localAge/1.7f)*0.85f);for(int i=0;i<97;i++){float angle=i*Mathf.PI/48f;line.SetPosition(i,transform.position+new Vector3(Mathf.Cos(angle)*radius,-height*0.5f+2+p*4,Mathf.Sin(angle)*radius));}}}
        // Intensity decays as 80·e^(-5·age), about 29.4 at 0.2 s.
        if(flashLight){flashLight.intensity=80*Mathf.Exp(-age*5);if(age>1.8f)flashLight.enabled=false;}
        // Rays are spaced evenly around the circle. The wobble seed changes every 1/25 s, and
        // sin(t·π) pins both ends, so each ray runs from the centre to domeRadius.
        if(rays!=null)for(int ray=0;ray<rays.Length;ray++){if(age>1.25f){rays[ray].enabled=false;continue;}float angle=ray*Mathf.PI*2/rays.Length;Vector3 outward=new Vector3(Mathf.Cos(angle),0.15f+BehemothRules.LightningHash(snapshot.Core,ray)*0.4f,Mathf.Sin(angle));for(int step=0;step<17;step++){float t=step/16f;Vector3 wobble=BehemothCoreParticles.Direction(snapshot.Core+(uint)(age*25),ray*17+step)*8*Mathf.Sin(t*Mathf.PI);rays[ray].SetPosition(step,transform.position+outward*domeRadius*t+wobble);}rays[ray].startColor=rays[ray].endColor=new Color(3.0f,2.0f,2.8f,Mathf.Clamp01(1-age/1.25f));}
        // The flag makes this second shard burst fire only once, on the first frame at or past
        // 0.30 s.
        if(!secondSparkBurst&&age>=0.30f){secondSparkBurst=true;BehemothCoreParticles.Burst(shards,256,transform.position,1.3f,260,new Color(3,2.6f,1.5f,1),3.4f,snapshot.Core+99u);}
        // Taking the square root of the hash spreads the fire evenly over a disc whose radius
        // grows from 25 to 150 over 1.8 s.
        if(age<2.6f){fireBudget+=Time.deltaTime*100.0f;while(fireBudget>=1){fireBudget-=1;int index=emitted++;float angle=BehemothRules.LightningHash(snapshot.Core,index+7000)*Mathf.PI*2;float radius=25+Mathf.Clamp01(age/1.8f)*125;float spread=radius*Mathf.Sqrt(BehemothRules.LightningHash(snapshot.Core,index+9000));fire.Emit(new ParticleSystem.EmitParams{position=transform.position+new Vector3(Mathf.Cos(angle)*spread,8+age*16,Mathf.Sin(angle)*spread),velocity=new Vector3(Mathf.Cos(angle)*18.0f,24,Mathf.Sin(angle)*18.0f),startSize=20+age*12,startLifetime=2.4f,startColor=Color.white,rotation=angle},1);}}
        // Between 0.15 s and 2.7 s, cap puffs accrue at 115 per second and stem puffs at 50 per
        // second.
        if(age>0.15f&&age<2.7f){cloudBudget+=Time.deltaTime*115;stemBudget+=Time.deltaTime*50;while(cloudBudget>=1){cloudBudget-=1;EmitCloud(false);}while(stemBudget>=1){stemBudget-=1;EmitCloud(true);}}
        // Each debris piece falls under 12 units/s² of gravity and spins at a rate set by its
        // index. All pieces are hidden after 3.5 s.
        if(debris!=null)for(int i=0;i<debris.Length;i++){if(debris[i]){debrisVelocity[i]+=Vector3.down*12*Time.deltaTime;debris[i].position+=debrisVelocity[i]*Time.deltaTime;debris[i].Rotate(new Vector3(55+i*9,35-i*4,19)*Time.deltaTime,Space.World);if(age>3.5f)debris[i].gameObject.SetActive(false);}}
        // Destroying the object triggers OnDestroy's cleanup.
        if(age>13f)Destroy(gameObject);
    }
    /// <summary>
    /// Stem puffs form a column 22 units wide at height radius*along. Cap puffs sit at about
    /// radius±11 and spread outward, and both radius and spread stop growing at 2.3 s.
    /// </summary>
    void EmitCloud(bool stem){
        int index=emitted++;float normalizedAge=Mathf.Clamp01(age/2.3f);float radius=360*BehemothRules.Smooth(normalizedAge);
        float angle=BehemothRules.LightningHash(snapshot.Core,index+31)*Mathf.PI*2;
        float along=BehemothRules.LightningHash(snapshot.Core,index+1000);
        float spread=stem?22:210*BehemothRules.Smooth(normalizedAge)*Mathf.Sqrt(along);
        Vector3 local=new Vector3(Mathf.Cos(angle)*spread,stem?radius*along:radius+((along-0.5f)*22),Mathf.Sin(angle)*spread);
        Vector3 velocity=new Vector3(Mathf.Cos(angle)*(stem?2:10),stem?18:6,Mathf.Sin(angle)*(stem?2:10));
        clouds.Emit(new ParticleSystem.EmitParams{position=transform.position+local,velocity=velocity,startSize=stem?24:42,startLifetime=8+along*3,startColor=new Color(1,1,1,1),rotation=along*Mathf.PI*2},1);
    }
    /// <summary>
    /// Frees only the meshes and the three materials this component instantiated, not the assets
    /// they were copied from.
    /// </summary>
    void OnDestroy(){foreach(Mesh mesh in ownedMeshes)if(mesh)Destroy(mesh);if(smokeMaterial)Destroy(smokeMaterial);if(hullMaterial)Destroy(hullMaterial);if(glowMaterial)Destroy(glowMaterial);}
}
}
