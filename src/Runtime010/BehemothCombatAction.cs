/*
 * Declares the combat actions as an int-backed enum, with Empty as zero and so the default,
 * followed by primary, secondary, storm and mega laser actions.
 */
using BepInEx;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using R2API;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.Projectile;
using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using TemporaryEffectPrefabs;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace NormeRix.Behemoth.Runtime010
{
    public enum BehemothCombatAction : int
    {
        Empty, Primary, Secondary, Storm, MegaLaser
    }
}
