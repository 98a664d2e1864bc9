/*
 * Spawns and tracks client-side blast visuals for mega bombs, weapon casts, suicide blasts and
 * titans, using a recorded effect first, then an asset-bundle prefab, then a procedural core
 * explosion. Initialize must run before any spawn: it prepares the recorded effects, finds or
 * loads the bundle and its prefab, and notes whether it loaded the bundle itself. Spawn and
 * SpawnTitan keep separate id sets so each id yields one effect, and every effect they or
 * SpawnSuicide track goes into a shared active list. ResetScene destroys the tracked objects and
 * clears both id sets; Shutdown also drops the prefab and, only if owned, unloads the bundle.
 */
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;
internal static class BehemothMegaBombFx
{
    internal const string BundleName = "tu1megabomb_vfx";
    private const string Prefab = "Assets/TU1MegaBomb/Prefabs/TU1_MegaBomb_VisualsOnly.prefab";
    private static AssetBundle bundle;
    private static GameObject prefab;
    /// <summary>
    /// True only when this class loaded the bundle from disk, so Shutdown never unloads a bundle
    /// that something else had already loaded.
    /// </summary>
    private static bool owned;
    /// <summary>
    /// Ids already handled by Spawn, including weapon cast ids from SpawnWeapon; titanSpawned plays
    /// the same role for SpawnTitan, so the two keyspaces never block each other.
    /// </summary>
    private static readonly HashSet<uint> spawned = new();
    private static readonly HashSet<uint> titanSpawned = new();
    /// <summary>
    /// Every object handed out by the spawn paths that ResetScene must destroy; entries may already
    /// be destroyed by the time it runs.
    /// </summary>
    private static readonly List<GameObject> active = new();

