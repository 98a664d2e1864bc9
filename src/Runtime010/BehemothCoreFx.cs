/*
 * Runs a death-triggered meltdown across server and clients. When a body carrying
 * BehemothCoreMonitor dies, BehemothCoreManager on the server keeps the run open, ticks a clock
 * and broadcasts countdown, voice, explosion and cancel messages, then applies the blast once. On
 * each client, BehemothCoreFx.Receive turns those messages into effect objects kept in static
 * dictionaries: sounds and smoke keyed by the owner's network id, and countdown and danger objects
 * keyed by core id, all parented under one lazily built root. BehemothHealthClientMonitor polls
 * health and feeds low-health warnings through the same Receive path. Destroying the root clears
 * all that static state through SceneEnded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothCoreFx {
	/// <summary>
	/// Holds the pylon-crash sound for each owner so that a repeated crash or a later recovery can
	/// release it.
	/// </summary>
	private static readonly Dictionary<uint, BehemothAudioVoice> pylonVoices = new Dictionary<uint, BehemothAudioVoice>();
	/// <summary>
	/// Time.time of each owner's last pylon crash. StopPylon reads it to ignore stop requests that
	/// arrive within 0.75 s.
	/// </summary>
	private static readonly Dictionary<uint, float> pylonStart = new Dictionary<uint, float>();
	private static readonly Dictionary<uint, BehemothCoreWarningFx> warnings = new Dictionary<uint, BehemothCoreWarningFx>();
	private static readonly Dictionary<uint, BehemothCoreCountdownFx> cores = new Dictionary<uint, BehemothCoreCountdownFx>();
	private static readonly Dictionary<uint, BehemothCoreDangerZone> danger = new Dictionary<uint, BehemothCoreDangerZone>();
	/// <summary>
	/// Cores that already spawned their explosion effect. It blocks duplicate explosion messages,
	/// and it stops late countdown messages from recreating effects for a core that has detonated.
	/// </summary>
	private static readonly HashSet<uint> exploded = new HashSet<uint>();
	/// <summary>
	/// Cores whose detonation voice has started, so repeated messages play it at most once until
	/// the scene ends.
	/// </summary>
	private static readonly HashSet<uint> voiced = new HashSet<uint>();
	/// <summary>
	/// One-shot sounds kept only so that SceneEnded can release any still playing.
	/// </summary>
	private static readonly List<BehemothAudioVoice> singleSounds = new List<BehemothAudioVoice>();
	private static GameObject root;
	/// <summary>
	/// Limits the health-effect error to one log entry until SceneEnded resets it.
	/// </summary>
	private static bool healthVisualError;

	/// <summary>
	/// Unity's null check also catches a destroyed root, so a new one is built on demand. Its
	/// BehemothCoreClientRuntime component ties all tracked state to this object's lifetime.
	/// </summary>
	internal static Transform Root {
		get {
			if (root == null) {
				root = new GameObject("Behemoth scene core effects");
				root.AddComponent<BehemothCoreClientRuntime>();
			}
			return root.transform;
		}
	}

	/// <summary>
	/// Id 0 means no owner. The lookup table depends on whether this instance is the server. If
	/// that lookup finds nothing, every live body's netId is scanned, and null is returned when
	/// neither search matches.
	/// </summary>
	internal static CharacterBody Body(uint id) {
		if (id == 0U) return null;
		var networkId = new NetworkInstanceId(id);
		var owner = NetworkServer.active
			? NetworkServer.FindLocalObject(networkId)
			: ClientScene.FindLocalObject(networkId);
		if (owner != null) return owner.GetComponent<CharacterBody>();
		foreach (var candidate in CharacterBody.readOnlyInstancesList) {
			if (candidate == null) continue;
			var identity = candidate.GetComponent<NetworkIdentity>();
			if (identity != null && identity.netId.Value == id) return candidate;
		}
		return null;
	}

	/// <summary>
	/// Only living monitored bodies with a nonzero netId are checked. A Healthy level stops both
	/// the pylon sound and the smoke. Any other level is wrapped in a synthetic Warning message and
	/// sent through Receive, the same path used by network messages.
	/// </summary>
	internal static void RefreshHealthWarnings() {
		foreach (var body in CharacterBody.readOnlyInstancesList) {
			if (body == null || body.GetComponent<BehemothCoreMonitor>() == null ||
				body.healthComponent == null || !body.healthComponent.alive) continue;
			var identity = body.GetComponent<NetworkIdentity>();
			if (identity == null || identity.netId.Value == 0U) continue;
			var level = BehemothCoreRules.Warning(
				BehemothCoreWarning.Healthy, body.healthComponent.combinedHealthFraction);
			if (level == BehemothCoreWarning.Healthy) {
				StopPylon(identity.netId.Value);
				StopWarning(identity.netId.Value);
				continue;
			}
			// Containment is independent of presentation. If a particle or
			// sound binding fails, the next health check must still retry
			// the client-only effect.
			try {
				Receive(new BehemothCoreMessage {
					Kind = BehemothCoreKind.Warning, Owner = identity.netId.Value,
					Warning = (byte)level, Position = body.corePosition,
					Scale = BehemothConfig.EffectiveScale
				});
			} catch (Exception e) {
				if (!healthVisualError) {
					healthVisualError = true;
					BehemothPlugin.Log.LogError(
						"Behemoth local health effects failed; next health check will retry: " + e);
				}
			}
		}
	}

	/// <summary>
	/// Pylon-crash and Warning messages are keyed by Owner. Cancel, Explosion, Countdown and Voice
	/// messages are keyed by Core.
	/// </summary>
	internal static void Receive(BehemothCoreMessage message) {
		if (message.Kind == BehemothCoreKind.PylonCrash) {
			// Releasing the previous voice first means a second crash replaces the sound instead
			// of stacking over it.
			if (pylonVoices.TryGetValue(message.Owner, out var previous) && previous != null) previous.Release();
			var body = Body(message.Owner);
			pylonVoices[message.Owner] = BehemothAudio.Play(
				"CorePylonCrash", message.Position, false,
				body != null ? body.transform : null, 1.0f, false, 1.0f, 0.0f);
			pylonStart[message.Owner] = Time.time;
			return;
		}
		if (message.Kind == BehemothCoreKind.Warning) {
			// Level 0 always removes the smoke. The pylon sound stops only if the body is still
			// alive, so a dying body's crash sound keeps playing.
			if (message.Warning == 0) {
				var body = Body(message.Owner);
				if (body != null && body.healthComponent != null && body.healthComponent.alive) StopPylon(message.Owner);
				StopWarning(message.Owner);
				return;
			}
			// Level 3 removes the smoke but leaves the pylon sound untouched.
			if (message.Warning == 3) {
				StopWarning(message.Owner);
				return;
			}
			// A stopped or destroyed smoke object is replaced by a new one instead of being
			// reused.
			if (!warnings.TryGetValue(message.Owner, out var smoke) || smoke == null || smoke.Stopped) {
				smoke = New("Behemoth health smoke").AddComponent<BehemothCoreWarningFx>();
				warnings[message.Owner] = smoke;
			}
			smoke.Refresh(message);
			return;
		}
		// Cancel removes the countdown and danger objects but does not mark the core as exploded,
		// so a later countdown for the same id would recreate them.
		if (message.Kind == BehemothCoreKind.Cancel) {
			if (cores.TryGetValue(message.Core, out var canceled) && canceled != null) UnityEngine.Object.Destroy(canceled.gameObject);
			cores.Remove(message.Core);
			StopDanger(message.Core);
			return;
		}
		// Every core-level message also clears the owner's smoke once the owner is missing or
		// dead.
		var owner = Body(message.Owner);
		if (owner == null || owner.healthComponent == null || !owner.healthComponent.alive) StopWarning(message.Owner);
		if (message.Kind == BehemothCoreKind.Explosion) {
			// HashSet.Add returns false for a repeated explosion message, so the bomb effect
			// spawns only once per core.
			if (!exploded.Add(message.Core)) return;
			StopDanger(message.Core);
			if (cores.TryGetValue(message.Core, out var detonated) && detonated != null) UnityEngine.Object.Destroy(detonated.gameObject);
			cores.Remove(message.Core);
			BehemothMegaBombFx.Spawn(message.Core, message.Position, Root, true);
			return;
		}
		// Countdown or voice messages that arrive after the explosion are dropped.
		if (exploded.Contains(message.Core)) return;
		// Begin runs only when the danger zone is created. Every message afterwards only
		// resynchronises its age.
		if (!danger.TryGetValue(message.Core, out var marker) || marker == null) {
			marker = New("Behemoth 250 m evacuation warning").AddComponent<BehemothCoreDangerZone>();
			danger[message.Core] = marker;
			marker.Begin(message);
		}
		marker.Synchronize(message.Age);
		// Voice is played both on a Voice message and once age reaches Countdown, so a client that
		// missed the Voice message still hears it. The voiced set keeps it to a single playback.
		if (message.Kind == BehemothCoreKind.Voice) PlayVoice(message);
		if (!cores.TryGetValue(message.Core, out var countdown) || countdown == null) {
			countdown = New("Behemoth unstable energy core").AddComponent<BehemothCoreCountdownFx>();
			cores[message.Core] = countdown;
			countdown.Begin(message);
		}
		countdown.Synchronize(message.Age);
		if (message.Age >= BehemothCoreRules.Countdown) PlayVoice(message);
	}

	/// <summary>
	/// The cue is skipped once the voice window (Countdown plus voiceSeconds) has passed. The
	/// offset is the time elapsed past Countdown: an age 2 s past it starts playback 2 s into the
	/// cue, and an earlier age gives offset 0.
	/// </summary>
	internal static void PlayVoice(BehemothCoreMessage message) {
		if (message.Age >= BehemothCoreRules.Countdown + BehemothCorePlan.Data.voiceSeconds ||
				!voiced.Add(message.Core)) return;
		Sound("CoreDetonate", message.Position, 1.0f,
			Mathf.Max(0.0f, message.Age - BehemothCoreRules.Countdown));
	}

	/// <summary>
	/// Destroyed voices are pruned on every call so the list does not keep growing with finished
	/// sounds.
	/// </summary>
	private static void Sound(string cue, Vector3 position, float gain, float offset = 0.0f) {
		var voice = BehemothAudio.Play(cue, position, false, null, gain, true, 1.0f, offset);
		if (voice != null) singleSounds.Add(voice);
		singleSounds.RemoveAll(v => v == null);
	}

	internal static GameObject New(string name) {
		var value = new GameObject(name);
		value.transform.SetParent(Root, false);
		return value;
	}

	/// <summary>
	/// A stop within 0.75 s of the crash is ignored, and the entries stay so that a later stop can
	/// still release the sound.
	/// </summary>
	private static void StopPylon(uint owner) {
		if (pylonStart.TryGetValue(owner, out var start) && Time.time - start < 0.75f) return;
		if (pylonVoices.TryGetValue(owner, out var voice) && voice != null) voice.Release();
		pylonVoices.Remove(owner);
		pylonStart.Remove(owner);
	}

	/// <summary>
	/// The smoke is handed to its own Stop rather than destroyed here, and the reference is dropped
	/// so the next warning builds a fresh object.
	/// </summary>
	private static void StopWarning(uint owner) {
		if (warnings.TryGetValue(owner, out var smoke) && smoke != null) smoke.Stop();
		warnings.Remove(owner);
	}

	private static void StopDanger(uint core) {
		if (danger.TryGetValue(core, out var marker) && marker != null) UnityEngine.Object.Destroy(marker.gameObject);
		danger.Remove(core);
	}

	/// <summary>
	/// Draws one banner per danger zone, then one row per living local user, with rows stacked 42
	/// px apart from 12% of the screen height. On a 1920×1080 screen the width caps at 800 px, left
	/// is 560 and top is 129.6. No more than four zones are drawn.
	/// </summary>
	internal static void DrawCountdowns() {
		var row = 0;
		var shown = 0;
		var width = Mathf.Min(800.0f, Screen.width - 32.0f);
		var left = (Screen.width - width) * 0.5f;
		var top = Screen.height * 0.12f;
		var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 19, fontStyle = FontStyle.Bold };
		foreach (var zone in danger.Values) {
			if (zone == null) continue;
			GUI.color = new Color(1.0f, 0.30f, 0.17f, 1.0f);
			// The remaining time is rounded up, so 2.8 s left reads "3 s". From Countdown onwards
			// the text reads DETONATE.
			var seconds = zone.Age < BehemothCoreRules.Countdown ? Mathf.CeilToInt(BehemothCoreRules.Countdown - zone.Age).ToString() + " s" : "DETONATE";
			GUI.Box(new Rect(left, top + row++ * 42.0f, width, 40.0f), "CORE MELTDOWN — " + seconds + "  |  250 m BLAST  |  FRIENDLY FIRE", style);
			// The player number counts every local user, including skipped dead ones, so each
			// player keeps the same number.
			var localPlayer = 0;
			foreach (var user in LocalUserManager.readOnlyLocalUsersList) {
				localPlayer++;
				var body = user.cachedBody;
				if (body == null || body.healthComponent == null || !body.healthComponent.alive) continue;
				var escape = zone.EscapeDistance(body.corePosition);
				// A NaN distance produces no row for that player.
				if (float.IsNaN(escape)) continue;
				var safe = escape <= 0.0f;
				GUI.color = safe ? new Color(0.30f, 1.0f, 0.55f, 1.0f) : new Color(1.0f, 0.75f, 0.15f, 1.0f);
				var prefix = LocalUserManager.readOnlyLocalUsersList.Count > 1 ? "PLAYER " + localPlayer + " — " : "";
				var advice = safe ? "SAFE — OUTSIDE THE BLAST" : "EVACUATE — " + Mathf.CeilToInt(escape) + " m TO SAFETY  |  FOLLOW GREEN BEAM";
				GUI.Box(new Rect(left, top + row++ * 42.0f, width, 40.0f), prefix + advice, style);
			}
			if (++shown >= 4) break;
		}
		// Resets the tint so later GUI drawing is not coloured.
		GUI.color = Color.white;
	}

	/// <summary>
	/// With an expected object, clearing happens only if that object is still the current root. A
	/// stale root destroyed after a new one was built therefore cannot wipe the new state.
	/// ReferenceEquals avoids Unity's destroyed-object equality. The root is only forgotten here,
	/// not destroyed.
	/// </summary>
	internal static void SceneEnded(GameObject expected = null) {
		if (!ReferenceEquals(expected, null) && !ReferenceEquals(root, expected)) return;
		foreach (var item in warnings.Values) if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		foreach (var item in cores.Values) if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		foreach (var item in danger.Values) if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		foreach (var item in singleSounds) if (item != null) item.Release();
		foreach (var item in pylonVoices.Values) if (item != null) item.Release();
		pylonVoices.Clear(); pylonStart.Clear(); warnings.Clear(); cores.Clear(); danger.Clear();
		singleSounds.Clear(); exploded.Clear(); voiced.Clear(); BehemothMegaBombFx.ResetScene();
		root = null;
		healthVisualError = false;
		BehemothCoreMessage.Reset();
	}

	/// <summary>
	/// The root is captured first because SceneEnded nulls it. The later Destroy then triggers
	/// OnDestroy, whose SceneEnded call returns early because root is already null.
	/// </summary>
	internal static void Shutdown() {
		var value = root;
		SceneEnded();
		if (value != null) UnityEngine.Object.Destroy(value);
	}
}

public sealed class BehemothCoreClientRuntime : MonoBehaviour {
	private void OnGUI() {
		if (Run.instance != null) BehemothCoreFx.DrawCountdowns();
	}

	/// <summary>
	/// Self-destruction outside a run triggers OnDestroy, which clears all effect state.
	/// </summary>
	private void Update() {
		if (Run.instance == null) {
			UnityEngine.Object.Destroy(gameObject);
		}
	}

	private void OnDestroy() {
		BehemothCoreFx.SceneEnded(gameObject);
	}
}

/// <summary>Local health-threshold warning observer; damage remains server authoritative.</summary>
public sealed class BehemothHealthClientMonitor : MonoBehaviour {
	private float nextHealthCheck;

	/// <summary>
	/// Throttles health checks to one every 0.2 s.
	/// </summary>
	private void Update() {
		if (Run.instance == null) return;
		if (Time.time < nextHealthCheck) return;
		nextHealthCheck = Time.time + 0.200f;
		BehemothCoreFx.RefreshHealthWarnings();
	}
}

[DefaultExecutionOrder(-500)]
public sealed class BehemothCoreManager : MonoBehaviour {
	/// <summary>
	/// Reference count of active cores per master. Original stores the preventGameOver value to
	/// restore when the count reaches zero.
	/// </summary>
	private sealed class Hold {
		internal CharacterMaster Master;
		internal bool Original;
		internal int Count;
	}

	/// <summary>
	/// A snapshot of the dead body's pose, team, damage and scene, taken at death so the blast does
	/// not depend on the body surviving.
	/// </summary>
	private sealed class Entry {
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

	private static BehemothCoreManager instance;
	/// <summary>
	/// Pre-incremented before each use, so core ids start at 1 and are unique across manager
	/// instances.
	/// </summary>
	private static uint nextCore;
	private readonly Dictionary<uint, Entry> entries = new Dictionary<uint, Entry>();
	private readonly Dictionary<CharacterMaster, Hold> holds = new Dictionary<CharacterMaster, Hold>();
	/// <summary>
	/// Reused for each blast so every health component is hit at most once per detonation.
	/// </summary>
	private readonly HashSet<HealthComponent> hitOnce = new HashSet<HealthComponent>();
	private BehemothDeathSubscription deathSubscription;

	private void Awake() {
		instance = this;
		deathSubscription = BehemothDeathSubscription.Bind(OnCharacterDeath);
		Run.onRunDestroyGlobal += OnRunDestroyed;
	}

	/// <summary>
	/// Exceptions are logged here so a failure does not escape the death event.
	/// </summary>
	private void OnCharacterDeath(DamageReport report) {
		try {
			if (report != null && report.victimBody != null &&
				report.victimBody.GetComponent<BehemothCoreMonitor>() != null) {
				BeginDeath(report.victimBody);
			}
		} catch (Exception e) {
			BehemothPlugin.Log.LogError("Behemoth core death event failed: " + e);
		}
	}

	/// <summary>
	/// Runs on the server only, and only for a body that is already dead. Latch prevents a second
	/// meltdown for the same monitor. If Begin throws, Unlatch lets a later call retry, and the
	/// exception is rethrown.
	/// </summary>
	internal static void BeginDeath(CharacterBody body) {
		if (!NetworkServer.active || Run.instance == null || body == null ||
			body.healthComponent == null || body.healthComponent.alive) return;
		if (instance == null) throw new InvalidOperationException("Behemoth core runtime is unavailable.");
		var monitor = body.GetComponent<BehemothCoreMonitor>();
		if (monitor == null || !monitor.Latch()) return;
		try { instance.Begin(body, monitor); }
		catch { monitor.Unlatch(); throw; }
	}

	private void Begin(CharacterBody body, BehemothCoreMonitor monitor) {
		var locator = body.GetComponent<ModelLocator>();
		var driver = body.GetComponent<BehemothBodyDriver>();
		var identity = body.GetComponent<NetworkIdentity>();
		// OwnerId falls back to 0 without a NetworkIdentity, which clients resolve to no body.
		var entry = new Entry {
			Id = ++nextCore, OwnerId = identity ? identity.netId.Value : 0U,
			Body = body, Master = body.master, Run = Run.instance,
			Scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle,
			SceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
			Position = body.transform.position, Scale = BehemothConfig.EffectiveScale,
			Angles = (locator != null && locator.modelBaseTransform != null)
				? locator.modelBaseTransform.eulerAngles : body.transform.eulerAngles,
			Damage = BehemothCoreRules.Damage(body.damage),
			Team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
			Clock = new BehemothCoreClock(BehemothCorePlan.Data.voiceSeconds)
		};
		// Turret yaw, gun pitch and hub speed are captured so clients can pose the core effect
		// like the dead machine.
		if (driver != null && driver.Rig != null) {
			entry.Yaw = driver.Rig.turretYaw ? driver.Rig.turretYaw.localEulerAngles.y : 0.0f;
			entry.HubSpeed = driver.Rig.yawDegreesPerSecond;
			entry.Pitch = driver.Rig.gunPitch ? driver.Rig.gunPitch.localEulerAngles.x : 0.0f;
		}
		// DeathCore lets DestroyDeadBody remove the body only for the core that this death
		// started.
		monitor.DeathCore = entry.Id;
		entries.Add(entry.Id, entry);
		Acquire(entry.Master);
		monitor.ClearWarning();
		Broadcast(entry, BehemothCoreKind.Countdown);
		BehemothPlugin.Log.LogInfo("Behemoth meltdown " + entry.Id + ": 50 s countdown, voice " +
			BehemothCorePlan.Data.voiceSeconds + " s, blast damage=" +
			entry.Damage + ", radius=250 m.");
	}

	/// <summary>
	/// The first hold reads preventGameOver, then forces it true. Later holds only increment the
	/// count. With two cores on one master the count is 2, so the first Release leaves the flag
	/// set.
	/// </summary>
	private void Acquire(CharacterMaster master) {
		if (master == null) return;
		if (holds.TryGetValue(master, out var hold)) { ++hold.Count; return; }
		hold = new Hold { Master = master, Original = (BehemothApi.Get(master, "preventGameOver") as bool?) == true, Count = 1 };
		holds.Add(master, hold);
		if (!BehemothApi.TrySet(master, "preventGameOver", true)) {
			BehemothPlugin.Log.LogWarning("Behemoth could not hold the run open: CharacterMaster.preventGameOver unavailable.");
		}
	}

	/// <summary>
	/// ReferenceEquals lets a destroyed master, which is Unity-null but not C#-null, still be
	/// removed from holds. The flag is restored only when the master object is alive.
	/// </summary>
	private void Release(CharacterMaster master) {
		if (ReferenceEquals(master, null) || !holds.TryGetValue(master, out var hold)) return;
		if (--hold.Count > 0) return;
		if (master != null) BehemothApi.TrySet(master, "preventGameOver", hold.Original);
		holds.Remove(master);
	}

	private void FixedUpdate() { Step(Time.fixedDeltaTime); }

	/// <summary>
	/// On a non-server instance, any entries are cancelled. On the server, preventGameOver is
	/// reasserted every step. If something else cleared it, Original becomes false so that Release
	/// restores false.
	/// </summary>
	internal void Step(float dt) {
		if (!NetworkServer.active) {
			if (entries.Count > 0) CancelAll();
			return;
		}
		foreach (var hold in holds.Values) {
			if (!hold.Master) continue;
			if (BehemothApi.Get(hold.Master, "preventGameOver") is bool current && !current) hold.Original = false;
			BehemothApi.TrySet(hold.Master, "preventGameOver", true);
		}
		// Iterates a snapshot because Remove edits entries. ContainsKey skips entries removed
		// earlier in the same step.
		foreach (var entry in entries.Values.ToArray()) {
			if (!entries.ContainsKey(entry.Id)) continue;
			if (entry.Run == null || entry.Run != Run.instance || entry.Scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle) {
				Remove(entry, true);
				continue;
			}
			// Voice, Blast and Complete are flags and can all fire in one step. They are handled
			// in that order.
			var events = entry.Clock.Advance(dt);
			if ((events & BehemothCoreEvents.Voice) != 0) Broadcast(entry, BehemothCoreKind.Voice);
			// The explosion is broadcast before any damage. The wall and the damage each get their
			// own try, so a failure in one still lets the other run and lets the body be
			// destroyed.
			if ((events & BehemothCoreEvents.Blast) != 0) {
				Broadcast(entry, BehemothCoreKind.Explosion);
				try {
					BehemothMegaBombWallDamage.Start(
						entry.Body, entry.Position, entry.Damage / BehemothCoreRules.DamageCoefficient,
						BehemothMegaBombWallRules.PlayerScale, entry.Team,
						true, entry.Master);
				}
				catch (Exception e) { BehemothPlugin.Log.LogError("Mega Bomb white-wall creation failed: " + e); }
				try { ApplyDamage(entry); } catch (Exception e) { BehemothPlugin.Log.LogError("Behemoth meltdown " + entry.Id + " damage failed: " + e); }
				DestroyDeadBody(entry);
			}
			if ((events & BehemothCoreEvents.Complete) != 0) Remove(entry, false);
			else {
				// Until the blast, the countdown is re-sent every 0.75 s with the current age so
				// clients stay in sync or catch up.
				entry.Heartbeat += dt;
				if (!entry.Clock.BlastSent && entry.Heartbeat >= 0.75f) {
					entry.Heartbeat = 0.0f;
					Broadcast(entry, BehemothCoreKind.Countdown);
				}
			}
		}
	}

	private static void Broadcast(Entry entry, BehemothCoreKind kind) {
		BehemothCoreMessage.Broadcast(new BehemothCoreMessage {
			Kind = kind, Scene = entry.SceneName, Core = entry.Id, Owner = entry.OwnerId,
			Position = entry.Position, HullAngles = entry.Angles, Scale = entry.Scale,
			Age = entry.Clock.Age, TurretYaw = entry.Yaw, GunPitch = entry.Pitch,
			HubSpeed = entry.HubSpeed
		});
	}

	/// <summary>
	/// Only None and Neutral teams are skipped, so the core's own team is hit too. OnHitEnemy fires
	/// only for other teams, while OnHitAll fires for every hit that was not rejected. The hits
	/// count includes rejected hits that did not throw.
	/// </summary>
	private void ApplyDamage(Entry entry) {
		if (!NetworkServer.active || entry.Run != Run.instance || entry.Scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle) return;
		hitOnce.Clear();
		var attacker = entry.Body ? entry.Body.gameObject : (entry.Master ? entry.Master.GetBodyObject() : null);
		var hits = 0;
		// Iterate a snapshot: stock health/death code may destroy bodies, which
		// mutates CharacterBody.readOnlyInstancesList during the enumeration.
		foreach (var body in CharacterBody.readOnlyInstancesList.ToArray()) {
			if (!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent) continue;
			var team = body.teamComponent.teamIndex;
			if (team == TeamIndex.None || team == TeamIndex.Neutral) continue;
			var delta = body.corePosition - entry.Position;
			if (!BehemothCoreRules.InBlast(delta.x, delta.y, delta.z)) continue;
			if (!hitOnce.Add(body.healthComponent)) continue;
			var damage = new DamageInfo {
				attacker = attacker, inflictor = gameObject, damage = entry.Damage,
				position = body.corePosition, crit = false, procCoefficient = 0.0f,
				damageColorIndex = DamageColorIndex.Bleed
			};
			try {
				body.healthComponent.TakeDamage(damage);
				++hits;
				if (!damage.rejected && GlobalEventManager.instance) {
					if (team != entry.Team) GlobalEventManager.instance.OnHitEnemy(damage, body.gameObject);
					GlobalEventManager.instance.OnHitAll(damage, body.gameObject);
				}
			} catch (Exception e) { BehemothPlugin.Log.LogError("Behemoth core hit failed for " + body.name + ": " + e); }
		}
		BehemothPlugin.Log.LogInfo("Behemoth meltdown " + entry.Id +
			" detonated once: " + hits + " targets within 250 m, damage=" + entry.Damage +
			" (50,000%).");
	}

	/// <summary>
	/// The body is destroyed only when it is dead and its monitor still points to this core.
	/// </summary>
	private static void DestroyDeadBody(Entry entry) {
		if (!NetworkServer.active || entry.Body == null || entry.Body.healthComponent == null || entry.Body.healthComponent.alive) return;
		var monitor = entry.Body.GetComponent<BehemothCoreMonitor>();
		if (monitor != null && monitor.DeathCore == entry.Id) NetworkServer.Destroy(entry.Body.gameObject);
	}

	/// <summary>
	/// A second removal returns early, so Cancel is never broadcast twice and the hold is released
	/// once. Normal completion sends no Cancel.
	/// </summary>
	private void Remove(Entry entry, bool canceled) {
		if (!entries.Remove(entry.Id)) return;
		if (canceled) Broadcast(entry, BehemothCoreKind.Cancel);
		Release(entry.Master);
	}

	private void OnRunDestroyed(Run run) { CancelAll(); }

	private void CancelAll() {
		foreach (var entry in entries.Values.ToArray()) Remove(entry, true);
	}

	/// <summary>
	/// Cancelling here broadcasts Cancel for every live core and releases all holds. The static
	/// instance is cleared only if it still points to this manager.
	/// </summary>
	private void OnDestroy() {
		deathSubscription?.Dispose();
		deathSubscription = null;
		Run.onRunDestroyGlobal -= OnRunDestroyed;
		CancelAll();
		if (instance == this) instance = null;
	}
}
}
