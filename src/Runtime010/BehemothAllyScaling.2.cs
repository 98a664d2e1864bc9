/*
 * Gives an ally unit stats based on the player who owns it and keeps clients in step with the
 * server. On the server, Owner climbs the minion ownership chain to a player. Capture measures how
 * far each of that player's stats exceeds its base plus level growth and passes the result through
 * Share. FixedUpdate re-captures every half second, and when the bonuses change it recalculates
 * stats and broadcasts them; otherwise it re-broadcasts every 5 seconds. Clients keep only
 * messages with a higher sequence number and recalculate. Apply runs inside the stat hook: it
 * swaps the ally's own base stats for per-kind values and adds the shared bonuses.
 */
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010;

public sealed class BehemothAllyScaling : MonoBehaviour
{
    static bool registered;
    CharacterMaster owner;
    CharacterBody body;
    float refreshAt, resendAt;
    uint sequence, receivedSequence;
    bool received;
    internal BehemothOwnerBonuses Bonuses;

    internal static void Register()
    {
        // The flag makes repeated calls register the message type only once.
        if (registered) return;
        NetworkingAPI.RegisterMessageType<BehemothAllyStatsMessage>();
        registered = true;
    }

    internal static void Clear() => BehemothAllyStatsMessage.Clear();
    CharacterBody Body => body ? body : body = GetComponent<CharacterBody>();

    CharacterMaster Owner()
    {
        if (owner) return owner;
        var body = Body; var candidate = body ? body.master : null;
        // Climbs at most 8 owners and stops at the first one whose body is player-controlled.
        for (int index = 0; index < 8 && candidate && candidate.minionOwnership && candidate.minionOwnership.ownerMaster; ++index)
        {
            candidate = candidate.minionOwnership.ownerMaster;
            var player = candidate.GetBody();
            if (player && player.isPlayerControlled) return owner = candidate;
        }
        // With no player found, it caches the highest master reached if it climbed at all; with no
        // owner it returns null and caches nothing.
        return body && candidate != body.master ? owner = candidate : null;
    }

    internal static BehemothOwnerBonuses Capture(CharacterBody body)
    {
        // above counts levels past the first: at level 5, base plus 4 times the per-level gain is
        // taken as the unboosted stat. For example, max health 300 with base 100 and 20 per level
        // leaves 120 to pass to Share.
        float level = BehemothAllyBalance.Level(body.level); float above = level - 1;
        return new(){ Level = level,
            Health = BehemothAllyBalance.Share(body.maxHealth - (body.baseMaxHealth + body.levelMaxHealth * above)),
            Damage = BehemothAllyBalance.Share(body.damage - (body.baseDamage + body.levelDamage * above)),
            Armor = BehemothAllyBalance.Share(body.armor - (body.baseArmor + body.levelArmor * above)),
            Shield = BehemothAllyBalance.Share(body.maxShield - (body.baseMaxShield + body.levelMaxShield * above)),
            Regen = BehemothAllyBalance.Share(body.regen - (body.baseRegen + body.levelRegen * above)),
            Crit = BehemothAllyBalance.Share(body.crit - (body.baseCrit + body.levelCrit * above)),
            AttackSpeed = BehemothAllyBalance.Share(BehemothAllyBalance.PercentBonus(body.attackSpeed, body.baseAttackSpeed + body.levelAttackSpeed * above)),
            MoveSpeed = BehemothAllyBalance.Share(BehemothAllyBalance.PercentBonus(body.moveSpeed, body.baseMoveSpeed + body.levelMoveSpeed * above)),
            CritDamage = BehemothAllyBalance.Share(BehemothAllyBalance.PercentBonus(body.critMultiplier, 2)) };
    }

    internal void AssignOwner(CharacterMaster master, BehemothOwnerBonuses fallback)
    {
        // Only the server assigns owners; clients get bonuses through messages.
        if (!NetworkServer.active) return;
        // fallback stays in place when Refresh finds no player-controlled owner.
        owner = master; Bonuses = fallback; Refresh();
        var value = Body; if (!value) return;
        value.RecalculateStats();
        // Fills health and shield to the newly calculated maximums.
        if (value.healthComponent) { value.healthComponent.Networkhealth = value.healthComponent.fullHealth;
            value.healthComponent.Networkshield = value.healthComponent.fullShield; }
        Send();
    }

