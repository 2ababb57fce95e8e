/*
 * Adds armor set bonuses to the item database and keeps them in step with what the player wears.
 * Apply must run first: it creates the two group effects once, refills their member lists on every
 * call, and registers them. It then writes the game's item set fields onto each metal series so
 * those pieces carry their own series effect, and copies Flametal chest heat resistance to the
 * helmet. The Harmony patches read that shared static state. The equipment postfix adds or removes
 * group effects and drops Wet, the damage prefix cuts Warrior damage and knockback, and the
 * tooltip postfix appends the group section.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SmithAndSaga
{
    // Per-series set bonuses, plus two group bonuses:
    //   Warrior - helmet, chest and legs of metal armor, in any mix
    //   Nimble  - helmet, chest and legs of light armor, in any mix
    // Both are 3-slot set bonuses.
    internal static class SetBonus
    {
        /// <summary>
        /// Each series key maps to its helmet, chest and legs prefab names in that order. Apply
        /// passes the first entry to SeriesEffect as the icon source, and the same keys are looked
        /// up in SeriesSets.
        /// </summary>
        private static readonly Dictionary<string, string[]> Metal = new Dictionary<string, string[]>
        {
            { "Bronze", new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" } },
            { "Iron", new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" } },
            { "Padded", new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" } },
            { "Silver", new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" } },
            { "Carapace", new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" } },
            { "Flametal", new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" } }
        };

        /// <summary>
        /// Only fills the Nimble group's members. Apply's series loop walks Metal alone, so these
        /// series never get a per-series set.
        /// </summary>
        private static readonly Dictionary<string, string[]> Light = new Dictionary<string, string[]>
        {
            { "Leather", new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "Troll", new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" } },
            { "Root", new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs" } },
            { "Fenris", new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" } },
            { "Lox", new[] { "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs" } },
            { "Ask", new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" } }
        };

        // Per-series set (3 pieces): a skill bonus and/or a damage modifier.
        class SeriesDef
        {
            /// <summary>
            /// Display names; Apply picks one by Ja() when the effect is first created.
            /// </summary>
            public string Ja, En;
            public HitData.DamageType Type;
            /// <summary>
            /// A damage modifier pair is added only when Mod is not Normal.
            /// </summary>
            public HitData.DamageModifier Mod;
            /// <summary>
            /// The skill bonus is applied only when Skill is not None, e.g. Bronze gives Blocking
            /// +20.
            /// </summary>
            public Skills.SkillType Skill;
            public float SkillBonus;
            /// <summary>
            /// Adds a tooltip line and puts the effect's name hash in wetproofEffects.
            /// </summary>
            public bool Wetproof;
        }

        /// <summary>
        /// Keyed like Metal. A Metal key missing here gets no series effect, and its pieces lose
        /// any set that an earlier call assigned.
        /// </summary>
        private static readonly Dictionary<string, SeriesDef> SeriesSets = new Dictionary<string, SeriesDef>
        {
            { "Bronze", new SeriesDef { Ja = "守りの心得", En = "Guardian's Lore", Skill = Skills.SkillType.Blocking, SkillBonus = 20f } },
            { "Iron", new SeriesDef { Ja = "坑夫", En = "Miner", Skill = Skills.SkillType.Pickaxes, SkillBonus = 30f, Wetproof = true } },
            { "Silver", new SeriesDef { Ja = "白狼", En = "White Wolf", Type = HitData.DamageType.Frost, Mod = HitData.DamageModifier.VeryResistant } },
            { "Padded", new SeriesDef { Ja = "鉄壁", En = "Bulwark", Type = HitData.DamageType.Blunt, Mod = HitData.DamageModifier.SlightlyResistant } },
            { "Carapace", new SeriesDef { Ja = "堅殻", En = "Hardshell", Type = HitData.DamageType.Pierce, Mod = HitData.DamageModifier.SlightlyResistant } },
            { "Flametal", new SeriesDef { Ja = "炎鍛", En = "Flameforged", Type = HitData.DamageType.Slash, Mod = HitData.DamageModifier.SlightlyResistant } }
        };

        // Name hashes of the series effects that keep their wearer from getting wet.
        private static readonly HashSet<int> wetproofEffects = new HashSet<int>();

        // True if the player has any wetproof series effect.
        internal static bool Wetproof(Player p)
        {
            // Before any wetproof series effect exists, this returns false without touching SEMan.
            if (p == null || wetproofEffects.Count == 0)
            {
                return false;
            }

            SEMan se = p.GetSEMan();
            // One active wetproof effect is enough.
            foreach (int fxHash in wetproofEffects)
            {
                if (se.HaveStatusEffect(fxHash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Read once per Apply. Effects are cached after creation, so their names and tooltips stay
        /// in the language chosen at that moment. Any exception counts as not Japanese.
        /// </summary>
        private static bool Ja()
        {
            try
            {
                return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Japanese";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the prefab, its ItemDrop or its icons are missing, so callers can
        /// chain fallbacks with ??.
        /// </summary>
        private static Sprite Icon(ObjectDB db, string prefab)
        {
            GameObject o = db.GetItemPrefab(prefab);
            ItemDrop d = o != null ? o.GetComponent<ItemDrop>() : null;
            Sprite[] icons = d != null ? d.m_itemData.m_shared.m_icons : null;

            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Null when the prefab or its ItemDrop is missing; callers skip such pieces.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(ObjectDB db, string prefab)
        {
            GameObject o = db.GetItemPrefab(prefab);
            ItemDrop d = o != null ? o.GetComponent<ItemDrop>() : null;

            return d != null ? d.m_itemData.m_shared : null;
        }

        private static SE_Stats NewEffect(string id, string name, string tooltip, Sprite icon)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            // The object name is what NameHash hashes, and SEMan lookups use that hash.
            se.name = id;
            se.m_name = name;
            se.m_tooltip = tooltip;
            se.m_icon = icon;

            return se;
        }

        private static void Register(ObjectDB db, StatusEffect se)
        {
            // Skips a null list and effects already present, so repeated Apply calls add no
            // duplicates.
            if (db.m_StatusEffects != null && !db.m_StatusEffects.Contains(se))
            {
                db.m_StatusEffects.Add(se);
            }
        }

        /// <summary>
        /// Membership is by the shared m_name, not the prefab name, so any item with the same
        /// m_name counts.
        /// </summary>
        private class GroupSet
        {
            public SE_Stats Effect;
            public int Hash;
            public Func<bool> Enabled;
            /// <summary>
            /// Cleared by JumpIcon once the Jump icon has been copied.
            /// </summary>
            public bool IconFromJump;
            public readonly HashSet<string> Members = new HashSet<string>();

            public bool Has(ItemDrop.ItemData i)
            {
                // A null item fails, so an empty slot keeps the group off.
                return i != null && i.m_shared != null && Members.Contains(i.m_shared.m_name);
            }
        }

        // Filled by Apply(), read by the patches below.
        private static GroupSet warrior, nimble;
        /// <summary>
        /// Each group is added once, because warrior and nimble are created only when null. All
        /// three patches iterate this list, and it is empty until Apply runs.
        /// </summary>
        private static readonly List<GroupSet> groups = new List<GroupSet>();
        private static bool reported;
        /// <summary>
        /// Caches each series effect by series key, so repeated Apply calls reuse the same object.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> seriesEffects = new Dictionary<string, SE_Stats>();

        // Every piece of every listed series is a member of the group.
        private static void Fill(ObjectDB db, GroupSet g,
            Dictionary<string, string[]> series, List<string> report, string tag)
        {
            // Cleared so membership reflects this db; prefabs not found are reported and skipped.
            g.Members.Clear();
            foreach (KeyValuePair<string, string[]> kv in series)
            {
                foreach (string prefab in kv.Value)
                {
                    ItemDrop.ItemData.SharedData shared = Shared(db, prefab);
                    if (shared == null)
                    {
                        report.Add("  [" + tag + "/" + kv.Key + "] not found: " + prefab);
                        continue;
                    }

                    g.Members.Add(shared.m_name);
                }
            }
        }

        /// <summary>
        /// Order matters: groups are created before Fill uses them, and series effects are
        /// registered before pieces point at them. A null db does nothing.
        /// </summary>
        public static void Apply(ObjectDB db)
        {
            if (db == null)
            {
                return;
            }

            bool ja = Ja();
            List<string> report = new List<string>();

            // Effects: created once, members refilled on every call.
            if (warrior == null)
            {
                // With WarriorReduction 0.15 and WarriorKnockback 0.7 the tooltip reads -15% and
                // -30%. The text is fixed at creation, while TakeDamage reads the config on every
                // hit.
                string pct = (SnS.WarriorReduction.Value * 100f).ToString("0.#");
                string kb = ((1f - SnS.WarriorKnockback.Value) * 100f).ToString("0.#");
                // Falls back across three shield icons, taking the first one found.
                SE_Stats se = NewEffect("SE_SmithAndSaga_Warrior",
                    ja ? "戦士" : "Warrior",
                    ja ? "金属鎧の兜・胸・脚をそろえた戦士の証。\n打撃・斬撃のダメージ <color=orange>-" + pct + "%</color>\n受けるノックバック <color=orange>-" + kb + "%</color>"
                       : "Helmet, chest and legs of metal armor.\nBlunt / slash damage taken <color=orange>-" + pct + "%</color>\nKnockback taken <color=orange>-" + kb + "%</color>",
                    Icon(db, "ShieldKnight") ?? Icon(db, "ShieldIronSquare") ?? Icon(db, "ShieldBanded"));
                se.m_skillLevel = Skills.SkillType.Blocking;
                se.m_skillLevelModifier = SnS.WarriorBlockBonus.Value;
                // Enabled reads the config on every call, so a toggle takes effect at the next
                // equipment update.
                warrior = new GroupSet { Effect = se, Hash = se.NameHash(), Enabled = () => SnS.WarriorSet.Value };
                groups.Add(warrior);
            }

            if (nimble == null)
            {
                SE_Stats se = NewEffect("SE_SmithAndSaga_Nimble",
                    ja ? "身軽" : "Nimble",
                    ja ? "軽装の兜・胸・脚をそろえた証。" : "Helmet, chest and legs of light armor.",
                    Icon(db, "ArmorLeatherChest"));
                se.m_skillLevel = Skills.SkillType.Run;
                se.m_skillLevelModifier = SnS.NimbleRunBonus.Value;
                se.m_skillLevel2 = Skills.SkillType.Dodge;
                se.m_skillLevelModifier2 = SnS.NimbleDodgeBonus.Value;
                // The leather chest icon is only a starting point; JumpIcon later swaps in the
                // Jump skill icon.
                nimble = new GroupSet { Effect = se, Hash = se.NameHash(), Enabled = () => SnS.NimbleSet.Value, IconFromJump = true };
                groups.Add(nimble);
            }

            Fill(db, warrior, Metal, report, "Warrior");
            Fill(db, nimble, Light, report, "Nimble");

            // Registered on every call, so a fresh db also receives the already-created effects.
            foreach (GroupSet g in groups)
            {
                Register(db, g.Effect);
            }

            foreach (KeyValuePair<string, string[]> kv in Metal)
            {
                SeriesDef def;
                // Leaves def null when the series has no entry.
                SeriesSets.TryGetValue(kv.Key, out def);

                SE_Stats se = null;
                // With SeriesSets off, se stays null and the loop below removes this series'
                // earlier set.
                if (def != null && SnS.SeriesSets.Value)
                {
                    se = SeriesEffect(db, kv.Key, def, kv.Value[0], ja);
                    Register(db, se);
                }

                foreach (string prefab in kv.Value)
                {
                    ItemDrop.ItemData.SharedData shared = Shared(db, prefab);
                    if (shared == null)
                    {
                        continue;
                    }

                    if (se != null)
                    {
                        // All three pieces get the same name and size 3, with this series' effect,
                        // through the game's own item set fields.
                        shared.m_setName = "SmithAndSaga_" + kv.Key;
                        shared.m_setSize = 3;
                        shared.m_setStatusEffect = se;
                    }
                    else if (shared.m_setName != null && shared.m_setName.StartsWith("SmithAndSaga_"))
                    {
                        // Series sets off: clear a set assigned by an earlier call
                        shared.m_setName = string.Empty;
                        // Only sets whose names start with this prefix are cleared; other set
                        // names are left alone.
                        shared.m_setSize = 0;
                        shared.m_setStatusEffect = null;
                    }
                }

                if (se != null)
                {
                    report.Add("  [" + kv.Key + "] series set: " + se.m_name);
                }
            }

            // Flametal helmet heat resistance: copied from the chest when the
            // helmet has none of its own.
            ItemDrop.ItemData.SharedData flametalHelm = Shared(db, "HelmetFlametal");
            ItemDrop.ItemData.SharedData flametalChest = Shared(db, "ArmorFlametalChest");
            // The copy happens only while the helmet's value is 0. Once copied the helmet is
            // nonzero, so later calls neither repeat nor revert it, even with the option turned
            // off. A chest value of 0.1 gives the helmet 0.1 and the report "10%".
            if (SnS.FlametalHelmetHeat.Value && flametalHelm != null && flametalChest != null
                && flametalHelm.m_heatResistanceModifier == 0f && flametalChest.m_heatResistanceModifier != 0f)
            {
                flametalHelm.m_heatResistanceModifier = flametalChest.m_heatResistanceModifier;
                report.Add("  HelmetFlametal: heat resistance " + (flametalChest.m_heatResistanceModifier * 100f).ToString("0") + "% (from chest)");
            }

            // The report is logged on the first Apply only; later calls build it and drop it.
            if (!reported)
            {
                reported = true;
                SnS.Log.LogInfo("Set bonuses:\n" + String.Join("\n", report.ToArray()));
            }
        }

        // A series' set skill and/or damage modifier, created once per series.
        private static SE_Stats SeriesEffect(ObjectDB db, string series, SeriesDef def, string helmet, bool ja)
        {
            SE_Stats se;
            // A cached effect is returned unchanged, so a later language or config change does not
            // rebuild it.
            if (seriesEffects.TryGetValue(series, out se))
            {
                return se;
            }

            string tip = ja ? "同じシリーズの兜・胸・脚をそろえた証。" : "Helmet, chest and legs of the same series.";
            if (def.Wetproof)
            {
                tip += ja ? "\n濡れ耐性 (「濡れ」状態にならない)" : "\nWetproof (never gets Wet)";
            }

            se = NewEffect("SE_SmithAndSaga_" + series,
                ja ? def.Ja : def.En,
                tip,
                Icon(db, helmet));
            // Silver gets Frost VeryResistant; Padded, Carapace and Flametal get
            // SlightlyResistant.
            if (def.Mod != HitData.DamageModifier.Normal)
            {
                se.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = def.Type, m_modifier = def.Mod }
                };
            }
            if (def.Skill != Skills.SkillType.None)
            {
                se.m_skillLevel = def.Skill;
                se.m_skillLevelModifier = def.SkillBonus;
            }
            if (def.Wetproof)
            {
                // Wetproof() reads this hash, e.g. for Iron.
                wetproofEffects.Add(se.NameHash());
            }
            seriesEffects[series] = se;

            return se;
        }

        // A group flagged IconFromJump takes the Jump skill's icon once the
        // player's skills hold it
        private static void JumpIcon(GroupSet g, Player p)
        {
            // Groups without the flag, such as Warrior, and a null player are skipped.
            if (!g.IconFromJump || p == null)
            {
                return;
            }

            Skills skills = p.GetSkills();
            if (skills == null || skills.m_skills == null)
            {
                return;
            }

            // Takes the first Jump definition that has an icon. If none exists yet, the flag stays
            // set and a later call tries again.
            foreach (Skills.SkillDef d in skills.m_skills)
            {
                if (d != null && d.m_skill == Skills.SkillType.Jump && d.m_icon != null)
                {
                    g.Effect.m_icon = d.m_icon;
                    g.IconFromJump = false;

                    break;
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        private static class EquipmentChanged
        {
            /// <summary>
            /// Harmony fills the three ___ parameters from the Humanoid's private slot fields.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData ___m_helmetItem, ItemDrop.ItemData ___m_chestItem, ItemDrop.ItemData ___m_legItem)
            {
                try
                {
                    Player p = __instance as Player;
                    if (p == null)
                    {
                        return;
                    }

                    // A wetproof series effect drops Wet.
                    SEMan se = p.GetSEMan();
                    // Wet is only removed here, when equipment effects are recalculated.
                    if (Wetproof(p) && se.HaveStatusEffect(SEMan.s_statusEffectWet))
                    {
                        se.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    }

                    foreach (GroupSet g in groups)
                    {
                        // Runs before a possible add, so the effect carries the Jump icon from its
                        // first appearance.
                        JumpIcon(g, p);

                        // Each slot only has to be in the group, so pieces from different series
                        // mix freely.
                        bool on = g.Enabled() && g.Has(___m_helmetItem)
                            && g.Has(___m_chestItem) && g.Has(___m_legItem);
                        bool has = se.HaveStatusEffect(g.Hash);

                        // The effect is added only when absent and removed only when present, so
                        // repeated updates change nothing.
                        if (on && !has)
                        {
                            se.AddStatusEffect(g.Effect, false, 0, 0f, -1);
                        }
                        else if (!on && has)
                        {
                            se.RemoveStatusEffect(g.Hash, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged as warnings and not passed back to the game.
                    SnS.Log.LogWarning("Group sets: " + ex.Message);
                }
            }
        }

        // Warrior: less blunt and slash damage and less knockback taken by
        // the local player.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakeDamage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Only the local player's incoming hits are changed, and only after Apply has
                    // created warrior.
                    if (warrior == null || hit == null || __instance != Player.m_localPlayer)
                    {
                        return;
                    }

                    if (!__instance.GetSEMan().HaveStatusEffect(warrior.Hash))
                    {
                        return;
                    }

                    // With WarriorReduction 0.25 the factor is 0.75, so 40 blunt becomes 30.
                    // Values above 1 give 0 and negative values give 1.
                    float factor = 1f - Mathf.Clamp01(SnS.WarriorReduction.Value);
                    hit.m_damage.m_blunt *= factor;
                    hit.m_damage.m_slash *= factor;

                    // Scaled by the config value itself: 0.7 leaves 70% of the push force.
                    // Negative values become 0.
                    hit.m_pushForce *= Mathf.Max(0f, SnS.WarriorKnockback.Value);
                }
                catch (Exception ex)
                {
                    SnS.Log.LogWarning("Warrior damage: " + ex.Message);
                }
            }
        }

        // Adds the group set section to the tooltips of member items
        [HarmonyPatch]
        private static class ItemTooltip
        {
            /// <summary>
            /// Picks the first public static GetTooltip whose first parameter is an ItemData;
            /// returns null when none matches.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                foreach (MethodInfo m in typeof(ItemDrop.ItemData)
                    .GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    if (m.Name == "GetTooltip" && m.GetParameters().Length > 0
                        && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                    {
                        return m;
                    }
                }

                return null;
            }

            /// <summary>
            /// Harmony binds item by parameter name, so the target's parameter must be named item.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    foreach (GroupSet g in groups)
                    {
                        // Disabled groups and items that are not members add nothing.
                        if (!g.Enabled() || !g.Has(item))
                        {
                            continue;
                        }

                        if (Player.m_localPlayer != null)
                        {
                            JumpIcon(g, Player.m_localPlayer);
                        }

                        // The $ tokens are left for the game to localize. The part count is fixed
                        // at 3, and the body comes from the effect's own tooltip string.
                        __result += String.Format("\n\n$item_seteffect (<color=orange>{0}</color> $item_parts):<color=orange>{1}</color>\n{2}", 3, g.Effect.m_name, g.Effect.GetTooltipString());
                    }
                }
                catch (Exception ex)
                {
                    SnS.Log.LogWarning("Set tooltip: " + ex.Message);
                }
            }
        }
    }
}
