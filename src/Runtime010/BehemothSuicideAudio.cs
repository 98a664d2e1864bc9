/*
 * Plays a one-shot impact sound at the object's position when it starts, and releases that voice
 * when the component is disabled.
 */
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothSuicideAudio : MonoBehaviour
    {
        private BehemothAudioVoice voice;
        private void Start() { voice = BehemothAudio.Play("AllyBigImpact1", transform.position, false, null, 1f, false, 1f, 0f); }
        private void OnDisable() { if (voice) voice.Release(); }
    }
}
