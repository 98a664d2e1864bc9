/*
 * Keeps a tracked hull seated on terrain: UpdateSupport raycasts ten tread probes, fits a support
 * plane, and stores an eased surface normal and floor height. Drive turns that state into a motor
 * velocity that tracks the floor and is capped at the surface speed, and Follow poses the model
 * each frame. UpdateSupport must run before Drive in a step, because Drive reads its results.
 * Reset makes the next fitted normal apply without easing.
 */
namespace NormeRix.Behemoth.Runtime010;

using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Text; using System.Text.RegularExpressions;
using BepInEx; using BepInEx.Configuration; using HG; using R2API; using R2API.Networking; using R2API.Networking.Interfaces; using R2API.Utils; using RoR2; using RoR2.Skills; using UnityEngine; using UnityEngine.Networking; using UnityEngine.Rendering;
internal sealed class BehemothGrounding {
 readonly RoR2.CharacterBody body; readonly Transform modelBase; readonly RaycastHit[] hits=new RaycastHit[96]; readonly float[] xs=new float[10], ys=new float[10], zs=new float[10], strip=new float[3];
 internal bool HasSupport { get; private set; } internal float GroundHeight { get { return targetFloor; } } internal Vector3 SurfaceNormal { get { return normal; } } Vector3 normal=Vector3.up, previousNormal=Vector3.up, lastPosition, driveVelocity; float targetFloor, heading, unsupportedTime, fallVelocity; bool snap=true, hadPosition; internal float SurfaceSpeedLimit { get; private set; }
 internal BehemothGrounding(CharacterBody body,Transform modelBase){this.body=body;this.modelBase=modelBase;targetFloor=body.transform.position.y-BehemothConfig.Height*.5f;}
 internal void Reset(){snap=true;normal=previousNormal=Vector3.up;unsupportedTime=0;HasSupport=false;driveVelocity=Vector3.zero;fallVelocity=0;}
 Vector3 MotorPosition(){var motor=body.characterMotor;return motor&&motor.Motor!=null&&BehemothApi.Get(motor.Motor,"TransientPosition") is Vector3 v? v:body.transform.position;}
 int CollisionMask(){int mask=(int)LayerIndex.world.mask|(int)LayerIndex.defaultLayer.mask;var motor=body.characterMotor;object value=motor&&motor.Motor!=null?BehemothApi.Get(motor.Motor,"CollidableLayers"):null;if(value is LayerMask l)mask|=l.value;else if(value is int i)mask|=i;return mask;}
 /// <summary>
 /// Casts from above the foot to Height+0.4·Length below it, and retries with RaycastAll if all 96
 /// buffer slots fill. Hits are skipped when normal.y is under 0.3, when they are too far above the
 /// foot, or when they land on this body, on any character or on a non-kinematic rigidbody. The
 /// nearest remaining hit, the highest surface, gives the height.
 /// </summary>
 bool Sample(Vector3 point,float foot,int mask,out float height){float up=BehemothConfig.Height+BehemothConfig.Length*.6f; var origin=new Vector3(point.x,foot+up,point.z); float length=up+BehemothConfig.Height+BehemothConfig.Length*.4f; int count=Physics.RaycastNonAlloc(origin,Vector3.down,hits,length,mask,QueryTriggerInteraction.Ignore); var found=hits; if(count==hits.Length){found=Physics.RaycastAll(new Ray(origin,Vector3.down),length,mask,QueryTriggerInteraction.Ignore);count=found.Length;}height=0;var best=Mathf.Infinity;bool any=false;float maxHit=BehemothConfig.Height*.5f+BehemothConfig.Length*.25f;for(int i=0;i<count;i++){var h=found[i];if(!h.collider||h.normal.y<.3f||h.point.y>foot+maxHit||BehemothTeleportPlacement.OwnCollider(h.collider,body)||h.collider.GetComponentInParent<CharacterBody>())continue;if(h.rigidbody&&!h.rigidbody.isKinematic)continue;if(h.distance<best){best=h.distance;height=h.point.y;any=true;}}return any;}
 internal void UpdateSupport(float hullHeading,float dt){heading=hullHeading;var motor=MotorPosition();
  // A jump of more than two hull heights since the last call, such as a teleport, resets smoothing
  // and support.
  if(hadPosition){var delta=motor-lastPosition;if(delta.sqrMagnitude>BehemothConfig.Height*BehemothConfig.Height*4){Reset();}}
  lastPosition=motor;hadPosition=true;
  var rotation=Quaternion.Euler(0,heading,0);var basis=Quaternion.LookRotation(Vector3.ProjectOnPlane(rotation*Vector3.forward,normal),normal);var inverse=Quaternion.Inverse(rotation);previousNormal=normal;float scale=BehemothConfig.EffectiveScale,foot=motor.y-BehemothConfig.Height*.5f;int mask=CollisionMask();
  // Probes lie 24·scale to either side and every 20·scale from −36 along the hull. Each is shifted
  // by driveVelocity·dt toward where the hull is heading, and each samples three points 0.8·scale
  // apart sideways.
  for(int side=0;side<2;side++)for(int tooth=0;tooth<5;tooth++){int index=side*5+tooth;var local=basis*new Vector3((side==0?-24:24)*scale,0,(-36+tooth*20)*scale);Vector3 local0=inverse*local;xs[index]=local0.x;zs[index]=local0.z;var probePoint=motor+local+driveVelocity*dt;int count=0;for(int lateral=-1;lateral<=1;lateral++)if(Sample(probePoint+rotation*(Vector3.right*(lateral*.8f*scale)),foot,mask,out var candidate))strip[count++]=candidate;
   // With three hits the median is kept (1.0, 1.4 and 5.0 give 1.4), so one spike or hole is
   // ignored. With two hits the higher is kept, and with none the probe is marked NaN.
   if(count==3){float minimum=Mathf.Min(strip[0],Mathf.Min(strip[1],strip[2]));float maximum=Mathf.Max(strip[0],Mathf.Max(strip[1],strip[2]));ys[index]=strip[0]+strip[1]+strip[2]-minimum-maximum;}else if(count>0)ys[index]=count==2?Mathf.Max(strip[0],strip[1]):strip[0];else ys[index]=float.NaN;}
  // The normal eases toward the fit at 45 degrees per second unless snapping, and floor clearance
  // uses the eased normal plus 0.05. Support survives 0.08 s of failed fits, then falls back to
  // one sample under the motor while it reports grounded.
  if(BehemothRules.TreadSupport(xs,ys,zs,Mathf.Tan(55*Mathf.Deg2Rad),out var height,out float slopeX,out float slopeZ)){var target=new Vector3(-slopeX,1,-slopeZ);var raw=rotation*target.normalized;normal=snap?raw:Vector3.RotateTowards(normal,raw,45*Mathf.Deg2Rad*dt,0).normalized;if(snap)previousNormal=normal;var local=Quaternion.Inverse(rotation)*normal;targetFloor=BehemothRules.TreadClearance(xs,ys,zs,-local.x/local.y,-local.z/local.y,height)+.05f;HasSupport=true;unsupportedTime=0;fallVelocity=0;}else{unsupportedTime+=dt;if(unsupportedTime>.08f)HasSupport=false;if(!HasSupport&&body.characterMotor&&body.characterMotor.isGrounded&&Sample(motor,foot,mask,out float fallback)){targetFloor=fallback+.05f;HasSupport=true;fallVelocity=0;}}}
 /// <summary>
 /// On a 30 degree slope normal.y is 0.866, which lifts the motor center about 0.155 motor radii;
 /// the 0.55 floor caps the lift near 0.82 radii.
 /// </summary>
 float CapsuleLift=>BehemothConfig.MotorRadius*(1/Mathf.Max(.55f,normal.y)-1);
 internal void Drive(ref Vector3 velocity,Vector3 input,float speed,float dt){if(!BehemothRules.Finite(input.x)||!BehemothRules.Finite(input.y)||!BehemothRules.Finite(input.z))input=Vector3.zero;SurfaceSpeedLimit=BehemothRules.Finite(speed)?Mathf.Max(0,speed):0;float magnitude=Mathf.Min(1,Mathf.Sqrt(input.sqrMagnitude));
  // Projecting onto the surface keeps the magnitude, so slopes don't change the commanded speed.
  var flat=Vector3.ProjectOnPlane(input,Vector3.up);if(flat.sqrMagnitude>.00001f)flat=flat.normalized*magnitude;if(HasSupport&&flat.sqrMagnitude>.00001f)flat=Vector3.ProjectOnPlane(flat,normal).normalized*magnitude;
  driveVelocity=Vector3.MoveTowards(driveVelocity,flat*SurfaceSpeedLimit,dt*(flat.sqrMagnitude>.01f?12:20));
  // With support, vertical speed closes the whole gap to the floor in one step, clamped to ±18;
  // without support, fall speed builds under gravity.
  float vertical;if(HasSupport)vertical=Mathf.Clamp((targetFloor+BehemothConfig.Height*.5f+CapsuleLift-MotorPosition().y)/Mathf.Max(.001f,dt),-18,18);else{fallVelocity+=Physics.gravity.y*dt;vertical=fallVelocity;}velocity=new Vector3(driveVelocity.x,vertical,driveVelocity.z);
  if(HasSupport)velocity=LimitSurfaceVelocity(velocity);
 }
 internal Vector3 LimitSurfaceVelocity(Vector3 velocity){if(!BehemothRules.Finite(velocity.x)||!BehemothRules.Finite(velocity.y)||!BehemothRules.Finite(velocity.z))return Vector3.zero;float magnitude=Mathf.Sqrt(velocity.sqrMagnitude);return magnitude>SurfaceSpeedLimit&&magnitude>.00001f?velocity*(SurfaceSpeedLimit/magnitude):velocity;}
 /// <summary>
 /// Scales the tilt from vertical by strength, capped at 40 degrees: a 20 degree normal becomes 30
 /// degrees at strength 1.5 and 40 degrees at strength 3.
 /// </summary>
 internal static Vector3 ScaleTilt(Vector3 n,float strength){if(!BehemothRules.Finite(strength)||Mathf.Abs(strength-1)<.001f)return n;float angle=Vector3.Angle(Vector3.up,n);if(angle<.01f)return Vector3.up;var axis=Vector3.Cross(Vector3.up,n).normalized;return Quaternion.AngleAxis(Mathf.Clamp(angle*Mathf.Max(0,strength),0,40),axis)*Vector3.up;}
 /// <summary>
 /// Alpha is the elapsed fraction of the current fixed step, so blending the two normals tilts the
 /// model smoothly between physics updates. Clearing snap lets later normal changes ease.
 /// </summary>
 internal void Follow(float hullHeading,float dt){var rotation=Quaternion.Euler(0,hullHeading,0);float alpha=Mathf.Clamp01((Time.time-Time.fixedTime)/Mathf.Max(.001f,Time.fixedDeltaTime));var current=snap?normal:Vector3.Slerp(previousNormal,normal,alpha).normalized;current=ScaleTilt(current,BehemothConfig.SlopeTilt.Value);var basis=Quaternion.LookRotation(Vector3.ProjectOnPlane(rotation*Vector3.forward,current),current);modelBase.rotation=basis;float lift=HasSupport?BehemothConfig.MotorRadius*(1/Mathf.Max(.55f,current.y)-1):0;modelBase.position=body.transform.position-Vector3.up*(BehemothConfig.Height*.5f+lift);snap=false;}
}
