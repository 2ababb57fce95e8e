/*
 * Tests rerun the database pass by invoking Awake on the shared world database, then check raised
 * item levels, scaled per-level stats and materials, station level caps, cheated-flag clearing and
 * trader helmet recipes. Each test changes SnS config values or adds objects to the shared world,
 * and restores them in finally so later tests see the usual setup.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmithAndSaga.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Awake is invoked through Host.Call so a test can repeat the pass after changing config
        /// values.
        /// </summary>
        private static void DatabasePass() => Host.Call(Host.World.Db, "Awake");

        [Fact]
        public void DatabasePassRaisesLevelsDividesMaterialsAndScalesStatsOnce()
        {
            var go = new GameObject("TestSword");
            var drop = go.AddComponent<ItemDrop>();
            var s = drop.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            s.m_maxQuality = 3;
            s.m_armorPerLevel = 1f;
            s.m_damagesPerLevel.m_slash = 6f;
            var plain = new GameObject("TestRing").AddComponent<ItemDrop>();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = drop;
            // The test expects per-level amount 5 with ResPerLevelReduce 2 to become 2, per-level
            // amount 1 to stay 1, and the base amount 4 to be left alone.
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = drop, m_amount = 4, m_amountPerLevel = 5 }, new Piece.Requirement { m_resItem = drop, m_amountPerLevel = 1 } };
            Host.World.Db.m_items.Add(go);
            Host.World.Db.m_items.Add(plain.gameObject);
            Host.World.Db.m_recipes.Add(recipe);
            SnS.StatsIncrease.Value = 2f;
            SnS.ResPerLevelReduce.Value = 2f;
            try
            {
                // Two passes in a row check that scaling is not compounded: slash 6 times
                // StatsIncrease 2 must end at 12, not 24.
                DatabasePass();
                DatabasePass();
                Assert.Equal(SnS.MaxItemLevel.Value, s.m_maxQuality);
                // The ring has no recipe and stays at quality 1.
                Assert.Equal(1, plain.m_itemData.m_shared.m_maxQuality);
                Assert.Equal(12f, s.m_damagesPerLevel.m_slash);
                Assert.Equal(2f, s.m_armorPerLevel);
                // Durability per level was never set on this item, yet the pass gives it 100.
                Assert.Equal(100f, s.m_durabilityPerLevel);
                Assert.Equal(2, recipe.m_resources[0].m_amountPerLevel);
                Assert.Equal(1, recipe.m_resources[1].m_amountPerLevel);
                Assert.Equal(4, recipe.m_resources[0].m_amount);
            }
            finally
            {
                SnS.StatsIncrease.Value = 1f;
                SnS.ResPerLevelReduce.Value = 1f;
                Host.World.Db.m_items.Remove(go);
                Host.World.Db.m_items.Remove(plain.gameObject);
                Host.World.Db.m_recipes.Remove(recipe);
            }
        }

        [Fact]
        public void StationLevelIsCappedPerStationAndForUpgrades()
        {
            Recipe Find(string item) => Host.World.Db.m_recipes.First(r => r.m_item == Host.World.Drop(item));
            // This station is neither forge nor workbench, so its recipe falls under
            // OtherTableLevelLock.
            var cauldron = new GameObject("cauldron").AddComponent<CraftingStation>();
            cauldron.m_name = "$piece_cauldron";
            var other = ScriptableObject.CreateInstance<Recipe>();
            other.m_item = Host.World.Drop("Club");
            other.m_craftingStation = cauldron;
            other.m_minStationLevel = 3;
            Host.World.Db.m_recipes.Add(other);
            // With UpgradeStationLevel 0, higher qualities get the capped station level rather
            // than a fixed upgrade level.
            SnS.UpgradeStationLevel.Value = 0;
            try
            {
                DatabasePass();
                // Forge lock 7: flametal (level 7) at quality 4 would ask 10.
                Assert.Equal(7, Find("HelmetFlametal").GetRequiredStationLevel(4));
                Assert.Equal(3, Find("SwordIron").GetRequiredStationLevel(2));
                SnS.ForgeLevelLock.Value = 0;
                // Workbench lock 2 caps BowFineWood at level 2 even at quality 1.
                SnS.WorkbenchLevelLock.Value = 2;
                // Auto: the forge's highest recipe level is 7.
                Assert.Equal(7, Find("HelmetFlametal").GetRequiredStationLevel(4));
                Assert.Equal(2, Find("BowFineWood").GetRequiredStationLevel(1));
                // The other-table lock is still 0, and the cauldron recipe, the only one at that
                // station, stays at its own level 3.
                Assert.Equal(3, other.GetRequiredStationLevel(4));
                SnS.OtherTableLevelLock.Value = 4;
                Assert.Equal(4, other.GetRequiredStationLevel(4));
                SnS.UpgradeStationLevel.Value = 1;
                // Upgrades at quality 2 now ask station level 1, while crafting at quality 1 keeps
                // the recipe's minimum of 3.
                Assert.Equal(1, other.GetRequiredStationLevel(2));
                Assert.Equal(3, other.GetRequiredStationLevel(1));
            }
            finally
            {
                SnS.UpgradeStationLevel.Value = 1;
                SnS.ForgeLevelLock.Value = 7;
                SnS.WorkbenchLevelLock.Value = 5;
                SnS.OtherTableLevelLock.Value = 0;
                Host.World.Db.m_recipes.Remove(other);
                Object.Destroy(cauldron.gameObject);
            }
        }

        [Fact]
        public void CheatedFlagIsClearedOnInventoryChangeOnlyWhileOn()
        {
            var inv = Host.Player.GetInventory();
            // The first inventory item carries the flag, and Give then changes the inventory while
            // the option is still off.
            var wood = inv.GetAllItems().First();
            wood.m_cheated = true;
            var added = Host.World.Give("Bronze");
            try
            {
                Assert.True(wood.m_cheated);
                SnS.RemoveCheatedFlag.Value = true;
                // Removing the bronze raises an inventory change, which now clears the flag on the
                // other item.
                inv.RemoveItem(added);
                Assert.False(wood.m_cheated);
            }
            finally
            {
                SnS.RemoveCheatedFlag.Value = false;
                inv.RemoveItem(added);
            }
        }

        [Fact]
        public void TraderHelmetsWithoutRecipeGetOneWorkbenchUpgradeRecipe()
        {
            Recipe[] For(string item) => Host.World.Db.m_recipes.Where(r => r.m_item == Host.World.Drop(item)).ToArray();
            var hat = For("HelmetHat1").Single();
            Assert.Equal("$piece_workbench", hat.m_craftingStation.m_name);
            Assert.Same(Host.World.Drop("HelmetHat1"), hat.m_resources.Single().m_resItem);
            // The single requirement is the hat itself, one per level above 1: qualities 2, 3 and
            // 4 ask 1, 2 and 3.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 2, 3, 4 }.Select(q => hat.m_resources[0].GetAmount(q)));
            Assert.True(Host.Shared("HelmetHat1").m_maxQuality > 1);
            // A helmet with an existing recipe keeps only its forge recipe, and ArmorDress1 gets
            // none.
            Assert.Equal("$piece_forge", For("HelmetBronze").Single().m_craftingStation.m_name);
            Assert.Empty(For("ArmorDress1"));

            // With TraderHelmets off, the pass adds no recipe for this trader's helmet, and the
            // HelmetHat1 recipe is neither removed nor duplicated.
            var trader = new GameObject("Trader2").AddComponent<Trader>();
            trader.m_items.Add(new Trader.TradeItem { m_prefab = Host.World.Drop("HelmetPointyHat") });
            SnS.TraderHelmets.Value = false;
            try
            {
                DatabasePass();
                Assert.Empty(For("HelmetPointyHat"));
                Assert.Single(For("HelmetHat1"));
            }
            finally
            {
                SnS.TraderHelmets.Value = true;
                Object.Destroy(trader.gameObject);
            }
        }
    }
}
