/*
 * Strips a spawned effect down to a few named renderers. Start collects every non-particle
 * renderer whose name is not kept, plus all particle systems and lights, including inactive
 * children. Each LateUpdate disables those renderers and lights and clears any live particles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothTitanSkyShockwavesOnly : MonoBehaviour
    {
        private Renderer[] hide;
        private ParticleSystem[] systems;
        private Light[] lights;

        private static bool Keep(string name)
        {
            return name.StartsWith("Late_Expanding_Cap_", StringComparison.Ordinal)
                || name == "STREAKS"
                || name.StartsWith("Flat_Blue_Shockwave_", StringComparison.Ordinal);
        }

        private void Start()
        {
            List<Renderer> removed = new List<Renderer>();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                if (!(renderer is ParticleSystemRenderer) && !Keep(renderer.name)) removed.Add(renderer);
            hide = removed.ToArray();
            systems = GetComponentsInChildren<ParticleSystem>(true);
            lights = GetComponentsInChildren<Light>(true);
            // Calling LateUpdate here hides the parts on the first frame instead of waiting for
            // that frame's late update.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (hide != null) foreach (Renderer renderer in hide) if (renderer) renderer.enabled = false;
            // Clear(false) empties only that system and not its children; each child system has
            // its own entry in the array.
            if (systems != null) foreach (ParticleSystem system in systems) if (system && system.particleCount > 0) system.Clear(false);
            if (lights != null) foreach (Light light in lights) if (light) light.enabled = false;
        }
    }
}
