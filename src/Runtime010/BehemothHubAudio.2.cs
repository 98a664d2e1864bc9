using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using EntityStates.GolemBoss;
using R2API;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothHubAudio : MonoBehaviour {
    private CharacterBody body;
    private BehemothAudioVoice hum;
    private float deathAge;

    /// <summary>Disables the hub audio when there is no graphics device.</summary>
    private void Start() {
        body = GetComponent<CharacterBody>();
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) enabled = false;
    }

    /// <summary>Drives the looping hum from the body's life and death rundown.</summary>
    private void Update() {
        if (!body || !body.healthComponent) return;
        bool alive = body.healthComponent.alive;
        // Death time grows while dead and goes back to zero on revival, restarting the rundown.
        deathAge = alive ? 0f : deathAge + Time.deltaTime;
        float power = BehemothHubRules.Power(!alive, deathAge);
        // The hum only starts when power is positive, so a body already wound down stays silent.
        if (power > 0f && !hum) hum = BehemothAudio.Play("HubHum", transform.position, true, transform, BehemothSupportSettings.HubVolume.Value * .01f);
        if (!hum) return;
        hum.Volume = BehemothSupportSettings.HubVolume.Value * .01f;
        hum.SetAudibility(power);
        // Once power reaches zero the voice is released and will not restart unless power becomes
        // positive again.
        if (power <= 0f) { hum.Release(); hum = null; }
    }

    /// <summary>Releases the voice when the Hub disables.</summary>
    private void OnDisable() { if (hum) hum.Release(); hum = null; }

    /// <summary>Releases the voice when the Hub is destroyed.</summary>
    private void OnDestroy() { if (hum) hum.Release(); }
}
}
