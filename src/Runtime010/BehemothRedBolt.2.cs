/*
 * Draws a flickering red beam between two positions that are read through callbacks every frame,
 * so it follows moving endpoints. Begin builds a core and a halo line for the main bolt plus its
 * branches, or a single pair when continuous. LateUpdate ages the beam and either re-renders it or
 * destroys the object once its life or its release fade is over. Render does nothing until Begin
 * has run.
 */
using System;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010 {
/// <summary>
/// The execution order of 1600 makes this LateUpdate run after scripts with lower order values, so
/// the endpoints are read after those scripts move them.
/// </summary>
[DefaultExecutionOrder(1600)] public sealed class BehemothRedBolt : MonoBehaviour { Func<Vector3> source,target; LineRenderer[] cores,halos;float age,life,width;float power=1;float releaseAge=-1;float releaseSeconds;uint seed;bool smooth,allyTether;
 internal void SetAllyTether(){allyTether=true;}
 internal void SetPower(float value){power=Mathf.Clamp01(value);}
 /// <summary>
 /// Only the first call counts. The .01 s minimum keeps the fade division in Render away from zero.
 /// </summary>
 internal void Release(float seconds){if(releaseAge>=0)return;releaseAge=age;releaseSeconds=Mathf.Max(.01f,seconds);}
 internal void Begin(Func<Vector3> from,Func<Vector3> to,float meters,float seconds,uint variation,bool continuous=false){source=from;target=to;width=meters;life=seconds;seed=variation;smooth=continuous;BehemothFx.Prepare();int n=continuous?1:BehemothFxPlan.Data.teleportBranchCount+1;cores=new LineRenderer[n];halos=new LineRenderer[n];
  for(int i=0;i<n;i++){float mw=width*(i==0?1:.4f+.2f*BehemothFxPlan.Hash(seed,i));cores[i]=BehemothFx.Line(transform,mw,new Color(3,.018f,.04f),new Color(2,.01f,.025f));cores[i].endWidth=mw;cores[i].positionCount=25;halos[i]=BehemothFx.Line(transform,mw*1.75f,new Color(1,.015f,.05f,.45f),new Color(1,.01f,.04f,.3f));halos[i].sharedMaterial=BehemothFxSprites.Halo;halos[i].endWidth=mw*1.75f;halos[i].positionCount=25;}
  Render();}
 /// <summary>
 /// A life of zero or less means the beam lasts until Release ends it.
 /// </summary>
 void LateUpdate(){age+=Time.deltaTime;if(life>0&&age>=life||releaseAge>=0&&age-releaseAge>=releaseSeconds)Destroy(gameObject);else Render();}
 /// <summary>
 /// When the beam is nearly vertical the cross product with up vanishes, so world right serves as
 /// the side axis instead. Alpha fades over the last .12 s of life: with life 1 and age .94 it is
 /// .5. Branch bend is 15% of the length, capped at 8, so a 40 m beam bends 6. A release fades
 /// alpha with a smoothstep curve.
 /// </summary>
 void Render(){if(source==null||target==null||cores==null)return;Vector3 a=source(),b=target(),axis=b-a;Vector3 right=Vector3.Cross(axis.normalized,Vector3.up);if(right.sqrMagnitude<.01f)right=Vector3.right;right.Normalize();Vector3 up=Vector3.Cross(right,axis.normalized);int pulse=Mathf.FloorToInt(age*BehemothFxPlan.Data.teleportPulseRate);float pulseGain=smooth?.9f+.1f*Mathf.Sin(age*6):BehemothFxPlan.Data.teleportIntensityPulses[pulse%BehemothFxPlan.Data.teleportIntensityPulses.Length];float alpha=life<=0?1:Mathf.Clamp01((life-age)/.12f),bend=Mathf.Min(8,axis.magnitude*.15f);alpha*=power;if(releaseAge>=0){float p=Mathf.Clamp01((age-releaseAge)/releaseSeconds);alpha*=1-p*p*(3-2*p);}
  // Branch offsets and jitter are scaled by a sine envelope that is zero at both ends, so every
  // line still starts at the source and ends at the target. Phase and jitter are re-seeded with
  // each pulse.
  for(int b2=0;b2<cores.Length;b2++){cores[b2].enabled=halos[b2].enabled=alpha>.0001f;float phase=BehemothFxPlan.Hash(seed,pulse*31+b2*19)*Mathf.PI*2;for(int i=0;i<25;i++){float t=i/24f,envelope=Mathf.Sin(t*Mathf.PI);Vector3 p=Vector3.Lerp(a,b,t);if(b2>0)p+=(right*Mathf.Cos(phase)+up*Mathf.Sin(phase))*envelope*bend*(.3f+b2*.12f);if(i>0&&i<24)p+=BehemothCoreParticles.Direction(seed+(uint)pulse,b2*25+i)*envelope*Mathf.Min(2.5f,axis.magnitude*.025f);cores[b2].SetPosition(i,p);halos[b2].SetPosition(i,p);}
    // An ally tether uses a dim, nearly transparent tint in place of the pulsing bright red.
    BehemothFx.Tint(cores[b2],allyTether?new Color(.45f,.015f,.02f,alpha*.055f):new Color(3*pulseGain,.018f,.04f,alpha));BehemothFx.Tint(halos[b2],allyTether?new Color(.25f,.01f,.015f,alpha*.018f):new Color(1.3f,.01f,.04f,alpha*.45f));}
  }
}}
