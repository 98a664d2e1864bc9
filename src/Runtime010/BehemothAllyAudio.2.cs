/*
 * Plays looping engine and turret-turn sounds for an ally body while it is alive and the view
 * camera is within 160 units. Start caches the body, the ally unit and the model's "AllyTurretYaw"
 * transform. Each LateUpdate then derives speed from the position change since the last frame and
 * the turn angle since the last frame, and starts or releases the two voices to match. OnDestroy
 * releases whatever is still playing.
 */
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothAllyAudio : MonoBehaviour
    {
        private CharacterBody body;
        private BehemothAllyUnit unit;
        private BehemothAudioVoice engine;
        private BehemothAudioVoice yaw;
        /// <summary>
        /// Position from the previous frame, used to estimate speed.
        /// </summary>
        private Vector3 last;
        private Transform turret;
        /// <summary>
        /// Turret rotation from the previous frame; a frame-to-frame difference in it counts as
        /// turning.
        /// </summary>
        private Quaternion rotation = Quaternion.identity;
        /// <summary>
        /// Time.time until which the yaw loop keeps playing after the last detected turn.
        /// </summary>
        private float yawUntil;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            unit = GetComponent<BehemothAllyUnit>();
            last = transform.position;
            var locator = GetComponent<ModelLocator>();
            if (locator) turret = BehemothVisualRig.Find(locator.modelTransform, "AllyTurretYaw");
            if (turret) rotation = turret.rotation;
        }

        /// <summary>
        /// Releases the voice if one exists and clears the field, so later frames see it as stopped
        /// and may start a new one.
        /// </summary>
        private static void Stop(ref BehemothAudioVoice voice)
        {
            if (voice) voice.Release();
            voice = null;
        }

        private void LateUpdate()
        {
            var camera = BehemothFx.ViewCamera;
            // 25600 is 160 squared, so voices stop beyond 160 units; last is still refreshed so
            // the first audible frame doesn't read a large jump as speed.
            if (!body || !body.healthComponent || !body.healthComponent.alive || !unit || !camera || (camera.transform.position - transform.position).sqrMagnitude > 25600f)
            {
                Stop(ref engine);
                Stop(ref yaw);
                last = transform.position;
                return;
            }
            // The 0.001 floor avoids dividing by zero on a frame with no elapsed time.
            float speed = (transform.position - last).magnitude / Mathf.Max(.001f, Time.deltaTime);
            last = transform.position;
            if (unit.Kind != BehemothAllyKind.Turret && unit.Kind != BehemothAllyKind.DropZone)
            {
                if (!engine) engine = BehemothAudio.Play("AllyEngine", transform.position, true, transform, .16f);
                // Audibility rises linearly from 0.4 at rest to 1 at 6 units/s and above; at 3
                // units/s it is 0.4 + 0.6 × 0.5 = 0.7.
                if (engine) engine.SetAudibility(.4f + .6f * Mathf.Clamp01(speed / 6f));
            }
            if (turret)
            {
                float angle = Quaternion.Angle(rotation, turret.rotation);
                rotation = turret.rotation;
                // Any turn over 0.02 degrees keeps the yaw loop alive for a quarter second, so
                // short pauses between frames of turning don't cut it.
                if (angle > .02f) yawUntil = Time.time + .25f;
            }
            if (Time.time < yawUntil)
            {
                if (!yaw) yaw = BehemothAudio.Play("AllyYaw", transform.position, true, transform, .1f);
            }
            else Stop(ref yaw);
        }

        private void OnDestroy()
        {
            Stop(ref engine);
            Stop(ref yaw);
        }
    }
}
