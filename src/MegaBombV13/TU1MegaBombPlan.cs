using System;
using UnityEngine;


namespace NormeRix.Behemoth.MegaBombV13 {
public static class TU1MegaBombPlan {
const float DURATION=27.757235f;
/// <summary>
/// Every curve ends at DURATION with value zero, except UpperCentre; keep their last keys equal to
/// it.
/// </summary>
static readonly float[] Heights={0,3,.4f,10,.8f,24,1.5f,47,2.4f,50,3.2f,34,4,30,5,25,8,22,12,22,16,20,20,23,24,16,26,6,DURATION,0};
static readonly float[] LowerRadii={0,2,.25f,4,.8f,6.5f,1.5f,8.5f,2.7f,8.8f,3.5f,9.5f,5,11,7.5f,12.5f,11,14,16,13,18,11,22,5,25,2,DURATION,0};
static readonly float[] LowerHeights={0,3,.5f,9,.8f,21,1.5f,46,2.4f,48,3.2f,32,4.2f,23,5.5f,18,7.5f,15,11,13,16,12,19,19,24,13,DURATION,0};
static readonly float[] UpperCentre={0,24,3.5f,24,4.2f,30,5,38,7,52,9,67,12,77,14,82,16,87,18,94,21,109,24,123,DURATION,130};
static readonly float[] UpperHeights={0,0,3.5f,0,4.2f,12,5,30,7,64,9,92,12,110,14,105,16,94,17.5f,76,19,48,21,32,24,14,DURATION,0};
static readonly float[] UpperRadii={0,0,3.5f,.1f,4.2f,2,5,6,6.5f,12,8.5f,19,11,22,14,22,16,20,18,17,21,14,24,11,DURATION,0};
/// <summary>
/// Indexed by particle kind; keep the length equal to ParticleKinds.
/// </summary>
public static readonly int[] Capacities={3000,2400,640,240,360,1000,192,288};
public const float Duration=DURATION,LowerRadiusScale=1.18f,LowerHeightScale=1.12f,DomeSpeed=1.18f,WhiteWallHeightScale=2,BaseSizeScale=2;
public const float ConnectorWidthScale=1.15f;
public const int RayCount=4,ParticleKinds=8,PressureDiskCount=4,BlueWaveCount=10,BodyPulseCount=8;
public static Color RayTint(float alpha)=>new Color(1.4f,.065f,.09f,alpha);
public static Color BodyPulseTint(float alpha)=>new Color(.035f,.14f,1f,alpha);
public static float Saturate(float x)=>Math.Max(0,Math.Min(1,x));
/// <summary>
/// a must be below b; t outside them saturates to 0 or 1.
/// </summary>
public static float Smooth(float a,float b,float t){var u=Saturate((t-a)/(b-a));return u*u*(3-2*u);}
public static float Mix(float a,float b,float u)=>a+(b-a)*Saturate(u);
/// <summary>
/// Integer hash with intended wraparound, so it gives the same result on every machine; dividing by
/// 2^32-1 maps it into 0..1 inclusive.
/// </summary>
public static float Noise(int i,int seed){unchecked{int n=i*374761393+seed*668265263;int h=(n^(int)((uint)n>>13))*1274126177;return(uint)(h^(int)((uint)h>>16))/4294967295f;}}
/// <summary>
/// Arrays are flat (time, value) pairs with ascending times starting at zero, eased by smoothstep
/// between keys; past the last key the last value holds. Example: Heights at t=.2 lies halfway
/// between (0,3) and (.4,10), so u=.5 and the result is 6.5.
/// </summary>
static float Curve(float t,float[] a){for(int i=2;i<a.Length;i+=2) if(t<=a[i]) return Mix(a[i-1],a[i+1],Smooth(a[i-2],a[i],t));return a[a.Length-1];}
public struct Frame{public float Time,Height,Width;public float CoreAlpha,GroundRadius,GroundHeight,GroundAlpha,BlueRadius,BlueHeight,BlueAlpha;public float HeadY,HeadRadius,HeadAlpha,CapRadius,CapHeight,CapY,CapAlpha;public float RayAlpha,RayAngle,RayLength,Afterburn,Fade;public float LowerRadius,LowerHeight,LowerAlpha,UpperBaseY,UpperHeight,UpperRadius,UpperAlpha,Flash;}
/// <summary>
/// The ray fade bounds are clamped so the fade end always stays at least .1 s after its start, even
/// when raySeconds is zero or negative. The dome runs DomeSpeed times faster, so its growth over
/// 0..3.1 ends near 2.63 s. launchRadius at t=10 is 6+88+13=107.
/// </summary>
public static Frame Sample(float time,float raySeconds=5.2f,float raySpeed=34){float t=Math.Max(0,Math.Min(DURATION,time)),fade=1-Smooth(24.2f,DURATION,t),after=Smooth(16.9f,18.5f,t)*fade,grow=Smooth(.25f,1.4f,t),dt=t*DomeSpeed,f=Curve(t,LowerRadii)*Mix(1,LowerRadiusScale,grow),h=Curve(t,LowerHeights)*Mix(1,LowerHeightScale,grow),uh=h*BaseSizeScale,ub=Curve(t,UpperCentre)-Curve(t,UpperHeights)*.5f+uh,upper=Smooth(3.6f,4.4f,t)*(1-Smooth(16.4f,18.2f,t)),launchRadius=6+8.8f*t+.13f*t*t;return new Frame{Time=t,Height=Mix(Curve(t,Heights),ub+7,upper),Width=Mix(8,3,Smooth(3,19,t))*ConnectorWidthScale,CoreAlpha=Math.Max(upper*.78f,after*.65f)*fade,GroundRadius=launchRadius,GroundHeight=2*(.35f+2.4f*Smooth(0,16,t)),GroundAlpha=Smooth(0,.2f,t)*(1-Smooth(17.5f,23,t)),BlueRadius=Mix(4,110,Smooth(0,3.1f,dt)),BlueHeight=Mix(3,78,Smooth(0,3.1f,dt)),BlueAlpha=.24f*Smooth(.1f,.45f,dt)*(1-Smooth(2.7f,3.7f,dt)),HeadY=Mix(88,132,Smooth(16.8f,24,t))+uh,HeadRadius=Mix(17,24,Smooth(16.4f,21,t)),HeadAlpha=Smooth(16.4f,17.8f,t)*(1-Smooth(21.5f,25,t)),CapRadius=launchRadius*(1.02f+.22f*Smooth(15.7f,17.9f,t)),CapHeight=.2f+.5f*Smooth(15.7f,18,t),CapY=.35f,CapAlpha=.35f*Smooth(15.7f,16.5f,t)*(1-Smooth(18,20.5f,t)),RayAlpha=.31f*Smooth(0,.12f,t)*(1-Smooth(Math.Max(.2f,raySeconds-1.5f),Math.Max(.3f,raySeconds),t)),RayAngle=32+t*raySpeed,RayLength=Mix(100,235,Smooth(0,2.1f,t)),Afterburn=after,Fade=fade,LowerRadius=f*BaseSizeScale,LowerHeight=h*BaseSizeScale,LowerAlpha=Smooth(0,.12f,t)*fade,UpperBaseY=ub,UpperHeight=Curve(t,UpperHeights),UpperRadius=Curve(t,UpperRadii),UpperAlpha=Smooth(3.5f,4.35f,t)*(1-Smooth(16.3f,18.9f,t)),Flash=Smooth(0,.08f,t)*(1-Smooth(.28f,.85f,t))};}
public struct Ring{public float Radius,Height,Y,Alpha;}
// Shield-style transparent cylinders sit on the expanding pressure-dome
// slip surface rather than at arbitrary heights in the gas.
public static Ring PressureDisk(int index,float time){var frame=Sample(time);float wave=.5f+.5f*(float)Math.Sin(time*5.4f-index*.85f);return new Ring{Radius=frame.LowerRadius*(1.04f+index*.075f)*(.96f+.09f*wave),Height=.38f+index*.08f,Y=.5f+frame.LowerHeight*(.09f+index*.205f),Alpha=(.24f+.4f*wave)*Smooth(1.5f+index*.12f,2.3f+index*.16f,time)*(1-Smooth(17,22,time))*frame.Fade};}
/// <summary>
/// Waves start .72 s apart and repeat every 7.2 s; t is the current cycle's birth, so size and
/// height follow the body as it was then. No new waves show after 17.8 s.
/// </summary>
public static Ring BlueWave(int index,float time){var period=7.2f;var start=.18f+index*.72f;var age=time-start;if(age<0)return default(Ring);int cycle=(int)Math.Floor(age/period);float local=age-cycle*period,t=time-local,speed=Smooth(0,11,t);var f=Sample(t);float reveal=Smooth(0,.18f,local)*(1-Smooth(4.9f,period,local))*(1-Smooth(16,23,time));if(t>17.8f)reveal=0;return new Ring{Radius=6+f.LowerRadius*.5f+local*(34+speed*22),Height=.14f+.26f*(1-local/period),Y=.5f+f.LowerHeight*(index%3)*.1f,Alpha=reveal*(.08f+.12f*speed)};}
/// <summary>
/// h is a fraction of column height, clamped to 0..1; the result scales Frame.Width and is never
/// negative.
/// </summary>
public static float ColumnRadius(float time,float h){float hh=Saturate(h),lobe=(.7f+.06f*(float)Math.Sin(hh*18-time*3))*(1-Smooth(.85f,1,hh)),active=Smooth(3.6f,4.4f,time)*(1-Smooth(17.3f,18.1f,time)),rise=.82f+.18f*(1-Smooth(.1f,.4f,hh))+.55f*Smooth(.55f,.91f,hh);lobe=Mix(lobe,rise*(1-Smooth(.95f,1,hh)),active);return Math.Max(0,lobe);}
public static Vector3 ColumnPoint(Frame f,float h,float a){float rr=ColumnRadius(f.Time,h)*f.Width,wave=1+.09f*(float)Math.Sin(a*7+h*25-f.Time*6);return new Vector3(rr*(float)Math.Cos(a)*wave,h*f.Height,rr*(float)Math.Sin(a)*wave);}
// These are travelling shock rings continuously generated in the plasma's
// rendering space. The upper ones are larger and begin once the head is in the air.
public static Ring BodyPulse(int index,float time){
 if(index<0||index>=BodyPulseCount||time<0||time>=DURATION)return default(Ring);
 // Indices 0-3 are lower, 4-7 upper; each four splits into two stages by two slots.
 bool upper=index>=4;int local=index%4,stage=local/2,slot=local%2;
 // Lower rings start at 1.5 s, upper at 3.6 s; slot adds 1.8 s and stage .55 s, so index 7 first
 // appears at 5.95 s.
 float first=(upper?3.6f:1.5f)+slot*3.6f*.5f+stage*.55f,age=time-first;
 if(age<0)return default(Ring);
 int cycle=(int)Math.Floor(age/3.6f);
 // Start radius follows the body at birth; height follows the current frame.
 float life=age-cycle*3.6f,born=time-life;Frame f=Sample(time),b=Sample(born);float speed=Smooth(1.5f,12,born);
 float start=upper?b.UpperRadius*1.25f:b.LowerRadius*1.4f;
 float radius=start+life*((upper?36:32)+speed*(upper?15:14));
 float reveal=Smooth(0,.22f,life)*(1-Smooth(2,3.6f,life));
 float active=upper?Smooth(3.5f,4.4f,time)*(1-Smooth(17.5f,20.5f,time)):Smooth(1.5f,2.5f,time)*(1-Smooth(19,23,time));
 // Rings born after the cutoff stay invisible for their whole life.
 if(born>(upper?18.4f:19.5f))active=0;
 return new Ring{
  Radius=radius,Height=.38f,
  Y=upper?f.UpperBaseY+f.UpperHeight*(.14f+stage*.4f):.6f+f.LowerHeight*(.35f+stage*.45f),
  Alpha=.085f*reveal*active*f.Fade};
}
public static Vector3 BodyPoint(Frame f,float h,float a,bool upper){
 float rr,hh,baseY,body;
 if(upper){rr=f.UpperRadius;hh=f.UpperHeight;baseY=f.UpperBaseY;
  float release=Smooth(9.5f,14.5f,f.Time);
  // h^.55·(1-h)^1.3 peaks near h=.3 at about .32, so 3.08 scales that peak to roughly 1.
  float open=3.08f*(float)(Math.Pow(Math.Max(0,h),.55)*Math.Pow(Math.Max(0,1-h),1.30));
  float closed=(float)Math.Pow(Math.Max(0,Math.Sin(Math.PI*h)),.48);
  body=Mix(open,closed,release);
  // Profile value at h=.28, ramped linearly from zero at the base; the next line blends 30% of it
  // in below h≈.34 to flatten the root.
  float releasedCap=Mix(3.08f*(float)(Math.Pow(.28,.55)*Math.Pow(.72,1.30)),(float)Math.Pow(Math.Sin(.28*Math.PI),.48),release)*Saturate(h/.28f);
  body=Mix(body,releasedCap,.30f*(1-Smooth(.18f,.34f,h)));}
 else{rr=f.LowerRadius;hh=f.LowerHeight;baseY=0;
  // The nozzle's release squeeze, with a slightly rounded closed neck, should
  // be visible at close range.
  float nozzle=Smooth(3.5f,6,f.Time);
  float convolution=(.11f-.065f*nozzle)*(float)Math.Sin(h*17-f.Time*2.8f)*Smooth(0,.1f,h);
  float officialHead=.76f+.11f*(float)Math.Exp(-Math.Pow((h-.30f)/.30f,2))+convolution;
  float drive=.35f*(1-Smooth(0,.16f,h));
  // Tapers the lower body to zero at its top; the taper start moves from .82 to .94 as the nozzle
  // opens.
  float bottom=1-Smooth(Mix(.82f,.94f,nozzle),1,h);
  body=(officialHead+drive)*bottom;}
 float branch=.035f*(float)Math.Sin(a*9+h*27-f.Time*5)+.018f*(float)Math.Sin(a*17-h*49+f.Time*7);
 float outer=rr*body*(1+branch);
 // h is a fraction of body height, a an angle in radians.
 return new Vector3((float)Math.Cos(a)*outer,baseY+h*hh,(float)Math.Sin(a)*outer);}
public struct Particle{public Vector3 Position;public float Width,Height,Rotation;public Color Color;}
// Each strip has its own random period as well as phase, so it may remain
// dormant for several seconds. Its curl direction is persistent for the whole
// flight, and its launch point is the torus the plasma has reached by birth.
public static float SparkCurlSeconds(int slot,int seed=9137){return .65f+.25f*Noise(slot,seed+82);}
public static float SparkCurlAngle(int slot,int seed=9137){return .35f+.25f*Noise(slot,seed+127);}
public static Vector3 SparkPath(int slot,float age,float birth,int cycle=0,int seed=9137){return SparkPath(slot,age,birth,cycle,seed,Sample(Math.Max(0,birth)));}
static Vector3 SparkPath(int slot,float age,float birth,int cycle,int seed,Frame born){
 // Offsets 82 and 127 match SparkCurlSeconds and SparkCurlAngle, so r1 and r2 stay tied to the
 // same curl.
 float r1=Noise(slot,seed+82),r2=Noise(slot,seed+127),curlSeconds=SparkCurlSeconds(slot,seed),curlAngle=SparkCurlAngle(slot,seed);
 float a=Noise(slot,cycle+seed+73)*Mathf.PI*2;
 // Most of the building material is carried within the younger portion of the
 // plasma; the oldest material has already expanded into air near the cap.
 float h=Mix(born.LowerHeight*.72f,born.UpperBaseY+born.UpperHeight*.7f,born.UpperAlpha*.85f);
 float start=born.LowerRadius*(.04f+r1*.08f),shock=start+.7f+r2*.8f,up=40+r2*14;
 float p=Saturate(age/curlSeconds);
 // A persistent right/left wiggle begins tightly coiled against the surface
 // and progressively spreads towards the later shock shell.
 float angle=a+curlAngle*Smooth(0,curlSeconds,age),co=(float)Math.Cos(angle),si=(float)Math.Sin(angle);
 // During the curl the strip rises at up per second while spreading from start to shock; the later
 // branch starts from exactly this end point, then falls ballistically and is held just above the
 // ground.
 if(age<=curlSeconds){float rr=Mix(start,shock,p);return new Vector3(co*rr,h+age*up,si*rr);}
 float t=age-curlSeconds,straight=7+r2*12,wiggle=1.5f+r1*3.5f;
 return new Vector3(co*shock+t*(co*straight-si*wiggle),Math.Max(.15f,h+curlSeconds*up+t*(9+r1*7)-7.5f*t*t),si*shock+t*(si*straight+co*wiggle));
}
public static Particle SampleParticle(int kind,int slot,float time,int seed=9137){return SampleParticle(kind,slot,time,seed,Sample(time));}
public static Particle SampleParticle(int kind,int slot,float time,int seed,Frame f){
 float rnd=Noise(slot,seed+kind*37),r1=Noise(slot,seed+82),r2=Noise(slot,seed+127);
 float period=kind==0?1.3f+1.7f*rnd:kind==1?3.2f+rnd:kind==2?.9f+1.1f*rnd:kind==3?3+3*rnd:kind==4?2.3f+2*rnd:kind==5?1.1f+1.1f*rnd:kind==6?.5f+.4f*rnd:1.2f+rnd;
 // Offsetting by rnd*period desynchronises slots, so localBirth can fall below zero on the first
 // cycle; angleSeed changes each cycle, giving every respawn a new direction.
 float localTime=time+rnd*period;int cycle=(int)Math.Floor(localTime/period);float life=localTime-cycle*period,localBirth=time-life,progress=life/period,angleSeed=Noise(slot,(kind==6?0:cycle)+seed+kind*73)*Mathf.PI*2;
 // Only kinds 1, 2 and 0 (non-fourth slots before 3 s) read the birth frame; every other kind gets
 // an all-zero frame here, so a kind that starts reading bf must be added to this condition.
 Frame bf=(kind==1||kind==2||(kind==0&&slot%4!=0&&time<3))?Sample(Math.Max(0,localBirth)):default(Frame);
 float fi=Smooth(0,.06f,progress)*(1-Smooth(.7f,1,progress)),fo=Smooth(0,.25f,localBirth)*(1-Smooth(22,25,localBirth));
 // Condensation belongs to the upper-body radiative crown, not the roots.
 if(kind==1)fo=Smooth(1.5f,1.8f,localBirth)*(1-Smooth(3,4.1f,localBirth))+.3f*Smooth(4,7,localBirth)*(1-Smooth(16.5f,20,localBirth));
 // Violent renewal stays with the high thermal columns only.
 if(kind==3)fo*=Smooth(13,17,localBirth);
 // After release, maintain a diffuse lofted wake close to the axis.
 if(kind==4)fo=Smooth(16.2f,17.2f,localBirth)*(1-Smooth(18.8f,20.8f,localBirth))*(1-Smooth(19.2f,22.3f,time));
 // The surface-glancing white streaks belong to the passage through and over
 // the shield pressure disks, not to the eventual upper return.
 if(kind==5)fo*=1-Smooth(17.5f,21.5f,localBirth);
 // Escaping spheres begin with the launch and leave the fireball to reveal
 // undeployed Shield pressure disks. Their colours mirror the main exhaust.
 if(kind==6){localBirth=rnd*.22f;life=time-localBirth;progress=Saturate(life/period);fi=Smooth(0,.08f,progress)*(1-Smooth(.35f,1,progress));fo=life>=0&&life<period?1:0;}
 // Hides first-cycle particles whose phase offset puts their birth before zero, and all particles
 // outside the effect's span.
 if(localBirth<0||time>=DURATION||time<0)fo=0;
 Vector3 pos;float width,frameLength=1;Color col;
 if(kind==0){
  // Ejecta shells start slightly below the fireball's upper surface, so
  // they emerge from beneath while moving outward under their own inertia.
  if(slot%4!=0){float u=(r1+progress*.4f)%1,a=angleSeed+time*.6f;bool upper=f.UpperAlpha>.3f&&slot%3!=0;pos=BodyPoint(f,u,a,upper);pos.x*=1.02f;pos.z*=1.02f;
   if(!upper&&time<3)pos.y+=progress*bf.Height*.4f;}
  else {float vr=2+life*(9+r1*35),vy=1+life*(16+r2*31)-4.9f*life*life;pos=new Vector3((float)Math.Cos(angleSeed)*vr,Math.Max(.15f,vy),(float)Math.Sin(angleSeed)*vr);}
  width=(slot%11==0?1.7f+r2*1.8f:.4f+r2*1)*(1-.4f*progress);col=new Color(1,.9f+r1*.1f,.65f+r1*.35f,1);
 } else if(kind==1){
  // The spark's reference height stays in the dark colder lower torus; it
  // gains brightness and loses filament-like aspect once it enters the outside.
  pos=SparkPath(slot,life,localBirth,cycle,seed,bf);width=(1+r1*1.05f)*(1-progress*.35f);frameLength=1+r2*.5f;
  float warm=Smooth(SparkCurlSeconds(slot,seed)+.05f,SparkCurlSeconds(slot,seed)+.65f,life);
  // A smaller warm subset glows around 2000 K while the cooler majority
  // stays just above black heat; the red end is deliberately kept dim.
  float cool=Noise(slot,seed+211)>.66f?1:.08f+r1*.15f,cg=Noise(slot,seed+211)>.66f?.93f:.55f+r2*.3f;
  col=new Color(1,Mix(cool,1,warm),Mix(cg,.95f,warm),1);
 } else if(kind==2){bool upper=bf.UpperAlpha>.2f&&slot%3!=0;float u=r1*.94f;pos=BodyPoint(bf,u,angleSeed,upper);
  if(localBirth<3.5f){
   // Stream the released material first within the outer shell, pivot it
   // towards the upper ring, and finally leave it roughly in its old vertical
   // plane as a blaze-lit condensate pool.
   pos=BodyPoint(bf,.12f+r1*.78f,angleSeed,false);
   float contraction=(.2f+.65f*(float)Math.Sqrt(r2))*(1-.22f*progress);pos.x*=contraction;pos.z*=contraction;
   pos.x+=(float)Math.Sin(localBirth*3.2f+life*2+r1*.8f)*life;pos.z+=(float)Math.Cos(localBirth*2.7f+life*1.8f+r1)*life*.7f;pos.y+=life*(12+r2*9);
   width=(5.5f+r1*5)*(1+.15f*Smooth(0,.5f,life))*(1-.35f*progress);frameLength=.9f+r2*.75f;
   col=new Color(1,.99f,.95f,.32f);if(slot%8==0)col=new Color(1,.12f,.5f,.08f);}
  else {pos.x*=1+life*.08f;pos.z*=1+life*.08f;pos.y+=life*(5+r2*10);width=(2.2f+r1*4.6f)*(1-.5f*progress);
   frameLength=1.6f+r2*1.8f;
   col=new Color(1,.83f+(1-progress)*.17f,.65f+(1-progress)*.3f,.27f);if(slot%4==0)col=new Color(1,.08f,.5f,.25f);}
  // The upper choice comes from the birth frame, but the current upper alpha fades it.
  if(upper)col.a*=f.UpperAlpha;
 } else if(kind==3){float vr=(f.UpperRadius+3)*(.4f+r1)+life*2;
  pos=new Vector3((float)Math.Cos(angleSeed)*vr,8+r1*(f.UpperBaseY+f.UpperHeight)+life*5,(float)Math.Sin(angleSeed)*vr);width=(6+r1*11)*(1+progress*.5f);col=new Color(.38f,.08f,.32f,.1f);
 } else if(kind==4){float rr=f.HeadRadius*(.15f+r1*.85f)*(1+progress*.25f);pos=new Vector3((float)Math.Cos(angleSeed)*rr,f.HeadY+(r2-.5f)*f.HeadRadius*1.5f+life,(float)Math.Sin(angleSeed)*rr);width=(8+r1*14)*(1+progress*.25f);float red=1-Smooth(16.4f,18,time);col=new Color(1,Mix(.03f,1,red),Mix(.46f,.95f,red),.35f);
 } else if(kind==5){float t=Math.Max(0,Math.Min(DURATION,localBirth));
  // Same growth law as launchRadius in Sample, taken at birth so each streak starts at the ground
  // ring's edge; keep the two in step.
  float rr=6+8.8f*t+.13f*t*t+life*(12+r2*9);pos=new Vector3((float)Math.Cos(angleSeed)*rr,Math.Max(.15f,.2f+life*(4+r1*7)-2.8f*life*life),(float)Math.Sin(angleSeed)*rr);width=(.35f+r1*1.2f)*(1-.5f*progress);frameLength=1.1f+r2;col=new Color(1,1,.9f,.8f);
 } else if(kind==6){float rr=life*(8+r1*24);pos=new Vector3((float)Math.Cos(angleSeed)*rr,1+life*(3+r2*14),(float)Math.Sin(angleSeed)*rr);width=(4+r1*7)*(1-progress*.4f);col=slot%3==0?new Color(1,1,.9f,.7f):new Color(1,.1f,.48f,.35f);
 } else {bool upLane=time>4&&slot%3!=0,chunk=f.UpperAlpha>.05f&&slot%6==0;
  if(chunk){float rr=.4f+r2*1.3f;pos=new Vector3((float)Math.Cos(angleSeed)*rr,Mix(f.LowerHeight,f.UpperBaseY,r1),(float)Math.Sin(angleSeed)*rr);width=7+r1*9;frameLength=1.5f;}
  else {pos=BodyPoint(f,r1*.94f,angleSeed,upLane);pos.x*=1.04f;pos.z*=1.04f;width=upLane?10+r1*10:8+r1*8;frameLength=1.3f;}
  float cool=(upLane?.65f+.25f*r1:.4f)*Smooth(3.2f,5,time)*(1-Smooth(17,19,time)),frag=upLane?0:Smooth(18,23,time);col=chunk?new Color(1,.05f,.35f,.18f):new Color(1,.015f+cool*.75f,(.42f-cool*.37f)*(1-frag*.88f),.24f);if(upLane)col.a*=f.UpperAlpha;
 }
 // Only kinds 0 and 1 flicker, between .45 and 1; every alpha ends scaled by the global fade.
 float branchFlicker=kind<=1?.45f+.55f*(float)Math.Pow(.5+.5*Math.Sin(time*(18+r1*16)+slot*11),3):1;col.a*=fi*fo*branchFlicker*f.Fade;
 return new Particle{Position=pos,Width=width,Height=width*frameLength,Rotation=(float)Math.Sin(slot*7+time)*12,Color=col};}
}}
