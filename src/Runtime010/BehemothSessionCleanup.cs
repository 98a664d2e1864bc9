/*
 * Clears transient effects whenever the current run object or the active scene handle changes, and
 * again when disabled. Resetting the cached values on disable makes the next Update clear once
 * more.
 */
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothSessionCleanup : MonoBehaviour
    {
        private Run run;
        private int scene = -1;
        private void Update()
        {
            int activeScene = SceneManager.GetActiveScene().handle;
            if (ReferenceEquals(run, Run.instance) && scene == activeScene) return;
            run = Run.instance; scene = activeScene;
            BehemothFx.ClearTransient();
        }

        private void OnDisable()
        {
            BehemothFx.ClearTransient();
            run = null; scene = -1;
        }
    }
}
