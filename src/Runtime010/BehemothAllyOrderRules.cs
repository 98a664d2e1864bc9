/*
 * Decides whether an ally scouts or guards, and derives its search radius, engagement limit and
 * target ranking from that choice.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothAllyOrderRules
    {
        internal const int GuardCount = 2;
        internal const float GuardThreatRange = 600f;
        internal const float ScoutSearchRange = 2400f;
        internal const float ArriveRange = 12f;
        internal const float OrderLifetime = 35f;

        /// <summary>
        /// Artillery, turrets and drop zones always guard. Other kinds scout only while at least
        /// GuardCount (2) guards are alive.
        /// </summary>
        internal static bool Scout(BehemothAllyKind kind, int livingGuards)
        {
            return kind != BehemothAllyKind.Artillery && kind != BehemothAllyKind.Turret &&
                kind != BehemothAllyKind.DropZone && livingGuards >= GuardCount;
        }

        /// <summary>
        /// The search radius is never smaller than the kind's combat range. A scout searches at
        /// least 2400 units and a guard at least 600.
        /// </summary>
        internal static float SearchRange(BehemothAllyKind kind, bool scout)
        {
            return scout ? Math.Max(ScoutSearchRange, BehemothAllyCombatRules.Range(kind)) :
                Math.Max(GuardThreatRange, BehemothAllyCombatRules.Range(kind));
        }

        /// <summary>
        /// A scout may engage at any distance, but a guard only while its anchor distance is at
        /// most 600.
        /// </summary>
        internal static bool CanEngage(bool scout, float anchorDistance)
        {
            return scout || anchorDistance <= GuardThreatRange;
        }

        /// <summary>
        /// Scouts rank a target by its squared distance to themselves, and guards rank it by its
        /// squared distance to the player. Comparing squared values keeps the same order as
        /// comparing true distances.
        /// </summary>
        internal static float TargetScore(bool scout, float ownDistanceSquared, float playerDistanceSquared)
        {
            return scout ? ownDistanceSquared : playerDistanceSquared;
        }
    }
}
