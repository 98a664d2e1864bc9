/*
 * Loads a fixed list of WAV cues and plays them through a native PCM backend or, when that backend
 * fails to start, through Unity AudioSources. Each frame it shapes every playing voice's gain and
 * stereo placement relative to the view camera. Initialize must run before Play, and it calls
 * Shutdown first, so a second call reloads from scratch. Play creates one BehemothAudioVoice
 * object per sound and tracks it in a shared list capped at 64, where a priority cue may evict a
 * quieter voice. Each voice updates itself until its playback ends or its release fade finishes,
 * then destroys its own object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using RoR2;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothAudio {
    /// <summary>
    /// True when PcmAudioBackend.Start succeeded; it fixes for the whole session whether Unity
    /// clips are built and which output Play uses.
    /// </summary>
    private static bool native;
    /// <summary>
    /// Keyed by cue name, and also serves as the set of cues Play accepts.
    /// </summary>
    private static readonly Dictionary<string, PcmAudioBackend.Clip> Pcm = new();
    /// <summary>
    /// Filled only when native output is unavailable.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Clips = new();
    /// <summary>
    /// Play returns null while this is missing, so nothing plays before Initialize, after Shutdown,
    /// or on a headless run.
    /// </summary>
    private static GameObject runtime;
    /// <summary>
    /// Can hold destroyed voices, because voices destroy themselves; Play prunes them before
    /// checking the cap.
    /// </summary>
    private static readonly List<BehemothAudioVoice> Voices = new();

    internal static void Initialize(string root) {
        // Clearing first means a repeated Initialize leaves no earlier voices, clips or runtime
        // object behind.
        Shutdown();
        // Headless (null graphics device): skip all loading.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        native = PcmAudioBackend.Start();
        runtime = new GameObject("Behemoth Audio Runtime");
        UnityEngine.Object.DontDestroyOnLoad(runtime);
        runtime.AddComponent<BehemothAudioRuntime>();
        // Every cue is required: one missing file throws, and loading stops with only the earlier
        // cues in Pcm.
        string[] cues = {"TankFire","Explosion1","Explosion2","Explosion3","Teleport","EngineIdle","ShellWhistle","EngineDrive","EngineChurn","TankYaw","AntiAirDry","AntiAirEcho","CoreAlarm","CoreDetonate","CoreExplosion","CoreMegaBomb","CoreMegaBombWall","HubHum","HubFire","HubDisconnect","ShieldHum","CorePylonCrash","DeployTurret","AllyTurretFire","DeployDropZone","AllyArtilleryFire",
            "AllyCannon1","AllyCannon2","AllyCannon3","AllyCannon4",
            "AllyShellFlight","AllyArtilleryFlight","AllyLightFlight","AllyLightFire","AllyEngine","AllyYaw","AllyImpact1","AllyImpact2","AllyImpact3","AllyBigImpact1","AllyBigImpact2","AllyBigImpact3","FortressPickup","FortressHum","FortressActive","FortressDisconnect","MegaronEngine","MegaronYaw",
            "TitanRoar","TitanStep","TitanDeath","TitanExplosion","TitanNukeLayer"};
        foreach (string c in cues) {
            string path = Path.Combine(root, "Audio", c + ".wav");
            if (!File.Exists(path)) throw new FileNotFoundException("Missing Behemoth sound", path);
            var clip = PcmAudioBackend.Clip.Read(path);
            Pcm[c] = clip;
            // Unity playback is the fallback when native output is unavailable.
            if (!native) {
                // The clip is built as interleaved stereo at 48 kHz, so its frame count is half
                // the sample array: 96,000 samples give 48,000 frames, one second.
                var u = AudioClip.Create("Behemoth_" + c, clip.Samples.Length / 2, 2, 48000, false);
                u.SetData(clip.Samples, 0);
                Clips[c] = u;
            }
        }
        BehemothPlugin.Log.LogInfo("Behemoth audio: " + Pcm.Count + " cues; output=" + (native ? "Windows PCM" : "Unity AudioSource") + ". Behemoth hub, disconnect and nuke sounds loaded. Engine and yaw use deeper prepared PCM clips.");
    }

    /// <summary>
    /// Returns null for an unknown cue, before initialization, or when the voice cap is full and
    /// nothing can be evicted.
    /// </summary>
    internal static BehemothAudioVoice Play(string cue, Vector3 point, bool loop = false, Transform follow = null, float volume = 1f, bool mapWide = false, float initialAudibility = 1f, float startSeconds = 0f) {
        if (!Pcm.TryGetValue(cue, out var clip) || !runtime) return null;
        Voices.RemoveAll(v => !v);
        // At 64 voices a non-priority request is dropped, and a priority request evicts the first
        // voice that is not an engine, not priority and not HubHum, or is dropped when none
        // qualifies.
        if (Voices.Count >= 64) {
            if (!Priority(cue)) return null;
            var quiet = Voices.Find(v => v && !v.Engine && !Priority(v.Cue) && v.Cue != "HubHum");
            if (!quiet) return null;
            Voices.Remove(quiet); UnityEngine.Object.Destroy(quiet.gameObject);
        }
        // Keeps the start point inside the clip: with a 2 s clip, a request for 5 s starts at
        // 1.999 s.
        startSeconds = Mathf.Clamp(startSeconds, 0f, Mathf.Max(0f, clip.Length - 0.001f));
        var voiceObject = new GameObject("Behemoth Sound " + cue);
        UnityEngine.Object.DontDestroyOnLoad(voiceObject); voiceObject.transform.position = point;
        var voice = voiceObject.AddComponent<BehemothAudioVoice>();
        voice.Follow = follow; voice.Following = follow; voice.Loop = loop;
        // Engine voices get a 120-unit falloff span, a slower attack and local-player handling in
        // the voice's Update.
        voice.Engine = cue.StartsWith("Engine", StringComparison.Ordinal) || cue == "TankYaw" || cue == "AllyEngine" || cue == "AllyYaw" || cue == "MegaronEngine" || cue == "MegaronYaw"; voice.MapWide = mapWide;
        voice.Cue = cue; voice.SetInitialAudibility(initialAudibility);
        // Remaining playback time from the start point, which the Unity envelope uses to find the
        // tail fade.
        voice.Volume = volume; voice.Life = clip.Length - startSeconds;
        // Update overwrites this starting volume every frame, once audibility and distance are
        // known.
        if (native) voice.Native = PcmAudioBackend.Play(clip, volume * Mathf.Clamp01(initialAudibility) * BehemothConfig.CueGain(cue), startSeconds, loop, voice.Engine);
        else if (Clips.TryGetValue(cue, out var audioClip)) {
            // Unity sources are only heard through an AudioListener, so one is created if the
            // scene has none.
            BehemothUnityListener.Ensure();
            var source = voiceObject.AddComponent<AudioSource>(); voice.Source = source;
            source.playOnAwake = false; source.clip = audioClip; source.loop = loop;
            // These settings mirror the native path: full volume within 12 units, then linear
            // falloff over 5000 for map-wide cues, 120 for engines and 600 for the rest.
            source.spatialBlend = mapWide ? 0.25f : 1f; source.dopplerLevel = 0f; source.minDistance = 12f;
            source.maxDistance = mapWide ? 5000f : voice.Engine ? 120f : 600f; source.rolloffMode = AudioRolloffMode.Linear;
            // Starts silent, and Update raises it through the envelope attack on the first frame.
            source.volume = 0f; source.time = startSeconds; source.Play();
        }
        Voices.Add(voice); return voice;
    }

    /// <summary>
    /// Any cue starting with Core plus three Titan cues; only these may evict another voice at the
    /// cap.
    /// </summary>
    private static bool Priority(string cue) => cue.StartsWith("Core", StringComparison.Ordinal) || cue == "TitanDeath" || cue == "TitanExplosion" || cue == "TitanNukeLayer";

    /// <summary>
    /// Also runs cleanly with nothing loaded, because every step tolerates empty collections and a
    /// null runtime.
    /// </summary>
    internal static void Shutdown() {
        foreach (var voice in Voices) if (voice) UnityEngine.Object.Destroy(voice.gameObject);
        Voices.Clear();
        foreach (AudioClip clip in Clips.Values) if (clip) UnityEngine.Object.Destroy(clip);
        Clips.Clear();
        Pcm.Clear();
        PcmAudioBackend.Shutdown();
        if (runtime) UnityEngine.Object.Destroy(runtime);
        runtime = null;
        BehemothUnityListener.Shutdown();
    }
}

/// <summary>
/// Has a Native voice, a Source, or neither when no Unity clip exists for the cue; in that last
/// case the end check in Update destroys it on the first frame.
/// </summary>
public sealed class BehemothAudioVoice : MonoBehaviour {
    internal PcmAudioBackend.Voice Native;
    internal AudioSource Source;
    internal Transform Follow;
    internal bool Following;
    internal bool Loop;
    internal bool Engine;
    internal bool MapWide;
    internal string Cue;
    internal float Volume;
    internal float Life;
    // < 0: ordinary distance falloff. >= 0: shield sphere radius for range-based gain and panning.
    internal float SphereRadius = -1f;
    private float age;
    /// <summary>
    /// Negative until Release is called, then holds the age at that moment.
    /// </summary>
    private float releaseAge = -1f;
    private bool paused;
    /// <summary>
    /// Audibility glides toward its target at 4 units per second, so a change from 0 to 1 takes
    /// 0.25 s.
    /// </summary>
    private float audibility = 1f, targetAudibility = 1f;

    /// <summary>
    /// Sets both values so the voice starts at this level instead of gliding to it.
    /// </summary>
    internal void SetInitialAudibility(float gain) { audibility = targetAudibility = Mathf.Clamp01(gain); }
    internal void SetAudibility(float gain) { targetAudibility = Mathf.Clamp01(gain); }
    /// <summary>
    /// Only the first call counts. The native voice fades itself, while the Unity path fades
    /// through BehemothAudioEnvelope.Release.
    /// </summary>
    internal void Release() {
        if (releaseAge >= 0f) return;
        releaseAge = age;
        Native?.FadeOut();
    }
    /// <summary>
    /// True only for an engine voice that follows a CharacterBody belonging to a local user.
    /// </summary>
    private bool LocalEngine() { if (!Engine || !Follow) return false; var b = Follow.GetComponent<RoR2.CharacterBody>(); if (!b) return false; foreach (var u in RoR2.LocalUserManager.readOnlyLocalUsersList) if (u.cachedBody == b) return true; return false; }

    private void Update() {
        // When the followed object is destroyed the voice releases with a fade rather than cutting
        // off.
        if (Following) {
            if (Follow) transform.position = Follow.position;
            else Release();
        }
        // While the game is paused, the Unity source pauses and age stops advancing; native output
        // is paused by BehemothAudioRuntime.
        if (Time.timeScale <= 0f) { if (Source && Source.isPlaying) { Source.Pause(); paused = true; } return; }
        if (paused && Source) { Source.UnPause(); paused = false; }
        // Uses unscaled time so fades and glides keep real-time speed under slow motion.
        age += Time.unscaledDeltaTime;
        audibility = Mathf.MoveTowards(audibility, targetAudibility, Time.unscaledDeltaTime * 4f);
        float cueGain = BehemothConfig.CueGain(Cue);
        if (Native != null) Native.Volume = Volume * audibility * cueGain;
        var view = BehemothFx.ViewCamera; bool localEngine = LocalEngine();
        float localGain = 1f;
        // The distance is capped at 42, so the local player's own engine never drops below 1 - (42
        // - 12) / 120 = 0.75.
        if (localEngine && view) { float gap = Mathf.Min((transform.position - view.transform.position).magnitude, 42f); localGain = Mathf.Clamp01(1f - Mathf.Max(0f, gap - 12f) / 120f); }
        float sphereGain = 1f, sphereBalance = 0f;
        // Inside the shield sphere the sound is centred; outside it, panning follows the camera's
        // right axis, clamped to ±0.6.
        if (SphereRadius >= 0f && view) { Vector3 gap = transform.position - view.transform.position; sphereGain = BehemothSupportRules.SphereAudioGain(gap.magnitude, SphereRadius, BehemothSupportSettings.ShieldSoundRange.Value); sphereBalance = gap.magnitude > SphereRadius ? Mathf.Clamp(Vector3.Dot(gap.normalized, view.transform.right), -.6f, .6f) : 0f; }
        if (Native != null && view) {
            Vector3 gap = transform.position - view.transform.position; float range = gap.magnitude;
            float gameplayRange = localEngine ? Mathf.Min(range, 42f) : range;
            float span = MapWide ? 5000f : Engine ? 120f : 600f;
            // Linear falloff after 12 units; a non-engine cue 312 units away gives 1 - 300/600 =
            // 0.5, and map-wide cues never fall below 0.25.
            float distance = Mathf.Max(MapWide ? 0.25f : 0f, Mathf.Clamp01(1f - Mathf.Max(0f, gameplayRange - 12f) / span));
            // Positive means the sound is to the camera's right; it is clamped to ±0.85 so neither
            // channel goes fully silent.
            float side = range > 1f ? Mathf.Clamp(Vector3.Dot(gap / range, view.transform.right), -.85f, .85f) : 0f;
            if (SphereRadius >= 0f) { distance = sphereGain; side = sphereBalance; }
            // Only the far channel is reduced: at side 0.85, left becomes sqrt(0.15) ≈ 0.39 of
            // distance while right stays at full distance.
            Native.SpatialLeft = distance * Mathf.Sqrt(1f - Mathf.Max(0f, side));
            Native.SpatialRight = distance * Mathf.Sqrt(1f + Mathf.Min(0f, side));
        }
        if (Source) {
            // The local player's own engine plays as 2D, and other engines play as 3D.
            if (Engine) Source.spatialBlend = localEngine ? 0f : 1f;
            if (SphereRadius >= 0f) { Source.spatialBlend = 0f; Source.panStereo = sphereBalance; }
            // Before release, engines attack over 0.2 s and other cues over 0.004 s, and
            // non-looping cues fade over their last min(0.025 s, 10% of Life). After release, the
            // level fades from 1 to 0 over 0.06 s.
            float envelope = releaseAge < 0f ? BehemothAudioEnvelope.Gain(age, Life - age, Loop, Life, Engine ? .2f : .004f) : BehemothAudioEnvelope.Release(1, age - releaseAge);
            Source.volume = Mathf.Min(1f, Volume * audibility * cueGain * BehemothAudioLevels.Gain(Engine) * envelope * (localEngine ? localGain : 1f) * sphereGain);
        }
        // Restarts a looping source that stopped on its own, but not one that is paused or
        // released.
        if (Loop && Source && !Source.isPlaying && !paused && releaseAge < 0f) { Source.loop = true; Source.Play(); }
        // Ends the voice when its output has stopped, when there is no output at all, or once the
        // release fade has run its full length.
        if ((Native != null ? !Native.Playing : !Source || (!Source.isPlaying && !paused)) || (releaseAge >= 0f && age - releaseAge > BehemothAudioEnvelope.FadeOut)) Destroy(gameObject);
    }

    /// <summary>
    /// Stopping both outputs here silences the voice however it is destroyed, including eviction
    /// and Shutdown.
    /// </summary>
    private void OnDestroy() { Native?.Stop(); if (Source) Source.Stop(); }
}

internal static class BehemothAudioLevels {
    /// <summary>
    /// Defaults are 0.75 for effects and 0.3 for engines; within these files only the Unity output
    /// path reads them.
    /// </summary>
    private static volatile float effects = .75f, engine = .3f;
    internal static void Set(float fx, float idle) { effects = Clamp(fx); engine = Clamp(idle); }
    internal static float Gain(bool isEngine) => isEngine ? engine : effects;
    /// <summary>
    /// NaN and infinity become 0, and other values are limited to 0 to 2.
    /// </summary>
    private static float Clamp(float f) => float.IsNaN(f) || float.IsInfinity(f) ? 0f : Math.Max(0f, Math.Min(2f, f));
}

// Fade envelope, independent of the sample contents.
internal static class BehemothAudioEnvelope {
    internal const float FadeOut = .06f;
    /// <summary>
    /// Smoothstep: an input of 0.25 gives 0.15625, and 0.5 gives 0.5.
    /// </summary>
    internal static float Smooth(float t) { t = Math.Max(0f, Math.Min(1f, t)); return t * t * (3f - 2f * t); }
    /// <summary>
    /// A non-positive attack falls back to 0.2 s for loops and 0.004 s otherwise; a 0.1 s one-shot
    /// fades out over its final 0.01 s.
    /// </summary>
    internal static float Gain(float age, float remaining, bool loop, float duration, float attackSeconds = -1f) => Smooth(age / (attackSeconds > 0f ? attackSeconds : loop ? .2f : .004f)) * (loop ? 1f : Smooth(remaining / Math.Min(.025f, duration * .1f)));
    /// <summary>
    /// Reaches exactly 0 once age equals FadeOut, 0.06 s.
    /// </summary>
    internal static float Release(float initial, float age) => initial * (1f - Smooth(age / FadeOut));
}

public sealed class BehemothAudioRuntime : MonoBehaviour {
    /// <summary>
    /// Makes the native backend's pause state follow the game's pause every frame while the runtime
    /// object exists.
    /// </summary>
    private void Update() => PcmAudioBackend.Paused = Time.timeScale <= 0f;
}

// Adds an AudioListener only when none exists, and keeps it on the view camera.
public sealed class BehemothUnityListener : MonoBehaviour {
    private static BehemothUnityListener instance;
    internal static void Ensure() {
        // An existing listener, such as the game camera's, is left in place and no extra one is
        // added.
        if (instance || UnityEngine.Object.FindObjectOfType<AudioListener>()) return;
        instance = new GameObject("Behemoth Unity Audio Listener").AddComponent<BehemothUnityListener>();
        UnityEngine.Object.DontDestroyOnLoad(instance.gameObject); instance.gameObject.AddComponent<AudioListener>();
    }
    /// <summary>
    /// Following the view camera keeps Unity's 3D panning in step with what the player sees.
    /// </summary>
    private void LateUpdate() { var c = BehemothFx.ViewCamera; if (!c) return; transform.position = c.transform.position; transform.rotation = c.transform.rotation; }
    internal static void Shutdown() { if (instance) Destroy(instance.gameObject); instance = null; }
}

}
