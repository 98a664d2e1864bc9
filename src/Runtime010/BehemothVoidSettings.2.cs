using System;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API.Networking;
using RoR2;
#if CHFS || BEHEMOTH_REBUILD
using RoR2.Orbs;
#endif
using RoR2.CharacterAI;
using RoR2.Navigation;
using NormeRix.Config;
using UnityEngine;
using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothVoidSettings {
    internal static ConfigEntry<bool> VoidEnabled;
    internal static ConfigEntry<float> VoidDelay, VoidInterval, VoidChance, VoidGold;
    internal static ConfigEntry<int> VoidCap;
    internal static void Initialize(ConfigFile c) {
        VoidEnabled = c.Bind("Void pursuit","Enabled",true,"Host: independent Reaver/Jailer/Devastator patrols on combat stages while a living player Behemoth is present. No shared director pools, credits or AI patches. Enabled expansions and native population/placement limits apply.");
        VoidDelay = Bind(c,"Opening delay (s)",15f,5f,180f,"Delay before one of each available species is queued for the opening hunt.");
        VoidInterval = Bind(c,"Patrol interval (s)",60f,15f,300f,"Time between additional patrol rolls.");
        VoidChance = Bind(c,"Patrol chance (%)",75f,0f,100f,"Chance per additional patrol roll; the opening hunt is guaranteed subject to valid placement.");
        VoidCap = c.Bind("Void pursuit","Maximum living hunters",6,new ConfigDescription("Cap across Behemoth's own hunters and all Behemoths. Other mods' enemies do not count toward this cap.",new AcceptableValueRange<int>(1,24)));
        VoidGold = Bind(c,"Missing Void kill reward (base gold)",25f,0f,1000f,"Host: native kill reward for otherwise zero-reward hostile Void NPCs while a Behemoth attracts hunters. Scales with difficulty; existing nonzero rewards stay intact. Set 0 to disable reward completion.");
    }
    static ConfigEntry<float> Bind(ConfigFile c,string key,float value,float min,float max,string description) => c.Bind("Void pursuit",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max)));
}
}
