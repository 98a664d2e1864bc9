/*
 * Draws the Behemoth hub's electrical and damage effects: two permanent red bolts from hub to
 * ground, crack lines, unstable flares, vent smoke and spark bursts. Build finds the visual rig
 * and its GroundOffset and turretbase transforms and creates every effect object under one root;
 * LateUpdate retries Build each frame until it succeeds. Each frame derives a damaged flag and a
 * target severity from health, eases severity toward it, and drives all effects from severity and
 * a power value. BeginWreck switches to a manual mode where a supplied age replaces the body's own
 * death timer.
 */
using BepInEx.Configuration;
using RoR2;
using R2API.Networking.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using EntityStates.TitanMonster;
namespace NormeRix.Behemoth.Runtime010 {
/// <summary>
/// The execution order value runs this LateUpdate after components with lower order values.
/// </summary>
[DefaultExecutionOrder(1400)] public sealed class BehemothHubFx : MonoBehaviour {
    CharacterBody body; BehemothVisualRig rig; Transform ground, hub;
    readonly MaterialPropertyBlock properties=new MaterialPropertyBlock(); readonly List<GameObject> owned=new List<GameObject>();
    /// <summary>
    /// severity is the eased value the effects use, while wasDamaged remembers whether the previous
    /// frame had a positive target. sparkBudget carries fractional spark counts between frames.
    /// </summary>
    GameObject fxRoot; bool built; bool manual; bool wasDamaged; float manualAge; float deathAge; float severity; float sparkBudget;
    LineRenderer[] crackCore, crackGlow; BehemothRedBolt[] persistent,flares; ParticleSystem[] smoke; ParticleSystem sparks; Material smokeMaterial; Renderer[] hubSurfaces;
    /// <summary>
    /// Manual mode treats the hub as destroyed regardless of any body, using the given rig and age.
    /// </summary>
    internal void BeginWreck(BehemothVisualRig source,float age){manual=true;rig=source;manualAge=age;Build();}
    internal void WreckAge(float age){manualAge=age;}
    /// <summary>
    /// With a Null graphics device the component disables itself, so Build and LateUpdate never
    /// run.
    /// </summary>
    void Start(){ if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null) enabled=false; else {body=GetComponent<CharacterBody>();Build();} }
    bool Build(){
        // Without a supplied rig, the rig is searched under the body's model transform. A false
        // return leaves built unset so the next LateUpdate tries again.
        if(built)return true; if(!rig){var m=body?body.GetComponent<ModelLocator>():null;if(m&&m.modelTransform)rig=m.modelTransform.GetComponentInChildren<BehemothVisualRig>();}
        if(!rig)return false;ground=BehemothVisualRig.Find(rig.transform,"GroundOffset");hub=BehemothVisualRig.Find(rig.transform,"turretbase");if(!ground||!hub)return false;
        BehemothFx.Prepare();fxRoot=new GameObject("Behemoth hub electricity and damage");owned.Add(fxRoot);hubSurfaces=hub.GetComponentsInChildren<Renderer>(true);
        // Copying n into i gives each closure its own index. Bolt 0 uses the negative x offsets
        // and bolt 1 the positive ones, and the closures return Vector3.zero once hub or ground is
        // destroyed.
        persistent=new BehemothRedBolt[2];for(int n=0;n<persistent.Length;n++){int i=n;var o=new GameObject("Permanent red hub bolt "+n);o.transform.SetParent(fxRoot.transform,false);persistent[n]=o.AddComponent<BehemothRedBolt>();
            persistent[n].Begin(()=> hub?hub.TransformPoint(new Vector3(i==0?-5:5,38f,0)):Vector3.zero,()=> ground?ground.TransformPoint(new Vector3(i==0?-18:18,12f,0)):Vector3.zero,0.65f,0f,(uint)(400+n),true);}
        crackCore=new LineRenderer[BehemothHubGeometry.Cracks.Length];crackGlow=new LineRenderer[crackCore.Length];
        // Each crack gets a thin core line and a wider halo line with one position per crack
        // point.
        for(int i=0;i<crackCore.Length;i++){crackCore[i]=BehemothFx.Line(fxRoot.transform,.12f,Color.red,Color.red);crackGlow[i]=BehemothFx.Line(fxRoot.transform,.4f,Color.red,Color.red);crackGlow[i].sharedMaterial=BehemothFxSprites.Halo;crackCore[i].positionCount=crackGlow[i].positionCount=BehemothHubGeometry.Cracks[i].Length;}
        // Flare n starts at the first point of crack n modulo the crack count, so with 6 cracks
        // flares 0 and 6 share a start. Flares begin inactive and LateUpdate enables them.
        flares=new BehemothRedBolt[10];for(int n=0;n<flares.Length;n++){int i=n;var o=new GameObject("Unstable hub flare "+n);o.transform.SetParent(fxRoot.transform,false);flares[n]=o.AddComponent<BehemothRedBolt>();
            flares[n].Begin(()=> hub?hub.TransformPoint(BehemothHubGeometry.Cracks[i%crackCore.Length][0]):Vector3.zero,()=>FlareEnd(i),BehemothFxPlan.Data.teleportMainBoltWidth*1.5f,0f,(uint)(900+n),false);o.SetActive(false);}
        smokeMaterial=BehemothFxMaterials.Create("Large red hub smoke",BehemothFxSprites.Cloud.mainTexture,3040,false);smoke=new ParticleSystem[BehemothHubGeometry.Vents.Length];
        // Emission starts at zero and LateUpdate sets the rate per frame.
        for(int i=0;i<smoke.Length;i++){smoke[i]=BehemothCoreParticles.Smoke(fxRoot.transform,smokeMaterial,BehemothConfig.FullHeight*.08f);var main=smoke[i].main;main.startLifetime=new ParticleSystem.MinMaxCurve(7,10);main.startSpeed=new ParticleSystem.MinMaxCurve(7,13);main.startColor=new Color(.72f,.015f,.04f,.55f);var e=smoke[i].emission;e.rateOverTime=0;}
        // Emission is switched off because sparks come only from explicit bursts in LateUpdate.
        sparks=BehemothCoreParticles.Smoke(fxRoot.transform,BehemothFxSprites.Core,.30f);var check=sparks.emission;check.enabled=false;
        built=true;return true;
    }
    /// <summary>
    /// tick changes nine times a second, so the end jumps between crack start points: flare 2 at
    /// tick 5 with 6 cracks uses crack (6+5)%6 = 5. The offset length is 24 when wrecked or dead,
    /// otherwise 9.
    /// </summary>
    Vector3 FlareEnd(int n){if(!hub)return Vector3.zero;int tick=Mathf.FloorToInt(Time.time*9);Vector3 local=BehemothHubGeometry.Cracks[(n*3+tick)%BehemothHubGeometry.Cracks.Length][0];return hub.TransformPoint(local)+BehemothCoreParticles.Direction((uint)(1000+tick),n)*(manual||(body&&body.healthComponent&&!body.healthComponent.alive)?24:9);}
    void LateUpdate(){
        // A body without a health component reports full health unless in manual mode.
        if(!built&&!Build())return;bool damaged=manual||(body&&body.healthComponent&&!body.healthComponent.alive);float health=body&&body.healthComponent?body.healthComponent.combinedHealthFraction:(manual?0:1);
        // The death timer counts up only while damaged and resets to zero otherwise, shutting the
        // rig down or resuming its spin.
        if(damaged){deathAge=manual?manualAge:deathAge+Time.deltaTime;if(!rig.IsShuttingDown)rig.BeginShutdown(8);}else{deathAge=0;if(rig.IsShuttingDown)rig.ResumeSpin();}
        // When the target first drops to zero after damage, remaining smoke particles are capped
        // at 0.65 seconds of life so the plume clears quickly.
        float target=BehemothHubRules.DamageSeverity(health,damaged);if(target<=0&&wasDamaged)foreach(var v in smoke){var p=new ParticleSystem.Particle[v.particleCount];int c=v.GetParticles(p);for(int i=0;i<c;i++)p[i].remainingLifetime=Mathf.Min(p[i].remainingLifetime,.65f);v.SetParticles(p,c);}wasDamaged=target>0;
        // Severity moves at most 1.5 per second, so going from 0 to 1 takes about 0.67 seconds.
        severity=Mathf.MoveTowards(severity,target,Time.deltaTime*1.5f);float flicker=.8f+.2f*Mathf.Sin(Time.time*(damaged?21:6));float power=BehemothHubRules.Power(damaged,deathAge);
        var charge=body?body.GetComponent<BehemothHubChargeFx>():null;float glow=damaged?0:charge?charge.Glow:0;
        // Renderers carrying BehemothSurfaceAppearance are skipped. Intensity is (1.15 +
        // glow*0.85)*power, so full charge glow at power 1 gives 2.0.
        foreach(var b in persistent){b.SetPower(power);b.gameObject.SetActive(power>0);}foreach(var r in hubSurfaces)if(r&&!r.GetComponent<BehemothSurfaceAppearance>()){r.GetPropertyBlock(properties);float intensity=(1.15f+glow*.85f)*power;properties.SetFloat("_EmPower",intensity);properties.SetColor("_EmissionColor",new Color(1,.34f,.39f)*intensity);properties.SetColor("_EmColor",new Color(1,.34f,.39f)*power);r.SetPropertyBlock(properties);}
        // Core width is 0.09 + severity*0.25, so severity 1 gives 0.34 and a glow width of 1.02.
        for(int i=0;i<crackCore.Length;i++){bool visible=severity*power>.001f;crackCore[i].enabled=crackGlow[i].enabled=visible;if(!visible)continue;var local=BehemothHubGeometry.Cracks[i];for(int p=0;p<local.Length;p++){Vector3 world=hub.TransformPoint(local[p]);crackCore[i].SetPosition(p,world);crackGlow[i].SetPosition(p,world);}float width=.09f+severity*.25f;crackCore[i].startWidth=crackCore[i].endWidth=width;crackGlow[i].startWidth=crackGlow[i].endWidth=width*3;
            BehemothFx.Tint(crackCore[i],new Color(2+severity*4,.018f,.04f,severity*flicker*power));BehemothFx.Tint(crackGlow[i],new Color(1.8f,.01f,.03f,severity*.6f*power));}
        // When damaged, all ten flares can show; otherwise only 2 + floor(severity*4), so severity
        // 0.5 shows four.
        for(int i=0;i<flares.Length;i++){flares[i].SetPower(power);flares[i].gameObject.SetActive(power>0&&severity>.01f&&(damaged||i<2+(int)(severity*4)));}
        // Smoke size grows with severity, and the emission rate goes to zero as soon as the target
        // is zero even while severity still eases down.
        for(int i=0;i<smoke.Length;i++){smoke[i].transform.position=hub.TransformPoint(BehemothHubGeometry.Vents[i]);var e=smoke[i].emission;e.rateOverTime=target>0?severity*(damaged?65:30):0;var main=smoke[i].main;main.startSize=BehemothConfig.FullHeight*(.065f+.055f*severity);}
        if(power<=0){sparks.Clear();sparkBudget=0;}
        // Example: with a 0.016 second frame, severity 1, power 1 and the damaged rate, 1.76
        // accumulates, one spark bursts and 0.76 carries over.
        sparkBudget+=Time.deltaTime*severity*power*(damaged?110:35);int burst=(int)sparkBudget;sparkBudget-=burst;if(burst>0){Vector3 p=hub.TransformPoint(BehemothHubGeometry.Cracks[(int)(Time.time*9)%crackCore.Length][0]);BehemothCoreParticles.Burst(sparks,burst,p,.35f,18,new Color(3,.025f,.055f),1.2f,(uint)(Time.time*100));}
    }
    /// <summary>
    /// Destroying the owned root also removes the bolts parented to it; the smoke material is
    /// destroyed separately.
    /// </summary>
    void OnDestroy(){foreach(var o in owned)if(o)UnityEngine.Object.Destroy(o);if(smokeMaterial)UnityEngine.Object.Destroy(smokeMaterial);}
}
}
