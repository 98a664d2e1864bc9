/*
 * Binds the Void pursuit settings into one section of a BepInEx config file. Initialize must run
 * before anything reads these entries, because the static fields start out null.
 */
using System;
using BepInEx.Configuration;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothVoidSettings
    {
        /// <summary>
        /// Read by BehemothVoidPursuit on every tick, so a change applies while a stage is running.
        /// </summary>
        internal static ConfigEntry<bool> VoidEnabled;
        internal static ConfigEntry<float> VoidDelay;
        internal static ConfigEntry<float> VoidInterval;
        internal static ConfigEntry<float> VoidChance;
        internal static ConfigEntry<float> VoidGold;
        internal static ConfigEntry<int> VoidCap;

        internal static void Initialize(ConfigFile c)
        {
            VoidEnabled = c.Bind("Void pursuit", "Enabled", true,
                "Host: independent Reaver/Jailer/Devastator patrols on combat stages while a living player Behemoth is present. No shared director pools, credits or AI patches. Enabled expansions and native population/placement limits apply.");
            VoidDelay = Bind(c, "Opening delay (s)", 15f, 5f, 180f,
                "Delay before one of each available species is queued for the opening hunt.");
            VoidInterval = Bind(c, "Patrol interval (s)", 60f, 15f, 300f,
                "Time between additional patrol rolls.");
            VoidChance = Bind(c, "Patrol chance (%)", 75f, 0f, 100f,
                "Chance per additional patrol roll; the opening hunt is guaranteed subject to valid placement.");
            // The cap is bound directly with an int range of 1 to 24, since the helper below only
            // handles floats.
            VoidCap = c.Bind("Void pursuit", "Maximum living hunters", 6,
                new ConfigDescription("Cap across Behemoth's own hunters and all Behemoths. Other mods' enemies do not count toward this cap.",
                    new AcceptableValueRange<int>(1, 24)));
            VoidGold = Bind(c, "Missing Void kill reward (base gold)", 25f, 0f, 1000f,
                "Host: native kill reward for otherwise zero-reward hostile Void NPCs while a Behemoth attracts hunters. Scales with difficulty; existing nonzero rewards stay intact. Set 0 to disable reward completion.");
        }

        /// <summary>
        /// Every float entry shares the section and carries its own acceptable range.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile c, string key, float value, float min, float max, string description)
        {
            return c.Bind("Void pursuit", key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }
    }
}
