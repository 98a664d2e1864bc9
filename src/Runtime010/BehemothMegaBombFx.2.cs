/*
 * Loads the mega bomb prefab from an asset bundle, reusing the bundle if it is already loaded.
 * Each nonzero id spawns at most once, parented as requested. Without a prefab it spawns the core
 * explosion fallback with sound instead. Spawned prefab instances are tracked so ResetScene can
 * destroy them and allow ids again. Everything is skipped when no graphics device exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using NormeRix.Behemoth.MegaBombV13;

namespace NormeRix.Behemoth.Runtime010 {
    internal static class BehemothMegaBombFx {
        internal const string BundleName = "tu1megabomb_vfx";
        const string Prefab = "Assets/TU1MegaBomb/Prefabs/TU1_MegaBomb_VisualsOnly.prefab";
        /// <summary>
        /// owned is true only when this class loaded the bundle itself, so Shutdown never unloads a
        /// bundle loaded elsewhere.
        /// </summary>
        static AssetBundle bundle; static GameObject prefab; static bool owned;
        static readonly HashSet<uint> spawned = new HashSet<uint>();
        static readonly List<GameObject> active = new List<GameObject>();

        internal static void Initialize(string pluginFolder) {
            // A Null graphics device means nothing renders, so no effect assets are loaded.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            try {
                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles()) if (loaded && loaded.name == BundleName) { bundle = loaded; break; }
                // owned takes the bundle's implicit bool: true only if LoadFromFile returned a
                // bundle.
                if (!bundle) { bundle = AssetBundle.LoadFromFile(Path.Combine(pluginFolder, "RuntimeAssets", BundleName)); owned = bundle; }
                if (bundle) prefab = bundle.LoadAsset<GameObject>(Prefab);
                if (!prefab) BehemothPlugin.Log.LogWarning("Behemoth Mega Bomb bundle unavailable; Behemoth uses its core sphere/explosion fallback.");
            } catch (Exception ex) { BehemothPlugin.Log.LogWarning("Behemoth Mega Bomb initialization: " + ex.Message); }
        }

        internal static void Spawn(uint id, Vector3 position, Transform parent) {
            // Id 0 is ignored. HashSet.Add returns false for a repeat, so each id spawns once
            // until ResetScene.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || id == 0 || !spawned.Add(id)) return;
            if (!prefab) {
                GameObject fallback = new GameObject("Behemoth core blast fallback");
                fallback.transform.SetParent(parent, false);
                fallback.AddComponent<BehemothCoreExplosionFx>().Begin(new BehemothCoreMessage { Core = id, Position = position, Scale = BehemothConfig.EffectiveScale });
                BehemothAudio.Play("CoreMegaBomb", position);
                return;
            }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            // worldPositionStays true keeps the spawn position under the new parent.
            instance.transform.SetParent(parent, true);
            instance.transform.localScale = Vector3.one * 2f;
            active.Add(instance);
            TU1MegaBombEffect behavior = instance.AddComponent<TU1MegaBombEffect>();
            // The effect's own audio volume is set to zero, and it is started manually instead of
            // on Start.
            behavior.playOnStart = false; behavior.destroyWhenComplete = true; behavior.effectsVolume = 0;
            behavior.Play();
            instance.AddComponent<BehemothTerrainWall>().Begin();
            instance.AddComponent<BehemothMegaBombPlayback>().Begin(behavior);
        }

        internal static void SpawnWeapon(uint owner, uint cast, Vector3 point) {
            Spawn(cast, point, null);
        }

        internal static void ResetScene() {
            foreach (GameObject instance in active) if (instance) UnityEngine.Object.Destroy(instance);
            // Clearing spawned lets the same ids spawn again in the next scene.
            active.Clear(); spawned.Clear();
        }
        internal static void Shutdown() {
            ResetScene(); prefab = null;
            // Unload(false) frees the bundle but leaves already loaded assets intact.
            if (owned && bundle) bundle.Unload(false); bundle = null; owned = false;
        }
    }
}
