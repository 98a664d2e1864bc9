/*
 * Builds an opaque hull material on the game's deferred standard shader. Every optional feature
 * toggle is zeroed, then the given hull texture and tint are applied, along with an emission mask
 * whose strength depends on glow.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothAllyTextureMaterial {
	internal static Material Create(string name, Texture2D hull, Texture2D mask, Color tint, Color emissionTint, bool glow, Material fallback)
	{
		// The shader is found by name first, then loaded from resources, then taken from the
		// fallback material only if it uses that same shader; if all three fail, Create throws
		// instead of returning a material.
		var shader = LegacyShaderAPI.Find("Hopoo Games/Deferred/Standard");
		if (!shader) shader = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
		if (!shader && fallback && fallback.shader && fallback.shader.name == "Hopoo Games/Deferred/Standard") shader = fallback.shader;
		if (!shader) throw new InvalidOperationException("Native HGStandard shader unavailable for " + name);
		var material = new Material(shader) { name = name, shaderKeywords = Array.Empty<string>() };
		BehemothSurfaceAppearance.Opaque(material, 2000);
		foreach (var key in new[] { "_EnableCutout", "_SplatmapOn", "_ColorsOn", "_FlowmapOn", "_PrintOn", "_LimbRemovalOn", "_FEON",
			"_DoubleColorsOn", "_NormalStrength", "_SpecularStrength", "_Smoothness", "_SecondarySmoothness", "_FadeBias", "_EliteIndex" })
			Set(material, key, 0);
		Set(material, "_DitherOn", 1); Set(material, "_Fade", 1); Set(material, "_RampInfo", 0);
		Set(material, "_DecalLayer", 2); Set(material, "_LimbPrimeMask", 1);
		// A missing hull or mask falls back to plain white, leaving the tint and emission colour
		// to set the look; emission power is 1 with glow and 0.85 without.
		material.SetTexture("_MainTex", hull ? hull : Texture2D.whiteTexture);
		material.SetTextureScale("_MainTex", Vector2.one); material.SetTextureOffset("_MainTex", Vector2.zero);
		material.SetColor("_Color", tint);
		material.SetTexture("_EmTex", mask ? mask : Texture2D.whiteTexture); material.SetColor("_EmColor", emissionTint);
		Set(material, "_EmPower", glow ? 1f : .85f);
		material.SetTexture("_NormalTex", Texture2D.normalTexture);
		return material;
	}

	/// <summary>
	/// Floats the resolved shader does not declare are skipped, so keys absent from it cause no
	/// error.
	/// </summary>
	static void Set(Material material, string key, float value) { if (material.HasProperty(key)) material.SetFloat(key, value); }
}
}
