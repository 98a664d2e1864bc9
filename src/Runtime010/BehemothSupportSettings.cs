/*
 * Binds the mod's BepInEx settings for the drop zone, shield, side armor, enemy control, audio,
 * visuals, interaction and hub into static fields. Every field stays null until Initialize runs,
 * so it must be called before any code reads them. Float settings go through a helper that
 * attaches an inclusive allowed range. The four cooldowns are built from fixed numbers and never
 * touch the config file.
 */
using System;
using BepInEx.Configuration;
using Path = System.IO.Path;
using UnityEngine;
using System.Linq;
using R2API;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothSupportSettings
    {
        internal static ConfigEntry<bool> MegaronDropZone;
        internal static ConfigEntry<bool> TransferAlliedDamage,ProtectGenerator,StartShieldOn,VoidBypass,SideArmorEnabled,EnemyControlEnabled;
        /// <summary>
        /// These are created in Initialize from literal values rather than bound to the config
        /// file. ShieldCooldownPenalty sits here, while the shield's movement penalty is a float
        /// config entry.
        /// </summary>
        internal static BehemothFixedCooldown LightningCooldown,SupportCooldown,UltimateCooldown,ShieldCooldownPenalty;
        internal static ConfigEntry<KeyboardShortcut> ShieldToggleKey;
        internal static ConfigEntry<float> ReflectionPercent,ShieldRadius,UltimateRadius,UltimateDuration,LightningRange,LightningCoefficient,HubSpin,HubVolume,DropZoneInterval,ShieldVolume,ShieldSoundRange,ShieldFade,ShieldOpacity,ShieldFlowSpeed,ShieldSpeedPenalty,EnemySlow,EnemyStunInterval,EnemyStunDuration,InteractionPadding,PickupPadding;
        /// <summary>
        /// Each Bind call returns the value already saved in the file, or writes the given default
        /// when the key is missing.
        /// </summary>
        internal static void Initialize(ConfigFile c)
        {
            // This is a plain boolean with no range, unlike the float settings bound through the
            // helper.
            MegaronDropZone=c.Bind("Friendly vehicles","Enable Megaron drop zone",true,"G turret and J drop-zone placement also work on the separately installed Megaron survivor. Restart after enabling this integration. All peers need this same Behemoth update. Does not add Behemoth moves, shields or camera settings to Megaron or other survivors.");
            // Allowed range is 5 to 300 seconds; values outside the range are clamped by BepInEx.
            DropZoneInterval=Bind(c,"Friendly vehicles","Drop-zone spawn interval (s)",30f,5f,300f,"Host: seconds between drop-zone tank spawn attempts. Changes update active zones. The six-living-tank limit remains in effect.");
            // A boolean switch only; the halving and transfer it describes are done by other code
            // that reads this entry.
            TransferAlliedDamage=c.Bind("Shield","Transfer ally damage to generator",true,"Host: halve incoming non-Void damage inside the dome, then transfer the remaining hit to the nearest live generator. The generator's native armor and barriers still apply; side plates do not absorb transfers. No transfer outside the dome or after its generator dies.");
            ReflectionPercent=Bind(c,"Shield","Reflected damage (%)",5f,0f,100f,"Host: reflect 5% of the dome-reduced incoming hit to a living hostile attacker. No critical strike, on-hit proc or reflection chain. Void bypass rules still apply.");
            ProtectGenerator=c.Bind("Shield","Protect the generator itself",false,"Optional host setting. Off by default: only allies receive 50% dome damage reduction; the tank has permanent side armor. Void bypass rules still apply.");
            StartShieldOn=c.Bind("Shield","Activate on spawn",true,"Host setting. Continuous 100 m support on spawn. K toggles it; R also activates and expands the sphere.");
            VoidBypass=c.Bind("Shield","Void attacks bypass shields",true,"Host: Void-team/recognized Void enemies and Void execution damage bypass dome protection and side absorption. Other damage is blocked at the side plates without a shield-health limit.");
            SideArmorEnabled=c.Bind("Side armor","Indestructible side shields",true,"Host: absorb attacks contacting the modeled side shields; no shield resource can be overwhelmed. Exposed chassis remains vulnerable; Void bypass is separate.");
            EnemyControlEnabled=c.Bind("Enemy control","Enabled",true,"Host: enemies can freely enter the dome. Inside they are slowed and periodically stunned; native boss/stun immunities remain respected.");
            ShieldToggleKey=c.Bind("Shield","Toggle key",new KeyboardShortcut(KeyCode.K),"Toggle dome protection. Available only on the local Behemoth; blocked while typing or using a menu/teleport selector.");
            // A saved shortcut of bare G is reset to K, while G with a modifier is kept. G is the
            // turret key named in the drop-zone description.
            if(ShieldToggleKey.Value.MainKey==KeyCode.G&&!ShieldToggleKey.Value.Modifiers.Any()) ShieldToggleKey.Value=new KeyboardShortcut(KeyCode.K);
            ShieldRadius=Bind(c,"Shield","Passive radius (m)",100f,25f,400f,"Host: normal active sphere radius.");
            // The minimum of 100 m is below the passive maximum of 400 m, so the emitter takes the
            // larger of the two radii when the ultimate starts.
            UltimateRadius=Bind(c,"Shield","Ultimate radius (m)",200f,100f,600f,"Configurable test default for R: expanded sphere with continuous ally lightning tethers.");
            // The ultimate cooldown is fixed at 90 and is not configurable, unlike the duration
            // bound on the same line.
            UltimateDuration=Bind(c,"Shield","Ultimate duration (s)",30f,1f,180f,"Configurable R duration. Returns to the prior normal-shield state afterward; K can deactivate it early.");UltimateCooldown=new BehemothFixedCooldown(90);
            // The speed penalty is configurable from 0 to 90 percent, but the paired cooldown
            // penalty is fixed at 15.
            ShieldSpeedPenalty=Bind(c,"Shield penalties","Movement penalty (%)",15f,0f,90f,"Host: 15% slower while the dome is active. Clears when deactivated.");ShieldCooldownPenalty=new BehemothFixedCooldown(15);
            ShieldVolume=Bind(c,"Shield audio","Volume (%)",18f,0f,200f,"Local shield-only volume. Faint by default; follows the shield's fade envelope.");
            ShieldSoundRange=Bind(c,"Shield audio","Audible range beyond sphere (m)",160f,20f,1000f,"Local: sound fades with distance outside the sphere and reaches zero beyond this additional range.");
            ShieldFade=Bind(c,"Shield visuals","Fade time (s)",2.5f,.25f,10f,"Local fade-in and fade-out for the sphere and its hum.");
            ShieldOpacity=Bind(c,"Shield visuals","Opacity",.10f,.01f,.5f,"Local red flow intensity. Does not change protection.");
            ShieldFlowSpeed=Bind(c,"Shield visuals","Flow speed",.05f,.005f,.30f,"Local scrolling speed for the two supplied shield band textures.");
            // The minimum is written as the integer 0 and converts to float.
            EnemySlow=Bind(c,"Enemy control","Slow (%)",40f,0,90f,"Host: movement penalty to hostile units inside an active dome.");
            // Range is 1 to 20 seconds, so a stun schedule can never run faster than one stun per
            // second.
            EnemyStunInterval=Bind(c,"Enemy control","Stun interval (s)",4f,1f,20f,"Host: first stun after this interval inside, then once per interval; overlapping domes share the schedule.");
            EnemyStunDuration=Bind(c,"Enemy control","Stun duration (s)",.75f,.1f,3f,"Host: native stun duration. Boss and mod stun immunities are respected.");
            InteractionPadding=Bind(c,"Interaction","Reach beyond hull (m)",8f,2f,25f,"Local/native E interaction reach: half the chassis diagonal plus this margin, for chests, shrines and other interactables.");
            PickupPadding=Bind(c,"Interaction","Pickup padding (m)",1f,0f,5f,"Additional pickup-trigger margin around the rotating tread footprint; items still use their normal team/purchase rules.");
            // The support cooldown is fixed at 25 and the lightning cooldown below it at 0.7;
            // neither appears in the config file.
            SupportCooldown=new BehemothFixedCooldown(25);
            LightningCooldown=new BehemothFixedCooldown(.7f);
            LightningRange=Bind(c,"Hub","Lightning range (m)",200f,10f,1000f,"Red lightning emitted from the hub.");
            LightningCoefficient=Bind(c,"Hub","Lightning damage coefficient",1f,.05f,100f,"1 is 100% damage. Test tuning.");
            HubVolume=Bind(c,"Hub","Hum volume (%)",10f,0f,100f,"Quiet persistent local hub hum; independent of dome activation. Fades with hub power on death.");
            // The 1 and 90 bounds are integers that convert to float.
            HubSpin=Bind(c,"Hub","Rotation (degrees per second)",12f,1,90,"Independent rotation. Footage-based test tuning; not recovered from the stationary HUB.cfg.");
        }
        /// <summary>
        /// Wraps the default in a ConfigDescription whose AcceptableValueRange includes both min
        /// and max.
        /// </summary>
        static ConfigEntry<float> Bind(ConfigFile c,string s,string k,float v,float min,float max,string d) { return c.Bind(s,k,v,new ConfigDescription(d,new AcceptableValueRange<float>(min,max))); }
    }
}
