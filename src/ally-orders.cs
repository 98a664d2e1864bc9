/*
 * Declares the ally unit kinds and the rules for how far an ally looks for targets and how it
 * scores them. Scouts search at least ScoutSearchRange and may engage at any anchor distance,
 * while guards use their kind's combat range and engage only within GuardThreatRange of their
 * anchor.
 */
namespace NormeRix.Behemoth
{
    public enum BehemothAllyKind : byte
    {
        Turret,
        Medium,
        Heavy,
        Skirmisher,
        Artillery,
        DropZone
    }
}

namespace NormeRix.Behemoth.Runtime010
{
    using System;

    internal static class BehemothAllyOrderRules
    {
        internal const int GuardCount = 2;
        internal const float GuardThreatRange = 160f;
        internal const float ScoutSearchRange = 600f;
        internal const float ArriveRange = 12f;
        internal const float OrderLifetime = 35f;

        // Defensive units acquire local threats only, while scouts search
        // widely once enough guards remain alive.
        internal static bool Scout(BehemothAllyKind kind, int livingGuards) =>
            kind != BehemothAllyKind.Turret
            && kind != BehemothAllyKind.Artillery
            && kind != BehemothAllyKind.DropZone
            && livingGuards >= GuardCount;

        /// <summary>
        /// Example: a scout whose combat range is 200 searches 600, but one with range 800 searches
        /// 800.
        /// </summary>
        internal static float SearchRange(BehemothAllyKind kind, bool scout) =>
            scout ? Math.Max(ScoutSearchRange, BehemothAllyCombatRules.Range(kind)) : BehemothAllyCombatRules.Range(kind);

        internal static bool CanEngage(bool scout, float anchorDistance) => scout || anchorDistance <= GuardThreatRange;
        /// <summary>
        /// Scouts score by their own squared distance to a target, guards by the player's squared
        /// distance.
        /// </summary>
        internal static float TargetScore(bool scout, float ownDistanceSquared, float playerDistanceSquared) =>
            scout ? ownDistanceSquared : playerDistanceSquared;
    }
}
