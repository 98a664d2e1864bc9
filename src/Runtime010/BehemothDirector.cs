/*
 * Runs a host-only spawner that, on combat stages, sends Void Reaver, Jailer and Devastator
 * masters after living player bodies that carry a BehemothBodyDriver. FixedUpdate drives Step.
 * Step resets per-stage state whenever the run, stage or scene changes, and rescans targets and
 * owned spawns once a second. It also loads spawn cards and the DLC1 expansion through
 * Addressables, then lets BehemothVoidClock pick a species to spawn near a round-robin target.
 * BehemothVoidDamage classifies attackers as Void by damage flag, team or object name, and
 * EnsureReward uses it to give hostile Void bodies a difficulty-scaled gold reward when they have
 * none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothVoidDamage
    {
        /// <summary>
        /// Checks in order: a VoidDeath flag on the damage type read through BehemothApi.Get, then
        /// the attacker's team name, then substrings of the attacker object's name matched
        /// case-insensitively. A null info or a missing attacker body yields false unless the flag
        /// matched.
        /// </summary>
        internal static bool IsVoid(DamageInfo info)
        {
            if (info == null) return false;
            if (VoidFlag(BehemothApi.Get(info, "damageType"))) return true;
            CharacterBody attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            if (!attacker) return false;
            // Compares the enum member's name rather than its value, so this only matches when the
            // team enum has a member named Void.
            if (attacker.teamComponent && attacker.teamComponent.teamIndex.ToString() == "Void")
                return true;
            // A null name becomes empty so every IndexOf check below fails.
            string name = attacker.gameObject.name ?? "";
            return name.IndexOf("VoidReaver", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Nullifier", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("VoidJailer", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("VoidMegaCrab", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("VoidBarnacle", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("VoidInfestor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accepts either an enum carrying flags or a wrapper object with its own damageType
        /// member, which it unwraps recursively.
        /// </summary>
        private static bool VoidFlag(object value)
        {
            if (value == null) return false;
            Enum enumerated = value as Enum;
            if (enumerated != null)
            {
                try
                {
                    // Enums without a VoidDeath member report false here instead of reaching
                    // Enum.Parse.
                    if (!Enum.IsDefined(enumerated.GetType(), "VoidDeath")) return false;
                    Enum flag = (Enum)Enum.Parse(enumerated.GetType(), "VoidDeath");
                    return enumerated.HasFlag(flag);
                }
                catch (ArgumentException) { return false; }
            }
            object nested = BehemothApi.Get(value, "damageType");
            // Stops when Get hands back the same object, so a value that returns itself cannot
            // recurse forever.
            return !ReferenceEquals(nested, value) && nested != null && VoidFlag(nested);
        }
    }

    /// <summary>
    /// Species share one index across the arrays below: 0 Reaver, 1 Jailer, 2 Devastator. Bit i of
    /// every mask stands for species i.
    /// </summary>
    public sealed class BehemothVoidPursuit : MonoBehaviour
    {
        private static readonly string[] Paths =
        {
            "RoR2/Base/Nullifier/cscNullifier.asset",
            "RoR2/DLC1/VoidJailer/cscVoidJailer.asset",
            "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset"
        };
        private static readonly string[] Masters = { "NullifierMaster", "VoidJailerMaster", "VoidMegaCrabMaster" };
        private static readonly string[] Names = { "Void Reaver", "Void Jailer", "Void Devastator" };

        /// <summary>
        /// Handles are held for the component's lifetime and released in OnDestroy; loading marks
        /// which loads were started.
        /// </summary>
        private readonly AsyncOperationHandle<CharacterSpawnCard>[] handles = new AsyncOperationHandle<CharacterSpawnCard>[3];
        private readonly bool[] loading = new bool[3];
        private readonly List<CharacterMaster> own = new List<CharacterMaster>();
        /// <summary>
        /// Spawn time per owned master, so a dead master can be dropped once ten seconds have
        /// passed since its spawn.
        /// </summary>
        private readonly Dictionary<CharacterMaster, float> born = new Dictionary<CharacterMaster, float>();
        /// <summary>
        /// Keys already logged this stage; Warn prints each key at most once until the stage
        /// changes.
        /// </summary>
        private readonly HashSet<string> warned = new HashSet<string>();
        private readonly List<CharacterBody> targets = new List<CharacterBody>();
        private readonly BehemothVoidClock clock = new BehemothVoidClock();
        /// <summary>
        /// Earliest time each species may spawn, set five seconds after it first becomes available
        /// so its preload request goes out first.
        /// </summary>
        private readonly float[] readyAt = new float[3];
        /// <summary>
        /// Last clock wave announced in chat; -1 means none yet this stage.
        /// </summary>
        private int announced = -1;

        private AsyncOperationHandle<ExpansionDef> expansion;
        private bool expansionLoading;
        private Run run;
        private Stage stage;
        private int scene;
        private int roundRobin;
        /// <summary>
        /// Species disabled for the rest of the stage after a spawn produced no CharacterMaster.
        /// </summary>
        private int suppressed;
        /// <summary>
        /// Species already sent to Preload this stage.
        /// </summary>
        private int preloadMask;
        private float scanAt;
        private float preloadAt;
        private float backoff;
        private float rewardAt;
        private Xoroshiro128Plus rng;

        private void FixedUpdate()
        {
            // After an exception Step is skipped for ten seconds, and Warn's key keeps the log to
            // one line per stage.
            if (Time.time < backoff) return;
            try { Step(Time.fixedDeltaTime); }
            catch (Exception error)
            {
                Warn("tick", error.Message);
                backoff = Time.time + 10f;
            }
        }

        internal void Step(float dt)
        {
            // Only the host runs the director; outside a live run the owned lists are dropped so
            // nothing refers to a destroyed scene.
            if (!NetworkServer.active || !Run.instance || !Stage.instance || !SceneInfo.instance)
            {
                ResetOutsideRun();
                return;
            }
            int handle = SceneManager.GetActiveScene().handle;
            // Any change of run, stage or active scene starts fresh: lists, masks and timers reset
            // and the clock restarts with the configured opening delay.
            if (run != Run.instance || stage != Stage.instance || scene != handle)
            {
                run = Run.instance;
                stage = Stage.instance;
                scene = handle;
                own.Clear();
                born.Clear();
                targets.Clear();
                warned.Clear();
                roundRobin = 0;
                announced = -1;
                suppressed = 0;
                preloadMask = 0;
                Array.Clear(readyAt, 0, readyAt.Length);
                clock.Reset(BehemothVoidSettings.VoidDelay.Value);
                scanAt = preloadAt = rewardAt = 0f;
                // The seed mixes run seed, stage count and scene handle, giving each stage its own
                // deterministic sequence; the + 1 keeps the multiplied term nonzero on the first
                // stage.
                rng = new Xoroshiro128Plus(run.seed ^ ((ulong)run.stageClearCount + 1ul) * 11400714819323198485ul ^ (uint)scene);
            }
            // Disabled settings, completed stages, non-combat scenes and scenes without ground
            // nodes stop here, after the reset above has already run.
            if (!BehemothVoidSettings.VoidEnabled.Value || stage.completed
                || !CombatScene(SceneInfo.instance.sceneDef) || SceneInfo.instance.groundNodes == null)
                return;

            if (Time.time >= scanAt)
            {
                // Target and ownership scans run at most once a second.
                scanAt = Time.time + 1f;
                targets.Clear();
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                    if (body && body.isPlayerControlled && body.healthComponent && body.healthComponent.alive
                        && body.GetComponent<BehemothBodyDriver>())
                        targets.Add(body);
                for (int index = own.Count - 1; index >= 0; index--)
                {
                    CharacterMaster master = own[index];
                    CharacterBody body = master ? master.GetBody() : null;
                    float time;
                    // A master is dropped when it is destroyed. It is also dropped when it is dead
                    // with no lives left and either still has a body or was spawned more than ten
                    // seconds ago.
                    if (!master || master.IsDeadAndOutOfLivesServer()
                        && (body || born.TryGetValue(master, out time) && Time.time - time > 10f))
                    {
                        own.RemoveAt(index);
                        born.Remove(master);
                    }
                }
            }
            // Cached targets can die between scans, so they are filtered every tick.
            targets.RemoveAll(body => !body || !body.healthComponent || !body.healthComponent.alive);
            if (targets.Count == 0 || !DirectorCore.instance) return;

            // Once a second, living bodies that pass BehemothSupport.Hostile against the first
            // target and that IsVoid classifies by attacker get a kill reward. This includes Void
            // enemies this component did not spawn.
            if (Time.time >= rewardAt)
            {
                rewardAt = Time.time + 1f;
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                    if (body && body.healthComponent && body.healthComponent.alive && BehemothSupport.Hostile(targets[0], body)
                        && BehemothVoidDamage.IsVoid(new DamageInfo { attacker = body.gameObject }))
                        EnsureReward(body);
            }

            int available = Available();
            int fresh = available & ~preloadMask;
            // A preload is sent when a species first becomes available and again for the whole set
            // every twenty seconds. For example, with only the Reaver loaded, available and fresh
            // are both 1, readyAt[0] becomes now plus 5, and preloadMask becomes 1.
            if (available != 0 && (fresh != 0 || Time.time >= preloadAt))
            {
                for (int index = 0; index < 3; index++)
                    if ((fresh & 1 << index) != 0) readyAt[index] = Time.time + 5f;
                preloadMask |= available;
                preloadAt = Time.time + 20f;
                Preload(available);
            }
            // Species still inside their five-second window are masked out; with available 7 and
            // readyAt[2] still ahead, ready is 3.
            int ready = available;
            for (int index = 0; index < 3; index++)
                if (Time.time < readyAt[index]) ready &= ~(1 << index);

            // BehemothVoidClock decides whether and which species to spawn from the ready mask,
            // the owned count and the settings; a negative result means no spawn this tick.
            int species = clock.Tick(dt, true, ready, own.Count, BehemothVoidSettings.VoidCap.Value,
                BehemothVoidSettings.VoidInterval.Value, BehemothVoidSettings.VoidChance.Value,
                () => rng.nextNormalizedFloat);
            if (species < 0) return;

            // Targets take turns: roundRobin keeps counting, and the modulo wraps it over however
            // many targets exist now.
            CharacterBody target = targets[roundRobin++ % targets.Count];
            DirectorPlacementRule rule = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                position = target.footPosition,
                minDistance = 75f,
                maxDistance = 150f,
                preventOverhead = true
            };
            // Approximate placement searches 75 to 150 units from the target's feet, and the
            // native team member limit still applies.
            GameObject spawned = DirectorCore.instance.TrySpawnObject(
                new DirectorSpawnRequest(handles[species].Result, rule, rng)
                {
                    teamIndexOverride = TeamIndex.Void,
                    ignoreTeamMemberLimit = false
                });
            if (!spawned)
            {
                // The retry ring starts at half the Behemoth's footprint diagonal plus eight, with
                // a minimum of 30. For example, Width 40 and Length 30 give a diagonal of 50, so
                // the ring runs from 33 to 93.
                float distance = Mathf.Max(30f, Mathf.Sqrt(BehemothConfig.Width * BehemothConfig.Width
                    + BehemothConfig.Length * BehemothConfig.Length) * 0.5f + 8f);
                rule.minDistance = distance;
                rule.maxDistance = distance + 60f;
                spawned = DirectorCore.instance.TrySpawnObject(
                    new DirectorSpawnRequest(handles[species].Result, rule, rng)
                    {
                        teamIndexOverride = TeamIndex.Void,
                        ignoreTeamMemberLimit = false
                    });
            }
            if (!spawned) return;

            CharacterMaster spawnedMaster = spawned.GetComponent<CharacterMaster>();
            // Without a master the spawn cannot be tracked, so the species is suppressed for this
            // stage. The clock still records the spawn and moves on.
            if (!spawnedMaster)
            {
                suppressed |= 1 << species;
                clock.Spawned(species);
                Warn("master" + species, "Spawn returned no CharacterMaster; that species is disabled for this stage.");
                return;
            }
            own.Add(spawnedMaster);
            born[spawnedMaster] = Time.time;
            clock.Spawned(species);
            // The reward is filled in at once rather than waiting for the next once-a-second pass.
            EnsureReward(spawnedMaster.GetBody());
            BehemothPlugin.Log.LogInfo("Behemoth Void pursuit: " + Names[species] + " spawned; owned alive="
                + own.Count + "; stage=" + SceneInfo.instance.sceneDef.cachedName);
            // Chat announces only the first spawn of each clock wave.
            if (announced != clock.Wave)
            {
                announced = clock.Wave;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<style=cIsVoid>The Void is hunting Behemoth.</style>"
                });
            }
        }

        /// <summary>
        /// Adds or fills in DeathRewards on a living body that is not on the Player, None or
        /// Neutral team and currently pays no gold, using VoidGold scaled by run difficulty. An
        /// existing nonzero reward, or a setting that rounds to zero or less, leaves the body
        /// unchanged.
        /// </summary>
        internal static void EnsureReward(CharacterBody body)
        {
            if (!NetworkServer.active || !Run.instance || !body || !body.healthComponent || !body.healthComponent.alive)
                return;
            if (body.teamComponent && (body.teamComponent.teamIndex == TeamIndex.Player
                || body.teamComponent.teamIndex == TeamIndex.None || body.teamComponent.teamIndex == TeamIndex.Neutral))
                return;
            DeathRewards rewards = body.GetComponent<DeathRewards>();
            if (rewards && rewards.goldReward > 0u) return;
            int gold = Mathf.RoundToInt(BehemothVoidSettings.VoidGold.Value);
            if (gold <= 0) return;
            if (!rewards) rewards = body.gameObject.AddComponent<DeathRewards>();
            // Pays at least one gold even if difficulty scaling rounds down.
            rewards.goldReward = (uint)Mathf.Max(1, Run.instance.GetDifficultyScaledCost(gold));
        }

        /// <summary>
        /// Ordinary stages count as combat scenes, plus a fixed list of special scene names.
        /// </summary>
        internal static bool CombatScene(SceneDef def)
        {
            if (!def || def.isOfflineScene) return false;
            if (def.sceneType == SceneType.Stage) return true;
            string name = def.cachedName;
            return name == "arena" || name == "goldshores" || name == "artifactworld"
                || name == "voidstage" || name == "voidraid";
        }

        /// <summary>
        /// Starts Addressables loads on the first call, then returns a bit mask of species whose
        /// spawn cards have loaded successfully. Species 1 and 2 also need the DLC1 expansion
        /// loaded and enabled for this run, and suppressed species are removed.
        /// </summary>
        private int Available()
        {
            if (!expansionLoading)
            {
                // The flag is set before the call, so a load that throws is not retried every
                // tick.
                expansionLoading = true;
                try { expansion = Addressables.LoadAssetAsync<ExpansionDef>("RoR2/DLC1/Common/DLC1.asset"); }
                catch (Exception error) { Warn("expansion", error.Message); }
            }
            bool dlc = expansion.IsValid() && expansion.IsDone && expansion.Status == AsyncOperationStatus.Succeeded
                && expansion.Result && run.IsExpansionEnabled(expansion.Result);
            int mask = 0;
            for (int index = 0; index < 3; index++)
            {
                if (index > 0 && !dlc) continue;
                if (!loading[index])
                {
                    loading[index] = true;
                    try { handles[index] = Addressables.LoadAssetAsync<CharacterSpawnCard>(Paths[index]); }
                    catch (Exception error) { Warn("asset" + index, error.Message); }
                }
                // A failed or empty load warns once per stage and leaves that species out of the
                // mask.
                if (handles[index].IsValid() && handles[index].IsDone)
                {
                    if (handles[index].Status == AsyncOperationStatus.Succeeded && handles[index].Result)
                        mask |= 1 << index;
                    else
                        Warn("asset" + index, Names[index] + " spawn card unavailable; other patrols remain active.");
                }
            }
            return mask & ~suppressed;
        }

        /// <summary>
        /// Looks up the game's network preload manager by reflection and, if it has a one-argument
        /// SendMasterPreloadRequest, passes it the master indices of the masked species.
        /// </summary>
        private void Preload(int mask)
        {
            Type manager = typeof(Run).Assembly.GetType("RoR2.NetworkPreloadManager")
                ?? typeof(Run).Assembly.GetType("RoR2.Networking.NetworkPreloadManager");
            if (manager == null) return;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            foreach (MethodInfo method in manager.GetMethods(all))
            {
                if (method.Name != "SendMasterPreloadRequest" || method.GetParameters().Length != 1) continue;
                try
                {
                    // The parameter type is instantiated directly so the list matches whatever
                    // type the method declares; a parameter that is not an IList ends the search.
                    IList list = Activator.CreateInstance(method.GetParameters()[0].ParameterType) as IList;
                    if (list == null) break;
                    for (int index = 0; index < 3; index++)
                        if ((mask & 1 << index) != 0)
                            list.Add(MasterCatalog.FindMasterIndex(Masters[index]));
                    object instance = null;
                    // Searches for a static instance field or property up the base type chain; a
                    // static method needs no instance.
                    for (Type type = manager; type != null && instance == null; type = type.BaseType)
                    {
                        FieldInfo field = type.GetField("instance", all | BindingFlags.DeclaredOnly);
                        if (field != null && field.IsStatic) instance = field.GetValue(null);
                        PropertyInfo property = type.GetProperty("instance", all | BindingFlags.DeclaredOnly);
                        if (property != null && property.GetGetMethod(true)?.IsStatic == true)
                            instance = property.GetValue(null, null);
                    }
                    if (method.IsStatic || instance != null)
                        method.Invoke(instance, new object[] { list });
                }
                catch (Exception error)
                {
                    Warn("preload", "Native master preload request failed: " + error.GetBaseException().Message);
                }
                // Only the first matching overload is tried, whether or not the call succeeded.
                break;
            }
        }

        private void Warn(string key, string message)
        {
            if (warned.Add(key))
                BehemothPlugin.Log.LogWarning("Behemoth Void pursuit: " + message);
        }

        /// <summary>
        /// Handles and loading flags are kept, so loads are not restarted in a later run.
        /// </summary>
        private void ResetOutsideRun()
        {
            run = null;
            stage = null;
            targets.Clear();
            own.Clear();
            born.Clear();
        }

        /// <summary>
        /// Releases only the handles this component started.
        /// </summary>
        private void OnDestroy()
        {
            for (int index = 0; index < 3; index++)
                if (loading[index] && handles[index].IsValid())
                    Addressables.Release(handles[index]);
            if (expansionLoading && expansion.IsValid())
                Addressables.Release(expansion);
            ResetOutsideRun();
        }
    }
}