    bool Refresh()
    {
        var candidate = Owner(); var player = candidate ? candidate.GetBody() : null;
        if (!player || !player.isPlayerControlled) return false;
        var current = Capture(player);
        // Unchanged bonuses return false, so callers skip the recalculation and broadcast.
        if (Bonuses.Same(current)) return false;
        Bonuses = current; return true;
    }

    void FixedUpdate()
    {
        var value = Body; if (!value) return;
        // Clients hand this unit to the message type's Consume and do nothing else here.
        if (!NetworkServer.active) { BehemothAllyStatsMessage.Consume(this, value); return; }
        if (Time.time < refreshAt) return;
        // Owner stats are re-captured at most every half second.
        refreshAt = Time.time + .5f;
        if (Refresh()) { value.RecalculateStats(); Send(); }
        else if (Time.time >= resendAt) Send();
    }

    void Send()
    {
        if (!NetworkServer.active) return;
        var value = Body; var identity = value ? value.GetComponent<NetworkIdentity>() : null;
        // A unit without an assigned network id is skipped, since messages identify units by it.
        if (!identity || identity.netId.Value == 0) return;
        // Any send pushes the periodic resend 5 seconds out, so clients get a fresh copy at least
        // that often even without changes.
        resendAt = Time.time + 5;
        // A Level below 1 marks an unset level, so the body's own level is sent.
        var bonuses = Bonuses; if (bonuses.Level < 1) bonuses.Level = value.level;
        BehemothAllyStatsMessage.Broadcast(new() { Scope = BehemothCastScope.Current, Unit = identity.netId.Value,
            Sequence = ++sequence, Bonuses = bonuses });
    }

    internal void Receive(BehemothAllyStatsMessage m)
    {
        // The server ignores these messages. Clients accept the first message, then only higher
        // sequence numbers, so late or repeated messages are dropped.
        if (NetworkServer.active || received && m.Sequence <= receivedSequence) return;
        received = true; receivedSequence = m.Sequence; Bonuses = m.Bonuses;
        var value = Body; if (value) value.RecalculateStats();
    }

    internal static void Apply(CharacterBody b, BehemothAllyKind kind, RecalculateStatsAPI.StatHookEventArgs a)
    {
        // A body without this component gets default bonuses.
        var scale = b.GetComponent<BehemothAllyScaling>(); var saved = scale ? scale.Bonuses : new BehemothOwnerBonuses();
        if (NetworkServer.active && scale) { scale.Refresh(); saved = scale.Bonuses; }
        // The target level comes from the owner when known. above uses the ally's own level,
        // because it cancels the ally's own per-level growth.
        float level = saved.Level >= 1 ? saved.Level : BehemothAllyBalance.Level(b.level); float above = BehemothAllyBalance.Level(b.level) - 1;
        // Replaces base health plus growth with the per-kind value: a target of 400 against 100
        // plus 20 times 2 adds 260, plus the shared bonus.
        a.baseHealthAdd += BehemothAllyBalance.Health(kind, level) - (b.baseMaxHealth + b.levelMaxHealth * above) + saved.Health;
        // DropZone gets the per-kind damage but no share of the owner's damage.
        a.baseDamageAdd += BehemothAllyBalance.Damage(kind, level) - (b.baseDamage + b.levelDamage * above) + (kind == BehemothAllyKind.DropZone ? 0 : saved.Damage);
        a.armorAdd += BehemothAllyBalance.Armor(kind) - (b.baseArmor + b.levelArmor * above) + saved.Armor;
        a.baseShieldAdd += saved.Shield; a.baseRegenAdd += saved.Regen;
        a.attackSpeedMultAdd += saved.AttackSpeed; a.moveSpeedMultAdd += saved.MoveSpeed;
        // Turrets replace their own crit with the deployment budget's value for their level.
        if (kind == BehemothAllyKind.Turret) a.critAdd += BehemothDeploymentBudget.TurretCrit(level) - (b.baseCrit + b.levelCrit * above);
        a.critAdd += saved.Crit;
        // CommandTank crit damage is cut to 75%, and every kind is scaled by 1 plus the shared
        // crit-damage bonus.
        a.critDamageTotalMult *= (kind == BehemothAllyKind.CommandTank ? .75f : 1) * (1 + saved.CritDamage);
    }
}
