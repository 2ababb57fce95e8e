/*
 * Builds a static registry of editable item stats: each StatDef carries a key, label, group,
 * slider range and step, a predicate saying which items it applies to, and get/set delegates over
 * an item's shared data. The static constructor fills All once, in a fixed order: damage by type,
 * damage per level, attack, block, armor, miscellaneous, then stamina modifiers. Callers look
 * stats up with Find. They use IsWeapon, IsAmmo, IsShield and IsArmor (through each Applies
 * predicate) to decide what an item may edit. Damage fields are reached by an index shared with
 * DamageNames, and stamina fields by their key string. Original pairs pre-edit values keyed by
 * stat key with a damage-modifier list, and HasResist tests such a list for a reducing modifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmithAndSaga
{
    // 編集可能な装備ステータス一覧
    internal static class Stats
    {
        /// <summary>
        /// Holds stats in registration order; Find returns the first match, so a repeated key would
        /// hide the later entry.
        /// </summary>
        public static readonly List<StatDef> All = new List<StatDef>();

        /// <summary>
        /// Index i here selects case i in GetDmg and SetDmg, so DamageLabels and both switches must
        /// keep this order and length (for example, 3 is "chop" and maps to m_chop).
        /// </summary>
        public static readonly string[] DamageNames =
            { "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit" };
        public static readonly string[] DamageLabels =
            { "打撃", "斬撃", "刺突", "伐採", "採掘", "炎", "冷気", "雷", "毒", "霊" };

        /// <summary>
        /// Parallel to ResistLabels: label i names type i. Chop and pickaxe have no entry, so this
        /// table has 8 entries against 10 damage names.
        /// </summary>
        public static readonly HitData.DamageType[] ResistTypes = new HitData.DamageType[]
        {
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
            HitData.DamageType.Poison, HitData.DamageType.Spirit,
        };
        public static readonly string[] ResistLabels =
            { "打撃耐性", "斬撃耐性", "刺突耐性", "炎耐性", "寒さ(冷気)耐性", "雷耐性", "毒耐性", "霊耐性" };

        /// <summary>
        /// Runs once, before the first use of any member, so All is complete by the time Find is
        /// called.
        /// </summary>
        static Stats()
        {
            Func<ItemDrop.ItemData.SharedData, bool> hasDamage = s => IsWeapon(s) || IsAmmo(s);
            Func<ItemDrop.ItemData.SharedData, bool> hasBlock = s => IsWeapon(s) || IsShield(s);
            Func<ItemDrop.ItemData.SharedData, bool> always = s => true;

            // 攻撃(種類別)
            for (int i = 0; i < DamageNames.Length; i++)
            {
                // Copied per iteration because the lambdas capture variables, and the single loop
                // variable i would read 10 once the loop ends, sending every getter to the spirit
                // default case.
                int idx = i;
                // Produces keys such as "dmg.fire" with a 0–300 slider in steps of 1.
                Add("dmg." + DamageNames[i], DamageLabels[i] + "ダメージ", "攻撃", 0f, 300f, 1f,
                    hasDamage, s => GetDmg(s.m_damages, idx),
                    (s, v) => { SetDmg(ref s.m_damages, idx, v); });
            }
            // 攻撃(種類別・強化1回ごと)
            for (int i = 0; i < DamageNames.Length; i++)
            {
                int idx = i;
                Add("dmgLv." + DamageNames[i], DamageLabels[i] + " (強化1回ごと)", "攻撃(強化)", 0f, 50f, 0.5f, hasDamage,
                    s => GetDmg(s.m_damagesPerLevel, idx),
                    (s, v) => { SetDmg(ref s.m_damagesPerLevel, idx, v); });
            }
            // Add returns the new StatDef, so optional properties like Note are set on the result
            // in the same statement.
            Add("attackForce", "$item_knockback", "攻撃", 0f, 300f, 1f, hasDamage, s => s.m_attackForce, (s, v) => { s.m_attackForce = v; }).Note = "攻撃が当たった敵を押し返す力";
            Add("backstab", "$item_backstab", "攻撃", 1f, 20f, 0.5f, IsWeapon, s => s.m_backstabBonus, (s, v) => { s.m_backstabBonus = v; });
            // The getter and setter dereference m_attack without checking it, so they depend on
            // Applies having returned true first; the predicate's null check guards that.
            Add("attackStamina", "$item_staminause", "攻撃", 0f, 100f, 1f,
                s => IsWeapon(s) && s.m_attack != null, s => s.m_attack.m_attackStamina, (s, v) => { s.m_attack.m_attackStamina = v; });
            Add("secondaryStamina", "$item_staminause (特殊攻撃)", "攻撃", 0f, 150f, 1f,
                s => IsWeapon(s) && s.m_secondaryAttack != null, s => s.m_secondaryAttack.m_attackStamina, (s, v) => { s.m_secondaryAttack.m_attackStamina = v; });
            // Applies only to weapons whose primary attack is a bow draw, since only those drain
            // stamina while drawing.
            Add("drawStamina", "$item_staminahold", "攻撃", 0f, 50f, 0.5f,
                s => IsWeapon(s) && s.m_attack != null && s.m_attack.m_bowDraw, s => s.m_attack.m_drawStaminaDrain, (s, v) => { s.m_attack.m_drawStaminaDrain = v; })
                .Note = "弓を引き絞っている間、1秒ごとに消費するスタミナ";

            // 防御(ブロック)
            Add("blockPower", "$item_blockarmor", "防御", 0f, 300f, 1f, hasBlock, s => s.m_blockPower, (s, v) => { s.m_blockPower = v; })
                .Note = "ブロック時に防げるダメージ量";
            Add("blockPowerLv", "$item_blockarmor (強化1回ごと)", "防御", 0f, 50f, 0.5f, hasBlock, s => s.m_blockPowerPerLevel, (s, v) => { s.m_blockPowerPerLevel = v; });
            Add("deflection", "$item_blockforce", "防御", 0f, 300f, 1f, hasBlock, s => s.m_deflectionForce, (s, v) => { s.m_deflectionForce = v; })
                .Note = "ブロック時に敵を押し返す力 (ノックバック)";
            Add("deflectionLv", "$item_blockforce (強化1回ごと)", "防御", 0f, 50f, 0.5f, hasBlock, s => s.m_deflectionForcePerLevel, (s, v) => { s.m_deflectionForcePerLevel = v; });
            Add("parryBonus", "$item_parrybonus", "防御", 0f, 10f, 0.1f, hasBlock, s => s.m_timedBlockBonus, (s, v) => { s.m_timedBlockBonus = v; })
                .Note = "タイミングよく防いだ時にブロックアーマーに掛かる倍率";

            // 防具(装備性能)
            Add("armor", "$item_armor", "防御", 0f, 200f, 1f, IsArmor, s => s.m_armor, (s, v) => { s.m_armor = v; });
            Add("armorLv", "$item_armor (強化1回ごと)", "防御", 0f, 30f, 0.5f, IsArmor, s => s.m_armorPerLevel, (s, v) => { s.m_armorPerLevel = v; });

            // その他
            Func<ItemDrop.ItemData.SharedData, bool> durable = s => IsWeapon(s) || IsShield(s) || IsArmor(s);
            // Shown as a toggle on a 0–1 slider: true reads as 1, and writing compares against
            // 0.5, so 1 turns durability on and 0 turns it off.
            StatDef dur = Add("useDurability", "耐久値あり", "その他", 0f, 1f, 1f, durable,
                s => s.m_useDurability ? 1f : 0f, (s, v) => { s.m_useDurability = v > 0.5f; });
            dur.Toggle = true;
            dur.Note = "オンにすると耐久値が減るようになり、修理が必要になります";
            // NeedsDurability marks this stat as tied to the useDurability toggle above.
            Add("durability", "$item_durability", "その他", 0f, 5000f, 10f, durable, s => s.m_maxDurability, (s, v) => { s.m_maxDurability = v; })
                .NeedsDurability = true;
            Add("durabilityLv", "$item_durability (強化1回ごと)", "その他", 0f, 1000f, 5f, durable, s => s.m_durabilityPerLevel, (s, v) => { s.m_durabilityPerLevel = v; })
                .NeedsDurability = true;
            // Unlike the others, this predicate reads the item's current m_useDurability, so
            // switching the toggle changes whether this stat applies at all.
            Add("durabilityDrain", "使用ごとの耐久消費", "その他", 0f, 10f, 0.1f,
                s => s.m_useDurability && IsWeapon(s), s => s.m_useDurabilityDrain, (s, v) => { s.m_useDurabilityDrain = v; });

            // Weight applies to every item, including ammo and anything outside the editable
            // categories.
            Add("weight", "$item_weight", "その他", 0f, 100f, 0.5f, always, s => s.m_weight, (s, v) => { s.m_weight = v; });
            // 移動速度補正: マイナスで遅くなる
            StatDef move = Add("movement", "移動速度補正", "その他", -0.5f, 0.5f, 0.01f,
                s => IsArmor(s) || IsWeapon(s) || IsShield(s), s => s.m_movementModifier, (s, v) => { s.m_movementModifier = v; });
            // The value is a fraction between -0.5 and 0.5, and Percent marks it for percentage
            // display.
            move.Percent = true;

            // スタミナ消費補正: バーの範囲は固定
            string[,] stam =
            {
                { "staminaMod.attack", "攻撃時の消費スタミナ" },
                { "staminaMod.block", "ブロック時の消費スタミナ" },
                { "staminaMod.dodge", "回避時の消費スタミナ" },
                { "staminaMod.run", "走行時の消費スタミナ" },
                { "staminaMod.jump", "ジャンプ時の消費スタミナ" },
                { "staminaMod.swim", "水泳時の消費スタミナ" },
                { "staminaMod.sneak", "しゃがみ移動時の消費スタミナ" },
                { "staminaMod.home", "建築・農具・鍬などの消費スタミナ" },
            };
            // GetLength(0) counts the rows of the key/label table, here 8.
            for (int i = 0; i < stam.GetLength(0); i++)
            {
                // Declared inside the loop, so each setter and getter closure keeps its own key.
                string key = stam[i, 0];
                // Uses the durable predicate, so stamina modifiers exist for weapons, shields and
                // armor but not for ammo.
                StatDef d = Add(key, stam[i, 1], "スタミナ補正", -0.5f, 0.5f, 0.05f, durable,
                    s => GetStam(s, key), (s, v) => { SetStam(s, key, v); });
                d.Percent = true;
                d.FixedRange = true;
                // The explanatory note goes only on the first stamina row to avoid repeating it on
                // all eight.
                if (i == 0) d.Note = "マイナスで消費が減ります (例: -10% = 1割軽減)";
            }
        }

        // カテゴリ判定
        public static bool IsWeapon(ItemDrop.ItemData.SharedData s)
        {
            // Tools and torches count as weapons here, so they get damage, backstab and stamina
            // stats too.
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }
            return false;
        }
        public static bool IsAmmo(ItemDrop.ItemData.SharedData s)
        {
            return s.m_itemType == ItemDrop.ItemData.ItemType.Ammo || s.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }
        public static bool IsShield(ItemDrop.ItemData.SharedData s) { return s.m_itemType == ItemDrop.ItemData.ItemType.Shield; }
        public static bool IsArmor(ItemDrop.ItemData.SharedData s)
        {
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Trinket:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Is true exactly when an item falls into at least one of the four categories above.
        /// </summary>
        public static bool IsEditable(ItemDrop.ItemData.SharedData s) { return IsWeapon(s) || IsAmmo(s) || IsShield(s) || IsArmor(s); }

        // ---- スタミナ補正アクセス ----
        static float GetStam(ItemDrop.ItemData.SharedData s, string k)
        {
            // The default branch serves "staminaMod.home", but any unrecognised key also reads the
            // home-items modifier.
            switch (k)
            {
                case "staminaMod.attack": return s.m_attackStaminaModifier;
                case "staminaMod.block": return s.m_blockStaminaModifier;
                case "staminaMod.dodge": return s.m_dodgeStaminaModifier;
                case "staminaMod.run": return s.m_runStaminaModifier;
                case "staminaMod.jump": return s.m_jumpStaminaModifier;
                case "staminaMod.swim": return s.m_swimStaminaModifier;
                case "staminaMod.sneak": return s.m_sneakStaminaModifier;
                default: return s.m_homeItemsStaminaModifier; // staminaMod.home
            }
        }
        /// <summary>
        /// Mirrors GetStam case by case; an unknown key likewise writes the home-items modifier.
        /// </summary>
        static void SetStam(ItemDrop.ItemData.SharedData s, string k, float v)
        {
            switch (k)
            {
                case "staminaMod.attack": s.m_attackStaminaModifier = v; break;
                case "staminaMod.block": s.m_blockStaminaModifier = v; break;
                case "staminaMod.dodge": s.m_dodgeStaminaModifier = v; break;
                case "staminaMod.run": s.m_runStaminaModifier = v; break;
                case "staminaMod.jump": s.m_jumpStaminaModifier = v; break;
                case "staminaMod.swim": s.m_swimStaminaModifier = v; break;
                case "staminaMod.sneak": s.m_sneakStaminaModifier = v; break;
                default: s.m_homeItemsStaminaModifier = v; break;
            }
        }

        /// <summary>
        /// Stores the nine supplied values in a new StatDef, appends it to All and returns it so
        /// the caller can set optional flags.
        /// </summary>
        static StatDef Add(string key, string label, string group, float min, float max, float step,
            Func<ItemDrop.ItemData.SharedData, bool> applies, Func<ItemDrop.ItemData.SharedData, float> get, Action<ItemDrop.ItemData.SharedData, float> set)
        {
            var d = new StatDef { Key = key, Label = label, Group = group, Min = min, Max = max, Step = step, Applies = applies, Get = get, Set = set };
            All.Add(d);
            return d;
        }
        /// <summary>
        /// Searches All linearly and returns null when no stat has the key.
        /// </summary>
        public static StatDef Find(string key) { return All.FirstOrDefault(d => d.Key == key); }

        /// <summary>
        /// Index 9 and any index outside 0–8 fall to the default branch and return spirit damage.
        /// </summary>
        static float GetDmg(HitData.DamageTypes d, int i)
        {
            switch (i)
            {
                case 0: return d.m_blunt;
                case 1: return d.m_slash;
                case 2: return d.m_pierce;
                case 3: return d.m_chop;
                case 4: return d.m_pickaxe;
                case 5: return d.m_fire;
                case 6: return d.m_frost;
                case 7: return d.m_lightning;
                case 8: return d.m_poison;
                default: return d.m_spirit;
            }
        }
        /// <summary>
        /// The field is passed by ref so the assignment writes through to the item's own m_damages
        /// or m_damagesPerLevel.
        /// </summary>
        static void SetDmg(ref HitData.DamageTypes d, int i, float v)
        {
            switch (i)
            {
                case 0: d.m_blunt = v; break;
                case 1: d.m_slash = v; break;
                case 2: d.m_pierce = v; break;
                case 3: d.m_chop = v; break;
                case 4: d.m_pickaxe = v; break;
                case 5: d.m_fire = v; break;
                case 6: d.m_frost = v; break;
                case 7: d.m_lightning = v; break;
                case 8: d.m_poison = v; break;
                default: d.m_spirit = v; break;
            }
        }

        // 耐性: 指定タイプに軽減系の補正を持つか
        public static bool HasResist(List<HitData.DamageModPair> mods, HitData.DamageType t)
        {
            // A null list means no modifiers, hence no resistance.
            if (mods == null) return false;
            // Counts Resistant, VeryResistant, SlightlyResistant, Immune and Ignore as reducing
            // for type t, and returns on the first pair that matches.
            foreach (var p in mods)
                if (p.m_type == t &&
                    (p.m_modifier == HitData.DamageModifier.Resistant || p.m_modifier == HitData.DamageModifier.VeryResistant ||
                     p.m_modifier == HitData.DamageModifier.SlightlyResistant || p.m_modifier == HitData.DamageModifier.Immune ||
                     p.m_modifier == HitData.DamageModifier.Ignore))
                    return true;
            return false;
        }
    }

    // 編集前の値
    internal class Original
    {
        /// <summary>
        /// Pre-edit stat values keyed by StatDef.Key.
        /// </summary>
        public Dictionary<string, float> Values = new Dictionary<string, float>();
        /// <summary>
        /// The damage-modifier list is kept apart from Values because it is a list of pairs, not a
        /// single float.
        /// </summary>
        public List<HitData.DamageModPair> Mods;
    }
}
