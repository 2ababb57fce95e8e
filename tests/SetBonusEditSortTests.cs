/*
 * Exercises the mod's armour set bonuses, wetproofing, baked item and motion edits, and the
 * crafting-list sort against a live world held by Host. Most tests go through Wearing and With.
 * These give the player gear or change a config entry, then undo it in a finally block, so shared
 * player, inventory and config state is back as it was for the next test. Pass re-runs the object
 * database's Awake to repeat the edit pass. Tests use it to check that a second pass keeps values,
 * clears them or copies them only once. Health and last-hit fields are saved and restored around
 * any test that damages the player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using IT = ItemDrop.ItemData.ItemType;
using SK = Skills.SkillType;

namespace SmithAndSaga.Tests
{
    /// <summary>Set bonuses, wetproofing, item and motion edits and the crafting sort.</summary>
    public class SetBonusEditSortTests
    {
        static readonly int Wet = SEMan.s_statusEffectWet;
        static SEMan Se => Host.Player.GetSEMan();
        /// <summary>
        /// Looks the effect up by its prefixed name in the live database, so the assertions compare
        /// against the very instance the mod registered.
        /// </summary>
        static StatusEffect Effect(string id) => Host.World.Db.m_StatusEffects.Find(s => s.name == "SE_SmithAndSaga_" + id);
        static bool Has(string id) => Se.HaveStatusEffect(Effect(id).NameHash());
        static string Tip(ItemDrop.ItemData item) => ItemDrop.ItemData.GetTooltip(item, 1, false, 1f);
        /// <summary>
        /// Invokes the database's private Awake through Harmony's Traverse, so every edit the mod
        /// hooks onto that pass runs again on the already-edited shared data.
        /// </summary>
        static void Pass() => Traverse.Create(Host.World.Db).Method("Awake").GetValue();

        /// <summary>Gives the player the pieces and equips them in order, runs the body, then takes
        /// them off and away again and drops any wet status.</summary>
        static void Wearing(string[] prefabs, Action<ItemDrop.ItemData[]> body)
        {
            // All pieces are given before any is equipped. When two pieces share a slot, the one
            // later in the array wins the slot.
            var items = prefabs.Select(p => Host.World.Give(p)).ToArray();
            try
            {
                foreach (var i in items) Host.Player.EquipItem(i);
                body(items);
            }
            finally
            {
                // Each piece is both unequipped and removed, even if the body threw. Wet is
                // dropped too, because several bodies add it and it would otherwise leak into
                // later tests.
                foreach (var i in items) { Host.Player.UnequipItem(i); Host.Player.GetInventory().RemoveItem(i); }
                Se.RemoveStatusEffect(Wet);
            }
        }

        /// <summary>Runs the body with the entry set to the value, then puts the old value back.</summary>
        static void With<T>(ConfigEntry<T> entry, T value, Action body)
        {
            T old = entry.Value;
            entry.Value = value;
            // The finally restores the old value even when an assertion inside fails, so a toggle
            // never stays flipped for other tests.
            try { body(); } finally { entry.Value = old; }
        }

        /// <summary>Hits the character with 40 blunt, 20 slash, 8 pierce and a push of 10.</summary>
        static HitData Hit(Character c)
        {
            // Push force is set along with the damages, so a single hit shows what the Warrior cut
            // does to both damage and knockback.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 40f, m_slash = 20f, m_pierce = 8f }, m_pushForce = 10f };
            c.Damage(hit);
            return hit;
        }

        [Fact]
        public void WarriorSetFromMixedMetalPiecesCutsHitsAndShowsInTooltip()
        {
            float health = Host.Player.m_health;
            HitData last = Host.Player.m_lastHit;
            try
            {
                Wearing(new[] { "HelmetBronze", "ArmorIronChest", "ArmorIronLegs" }, worn =>
                {
                    Assert.True(Has("Warrior"));
                    HitData hit = Hit(Host.Player);
                    // Blunt 40 becomes 35 and slash 20 becomes 17.5, while pierce stays 8 and push
                    // 10 becomes 5. The bronze helmet with iron body pieces still counts as one
                    // group.
                    Assert.Equal(new[] { 35f, 17.5f, 8f, 5f }, new[] { hit.m_damage.m_blunt, hit.m_damage.m_slash, hit.m_damage.m_pierce, hit.m_pushForce });
                    // The health loss is 35 + 17.5 + 8 = 60.5, so the cut happens before damage is
                    // applied, not only on the returned HitData.
                    Assert.Equal(health - 60.5f, Host.Player.m_health);
                    // The tooltip of any one piece lists the three-part count and the set's
                    // display name.
                    Assert.Contains("3</color> $item_parts):<color=orange>戦士</color>", Tip(worn[0]));
                    // Removing one of the three pieces must drop the effect at once.
                    Host.Player.UnequipItem(worn[2]);
                    Assert.False(Has("Warrior"));
                });
            }
            finally { Host.Player.m_health = health; Host.Player.m_lastHit = last; }
        }

        [Fact]
        public void GroupSetNeedsOneGroupInAllThreeSlotsAndFollowsItsToggle()
        {
            // The leather helmet goes on last and takes the iron helmet's slot.
            Wearing(new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "HelmetLeather" }, worn =>
            {
                // The leather helmet took the head slot, so neither the metal group nor the
                // leather group has all three slots filled.
                Assert.False(Has("Warrior") || Has("Nimble"));
                Host.Player.EquipItem(worn[0]);
                Assert.True(Has("Warrior"));
                // With the Warrior toggle off, the helmet is equipped again. The effect must then
                // be gone and the tooltip must lose its set-effect line.
                With(SnS.WarriorSet, false, () =>
                {
                    Host.Player.EquipItem(worn[0]);
                    Assert.False(Has("Warrior"));
                    Assert.DoesNotContain("$item_seteffect", Tip(worn[0]));
                });
            });
            // Three leather pieces form the other group, Nimble.
            Wearing(new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" }, worn => Assert.True(Has("Nimble")));
            Assert.Equal("Jump", Effect("Nimble").m_icon.name);
        }

        [Fact]
        public void WarriorCutIsOnlyForTheLocalPlayerWithTheEffectAndClamped()
        {
            float health = Host.Player.m_health;
            HitData last = Host.Player.m_lastHit;
            // A bare Character that is not the player, used to show the cut depends on who is hit
            // and not on merely carrying the effect.
            Character other = new GameObject("Other").AddComponent<Character>();
            try
            {
                // Without the set the player takes the full 40 blunt.
                Assert.Equal(40f, Hit(Host.Player).m_damage.m_blunt);
                other.GetSEMan().AddStatusEffect(Effect("Warrior"));
                // The other character has the Warrior effect yet still takes 40, so the cut
                // applies only to the local player.
                Assert.Equal(40f, Hit(other).m_damage.m_blunt);
                Wearing(new[] { "HelmetIron", "ArmorIronChest", "ArmorBronzeLegs" }, _ =>
                    With(SnS.WarriorReduction, 2f, () => With(SnS.WarriorKnockback, -1f, () =>
                    {
                        HitData hit = Hit(Host.Player);
                        Assert.Equal(new[] { 0f, 0f, 8f, 0f }, new[] { hit.m_damage.m_blunt, hit.m_damage.m_slash, hit.m_damage.m_pierce, hit.m_pushForce });
                    })));
            }
            finally
            {
                UnityEngine.Object.Destroy(other.gameObject);
                Host.Player.m_health = health;
                Host.Player.m_lastHit = last;
            }
        }

        [Fact]
        public void MetalSeriesCarryTheirSetIronIsWetproofFlametalHelmetHasChestHeat()
        {
            // Each metal series' helmet, chest and legs must carry the series set name, size 3 and
            // that series' status effect instance.
            foreach (string s in new[] { "Bronze", "Iron", "Flametal" })
                foreach (string p in new[] { "Helmet" + s, "Armor" + s + "Chest", "Armor" + s + "Legs" })
                {
                    Assert.Equal(("SmithAndSaga_" + s, 3), (Host.Shared(p).m_setName, Host.Shared(p).m_setSize));
                    Assert.Same(Effect(s), Host.Shared(p).m_setStatusEffect);
                }
            Wearing(new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" }, _ =>
            {
                var iron = (SE_Stats)Effect("Iron");
                Assert.True(Has("Iron"));
                // The Iron effect has its display name and a Pickaxes skill bonus of 30.
                Assert.Equal(("坑夫", SK.Pickaxes, 30f), (iron.m_name, iron.m_skillLevel, iron.m_skillLevelModifier));
                // A null return means the wet effect was refused while the full iron set is worn.
                Assert.Null(Se.AddStatusEffect(Wet));
            });
            // The Flametal helmet holds 0.3 heat resistance, taken from its chest.
            Assert.Equal(0.3f, Host.Shared("HelmetFlametal").m_heatResistanceModifier);
        }

        [Fact]
        public void SeriesSetNeedsOneSeriesIsClearedWhenOffAndHeatIsCopiedOnceWhenOn()
        {
            ItemDrop.ItemData.SharedData helm = Host.Shared("HelmetFlametal"), chest = Host.Shared("ArmorFlametalChest");
            // Pieces from two different series never grant either series set.
            Wearing(new[] { "HelmetBronze", "ArmorIronChest", "ArmorIronLegs" }, _ => Assert.False(Has("Iron") || Has("Bronze")));
            try
            {
                // Both toggles are switched off and the helmet's heat is zeroed before a pass, so
                // the pass must clear the set fields rather than leave the earlier values.
                SnS.SeriesSets.Value = false;
                SnS.FlametalHelmetHeat.Value = false;
                helm.m_heatResistanceModifier = 0f;
                Pass();
                Assert.Equal((string.Empty, 0), (helm.m_setName, helm.m_setSize));
                Assert.Null(helm.m_setStatusEffect);
                Assert.Equal(0f, helm.m_heatResistanceModifier);
                Wearing(new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" }, _ => Assert.False(Has("Iron")));
                // With heat copying back on, the chest is set to 0.5 for one pass and then 0.6 for
                // a second. The helmet keeps 0.5, so the copy happens only once.
                SnS.FlametalHelmetHeat.Value = true;
                chest.m_heatResistanceModifier = 0.5f;
                Pass();
                chest.m_heatResistanceModifier = 0.6f;
                Pass();
                Assert.Equal(0.5f, helm.m_heatResistanceModifier);
            }
            finally
            {
                // The chest is put back to 0.3 and the helmet zeroed before a final pass, so the
                // helmet again copies 0.3 and the state matches what the series test expects.
                SnS.SeriesSets.Value = true;
                SnS.FlametalHelmetHeat.Value = true;
                chest.m_heatResistanceModifier = 0.3f;
                helm.m_heatResistanceModifier = 0f;
                Pass();
            }
        }

        [Fact]
        public void HomeSetFromAHatAndAGarmentWithLowerHomeStamina()
        {
            // The tunic has no home stamina modifier and goes on last, over the dress.
            Wearing(new[] { "HelmetHat1", "ArmorDress1", "ArmorTunic1" }, worn =>
            {
                // Hat plus tunic is not enough, because the tunic lacks a home stamina modifier.
                Assert.False(Has("Home"));
                Assert.DoesNotContain("開拓者", Tip(worn[2]));
                // Equipping the dress swaps it into the body slot, and the two-piece Home set
                // appears.
                Host.Player.EquipItem(worn[1]);
                Assert.True(Has("Home"));
                // Home halves stamina use for home items: -0.5.
                Assert.Equal(-0.5f, ((SE_Stats)Effect("Home")).m_homeItemStaminaUseModifier);
                Assert.Contains("2</color> $item_parts):<color=orange>開拓者</color>", Tip(worn[0]));
                // Turning the Home toggle off and re-equipping the dress removes both the effect
                // and its tooltip name.
                With(SnS.HomeSet, false, () =>
                {
                    Host.Player.EquipItem(worn[1]);
                    Assert.False(Has("Home"));
                    Assert.DoesNotContain("開拓者", Tip(worn[0]));
                });
            });
        }

        [Fact]
        public void WetRefusedWhileWetproofAllowedWithoutAndDroppedBySeriesSet()
        {
            // The pointy hat is wetproof by the baked item edits.
            Wearing(new[] { "HelmetPointyHat" }, worn =>
            {
                Assert.Null(Se.AddStatusEffect(Wet));
                // Both AddStatusEffect overloads, by hash and by effect instance, are refused.
                Assert.Null(Se.AddStatusEffect(Host.World.Db.GetStatusEffect(Wet)));
                Host.Player.UnequipItem(worn[0]);
                // Once the hat is off, wet is accepted again.
                Assert.NotNull(Se.AddStatusEffect(Wet));
            });
            Wearing(new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" }, worn =>
            {
                // Without the legs the iron set is incomplete, so wet can be added.
                Host.Player.UnequipItem(worn[2]);
                Assert.NotNull(Se.AddStatusEffect(Wet));
                Host.Player.EquipItem(worn[2]);
                // Putting the set back together removes wet the player already has, not just
                // future wet.
                Assert.False(Se.HaveStatusEffect(Wet));
            });
        }

        [Fact]
        public void BakedItemEditsAreOnTheItems()
        {
            var helm = Host.World.Give("HelmetIron");
            // Armor 16 is the edited value shown in the tooltip; the original is 14.
            try { Assert.Contains("$item_armor: 16", Tip(helm)); }
            finally { Host.Player.GetInventory().RemoveItem(helm); }
            ItemDrop.ItemData.SharedData sword = Host.Shared("SwordWood"), knife = Host.Shared("KnifeFlint");
            Assert.Equal((15f, 0f, 6f), (sword.m_damages.m_slash, sword.m_damages.m_spirit, sword.m_damagesPerLevel.m_slash));
            Assert.Equal((3f, 9f), (knife.m_attack.m_attackStamina, knife.m_secondaryAttack.m_attackStamina));
            Assert.True(Host.Shared("HelmetMidsummerCrown").m_useDurability);
            Assert.Contains(Host.Shared("HelmetYule").m_damageModifiers,
                m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
        }

        /// <summary>
        /// A second database pass must not stack edits. Armor stays 16, its stored original stays
        /// 14, and the Yule helmet gains no duplicate modifier.
        /// </summary>
        [Fact]
        public void SecondDatabasePassKeepsItemAndMotionEditsAndTheirOriginals()
        {
            Pass();
            Assert.Equal(16f, Host.Shared("HelmetIron").m_armor);
            Assert.True(StatStore.TryGetOriginal("HelmetIron", "armor", out float armor));
            Assert.Equal(14f, armor);
            Assert.Single(Host.Shared("HelmetYule").m_damageModifiers);
            Assert.Equal(1.1f, Host.Shared("Club").m_attack.m_staggerMultiplier);
            // The motion baseline for the clubs primary stagger stays at the attack's own 1, even
            // though the baked value is 1.1.
            Assert.Equal(1f, Motion.Baseline("Clubs", Motion.Defs.Find(d => d.Key == "primary.stagger")));
        }

        [Fact]
        public void BakedMotionMultipliersPerWeaponGroupTwoHandedApart()
        {
            Attack P(string p) => Host.Shared(p).m_attack;
            Attack S(string p) => Host.Shared(p).m_secondaryAttack;
            // Each weapon group has its own row of multipliers for stagger, chain finisher and
            // secondary damage.
            Assert.Equal((1.1f, 2.5f, 3f), (P("Club").m_staggerMultiplier, P("Club").m_lastChainDamageMultiplier, S("Club").m_damageMultiplier));
            Assert.Equal((1f, 2f, 2f), (P("AxeWood").m_lastChainDamageMultiplier, S("AxeWood").m_damageMultiplier, S("AxeWood").m_staggerMultiplier));
            Assert.Equal((2.5f, 1.5f, 6f), (P("Battleaxe").m_lastChainDamageMultiplier, S("Battleaxe").m_damageMultiplier, S("Battleaxe").m_staggerMultiplier));
            // Two-handed clubs keep the swapped secondary's own multiplier, not the one-handed row.
            Assert.Equal(1.5f, S("SledgeIron").m_damageMultiplier);
            // A weapon outside the tables keeps its own multiplier.
            Assert.Equal(0.5f, S("BowFineWood").m_damageMultiplier);
            // No recipe makes the unarmed item, so it is left as it is.
            Assert.Equal((2f, 2f), (P("PlayerUnarmed").m_lastChainDamageMultiplier, S("PlayerUnarmed").m_damageMultiplier));
        }

        [Fact]
        public void SortBarModesOrderCraftableFirstAndTheChoiceIsWritten()
        {
            InventoryGui gui = Host.World.Gui;
            int mode = SnS.CraftSortMode.Value;
            List<Recipe> db = Host.World.Db.m_recipes;
            string Name(Recipe r) => Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name);
            // Category rank times 100 plus station level orders by category first. For example,
            // rank 10 at level 2 gives 1002, which stays ahead of rank 11 at any station level
            // below 100.
            int Rank(Recipe r) => CraftSort.CategoryRank(r.m_item.m_itemData.m_shared) * 100 + r.m_minStationLevel;
            // One comparison per sort mode: database order, localized name, and category rank.
            var order = new Comparison<Recipe>[]
            {
                (a, b) => db.IndexOf(a).CompareTo(db.IndexOf(b)),
                (a, b) => CraftSort.NameComparer.Compare(Name(a), Name(b)),
                (a, b) => Rank(a).CompareTo(Rank(b)),
            };
            // Recipes only list with a crafting station set, so the workbench is assigned first
            // and cleared in the finally.
            Host.Player.SetCraftingStation(Host.World.Stations["workbench"]);
            try
            {
                gui.Show();
                // Showing twice checks that the sort bar is not added again. Single would fail on
                // two bars.
                gui.Show();
                Transform bar = gui.m_recipeListRoot.Cast<Transform>().Single(t => t.name == "SmithAndSaga_SortBar");
                foreach (int m in new[] { 1, 2, 0 })
                {
                    bar.Find("SortMode" + m).GetComponent<Button>().onClick.Invoke();
                    // Each click must save the chosen mode to the config file straight away.
                    Assert.Contains("Sort mode = " + m, File.ReadAllText(SnS.Instance.Config.ConfigFilePath));
                    var list = Host.Field<List<InventoryGui.RecipeDataPair>>(gui, "m_availableRecipes");
                    // The first recipe must be craftable and the last not, so the fixture lists
                    // both kinds.
                    Assert.True(list.First().CanCraft && !list.Last().CanCraft);
                    for (int i = 1; i < list.Count; i++)
                        Assert.True(list[i - 1].CanCraft != list[i].CanCraft ? list[i - 1].CanCraft : order[m](list[i - 1].Recipe, list[i].Recipe) <= 0,
                            "mode " + m + ": " + list[i - 1].Recipe.name + " before " + list[i].Recipe.name);
                    // The second row's position is pinned after every re-sort, so rows are laid
                    // out again in their new order.
                    Assert.Equal(-36f - 32f, ((RectTransform)list[1].InterfaceElement.transform).anchoredPosition.y);
                }
            }
            finally
            {
                // The finally puts the mode back and hides the GUI.
                SnS.CraftSortMode.Value = mode;
                gui.Hide();
                Host.Player.SetCraftingStation(null);
            }
        }

        [Fact]
        public void CategoryRankPutsWeaponsBySkillThenGearWithToolsAndTorchesAfterAmmo()
        {
            int R(IT t, SK s = SK.None) => CraftSort.CategoryRank(new ItemDrop.ItemData.SharedData { m_itemType = t, m_skillType = s });
            // Swords come first, and two-handed swords come just after one-handed ones. Knives
            // follow. A weapon with no skill goes to 90, then shield, then ammo. Torches and tools
            // come after ammo whatever their skill. A None item goes last.
            Assert.Equal(new[] { 10, 11, 12, 90, 100, 170, 180, 190, 300 }, new[] { R(IT.OneHandedWeapon, SK.Swords), R(IT.TwoHandedWeaponLeft, SK.Swords),
                R(IT.OneHandedWeapon, SK.Knives), R(IT.OneHandedWeapon), R(IT.Shield), R(IT.AmmoNonEquipable), R(IT.Torch, SK.Swords), R(IT.Tool, SK.Pickaxes), R(IT.None) });
        }
    }
}
