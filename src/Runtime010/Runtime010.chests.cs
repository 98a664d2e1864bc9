/*
 * Defines the serializable shapes of citizen data: vertices, textured surfaces, and clips made of
 * per-frame float arrays. It also holds a scope value naming the current run, stage and scene,
 * which can be written to and read from the network. A radar lists chests still open for purchase
 * and flags legendary ones, keeping a static contact list that changes only through Refresh and
 * Clear.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
    [Serializable]
    internal sealed class CitizenData {
        public int schema;
        public float height;
        public Vector3[] vertices;
        public CitizenSurface[] surfaces;
        public CitizenClip[] clips;
    }

    [Serializable]
    internal sealed class CitizenSurface {
        public int[] indices;
        public Vector2[] uv;
        public string texture, emission;
    }

    [Serializable]
    internal sealed class CitizenClip {
        public string name;
        public float seconds;
        public CitizenFrame[] frames;
    }

    [Serializable]
    internal sealed class CitizenFrame { public float[] xyz; }

    internal struct BehemothCastScope {
        internal ulong Seed;
        internal uint Run, Stage;
        internal string Scene;
        /// <summary>
        /// With no run, Seed, Run and Stage are 0, and Scene is empty whenever no scene definition
        /// exists.
        /// </summary>
        internal static BehemothCastScope Current {
            get {
                var run = RoR2.Run.instance;
                var identity = run ? run.GetComponent<NetworkIdentity>() : null;
                return new BehemothCastScope {
                    Seed = (ulong)(run ? run.seed : 0L),
                    Run = identity ? identity.netId.Value : 0,
                    Stage = (uint)(run ? run.stageClearCount : 0),
                    Scene = SceneInfo.instance && SceneInfo.instance.sceneDef
                        ? SceneInfo.instance.sceneDef.cachedName : ""
                };
            }
        }
        /// <summary>
        /// Seed is not compared, so scopes with the same run identity, stage count and scene match
        /// even when their seeds differ.
        /// </summary>
        internal bool Matches(BehemothCastScope other) {
            return Run == other.Run && Stage == other.Stage && Scene == other.Scene;
        }
        /// <summary>
        /// Read must take fields in the order Write emits them: seed, run, stage, scene. A null
        /// scene is sent as an empty string.
        /// </summary>
        internal void Write(NetworkWriter w) { w.Write(Seed); w.Write(Run); w.Write(Stage); w.Write(Scene ?? ""); }
        internal static BehemothCastScope Read(NetworkReader r) {
            return new BehemothCastScope { Seed = r.ReadUInt64(), Run = r.ReadUInt32(),
                Stage = r.ReadUInt32(), Scene = r.ReadString() };
        }
    }

    internal static class BehemothChestRadar {
        private static readonly List<BehemothChestContact> contacts = new List<BehemothChestContact>();

        internal static IReadOnlyList<BehemothChestContact> Contacts { get { return contacts; } }

        internal static void Clear() { contacts.Clear(); }

        /// <summary>
        /// An opened flag that can't be read doesn't block a chest, and a chest without a
        /// PurchaseInteraction counts as available.
        /// </summary>
        internal static bool Available(ChestBehavior chest) {
            if (!chest || !chest.isActiveAndEnabled
                || BehemothApi.Get(chest, "isChestOpened") as bool? == true) return false;
            var purchase = chest.GetComponent<PurchaseInteraction>();
            return !purchase || purchase.available;
        }

        /// <summary>
        /// Rebuilds the list from scratch from the chests Unity finds, so contacts from an earlier
        /// refresh never carry over.
        /// </summary>
        internal static void Refresh() {
            contacts.Clear();
            foreach (var chest in UnityEngine.Object.FindObjectsOfType<ChestBehavior>()) {
                if (!Available(chest)) continue;
                contacts.Add(new BehemothChestContact { Chest = chest, Legendary = Legendary(chest) });
            }
        }

        /// <summary>
        /// A name or display token containing GoldChest, LegendaryChest or Chest3 is enough.
        /// Otherwise the drop table must give tier3 a positive weight and every other listed weight
        /// must be zero or unreadable. For example, tier3Weight 1 with tier2Weight 0.2 is not
        /// legendary.
        /// </summary>
        internal static bool Legendary(ChestBehavior chest) {
            var purchase = chest.GetComponent<PurchaseInteraction>();
            string text = chest.name + " " + (purchase ? purchase.displayNameToken : "");
            if (text.IndexOf("GoldChest", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("LegendaryChest", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Chest3", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var table = chest.dropTable;
            if (!table || !(BehemothApi.Get(table, "tier3Weight") is float tier3) || tier3 <= 0f) return false;
            foreach (var name in new[] { "tier1Weight", "tier2Weight", "bossWeight", "lunarEquipmentWeight",
                "lunarItemWeight", "lunarCombinedWeight", "equipmentWeight", "voidTier1Weight",
                "voidTier2Weight", "voidTier3Weight", "voidBossWeight" }) {
                if (BehemothApi.Get(table, name) is float weight && weight > 0f) return false;
            }
            return true;
        }
    }
}
