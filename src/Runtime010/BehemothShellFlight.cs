/*
 * Gives the straight-line shell position at a given age, without gravity. It also gives a seeded
 * flicker factor made of two summed sines around 0.86.
 */
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothShellFlight
    {
        internal static Vector3 At(Vector3 origin, Vector3 velocity, float age)
        {
            return origin + velocity * age;
        }
        internal static float PlumePulse(float age, uint seed)
        {
            return 0.86f + 0.25f * Mathf.Sin(age * 75.398224f + seed % 31u * 0.43f)
                + 0.09f * Mathf.Sin(age * 131.94688f);
        }
    }
}
