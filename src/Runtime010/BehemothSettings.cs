/*
 * Reads the Behemoth's tuning values from behemoth_settings.json in a given folder into a
 * serializable field bag and checks its plan version. It rejects any file that does not set one
 * shell for the primary and three for the secondary.
 */
using System;
using System.IO;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    [Serializable]
    internal sealed class BehemothSettings
    {
        public string version;
        public float baseHealth, baseArmor, baseDamage, shellDamageCoefficient;
        public int shellsPerTrigger, primaryShellsPerTrigger;
        public float singleShotCooldown, shellInterval, cannonCooldown;
        public float shellSpeed, shellGravity, shellLifetime, explosionRadius, targetHeightMeters, sourceToMeters;
        public float moveSpeed, teleportRange, teleportCooldown, teleportWindup;
        public float effectsVolume, engineVolume;
    }

    internal static class BehemothSettingsPlan
    {
        internal static BehemothSettings Load(string root)
        {
            BehemothSettings value = JsonUtility.FromJson<BehemothSettings>(
                File.ReadAllText(Path.Combine(root, "behemoth_settings.json")));
            // The version check runs before the null check and receives a null version when
            // parsing yields no object.
            BehemothRules.RequirePlanVersion(value == null ? null : value.version, "behemoth_settings.json");
            if (value == null || value.shellsPerTrigger != 3 || value.primaryShellsPerTrigger != 1)
                throw new InvalidDataException("Invalid Behemoth settings: expected one M1 shell and three M2 shells.");
            return value;
        }
    }
}
