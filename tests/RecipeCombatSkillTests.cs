using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SmithAndSaga.Tests
{
    /// <summary>Recipes, secondary swaps, attack animation speed and skills.</summary>
    public class RecipeCombatSkillTests
    {
        const float Dt = 0.02f;
        const Skills.SkillType Swords = Skills.SkillType.Swords, Axes = Skills.SkillType.Axes;

        /// <summary>Loads the plug-in before a test reads its settings.</summary>
        public RecipeCombatSkillTests() => _ = Host.World;

        /// <summary>The database pass again.</summary>
        static void Pass() => Traverse.Create(Host.World.Db).Method("Awake").GetValue();

        static Recipe RecipeOf(string prefab) => Host.World.Db.m_recipes.First(r => r.m_item == Host.World.Drop(prefab));

        static int Spawned(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == name);

        static bool StartAttack(bool secondary) =>
            (bool)AccessTools.Method(typeof(Humanoid), "StartAttack").Invoke(Host.Player, new object[] { null, secondary });

        /// <summary>Equips a new item for the body, then ends any attack and takes the item back.</summary>
        static void WithWeapon(string prefab, Action body)
        {
            ItemDrop.ItemData item = Host.World.Give(prefab);
            Host.Player.EquipItem(item);
            try { body(); }
            finally
            {
                Host.Player.CustomFixedUpdate(Dt);
                Host.Player.UnequipItem(item);
                Host.Player.GetInventory().RemoveItem(item);
            }
        }

        /// <summary>The hit a target at the player's feet takes from the attack (default: secondary).</summary>
        static HitData Hit(string prefab, Action attack = null)
        {
            var target = new GameObject("Dummy").AddComponent<Humanoid>();
            target.transform.position = Host.Player.transform.position;
            try { WithWeapon(prefab, attack ?? (() => Assert.True(StartAttack(true)))); }
            finally { UnityEngine.Object.Destroy(target.gameObject); }
            return target.m_lastHit;
        }

        #region recipes

        [Fact]
        public void WoodenWeaponGetsOneWorkbenchRecipe()
        {
            Recipe recipe = RecipeOf("SwordWood");
            Assert.True(recipe.m_enabled);
            Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
            Assert.Same(recipe.m_craftingStation, recipe.m_repairStation);
            Piece.Requirement wood = Assert.Single(recipe.m_resources);
            Assert.Equal(("Wood", 10, 5), (wood.m_resItem.name, wood.m_amount, wood.m_amountPerLevel));
            Assert.True(Host.Shared("SwordWood").m_maxQuality >= 4);
            Assert.Contains("[Wood] item not found: KnifeWood", Host.StartLog);
            Pass();
            Assert.Single(Host.World.Db.m_recipes, r => r.m_item == recipe.m_item);
        }

        /// <summary>Takes the seasonal recipe out, disabled and costless, and runs two season updates.</summary>
        static Recipe SeasonUpdates()
        {
            Recipe recipe = Host.Field<List<SeasonalItemGroup>>(Host.Player, "m_seasonalItemGroups")[0].Recipes[0];
            Host.World.Db.m_recipes.Remove(recipe);
            (recipe.m_enabled, recipe.m_resources[0].m_amountPerLevel) = (false, 0);
            Host.Player.UpdateCurrentSeason();
            Host.Player.UpdateCurrentSeason();
            return recipe;
        }

        [Fact]
        public void RecipeFixesFollowTheirSwitchesAndLists()
        {
            Recipe axe = RecipeOf("AxeWood"), spear = RecipeOf("SpearChitin");
            string seasonal = SnS.SeasonalItems.Value;
            try
            {
                // Wooden weapons off: the axe is left alone. SpearChitin (upgrade item, not seasonal)
                // gets its cost fixed but keeps its state.
                foreach (Recipe r in new[] { axe, spear }) (r.m_enabled, r.m_resources[0].m_amountPerLevel) = (false, 0);
                SnS.UnlockWood.Value = false;
                Pass();
                Assert.Equal((false, 0, false, 5), (axe.m_enabled, axe.m_resources[0].m_amountPerLevel, spear.m_enabled, spear.m_resources[0].m_amountPerLevel));
                SnS.UnlockWood.Value = true;
                Pass();
                Assert.Equal((true, 5), (axe.m_enabled, axe.m_resources[0].m_amountPerLevel));

                // A seasonal recipe needs the upgrade unlock and its name in the list.
                SnS.UnlockUpgrades.Value = false;
                Assert.DoesNotContain(SeasonUpdates(), Host.World.Db.m_recipes);
                SnS.UnlockUpgrades.Value = true;
                SnS.SeasonalItems.Value = "HelmetYule";
                Assert.DoesNotContain(SeasonUpdates(), Host.World.Db.m_recipes);
            }
            finally
            {
                SnS.UnlockWood.Value = SnS.UnlockUpgrades.Value = spear.m_enabled = true;
                SnS.SeasonalItems.Value = seasonal;
                Pass();
                Host.Player.UpdateCurrentSeason();
            }
        }

        [Fact]
        public void SeasonalRecipeIsAddedOnceOnSeasonUpdate()
        {
            Assert.True(Host.Shared("SpearChitin").m_maxQuality > 1);
            try
            {
                Recipe recipe = SeasonUpdates();
                Assert.Single(Host.World.Db.m_recipes, recipe);
                Assert.Equal((true, 2), (recipe.m_enabled, recipe.m_resources[0].m_amountPerLevel));
            }
            finally { Host.Player.UpdateCurrentSeason(); }
        }

        #endregion

        #region secondary swaps

        [Fact]
        public void PickaxeSecondaryHitsBluntOnlyWithToolTierZero()
        {
            var shared = Host.Shared("PickaxeIron");
            Assert.Equal("atgeir_secondary", shared.m_secondaryAttack.m_attackAnimation);
            var damages = shared.m_damages;
            int effects = Spawned("vfx_pickaxe_hit");
            HitData hit = Hit("PickaxeIron");
            Assert.True(hit.m_damage.m_blunt > 0f);
            Assert.Equal((0f, 0f, 0), (hit.m_damage.m_pierce, hit.m_damage.m_pickaxe, (int)hit.m_toolTier));
            // The pickaxe rule keeps the weapon's own effects.
            Assert.Equal(effects + 1, Spawned("vfx_pickaxe_hit"));
            Assert.Equal((damages, (short)2), (shared.m_damages, shared.m_toolTier));
        }

        [Fact]
        public void SledgeAndBowSecondariesTakeTheSourceEffectsAndTheBowNeedsNoArrows()
        {
            var sledge = Host.Shared("SledgeIron");
            EffectList sledgeHit = sledge.m_hitEffect;
            string[] effects = { "vfx_battleaxe_hit", "sfx_battleaxe_swing", "vfx_sledge_hit", "vfx_kick_hit" };
            int[] before = effects.Select(Spawned).ToArray();
            Inventory inv = Host.Player.GetInventory();
            var arrows = inv.GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo).ToList();
            try
            {
                Assert.Equal(0f, Hit("SledgeIron").m_damage.m_pickaxe);
                Assert.Same(sledgeHit, sledge.m_hitEffect);
                arrows.ForEach(a => inv.RemoveItem(a));
                HitData kick = Hit("BowFineWood", () =>
                {
                    Assert.False(StartAttack(false));
                    // Only the secondary alone, not held with the primary, starts the kick.
                    foreach (var (held, secondary) in new[] { (false, false), (true, true), (false, true) })
                    {
                        Host.Player.SetControls(false, held, secondary, false);
                        Host.Call(Host.Player, "PlayerAttackInput", Dt);
                        Assert.Equal(secondary && !held, Host.Player.InAttack());
                    }
                });
                Assert.True(kick.m_damage.m_pierce > 0f);
                Assert.Equal(new[] { 1, 1, 0, 1 }, effects.Select((e, i) => Spawned(e) - before[i]));
                Assert.Equal("$ammo_arrows", Host.Shared("BowFineWood").m_ammoType);
            }
            finally
            {
                Host.Player.SetControls(false, false, false, false);
                arrows.Where(a => !inv.GetAllItems().Contains(a)).ToList().ForEach(inv.AddItem);
            }
        }

        [Fact]
        public void SwapFallsBackToAnotherSourceFollowsAChangedOneAndSwitchedOffPutsTheOriginalBack()
        {
            var shared = Host.Shared("PickaxeIron");
            try
            {
                SnS.SwapPickaxes.Value = false;
                Pass();
                Attack original = shared.m_secondaryAttack;
                Assert.NotEqual("atgeir_secondary", original.m_attackAnimation);
                Assert.Equal(2, Hit("PickaxeIron").m_toolTier);

                // A missing source falls back to the atgeir; a changed source is installed.
                SnS.SwapPickaxes.Value = true;
                SnS.PickaxeSecondarySource.Value = "NoSuchItem";
                Pass();
                Pass();
                Assert.Equal("atgeir_secondary", shared.m_secondaryAttack.m_attackAnimation);
                SnS.PickaxeSecondarySource.Value = "Battleaxe";
                Pass();
                Assert.Equal("battleaxe_secondary", shared.m_secondaryAttack.m_attackAnimation);
                Assert.Equal(4f, shared.m_secondaryAttack.m_attackStamina);
                Assert.Equal(0f, Hit("PickaxeIron").m_damage.m_pierce);   // the new clone is matched while attacking
                SnS.PickaxeSecondarySource.Value = "BattleaxeWood";
                Pass();
                Assert.Equal(0f, shared.m_secondaryAttack.m_attackStamina);

                SnS.SwapPickaxes.Value = false;
                Pass();
                Assert.Same(original, shared.m_secondaryAttack);
            }
            finally
            {
                SnS.SwapPickaxes.Value = true;
                SnS.PickaxeSecondarySource.Value = "AtgeirIron";
                Pass();
            }
        }

        #endregion

        #region animation speed

        /// <summary>The animator speed a few frames into the attack, from 1; speed events are scaled only then.</summary>
        static float AttackSpeed(string prefab, bool secondary = false)
        {
            var anim = Host.Player.GetComponent<CharacterAnimEvent>();
            var animator = Host.Player.GetComponent<Animator>();
            float speed = 0f;
            try
            {
                WithWeapon(prefab, () =>
                {
                    animator.speed = 1f;
                    anim.CustomFixedUpdate(Dt);
                    Assert.True(StartAttack(secondary));
                    anim.CustomFixedUpdate(Dt);
                    anim.CustomFixedUpdate(Dt);
                    speed = animator.speed;
                    anim.Speed(0.8f);
                    Assert.Equal(0.8f * speed, animator.speed, 3);
                    Host.Player.CustomFixedUpdate(Dt);
                    anim.CustomFixedUpdate(Dt);
                    anim.Speed(0.8f);
                    Assert.Equal(0.8f, animator.speed, 3);
                });
                return speed;
            }
            finally { animator.speed = 1f; }
        }

        [Fact]
        public void AttackAnimationSpeedFollowsSkillProgress()
        {
            float was = SnS.AnimSpeed[Swords].Value;
            try
            {
                // Swords 30 of a cap of 60: half way from 1 to 2.
                SnS.AnimSpeed[Swords].Value = 2f;
                Assert.Equal(1.5f, AttackSpeed("SwordIron"), 3);
            }
            finally { SnS.AnimSpeed[Swords].Value = was; }
        }

        [Fact]
        public void SpeedEntryFollowsGripAttackCapAndSwitch()
        {
            var entries = new[] { SnS.AnimSpeed2H[Axes], SnS.AnimSpeedSecondary2H[Axes], SnS.AnimSpeed[Skills.SkillType.Pickaxes] };
            float[] was = entries.Select(e => e.Value).ToArray();
            float cap = SnS.SkillSpeedCap.Value;
            try
            {
                (entries[0].Value, entries[1].Value, entries[2].Value) = (2.5f, 0.25f, 3f);
                // Axes 20 of 60: a third of the way. Two-handed entries win for axes; pickaxes
                // have none and use the one-handed table (Pickaxes 12 of 60).
                Assert.Equal(1.5f, AttackSpeed("Battleaxe"), 3);
                Assert.Equal(0.75f, AttackSpeed("Battleaxe", true), 3);
                Assert.Equal(1.4f, AttackSpeed("PickaxeIron"), 3);
                SnS.SkillSpeedCap.Value = 10f;
                Assert.Equal(2.5f, AttackSpeed("Battleaxe"), 3);
                SnS.EnableAnimSpeed.Value = false;
                Assert.Equal(1f, AttackSpeed("Battleaxe"));
            }
            finally
            {
                for (int i = 0; i < entries.Length; i++) entries[i].Value = was[i];
                SnS.SkillSpeedCap.Value = cap;
                SnS.EnableAnimSpeed.Value = true;
            }
        }

        #endregion

        #region skills

        [Fact]
        public void XpIsMultipliedAndDeathCostsNoSkill()
        {
            Skills skills = Host.Player.GetSkills();
            var sk = skills.GetSkill(Swords);
            (float level, float acc, float mult) = (sk.m_level, sk.m_accumulator, SnS.XpMultiplier.Value);
            var all = skills.GetSkillList().Select(s => (s, s.m_level, s.m_accumulator)).ToList();
            try
            {
                SnS.XpMultiplier.Value = 2f;
                skills.RaiseSkill(Swords, 1f);
                skills.OnDeath();
                Assert.Equal((level, acc + 2f), (sk.m_level, sk.m_accumulator));
                // A negative multiplier gives nothing; with the option off, death lowers skills.
                SnS.XpMultiplier.Value = -1f;
                skills.RaiseSkill(Swords, 1f);
                Assert.Equal(acc + 2f, sk.m_accumulator);
                SnS.NoDeathSkillLoss.Value = false;
                skills.OnDeath();
                Assert.True(sk.m_level < level);
            }
            finally
            {
                SnS.XpMultiplier.Value = mult;
                SnS.NoDeathSkillLoss.Value = true;
                foreach (var (s, l, a) in all) (s.m_level, s.m_accumulator) = (l, a);
            }
        }

        /// <summary>Runs the body on the skill's row in the opened dialog, from an empty pool.</summary>
        static void WithSkillRow(Skills.SkillType type, float level, float acc, Action<Skills.Skill, Button, Button, Func<string>> body)
        {
            Player p = Host.Player;
            Skills.Skill sk = p.GetSkills().GetSkill(type);
            (float wasLevel, float wasAcc) = (sk.m_level, sk.m_accumulator);
            var data = p.m_customData;
            p.m_customData = new Dictionary<string, string>(data);
            try
            {
                (sk.m_level, sk.m_accumulator) = (level, acc);
                SkillTweaks.SetPool(p, 0f);
                Host.World.Gui.Show();
                Host.World.Gui.OnOpenSkills();
                GameObject row = Host.Field<List<GameObject>>(Host.World.Gui.m_skillsDialog, "m_elements")[p.GetSkills().GetSkillList().IndexOf(sk)];
                Button Find(string name) => row.transform.Find(name).GetComponent<Button>();
                body(sk, Find("SmithAndSaga_Minus"), Find("SmithAndSaga_Plus"),
                    () => Traverse.Create(typeof(SkillUi)).Field("expText").GetValue<TMP_Text>().text);
            }
            finally
            {
                (sk.m_level, sk.m_accumulator) = (wasLevel, wasAcc);
                p.m_customData = data;
                Host.World.Gui.Hide();
                Host.World.Gui.m_skillsDialog.OnClose();
            }
        }

        [Fact]
        public void SkillMinusBanksALevelAndPlusSpendsIt()
        {
            WithSkillRow(Swords, 30f, 2f, (sk, minus, plus, pool) =>
            {
                Assert.Equal(("exp: 0", false), (pool(), plus.interactable));
                // Level 29 to 30 takes 30^1.5 / 2 + 0.5 = 82.66, banked with the progress of 2.
                minus.onClick.Invoke();
                Assert.Equal((29f, 0f, "exp: 84.7", true), (sk.m_level, sk.m_accumulator, pool(), plus.interactable));
                plus.onClick.Invoke();
                Assert.Equal((30f, "exp: 2", false, true), (sk.m_level, pool(), plus.interactable, minus.interactable));
            });
        }

        [Fact]
        public void SkillButtonsStopAtTheEndsAndBankBareProgress()
        {
            WithSkillRow(Skills.SkillType.Jump, 0f, 0.5f, (sk, minus, plus, pool) =>
            {
                // Level 0: only the progress is banked, then nothing is left to lower; 0.5 buys no level.
                minus.onClick.Invoke();
                Assert.Equal((0f, 0f, "exp: 0.5", false), (sk.m_level, sk.m_accumulator, pool(), minus.interactable));
                minus.onClick.Invoke();
                plus.onClick.Invoke();
                Assert.Equal((0f, "exp: 0.5"), (sk.m_level, pool()));

                // An unreadable pool counts as empty; level 100 is the top.
                Host.Player.m_customData["SmithAndSaga.SkillXpPool"] = "junk";
                sk.m_level = 100f;
                plus.onClick.Invoke();
                Assert.Equal("exp: 0", pool());
                SkillTweaks.SetPool(Host.Player, 1000f);
                plus.onClick.Invoke();
                Assert.Equal((100f, false), (sk.m_level, plus.interactable));
            });
        }

        #endregion
    }
}
