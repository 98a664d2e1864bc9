/*
 * Drives the Behemoth death-core meltdown: a server-side manager schedules a countdown and blast,
 * and a client-side effects registry shows the matching visuals, audio and on-screen warnings.
 * When a body carrying BehemothCoreMonitor dies, BehemothCoreManager records an entry, keeps the
 * owner's master from ending the run, advances a clock each fixed step and broadcasts
 * BehemothCoreMessage values. Clients feed those messages into BehemothCoreFx.Receive, which keeps
 * per-owner and per-core effect objects under one lazily created root. Destroying that root, or
 * the end of the run, clears all effect state through SceneEnded. Separately,
 * BehemothHealthClientMonitor polls living monitored bodies and sends local health-warning
 * messages through the same Receive path.
 */
namespace NormeRix.Behemoth.Runtime010
{
    using BepInEx.Configuration;
    using RiskOfOptions;
    using RiskOfOptions.OptionConfigs;
    using RiskOfOptions.Options;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using R2API;
    using R2API.Networking;
    using RoR2;
    using RoR2.Skills;
    using RoR2.Navigation;
    using BepInEx;
    using BepInEx.Logging;
    using UnityEngine;
    using UnityEngine.AddressableAssets;
    using UnityEngine.Networking;
    using UnityEngine.ResourceManagement.AsyncOperations;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;
    using Path = System.IO.Path;
    /// <summary>
    /// Effect registries keyed either by an owner's network id (pylon audio, health smoke) or by a
    /// core id from the server (countdown, danger zone, explosion and voice de-duplication).
    /// </summary>
    internal static class BehemothCoreFx
    {
        static readonly Dictionary<uint, BehemothAudioVoice> pylonVoices = new Dictionary<uint, BehemothAudioVoice>();
        static readonly Dictionary<uint, float> pylonStart = new Dictionary<uint, float>();
        static readonly Dictionary<uint, BehemothCoreWarningFx> warnings = new Dictionary<uint, BehemothCoreWarningFx>();
        static readonly Dictionary<uint, BehemothCoreCountdownFx> cores = new Dictionary<uint, BehemothCoreCountdownFx>();
        static readonly Dictionary<uint, BehemothCoreDangerZone> danger = new Dictionary<uint, BehemothCoreDangerZone>();
        /// <summary>
        /// Core ids that have already exploded; any later countdown or voice message for them is
        /// ignored, so a late packet cannot revive the visuals.
        /// </summary>
        static readonly HashSet<uint> exploded = new HashSet<uint>();
        static readonly HashSet<uint> voiced = new HashSet<uint>();
        static readonly List<BehemothAudioVoice> singleSounds = new List<BehemothAudioVoice>();
        /// <summary>
        /// Parent of every effect object, created on first use; set back to null by SceneEnded so
        /// the next access builds a fresh one.
        /// </summary>
        static GameObject root;
        /// <summary>
        /// Set after the first health-effect exception so that only one error is logged; reset by
        /// SceneEnded.
        /// </summary>
        static bool healthVisualError;
        internal static Transform Root
        {
            get
            {
                if (!root)
                {
                    root = new GameObject("Behemoth scene core effects");
                    // The runtime component draws the countdown GUI and, when destroyed, clears
                    // all effect state through SceneEnded.
                    root.AddComponent<BehemothCoreClientRuntime>();
                }
                return root.transform;
            }
        }
        /// <summary>
        /// Resolves a network id to a body: the server looks in its own object table, a client in
        /// ClientScene, and if neither finds it every live body's NetworkIdentity is scanned. Id 0
        /// is treated as "no owner" and returns null.
        /// </summary>
        internal static CharacterBody Body(uint id)
        {
            if (id == 0)
            {
                return null;
            }

            NetworkInstanceId networkId = new NetworkInstanceId(id);
            GameObject local = NetworkServer.active ? NetworkServer.FindLocalObject(networkId) : ClientScene.FindLocalObject(networkId);
            if (local)
            {
                return local.GetComponent<CharacterBody>();
            }

            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!candidate)
                {
                    continue;
                }

