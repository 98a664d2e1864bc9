/*
 * Declares the shared enumerations, two small structs and a delegate used across the Behemoth
 * code. Most enums are byte-backed, and every enum in the first namespace fixes its member values
 * explicitly.
 */
using System;

namespace NormeRix.Behemoth
{
    public enum BehemothPilotMode : byte { Native = 0, OnFoot = 1, Driving = 2 }
    public enum BehemothLoftPhase : byte { Climb = 0, Cruise = 1, Drop = 2 }
    public enum BehemothFortressKind : byte { Wall = 0, Gate = 1, Hub = 2 }
    public enum BehemothTitanPose : byte { Idle = 0, Walk = 1, Roar = 2, Strike = 3, Die = 4, Flinch = 5, Fly = 6 }
    public enum BehemothAllyKind : byte { Turret = 0, Medium = 1, Heavy = 2, Skirmisher = 3, Artillery = 4, DropZone = 5, Megaron = 6, Titan = 7, SuicideTank = 8 }

}
namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// Members have implicit values counting from 0 in declaration order, so Primary is 0 and
    /// DeployZone is 7.
    /// </summary>
    internal enum BehemothCastKind : byte { Primary, Secondary, Teleport, Storm, ToggleShield, DeployTurret, DeployMedium, DeployZone }
    internal struct BehemothChestContact { internal RoR2.ChestBehavior Chest; internal bool Legendary; }

    /// <summary>
    /// Each member is a distinct bit, so one value can carry several events at once, for example
    /// Voice | Complete is 5, and None (0) means no event.
    /// </summary>
    [Flags] internal enum BehemothCoreEvents : byte { None = 0, Voice = 1, Blast = 2, Complete = 4 }
    public enum BehemothCombatAction : int { Empty = 0, Primary = 1, Secondary = 2, Storm = 3, MegaLaser = 4 }
    internal enum BehemothCoreKind : byte { Warning, Countdown, Voice, Explosion, Cancel, PylonCrash }
    internal enum BehemothCoreWarning : byte { Healthy, Smoke, Critical, Damaged }
    /// <summary>
    /// Values are implicit and count from 0 (Launch) in declaration order, so inserting or
    /// reordering a member changes the number of every member after it.
    /// </summary>
    public enum BehemothFxKind : byte
    {
        Launch, Impact, Expire, Teleport, TeleportRejected, StormCharge, StormStop,
        StormDetonate, StormImpact, StormLaunch, StormCancel, StormDischarge,
        LaserCharge, LaserStop, LaserFire, MegaLaserDetonate, HubLightning,
        SupportPulse, ShieldStatus, ArmorBlock, HubCharge,
        AllyShot, AllyImpact, AllyDeploy, AllyAim, AllyShellSync, CitizenBuild,
        AllyMegaronCharge, AllyMegaronStop, AllyMegaronDetonate, AllyMegaronImpact,
        AllyMegaronLaunch, AllyMegaronCancel, AllyMegaronDischarge,
        TitanPose, TitanRoar, TitanDeath, TitanExplosion, TitanStomp, TitanLightning
    }
    /// <summary>
    /// The velocity is passed by ref so a handler changes it in place for a time step of dt.
    /// </summary>
    internal delegate void BehemothMotorVelocity(ref UnityEngine.Vector3 velocity, float dt);
    internal struct BehemothTankSteer { public float Yaw; public float Throttle; }

    internal enum BehemothPlacementCode : byte { Fits, NoGround, TooSteep, Unsupported, Blocked, OutOfRange, TooClose, InvalidPoint }
}
