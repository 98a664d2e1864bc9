/*
 * Reflection helpers that read and write fields or properties by name are used to fit a Behemoth
 * body's motor capsule, teleport it, and install its own camera settings. Get and TrySet try a
 * field first and then a property, non-public ones included. Set throws when neither can be
 * written. Camera clones the body's camera params asset, edits a copy of its data and assigns both
 * back. RefreshCameraZoom later finds those clones by their "BehemothCamera" name prefix and
 * reapplies the pivot position and distance.
 */
using System;
using System.Reflection;
using R2API;
using R2API.Networking;
using RoR2;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010 ;
internal static class BehemothApi {
    /// <summary>
    /// Instance lookup flags for Get and TrySet; GetStatic uses its own static flags instead.
    /// </summary>
    private const BindingFlags Fields=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
    internal static object Get(object target,string name){
        if(target==null)return null;
        // A field wins over a property of the same name; the result is null when neither exists or
        // the property has no getter.
        var t=target.GetType(); var f=t.GetField(name,Fields); if(f!=null)return f.GetValue(target);
        var p=t.GetProperty(name,Fields); return p?.GetGetMethod(true)?.Invoke(target,null);
    }
    internal static object GetStatic(Type type,string name){
        var f=type.GetField(name,BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic); if(f!=null)return f.GetValue(null);
        return type.GetProperty(name,BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic)?.GetGetMethod(true)?.Invoke(null,null);
    }
    internal static bool TrySet(object target,string name,object value){
        if(target==null)return false;
        // Readonly fields are skipped so a settable property of the same name can still be tried.
        var t=target.GetType(); var f=t.GetField(name,Fields); if(f!=null && !f.IsInitOnly){f.SetValue(target,value);return true;}
        var p=t.GetProperty(name,Fields); var s=p?.GetSetMethod(true); if(s==null)return false;
        s.Invoke(target,new[]{value}); return true;
    }
    /// <summary>
    /// The exception names the target's full type and the member, so a missing member in the
    /// installed game fails loudly instead of silently.
    /// </summary>
    internal static void Set(object target,string name,object value){ if(!TrySet(target,name,value))throw new MissingMemberException(target.GetType().FullName,name); }
    internal static void ConfigureCapsule(CharacterBody body){
        var motor=body.characterMotor;
        // The Unity bool check also treats a destroyed motor as missing.
        if(!motor || motor.Motor==null)throw new InvalidOperationException("Behemoth needs a CharacterMotor/KCC capsule.");
        var kcc=motor.Motor; var set=kcc.GetType().GetMethod("SetCapsuleDimensions",new[]{typeof(float),typeof(float),typeof(float)});
        if(set==null)throw new MissingMethodException("KinematicCharacterMotor.SetCapsuleDimensions");
        // Arguments are radius, height and a vertical offset of zero.
        set.Invoke(kcc,new object[]{BehemothConfig.MotorRadius,BehemothConfig.Height,0f});
        // The step is a tenth of the height but never below 0.5: height 20 gives 2, height 3 gives
        // 0.3 and so 0.5.
        motor.stepOffset=Mathf.Max(.5f,BehemothConfig.Height*.1f);
        // The slope limit goes on the kinematic motor when it has that member, otherwise on the
        // CharacterMotor.
        if(!TrySet(kcc,"MaxStableSlopeAngle",55f))TrySet(motor,"slopeLimit",55f);
        TrySet(motor,"mass",6e6f);
        TrySet(kcc,"SimulatedCharacterMass",6e6f);
        var rigidbody=body.GetComponent<Rigidbody>(); if(rigidbody)rigidbody.mass=6e6f;
    }
    internal static void Teleport(CharacterBody body,Vector3 position){
        // Motion is cleared before moving so the body carries no momentum to the new spot.
        if(body.characterMotor){body.characterMotor.velocity=Vector3.zero;TrySet(body.characterMotor,"lastVelocity",Vector3.zero);body.characterMotor.rootMotion=Vector3.zero;}
        // The four-argument overload is preferred and receives true for both flags; the
        // two-argument overload is the fallback.
        var method=typeof(TeleportHelper).GetMethod("TeleportBody",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(CharacterBody),typeof(Vector3),typeof(bool),typeof(bool)},null);
        if(method!=null)method.Invoke(null,new object[]{body,position,true,true});
        else {
            method=typeof(TeleportHelper).GetMethod("TeleportBody",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(CharacterBody),typeof(Vector3)},null);
            if(method==null)throw new MissingMethodException("TeleportHelper.TeleportBody"); method.Invoke(null,new object[]{body,position});
        }
        // Grounding state is reset after the move so the driver does not keep contact data from
        // the old position.
        var driver=body.GetComponent<BehemothBodyDriver>(); if(driver)driver.ResetGrounding();
    }
    internal static void Camera(GameObject body){
        if(!IsBehemoth(body))return;
        var target=body.GetComponent<CameraTargetParams>(); if(!target)return;
        var source=Get(target,"cameraParams") as ScriptableObject; if(!source)return;
        // The shared asset is cloned so other users of it keep their settings; the name marks the
        // clone for RefreshCameraZoom.
        var custom=UnityEngine.Object.Instantiate(source); custom.name="BehemothCamera";
        // Data is edited on a copy and only written back at the end.
        var copied=CopyCameraValue(Get(custom,"data"));
        if(copied==null){BehemothPlugin.Log.LogWarning("Camera data not found; inspect the installed game camera API.");return;}
        Transform pivot=BehemothAssets.Child(body.transform,"BehemothCameraPivot",Vector3.zero);
        pivot.position=CameraAnchor(body); Set(target,"cameraPivotTransform",pivot); Set(target,"dontRaycastToPivot",true);
        // The camera sits behind the pivot on negative local z at the configured distance.
        SetCameraValue(copied,"idealLocalCameraPos",new Vector3(0f,0f,-BehemothCameraRules.Distance(BehemothConfig.CameraDistance.Value)));
        SetCameraValue(copied,"pivotVerticalOffset",0f);
        SetCameraValue(copied,"minPitch",-45f); SetCameraValue(copied,"maxPitch",75f);
        // Data must be stored back into the clone before the clone is assigned, or the edits are
        // lost.
        Set(custom,"data",copied); Set(target,"cameraParams",custom);
    }
    internal static void RefreshCameraZoom(){
        foreach(var body in CharacterBody.readOnlyInstancesList){
            if(!body || !IsBehemoth(body.gameObject))continue;
            var target=body.GetComponent<CameraTargetParams>(); if(!target)continue;
            // Bodies whose params are not a clone made by Camera are skipped.
            var custom=Get(target,"cameraParams") as ScriptableObject; if(!custom || !custom.name.StartsWith("BehemothCamera",StringComparison.Ordinal))continue;
            var data=CopyCameraValue(Get(custom,"data")); if(data==null)continue;
            var pivot=Get(target,"cameraPivotTransform") as Transform; if(pivot)pivot.position=CameraAnchor(body.gameObject);
            SetCameraValue(data,"idealLocalCameraPos",new Vector3(0,0,-BehemothCameraRules.Distance(BehemothConfig.CameraDistance.Value)));
            Set(custom,"data",data);
        }
    }
    /// <summary>
    /// The anchor is raised by the camera height minus half the body height: camera height 12 with
    /// body height 20 gives 2 units above the origin.
    /// </summary>
    internal static Vector3 CameraAnchor(GameObject body){return body.transform.position+Vector3.up*(BehemothCameraRules.Height(BehemothConfig.CameraHeight.Value)-BehemothConfig.Height*.5f);}
    /// <summary>
    /// A body counts only with the Behemoth name token and a BehemothBodyDriver.
    /// </summary>
    internal static bool IsBehemoth(GameObject instance){var body=instance?instance.GetComponent<CharacterBody>():null;return body && body.baseNameToken=="BEHEMOTH_NAME" && instance.GetComponent<BehemothBodyDriver>();}
    /// <summary>
    /// Value types come back from reflection as boxed copies already; reference types get a shallow
    /// MemberwiseClone.
    /// </summary>
    private static object CopyCameraValue(object value){return value==null||value.GetType().IsValueType?value:typeof(object).GetMethod("MemberwiseClone",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(value,null);}
    private static void SetCameraValue(object data,string name,object value){
        var copy=CopyCameraValue(Get(data,name)); if(copy==null)throw new MissingMemberException(data.GetType().FullName,name);
        // Values assignable to the member are stored directly; otherwise the member is treated as
        // a wrapper whose value is set and marked overridden.
        if(copy.GetType().IsAssignableFrom(value.GetType()))Set(data,name,value);
        else {Set(copy,"value",value);TrySet(copy,"isOverridden",true);Set(data,name,copy);}
    }
}
