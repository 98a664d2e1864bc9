/*
 * Sets up the plugin. Awake reads config and data from a RuntimeAssets folder beside the plugin
 * file, registers every network message type, adds the manager components to the plugin's own
 * object, and registers content last. Presentation pieces such as the options menu, radar and
 * camera are skipped when the graphics device is Null. One try block wraps setup, so an exception
 * stops every later step and is only logged. Start sets up the bomb effects, and OnDestroy shuts
 * the subsystems down.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using R2API.Networking;
using R2API.Utils;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// Network compatibility requires every player to run the same version of this mod.
    /// </summary>
    [BepInPlugin(BehemothPlugin.Guid, "Shield Generator Behemoth", BehemothPlugin.Version)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", "1.7.0")]
    [BepInDependency("com.rune580.riskofoptions", "2.8.6")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class BehemothPlugin : BaseUnityPlugin {
        public const string Guid = "com.cysalia.normerix.shieldbehemoth";
        public const string Version = "0.3.5";
        internal static ManualLogSource Log;
        private void Awake() {
            Log = Logger;
            // Every loader below receives this folder, not the plugin folder itself.
            var root = Path.Combine(Path.GetDirectoryName(Info.Location), "RuntimeAssets");
            try {
                BehemothVoidSettings.Initialize(Config);
                BehemothFeatures.Load(root);
                BehemothConfig.Initialize(Config, root);
                BehemothCorePlan.Load(root);
                BehemothFxPlan.Load(root);
                BehemothAssets.Root = root;
                // The options menu is registered only when a graphics device exists.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    BehemothOptions.Register();
                NetworkingAPI.RegisterMessageType<BehemothDeploymentStatus>();
                NetworkingAPI.RegisterMessageType<BehemothFxMessage>();
                NetworkingAPI.RegisterMessageType<BehemothSkillRequest>();
                NetworkingAPI.RegisterMessageType<BehemothSkillGrant>();
                NetworkingAPI.RegisterMessageType<BehemothSkillReply>();
                NetworkingAPI.RegisterMessageType<BehemothSkillTuningMessage>();
                // The tuning driver is added right after its own message type is registered.
                gameObject.AddComponent<BehemothSkillTuningDriver>();
                NetworkingAPI.RegisterMessageType<BehemothCoreMessage>();
                NetworkingAPI.RegisterMessageType<BehemothPassengerMessage>();
                gameObject.AddComponent<BehemothSessionCleanup>();
                gameObject.AddComponent<BehemothCoreManager>();
                BehemothSupport.Initialize();
                BehemothAllyUnit.Initialize();
                BehemothDeploymentOwners.Initialize();
                gameObject.AddComponent<BehemothDeploymentManager>();
                gameObject.AddComponent<BehemothVoidPursuit>();
                BehemothAudio.Initialize(root);
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
                    gameObject.AddComponent<BehemothRadarManager>();
                    gameObject.AddComponent<BehemothBoardingHint>();
                    gameObject.AddComponent<BehemothHealthClientMonitor>();
                    gameObject.AddComponent<BehemothCameraPositioner>();
                }
                // Content is registered after all managers and message types are in place.
                new BehemothContent().Register();
                Logger.LogInfo("Shield Generator Behemoth 0.3.5: clean allied models and tank audio; ground scouts/guards; optional Megaron G/J reinforcements. Native game validation remains required.");
            } catch (System.Exception exception) {
                Logger.LogError("Behemoth setup failed: " + exception);
            }
        }
        private void Start() {
            // Runs outside the try block and receives the plugin folder rather than RuntimeAssets.
            BehemothMegaBombFx.Initialize(Path.GetDirectoryName(Info.Location));
        }
        private void OnDestroy() {
            BehemothDeploymentOwners.Shutdown();
            BehemothAllyUnit.Shutdown();
            BehemothAllyFx.Clear();
            BehemothAllyAssets.Shutdown();
            BehemothSupport.Shutdown();
            BehemothMegaBombFx.Shutdown();
            BehemothCoreFx.Shutdown();
            BehemothBombModel.Shutdown();
            BehemothFx.Shutdown();
            BehemothAudio.Shutdown();
            BehemothAssets.Shutdown();
        }
    }
}
