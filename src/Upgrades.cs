using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SmithAndSaga
{
    // Upgrade rules: max item level, per-level materials and stats, station level caps, the fixed
    // upgrade cost and the cheated flag.
    internal static class Upgrades
    {
        private static bool reported;

        /// <summary>
        /// Requirements and items already scaled, so a second database pass does not divide or
        /// multiply again.
        /// </summary>
        private static readonly HashSet<Piece.Requirement> divided = new HashSet<Piece.Requirement>();
        private static readonly HashSet<ItemDrop.ItemData.SharedData> scaled = new HashSet<ItemDrop.ItemData.SharedData>();

        /// <summary>
        /// Station name to the highest minimum station level any recipe at that station asks; the
        /// "auto" level lock.
        /// </summary>
        private static readonly Dictionary<string, int> stationMax = new Dictionary<string, int>();

        internal static void ApplyAll(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_recipes == null) return;
            int raised = 0, items = 0, requirements = 0;

            foreach (GameObject go in db.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                // Only upgradeable items; quality is only raised here, never lowered.
                if (s.m_maxQuality <= 1) continue;
                if (s.m_maxQuality < SnS.MaxItemLevel.Value) { s.m_maxQuality = SnS.MaxItemLevel.Value; raised++; }
                if (!scaled.Add(s)) continue;
                float m = SnS.StatsIncrease.Value;
                s.m_armorPerLevel *= m;
                s.m_damagesPerLevel.Modify(m);
                s.m_blockPowerPerLevel *= m;
                s.m_deflectionForcePerLevel *= m;
                s.m_durabilityPerLevel *= m;
                items++;
            }

            stationMax.Clear();
            float reduce = SnS.ResPerLevelReduce.Value;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null) continue;
                if (r.m_craftingStation != null)
                {
                    stationMax.TryGetValue(r.m_craftingStation.m_name, out int max);
                    stationMax[r.m_craftingStation.m_name] = Mathf.Max(max, r.m_minStationLevel);
                }
                if (r.m_resources == null || reduce <= 0f) continue;
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req == null || !divided.Add(req)) continue;
                    // An amount above 0 stays at least 1. Example: 5 divided by 2 gives 2.
                    if (req.m_amountPerLevel > 0) req.m_amountPerLevel = Mathf.Max(1, Mathf.FloorToInt(req.m_amountPerLevel / reduce));
                    requirements++;
                }
            }

            if (!reported)
            {
                reported = true;
                SnS.Log.LogInfo("Upgrades:\n  max item level " + SnS.MaxItemLevel.Value + ": " + raised + " items raised"
                    + "\n  per-level stats x" + SnS.StatsIncrease.Value + ": " + items + " items"
                    + "\n  per-level materials / " + reduce + ": " + requirements + " requirements"
                    + "\n  station level locks: forge " + Lock(SnS.ForgeLevelLock.Value) + ", workbench " + Lock(SnS.WorkbenchLevelLock.Value)
                    + ", other " + Lock(SnS.OtherTableLevelLock.Value) + ", upgrades " + (SnS.UpgradeStationLevel.Value > 0 ? SnS.UpgradeStationLevel.Value.ToString() : "off"));
            }
        }

        private static string Lock(int v) { return v > 0 ? v.ToString() : "auto"; }

        /// <summary>
        /// The station level a recipe may ask at most: the station's lock, or with lock 0 its real
        /// highest level. 0 means no cap.
        /// </summary>
        private static int Cap(CraftingStation station)
        {
            if (station == null) return 0;
            int lockLevel = station.m_name == "$piece_forge" ? SnS.ForgeLevelLock.Value
                : station.m_name == "$piece_workbench" ? SnS.WorkbenchLevelLock.Value
                : SnS.OtherTableLevelLock.Value;
            if (lockLevel > 0) return lockLevel;
            return stationMax.TryGetValue(station.m_name, out int max) ? max : 0;
        }

        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class StationLevel
        {
            private static void Postfix(Recipe __instance, int quality, ref int __result)
            {
                int cap = Cap(__instance.m_craftingStation);
                if (cap > 0 && __result > cap) __result = cap;
                // Upgrades (quality above 1) never ask above the upgrade station level.
                if (quality > 1 && SnS.UpgradeStationLevel.Value > 0 && __result > SnS.UpgradeStationLevel.Value) __result = SnS.UpgradeStationLevel.Value;
            }
        }

        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static class Amount
        {
            private static void Postfix(int qualityLevel, ref int __result)
            {
                // Awake keeps FixedUpgradeCost at 0, so this stays off in this build.
                if (qualityLevel > 1 && SnS.FixedUpgradeCost.Value > 0) __result = SnS.FixedUpgradeCost.Value;
            }
        }

        /// <summary>
        /// Patched by hand in Awake on Inventory.Changed, outside the attribute scan.
        /// </summary>
        internal static class InventoryChangedPatch
        {
            internal static void Prefix(Inventory __instance)
            {
                if (!SnS.RemoveCheatedFlag.Value) return;
                foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                    if (it != null) it.m_cheated = false;
            }
        }
    }
}
