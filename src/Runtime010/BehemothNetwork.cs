/*
 * Declares byte-sized codes for the casts that can be issued, from attacks and teleport to shield
 * toggling and ally deployment, and for the visual effect kinds.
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
    internal enum BehemothCastKind : byte
    {
        Primary, Secondary, Teleport, Storm, ToggleShield, DeployTurret, DeployMedium, DeployZone
    }

    public enum BehemothFxKind : byte
    {
        /// <summary>
        /// Values follow member order from Launch at zero, so inserting or reordering members
        /// shifts every later value.
        /// </summary>
        Launch, Impact, Expire, Teleport, TeleportRejected, StormCharge, StormStop,
        StormDetonate, StormImpact, StormLaunch, StormCancel, StormDischarge,
        LaserCharge, LaserStop, LaserFire, MegaLaserDetonate, HubLightning,
        SupportPulse, ShieldStatus, ArmorBlock, HubCharge,
        AllyShot, AllyImpact, AllyDeploy, AllyAim, AllyShellSync
    }
}
