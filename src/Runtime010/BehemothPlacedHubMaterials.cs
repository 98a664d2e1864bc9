/*
 * Builds a per-instance red copy of a hologram material. Stripes go in the main texture, the mask
 * goes in the emission slots, and every colour is set to red.
 */
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    // Runtime-owned scroll material: copies the native Hologram Projector stance and
    // substitutes the authored animated red UV mask, independent per spawned instance.
    internal static class BehemothPlacedHubMaterials
    {
        internal static Material Red(Material original, Texture stripes, Texture mask)
        {
            // Each call makes a new Material, so changes never reach the original or other
            // instances. Every property is set only if the shader has it, with emission power 0.45
            // and fade 1.
            Material clone = new Material(original) { name = "Placed hub original red" };
            string[] colors = { "_MainTex" };
            foreach (string property in colors)
                if (clone.HasProperty(property)) { clone.SetTexture(property, stripes); clone.SetTextureScale(property, Vector2.one); clone.SetTextureOffset(property, Vector2.zero); }
            string[] masks = { "_EmTex", "_EmissionMap" };
            foreach (string property in masks)
                if (clone.HasProperty(property)) { clone.SetTexture(property, mask); clone.SetTextureScale(property, Vector2.one); clone.SetTextureOffset(property, Vector2.zero); }
            Color red = new Color(1f, 0f, 0f, 1f); string[] colorProperties = { "_Color", "_TintColor", "_EmColor", "_EmissionColor" };
            foreach (string property in colorProperties)
                if (clone.HasProperty(property)) clone.SetColor(property, red);
            if (clone.HasProperty("_EmPower")) clone.SetFloat("_EmPower", 0.45f);
            if (clone.HasProperty("_Fade")) clone.SetFloat("_Fade", 1f);
            return clone;
        }
    }
}
