/*
 * Boots the plugin, starts a run and checks the whole setup path. The setup log must report
 * success, the Behemoth network message types must already be registered, the plugin object must
 * carry its manager components, and the spawned player body must be the Behemoth survivor.
 */
using System.Linq;
using NormeRix.Behemoth.Runtime010;
using R2API.Networking;
using RoR2;
using Xunit;

namespace NormeRix.Behemoth.Tests
{
    public class StartTests
    {
        [Fact]
        public void SetupCompletesAndTheRunStartsWithTheSurvivor()
        {
            // NewRun returns the player's body from a fresh run. The setup log must then hold the
            // content-built line and no failure line.
            var body = PluginHost.NewRun();
            Assert.DoesNotContain(PluginHost.SetupLog, l => l.Contains("Behemoth setup failed"));
            Assert.Contains(PluginHost.SetupLog, l => l.Contains("Behemoth 0.6.5 survivor content built"));
            // Registering again answers false: each message type is already known to the networking API.
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothDeploymentStatus>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothFxMessage>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothSkillRequest>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothSkillGrant>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothSkillReply>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothSkillTuningMessage>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothCoreMessage>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothPassengerMessage>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothFortressState>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothFortressBudgetState>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothPilotRequest>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothPilotGrant>());
            Assert.False(NetworkingAPI.RegisterMessageType<BehemothPilotState>());
            // Each manager must sit on the plugin's own GameObject. Unity objects convert to bool,
            // so any missing component fails the whole chain.
            var plugin = PluginHost.Plugin.gameObject;
            Assert.True(plugin.GetComponent<BehemothSkillTuningDriver>() && plugin.GetComponent<BehemothSessionCleanup>() &&
                plugin.GetComponent<BehemothCoreManager>() && plugin.GetComponent<BehemothFortressManager>() &&
                plugin.GetComponent<BehemothDeploymentManager>() && plugin.GetComponent<BehemothVoidPursuit>() &&
                plugin.GetComponent<BehemothPilotingManager>() && plugin.GetComponent<BehemothRadarManager>());
            // The prefab must be findable in the body catalog by name, and the live instance must
            // be player-controlled and alive.
            Assert.True(BodyCatalog.FindBodyPrefab("BehemothBody"));
            Assert.True(body && body.isPlayerControlled && body.healthComponent.alive);
            // Unity appends "(Clone)" to instantiated objects, so it is stripped before comparing
            // with the prefab name.
            Assert.Equal("BehemothBody", body.name.Replace("(Clone)", ""));
        }
    }
}
