/*
 * Lets players override attack multipliers (damage, combo finisher, knockback, stagger) per weapon
 * group and writes them into the shared data of weapons that have a recipe. Load fills a
 * case-insensitive override table from motion.cfg, or from the baked lines when that file does not
 * exist. Apply runs for each ObjectDB: it groups the eligible weapons and calls ApplyCached, which
 * records each attack's first-seen value before overwriting it. Set and Reset edit the table, mark
 * it dirty and reapply at once, and SaveIfDirty persists it later. Baseline and Current report the
 * group's usual original value or its override.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SmithAndSaga
{
    /// <summary>Attack multiplier edits per weapon category.</summary>
    internal struct MotionDef
    {
        /// <summary>
        /// Key is joined after the group name, as in "Axes2H.secondary.damage", to form both the
        /// override key and the motion.cfg key.
        /// </summary>
        public string Key, Label;
        /// <summary>
        /// When true, Get and Set act on the weapon's secondary attack instead of its primary one.
        /// </summary>
        public bool Secondary;
        /// <summary>
        /// Nothing in this class clamps override values to Min and Max.
        /// </summary>
        public float Min, Max, Step;
        /// <summary>
        /// ApplyCached uses Get once to capture an attack's original value, and uses Set on every
        /// apply.
        /// </summary>
        public Func<Attack, float> Get;
        public Action<Attack, float> Set;
    }

    internal static class Motion
    {
        /// <summary>
        /// Keys are unique, and each key is also the slot under which an attack's original value is
        /// stored in originals.
        /// </summary>
        public static readonly List<MotionDef> Defs = new List<MotionDef>
        {
            new MotionDef { Key = "primary.damage",     Label = "通常攻撃 ダメージ倍率",   Min = 0f, Max = 5f, Step = 0.05f, Get = a => a.m_damageMultiplier,         Set = (a, v) => a.m_damageMultiplier = v },
            new MotionDef { Key = "primary.finisher",   Label = "コンボ最後の一撃 倍率",     Min = 0f, Max = 5f, Step = 0.05f, Get = a => a.m_lastChainDamageMultiplier, Set = (a, v) => a.m_lastChainDamageMultiplier = v },
            new MotionDef { Key = "primary.force",      Label = "通常攻撃 ノックバック倍率", Min = 0f, Max = 5f, Step = 0.05f, Get = a => a.m_forceMultiplier,         Set = (a, v) => a.m_forceMultiplier = v },
            new MotionDef { Key = "primary.stagger",    Label = "通常攻撃 よろめき倍率",    Min = 0f, Max = 5f, Step = 0.05f, Get = a => a.m_staggerMultiplier,       Set = (a, v) => a.m_staggerMultiplier = v },
            new MotionDef { Key = "secondary.damage",   Label = "副次攻撃 ダメージ倍率",     Secondary = true, Min = 0f, Max = 6f, Step = 0.05f, Get = a => a.m_damageMultiplier,   Set = (a, v) => a.m_damageMultiplier = v },
            new MotionDef { Key = "secondary.force",    Label = "副次攻撃 ノックバック倍率", Secondary = true, Min = 0f, Max = 6f, Step = 0.05f, Get = a => a.m_forceMultiplier,   Set = (a, v) => a.m_forceMultiplier = v },
            new MotionDef { Key = "secondary.stagger",  Label = "副次攻撃 よろめき倍率",    Secondary = true, Min = 0f, Max = 6f, Step = 0.05f, Get = a => a.m_staggerMultiplier, Set = (a, v) => a.m_staggerMultiplier = v },
        };

        private static readonly string FilePath = Path.Combine(SnS.DataFolder, "motion.cfg");
        /// <summary>
        /// Keys have the form "group.key". Comparison ignores case, so "axes.primary.damage" in
        /// motion.cfg matches the Axes group.
        /// </summary>
        private static readonly Dictionary<string, float> overrides = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the first value seen for each multiplier of each Attack instance. It is kept
        /// across repeated Apply calls, so a value this class has already overwritten is never
        /// taken as the original.
        /// </summary>
        private static readonly Dictionary<Attack, Dictionary<string, float>> originals = new Dictionary<Attack, Dictionary<string, float>>();
        /// <summary>
        /// Holds the group name and shared data of every eligible weapon, and is rebuilt by each
        /// Apply.
        /// </summary>
        private static readonly List<KeyValuePair<string, ItemDrop.ItemData.SharedData>> weapons = new List<KeyValuePair<string, ItemDrop.ItemData.SharedData>>();
        /// <summary>
        /// Set by Set and Reset, cleared by SaveIfDirty.
        /// </summary>
        private static bool dirty;

        /// <summary>
        /// Example: Axes with twoHanded gives "Axes2H", while Bows with twoHanded gives "Bows",
        /// because only skills in SplitTwoHanded get the suffix.
        /// </summary>
        public static string Group(Skills.SkillType skill, bool twoHanded) =>
            twoHanded && Array.IndexOf(SnS.SplitTwoHanded, skill) >= 0 ? skill + "2H" : skill.ToString();

        public static void Load()
        {
            // Each line has the form "group.key = value". If a key appears twice, the later line
            // wins. motion.cfg, once written, is read in place of the baked lines, so a baked
            // override the player reset stays reset.
            foreach (string line in (File.Exists(FilePath) ? File.ReadAllText(FilePath) :
                                     "Axes.primary.finisher = 1\n" +
                                     "Axes.secondary.damage = 2\n" +
                                     "Axes.secondary.force = 1\n" +
                                     "Axes.secondary.stagger = 2\n" +
                                     "Axes2H.primary.finisher = 2.5\n" +
                                     "Axes2H.secondary.stagger = 6\n" +
                                     "Bows.secondary.damage = 0.5\n" +
                                     "Clubs.primary.finisher = 2.5\n" +
                                     "Clubs.primary.stagger = 1.1\n" +
                                     "Clubs.secondary.damage = 3\n" +
                                     "Clubs.secondary.force = 3\n" +
                                     "Clubs.secondary.stagger = 3\n" +
                                     "Knives.primary.finisher = 2\n" +
                                     "Knives.secondary.force = 1\n" +
                                     "Pickaxes.primary.stagger = 2\n" +
                                     "Pickaxes.secondary.damage = 2\n" +
                                     "Spears.secondary.stagger = 1.5\n" +
                                     "Unarmed.primary.finisher = 2.5\n").Split('\n'))
            {
                // Trim also drops a trailing carriage return. The final newline of the baked text
                // yields an empty line, which has no '=' and is skipped, as is any line with an
                // empty key or an unparseable value.
                string l = line.Trim();
                int eq = l.IndexOf('=');
                // Values parse with the invariant culture, matching how SaveIfDirty writes them,
                // so "2.5" reads the same under any system locale.
                if (eq > 0 && float.TryParse(l.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    overrides[l.Substring(0, eq).Trim()] = value;
            }
        }
        /// <summary>
        /// Writes every override to motion.cfg, one "group.key = value" line each, when any has
        /// changed since the last save.
        /// </summary>
        public static void SaveIfDirty()
        {
            if (!dirty) return;
            dirty = false;
            // Creating the folder first lets the first save work when it does not exist yet.
            Directory.CreateDirectory(SnS.DataFolder);
            // The whole table is written, so on the next Load the file replaces all baked lines.
            // The "R" format keeps each float exact through a save and load cycle.
            File.WriteAllLines(FilePath, overrides.Select(kv => kv.Key + " = " + kv.Value.ToString("R", CultureInfo.InvariantCulture)));
        }

        public static void Apply(ObjectDB db)
        {
            // Cleared so that a second database (Awake, then CopyOtherDB) leaves no duplicate or
            // stale entries.
            weapons.Clear();
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Only weapons whose skill has an AnimSpeed entry, meaning one of
                // SnS.WeaponSkills, are grouped.
                if (!Stats.IsWeapon(shared) || !SnS.AnimSpeed.ContainsKey(shared.m_skillType)) continue;
                // Items with no recipe in this database are left untouched.
                if (!db.m_recipes.Any(r => r != null && r.m_item == drop)) continue;
                weapons.Add(new KeyValuePair<string, ItemDrop.ItemData.SharedData>(Group(shared.m_skillType, Combat.IsTwoHanded(shared)), shared));
            }
            ApplyCached();
        }

        private static void ApplyCached()
        {
            foreach (KeyValuePair<string, ItemDrop.ItemData.SharedData> kv in weapons)
                foreach (MotionDef def in Defs)
                {
                    Attack attack = def.Secondary ? kv.Value.m_secondaryAttack : kv.Value.m_attack;
                    if (attack == null) continue;
                    if (!originals.TryGetValue(attack, out Dictionary<string, float> original)) originals[attack] = original = new Dictionary<string, float>();
                    // Recorded once per key, before the first Set, so later calls keep the
                    // unedited value.
                    if (!original.ContainsKey(def.Key)) original[def.Key] = def.Get(attack);
                    // With no override the original is written back, which is how Reset undoes an
                    // edit.
                    def.Set(attack, overrides.TryGetValue(kv.Key + "." + def.Key, out float v) ? v : original[def.Key]);
                }
        }

        /// <summary>
        /// Returns the most common original value among the group's weapons, with values grouped to
        /// the nearest 0.001. For example, originals 1, 1 and 1.5 give 1. A tie goes to the value
        /// met first in weapon order, because OrderByDescending is stable. A group with no matching
        /// attack gives NaN.
        /// </summary>
        public static float Baseline(string group, MotionDef def)
        {
            List<float> values = new List<float>();
            foreach (var kv in weapons)
            {
                if (kv.Key != group) continue;
                Attack attack = def.Secondary ? kv.Value.m_secondaryAttack : kv.Value.m_attack;
                if (attack != null && originals.TryGetValue(attack, out var original) && original.ContainsKey(def.Key)) values.Add(original[def.Key]);
            }
            return values.Count == 0 ? float.NaN : values.GroupBy(v => Mathf.Round(v * 1000f)).OrderByDescending(g => g.Count()).First().First();
        }
        /// <summary>
        /// True when at least one weapon in the group has the attack this def targets.
        /// </summary>
        public static bool Has(string group, MotionDef def) =>
            weapons.Any(kv => kv.Key == group && (def.Secondary ? kv.Value.m_secondaryAttack : kv.Value.m_attack) != null);
        public static bool IsOverridden(string group, MotionDef def) => overrides.ContainsKey(group + "." + def.Key);
        /// <summary>
        /// Falls back to Baseline, so it returns NaN for a group that lacks that attack.
        /// </summary>
        public static float Current(string group, MotionDef def) => overrides.TryGetValue(group + "." + def.Key, out float v) ? v : Baseline(group, def);

        /// <summary>
        /// Each Set reapplies every weapon, not just this group, and leaves the table to be written
        /// at the next timed save.
        /// </summary>
        public static void Set(string group, MotionDef def, float v) { overrides[group + "." + def.Key] = v; dirty = true; ApplyCached(); }
        /// <summary>
        /// Removing a key that has no override changes nothing and does not mark the table dirty.
        /// </summary>
        public static void Reset(string group, MotionDef def) { if (overrides.Remove(group + "." + def.Key)) { dirty = true; ApplyCached(); } }
    }
}
