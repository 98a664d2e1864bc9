/*
 * Keeps an ally's looping engine and turret-turn sounds in step with its movement each frame.
 * Start caches the body, unit and turret, along with the turret's starting position and rotation.
 * LateUpdate derives speed and turret turn from the change since the previous frame, then starts
 * or stops the two voices. Both voices are released when the body is dead, there is no view
 * camera, the camera is farther than 160 units, or the component is destroyed.
 */
namespace NormeRix.Behemoth.Runtime010;

using RoR2;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class BehemothAllyAudio : MonoBehaviour
{
    CharacterBody body;
    BehemothAllyUnit unit;
    BehemothAudioVoice engine;
    BehemothAudioVoice yaw;
    Vector3 last;
    Transform turret;
    Quaternion rotation;
    float yawUntil;

    void Start()
    {
        body = GetComponent<CharacterBody>();
        unit = GetComponent<BehemothAllyUnit>();
        last = transform.position;
        var locator = GetComponent<ModelLocator>();
        if (locator) turret = BehemothVisualRig.Find(locator.modelTransform, "AllyTurretYaw");
        if (turret) rotation = turret.rotation;
    }

    static void Stop(ref BehemothAudioVoice voice) { if (voice) voice.Release(); voice = null; }

    void LateUpdate()
    {
        var camera = BehemothFx.ViewCamera;
        // The distance check compares squared lengths against 25600. last is still refreshed here,
        // so the first speed reading after audio resumes does not include the distance moved while
        // silent.
        if (!body || !body.healthComponent || !body.healthComponent.alive || !unit || !camera || (camera.transform.position - transform.position).sqrMagnitude > 160f * 160f) { Stop(ref engine); Stop(ref yaw); last = transform.position; return; }
        // Example: moving 0.1 units in a 0.02 s frame gives 5 units/s. The 0.001 floor keeps a
        // zero deltaTime from dividing by zero.
        float speed = (transform.position - last).magnitude / Mathf.Max(0.001f, Time.deltaTime);
        last = transform.position;
        if (unit.Kind != BehemothAllyKind.Turret && unit.Kind != BehemothAllyKind.DropZone)
        {
            if (!engine) engine = BehemothAudio.Play(unit.Kind == BehemothAllyKind.Megaron ? "MegaronEngine" : "AllyEngine", transform.position, true, transform, 0.16f);
            // Audibility rises linearly from 0.4 at rest to 1 at 6 units/s or more. At 3 units/s
            // it is 0.4 + 0.6 × 0.5 = 0.7.
            if (engine) engine.SetAudibility(0.4f + 0.6f * Mathf.Clamp01(speed / 6f));
        }
        if (turret)
        {
            float change = Quaternion.Angle(rotation, turret.rotation); rotation = turret.rotation;
            // Any turn over 0.02 degrees extends the yaw loop by 0.25 s, so short pauses between
            // turning frames do not cut the sound.
            if (change > 0.02f) yawUntil = Time.time + 0.25f;
        }
        if (Time.time < yawUntil)
        {
            if (!yaw) yaw = BehemothAudio.Play(unit.Kind == BehemothAllyKind.Megaron ? "MegaronYaw" : "AllyYaw", transform.position, true, transform, 0.1f);
        }
        else Stop(ref yaw);
    }

    void OnDestroy() { Stop(ref engine); Stop(ref yaw); }
}
