/*
 * Replaces a mega bomb effect's own audio: Begin mutes every child source, including inactive
 * ones, and starts the bomb cue; Update keeps the effect volume on the local gain and starts the
 * wall cue; OnDisable releases both voices.
 */
using RoR2;
using NormeRix.Behemoth.MegaBombV13;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;

/// <summary>Mutes a mega bomb effect's own audio and plays the mixed bomb and blast-wall cues instead.</summary>
[DisallowMultipleComponent]
public sealed class BehemothMegaBombPlayback : MonoBehaviour
{
    TU1MegaBombEffect effect;
    BehemothAudioVoice nuke, wall;
    bool wallPlayed;

    internal void Begin(TU1MegaBombEffect fx)
    {
        effect = fx;
        foreach (AudioSource source in fx.GetComponentsInChildren<AudioSource>(true)) source.mute = true;
        nuke = BehemothAudio.Play("CoreMegaBomb", transform.position);
    }

    void Update()
    {
        if (!effect) return;
        effect.effectsVolume = Mathf.Clamp01(BehemothAudioLevels.Gain(false) * BehemothConfig.CueGain("CoreMegaBomb"));
        // wallPlayed latches, so the wall cue starts only on the first frame Elapsed reaches the
        // delay.
        if (!wallPlayed && effect.Elapsed >= effect.blastWallSoundDelay)
        {
            wallPlayed = true;
            wall = BehemothAudio.Play("CoreMegaBombWall", transform.position);
        }
    }

    void OnDisable()
    {
        if (nuke) nuke.Release();
        if (wall) wall.Release();
    }
}