    internal static void Initialize(string pluginFolder)
    {
        // With the Null graphics device nothing can render, so no effect assets are loaded at all.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        BehemothRecordedMegaBomb.Initialize(pluginFolder);
        BehemothRecordedSuicideBlast.Initialize(pluginFolder);
        try
        {
            // Unity refuses to load a second copy of a bundle that is already loaded, so an
            // existing one with the same name is reused and left unowned.
            foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles()) if (b && b.name == BundleName) { bundle = b; break; }
            // The implicit Unity bool conversion makes owned false when the file is missing and
            // LoadFromFile returns null.
            if (!bundle) { bundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(pluginFolder, "RuntimeAssets", BundleName)); owned = bundle; }
            if (bundle) prefab = bundle.LoadAsset<GameObject>(Prefab);
            // A missing prefab is not fatal: Spawn then builds the procedural core fallback and
            // SpawnTitan falls back to returning false.
            if (!prefab) BehemothPlugin.Log.LogWarning("Behemoth Mega Bomb bundle unavailable; Behemoth uses its core sphere/explosion fallback.");
        }
        catch (System.Exception e) { BehemothPlugin.Log.LogWarning($"Behemoth Mega Bomb initialization: {e.Message}"); }
    }
    internal static void Spawn(uint id, Vector3 position, Transform parent, bool death = true)
    {
        // An id of 0 is never drawn. The id is claimed before any path is tried, so a second call
        // with the same id does nothing even if the first call reached the fallback.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || id == 0 || !spawned.Add(id)) return;
        // The try/catch wraps only the recorded path; an exception or a null result drops through
        // to the prefab or procedural path below.
        if (BehemothConfig.RecordedMegaBomb.Value && BehemothRecordedMegaBomb.Ready) try
        {
            // The death flag picks the tint: red for a core death, blue for the non-death weapon
            // cast that SpawnWeapon sends.
            GameObject effect = BehemothRecordedMegaBomb.Spawn(position, death ? new Color(1, 0, 0) : new Color(0, 0, 1));
            // worldPositionStays true keeps the effect at the spawn position under the parent;
            // returning here stops a second, prefab-based blast from also spawning.
            if (effect) { effect.transform.SetParent(parent, true); effect.AddComponent<BehemothRecordedMegaBombAudio>(); active.Add(effect); return; }
        }
        catch (System.Exception e) { BehemothPlugin.Log.LogError("Recorded Mega Bomb failed, using the previous effect: " + e); }
        // With no prefab, the fallback carries the position in its message and plays the
        // CoreMegaBomb cue itself, since no playback component is added on this path.
        if (!prefab) { GameObject fallback = new("Behemoth core blast fallback"); fallback.transform.SetParent(parent, false); fallback.AddComponent<BehemothCoreExplosionFx>().Begin(new BehemothCoreMessage { Core = id, Position = position, Scale = BehemothConfig.EffectiveScale }); BehemothAudio.Play("CoreMegaBomb", position); return; }
        GameObject instance = Object.Instantiate(prefab, position, Quaternion.identity);
        instance.transform.SetParent(parent, true);
        // Set after parenting, so PlayerScale applies relative to the parent rather than in world
        // space.
        instance.transform.localScale = Vector3.one * BehemothMegaBombWallRules.PlayerScale;
        active.Add(instance);
        NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect bombEffect = instance.AddComponent<NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect>();
        bombEffect.playOnStart = false;
        bombEffect.destroyWhenComplete = true;
        // The effect starts silent; BehemothMegaBombPlayback mutes its sources and sets
        // effectsVolume every frame from the audio gain.
        bombEffect.effectsVolume = 0f;
        bombEffect.Play();
        instance.AddComponent<BehemothTerrainWall>().Begin();
        instance.AddComponent<BehemothMegaBombPlayback>().Begin(bombEffect);
    }

    /// <summary>
    /// The cast id shares the spawned set with core ids, so a cast id equal to an earlier core id
    /// draws nothing; the effect is unparented and blue.
    /// </summary>
    internal static void SpawnWeapon(uint owner, uint cast, Vector3 point) => Spawn(cast, point, null, false);

    internal static void SpawnSuicide(Vector3 position)
    {
        // No id check here: every call while the recorded suicide blast is ready spawns a new
        // effect.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !BehemothRecordedSuicideBlast.Ready) return;
        try { GameObject fx = BehemothRecordedSuicideBlast.Spawn(position, new Color(1f, .12f, .06f), .05f); if (fx) { active.Add(fx); fx.AddComponent<BehemothSuicideAudio>(); } }
        catch (System.Exception e) { BehemothPlugin.Log.LogError("Suicide tank blast failed: " + e.Message); }
    }

    /// <summary>
    /// Returns whether a titan blast was produced; a repeated id returns false without spawning.
    /// </summary>
    internal static bool SpawnTitan(uint id, Vector3 position)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || id == 0) return false;
        // titanSpawned.Add runs only once the other conditions pass, so with the config off or the
        // effect not ready the id is first claimed at the fallback below.
        if (BehemothConfig.RecordedMegaBomb.Value && BehemothRecordedSuicideBlast.Ready && titanSpawned.Add(id)) try
        {
            GameObject recorded = BehemothRecordedSuicideBlast.Spawn(position, new Color(1, .12f, .06f), .12f);
            if (recorded) active.Add(recorded);

            // Mute the prefab's nested SFX/Music buses and keep only its sky rings here.
            if (prefab)
            {
                // These sky rings are added even when the recorded blast came back null, in which
                // case the method still returns false.
                GameObject shockwaves = Object.Instantiate(prefab, position, Quaternion.identity);
                shockwaves.name = "Titan sky shockwaves";
                shockwaves.transform.localScale = BehemothMegaBombWallRules.TitanScale * Vector3.one;
                active.Add(shockwaves);
                // Passing true reaches inactive children too, so no nested bus can sound when it
                // is later enabled.
                foreach (AudioSource source in shockwaves.GetComponentsInChildren<AudioSource>(true)) source.mute = true;
                NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect effect = shockwaves.AddComponent<NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect>();
                effect.playOnStart = false; effect.destroyWhenComplete = true; effect.effectsVolume = 0; effect.Play();
                shockwaves.AddComponent<BehemothTitanBlastPalette>().Begin();
                shockwaves.AddComponent<BehemothTitanSkyShockwavesOnly>();
            }
            // Implicit Unity bool: true only when the recorded object exists.
            return recorded;
        }
        catch (System.Exception e) { BehemothPlugin.Log.LogError("Suicide tank blast failed, using the previous titan blast: " + e); titanSpawned.Remove(id); }
        // After an exception the catch removed the id, so this Add succeeds again; a repeated id
        // fails here and returns false. Trace: first call with config off adds the id here, and a
        // second call with that id returns false.
        if (!prefab || !titanSpawned.Add(id)) return false;
        GameObject instance = Object.Instantiate(prefab, position, Quaternion.identity);
        instance.name = "Titan private warm fire explosion";
        instance.transform.localScale = BehemothMegaBombWallRules.TitanScale * Vector3.one;
        active.Add(instance);
        // This path has no playback component, so the muted prefab stays silent for its whole
        // life.
        foreach (AudioSource source in instance.GetComponentsInChildren<AudioSource>(true)) source.mute = true;
        NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect bombEffect = instance.AddComponent<NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect>();
        bombEffect.playOnStart = false; bombEffect.destroyWhenComplete = true; bombEffect.effectsVolume = 0; bombEffect.Play();
        instance.AddComponent<BehemothTerrainWall>().Begin();
        instance.AddComponent<BehemothTitanBlastPalette>().Begin();
        return true;
    }
    /// <summary>
    /// Objects that already destroyed themselves fail the Unity null check and are skipped;
    /// clearing both id sets lets the same ids spawn again.
    /// </summary>
    internal static void ResetScene()
    {
        foreach (GameObject obj in active) if (obj) Object.Destroy(obj);
        active.Clear(); spawned.Clear(); titanSpawned.Clear();
    }
    /// <summary>
    /// Unload(false) frees the bundle but leaves any already loaded assets in place.
    /// </summary>
    internal static void Shutdown() { ResetScene(); prefab = null; if (owned && bundle) bundle.Unload(false); bundle = null; owned = false; }
}
/// <summary>
/// Gives a prefab mega bomb its sound through BehemothAudio: the nuke cue at once, and the wall cue
/// when the effect's own timeline reaches its wall-sound delay.
/// </summary>
public sealed class BehemothMegaBombPlayback : MonoBehaviour
{
    private NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect effect;
    private BehemothAudioVoice nuke, wall;
    private bool wallPlayed;
    internal void Begin(NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect fx)
    {
        effect = fx;
        // The prefab's own sources are muted so only the BehemothAudio cues are heard.
        foreach (AudioSource source in fx.GetComponentsInChildren<AudioSource>(true)) source.mute = true;
        nuke = BehemothAudio.Play("CoreMegaBomb", transform.position);
    }
    private void Update()
    {
        if (!effect) return;
        // Recomputed each frame so volume changes take effect on a blast in progress; Clamp01
        // keeps gain times cue gain within 0 to 1.
        effect.effectsVolume = Mathf.Clamp01(BehemothAudioLevels.Gain(false) * BehemothConfig.CueGain("CoreMegaBomb"));
        // wallPlayed makes the wall cue fire once, on the first frame Elapsed reaches
        // blastWallSoundDelay.
        if (!wallPlayed && effect.Elapsed >= effect.blastWallSoundDelay) { wallPlayed = true; wall = BehemothAudio.Play("CoreMegaBombWall", transform.position); }
    }
    /// <summary>
    /// Runs when the effect destroys itself on completion, so both voices are released with it.
    /// </summary>
    private void OnDisable() { if (nuke) nuke.Release(); if (wall) wall.Release(); }
}
/// <summary>
/// Sound for the recorded mega bomb, which has no timeline of its own: the nuke cue on Start and
/// the wall cue after a fixed 0.07 s.
/// </summary>
public sealed class BehemothRecordedMegaBombAudio : MonoBehaviour
{
    private BehemothAudioVoice nuke, wall;
    private float t;
    private void Start() => nuke = BehemothAudio.Play("CoreMegaBomb", transform.position);
    private void Update()
    {
        t += Time.deltaTime;
        // Testing the voice rather than a flag means a null result from Play is retried on later
        // frames.
        if (!wall && t >= .07f) wall = BehemothAudio.Play("CoreMegaBombWall", transform.position);
    }
    private void OnDisable() { if (nuke) nuke.Release(); if (wall) wall.Release(); }
}
