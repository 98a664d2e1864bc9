/*
 * Declares small shared types: a chest paired with a legendary flag, byte-sized enums for core
 * warning states and core message kinds, a flags enum whose Voice, Blast and Complete bits can be
 * combined in one value, and a delegate that adjusts a velocity in place over a time step.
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
    internal struct BehemothChestContact
    {
        internal ChestBehavior Chest;
        internal bool Legendary;
    }

    [Flags]
    internal enum BehemothCoreEvents : byte
    {
        None = 0,
        Voice = 1,
        Blast = 2,
        Complete = 4
    }

    internal enum BehemothCoreKind : byte
    {
        Warning, Countdown, Voice, Explosion, Cancel, PylonCrash
    }

    internal enum BehemothCoreWarning : byte
    {
        Healthy, Smoke, Critical, Damaged
    }

    internal delegate void BehemothMotorVelocity(ref Vector3 velocity, float dt);
}
