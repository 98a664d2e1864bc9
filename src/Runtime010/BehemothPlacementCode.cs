/*
 * Declares the byte-sized result of a placement check: Fits, which is zero and the default, or one
 * reason a spot was refused.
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
    internal enum BehemothPlacementCode : byte
    {
        Fits, NoGround, TooSteep, Unsupported, Blocked, OutOfRange, TooClose, InvalidPoint
    }
}
