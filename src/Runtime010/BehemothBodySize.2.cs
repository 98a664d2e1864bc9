/*
 * Returns currentDefault when saved matches either of two exact values within .00001, and
 * otherwise returns saved unchanged.
 */
using System;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothBodySize
    {
        internal static float Migrate(float saved, float currentDefault)
        {
            return Math.Abs(saved - 1.012f) < .00001f || Math.Abs(saved - 1.1f) < .00001f
                ? currentDefault
                : saved;
        }
    }
}
