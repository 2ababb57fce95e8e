/*
 * Gives every helmet that a trader sells its own workbench recipe, whose only ingredient is the
 * helmet itself, and raises that helmet's maximum quality to SnS.WoodMaxQuality. Apply walks every
 * loaded Trader object, prefabs included, and skips any helmet that already has a recipe. For each
 * remaining helmet it adds a new Recipe to the ObjectDB it was given and lifts the cap on the
 * shared item data. It then logs the names it added, once per session. Nothing happens when
 * SnS.TraderHelmets is off, and no recipe is added when Recipes.Workbench returns null.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmithAndSaga
{
    // Helmets sold by traders become upgradeable at the workbench, using copies of themselves.
    internal static class TraderHelmetUpgrades
    {
        /// <summary>
        /// Set on the first call. Later calls write no log line, even when they add helmets and the
        /// first call found none.
        /// </summary>
        private static bool reported;

        internal static void Apply(ObjectDB db)
        {
            if (!SnS.TraderHelmets.Value || db == null || db.m_recipes == null) return;
            CraftingStation workbench = Recipes.Workbench(db);
            var added = new List<string>();

            if (workbench != null)
            {
                foreach (Trader trader in Resources.FindObjectsOfTypeAll<Trader>())
                {
                    if (trader.m_items == null) continue;
                    foreach (Trader.TradeItem ti in trader.m_items)
                    {
                        ItemDrop it = ti != null ? ti.m_prefab : null;
                        if (it == null || it.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet) continue;
                        // A helmet with any recipe is left alone, which also keeps a second pass
                        // from adding another.
                        if (db.m_recipes.Any(r => r != null && r.m_item == it)) continue;

                        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                        recipe.name = "Recipe_" + it.name + "_TraderUpgrade";
                        recipe.m_item = it;
                        recipe.m_amount = 1;
                        recipe.m_enabled = true;
                        recipe.m_minStationLevel = 1;
                        recipe.m_craftingStation = workbench;
                        recipe.m_repairStation = workbench;
                        // One copy of the same helmet, plus one more per upgrade level.
                        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = it, m_amount = 1, m_amountPerLevel = 1, m_recover = true } };
                        db.m_recipes.Add(recipe);

                        var shared = it.m_itemData.m_shared;
                        // This writes the shared item data, so every instance of the helmet gets
                        // the new cap. It only raises the cap: a higher one already set is kept.
                        if (shared.m_maxQuality < SnS.WoodMaxQuality.Value) shared.m_maxQuality = SnS.WoodMaxQuality.Value;
                        added.Add(it.name);
                    }
                }
            }

            if (!reported)
            {
                reported = true;
                SnS.Log.LogInfo("Trader helmets upgradeable at the workbench: " + (added.Count > 0 ? string.Join(", ", added.ToArray()) : "(none)"));
            }
        }
    }
}