                NetworkIdentity identity = candidate.GetComponent<NetworkIdentity>();
                if (identity && identity.netId.Value == id)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Polls every living body that has a BehemothCoreMonitor and a non-zero network id, and
        /// maps its combined health fraction to a warning level. A Healthy result stops that
        /// owner's pylon audio and smoke. Any other level goes through Receive as a locally built
        /// Warning message, so local and networked warnings share one code path.
        /// </summary>
        internal static void RefreshHealthWarnings()
        {
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!candidate ||
                    !candidate.GetComponent<BehemothCoreMonitor>() ||
                    !candidate.healthComponent ||
                    !candidate.healthComponent.alive)
                {
                    continue;
                }

                NetworkIdentity identity = candidate.GetComponent<NetworkIdentity>();
                if (!identity || identity.netId.Value == 0)
                {
                    continue;
                }

                BehemothCoreWarning state = BehemothCoreRules.Warning(BehemothCoreWarning.Healthy, candidate.healthComponent.combinedHealthFraction);
                if (state == BehemothCoreWarning.Healthy)
                {
                    StopPylon(identity.netId.Value);
                    StopWarning(identity.netId.Value);
                    continue;
                }

                try
                {
                    Receive(new BehemothCoreMessage
                    {
                        Kind = BehemothCoreKind.Warning,
                        Owner = identity.netId.Value,
                        Warning = (byte)state,
                        Position = candidate.corePosition,
                        Scale = BehemothConfig.EffectiveScale
                    });
                }
                catch (Exception ex)
                {
                    if (!healthVisualError)
                    {
                        healthVisualError = true;
                        BehemothPlugin.Log.LogError("Behemoth local health effects failed; next health check will retry: " + ex);
                    }
                }
            }
        }

        internal static void Receive(BehemothCoreMessage message)
        {
            // A pylon crash replaces any earlier crash sound for the same owner and records its
            // start time, which StopPylon uses for its 0.75 s grace period.
            if (message.Kind == BehemothCoreKind.PylonCrash)
            {
                BehemothAudioVoice old;
                if (pylonVoices.TryGetValue(message.Owner, out old) && old)
                {
                    old.Release();
                }

                CharacterBody body = Body(message.Owner);
                pylonVoices[message.Owner] = BehemothAudio.Play("CorePylonCrash", message.Position, false,
                    body ? body.transform : null, 1f, false);
                pylonStart[message.Owner] = Time.time;
                return;
            }

            if (message.Kind == BehemothCoreKind.Warning)
            {
                // Healthy stops the pylon sound only while the owner is still alive, so a dying
                // body's crash sound keeps playing; the smoke is stopped in both cases.
                if (message.Warning == (byte)BehemothCoreWarning.Healthy)
                {
                    CharacterBody candidate = Body(message.Owner);
                    if (candidate && candidate.healthComponent && candidate.healthComponent.alive)
                    {
                        StopPylon(message.Owner);
                    }

                    StopWarning(message.Owner);
                    return;
                }
                // Critical removes the smoke and starts nothing else here.
                if (message.Warning == (byte)BehemothCoreWarning.Critical)
                {
                    StopWarning(message.Owner);
                    return;
                }

                BehemothCoreWarningFx warning;
                // A missing, destroyed or stopped smoke effect is replaced; otherwise the existing
                // one is refreshed with the new level, position and scale.
                if (!warnings.TryGetValue(message.Owner, out warning) || !warning || warning.Stopped)
                {
                    warning = New("Behemoth health smoke").AddComponent<BehemothCoreWarningFx>();
                    warnings[message.Owner] = warning;
                }
                warning.Refresh(message);
                return;
            }

            if (message.Kind == BehemothCoreKind.Cancel)
            {
                BehemothCoreCountdownFx cancelled;
                if (cores.TryGetValue(message.Core, out cancelled) && cancelled)
                {
                    UnityEngine.Object.Destroy(cancelled.gameObject);
                }

                cores.Remove(message.Core);
                StopDanger(message.Core);
                return;
            }

            // From here on every message concerns a core. If its owner is gone or dead, that
            // owner's health smoke is removed.
            CharacterBody body2 = Body(message.Owner);
            if (!body2 || !body2.healthComponent || !body2.healthComponent.alive)
            {
                StopWarning(message.Owner);
            }

            if (message.Kind == BehemothCoreKind.Explosion)
            {
                // HashSet.Add returns false for a core that already exploded, so repeated
                // explosion broadcasts spawn the bomb effect only once.
                if (!exploded.Add(message.Core))
                {
                    return;
                }

                StopDanger(message.Core);
                BehemothCoreCountdownFx completed;
                if (cores.TryGetValue(message.Core, out completed) && completed)
                {
                    UnityEngine.Object.Destroy(completed.gameObject);
                }

                cores.Remove(message.Core);
                BehemothMegaBombFx.Spawn(message.Core, message.Position, Root);
                return;
            }

            if (exploded.Contains(message.Core))
            {
                return;
            }

            // The danger zone and the countdown are each created on the first message seen for a
            // core, and later messages only resync their age. A client that joins mid-countdown
            // therefore starts at the server's age instead of zero.
            BehemothCoreDangerZone zone;
            if (!danger.TryGetValue(message.Core, out zone) || !zone)
            {
                zone = New("Behemoth 250 m evacuation warning").AddComponent<BehemothCoreDangerZone>();
                danger[message.Core] = zone;
                zone.Begin(message);
            }

            zone.Synchronize(message.Age);
            if (message.Kind == BehemothCoreKind.Voice)
            {
                PlayVoice(message);
            }

            BehemothCoreCountdownFx countdown;
            if (!cores.TryGetValue(message.Core, out countdown) || !countdown)
            {
                countdown = New("Behemoth unstable energy core").AddComponent<BehemothCoreCountdownFx>();
                cores[message.Core] = countdown;
                countdown.Begin(message);
            }

            countdown.Synchronize(message.Age);
            // Countdown messages that arrive at age 50 s or later also trigger the voice, so a
            // client that missed the Voice message still hears the detonation cue from the right
            // offset.
            if (message.Age >= 50f)
            {
                PlayVoice(message);
            }
        }
        /// <summary>
        /// Plays the detonation cue at most once per core and not at all once its age passes 50 s
        /// plus the plan's voice length. The start offset is the time already past 50 s: at age 52
        /// the cue starts 2 s in, and at any age below 50 it starts from the beginning.
        /// </summary>
        internal static void PlayVoice(BehemothCoreMessage message)
        {
            if (message.Age >= 50f + BehemothCorePlan.Data.voiceSeconds ||
                !voiced.Add(message.Core))
            {
                return;
            }

            Sound("CoreDetonate", message.Position, 1f, Mathf.Max(0f,
                message.Age - 50f));
        }

        /// <summary>
        /// Plays a one-shot cue, keeps its handle so SceneEnded can release it, and removes handles
        /// whose objects have been destroyed so the list does not grow.
        /// </summary>
        static void Sound(string cue, Vector3 position, float gain, float offset = 0f)
        {
            BehemothAudioVoice voice = BehemothAudio.Play(cue, position, false, null, gain, true, 1f, offset);
            if (voice)
            {
                singleSounds.Add(voice);
            }

            singleSounds.RemoveAll(v => !v);
        }
        internal static GameObject New(string name)
        {
            GameObject result = new GameObject(name);
            result.transform.SetParent(Root, false);
            return result;
        }
        /// <summary>
        /// A stop request within 0.75 s of the crash sound starting is ignored. For example, a
        /// crash at t = 10.0 survives a Healthy warning at t = 10.5 but not one at t = 10.8.
        /// </summary>
        static void StopPylon(uint owner)
        {
            float started;
            if (pylonStart.TryGetValue(owner, out started) &&
                Time.time - started < 0.75f)
            {
                return;
            }

            BehemothAudioVoice voice;
            if (pylonVoices.TryGetValue(owner, out voice) && voice)
            {
                voice.Release();
            }

            pylonVoices.Remove(owner);
            pylonStart.Remove(owner);
        }
        static void StopWarning(uint owner)
        {
            BehemothCoreWarningFx warning;
            if (warnings.TryGetValue(owner, out warning) && warning)
            {
                warning.Stop();
            }
            warnings.Remove(owner);
        }
        static void StopDanger(uint core)
        {
            BehemothCoreDangerZone zone;
            if (danger.TryGetValue(core, out zone) && zone)
            {
                UnityEngine.Object.Destroy(zone.gameObject);
            }

            danger.Remove(core);
        }
        /// <summary>
        /// Immediate-mode GUI: each danger zone gets a red banner row, followed by one row per
        /// living local player. Rows are 40 px tall and placed every 42 px, starting at 12 % of the
        /// screen height. The width is capped at 800 px with a 16 px margin on each side, so a
        /// 1920-px screen draws 800 px from x = 560 and a 600-px screen draws 568 px from x = 16.
        /// </summary>
        internal static void DrawCountdowns()
        {
            int used = 0;
            int players = 0;
            float width = Mathf.Min(800, Screen.width - 32);
            float x = (Screen.width - width) * 0.5f;
            float y = Screen.height * 0.12f;
            GUIStyle style = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 19,
                fontStyle = FontStyle.Bold
            };
            foreach (BehemothCoreDangerZone zone in danger.Values)
            {
                if (!zone)
                {
                    continue;
                }

                GUI.color = new Color(1f, .3f, .17f, 1f);
                // The remaining seconds are rounded up: at age 12.3 the banner shows 38 s; from
                // age 50 on it shows DETONATE.
                string status = zone.Age < 50f ?
                    Mathf.CeilToInt(50f - zone.Age) + " s" :
                    "DETONATE";
                GUI.Box(new Rect(x, y + used++ * 42, width, 40),
                    "CORE MELTDOWN — " + status + "  |  250 m BLAST  |  FRIENDLY FIRE", style);
                int playerIndex = 0;
                foreach (LocalUser local in LocalUserManager.readOnlyLocalUsersList)
                {
                    // The index is incremented before dead players are skipped, so each local user
                    // keeps the same number whether or not earlier users are alive.
                    playerIndex++;
                    CharacterBody body = local.cachedBody;
                    if (!body || !body.healthComponent || !body.healthComponent.alive)
                    {
                        continue;
                    }

                    // NaN from the zone means no distance is available and the row is omitted;
                    // zero or below counts as already outside the blast.
                    float distance = zone.EscapeDistance(body.corePosition);
                    if (float.IsNaN(distance))
                    {
                        continue;
                    }

                    bool safe = distance <= 0;
                    GUI.color = safe ? new Color(.3f, 1f, .55f, 1f) :
                        new Color(1f, .75f, .15f, 1f);
                    string prefix = LocalUserManager.readOnlyLocalUsersList.Count > 1 ?
                        "PLAYER " + playerIndex + " — " : "";
                    GUI.Box(new Rect(x, y + used++ * 42, width, 40),
                        prefix + (safe ? "SAFE — OUTSIDE THE BLAST" :
                        "EVACUATE — " + Mathf.CeilToInt(distance) + " m TO SAFETY  |  FOLLOW GREEN BEAM"), style);
                }

                // This counter goes up once per danger zone, not per player, so at most four zones
                // are drawn.
                if (++players >= 4)
                {
                    break;
                }
            }

            // GUI.color is global state, so it is reset after the loop to leave later OnGUI
            // drawing untinted.
            GUI.color = Color.white;
        }
        /// <summary>
        /// Destroys or releases every effect, clears all registries and de-duplication sets, and
        /// resets the bomb effects and message state. A non-null expected root means the call comes
        /// from a runtime component being destroyed; it is ignored unless that object is still the
        /// current root, so a stale runtime cannot wipe a newer scene's state.
        /// </summary>
        internal static void SceneEnded(GameObject expected = null)
        {
            if (expected != null && root != expected)
            {
                return;
            }

            foreach (BehemothCoreWarningFx value in warnings.Values)
            {
                if (value)
                {
                    UnityEngine.Object.Destroy(value.gameObject);
                }
            }

            foreach (BehemothCoreCountdownFx value in cores.Values)
            {
                if (value)
                {
                    UnityEngine.Object.Destroy(value.gameObject);
                }
            }

            foreach (BehemothCoreDangerZone value in danger.Values)
            {
                if (value)
                {
                    UnityEngine.Object.Destroy(value.gameObject);
                }
            }

            foreach (BehemothAudioVoice value in singleSounds)
            {
                if (value)
                {
                    value.Release();
                }
            }

            foreach (BehemothAudioVoice value in pylonVoices.Values)
            {
                if (value)
                {
                    value.Release();
                }
            }

            pylonVoices.Clear();
            pylonStart.Clear();
            warnings.Clear();
            cores.Clear();
            danger.Clear();
            singleSounds.Clear();
            exploded.Clear();
            voiced.Clear();
            BehemothMegaBombFx.ResetScene();
            root = null;
            healthVisualError = false;
            BehemothCoreMessage.Reset();
        }
        /// <summary>
        /// The root is captured before SceneEnded sets it to null. When the runtime component on it
        /// is destroyed, its own SceneEnded(gameObject) call no longer matches the root and returns
        /// early.
        /// </summary>
        internal static void Shutdown()
        {
            GameObject old = root;
            SceneEnded();
            if (old)
            {
                UnityEngine.Object.Destroy(old);
            }
        }
    }
    /// <summary>
    /// Lives on the effects root: it draws countdowns while a run exists and destroys itself once
    /// there is no run, and its OnDestroy then clears all effect state.
    /// </summary>
    public sealed class BehemothCoreClientRuntime : MonoBehaviour
    {
        void OnGUI()
        {
            if (Run.instance)
            {
                BehemothCoreFx.DrawCountdowns();
            }
        }
        void Update()
        {
            if (!Run.instance)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
        void OnDestroy()
        {
            BehemothCoreFx.SceneEnded(gameObject);
        }
    }
    /// <summary>
    /// Throttles health-warning polling to once every 0.2 s of game time, and only while a run
    /// exists.
    /// </summary>
    public sealed class BehemothHealthClientMonitor : MonoBehaviour
    {
        float nextHealthCheck;

        void Update()
        {
            if (!Run.instance || Time.time < nextHealthCheck)
            {
                return;
            }

            nextHealthCheck = Time.time + 0.2f;
            BehemothCoreFx.RefreshHealthWarnings();
        }
    }
    /// <summary>
    /// Server-authoritative meltdown scheduler. The negative execution order places its updates
    /// ahead of scripts at the default order.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class BehemothCoreManager : MonoBehaviour
    {
        /// <summary>
        /// Reference count of active cores per master, together with the master's preventGameOver
        /// value before the first core took hold.
        /// </summary>
        sealed class Hold
        {
            internal CharacterMaster Master;
            internal bool Original;
            internal int Count;
        }

        /// <summary>
        /// Snapshot of a dead body taken when its meltdown starts, so broadcasts and the blast use
        /// the position, pose and damage from the moment of death.
        /// </summary>
        sealed class Entry
        {
            internal uint Id;
            internal uint OwnerId;
            internal CharacterBody Body;
            internal CharacterMaster Master;
            internal Run Run;
            internal int Scene;
            internal Vector3 Position;
            internal Vector3 Angles;
            internal float Scale;
            internal float Damage;
            internal float Yaw;
            internal float Pitch;
            internal float Heartbeat;
            internal float HubSpeed;
            internal TeamIndex Team;
            internal string SceneName;
            internal BehemothCoreClock Clock;
        }

        readonly Dictionary<uint, Entry> entries = new Dictionary<uint, Entry>();
        readonly Dictionary<CharacterMaster, Hold> holds = new Dictionary<CharacterMaster, Hold>();
        readonly HashSet<HealthComponent> hitOnce = new HashSet<HealthComponent>();
        BehemothDeathSubscription deathSubscription;
        static BehemothCoreManager instance;
        /// <summary>
        /// Static, so core ids keep increasing across manager instances; the first id is 1, which
        /// keeps 0 free.
        /// </summary>
        static uint nextCore;
        void Awake()
        {
            instance = this;
            deathSubscription = BehemothDeathSubscription.Bind(OnCharacterDeath);
            Run.onRunDestroyGlobal += OnRunDestroyed;
        }
        void OnCharacterDeath(DamageReport report)
        {
            try
            {
                if (report != null && report.victimBody &&
                    report.victimBody.GetComponent<BehemothCoreMonitor>())
                {
                    BeginDeath(report.victimBody);
                }
            }
            catch (Exception ex)
            {
                BehemothPlugin.Log.LogError("Behemoth core death event failed: " + ex);
            }
        }
        /// <summary>
        /// Starts a meltdown only on the server, during a run, for a body that has a health
        /// component and is already dead. The monitor's latch ensures one meltdown per body. If
        /// Begin throws, the latch is released so a later call can try again, and the exception
        /// still propagates.
        /// </summary>
        internal static void BeginDeath(CharacterBody body)
        {
            if (!NetworkServer.active || !Run.instance || !body || !body.healthComponent || body.healthComponent.alive)
            {
                return;
            }
            if (!instance)
            {
                throw new InvalidOperationException("Behemoth core runtime is unavailable.");
            }

            BehemothCoreMonitor monitor = body.GetComponent<BehemothCoreMonitor>();
            if (!monitor || !monitor.Latch())
            {
                return;
            }

            try
            {
                instance.Begin(body, monitor);
            }
            catch
            {
                monitor.Unlatch();
                throw;
            }
        }
        /// <summary>
        /// Records the entry, ties the monitor to the new core id, holds the run open through the
        /// master, clears the monitor's warning, and sends the first Countdown broadcast at once.
        /// Clients do not wait for the 0.75 s heartbeat.
        /// </summary>
        void Begin(CharacterBody body, BehemothCoreMonitor monitor)
        {
            ModelLocator locator = body.GetComponent<ModelLocator>();
            BehemothBodyDriver driver = body.GetComponent<BehemothBodyDriver>();
            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            Entry entry = new Entry
            {
                Id = ++nextCore,
                OwnerId = identity ? identity.netId.Value : 0,
                Body = body,
                Master = body.master,
                Run = Run.instance,
                Scene = SceneManager.GetActiveScene().handle,
                SceneName = SceneManager.GetActiveScene().name,
                Position = body.transform.position,
                Scale = BehemothConfig.EffectiveScale,
                Angles = locator && locator.modelBaseTransform ?
                    locator.modelBaseTransform.eulerAngles : body.transform.eulerAngles,
                Damage = BehemothCoreRules.Damage(body.damage),
                Team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                Clock = new BehemothCoreClock(BehemothCorePlan.Data.voiceSeconds)
            };
            // Turret yaw, gun pitch and hub speed are copied from the rig when it exists;
            // otherwise they stay 0.
            if (driver && driver.Rig)
            {
                entry.Yaw = driver.Rig.turretYaw ? driver.Rig.turretYaw.localEulerAngles.y : 0;
                entry.HubSpeed = driver.Rig.yawDegreesPerSecond;
                entry.Pitch = driver.Rig.gunPitch ? driver.Rig.gunPitch.localEulerAngles.x : 0;
            }

            monitor.DeathCore = entry.Id;
            entries.Add(entry.Id, entry);
            Acquire(entry.Master);
            monitor.ClearWarning();
            Broadcast(entry, BehemothCoreKind.Countdown);
            BehemothPlugin.Log.LogInfo("Behemoth meltdown " + entry.Id + ": 50 s countdown, voice " +
                BehemothCorePlan.Data.voiceSeconds + " s, blast damage=" + entry.Damage +
                ", radius=250 m.");
        }
        /// <summary>
        /// The first hold on a master stores its current preventGameOver (false if the value cannot
        /// be read as a bool) and sets it to true. Later holds only increase the count. If setting
        /// fails, a warning is logged but the hold is still recorded so that releases stay
        /// balanced.
        /// </summary>
        void Acquire(CharacterMaster master)
        {
            if (!master)
            {
                return;
            }
            Hold hold;
            if (holds.TryGetValue(master, out hold))
            {
                hold.Count++;
                return;
            }
            hold = new Hold { Master = master, Original = BehemothApi.Get(master, "preventGameOver") is bool && (bool)BehemothApi.Get(master, "preventGameOver"), Count = 1 };
            holds.Add(master, hold);
            if (!BehemothApi.TrySet(master, "preventGameOver", true))
            {
                BehemothPlugin.Log.LogWarning("Behemoth could not hold the run open: CharacterMaster.preventGameOver unavailable.");
            }
        }
        /// <summary>
        /// ReferenceEquals rather than Unity's null check lets a destroyed master still be removed
        /// from the dictionary. The flag is restored only when the count reaches zero and the
        /// master object is still alive.
        /// </summary>
        void Release(CharacterMaster master)
        {
            Hold hold;
            if (ReferenceEquals(master, null) || !holds.TryGetValue(master, out hold) || --hold.Count > 0)
            {
                return;
            }
            if (master)
            {
                BehemothApi.TrySet(master, "preventGameOver", hold.Original);
            }
            holds.Remove(master);
        }
        void FixedUpdate()
        {
            Step(Time.fixedDeltaTime);
        }
        /// <summary>
        /// On a client any leftover entries are cancelled and nothing else runs. On the server each
        /// step re-asserts every hold and advances every core clock.
        /// </summary>
        internal void Step(float dt)
        {
            if (!NetworkServer.active)
            {
                if (entries.Count > 0)
                {
                    CancelAll();
                }
                return;
            }

            foreach (Hold hold in holds.Values)
            {
                if (!hold.Master)
                {
                    continue;
                }
                object value = BehemothApi.Get(hold.Master, "preventGameOver");
                // If something cleared preventGameOver while a hold was active, the stored value
                // becomes false, so the final release leaves it false instead of restoring the
                // earlier true.
                if (value is bool && !(bool)value)
                {
                    hold.Original = false;
                }
                BehemothApi.TrySet(hold.Master, "preventGameOver", true);
            }

            // Iterates over a copy because Remove changes the dictionary during the loop; the
            // ContainsKey check skips any entry that an earlier iteration already removed.
            foreach (Entry entry in entries.Values.ToArray())
            {
                if (!entries.ContainsKey(entry.Id))
                {
                    continue;
                }
                // A core whose run ended or whose scene changed is cancelled rather than exploded,
                // and clients receive a Cancel message.
                if (!entry.Run || entry.Run != Run.instance ||
                    entry.Scene != SceneManager.GetActiveScene().handle)
                {
                    Remove(entry, true);
                    continue;
                }
                // The clock reports the Voice, Blast and Complete events as flags; one step can
                // report several, and they are handled in that order.
                BehemothCoreEvents events = entry.Clock.Advance(dt);
                if ((events & BehemothCoreEvents.Voice) != 0)
                {
                    Broadcast(entry, BehemothCoreKind.Voice);
                }
                if ((events & BehemothCoreEvents.Blast) != 0)
                {
                    Broadcast(entry, BehemothCoreKind.Explosion);
                    // A failure in damage is logged so that body removal and completion still
                    // happen.
                    try { ApplyDamage(entry); }
                    catch (Exception ex) { BehemothPlugin.Log.LogError("Behemoth meltdown " + entry.Id + " damage failed: " + ex); }
                    DestroyDeadBody(entry);
                }
                if ((events & BehemothCoreEvents.Complete) != 0)
                {
                    Remove(entry, false);
                    continue;
                }
                // While the blast is pending, the countdown is rebroadcast every 0.75 s. With a
                // 0.02 s fixed step that is every 38 steps, which keeps late joiners' timers in
                // sync.
                entry.Heartbeat += dt;
                if (!entry.Clock.BlastSent && entry.Heartbeat >= 0.75f)
                {
                    entry.Heartbeat = 0;
                    Broadcast(entry, BehemothCoreKind.Countdown);
                }
            }
        }
        static void Broadcast(Entry entry, BehemothCoreKind kind)
        {
            BehemothCoreMessage.Broadcast(new BehemothCoreMessage
            {
                Kind = kind,
                Scene = entry.SceneName,
                Core = entry.Id,
                Owner = entry.OwnerId,
                Position = entry.Position,
                HullAngles = entry.Angles,
                Scale = entry.Scale,
                Age = entry.Clock.Age,
                TurretYaw = entry.Yaw,
                GunPitch = entry.Pitch,
                HubSpeed = entry.HubSpeed
            });
        }
        /// <summary>
        /// Deals the blast once to every living body on a real team (not None or Neutral) within
        /// the blast volume, including the owner's own team. hitOnce makes sure a health component
        /// is hit only once per blast.
        /// </summary>
        void ApplyDamage(Entry entry)
        {
            if (!NetworkServer.active || entry.Run != Run.instance ||
                entry.Scene != SceneManager.GetActiveScene().handle)
            {
                return;
            }

            hitOnce.Clear();
            // If the dead body no longer exists, the master's current body is credited as the
            // attacker, and if there is neither, no attacker is set.
            GameObject attacker = entry.Body ? entry.Body.gameObject : entry.Master ? entry.Master.GetBodyObject() : null;
            int hits = 0;
            foreach (CharacterBody target in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!target || !target.healthComponent || !target.healthComponent.alive || !target.teamComponent)
                {
                    continue;
                }
                TeamIndex team = target.teamComponent.teamIndex;
                if (team == TeamIndex.None || team == TeamIndex.Neutral)
                {
                    continue;
                }
                Vector3 delta = target.corePosition - entry.Position;
                if (!BehemothCoreRules.InBlast(delta.x, delta.y, delta.z) ||
                    !hitOnce.Add(target.healthComponent))
                {
                    continue;
                }
                DamageInfo info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = gameObject,
                    damage = entry.Damage,
                    position = target.corePosition,
                    crit = false,
                    procCoefficient = 0,
                    damageColorIndex = DamageColorIndex.Bleed
                };
                try
                {
                    target.healthComponent.TakeDamage(info);
                    hits++;
                    // Hit events run only when the damage was not rejected. OnHitEnemy is limited
                    // to other teams, while OnHitAll also covers allies.
                    if (!info.rejected && GlobalEventManager.instance)
                    {
                        if (team != entry.Team)
                        {
                            GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                        }
                        GlobalEventManager.instance.OnHitAll(info, target.gameObject);
                    }
                }
                catch (Exception ex)
                {
                    BehemothPlugin.Log.LogError("Behemoth core hit failed for " + target.name + ": " + ex);
                }
            }
            BehemothPlugin.Log.LogInfo("Behemoth meltdown " + entry.Id + " detonated once: " + hits +
                " targets within 250 m, damage=" + entry.Damage + " (50,000%).");
        }
        /// <summary>
        /// The body is destroyed across the network only if it is still dead and its monitor still
        /// points at this core, so a body that has since started another meltdown is left alone.
        /// </summary>
        static void DestroyDeadBody(Entry entry)
        {
            if (!NetworkServer.active || !entry.Body || !entry.Body.healthComponent || entry.Body.healthComponent.alive)
            {
                return;
            }
            BehemothCoreMonitor monitor = entry.Body.GetComponent<BehemothCoreMonitor>();
            if (monitor && monitor.DeathCore == entry.Id)
            {
                NetworkServer.Destroy(entry.Body.gameObject);
            }
        }
        /// <summary>
        /// Removing an entry twice is a no-op, so the hold on its master is released exactly once
        /// per core. Only cancellations tell clients to tear down their effects; after a completed
        /// core they keep their explosion visuals.
        /// </summary>
        void Remove(Entry entry, bool canceled)
        {
            if (!entries.Remove(entry.Id))
            {
                return;
            }
            if (canceled)
            {
                Broadcast(entry, BehemothCoreKind.Cancel);
            }
            Release(entry.Master);
        }
        void OnRunDestroyed(Run run)
        {
            CancelAll();
        }
        void CancelAll()
        {
            foreach (Entry entry in entries.Values.ToArray()) Remove(entry, true);
        }
        /// <summary>
        /// Unhooks the death and run-destroy events before cancelling the remaining cores, and
        /// clears the static instance only if it still refers to this manager.
        /// </summary>
        void OnDestroy()
        {
            deathSubscription?.Dispose();
            deathSubscription = null;
            Run.onRunDestroyGlobal -= OnRunDestroyed;
            CancelAll();
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
