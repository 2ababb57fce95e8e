/*
 * Changes ObjectDB recipes and item quality limits according to comma-separated config lists.
 * Apply handles wood items by creating a Wood recipe at the workbench when none exists, enabling
 * the recipe, filling in missing stations and per-level costs, and raising max quality. It also
 * handles upgrade items by raising their quality and repairing their existing recipe. Seasonal
 * recipes that are not yet in ObjectDB are handled by ApplySeasonal, which a postfix on
 * Player.UpdateCurrentSeason calls to add the selected ones and enable them all year. Changes are
 * applied on every call, but each report is logged only on its first call, guarded by the two
 * static flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SmithAndSaga
{
    internal static class Recipes
    {
        private static bool reported;
        private static bool seasonReported;

        /// <summary>
        /// Case-insensitive; in this file it is only read, to mark DLC names in the log.
        /// </summary>
        internal static readonly HashSet<string> AllowedDlc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static HashSet<string> List(string s)
        {
            // Splits on commas, trims entries, drops empty ones and merges case-insensitive
            // duplicates: " Club, ,AxeWood " becomes {Club, AxeWood}, and null gives an empty set.
            return new HashSet<string>((s ?? string.Empty).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        internal static void Apply(ObjectDB db)
        {
            // Returns early while ObjectDB holds no items yet, so a later call does the work.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || db.m_recipes == null) return;

            var report = new List<string>();

            // When no workbench is found, no recipe is created and missing stations stay null.
            var workbench = Workbench(db);

            if (SnS.UnlockWood.Value)
            {
                foreach (var name in List(SnS.WoodItems.Value))
                {
                    var it = Drop(db, name);
                    if (it == null) { report.Add("  [Wood] item not found: " + name); continue; }

                    var shared = it.m_itemData.m_shared;

                    // Matches on the ItemDrop reference and takes the first match.
                    var recipe = db.m_recipes.FirstOrDefault(r => r != null && r.m_item == it);
                    if (recipe == null && workbench != null)
                    {
                        recipe = ScriptableObject.CreateInstance<Recipe>();
                        recipe.name = "Recipe_" + name + "_ExtraRecipes";
                        recipe.m_item = it;
                        recipe.m_amount = 1;
                        recipe.m_minStationLevel = 1;
                        // Costs Wood 10, plus 5 per level; if the Wood prefab is missing, Req
                        // returns null and the resource array ends up empty.
                        recipe.m_resources = new[] { Req(db, "Wood", 10, 5) }.Where(r => r != null).ToArray();
                        db.m_recipes.Add(recipe);
                        report.Add("  [Wood] " + name + ": recipe added (Wood 10)");
                    }

                    // Reached only when there was no recipe and no workbench to build one.
                    if (recipe == null) continue;

                    recipe.m_enabled = true;
                    if (recipe.m_craftingStation == null && workbench != null)
                    {
                        recipe.m_craftingStation = workbench;
                    }
                    if (recipe.m_repairStation == null)
                    {
                        // Copies the crafting station, so the repair station can stay null when
                        // both are unset.
                        recipe.m_repairStation = recipe.m_craftingStation;
                    }
                    if (recipe.m_resources != null)
                    {
                        foreach (var r in recipe.m_resources)
                        {
                            // Only fills a missing per-level cost: m_amount 10 gives 5, and
                            // m_amount 1 gives 1/2 = 0, raised to 1 by Max.
                            if (r != null && r.m_amountPerLevel <= 0) r.m_amountPerLevel = Mathf.Max(1, r.m_amount / 2);
                        }
                    }

                    // Only raises the limit and never lowers a higher existing one.
                    if (shared.m_maxQuality < SnS.WoodMaxQuality.Value) shared.m_maxQuality = SnS.WoodMaxQuality.Value;

                    if (shared.m_dlc != null && shared.m_dlc.Length > 0)
                    {
                        // The DLC flag is reported but left unchanged.
                        report.Add("  [Wood] " + name + " has dlc flag '" + shared.m_dlc + "' (left as is)");
                    }

                    report.Add("  [Wood] " + name + ": enabled, station " + StationName(recipe) + ", maxQuality " + shared.m_maxQuality + ", " + Res(recipe));
                }
            }

            if (SnS.UnlockUpgrades.Value)
            {
                var seasonal = List(SnS.SeasonalItems.Value);

                foreach (var name in List(SnS.UpgradeItems.Value))
                {
                    var it = Drop(db, name);
                    if (it == null) { report.Add("  [Upgrade] item not found: " + name); continue; }

                    var shared = it.m_itemData.m_shared;
                    // Captured before raising, for the "before -> after" report line.
                    int before = shared.m_maxQuality;

                    // 品質強化はここで付ける
                    if (shared.m_maxQuality < SnS.WoodMaxQuality.Value) shared.m_maxQuality = SnS.WoodMaxQuality.Value;

                    var recipe = db.m_recipes.FirstOrDefault(r => r != null && r.m_item == it);
                    if (recipe != null)
                    {
                        // Only upgrade items also listed as seasonal are forced on; other recipes
                        // keep their enabled state.
                        if (seasonal.Contains(name)) recipe.m_enabled = true;
                        FixRecipe(recipe, workbench);
                    }

                    report.Add("  [Upgrade] " + name + ": maxQuality " + before + " -> " + shared.m_maxQuality
                        + (recipe != null ? ", recipe " + (recipe.m_enabled ? "enabled" : "disabled") + ", station " + StationName(recipe) + ", " + Res(recipe) : ", no recipe in ObjectDB yet (looked up in seasonal groups when the player spawns)"));
                }
            }

            if (!reported)
            {
                reported = true;

                // A failure while building the DLC listing is added to the report and does not
                // stop the log.
                try
                {
                    if (DLCMan.instance != null && DLCMan.instance.m_dlcs != null)
                    {
                        foreach (var d in DLCMan.instance.m_dlcs)
                        {
                            // A null Steam app id array is logged as an empty list.
                            report.Add("  [DLC] '" + d.m_name + "' steamAppIds=" + string.Join(",", (d.m_steamAPPID ?? new uint[0]).Select(x => x.ToString()).ToArray()) + " installed=" + d.m_installed + (AllowedDlc.Contains(d.m_name) ? "  -> flag ignored by ExtraRecipes" : string.Empty));
                        }
                    }

                    // Lists every item prefab whose shared data has a non-empty DLC flag.
                    var dlcItems = db.m_items.Where(g => g != null).Select(g => g.GetComponent<ItemDrop>()).Where(dr => dr != null && !string.IsNullOrEmpty(dr.m_itemData.m_shared.m_dlc)).Select(dr => dr.name + "(" + dr.m_itemData.m_shared.m_dlc + ")").ToArray();
                    report.Add("  [DLC] items with a DLC flag: " + string.Join(", ", dlcItems));
                }
                catch (Exception e)
                {
                    report.Add("  [DLC] report failed: " + e.Message);
                }

                SnS.Log.LogInfo("Changes:\n" + string.Join("\n", report.ToArray()));
            }
        }

        /// <summary>
        /// Applies the same station and per-level cost fill-ins as the wood loop, without enabling
        /// the recipe or touching quality.
        /// </summary>
        private static void FixRecipe(Recipe recipe, CraftingStation workbench)
        {
            if (recipe.m_craftingStation == null && workbench != null) recipe.m_craftingStation = workbench;
            if (recipe.m_repairStation == null) recipe.m_repairStation = recipe.m_craftingStation;

            if (recipe.m_resources != null)
            {
                foreach (var r in recipe.m_resources)
                {
                    if (r != null && r.m_amountPerLevel <= 0) r.m_amountPerLevel = Mathf.Max(1, r.m_amount / 2);
                }
            }
        }

        // 季節グループのレシピのうち、設定で選んだものを通年で有効にする
        internal static void ApplySeasonal(List<SeasonalItemGroup> groups)
        {
            // Needs ObjectDB.instance because the season update does not pass a database.
            if (!SnS.UnlockUpgrades.Value || groups == null || ObjectDB.instance == null) return;

            var db = ObjectDB.instance;
            var enabled = List(SnS.SeasonalItems.Value);

            var workbench = Workbench(db);

            var report = new List<string>();

            foreach (var g in groups)
            {
                if (g == null || g.Recipes == null) continue;

                foreach (var r in g.Recipes)
                {
                    if (r == null || r.m_item == null) continue;
                    // Uses the prefab object name, which is what the config list contains.
                    string name = r.m_item.gameObject.name;

                    if (!seasonReported)
                    {
                        // Every group and recipe is listed on the first call only, whether or not
                        // it is selected.
                        report.Add("  [Season] " + g.name + ": " + name + (enabled.Contains(name) ? "  -> enabled all year" : string.Empty));
                    }

                    if (!enabled.Contains(name)) continue;

                    // The Contains check keeps repeated season updates from adding the same recipe
                    // again.
                    if (!db.m_recipes.Contains(r)) db.m_recipes.Add(r);
                    r.m_enabled = true;
                    // Run after adding, so the recipe gets a station from the current workbench.
                    FixRecipe(r, workbench);

                    var shared = r.m_item.m_itemData.m_shared;
                    if (shared.m_maxQuality < SnS.WoodMaxQuality.Value) shared.m_maxQuality = SnS.WoodMaxQuality.Value;
                }
            }

            if (!seasonReported)
            {
                seasonReported = true;
                SnS.Log.LogInfo("Seasonal groups:\n" + (report.Count > 0 ? string.Join("\n", report.ToArray()) : "  (none)"));
            }
        }

        /// <summary>
        /// The workbench is taken from the first recipe that uses it; null when none does.
        /// </summary>
        internal static CraftingStation Workbench(ObjectDB db)
        {
            // Matches on the station's m_name, so any station named "$piece_workbench" qualifies.
            return db.m_recipes
                .Where(r => r != null && r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_workbench")
                .Select(r => r.m_craftingStation).FirstOrDefault();
        }

        private static ItemDrop Drop(ObjectDB db, string name)
        {
            var go = db.GetItemPrefab(name);
            // Null when the prefab is unknown or has no ItemDrop.
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        private static Piece.Requirement Req(ObjectDB db, string item, int amount, int perLevel)
        {
            var it = Drop(db, item);
            if (it == null) return null;
            // Returns null for an unknown item, and callers filter it out.
            return new Piece.Requirement { m_resItem = it, m_amount = amount, m_amountPerLevel = perLevel, m_recover = true };
        }

        private static string StationName(Recipe r)
        {
            return r.m_craftingStation != null ? r.m_craftingStation.m_name : "(none)";
        }

        private static string Res(Recipe r)
        {
            if (r.m_resources == null) return "no resources";
            // Skips null entries and entries without an item, giving text like "Wood 10(+5/lv)"
            // joined with " + ".
            return string.Join(" + ", r.m_resources.Where(x => x != null && x.m_resItem != null)
                .Select(x => x.m_resItem.name + " " + x.m_amount + "(+" + x.m_amountPerLevel + "/lv)").ToArray());
        }

        [HarmonyPatch(typeof(Player), "UpdateCurrentSeason")]
        private static class SeasonPatch
        {
            /// <summary>
            /// Harmony injects the player's private m_seasonalItemGroups; this runs after every
            /// season update.
            /// </summary>
            private static void Postfix(List<SeasonalItemGroup> ___m_seasonalItemGroups)
            {
                ApplySeasonal(___m_seasonalItemGroups);
            }
        }
    }
}
