/*
 * Checks plug-in wide behaviour on the one plug-in that PluginHost loads: config defaults, ranges
 * and legacy migration, the settings page, network message wire forms and their scope and sequence
 * filters, audio voice limits, the radar, the health monitor, camera settings, the Void pursuit,
 * and effect routing. Config tests call Load only and rebind the plug-in's initializers to a
 * temporary file through NextStart. The others start a fresh run with NewRun. Changed settings and
 * NetworkServer.active are restored in finally blocks, since the tests share static state and run
 * one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using NormeRix.Behemoth.Runtime010;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using static NormeRix.Behemoth.Tests.PluginHost;

namespace NormeRix.Behemoth.Tests
{
    // Plugin-wide jobs. Shutdown (OnDestroy) would tear down the shared plugin: it is run from the start program.
    public class PluginWideTests
    {
        static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();
        /// <summary>
        /// Counts live voices with the given cue, to check which sounds an event starts.
        /// </summary>
        static int Playing(string cue) => All<BehemothAudioVoice>().Count(v => v.Cue == cue);
        static string Hud => string.Join(" | ", GUI.FrameText);
        static BehemothCastScope Scope => BehemothCastScope.Current;
        /// <summary>
        /// Gives 0 for a body without DeathRewards, so bodies with and without a reward can be
        /// compared in the same way.
        /// </summary>
        static uint Gold(CharacterBody body) { var rewards = body.GetComponent<DeathRewards>(); return rewards ? rewards.goldReward : 0u; }

        // The next start: the plugin's own config initializers on a written file; the plugin's file is bound again after.
        static void NextStart(string text, Action<string> check)
        {
            // The given text becomes the whole config file the initializers read, so an empty
            // string gives a file with no entries.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            // The finally block rebinds the plug-in's own config even when check throws, then
            // deletes the file.
            try { Initialize(new ConfigFile(path, false)); check(path); }
            finally { Initialize(Plugin.Config); File.Delete(path); }
        }

        static void Initialize(ConfigFile file)
        {
            // Void settings are bound first. The test at 528 shows BehemothConfig.VoidCap is the
            // same entry, because a key's second binding returns the first.
            BehemothVoidSettings.Initialize(file); BehemothConfig.Initialize(file, BehemothAssets.Root);
        }

        [Fact]
        public void ConfigIsWrittenWithItsDefaultsAndAChangedValueIsReadOnTheNextStart()
        {
            Load();
            NextStart("", path =>
            {
                // Each match captures the default, the key and the written value of one entry.
                var entries = Regex.Matches(File.ReadAllText(path), @"# Default value: (.*)\n(.+) = (.*)\n");
                Assert.Equal(69, entries.Count);
                // Every entry is written at its default. Camera controls revision is left out,
                // since its written value is a marker rather than a default.
                Assert.All(entries.Where(e => e.Groups[2].Value != "Camera controls revision"), e => Assert.Equal(e.Groups[1].Value, e.Groups[3].Value));
            });
            string saved = File.ReadAllText(Plugin.Config.ConfigFilePath);
            // Three values are edited in the saved file. The 1000 turn rate is out of range.
            NextStart(saved.Replace("Distance (m) = 45", "Distance (m) = 80").Replace("Hull turn rate = 70", "Hull turn rate = 1000")
                .Replace("Maximum living hunters = 6", "Maximum living hunters = 3"), _ =>
            {
                Assert.Equal(80f, BehemothConfig.CameraDistance.Value);
                Assert.Equal(360f, BehemothConfig.TankTurnRate.Value); // held to its range
                Assert.Equal(3, BehemothVoidSettings.VoidCap.Value);
                Assert.Same(BehemothVoidSettings.VoidCap, BehemothConfig.VoidCap); // the second binding of a key is the first
            });
        }

        [Fact]
        public void LegacyValuesMigrateOnceAndAChosenValueStays()
        {
            Load();
            // A legacy file with old section and key names for armor, cannon, teleport, body size,
            // camera and shield key.
            NextStart("[Stats]\nBaseArmor = 500\n[Cannon]\nRoundSpacing = 0.12\nGravity = 9.8\n[Teleport]\nRange = 160\n[Body]\nSizeMultiplier = 1.1\n" +
                "[Camera]\nDistance (m) = 25\nHeight above ground (m) = 12\n[Shield]\nToggle key = G\n", path =>
            {
                // Legacy values are not copied as written: armor 500 becomes 350, spacing 0.12
                // becomes 0.5, gravity 9.8 becomes 0 and range 160 becomes 500.
                Assert.Equal(350f, BehemothConfig.Armor.Value);
                Assert.Equal(0.5f, BehemothConfig.ShellInterval.Value);
                Assert.Equal(0f, BehemothConfig.ShellGravity.Value);
                Assert.Equal(500f, BehemothConfig.TeleportRange.Value);
                Assert.Equal(BehemothFeatures.Data.bodySizeMultiplier, BehemothConfig.SizeMultiplier.Value);
                // Without a revision marker, the old camera values 25 and 12 give way to 45 and
                // 20, and the shield key G becomes K.
                Assert.Equal(45f, BehemothConfig.CameraDistance.Value);
                Assert.Equal(20f, BehemothConfig.CameraHeight.Value);
                Assert.Equal(KeyCode.K, BehemothSupportSettings.ShieldToggleKey.Value.MainKey);
                Assert.Contains("Toggle key = K", File.ReadAllText(path)); // written back
            });
            // With the revision marker present, migration does not run again: the chosen 25, 12
            // and G stay.
            NextStart("[Internal]\nCamera controls revision = 3\n[Camera]\nDistance (m) = 25\nHeight above ground (m) = 12\n[Shield]\nToggle key = G + LeftShift\n", _ =>
            {
                Assert.Equal(25f, BehemothConfig.CameraDistance.Value);
                Assert.Equal(12f, BehemothConfig.CameraHeight.Value);
                Assert.Equal(KeyCode.G, BehemothSupportSettings.ShieldToggleKey.Value.MainKey);
            });
        }

        [Fact]
        public void APlanDefaultOutsideItsRangeIsRefusedAndAudioLevelsFollowTheirEntries()
        {
            Load();
            // The temporary folder gets a copy of the settings file with baseHealth set to 0, so
            // only that default is out of range.
            string root = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(root, "behemoth_settings.json"),
                File.ReadAllText(Path.Combine(BehemothAssets.Root, "behemoth_settings.json")).Replace("\"baseHealth\": 15000", "\"baseHealth\": 0"));
            try
            {
                // Initialize refuses the file by throwing and naming the entry. The finally block
                // rebinds the plug-in's config and removes the folder.
                var error = Assert.Throws<InvalidDataException>(() => BehemothConfig.Initialize(new ConfigFile(Path.Combine(root, "x.cfg"), false), root));
                Assert.Equal("Invalid default: BaseHealth", error.Message);
            }
            finally { Initialize(Plugin.Config); Directory.Delete(root, true); }
            // The engine gain is 0.5 × 1.3 at the default 130%, and 0.5 at 100%.
            Assert.Equal(.5f * 1.3f, BehemothAudioLevels.Gain(true), 4);
            try
            {
                // The finally block puts back the defaults of 130 and 100, which the first Gain
                // assertion relies on.
                BehemothConfig.EnginePercent.Value = 100f; BehemothConfig.EffectsPercent.Value = 50f;
                Assert.Equal(.5f, BehemothAudioLevels.Gain(true), 4);
                Assert.Equal(.5f, BehemothAudioLevels.Gain(false), 4);
            }
            finally { BehemothConfig.EnginePercent.Value = 130f; BehemothConfig.EffectsPercent.Value = 100f; }
        }

        [Fact]
        public void SettingsPageHoldsEveryOptionOnThePluginsPage()
        {
            // A run is started first, so the settings page has been filled.
            NewRun();
            var page = ModSettingsManager.Options.Where(o => o.ModGuid == BehemothPlugin.Guid).ToList();
            Assert.All(page, o => Assert.Equal("Shield Generator Behemoth", o.ModName));
            // The page holds 12 + 2 + 1 + 32 = 47 options of these four kinds.
            Assert.Equal(12, page.Count(o => o is CheckBoxOption));
            Assert.Equal(2, page.Count(o => o is KeyBindOption));
            Assert.Equal(1, page.Count(o => o is IntSliderOption));
            Assert.Equal(32, page.Count(o => o is SliderOption));
            Assert.StartsWith("Test survivor.", ModSettingsManager.Descriptions[BehemothPlugin.Guid]);
            Assert.True(ModSettingsManager.Icons[BehemothPlugin.Guid]);
        }

        [Fact]
        public void EverySliderHasTheRangeOfItsConfigEntry()
        {
            Load();
            // Each float slider must show the same min and max as its entry's acceptable range.
            // The cast throws for an entry with a different kind of acceptable values.
            foreach (var option in ModSettingsManager.Options.Where(o => o.ModGuid == BehemothPlugin.Guid && o.Config is SliderConfig))
            {
                var range = (AcceptableValueRange<float>)option.Entry.Description.AcceptableValues;
                Assert.Equal((range.MinValue, range.MaxValue), (((SliderConfig)option.Config).min, ((SliderConfig)option.Config).max));
            }
            // The hunter cap is the only int slider, so it is checked on its own.
            var cap = (IntSliderConfig)ModSettingsManager.Options.Single(o => o.Entry == BehemothVoidSettings.VoidCap).Config;
            var capRange = (AcceptableValueRange<int>)BehemothVoidSettings.VoidCap.Description.AcceptableValues;
            Assert.Equal((capRange.MinValue, capRange.MaxValue), (cap.min, cap.max));
        }

        /// <summary>
        /// Every concrete INetMessage type in the plug-in's assembly, found once by reflection.
        /// </summary>
        static readonly Type[] MessageTypes = typeof(BehemothPlugin).Assembly.GetTypes().Where(t => typeof(INetMessage).IsAssignableFrom(t) && !t.IsAbstract).ToArray();

        // Every field set to a value of its own (arrays of 14), so a field read out of order shows.
        static object Filled(Type type, ref int n)
        {
            // n grows with every value, so no two fields share a number.
            n++;
            if (type == typeof(bool)) return true;
            if (type == typeof(string)) return "s" + n;
            if (type.IsEnum) return Enum.ToObject(type, 1);
            // n % 200 + 1 keeps each number between 1 and 200, so a byte field can hold it.
            if (type.IsPrimitive) return Convert.ChangeType(n % 200 + 1, type);
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), 14);
                for (int i = 0; i < 14; i++) array.SetValue(Filled(type.GetElementType(), ref n), i);
                return array;
            }
            // Structs and classes are made with their default constructor, and every instance
            // field, private ones too, is filled in turn.
            object value = Activator.CreateInstance(type);
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(value, Filled(field.FieldType, ref n));
            return value;
        }

        /// <summary>
        /// Writes the message into a fresh writer and returns only its bytes.
        /// </summary>
        static byte[] Bytes(INetMessage message) { var writer = new NetworkWriter(); message.Serialize(writer); return writer.ToArray(); }

        [Fact]
        public void EveryMessageTypeSurvivesItsWireFormAndAClientTakesTheHostsState()
        {
            NewRun();
            // 14 message types are expected, so a new message type must be counted here.
            Assert.Equal(14, MessageTypes.Length);
            foreach (var type in MessageTypes)
            {
                int n = 0;
                var message = (INetMessage)Filled(type, ref n);
                var copy = (INetMessage)Activator.CreateInstance(type);
                // The copy is read from the original's bytes and written again. Matching bytes
                // show that every field is read in the order it was written.
                copy.Deserialize(new NetworkReader(Bytes(message)));
                Assert.Equal(Bytes(message), Bytes(copy));
                message.Send(NetworkDestination.Clients | NetworkDestination.Server); // registered; foreign data is handled without a fault
            }
            // No log line contains "failed" after the foreign messages are handled.
            Assert.False(Logged("failed"));
            NetworkServer.active = false; // the local peer plays a client
            try
            {
                // The local peer, acting as a client, applies the host's tuning: recharge
                // intervals 2, 3, 4 and 5.
                new BehemothSkillTuningMessage { Scope = Scope, Primary = 2, Secondary = 3, Utility = 4, Special = 5 }.Send(NetworkDestination.Clients);
                Assert.Equal(new[] { 2f, 3f, 4f, 5f }, BehemothContent.RuntimeSkills.Select(s => s.baseRechargeInterval));
            }
            finally { NetworkServer.active = true; Step(61); } // the host's tuning is sent again within a second
            // Once the host is back, it sends the tuning again, and the first skill returns to 0.7
            // s.
            Assert.Equal(.7f, BehemothContent.RuntimeSkills[0].baseRechargeInterval);
        }

        [Fact]
        public void MessagesFromAnotherScopeOrWithAnOldSequenceAreDropped()
        {
            var body = NewRun();
            // The same scope one stage later, which counts as another scope.
            var other = Scope; other.Stage++;
            NetworkServer.active = false;
            try
            {
                // Sends a budget with the given scope and sequence, then reads back the fortress
                // count the client now holds.
                Func<BehemothCastScope, uint, byte, int> budget = (scope, sequence, count) =>
                {
                    new BehemothFortressBudgetState { Scope = scope, Sequence = sequence, Fortresses = count, Hubs = count }.Send(NetworkDestination.Clients);
                    BehemothFortressBudgetState.Counts(out int fortresses, out _);
                    return fortresses;
                };
                // Another scope leaves 0. Sequence 9 sets 2. Sequence 8 is older and 9 is
                // repeated, so both leave 2.
                Assert.Equal(0, budget(other, 9, 1));
                Assert.Equal(2, budget(Scope, 9, 2));
                Assert.Equal(2, budget(Scope, 8, 3)); // older
                Assert.Equal(2, budget(Scope, 9, 3)); // repeated
                new BehemothSkillTuningMessage { Scope = other, Primary = 2, Secondary = 3, Utility = 4, Special = 5 }.Send(NetworkDestination.Clients);
                // Tuning from another scope is ignored, and the first skill keeps 0.7 s.
                Assert.Equal(.7f, BehemothContent.RuntimeSkills[0].baseRechargeInterval);
            }
            finally { NetworkServer.active = true; }
            // The first sequence is derived from the owner's net id, and each later warning uses a
            // higher one.
            uint owner = body.GetComponent<NetworkIdentity>().netId.Value, sequence = 0x7F000000u + owner * 4;
            Func<byte, uint, string, BehemothCoreMessage> warning = (tier, seq, scene) => new BehemothCoreMessage
                { Kind = BehemothCoreKind.Warning, Sequence = seq, Owner = owner, Warning = tier, Scene = scene, Position = body.corePosition, Scale = 1f };
            Func<int> smoke = () => All<BehemothCoreWarningFx>().Count(fx => !fx.Stopped);
            // A warning for another scene starts no smoke.
            warning(2, sequence, "elsewhere").Send(NetworkDestination.Clients);
            Assert.Equal(0, smoke());
            warning(2, sequence + 1, SceneManager.GetActiveScene().name).Send(NetworkDestination.Clients);
            Assert.Equal(1, smoke());
            // Tier 0 with a newer sequence stops the smoke. The replay of the older tier 2 warning
            // is dropped, so no smoke comes back.
            warning(0, sequence + 2, SceneManager.GetActiveScene().name).Send(NetworkDestination.Clients);
            warning(2, sequence + 1, SceneManager.GetActiveScene().name).Send(NetworkDestination.Clients);
            Assert.Equal(0, smoke());
        }

        [Fact]
        public void CuesPlayThroughTheEngineAudioFallback()
        {
            NewRun();
            // The setup log names the cue count and that output goes through a Unity AudioSource.
            Assert.Contains(SetupLog, l => l.Contains("Behemoth audio: 53 cues; output=Unity AudioSource"));
            var voice = BehemothAudio.Play("Teleport", Vector3.zero);
            Step();
            Assert.True(voice.Source.isPlaying && voice.Source.volume > 0f);
            // The clip is named "Behemoth_" followed by the cue.
            Assert.Equal("Behemoth_Teleport", voice.Source.clip.name);
        }

        [Fact]
        public void AtSixtyFourVoicesOnlyAPriorityCueEvictsAQuietVoice()
        {
            NewRun();
            // Eight looping engine voices, kept to check that engine voices survive the eviction.
            var mine = Enumerable.Range(0, 8).Select(_ => BehemothAudio.Play("EngineIdle", Vector3.zero, true)).ToList();
            try
            {
                BehemothAudioVoice voice;
                while ((voice = BehemothAudio.Play("Explosion1", Vector3.zero)) != null) mine.Add(voice);
                Assert.Equal(64, All<BehemothAudioVoice>().Length);
                while ((voice = BehemothAudio.Play("CoreDetonate", Vector3.zero)) != null) mine.Add(voice);
                var left = All<BehemothAudioVoice>();
                Assert.Equal(64, left.Length);
                // Only engine, hub hum and Core voices remain, and all eight engine voices are
                // still alive.
                Assert.All(left, v => Assert.True(v.Engine || v.Cue == "HubHum" || v.Cue.StartsWith("Core")));
                Assert.All(mine.Take(8), v => Assert.True(v));
            }
            finally { foreach (var v in mine) if (v) Object.DestroyImmediate(v.gameObject); }
        }

        [Fact]
        public void RadarShowsTankContactAndChestWithin250Metres()
        {
            var body = NewRun();
            // One monster at 60 m, inside the 250 m radar, and one at 400 m, outside it.
            GameHost.SpawnMonster(new Vector3(60, 0, 0));
            GameHost.SpawnMonster(new Vector3(400, 0, 0));
            var chest = new GameObject("GoldChest");
            chest.transform.position = new Vector3(0, 0, 100);
            chest.AddComponent<PurchaseInteraction>(); chest.AddComponent<ChestBehavior>();
            // Forty frames give the radar time to scan.
            Step(40);
            var panel = Assert.Single(All<BehemothRadarPanel>());
            Assert.Same(All<HUD>().Single().mainContainer.transform, panel.transform.parent);
            var markers = panel.GetComponentsInChildren<Image>().Where(i => i.name == "Radar contact").ToList();
            // Three markers: the tank icon, the chest and the 60 m contact. The 400 m monster has
            // none.
            Assert.Equal(new[] { "BehemothRadarIcon.png", "ChestMarker.png", "ContactDot.png" }, markers.Select(m => m.sprite.name).OrderBy(s => s));
            Assert.True(markers.Single(m => m.sprite.name == "BehemothRadarIcon.png").transform.GetChild(0).gameObject.activeSelf); // the turret
            Assert.Equal(Vector2.one * 12, markers.Single(m => m.sprite.name == "ChestMarker.png").rectTransform.sizeDelta); // legendary
            // 60/250 = 0.24 of the radius. The radius is taken as 0.47 of the panel's diameter,
            // giving x = 0.24 × diameter × 0.47.
            Assert.Equal(60f / 250f * BehemothFeatures.Data.radarDiameter * .47f, markers.Single(m => m.sprite.name == "ContactDot.png").rectTransform.anchoredPosition.x, 2);
        }

        [Fact]
        public void RadarHidesWithoutALivingTankOrWhenSwitchedOffAndDropsOpenedChests()
        {
            var body = NewRun();
            var chest = new GameObject("Chest1").AddComponent<ChestBehavior>();
            chest.gameObject.AddComponent<PurchaseInteraction>();
            Step(40);
            var panel = Assert.Single(All<BehemothRadarPanel>());
            Assert.Single(BehemothChestRadar.Contacts);
            // Thirty-one frames after the chest opens, it has left the contact list.
            chest.Open();
            Step(31);
            Assert.Empty(BehemothChestRadar.Contacts);
            // Switching the radar off hides the panel. The finally block switches it back on.
            BehemothConfig.RadarEnabled.Value = false;
            try { Step(31); Assert.False(panel.gameObject.activeSelf); }
            finally { BehemothConfig.RadarEnabled.Value = true; }
            Step(31);
            Assert.True(panel.gameObject.activeSelf);
            // With zero health the tank is not living, so the panel hides.
            body.healthComponent.health = 0f;
            Step(31);
            Assert.False(panel.gameObject.activeSelf);
        }

        [Fact]
        public void TheClientHealthMonitorShowsSmokeAndAlarmAtCriticalHealth()
        {
            var body = NewRun();
            NetworkServer.active = false; // no host warnings: only the local monitor reads the health
            try
            {
                // Five percent health is critical. Thirteen frames later there is one active smoke
                // and one alarm voice.
                body.healthComponent.health = body.healthComponent.fullHealth * .05f;
                Step(13);
                Assert.Single(All<BehemothCoreWarningFx>(), fx => !fx.Stopped);
                Assert.Equal(1, Playing("CoreAlarm"));
                // Back at full health, every smoke has stopped.
                body.healthComponent.health = body.healthComponent.fullHealth;
                Step(13);
                Assert.DoesNotContain(All<BehemothCoreWarningFx>(), fx => !fx.Stopped);
            }
            finally { NetworkServer.active = true; }
        }

        [Fact]
        public void CameraFollowsTheDistanceAndHeightSettingsAndAPilotCameraIsReset()
        {
            var body = NewRun();
            var camera = All<CameraRigController>().Single().sceneCam.transform;
            var pivot = body.GetComponent<CameraTargetParams>().cameraPivotTransform;
            float low = pivot.position.y;
            // At the default 45 m, the camera stands 45 m from the pivot.
            Assert.Equal(45f, Vector3.Distance(camera.position, pivot.position), 1);
            // The height goes from the default 20 to 50, so the pivot rises by 30 m, and the
            // distance of 100 becomes a local camera z of −100.
            BehemothConfig.CameraDistance.Value = 100f; BehemothConfig.CameraHeight.Value = 50f;
            try
            {
                Step();
                Assert.Equal(30f, pivot.position.y - low, 2);
                Assert.Equal(100f, Vector3.Distance(camera.position, pivot.position), 1);
                Assert.Equal(-100f, ((CharacterCameraParams)body.GetComponent<CameraTargetParams>().cameraParams).data.idealLocalCameraPos.z);
            }
            finally { BehemothConfig.CameraDistance.Value = 45f; BehemothConfig.CameraHeight.Value = 20f; }
            Step(15); // the piloting manager equips bodies four times a second
            Press(KeyCode.P, 10); // out of the tank as a citizen: that camera is put back behind the citizen
            // The log shows the camera was reset for the citizen body.
            Assert.True(Logged("Pilot camera exit: body=BEHEMOTH_CITIZEN_NAME"));
        }

        [Fact]
        public void VoidPursuitSendsOneHunterAtTheCapWithChatAndReward()
        {
            Load();
            // A 5 s delay and a cap of 1. The finally block restores 15 and 6.
            BehemothVoidSettings.VoidDelay.Value = 5f; BehemothVoidSettings.VoidCap.Value = 1;
            try
            {
                var body = NewRun();
                Step(320); // the opening patrol: the delay, and each card 5 s after it loads
                // The log line reports one living hunter, and the chat line is posted.
                Assert.True(Logged("Behemoth Void pursuit: Void Reaver spawned; owned alive=1; stage=golemplains"));
                Assert.Contains("<style=cIsVoid>The Void is hunting Behemoth.</style>", Chat.Log);
                var hunter = Assert.Single(CharacterBody.readOnlyInstancesList, b => b.teamComponent.teamIndex == TeamIndex.Void);
                // Only the horizontal gap is measured, which must be 75–150 m.
                var gap = hunter.footPosition - body.footPosition; gap.y = 0;
                Assert.InRange(gap.magnitude, 75f, 150f);
                // The reward is the difficulty-scaled cost of 25, the VoidGold default restored at
                // 857.
                Assert.Equal((uint)Run.instance.GetDifficultyScaledCost(25), hunter.GetComponent<DeathRewards>().goldReward);
                Step(300); // the cap holds the Jailer and the Devastator back
                // After 300 more frames there is still exactly one Void body.
                Assert.Single(CharacterBody.readOnlyInstancesList, b => b.teamComponent.teamIndex == TeamIndex.Void);
            }
            finally { BehemothVoidSettings.VoidDelay.Value = 15f; BehemothVoidSettings.VoidCap.Value = 6; }
        }

        [Fact]
        public void VoidClockOpensAfterTheDelayRollsEachIntervalAndSpacesSpawns()
        {
            // The clock is tested on its own, with no run.
            var clock = new BehemothVoidClock();
            clock.Reset(15f);
            Func<float> half = () => .5f, high = () => .9f;
            // At 14 s of the 15 s delay, nothing is spawned. The next second reaches 15 s and
            // gives index 0, opening wave 1.
            Assert.Equal(-1, clock.Tick(14f, true, 0b111, 0, 6, 60f, 75f, half));
            Assert.Equal(0, clock.Tick(1f, true, 0b111, 0, 6, 60f, 75f, half)); // the opening wave, one of each in turn
            Assert.Equal(1, clock.Wave);
            // One second later, with no Spawned call yet, the spacing holds index 1 back. After
            // Spawned(0), the next second gives index 1.
            Assert.Equal(-1, clock.Tick(1f, true, 0b111, 1, 6, 60f, 75f, half)); // 2 s apart
            clock.Spawned(0);
            Assert.Equal(1, clock.Tick(1f, true, 0b111, 1, 6, 60f, 75f, half)); clock.Spawned(1);
            // Six living out of a cap of 6 gives −1. With 2 living, index 2 follows.
            Assert.Equal(-1, clock.Tick(2f, true, 0b111, 6, 6, 60f, 75f, half)); // at the cap
            Assert.Equal(2, clock.Tick(.1f, true, 0b111, 2, 6, 60f, 75f, half)); clock.Spawned(2);
            // A roll of 0.9 after 60 s queues no wave, so Wave stays 1. The 0.5 roll with 0b011
            // then gives index 0 and wave 2.
            Assert.Equal(-1, clock.Tick(60f, true, 0b111, 0, 6, 60f, 75f, high)); // a missed roll queues nothing
            Assert.Equal(1, clock.Wave);
            Assert.Equal(0, clock.Tick(60f, true, 0b011, 0, 6, 60f, 75f, half));
            Assert.Equal(2, clock.Wave);
        }

        [Fact]
        public void VoidRewardGoesOnlyToHostilesWithoutOne()
        {
            var body = NewRun();
            var hostile = GameHost.SpawnMonster(new Vector3(30, 0, 0), TeamIndex.Void);
            var paid = GameHost.SpawnMonster(new Vector3(-30, 0, 0), TeamIndex.Void);
            (paid.GetComponent<DeathRewards>() ?? paid.gameObject.AddComponent<DeathRewards>()).goldReward = 7;
            foreach (var b in new[] { body, hostile, paid }) BehemothVoidPursuit.EnsureReward(b);
            // The Behemoth gets no reward, the paid hunter keeps 7, and the bare hunter gets the
            // scaled 25.
            Assert.Equal(0u, Gold(body));
            Assert.Equal(7u, Gold(paid));
            Assert.Equal((uint)Run.instance.GetDifficultyScaledCost(25), Gold(hostile));
            BehemothVoidSettings.VoidGold.Value = .4f;
            // A monster spawned without the Void team gets no reward here. The finally block puts
            // VoidGold back to 25.
            try { var other = GameHost.SpawnMonster(new Vector3(0, 0, 30)); BehemothVoidPursuit.EnsureReward(other); Assert.Equal(0u, Gold(other)); }
            finally { BehemothVoidSettings.VoidGold.Value = 25f; }
            Assert.False(BehemothVoidPursuit.CombatScene(null));
        }

        [Fact]
        public void AnEffectPlaysOnceThoughTheHostAlsoRelaysIt()
        {
            var body = NewRun();
            // The host plays the pulse and relays it, yet only one wave exists.
            BehemothFxMessage.Broadcast(BehemothFxKind.SupportPulse, body, body.corePosition, body.corePosition, 0f, 30f);
            Step();
            Assert.Single(All<BehemothSupportWave>());
        }

        [Fact]
        public void EffectsAreRoutedToTheirVisualByKind()
        {
            var body = NewRun();
            Action<BehemothFxKind, byte> send = (kind, emitter) =>
                BehemothFxMessage.Broadcast(kind, body, body.corePosition, body.corePosition + Vector3.forward * 20, 1f, 10f, 0, 0, emitter);
            send(BehemothFxKind.ArmorBlock, 0); Assert.Single(All<BehemothArmorImpact>());
            // Hub lightning also plays the AntiAirDry cue.
            send(BehemothFxKind.HubLightning, 0); Assert.Single(All<BehemothHubArc>()); Assert.Equal(1, Playing("AntiAirDry"));
            // Teleport makes two lightning effects, and Megaron discharge later adds a third.
            send(BehemothFxKind.Teleport, 0); Assert.Equal(2, All<BehemothLightningTeleportFx>().Length); Assert.Equal(1, Playing("Teleport"));
            send(BehemothFxKind.HubCharge, 0); Assert.True(body.GetComponent<BehemothHubChargeFx>());
            send(BehemothFxKind.AllyDeploy, (byte)BehemothAllyKind.Turret); Assert.Equal(1, Playing("DeployTurret"));
            send(BehemothFxKind.AllyMegaronDischarge, 0); Assert.Equal(3, All<BehemothLightningTeleportFx>().Length);
            send(BehemothFxKind.TitanRoar, 0); Assert.Equal(1, Playing("TitanRoar"));
            // The transform count before the two sends that must create nothing: StormCharge has
            // no handler, and the stray message has another scope.
            int objects = All<Transform>().Length;
            send(BehemothFxKind.StormCharge, 0); // no handler
            var stray = new BehemothFxMessage { Kind = BehemothFxKind.ArmorBlock, Id = 1, Scope = Scope };
            stray.Scope.Stage++;
            stray.OnReceived(); // another scope
            Assert.Equal(objects, All<Transform>().Length);
        }

        [Fact]
        public void ARunChangeClearsTransientEffectsAndTheirDuplicateKeys()
        {
            var body = NewRun();
            // The id Broadcast returns is sent again as a duplicate, and still only one wave
            // exists.
            uint id = BehemothFxMessage.Broadcast(BehemothFxKind.SupportPulse, body, body.corePosition, body.corePosition, 0f, 30f);
            var again = new BehemothFxMessage { Kind = BehemothFxKind.SupportPulse, Id = id, Owner = body.GetComponent<NetworkIdentity>().netId.Value, Size = 30f, Scope = Scope };
            again.OnReceived();
            Assert.Single(All<BehemothSupportWave>());
            // Destroying the run clears the waves and the stored ids.
            Object.Destroy(Run.instance.gameObject);
            Step(2);
            Assert.Empty(All<BehemothSupportWave>());
            // Given the scope current after the change, the same id is accepted again.
            again.Scope = Scope;
            again.OnReceived();
            Assert.Single(All<BehemothSupportWave>());
        }
    }
}
