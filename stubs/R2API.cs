// Stand-in for the R2API mod libraries: networking messages on a loopback bus (one host: server and local client),
// prefab cloning, the language token table, the stat hook and the network compatibility attribute.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        public const string PluginGUID = "com.bepis.r2api.networking";
        static readonly HashSet<Type> registered = new HashSet<Type>();
        static readonly ManualLogSource log = new ManualLogSource("R2API.Networking");

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => registered.Add(typeof(TMessage));

        // Writes the message, then each named peer reads a fresh copy back and handles it.
        internal static void Deliver(INetMessage message, int peers)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            Type type = message.GetType();
            if (!registered.Contains(type)) throw new InvalidOperationException("Message type " + type.FullName + " is not registered with NetworkingAPI.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            for (int i = 0; i < peers; i++)
            {
                // A receiver's failure stays on the receiving side, as across a wire: it is logged, not thrown to the sender.
                try
                {
                    var copy = (INetMessage)Activator.CreateInstance(type);
                    copy.Deserialize(new NetworkReader(bytes));
                    copy.OnReceived();
                }
                catch (Exception e) { log.LogError("Handling " + type.Name + " failed: " + e); }
            }
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        // Clients is the host's local client, Server the host itself: one handling per named peer.
        public static void Send(this INetMessage message, NetworkDestination destination) =>
            NetworkingAPI.Deliver(message, ((destination & NetworkDestination.Clients) != 0 ? 1 : 0) + ((destination & NetworkDestination.Server) != 0 ? 1 : 0));

        public static void Send(this INetMessage message, NetworkConnection target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            NetworkingAPI.Deliver(message, 1);
        }
    }
}

namespace R2API
{
    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        static GameObject holder;

        // The clone lives under an inactive holder kept across scenes, so it stays a dormant template (no Awake/Start)
        // while its own activeSelf is kept for the copies spawned from it.
        public static GameObject InstantiateClone(GameObject original, string nameToSet, bool registerNetwork = true)
        {
            if (!holder) { holder = new GameObject("PrefabAPI clones"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            GameObject clone = UnityEngine.Object.Instantiate(original, holder.transform);
            clone.name = nameToSet;
            // registerNetwork: on a single host every client already holds the prefab, so there is nothing to register.
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) { tokens[key] = value; }
        public static string Get(string token) => token != null && tokens.TryGetValue(token, out var text) ? text : null;
    }

    public static class RecalculateStatsAPI
    {
        public const string PluginGUID = "com.bepis.r2api.recalculatestats";
        static readonly ManualLogSource log = new ManualLogSource("R2API.RecalculateStats");

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        // Called by CharacterBody.RecalculateStats before it applies the args; one failing handler does not stop the rest.
        public static void Raise(CharacterBody body, StatHookEventArgs args)
        {
            if (GetStatCoefficients == null) return;
            foreach (StatHookEventHandler handler in GetStatCoefficients.GetInvocationList())
                try { handler(body, args); } catch (Exception e) { log.LogError("GetStatCoefficients handler failed: " + e); }
        }

        public class StatHookEventArgs
        {
            public float baseHealthAdd, baseShieldAdd, baseRegenAdd, baseDamageAdd, armorAdd, critAdd;
            public float regenMultAdd, attackSpeedMultAdd, moveSpeedMultAdd;
            public float healthTotalMult = 1f, shieldTotalMult = 1f, damageTotalMult = 1f, attackSpeedTotalMult = 1f, moveSpeedTotalMult = 1f, critDamageTotalMult = 1f;
            public SkillSlotModifiers allSkills = new SkillSlotModifiers();
        }

        public class SkillSlotModifiers
        {
            public float cooldownMultiplier = 1f;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}
