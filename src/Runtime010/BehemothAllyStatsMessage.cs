/*
 * Carries a per-ally stat snapshot from the server to clients and hands it to that ally's
 * BehemothAllyScaling. Broadcast sends one message to each client connection. On receipt the
 * message is checked for scope and sane values. It is then delivered at once if the ally object
 * already exists locally, or parked in a static buffer keyed by network id. When the ally's
 * scaling later calls Consume, a parked snapshot is handed over only if it is under ten seconds
 * old. Clear empties the buffer and re-arms the one-time send warning.
 */
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothAllyStatsMessage : INetMessage, ISerializableObject {
	static readonly Dictionary<uint, BehemothAllyStatsMessage> pending = new Dictionary<uint, BehemothAllyStatsMessage>();
	static bool warned;

	internal BehemothCastScope Scope;
	internal uint Unit;
	internal uint Sequence;
	internal BehemothOwnerBonuses Bonuses;
	float receivedAt;

	/// <summary>
	/// Field order must match Deserialize exactly: scope, unit id, sequence, then the ten bonus
	/// floats from Level to CritDamage.
	/// </summary>
	public void Serialize(NetworkWriter w) {
		Scope.Write(w); w.Write(Unit); w.Write(Sequence); var b = Bonuses;
		w.Write(b.Level); w.Write(b.Health); w.Write(b.Damage); w.Write(b.Armor); w.Write(b.Shield);
		w.Write(b.Regen); w.Write(b.Crit); w.Write(b.AttackSpeed); w.Write(b.MoveSpeed); w.Write(b.CritDamage);
	}

	public void Deserialize(NetworkReader r) {
		Scope = BehemothCastScope.Read(r); Unit = r.ReadUInt32(); Sequence = r.ReadUInt32();
		Bonuses = new BehemothOwnerBonuses {
			Level = r.ReadSingle(), Health = r.ReadSingle(), Damage = r.ReadSingle(), Armor = r.ReadSingle(), Shield = r.ReadSingle(),
			Regen = r.ReadSingle(), Crit = r.ReadSingle(), AttackSpeed = r.ReadSingle(), MoveSpeed = r.ReadSingle(), CritDamage = r.ReadSingle()
		};
	}

	bool Valid() {
		var b = Bonuses;
		// Level must be finite and at least 1, and the unit id nonzero; the other nine bonuses may
		// be zero but not negative, NaN or infinite.
		if (!BehemothRules.Finite(b.Level) || b.Level < 1f || Unit == 0) return false;
		foreach (var value in new[] { b.Health, b.Damage, b.Armor, b.Shield, b.Regen, b.Crit, b.AttackSpeed, b.MoveSpeed, b.CritDamage })
			if (!BehemothRules.Finite(value) || value < 0f) return false;
		return true;
	}

	public void OnReceived() {
		// A host already holds the values it sent, so only pure clients apply snapshots.
		if (NetworkServer.active || !Scope.Matches(BehemothCastScope.Current) || !Valid()) return;
		var go = ClientScene.FindLocalObject(new NetworkInstanceId(Unit));
		var scaling = go ? go.GetComponent<BehemothAllyScaling>() : null;
		if (scaling) scaling.Receive(this);
		else {
			receivedAt = Time.time;
			// Only a higher sequence replaces a parked snapshot for the same unit; an equal or
			// older one is dropped. Once 256 units are parked, the whole buffer is discarded
			// rather than evicting a single entry.
			if (pending.TryGetValue(Unit, out var current) && current.Sequence >= Sequence) return;
			if (pending.Count >= 256) pending.Clear();
			pending[Unit] = this;
		}
	}

	internal static void Consume(BehemothAllyScaling scaling, CharacterBody b) {
		var identity = b.GetComponent<NetworkIdentity>();
		if (!identity || !pending.TryGetValue(identity.netId.Value, out var m)) return;
		// The entry is removed even when it is too old or from another scope, so a stale snapshot
		// is never retried.
		pending.Remove(identity.netId.Value);
		if (Time.time - m.receivedAt <= 10f && m.Scope.Matches(BehemothCastScope.Current)) scaling.Receive(m);
	}

	internal static void Broadcast(BehemothAllyStatsMessage m) {
		if (!NetworkServer.active) return;
		foreach (var connection in NetworkServer.connections) {
			if (connection == null) continue;
			// Only the first send failure is logged, until Clear resets the flag.
			try { m.Send(connection); }
			catch (Exception exception) { if (!warned) { warned = true; BehemothPlugin.Log.LogWarning("Ally stat snapshot delivery: " + exception.Message); } }
		}
	}

	internal static void Clear() { pending.Clear(); warned = false; }
}
}
