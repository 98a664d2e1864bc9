/*
 * Plays and shapes individual sound instances and keeps global audio state in step with the game.
 * Each frame, every BehemothAudioVoice drives a native PCM voice and/or a Unity AudioSource. It
 * follows a target transform, pauses while time scale is zero, eases audibility toward a target,
 * and computes distance falloff and left/right panning from the view camera. It also applies
 * attack and release envelopes, and destroys itself when playback ends or shortly after Release.
 * BehemothAudioRuntime mirrors the pause state to the PCM backend. BehemothUnityListener supplies
 * a camera-following AudioListener when the scene has none. BehemothAudioLevels holds the effect
 * and engine gains that voices multiply in.
 */
using System;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothAudioVoice : MonoBehaviour
    {
        internal PcmAudioBackend.Voice Native;
        internal AudioSource Source;
        internal Transform Follow;
        internal bool Following, Loop, Engine, MapWide;
        internal string Cue;
        internal float SphereRadius = -1f;
        internal float Volume, Life;
        private float audibility = 1, targetAudibility = 1;
        /// <summary>
        /// Sets both the current and the target value, so the voice starts at this level without
        /// the ramp that Update applies.
        /// </summary>
        internal void SetInitialAudibility(float gain)
        {
            audibility = targetAudibility = Mathf.Clamp01(gain);
        }
        internal void SetAudibility(float gain)
        {
            targetAudibility = Mathf.Clamp01(gain);
        }
        internal void Release()
        {
            // Only the first call counts. releaseAge records the age at which release began; that
            // age drives the fade-out and destruction .06 seconds later.
            if (releaseAge >= 0) return;
            releaseAge = age;
            Native?.FadeOut();
        }
        /// <summary>
        /// True only for an engine sound attached to the body of one of the local users. Such
        /// sounds get distance capping and flat playback from the AudioSource.
        /// </summary>
        private bool LocalEngine()
        {
            if (!Engine || !Follow) return false;
            var body = Follow.GetComponent<CharacterBody>();
            if (!body) return false;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body) return true;
            return false;
        }
        private float releaseAge = -1, age;
        private bool paused;
        private void Update()
        {
            if (Following)
            {
                if (Follow) transform.position = Follow.position;
                else Release();
            }
            // While time is stopped the voice neither ages nor fades nor gets destroyed. A playing
            // source is paused and resumed once time runs again, and native voices are paused
            // through BehemothAudioRuntime.
            if (Time.timeScale <= 0)
            {
                if (Source && Source.isPlaying)
                {
                    Source.Pause();
                    paused = true;
                }
                return;
            }
            if (paused && Source)
            {
                Source.UnPause();
                paused = false;
            }
            age += Time.unscaledDeltaTime;
            // Audibility moves at most 4 units per second of real time, so going from 0 to 1 takes
            // a quarter second.
            audibility = Mathf.MoveTowards(audibility, targetAudibility, Time.unscaledDeltaTime * 4);
            float cue = BehemothConfig.CueGain(Cue);
            if (Native != null) Native.Volume = Volume * audibility * cue;
            var camera = BehemothFx.ViewCamera;
            bool localEngine = LocalEngine();
            float local = 1;
            // For the local engine, distance is clamped to 42 and falls off only past 12, so gain
            // bottoms out at 1 - 30/120 = .75. At 30 units it is 1 - 18/120 = .85.
            if (localEngine && camera) local = Mathf.Clamp01(1 - Mathf.Max(0, Mathf.Min((transform.position - camera.transform.position).magnitude, 42) - 12) / 120);
            float sphere = 1, sphereSide = 0;
            if (SphereRadius >= 0 && camera)
            {
                var from = transform.position - camera.transform.position;
                sphere = BehemothSupportRules.SphereAudioGain(from.magnitude, SphereRadius, BehemothSupportSettings.ShieldSoundRange.Value);
                // Inside the sphere the sound is centered. Outside it, the sound pans by the
                // camera-right component of the direction, limited to ±.6.
                sphereSide = from.magnitude > SphereRadius ? Mathf.Clamp(Vector3.Dot(from.normalized, camera.transform.right), -.6f, .6f) : 0;
            }
            if (Native != null && camera)
            {
                var to = transform.position - camera.transform.position;
                float distance = to.magnitude;
                float effectiveDistance = localEngine ? Mathf.Min(distance, 42) : distance;
                // Falloff ranges beyond the first 12 units are 5000 for map-wide sounds, 120 for
                // engines and 600 otherwise. A normal sound 312 units away gets 1 - 300/600 = .5,
                // and map-wide sounds never drop below .25.
                int limit = MapWide ? 5000 : Engine ? 120 : 600;
                float gain = Mathf.Max(MapWide ? .25f : 0, Mathf.Clamp01(1 - Mathf.Max(0, effectiveDistance - 12) / limit));
                float side = distance > 1 ? Mathf.Clamp(Vector3.Dot(to / distance, camera.transform.right), -.85f, .85f) : 0;
                if (SphereRadius >= 0) { gain = sphere; side = sphereSide; }
                // Positive side means the sound is to the right, which lowers the left channel. At
                // side .85, left is gain * sqrt(.15), about .39 * gain, while right keeps the full
                // gain.
                Native.SpatialLeft = gain * Mathf.Sqrt(1 - Mathf.Max(0, side));
                Native.SpatialRight = gain * Mathf.Sqrt(1 + Mathf.Min(0, side));
            }
            if (Source)
            {
                if (Engine) Source.spatialBlend = localEngine ? 0 : 1;
                if (SphereRadius >= 0) { Source.spatialBlend = 0; Source.panStereo = sphereSide; }
                // Before release, the envelope ramps in over .2 s for engines or .004 s otherwise,
                // and one-shots also ramp out as age nears Life. After release, it fades from full
                // over BehemothAudioEnvelope.FadeOut.
                float fade = releaseAge < 0
                    ? BehemothAudioEnvelope.Gain(age, Life - age, Loop, Life, Engine ? .2f : .004f)
                    : BehemothAudioEnvelope.Release(1, age - releaseAge);
                Source.volume = Mathf.Min(1, Volume * audibility * cue * BehemothAudioLevels.Gain(Engine) * fade * (localEngine ? local : 1) * sphere);
            }
            // Restarts a looping source that stopped on its own, but not while it is paused or
            // releasing.
            if (Loop && Source && !Source.isPlaying && !paused && releaseAge < 0)
            {
                Source.loop = true;
                Source.Play();
            }
            // A native voice reports completion through its own Playing flag. Without one, a
            // missing source, or a source that is stopped and not paused, counts as finished.
            bool donePlaying = Native != null ? !Native.Playing : (!Source || (!Source.isPlaying && !paused));
            if (donePlaying || (releaseAge >= 0 && age - releaseAge > .06f)) Destroy(gameObject);
        }
        private void OnDestroy()
        {
            Native?.Stop();
            if (Source) Source.Stop();
        }
    }

    public sealed class BehemothAudioRuntime : MonoBehaviour
    {
        private void Update()
        {
            PcmAudioBackend.Paused = Time.timeScale <= 0;
        }
    }

    public sealed class BehemothUnityListener : MonoBehaviour
    {
        private static BehemothUnityListener instance;
        internal static void Ensure()
        {
            // Creation is skipped when this listener or any other AudioListener exists.
            // DontDestroyOnLoad keeps the object across scene loads until Shutdown.
            if (instance || FindObjectOfType<AudioListener>()) return;
            instance = new GameObject("Behemoth Unity Audio Listener").AddComponent<BehemothUnityListener>();
            DontDestroyOnLoad(instance.gameObject);
            instance.gameObject.AddComponent<AudioListener>();
        }
        private void LateUpdate()
        {
            var camera = BehemothFx.ViewCamera;
            if (!camera) return;
            transform.position = camera.transform.position;
            transform.rotation = camera.transform.rotation;
        }
        internal static void Shutdown()
        {
            if (instance) Destroy(instance.gameObject);
            instance = null;
        }
    }

    internal static class BehemothAudioLevels
    {
        /// <summary>
        /// The defaults are .75 for effects and .3 for engine sounds until Set is called.
        /// </summary>
        private static volatile float effects = .75f, engine = .3f;
        internal static void Set(float fx, float idle)
        {
            effects = Clamp(fx);
            engine = Clamp(idle);
        }
        internal static float Gain(bool isEngine) => isEngine ? engine : effects;
        /// <summary>
        /// NaN and infinities become 0, and other values are clamped to the range 0 to 2. For
        /// example, Set(3, -1) stores 2 and 0.
        /// </summary>
        private static float Clamp(float f) => !float.IsNaN(f) && !float.IsInfinity(f) ? Math.Max(0, Math.Min(2, f)) : 0;
    }

    internal static class BehemothAudioEnvelope
    {
        internal const float FadeOut = .06f;
        internal static float Smooth(float t) { t = Math.Max(0, Math.Min(1, t)); return t * t * (3 - 2 * t); }
        /// <summary>
        /// The attack is a smoothstep over attackSeconds, or over .2 s for loops and .004 s for
        /// one-shots when none is given, so age 0 gives silence. One-shots also fade over their
        /// last min(.025, duration * .1) seconds; for a .1 s sound that is .01 s.
        /// </summary>
        internal static float Gain(float age, float remaining, bool loop, float duration, float attackSeconds = -1f)
        {
            return Smooth(age / (attackSeconds > 0 ? attackSeconds : loop ? .2f : .004f))
                * (loop ? 1 : Smooth(remaining / Math.Min(.025f, duration * .1f)));
        }
        /// <summary>
        /// Smoothsteps from initial down to 0 over FadeOut. At .03 s the result is initial * .5.
        /// </summary>
        internal static float Release(float initial, float age) => initial * (1 - Smooth(age / FadeOut));
    }
}
