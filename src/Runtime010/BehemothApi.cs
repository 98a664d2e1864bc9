/*
 * Reads and writes fields or properties by name through reflection, including non-public ones.
 * Those helpers fit a character body's motor capsule, slope limit and mass, and move the body with
 * its velocities cleared. They also give each matching body its own copy of its camera parameters,
 * with a custom pivot, distance and pitch range. Camera builds that copy once. RefreshCameraZoom
 * later finds bodies whose camera asset name starts with "BehemothCamera" and rewrites only the
 * pivot position and distance. Camera data is always cloned and then assigned back, never edited
 * in place.
 */
using System;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
    internal static class BehemothApi {
        const BindingFlags Fields=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        /// <summary>
        /// Tries an instance field first, then a property getter, which may be private. Returns
        /// null for a null target or when neither member exists, so callers cannot tell a missing
        /// member from a null value.
        /// </summary>
        internal static object Get(object target,string name) {
            if(target==null)return null;
            var type=target.GetType();var f=type.GetField(name,Fields);if(f!=null)return f.GetValue(target);
            var p=type.GetProperty(name,Fields);return p?.GetGetMethod(true)?.Invoke(target,null);
        }
        internal static object GetStatic(Type type,string name) {
            var f=type.GetField(name,BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);if(f!=null)return f.GetValue(null);
            var p=type.GetProperty(name,BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);return p?.GetGetMethod(true)?.Invoke(null,null);
        }
        /// <summary>
        /// Read-only fields are skipped and fall through to a property setter. Returns false when
        /// nothing writable is found, and Set turns that false into a MissingMemberException.
        /// </summary>
        internal static bool TrySet(object target,string name,object value) {
            if(target==null)return false;var type=target.GetType();var f=type.GetField(name,Fields);
            if(f!=null&&!f.IsInitOnly){f.SetValue(target,value);return true;}var p=type.GetProperty(name,Fields);var set=p==null?null:p.GetSetMethod(true);
            if(set==null)return false;set.Invoke(target,new[]{value});return true;
        }
        internal static void Set(object target,string name,object value) {
            if(!TrySet(target,name,value))throw new MissingMemberException(target.GetType().FullName,name);
        }
        /// <summary>
        /// Throws when the body has no kinematic motor. Step offset is a tenth of the height but at
        /// least 0.5, so height 3 gives 0.5 and height 20 gives 2. Slope and mass are written to
        /// whichever members exist, and a missing member is silently ignored.
        /// </summary>
        internal static void ConfigureCapsule(CharacterBody body) {
            var m=body.characterMotor;
            if(!m||m.Motor==null)throw new InvalidOperationException("Behemoth needs a CharacterMotor/KCC capsule.");
            var motor=m.Motor;
            var dims=motor.GetType().GetMethod("SetCapsuleDimensions",new[]{typeof(float),typeof(float),typeof(float)});
            if(dims==null)throw new MissingMethodException("KinematicCharacterMotor.SetCapsuleDimensions");
            dims.Invoke(motor,new object[]{BehemothConfig.MotorRadius,BehemothConfig.Height,0f});
            m.stepOffset=Mathf.Max(0.5f,BehemothConfig.Height*0.1f);
            // The slope limit goes to the motor's MaxStableSlopeAngle, or to the character motor's
            // slopeLimit only when that member cannot be set.
            if(!TrySet(motor,"MaxStableSlopeAngle",55f))TrySet(m,"slopeLimit",55f);
            TrySet(m,"mass",6000000f);TrySet(motor,"SimulatedCharacterMass",6000000f);
            var rb=body.GetComponent<Rigidbody>();if(rb)rb.mass=6000000f;
        }
        internal static void Teleport(CharacterBody body,Vector3 position) {
            // Velocity, last velocity and root motion are zeroed before the move so that earlier
            // momentum is not applied at the new position.
            if(body.characterMotor){body.characterMotor.velocity=Vector3.zero;TrySet(body.characterMotor,"lastVelocity",Vector3.zero);body.characterMotor.rootMotion=Vector3.zero;}
            // Prefers the four-argument overload with both flags true, falls back to the
            // two-argument one, and throws if neither exists.
            var best=typeof(TeleportHelper).GetMethod("TeleportBody",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(CharacterBody),typeof(Vector3),typeof(bool),typeof(bool)},null);
            if(best!=null)best.Invoke(null,new object[]{body,position,true,true});
            else {
                var fallback=typeof(TeleportHelper).GetMethod("TeleportBody",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(CharacterBody),typeof(Vector3)},null);
                if(fallback==null)throw new MissingMethodException("TeleportHelper.TeleportBody");
                fallback.Invoke(null,new object[]{body,position});
            }
            var d=body.GetComponent<BehemothBodyDriver>();if(d)d.ResetGrounding();
        }
        internal static void Camera(GameObject body) {
            if(!IsBehemoth(body))return;
            var targetParams=body.GetComponent<CameraTargetParams>();
            if(!targetParams)return;
            var baseParams=Get(targetParams,"cameraParams") as ScriptableObject;
            if(!baseParams)return;
            // The clone keeps the edit from changing the shared asset used by other bodies. Its
            // name is the marker that RefreshCameraZoom looks for.
            var camera=UnityEngine.Object.Instantiate(baseParams);camera.name="BehemothCamera";
            var copy=CopyCameraValue(Get(camera,"data"));
            // This returns before the pivot is created, so on failure the body keeps its original
            // camera untouched.
            if(copy==null){BehemothPlugin.Log.LogWarning("Camera data not found; inspect the installed game camera API.");return;}
            var pivot=BehemothAssets.Child(body.transform,"BehemothCameraPivot",Vector3.zero);pivot.position=CameraAnchor(body);
            Set(targetParams,"cameraPivotTransform",pivot);Set(targetParams,"dontRaycastToPivot",true);
            SetCameraValue(copy,"idealLocalCameraPos",new Vector3(0f,0f,-BehemothCameraRules.Distance(BehemothConfig.CameraDistance.Value)));
            SetCameraValue(copy,"pivotVerticalOffset",0f);SetCameraValue(copy,"minPitch",-45f);SetCameraValue(copy,"maxPitch",75f);
            // The edited data goes into the clone first, and only then is the clone assigned to
            // the target.
            Set(camera,"data",copy);Set(targetParams,"cameraParams",camera);
        }
        /// <summary>
        /// Bodies whose camera asset was never replaced by Camera are skipped. Only the distance
        /// and pivot height follow config changes, and pitch limits are left as Camera set them.
        /// </summary>
        internal static void RefreshCameraZoom() {
            foreach(var body in CharacterBody.readOnlyInstancesList) {
                if(!body||!IsBehemoth(body.gameObject))continue;
                var targetParams=body.GetComponent<CameraTargetParams>();if(!targetParams)continue;
                var camera=Get(targetParams,"cameraParams") as ScriptableObject;
                if(!camera||!camera.name.StartsWith("BehemothCamera",StringComparison.Ordinal))continue;
                var copy=CopyCameraValue(Get(camera,"data"));if(copy==null)continue;
                var pivot=Get(targetParams,"cameraPivotTransform") as Transform;if(pivot)pivot.position=CameraAnchor(body.gameObject);
                SetCameraValue(copy,"idealLocalCameraPos",new Vector3(0f,0f,-BehemothCameraRules.Distance(BehemothConfig.CameraDistance.Value)));
                Set(camera,"data",copy);
            }
        }
        internal static Vector3 CameraAnchor(GameObject body){
            // Offset is the configured camera height minus half the body height, measured from the
            // transform origin.
            return body.transform.position+Vector3.up*(BehemothCameraRules.Height(BehemothConfig.CameraHeight.Value)-BehemothConfig.Height*0.5f);
        }
        internal static bool IsBehemoth(GameObject instance) {
            var body=instance?instance.GetComponent<CharacterBody>():null;
            // Both the name token and a BehemothBodyDriver are required.
            return body&&body.baseNameToken=="BEHEMOTH_NAME"&&instance.GetComponent<BehemothBodyDriver>();
        }
        /// <summary>
        /// Value types come back as they are, since boxing already copied them. Reference types get
        /// a shallow MemberwiseClone, so objects they reference are still shared.
        /// </summary>
        internal static object CopyCameraValue(object value) {
            if(value==null||value.GetType().IsValueType)return value;
            var copy=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
            return copy.Invoke(value,null);
        }
        /// <summary>
        /// If the member's type accepts the value, it is assigned directly. Otherwise the member is
        /// treated as a wrapper with a "value" field and an optional "isOverridden" flag. The
        /// wrapper is copied, changed and written back, which also carries changes made to a boxed
        /// struct copy.
        /// </summary>
        internal static void SetCameraValue(object data,string name,object value) {
            var member=CopyCameraValue(Get(data,name));
            if(member==null)throw new MissingMemberException(data.GetType().FullName,name);
            if(member.GetType().IsAssignableFrom(value.GetType())){Set(data,name,value);return;}
            Set(member,"value",value);TrySet(member,"isOverridden",true);Set(data,name,member);
        }
    }
}
