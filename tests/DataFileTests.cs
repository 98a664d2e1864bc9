/*
 * Runs every asset loader on the shipped RuntimeAssets folder and on folder copies in which one
 * file is corrupted, lengthened by a byte or removed, asserting the text of the exception or log
 * line each loader produces. Broken builds a copy, applies an edit function (Int, Byte, Tail,
 * Gone, Junk or the text replacement in Json) and returns the copy's root for a loader or builder
 * helper to read. Model, Allies, Fortress and Citizen set aside the cached result a build would
 * otherwise reuse, point BehemothAssets.Root at the copy and restore both in finally. BombFrom
 * shuts the bomb model down on both sides of its build, and tests using Recordings reinitialize
 * from Shipped in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using NormeRix.Behemoth.Runtime010;
using UnityEngine;
using Xunit;

namespace NormeRix.Behemoth.Tests;

// Each loader on the shipped RuntimeAssets, then on a copy with one file broken. The loaders fill static state the
// running plug-in shares with the other tests: the helpers put it back, and Dispose loads the shipped plans again.
public class DataFileTests : IDisposable
{
    /// <summary>
    /// The RuntimeAssets folder next to the plug-in's assembly file.
    /// </summary>
    static readonly string Shipped = Path.Combine(Path.GetDirectoryName(typeof(BehemothPlugin).Assembly.Location), "RuntimeAssets");
    const string Features = "behemoth_features.json", Core = "behemoth_core.json", Fx = "behemoth_fx.json", Shell = "behemoth_shell_profile.json",
        Collision = "behemoth_collision_profile.bin", Cracks = "behemoth_hub_cracks.bin", Bomb = "behemoth_core.bin", Radar = "HUD/radar_geometry.bin",
        Recording = "TU1MegaBombRecorded/MegaBomb_Recording2_particles.bytes", Wav = "Audio/TankFire.wav";
    /// <summary>
    /// Temp folders made by Broken, deleted recursively in Dispose.
    /// </summary>
    readonly List<string> temps = new List<string>();

    /// <summary>
    /// xUnit builds a new instance per test, so the plug-in is loaded before each test and Dispose
    /// runs after it.
    /// </summary>
    public DataFileTests() { PluginHost.Load(); }

    public void Dispose()
    {
        foreach (string t in temps) Directory.Delete(t, true);
        BehemothAssets.Root = Shipped;
        // BehemothSettingsPlan is not reloaded here; in these tests its Load hands the plan back
        // to the caller.
        BehemothFeatures.Load(Shipped); BehemothCorePlan.Load(Shipped); BehemothFxPlan.Load(Shipped); BehemothShellProfile.Load(Shipped);
        BehemothHullGeometry.Load(Shipped); BehemothHubGeometry.Load(Shipped);
    }

    // Copies the shipped folder to a new temp folder (or edits root); a null edit result deletes the file.
    string Broken(string file, Func<byte[], byte[]> edit, string root = null)
    {
        // Without root a fresh copy is made. With root the edit lands in an existing copy, which
        // lets EditedModel and the collision JSON test stack edits.
        if (root == null)
        {
            // The N format gives 32 hex digits without dashes, a folder name unique to this copy.
            string top = Path.Combine(Path.GetTempPath(), "behemoth-data-" + Guid.NewGuid().ToString("N")); temps.Add(top);
            // The copy is named RuntimeAssets inside its own folder, so
            // Path.GetDirectoryName(root), which Recordings passes on, points at a folder holding
            // only this copy.
            root = Path.Combine(top, "RuntimeAssets");
            foreach (string f in Directory.GetFiles(Shipped, "*", SearchOption.AllDirectories))
            {
                // GetRelativePath keeps subfolders such as HUD, Audio and Vehicles at the same
                // place in the copy.
                string to = Path.Combine(root, Path.GetRelativePath(Shipped, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to);
            }
        }
        string path = Path.Combine(root, file);
        // The edit gets the file's current bytes; it may change them in place and return the same
        // array.
        byte[] bytes = edit(File.ReadAllBytes(path));
        if (bytes == null) File.Delete(path); else File.WriteAllBytes(path, bytes);
        return root;
    }
    /// <summary>
    /// Requires the from text to be present. Otherwise Replace would leave the file unchanged, and
    /// the test would fail on a missing exception instead of on the edit that found nothing.
    /// </summary>
    string Json(string file, string from, string to, string root = null) => Broken(file, b =>
    {
        string text = Encoding.UTF8.GetString(b); Assert.Contains(from, text);
        return Encoding.UTF8.GetBytes(text.Replace(from, to));
    }, root);
    /// <summary>
    /// Writes a 32-bit int at byte offset at, in BitConverter's machine byte order; the array keeps
    /// its length.
    /// </summary>
    static Func<byte[], byte[]> Int(int at, int value) => b => { BitConverter.GetBytes(value).CopyTo(b, at); return b; };
    /// <summary>
    /// A char argument such as 'X' passes its character code.
    /// </summary>
    static Func<byte[], byte[]> Byte(int at, int value) => b => { b[at] = (byte)value; return b; };
    /// <summary>
    /// One extra zero byte after the end, for the trailing-data checks.
    /// </summary>
    static byte[] Tail(byte[] b) => b.Append((byte)0).ToArray();
    /// <summary>
    /// Null tells Broken to delete the file.
    /// </summary>
    static byte[] Gone(byte[] b) => null;
    /// <summary>
    /// Bytes that are not a decodable image, used on PNG files.
    /// </summary>
    static byte[] Junk(byte[] b) => Encoding.ASCII.GetBytes("not an image");
    /// <summary>
    /// ThrowsAny accepts any exception type, so only the message substring is checked.
    /// </summary>
    static void Throws(string message, Action load) => Assert.Contains(message, Assert.ThrowsAny<Exception>(load).Message);

    [Fact]
    public void FeaturePlanAcceptsShippedFile()
    {
        BehemothFeatures.Load(Shipped);
        var d = BehemothFeatures.Data;
        // Spot checks on the loaded plan: three spike tips, four seats, an engine socket at
        // negative z and a body size of at most 2.
        Assert.True(d.spikeTips.Length == 3 && d.seatPositions.Length == 4 && d.engineSocket.z < 0 && d.bodySizeMultiplier <= 2);
    }

    [Fact]
    public void FeaturePlanRejectsBrokenCopies()
    {
        // A version mismatch reports both versions; renaming the version key reads as "missing".
        Throws("behemoth_features.json: expected Behemoth 0.6.5, found 0.6.4.", () => BehemothFeatures.Load(Json(Features, "\"0.6.5\"", "\"0.6.4\"")));
        Throws("found missing version", () => BehemothFeatures.Load(Json(Features, "\"version\"", "\"label\"")));
        // Dropping the last object of a list and changing radarRange from 250 both fail the same
        // validity check.
        Throws("Invalid Behemoth feature plan.", () => BehemothFeatures.Load(Json(Features, ",{\"x\":-5,\"y\":150,\"z\":-8.66}]", "]")));
        Throws("Invalid Behemoth feature plan.", () => BehemothFeatures.Load(Json(Features, "\"radarRange\": 250", "\"radarRange\": 251")));
    }

    [Fact]
    public void SettingsPlanAcceptsShippedFile()
    {
        var s = BehemothSettingsPlan.Load(Shipped);
        Assert.True(s.shellsPerTrigger == 3 && s.primaryShellsPerTrigger == 1 && s.sourceToMeters > 0);
    }

    [Fact]
    public void SettingsPlanRejectsBrokenCopies()
    {
        const string file = "behemoth_settings.json";
        Throws("behemoth_settings.json: expected Behemoth 0.6.5", () => BehemothSettingsPlan.Load(Json(file, "\"0.6.5\"", "\"0.3.5\"")));
        // Two shells per trigger breaks the expected split of one M1 shell and three M2 shells.
        Throws("expected one M1 shell and three M2 shells", () => BehemothSettingsPlan.Load(Json(file, "\"shellsPerTrigger\": 3", "\"shellsPerTrigger\": 2")));
    }

    [Fact]
    public void CorePlanAcceptsShippedFile()
    {
        BehemothCorePlan.Load(Shipped);
        // 1126 vertices, and a voice of at most 10 s, the same bound BehemothCoreClock enforces.
        Assert.True(BehemothCorePlan.Data.bombVertexCount == 1126 && BehemothCorePlan.Data.voiceSeconds <= 10);
    }

    [Fact]
    public void CorePlanRejectsBrokenCopies()
    {
        Throws("behemoth_core.json: expected Behemoth 0.6.5", () => BehemothCorePlan.Load(Json(Core, "\"0.6.5\"", "\"0.6.6\"")));
        // Each edit moves one value off what the plan needs: a countdown of 49, a voice of 11
        // above the 10 s limit, a vertex count of 1125.
        foreach (var (from, to) in new[] { ("\"countdownSeconds\": 50", "\"countdownSeconds\": 49"), ("\"voiceSeconds\": 4", "\"voiceSeconds\": 11"), ("\"bombVertexCount\": 1126", "\"bombVertexCount\": 1125") })
            Throws("Invalid Behemoth meltdown plan.", () => BehemothCorePlan.Load(Json(Core, from, to)));
    }

    [Fact]
    public void FxPlanAcceptsShippedFile()
    {
        BehemothFxPlan.Load(Shipped);
        var d = BehemothFxPlan.Data;
        // Shipped teleport: no delay, four branches and a non-empty pulse list.
        Assert.True(d.teleportDelay == 0 && d.teleportBranchCount == 4 && d.teleportIntensityPulses.Length > 0 && BehemothFxPlan.LightningLife > 0);
    }

    [Fact]
    public void FxPlanRejectsBrokenCopies()
    {
        Throws("behemoth_fx.json: expected Behemoth 0.6.5", () => BehemothFxPlan.Load(Json(Fx, "\"0.6.5\"", "\"0.6\"")));
        // A non-zero delay, nine branches and an empty pulse list all report the same teleport
        // message.
        foreach (var (from, to) in new[] { ("\"teleportDelay\": 0", "\"teleportDelay\": 0.1"), ("\"teleportBranchCount\": 4", "\"teleportBranchCount\": 9"), ("[1,0.6,1,0.3]", "[]") })
            Throws("Teleport movement must be instant.", () => BehemothFxPlan.Load(Json(Fx, from, to)));
    }

    [Fact]
    public void ShellProfileAcceptsShippedFile()
    {
        BehemothShellProfile.Load(Shipped);
        Assert.Equal(6, BehemothShellProfile.Data.section.Length);
    }

    [Fact]
    public void ShellProfileRejectsBrokenCopies()
    {
        Throws("behemoth_shell_profile.json: expected Behemoth 0.6.5", () => BehemothShellProfile.Load(Json(Shell, "\"0.6.5\"", "\"0.5\"")));
        // Removing the last section entry or setting widthSource to 0 both fail as an invalid
        // section; the shipped file has six entries.
        Throws("Invalid Behemoth barrel-derived shell section.", () => BehemothShellProfile.Load(Json(Shell, ",{\"x\":0.75,\"y\":-1.299,\"z\":0}]", "]")));
        Throws("Invalid Behemoth barrel-derived shell section.", () => BehemothShellProfile.Load(Json(Shell, "\"widthSource\": 3", "\"widthSource\": 0")));
    }

    [Fact]
    public void CollisionProfileAcceptsShippedBinaryAndJsonFallback()
    {
        BehemothHullGeometry.Load(Shipped);
        // With the binary deleted, the loader must still succeed from the JSON profile in the same
        // folder.
        BehemothHullGeometry.Load(Broken(Collision, Gone));
    }

    [Fact]
    public void CollisionProfileRejectsBrokenCopies()
    {
        // Each edit aims at one check: the int at byte 4, a byte of the model hash that
        // EditedModel writes at offset 8, the int at byte 40, and one trailing byte.
        Throws("Invalid collision binary schema.", () => BehemothHullGeometry.Load(Broken(Collision, Int(4, 2))));
        Throws("Collision data does not match behemoth_model.bin.", () => BehemothHullGeometry.Load(Broken(Collision, Byte(8, 0))));
        Throws("Invalid collision piece count.", () => BehemothHullGeometry.Load(Broken(Collision, Int(40, 2))));
        Throws("Unexpected collision binary trailing data.", () => BehemothHullGeometry.Load(Broken(Collision, Tail)));
        // Deleting the binary first makes the loader fall back to the JSON, and its model hash
        // text is then altered in the same copy.
        string json = Broken(Collision, Gone);
        Throws("Collision data does not match", () => BehemothHullGeometry.Load(Json("behemoth_collision_profile.json", "DD779C", "DD779D", json)));
    }

    [Fact]
    public void HubCracksAcceptShippedFile()
    {
        BehemothHubGeometry.Load(Shipped);
        Assert.True(BehemothHubGeometry.Cracks.Length >= 1 && BehemothHubGeometry.Vents.Length >= 1);
    }

    [Fact]
    public void HubCracksRejectBrokenCopies()
    {
        Throws("Invalid hub crack schema.", () => BehemothHubGeometry.Load(Broken(Cracks, Int(4, 2))));
        // Byte 39 is the last of the 32 SHA-256 bytes that EditedModel copies in at offset 8, so
        // zeroing it breaks the model match.
        Throws("Hub cracks do not match model.", () => BehemothHubGeometry.Load(Broken(Cracks, Byte(39, 0))));
        // A crack count of 0 is refused; the shipped file has at least one crack and one vent.
        Throws("Invalid crack count.", () => BehemothHubGeometry.Load(Broken(Cracks, Int(40, 0))));
        Throws("Unexpected hub crack data.", () => BehemothHubGeometry.Load(Broken(Cracks, Tail)));
    }

    // Builds the tank model from root with the running template set aside, then destroys it and puts the template back.
    static void Model(string root, Action<Transform> check = null)
    {
        // Clearing Model makes Build create a new template from root instead of reusing the
        // running one.
        GameObject kept = BehemothAssets.Model; BehemothAssets.Model = null; BehemothAssets.Root = root;
        // check runs on the freshly built template before finally destroys it.
        try { BehemothAssets.Build(BehemothAssets.BodyMaterial); check?.Invoke(BehemothAssets.Model.transform); }
        finally { if (BehemothAssets.Model) UnityEngine.Object.DestroyImmediate(BehemothAssets.Model); BehemothAssets.Model = kept; BehemothAssets.Root = Shipped; }
    }
    // A copy with model.bin edited and the model hash in the hub-cracks and collision files updated to match.
    string EditedModel(Func<byte[], byte[]> edit)
    {
        // A model edit would otherwise fail first on the hash stored in the crack and collision
        // files. Rewriting the 32-byte hash at offset 8 in both lets each edit reach the model
        // loader's own checks.
        string root = Broken("behemoth_model.bin", edit);
        byte[] hash = SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "behemoth_model.bin")));
        foreach (string file in new[] { Cracks, Collision }) Broken(file, b => { hash.CopyTo(b, 8); return b; }, root);
        return root;
    }

    [Fact]
    public void ModelAcceptsShippedFile() => Model(Shipped, model =>
    {
        // Transform.Find takes the slash-separated child path, and Unity's bool fails for a
        // missing part, which is named in the assert message.
        foreach (string part in new[] { "GroundOffset/tankbase/Chassis/Surface1", "GroundOffset/tankbase/sidearmor", "GroundOffset/tankbase/Wheels", "GroundOffset/TurretYaw/turretbase/Surface3", "GroundOffset/EngineCore" })
            Assert.True(model.Find(part), part);
    });

    [Fact]
    public void ModelRejectsBrokenCopies()
    {
        // Each model edit goes through EditedModel so only the model check fails. The PNG case
        // uses Broken directly because it leaves the model bytes unchanged.
        Throws("Wrong Behemoth model schema.", () => Model(EditedModel(Int(4, 2))));
        Throws("Behemoth needs chassis, shields, wheels and hub.", () => Model(EditedModel(Int(8, 3))));
        Throws("Invalid Behemoth node name.", () => Model(EditedModel(Int(12, 0))));
        Throws("Unexpected Behemoth model trailing data.", () => Model(EditedModel(Tail)));
        Throws("Invalid Behemoth PNG BehemothHullComposite.png", () => Model(Broken("BehemothHullComposite.png", Junk)));
    }

    static Transform[] BombFrom(string root)
    {
        // Shutdown before and after drops any bomb mesh built from another folder, so Create reads
        // root and later tests rebuild from Shipped.
        BehemothBombModel.Shutdown(); BehemothAssets.Root = root;
        // Returns one transform per bomb layer; the shipped file gives eight.
        try { return BehemothBombModel.Create(new GameObject("bomb test").transform, 2, BehemothAssets.BodyMaterial, BehemothAssets.GlowMaterial); }
        finally { BehemothAssets.Root = Shipped; BehemothBombModel.Shutdown(); }
    }

    [Fact]
    public void BombModelAcceptsShippedFile() => Assert.Equal(8, BombFrom(Shipped).Length);

    [Fact]
    public void BombModelRejectsBrokenCopies()
    {
        Throws("Invalid core mesh header", () => BombFrom(Broken(Bomb, Int(4, 2))));
        // 1125 is one below the vertex count of 1126 the core plan expects.
        Throws("Unexpected original bomb mesh dimensions", () => BombFrom(Broken(Bomb, Int(8, 1125))));
        // Writing 1126, one past the last index of 1126 vertices, must be caught as an
        // out-of-range vertex index.
        Throws("Bomb vertex index out of range", () => BombFrom(Broken(Bomb, Int(54096, 1126))));
        Throws("Trailing bomb data", () => BombFrom(Broken(Bomb, Tail)));
    }

    [Fact]
    public void RadarGeometryAcceptsShippedFile()
    {
        // Load takes the HUD folder, not RuntimeAssets itself.
        var disc = BehemothRadarData.Load(Path.Combine(Shipped, "HUD")).disc;
        // 48 triangle indices make 16 triangles over 18 vertices.
        Assert.True(disc.vertices.Length == 18 && disc.triangles.Length == 48);
    }

    [Fact]
    public void RadarGeometryRejectsBrokenCopies()
    {
        Func<string, Action> load = root => () => BehemothRadarData.Load(Path.Combine(root, "HUD"));
        // A missing file, a changed header int, a changed vertex value and a trailing byte each
        // give their own message.
        Throws("Missing radar geometry", load(Broken(Radar, Gone)));
        Throws("Invalid radar geometry header", load(Broken(Radar, Int(8, 17))));
        Throws("Invalid radar vertex", load(Broken(Radar, Int(16, 0x40000000))));
        Throws("Unexpected radar trailing data", load(Broken(Radar, Tail)));
    }

    static void Recordings(string root)
    {
        // Both initializers take the folder above RuntimeAssets, hence GetDirectoryName.
        BehemothRecordedMegaBomb.Initialize(Path.GetDirectoryName(root));
        BehemothRecordedSuicideBlast.Initialize(Path.GetDirectoryName(root));
    }

    [Fact]
    public void RecordingsAcceptShippedFiles()
    {
        Recordings(Shipped);
        Assert.True(BehemothRecordedMegaBomb.Ready && BehemothRecordedSuicideBlast.Ready && BehemothRecordedMegaBomb.Wall && BehemothRecordedMegaBomb.Rays);
        Assert.True(BehemothRecordedMegaBomb.Frames >= 1 && BehemothRecordedSuicideBlast.Frames >= 1 && BehemothRecordedMegaBomb.MostParticles >= 1);
    }

    [Fact]
    public void RecordingsRejectBrokenCopiesButNotTrailingBytes()
    {
        try
        {
            // Each broken Mega Bomb input must leave both recordings not ready and log the
            // fallback line with its reason. The Flare.obj case edits a face entry so that an
            // index goes out of range.
            foreach (var (root, error) in new[] {
                (Broken(Recording, Byte(3, '2')), "not a Mega Bomb recording"), (Broken(Recording, Int(4, 0)), "bad frame count"),
                (Broken(Recording, Int(20, 2)), "recording truncated"), (Json("TU1MegaBombRecorded/Flare.obj", "4/4", "9/4"), "Index was out of range"),
                (Broken("TU1MegaBombRecorded/SPARKS.png", Junk), "bad image SPARKS.png") })
            {
                Recordings(root);
                Assert.False(BehemothRecordedMegaBomb.Ready || BehemothRecordedSuicideBlast.Ready);
                Assert.True(PluginHost.Logged("Recorded Mega Bomb unavailable, using the previous effect: " + error), error);
            }
            // The suicide tank recording fails alone: a frame count of 100001 is refused while the
            // Mega Bomb stays ready.
            Recordings(Broken("TU1MegaBombRecorded/SuicideTank_particles.bytes", Int(4, 100001)));
            Assert.True(BehemothRecordedMegaBomb.Ready && !BehemothRecordedSuicideBlast.Ready);
            Assert.True(PluginHost.Logged("Suicide tank blast unavailable, using the previous titan blast: bad frame count"));
            // Bytes after the last frame are not checked.
            Recordings(Broken(Recording, Tail));
            Assert.True(BehemothRecordedMegaBomb.Ready);
        }
        finally { Recordings(Shipped); }
    }

    // Builds every ally model (and the titan) from root with the running ones set aside, then puts those back.
    static void Allies(string root, Action check = null)
    {
        // The three dictionaries are copied into lists because the dictionaries themselves are
        // cleared and refilled.
        var data = BehemothAllyAssets.Data.ToList(); var models = BehemothAllyAssets.Models.ToList(); var portraits = BehemothAllyAssets.Portraits.ToList();
        var titan = BehemothTitanAssets.Data;
        void Set<T>(Dictionary<BehemothAllyKind, T> to, List<KeyValuePair<BehemothAllyKind, T>> from) { to.Clear(); foreach (var e in from) to.Add(e.Key, e.Value); }
        // Cleared so Build fills them from root instead of keeping the shipped entries.
        BehemothAllyAssets.Data.Clear(); BehemothAllyAssets.Models.Clear(); BehemothAllyAssets.Portraits.Clear();
        BehemothAssets.Root = root;
        try { BehemothAllyAssets.Build(); check?.Invoke(); }
        finally
        {
            // The titan data is put back whether or not Build replaced it.
            BehemothAssets.Root = Shipped; BehemothTitanAssets.Data = titan;
            Set(BehemothAllyAssets.Data, data); Set(BehemothAllyAssets.Models, models); Set(BehemothAllyAssets.Portraits, portraits);
        }
    }

    [Fact]
    public void VehicleAndTitanModelsAcceptShippedFiles() => Allies(Shipped, () =>
    {
        // Nine vehicle models and portraits. The titan mesh has 1381 vertices, the value the waist
        // anchor edit below writes as an index.
        Assert.True(BehemothAllyAssets.Models.Count == 9 && BehemothAllyAssets.Portraits.Count == 9);
        var megaron = BehemothAllyAssets.Data[BehemothAllyKind.Megaron];
        Assert.True(megaron.shellSection.Length >= 3 && megaron.spikeTips.Length == 3);
        Assert.Equal(1381, BehemothTitanAssets.Data.vertices.Length);
    });

    [Fact]
    public void VehicleModelsRejectBrokenCopies()
    {
        const string turret = "Vehicles/Turret.json";
        // Schema, normals list, first triangle index and an undecodable texture each break one
        // ally check.
        Throws("Invalid ally model Turret; install the complete matching update.", () => Allies(Json(turret, "\"schema\":3", "\"schema\":1")));
                    Throws("Invalid ally surface Turret", () => Allies(Json(turret, "\"normals\":[{\"x\":-0.6155,\"y\":-0.4924,\"z\":-0.6155},", "\"normals\":[")));
        Throws("Invalid ally triangle", () => Allies(Json(turret, "\"indices\":[0,", "\"indices\":[8,")));
        Throws("Invalid ally texture HUD/AllyHeavy.png", () => Allies(Broken("HUD/AllyHeavy.png", Junk)));
    }

    [Fact]
    public void TitanModelRejectsBrokenCopies()
    {
        const string titan = "Titan/titan.json";
        Throws("Incomplete red titan asset set.", () => Allies(Json(titan, "\"schema\":1", "\"schema\":2")));
        // 1381 equals the titan's vertex count, one past the last valid index.
        Throws("Invalid titan waist anchor.", () => Allies(Json(titan, "[8,9,10,11]", "[8,9,10,1381]")));
        // A seconds value of 0 is refused as an invalid animation.
        Throws("Invalid titan animation", () => Allies(Json(titan, "\"seconds\":0.5", "\"seconds\":0")));
        // The placement entry in Vehicles/Titan.json must agree with the model's size.
        Throws("Titan placement dimensions do not match its model.", () => Allies(Json("Vehicles/Titan.json", "\"width\":8", "\"width\":9")));
        Throws("Invalid titan texture Titan/titan.png", () => Allies(Broken("Titan/titan.png", Junk)));
    }

    // Loads a fortress kind from root past the cache; the cached template (if any) is put back.
    static GameObject Fortress(string root, string kind)
    {
        // The private cache of built fortress models, reached by reflection.
        var cache = (Dictionary<string, GameObject>)typeof(BehemothFortressAssets).GetField("models", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Removing the kind forces Model to build it from root. In finally, if (kept) uses Unity's
        // bool, which is false for null or destroyed, so only an existing template is put back.
        cache.TryGetValue(kind, out GameObject kept); cache.Remove(kind); BehemothAssets.Root = root;
        try { return BehemothFortressAssets.Model(kind); }
        finally { BehemothAssets.Root = Shipped; if (kept) cache[kind] = kept; }
    }

    [Fact]
    public void FortressModelsAcceptShippedFiles()
    {
        // Each kind must give a mesh; the true argument also searches inactive children.
        foreach (string kind in new[] { "Wall", "Gate", "Field" })
            Assert.True(Fortress(Shipped, kind).GetComponentInChildren<MeshFilter>(true).sharedMesh, kind);
    }

    [Fact]
    public void FortressModelsRejectBrokenCopies()
    {
        Throws("Invalid fortress source model Wall", () => Fortress(Json("Fortress/Wall.json", "\"schema\":1", "\"schema\":2"), "Wall"));
        // Gate gets an empty surfaces list, and the original entries move under an extra x key.
        Throws("Invalid fortress source model Gate", () => Fortress(Json("Fortress/Gate.json", "\"surfaces\":[", "\"surfaces\":[],\"x\":["), "Gate"));
        Throws("FortressAlbedo.png", () => Fortress(Broken("Fortress/FortressAlbedo.png", Junk), "Field"));
    }

    static GameObject Citizen(string root)
    {
        // Private static cache of citizen data. Nulling it makes Create load from root, and
        // finally restores it.
        FieldInfo field = typeof(BehemothCitizen).GetField("data", BindingFlags.NonPublic | BindingFlags.Static);
        object kept = field.GetValue(null); field.SetValue(null, null); BehemothAssets.Root = root;
        try { return BehemothCitizen.Create(null); }
        finally { BehemothAssets.Root = Shipped; field.SetValue(null, kept); }
    }

    [Fact]
    public void CitizenModelAcceptsShippedFile()
    {
        Assert.True(Citizen(Shipped).transform.Find("Citizen surface 0").GetComponent<MeshRenderer>());
        // The builder ignores a failed image load, so the texture's decodability is checked here.
        Assert.True(new Texture2D(2, 2).LoadImage(File.ReadAllBytes(Path.Combine(Shipped, "Citizen/citizen.png"))));
    }

    [Fact]
    public void CitizenModelRejectsBrokenCopiesButNotABadTexture()
    {
        Throws("Invalid original citizen animation data", () => Citizen(Json("Citizen/citizen.json", "\"schema\":1", "\"schema\":0")));
        // Same edit as the Gate case: clips is emptied and its entries move under x.
        Throws("Invalid original citizen animation data", () => Citizen(Json("Citizen/citizen.json", "\"clips\":[", "\"clips\":[],\"x\":[")));
        // The image load result is ignored here: an unreadable texture still builds the citizen.
        Assert.True(Citizen(Broken("Citizen/citizen.png", Junk)));
    }

    [Fact]
    public void AudioAcceptsShippedFiles()
    {
        // TankFire.wav decodes to 4800 samples.
        Assert.Equal(4800, PcmAudioBackend.Clip.Read(Path.Combine(Shipped, Wav)).Samples.Length);
        // The log is cleared first so the cue count line must come from this Initialize.
        PluginHost.Log.Clear();
        BehemothAudio.Initialize(Shipped);
        Assert.True(PluginHost.Logged("Behemoth audio: 53 cues"));
    }

    [Fact]
    public void AudioRejectsMissingCueAndBrokenWavs()
    {
        Func<string, Action> read = root => () => PcmAudioBackend.Clip.Read(Path.Combine(root, Wav));
        // The offsets follow the canonical 44-byte WAV header. Byte 0 starts RIFF and byte 11 ends
        // WAVE. Byte 34 holds bits per sample, so 8 fails the 16-bit rule. Byte 40 holds the data
        // size, refused at int.MaxValue and empty at 0.
        Throws("Expected PCM WAV.", read(Broken(Wav, Byte(0, 'X'))));
        Throws("Expected WAVE.", read(Broken(Wav, Byte(11, 'X'))));
        Throws("Expected 16-bit mono/stereo PCM WAV.", read(Broken(Wav, Byte(34, 8))));
        Throws("Invalid WAV chunk.", read(Broken(Wav, Int(40, int.MaxValue))));
        Throws("Empty WAV.", read(Broken(Wav, Int(40, 0))));
        // A missing cue file surfaces from Initialize as FileNotFoundException, and finally
        // reinitializes audio from Shipped.
        try { Assert.IsType<FileNotFoundException>(Record.Exception(() => BehemothAudio.Initialize(Broken("Audio/TitanNukeLayer.wav", Gone)))); }
        finally { BehemothAudio.Initialize(Shipped); }
    }
}
