/*
 * Rewrites the secondary attack on item prefabs in an ObjectDB according to a fixed list of swap
 * rules, and also supplies skill-based attack speed helpers. ApplySecondarySwaps resolves each
 * rule's source prefab (the configured name first, then the fallbacks), stores the source's
 * animation and shared data on the rule, then visits every item prefab the rule matches to install
 * a clone or put back the remembered original. The rule's Prefabs set and Animation are what
 * RuleFor checks later. RuleFor can only report a match after ApplySecondarySwaps has run. The
 * tables are kept between calls, so a swap can be undone on a later run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SmithAndSaga;

// Right click (secondary) attack swaps: a matching weapon's secondary attack is replaced by a
// clone of the configured source weapon's secondary. The original secondary is kept so that
// switching a swap off restores it.
internal static class Combat
{
    // Swap rules: matched by prefab and by the animation the source secondary was installed with.
    // DamageType is the only damage type left on the swapped attack; SourceEffects takes the hit,
    // trigger, start and trail effects from the source; NoAmmo empties the ammo type for the attack.
    internal class SwapRule
    {
        public string Name;
        /// <summary>
        /// Receives the item prefab and its shared data, so a rule can test the prefab name as well
        /// as the item fields.
        /// </summary>
        public Func<GameObject, ItemDrop.ItemData.SharedData, bool> Match;
        /// <summary>
        /// Returns the entry itself rather than a bool, so each ApplySecondarySwaps call reads the
        /// current config value.
        /// </summary>
        public Func<ConfigEntry<bool>> Enabled;
        public Func<string> Source;
        /// <summary>
        /// Tried in order, and only while no prefab has been found for the configured source.
        /// </summary>
        public string[] Fallbacks;
        public HitData.DamageType DamageType;
        public bool SourceEffects;
        public bool NoAmmo;
        /// <summary>
        /// Case-insensitive prefab names. It is cleared on every ApplySecondarySwaps call and holds
        /// only the prefabs swapped on the latest run.
        /// </summary>
        public readonly HashSet<string> Prefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null when no source attack was found, and RuleFor then never matches this rule.
        /// </summary>
        public string Animation;
        /// <summary>
        /// Read by SwapRuntime to copy the source's effects onto the weapon.
        /// </summary>
        public ItemDrop.ItemData.SharedData SourceShared;
    }

    /// <summary>
    /// ApplySecondarySwaps handles a prefab matched by several rules once per rule, in list order,
    /// so the later rule's result is the one left installed. RuleFor returns the first rule that
    /// matches.
    /// </summary>
    public static readonly List<SwapRule> Rules = new List<SwapRule>
    {
        new SwapRule
        {
            Name = "pickaxe",
            Match = (go, s) => s.m_skillType == Skills.SkillType.Pickaxes && Stats.IsWeapon(s),
            Enabled = () => SnS.SwapPickaxes,
            Source = () => SnS.PickaxeSecondarySource.Value,
            Fallbacks = new[] { "AtgeirIron", "AtgeirBronze" },
            DamageType = HitData.DamageType.Blunt,
            SourceEffects = false,
        },
        new SwapRule
        {
            Name = "sledge",
            Match = (go, s) => Stats.IsWeapon(s) && go.name.StartsWith("Sledge", StringComparison.OrdinalIgnoreCase),
            Enabled = () => SnS.SwapSledges,
            Source = () => SnS.SledgeSecondarySource.Value,
            Fallbacks = new[] { "Battleaxe", "BattleaxeBlackmetal" },
            DamageType = HitData.DamageType.Blunt,
            SourceEffects = true,
        },
        new SwapRule
        {
            Name = "bow",
            Match = (go, s) => s.m_itemType == ItemDrop.ItemData.ItemType.Bow && s.m_skillType == Skills.SkillType.Bows,
            Enabled = () => SnS.SwapBows,
            Source = () => SnS.BowSecondarySource.Value,
            Fallbacks = new[] { "PlayerUnarmed" },
            DamageType = HitData.DamageType.Pierce,
            SourceEffects = true,
            NoAmmo = true,
        },
    };

    /// <summary>
    /// The tables are keyed by prefab name and persist across calls to ApplySecondarySwaps.
    /// appliedSource holds the source attack each installed clone was made from.
    /// </summary>
    static readonly Dictionary<string, Attack> originalSecondary = new Dictionary<string, Attack>();
    static readonly Dictionary<string, Attack> appliedSecondary = new Dictionary<string, Attack>();
    static readonly Dictionary<string, Attack> appliedSource = new Dictionary<string, Attack>();
    /// <summary>
    /// Set after the first report, so the swap summary is logged only once even though the method
    /// can run again.
    /// </summary>
    static bool swapReported;

    /// <summary>
    /// Returns a value from 0 to 1. Non-players, and players without skills, count as fully
    /// progressed (1). The cap is at least 1, so the division is never by zero. For example, skill
    /// 30 with cap 60 gives 0.5, and any level above the cap gives 1.
    /// </summary>
    public static float SkillProgress(Character c, Skills.SkillType skill)
    {
        Player player = c as Player;
        if (player == null || player.GetSkills() == null)
        {
            return 1f;
        }
        float cap = Mathf.Max(1f, SnS.SkillSpeedCap.Value);
        return Mathf.Clamp01(player.GetSkills().GetSkillLevel(skill) / cap);
    }

    /// <summary>
    /// Blends linearly from 1 (unchanged) at progress 0 to the edited multiplier at progress 1,
    /// with the multiplier clamped to 0.25–3. For example, edited 2 at progress 0.5 gives 1 + 1 ×
    /// 0.5 = 1.5, and edited 5 at progress 1 gives 3.
    /// </summary>
    public static float SpeedAt(float edited, float progress)
    {
        return 1f + (Mathf.Clamp(edited, 0.25f, 3f) - 1f) * Mathf.Clamp01(progress);
    }

    /// <summary>
    /// Null shared data counts as one-handed.
    /// </summary>
    public static bool IsTwoHanded(ItemDrop.ItemData.SharedData s)
    {
        return s != null
            && (s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
    }

    /// <summary>
    /// For two-handed weapons, looks in the 2H table first and falls back to the general table when
    /// the skill has no 2H entry. Returns null when neither table has the skill. The secondary flag
    /// chooses the secondary tables.
    /// </summary>
    public static ConfigEntry<float> SpeedEntry(Skills.SkillType skill, bool twoHanded, bool secondary)
    {
        if (twoHanded)
        {
            ConfigEntry<float> entry;
            if ((secondary ? SnS.AnimSpeedSecondary2H : SnS.AnimSpeed2H).TryGetValue(skill, out entry))
            {
                return entry;
            }
        }
        return (secondary ? SnS.AnimSpeedSecondary : SnS.AnimSpeed).TryGetValue(skill, out ConfigEntry<float> e) ? e : null;
    }

    /// <summary>
    /// Falls back to Unarmed for non-humanoids and for characters with no weapon or no shared data.
    /// </summary>
    public static Skills.SkillType WeaponSkill(Character c)
    {
        Humanoid h = c as Humanoid;
        ItemDrop.ItemData w = h != null ? h.GetCurrentWeapon() : null;
        return w != null && w.m_shared != null ? w.m_shared.m_skillType : Skills.SkillType.Unarmed;
    }

    /// <summary>
    /// This name is the key for every table here. Returns null when the item has no drop prefab.
    /// </summary>
    public static string PrefabName(ItemDrop.ItemData w)
    {
        return w != null && w.m_dropPrefab != null ? w.m_dropPrefab.name : null;
    }

    /// <summary>
    /// An attack counts as swapped only when its weapon's prefab was swapped on the last run and
    /// its animation equals the source's. An attack with any other animation on the same weapon is
    /// not matched.
    /// </summary>
    public static SwapRule RuleFor(ItemDrop.ItemData w, Attack atk)
    {
        string name = PrefabName(w);
        if (name == null || atk == null)
        {
            return null;
        }
        foreach (SwapRule rule in Rules)
        {
            if (rule.Prefabs.Contains(name) && rule.Animation != null && atk.m_attackAnimation == rule.Animation)
            {
                return rule;
            }
        }
        return null;
    }

    public static void ApplySecondarySwaps(ObjectDB db)
    {
        List<string> report = new List<string>();
        foreach (SwapRule rule in Rules)
        {
            // Cleared so that prefabs swapped on an earlier run but disabled now stop matching in
            // RuleFor.
            rule.Prefabs.Clear();
            GameObject source = db.GetItemPrefab(rule.Source());
            // The first prefab found wins. For example, for the pickaxe rule with the configured
            // source missing, AtgeirIron is tried, and AtgeirBronze only if that is missing too.
            foreach (string fallback in rule.Fallbacks)
            {
                if (source == null)
                {
                    source = db.GetItemPrefab(fallback);
                }
            }
            ItemDrop sourceDrop = source != null ? source.GetComponent<ItemDrop>() : null;
            Attack sourceAttack = sourceDrop != null ? sourceDrop.m_itemData.m_shared.m_secondaryAttack : null;
            rule.Animation = sourceAttack != null ? sourceAttack.m_attackAnimation : null;
            rule.SourceShared = sourceDrop != null ? sourceDrop.m_itemData.m_shared : null;

            // When nothing is found, the report shows the configured name, not the fallbacks.
            string sourceText = source != null ? source.name : "NOT FOUND (" + rule.Source() + ")";
            string attackText = sourceAttack != null
                ? ": animation '" + sourceAttack.m_attackAnimation + "', damage x" + sourceAttack.m_damageMultiplier + ", stamina " + sourceAttack.m_attackStamina
                : string.Empty;
            report.Add("  [" + rule.Name + "] source " + sourceText + attackText
                + ", damage type " + rule.DamageType
                + ", effects from " + (rule.SourceEffects ? "source" : "weapon"));

            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (!rule.Match(prefab, shared))
                {
                    continue;
                }
                // Recorded only the first time a prefab is seen. On later runs the shared data may
                // already hold a clone, and storing it here would lose the vanilla attack.
                if (!originalSecondary.ContainsKey(prefab.name))
                {
                    originalSecondary[prefab.name] = shared.m_secondaryAttack;
                }
                Attack original = originalSecondary[prefab.name];
                // Needs both a resolved source attack and an enabled rule. Otherwise the
                // remembered original is written back.
                bool swap = sourceAttack != null && rule.Enabled().Value;
                if (swap)
                {
                    Attack applied;
                    // The stored clone is reused while it is still installed and made from this
                    // source, so repeated calls keep one Attack per prefab; if the shared data
                    // holds any other attack or the source changed, a fresh clone is installed.
                    if (!appliedSecondary.TryGetValue(prefab.name, out applied) || shared.m_secondaryAttack != applied
                        || appliedSource[prefab.name] != sourceAttack)
                    {
                        applied = sourceAttack.Clone();
                        appliedSecondary[prefab.name] = applied;
                        appliedSource[prefab.name] = sourceAttack;
                        shared.m_secondaryAttack = applied;
                    }
                    // Added on every run, including when the earlier clone is reused.
                    rule.Prefabs.Add(prefab.name);
                }
                else
                {
                    shared.m_secondaryAttack = original;
                }
                string vanilla = original != null && !string.IsNullOrEmpty(original.m_attackAnimation)
                    ? "'" + original.m_attackAnimation + "'"
                    : "none";
                report.Add("    " + prefab.name + ": " + (swap ? "swapped" : "vanilla") + " (vanilla secondary: " + vanilla + ")");
            }
        }
        // Only the first run is logged. Later runs still apply their changes silently.
        if (!swapReported)
        {
            swapReported = true;
            SnS.Log.LogInfo("Secondary attack swaps:\n" + string.Join("\n", report.ToArray()));
        }
    }
}
