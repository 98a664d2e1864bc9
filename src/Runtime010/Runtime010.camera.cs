/*
 * Moves scene cameras just before culling in two cases. For a giant body that the local user is
 * viewing in Native pilot mode, it places the camera behind the anchor and keeps it above the
 * ground. For a non-giant body queued by RequestPilotReset, it rebuilds the game's third-person
 * camera distance, FOV and position over a short settle window. The reset queue and the FOV
 * snapshots are static dictionaries shared by every instance and pruned in Update, while
 * originalFading belongs to each instance. OnEnable subscribes BeforeCull, which refreshes fading,
 * runs ResetPilot and then Correct; OnDisable unsubscribes, restores fading and clears all of this
 * state.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothCameraPositioner : MonoBehaviour {
        private void OnEnable() {
            RefreshFading();
            SceneCamera.onSceneCameraPreCull += BeforeCull;
        }
        /// <summary>
        /// Drops reset requests whose body is destroyed or whose deadline has passed, along with
        /// their FOV snapshots, then drops snapshots whose body or captured rig is gone.
        /// expiredPilots is a scratch list because a dictionary can't be changed while it is being
        /// enumerated.
        /// </summary>
        private void Update() {
            RefreshFading();
            expiredPilots.Clear();
            foreach (var reset in pilotResets) {
                if (!reset.Key || Time.unscaledTime > reset.Value.Deadline) expiredPilots.Add(reset.Key);
            }
            foreach (var body in expiredPilots) {
                pilotResets.Remove(body);
                pilotFovs.Remove(body);
            }
            expiredPilots.Clear();
            foreach (var fov in pilotFovs) {
                if (!fov.Key || !fov.Value.Rig) expiredPilots.Add(fov.Key);
            }
            foreach (var body in expiredPilots) pilotFovs.Remove(body);
        }
        /// <summary>
        /// Runs for every scene camera each frame. Fading is refreshed first so that a rig which
        /// just became, or stopped being, a giant's rig is settled before any positioning.
        /// </summary>
        private void BeforeCull(SceneCamera scene) {
            RefreshFading();
            ResetPilot(scene);
            Correct(scene);
        }
        /// <summary>
        /// Queues a camera reset for a non-giant body that expires 30 seconds of unscaled time
        /// after the call. Calling again replaces the entry, so its frame count and warning flag
        /// start over.
        /// </summary>
        internal static void RequestPilotReset(CharacterBody body) {
            if (body && !BehemothApi.IsBehemoth(body.gameObject)) {
                pilotResets[body] = new PilotReset { Deadline = Time.unscaledTime + 30f };
            }
        }
        internal static void CancelPilotReset(CharacterBody body) {
            if (body) pilotResets.Remove(body);
        }
        /// <summary>
        /// An entry stays until ResetPilot has applied at least three frames and its settle time
        /// has passed, until its deadline passes, or until it is cancelled.
        /// </summary>
        private static readonly Dictionary<CharacterBody, PilotReset> pilotResets = new Dictionary<CharacterBody, PilotReset>();
        /// <summary>
        /// Holds FOV values captured for a body; ResetPilot uses a snapshot only when it was taken
        /// on the rig being reset.
        /// </summary>
        private static readonly Dictionary<CharacterBody, PilotFov> pilotFovs = new Dictionary<CharacterBody, PilotFov>();
        private static readonly List<CharacterBody> expiredPilots = new List<CharacterBody>();

        /// <summary>
        /// Deadline ends the request outright. SettleUntil is set 0.35 s after the first applied
        /// frame, Frames counts applied frames, and Warned limits the failure warning to one log
        /// per request.
        /// </summary>
        private sealed class PilotReset {
            internal float Deadline, SettleUntil;
            internal int Frames;
            internal bool Warned;
        }

        private sealed class PilotFov {
            internal CameraRigController Rig;
            internal float Rendered, Neutral;
        }

        /// <summary>
        /// Accepts only finite angles strictly between 1 and 179 degrees, so exactly 1, exactly
        /// 179, NaN and infinity are all rejected.
        /// </summary>
        private static bool ValidFov(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 1f && value < 179f;
        }

        /// <summary>
        /// Looks for DebugGetInstanceData taking a CameraRigController on the rig's camera mode.
        /// The search starts at the mode's runtime type and climbs its base types, checking only
        /// members declared at each level. Returns null when the mode or the method is absent; an
        /// exception thrown inside the method comes out as TargetInvocationException.
        /// </summary>
        private static object CameraModeData(CameraRigController rig) {
            object mode = BehemothApi.Get(rig, "cameraMode");
            MethodInfo method = null;
            for (var type = mode?.GetType(); type != null && method == null; type = type.BaseType) {
                method = type.GetMethod("DebugGetInstanceData",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
                    | BindingFlags.DeclaredOnly, null, new[] { typeof(CameraRigController) }, null);
            }
            return method?.Invoke(mode, new object[] { rig });
        }

        /// <summary>
        /// Keeps only the first snapshot per body, so later calls return at once. The first rig
        /// that targets the body, is viewed by the local user whose body it is, has no override and
        /// shows a valid FOV supplies the rendered value. The mode's neutralFov is used when it is
        /// readable and valid; otherwise the rendered FOV also serves as the neutral one.
        /// </summary>
        internal static void CapturePilotFov(CharacterBody body) {
            if (!body || pilotFovs.ContainsKey(body)) return;
            foreach (var rig in CameraRigController.readOnlyInstancesList) {
                if (!rig || rig.target != body.gameObject || rig.localUserViewer == null
                    || rig.localUserViewer.cachedBody != body || rig.hasOverride) continue;
                var camera = BehemothApi.Get(rig, "sceneCam") as Camera;
                if (!camera || !ValidFov(camera.fieldOfView)) continue;
                object data = null;
                // A throwing mode is tolerated: data stays null and the neutral value falls back
                // to the rendered FOV.
                try { data = CameraModeData(rig); } catch (TargetInvocationException) { }
                float neutral = BehemothApi.Get(data, "neutralFov") is float liveNeutral && ValidFov(liveNeutral) ? liveNeutral : camera.fieldOfView;
                pilotFovs.Add(body, new PilotFov {
                    Rig = rig, Rendered = camera.fieldOfView, Neutral = neutral
                });
                return;
            }
        }
        /// <summary>
        /// Remembers each giant rig's enableFading as it was first read, so it can be put back when
        /// the rig stops qualifying or this component is disabled.
        /// </summary>
        private readonly Dictionary<CameraRigController, bool> originalFading = new Dictionary<CameraRigController, bool>();
        private readonly List<CameraRigController> restore = new List<CameraRigController>();

        /// <summary>
        /// First restores and forgets rigs that no longer qualify; destroyed rigs are only
        /// forgotten. It then forces fading off on every qualifying rig on each call. The original
        /// value is stored once, and only if it reads as a bool, so a later call never overwrites
        /// it with the forced false.
        /// </summary>
        internal void RefreshFading() {
            restore.Clear();
            foreach (var pair in originalFading) {
                if (!IsBehemoth(pair.Key)) {
                    if (pair.Key) BehemothApi.TrySet(pair.Key, "enableFading", pair.Value);
                    restore.Add(pair.Key);
                }
            }
            foreach (var rig in restore) originalFading.Remove(rig);

            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList) {
                if (!IsBehemoth(rig)) continue;
                if (!originalFading.ContainsKey(rig) && BehemothApi.Get(rig, "enableFading") is bool fading) {
                    originalFading.Add(rig, fading);
                }
                BehemothApi.TrySet(rig, "enableFading", false);
            }
        }

        /// <summary>
        /// Qualifies only a rig whose target is a giant, whose pilot controller is absent or in
        /// Native mode, and whose local viewer's cached body is that same target object.
        /// </summary>
        private static bool IsBehemoth(CameraRigController rig) {
            if (!rig || !BehemothApi.IsBehemoth(rig.target)) return false;
            var pilot = rig.target.GetComponent<BehemothPilotController>();
            // A body whose pilot controller is in any mode but Native doesn't get the giant's camera
            // handling.
            if (pilot && pilot.Mode != BehemothPilotMode.Native) return false;
            var viewer = rig.localUserViewer;
            return viewer != null && viewer.cachedBody && ReferenceEquals(viewer.cachedBody.gameObject, rig.target);
        }

        /// <summary>
        /// This also clears the static reset and FOV tables, which drops requests made through any
        /// instance.
        /// </summary>
        private void OnDisable() {
            SceneCamera.onSceneCameraPreCull -= BeforeCull;
            foreach (var pair in originalFading) {
                if (pair.Key) BehemothApi.TrySet(pair.Key, "enableFading", pair.Value);
            }
            originalFading.Clear();
            pilotResets.Clear();
            pilotFovs.Clear();
        }

        /// <summary>
        /// Gives up without acting while the body is Driving, dead, viewed by another user,
        /// overridden, in a cutscene, or has player cameras suppressed. The request stays queued
        /// and is retried on each pre-cull until its deadline, when it and its snapshot are
        /// dropped.
        /// </summary>
        internal static void ResetPilot(SceneCamera scene) {
            if (!scene || !scene.camera) return;
            var rig = scene.cameraRigController;
            var body = rig && rig.target ? rig.target.GetComponent<CharacterBody>() : null;
            if (!body || !pilotResets.TryGetValue(body, out var reset)) return;
            if (Time.unscaledTime > reset.Deadline) {
                pilotResets.Remove(body);
                pilotFovs.Remove(body);
                return;
            }
            var pilot = body.GetComponent<BehemothPilotController>();
            if (pilot && pilot.Mode == BehemothPilotMode.Driving) return;
            if (!rig || rig.localUserViewer == null || rig.localUserViewer.cachedBody != body
                || BehemothApi.Get(rig, "sceneCam") as Camera != scene.camera || rig.hasOverride
                || BehemothApi.Get(rig, "isCutscene") as bool? == true
                || BehemothApi.Get(rig, "suppressPlayerCameras") as bool? == true
                || !(body.healthComponent && body.healthComponent.alive)) return;
            var cameraParams = body.GetComponent<CameraTargetParams>();
            if (!cameraParams) return;
            try {
                // Works on a copy of the body's camera params data. CalcParams receives it through
                // an argument array, so any value it writes back to args[0] is picked up before
                // the result is stored as the current data.
                object data = BehemothApi.CopyCameraValue(
                    BehemothApi.Get(BehemothApi.Get(cameraParams, "cameraParams"), "data"));
                if (data == null) return;
                var normalize = cameraParams.GetType().GetMethod("CalcParams",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (normalize != null) {
                    object[] args = { data };
                    normalize.Invoke(cameraParams, args);
                    data = args[0];
                }
                BehemothApi.TrySet(cameraParams, "_currentCameraParamsData", data);
                object pilotOffset = BehemothApi.Get(data, "idealLocalCameraPos");
                // Both the offset and the pivot offset may be plain values or wrappers with a
                // value member; when missing they fall back to (0, 0, -6) and 0.
                var localOffset = pilotOffset is Vector3 directOffset ? directOffset
                    : BehemothApi.Get(pilotOffset, "value") is Vector3 wrappedOffset ? wrappedOffset
                    : new Vector3(0f, 0f, -6f);
                object pilotPivot = BehemothApi.Get(data, "pivotVerticalOffset");
                float pivotOffset = pilotPivot is float directPivot ? directPivot
                    : BehemothApi.Get(pilotPivot, "value") is float wrappedPivot ? wrappedPivot
                    : 0f;
                var pivotTransform = BehemothApi.Get(cameraParams, "cameraPivotTransform") as Transform;
                var pivot = (pivotTransform ? pivotTransform.position : body.transform.position)
                    + Vector3.up * pivotOffset;
                var camera = scene.camera;
                var idealPos = pivot + camera.transform.rotation * localOffset;
                // Rotation keeps length, so distance equals the offset's length: 6 for the default
                // offset.
                float distance = (idealPos - pivot).magnitude;
                if (distance > 0.01f) {
                    // Pulls the camera in to 0.1 short of the nearest world hit that isn't one of
                    // the body's own colliders. Each accepted hit must be closer than the current
                    // distance, so hit order doesn't matter: with hits at 4 and 3 the result is
                    // 2.9.
                    foreach (var hit in Physics.SphereCastAll(pivot, 0.25f, idealPos - pivot, distance,
                        (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        if (hit.collider && !BehemothTeleportPlacement.OwnCollider(hit.collider, body)
                            && hit.distance >= 0f && hit.distance < distance) {
                            distance = Mathf.Max(0f, hit.distance - 0.1f);
                        }
                    }
                }
                var correctedPos = distance > 0.01f
                    ? pivot + camera.transform.rotation * localOffset.normalized * distance
                    : pivot;
                // Casts down from 1 above the higher of pivot and camera to 2 below the camera,
                // lifting the camera to 0.3 above any upward-facing surface (normal y above 0.3).
                // For a camera at y 10 and a pivot at 12, the ray runs from 13 down to 8.
                const float safety = 1f;
                float top = Mathf.Max(pivot.y, correctedPos.y) + safety;
                var topRay = new Ray(new Vector3(correctedPos.x, top, correctedPos.z), Vector3.down);
                foreach (var hit in Physics.RaycastAll(topRay, top - correctedPos.y + 2f,
                    (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                    if (hit.collider && hit.normal.y > 0.3f && !BehemothTeleportPlacement.OwnCollider(hit.collider, body)) {
                        correctedPos.y = Mathf.Max(correctedPos.y, hit.point.y + 0.3f);
                    }
                }
                object cameraMode = CameraModeData(rig);
                // Without mode data the request stays queued and is retried on the next pre-cull.
                if (cameraMode == null) return;
                // Missing distance fields throw into the catch below, which warns once and leaves
                // the request for retry.
                if (!BehemothApi.TrySet(cameraMode, "currentCameraDistance", distance)
                    || !BehemothApi.TrySet(cameraMode, "cameraDistanceVelocity", 0f)) {
                    throw new System.MissingMemberException("Native camera distance state is unavailable.");
                }
                // FOV source order is the snapshot if taken on this rig, otherwise the rig's
                // baseFov, and a valid fovOverride on the camera params replaces either one. With
                // none of these available, the FOV is left alone.
                bool restoredFov = pilotFovs.TryGetValue(body, out var snapshot) && snapshot.Rig == rig;
                float neutralFov = restoredFov ? snapshot.Neutral : 0f;
                float renderedFov = restoredFov ? snapshot.Rendered : 0f;
                if (!restoredFov && BehemothApi.Get(rig, "baseFov") is float liveBase && ValidFov(liveBase)) {
                    neutralFov = renderedFov = liveBase;
                    restoredFov = true;
                }
                if (BehemothApi.Get(cameraParams, "fovOverride") is float overrideFov && ValidFov(overrideFov)) {
                    neutralFov = renderedFov = overrideFov;
                    restoredFov = true;
                }
                if (restoredFov) {
                    camera.fieldOfView = renderedFov;
                    if (!BehemothApi.TrySet(cameraMode, "neutralFov", neutralFov)
                        || !BehemothApi.TrySet(cameraMode, "neutralFovVelocity", 0f)) {
                        throw new System.MissingMemberException("Native camera FOV state is unavailable.");
                    }
                }
                camera.transform.position = correctedPos;
                // The corrected position and FOV go into all three rig states. The lerp is then
                // pinned at its end with zero time scale, so the rig doesn't blend back from the
                // pilot view.
                foreach (var name in new[] { "currentCameraState", "desiredCameraState", "lerpCameraState" }) {
                    if (BehemothApi.Get(rig, name) is CameraState state) {
                        state.position = correctedPos;
                        if (restoredFov) state.fov = renderedFov;
                        BehemothApi.TrySet(rig, name, state);
                    }
                }
                BehemothApi.TrySet(rig, "lerpCameraTime", 1f);
                BehemothApi.TrySet(rig, "lerpCameraTimeScale", 0f);
                // The first applied frame opens a 0.35 s settle window and logs once. The request
                // ends only after at least three applied frames and once the window has closed, so
                // at 60 fps it lasts about 21 frames.
                if (reset.Frames++ == 0) {
                    reset.SettleUntil = Time.unscaledTime + 0.35f;
                    BehemothPlugin.Log.LogInfo("Pilot camera exit: body=" + body.baseNameToken
                        + ", distance=" + distance + ", renderedFov=" + camera.fieldOfView
                        + ", snapshot=" + pilotFovs.ContainsKey(body)
                        + ", configuredFov=" + BehemothApi.Get(rig, "baseFov"));
                }
                if (reset.Frames >= 3 && Time.unscaledTime >= reset.SettleUntil) {
                    pilotResets.Remove(body);
                    pilotFovs.Remove(body);
                }
            } catch (System.Exception ex) {
                // Any failure is logged once per request, and the entry remains until it succeeds
                // or expires.
                if (!reset.Warned) {
                    reset.Warned = true;
                    BehemothPlugin.Log.LogWarning("Citizen camera transition is waiting for native camera state: " + ex);
                }
            }
        }

        /// <summary>
        /// Runs only for a locally viewed giant in Native mode. It puts the camera at the anchor,
        /// moved straight back along the camera's rotation by the distance BehemothCameraRules
        /// derives from the configured value. It then casts down from 24 above the higher of that
        /// point and half of BehemothConfig.Height above the body, to 64 below the point, and lifts
        /// the camera to 0.75 above any upward-facing world surface that isn't the body's own. Only
        /// currentCameraState is written back.
        /// </summary>
        internal static void Correct(SceneCamera scene) {
            if (!scene || !scene.camera) return;
            var rig = scene.cameraRigController;
            if (!IsBehemoth(rig) || BehemothApi.Get(rig, "sceneCam") as Camera != scene.camera || rig.hasOverride
                || BehemothApi.Get(rig, "isCutscene") as bool? == true
                || BehemothApi.Get(rig, "suppressPlayerCameras") as bool? == true) return;
            var body = rig.target ? rig.target.GetComponent<CharacterBody>() : null;
            if (!body || !BehemothApi.IsBehemoth(body.gameObject)
                || !body.healthComponent || !body.healthComponent.alive) return;
            var camera = scene.camera;
            var pivot = BehemothApi.CameraAnchor(body.gameObject) + camera.transform.rotation * Vector3.back
                * BehemothCameraRules.Distance(BehemothConfig.CameraDistance.Value);
            float top = Mathf.Max(pivot.y, body.transform.position.y
                + BehemothConfig.Height * 0.5f) + 24f;
            var ray = new Ray(new Vector3(pivot.x, top, pivot.z), Vector3.down);
            foreach (var hit in Physics.RaycastAll(ray, top - pivot.y + 64f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                if (hit.collider && hit.normal.y > 0.3f && !BehemothTeleportPlacement.OwnCollider(hit.collider, body)) {
                    pivot.y = Mathf.Max(pivot.y, hit.point.y + 0.75f);
                }
            }
            camera.transform.position = pivot;
            if (BehemothApi.Get(rig, "currentCameraState") is CameraState state) {
                state.position = pivot;
                BehemothApi.TrySet(rig, "currentCameraState", state);
            }
        }
    }
}
