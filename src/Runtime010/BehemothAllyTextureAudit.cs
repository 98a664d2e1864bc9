/*
 * Waits two seconds of unscaled time after Start, then logs once the shader, main texture and
 * enabled state of every mesh renderer under the ally's model. It does nothing in runs with no
 * graphics device.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothAllyTextureAudit : MonoBehaviour {
	float at;
	bool captured;

	void Start() { at = Time.unscaledTime + 2f; }

	void LateUpdate()
	{
		if (captured || Time.unscaledTime < at || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
		// The flag is set before any check, so a missing model or unit, or an exception, ends the
		// audit with no retry; inactive children are included in the scan.
		captured = true;
		try {
			var model = GetComponent<RoR2.ModelLocator>();
			var unit = GetComponent<BehemothAllyUnit>();
			if (!model || !model.modelTransform || !unit) return;
			var result = new StringBuilder("Behemoth 0.3.5 live skin " + unit.Kind + ": ");
			foreach (var renderer in model.modelTransform.GetComponentsInChildren<MeshRenderer>(true)) {
				var material = renderer.sharedMaterial;
				var hull = material && material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
				result.Append(renderer.name).Append(" [shader=").Append(material && material.shader ? material.shader.name : "missing")
					.Append(", hull=").Append(hull ? hull.name : "missing").Append(", enabled=").Append(renderer.enabled).Append("] ");
			}
			BehemothPlugin.Log.LogInfo(result.ToString());
		}
		catch (System.Exception exception) { BehemothPlugin.Log.LogWarning("Vehicle texture snapshot unavailable: " + exception.Message); }
	}
}
}
