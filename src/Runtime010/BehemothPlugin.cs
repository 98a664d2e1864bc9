/*
 * BepInEx plugin entry point. Awake loads settings and plans from the RuntimeAssets folder next to
 * the plugin file, registers network message types, adds manager components to the plugin's
 * GameObject and registers content. Start sets up Mega Bomb effects, and OnDestroy shuts down the
 * static asset, effect and audio systems. All of Awake runs in one try block, so the first failing
 * step skips every later step and is only logged.
 */
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Hologram;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using RoR2.Projectile;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.AddressableAssets;
using UnityEngine.AI;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;
using UnityEngine.ResourceManagement.ExtensionMethods;
using UnityEngine.ResourceManagement.Exceptions;
using UnityEngine.ResourceManagement.ResourceLocations;
using System.IO.Compression;

namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// Three R2API modules are hard dependencies, and two more plugins are listed with versions.
    /// The network attribute requires every player to run this exact mod version.
    /// </summary>
    [BepInPlugin(Guid, "Shield Generator Behemoth", Version)]
    [BepInDependency(R2API.PrefabAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.Networking.NetworkingAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.RecalculateStatsAPI.PluginGUID, "1.7.0")]
    [BepInDependency("com.rune580.riskofoptions", "2.8.6")]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class BehemothPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.cysalia.normerix.shieldbehemoth";
        public const string Version = "0.6.5";
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            // Every loader below receives this folder.
            string root = Path.Combine(Path.GetDirectoryName(Info.Location), "RuntimeAssets");
            try
            {
                BehemothVoidSettings.Initialize(Config);
                BehemothFeatures.Load(root);
                BehemothConfig.Initialize(Config, root);
                BehemothCorePlan.Load(root);
                BehemothFxPlan.Load(root);
                BehemothAssets.Root = root;
                // A Null graphics device means no rendering, as on a headless server; the options
                // menu and the client HUD and camera components below are skipped then.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) BehemothOptions.Register();
                // Every message type used by the managers is registered here in Awake, before
                // those managers are added.
                NetworkingAPI.RegisterMessageType<BehemothDeploymentStatus>();
                NetworkingAPI.RegisterMessageType<BehemothFxMessage>();
                NetworkingAPI.RegisterMessageType<BehemothSkillRequest>(); NetworkingAPI.RegisterMessageType<BehemothSkillGrant>(); NetworkingAPI.RegisterMessageType<BehemothSkillReply>(); NetworkingAPI.RegisterMessageType<BehemothSkillTuningMessage>();
                gameObject.AddComponent<BehemothSkillTuningDriver>();
                NetworkingAPI.RegisterMessageType<BehemothCoreMessage>();
                NetworkingAPI.RegisterMessageType<BehemothPassengerMessage>();
                gameObject.AddComponent<BehemothSessionCleanup>();
                gameObject.AddComponent<BehemothCoreManager>();
                NetworkingAPI.RegisterMessageType<BehemothFortressState>();
                NetworkingAPI.RegisterMessageType<BehemothFortressBudgetState>();
                gameObject.AddComponent<BehemothFortressManager>();
                BehemothSupport.Initialize();
                BehemothAllyUnit.Initialize();
                BehemothDeploymentOwners.Initialize();
                gameObject.AddComponent<BehemothDeploymentManager>();
                gameObject.AddComponent<BehemothVoidPursuit>();
                BehemothAudio.Initialize(root);
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    gameObject.AddComponent<BehemothRadarManager>();
                    gameObject.AddComponent<BehemothBoardingHint>();
                    gameObject.AddComponent<BehemothHealthClientMonitor>();
                    gameObject.AddComponent<BehemothCameraPositioner>();
                }
                NetworkingAPI.RegisterMessageType<BehemothPilotRequest>();
                NetworkingAPI.RegisterMessageType<BehemothPilotGrant>();
                NetworkingAPI.RegisterMessageType<BehemothPilotState>();
                gameObject.AddComponent<BehemothPilotingManager>();
                // Content is registered last, after all managers and message types are in place.
                new BehemothContent().Register();
                Logger.LogInfo("Shield Generator Behemoth 0.6.5 LOCAL TEST: tank steering, slope tilt, speed-matched titan walk; two guaranteed initial titans per pod, exact-particle Mega Bomb CPU optimization and layered nuke explosion audio. Nine-second death, waist bolts and 2000% wall damage retained. Native game/FPS validation remains required.");
            }
            catch (Exception exception) { Logger.LogError("Behemoth setup failed: " + exception); }
        }

        void Start()
        {
            // Effects are initialized in Start from the plugin directory itself rather than from
            // the RuntimeAssets root.
            BehemothMegaBombFx.Initialize(Path.GetDirectoryName(Info.Location));
        }

        void OnDestroy()
        {
            // Shutdown runs deployment and ally systems first, then effects, then audio, with
            // general assets last.
            BehemothDeploymentOwners.Shutdown();
            BehemothAllyUnit.Shutdown();
            BehemothAllyFx.Clear();
            BehemothAllyAssets.Shutdown();
            BehemothFortressAssets.Shutdown();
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
