/*
 * Builds one SE_Stats status effect that sets the home-item stamina use modifier from config,
 * registers it in ObjectDB, and records which HelmetHat, ArmorDress and ArmorTunic 1–10 items have
 * a negative home-item stamina modifier. Two Harmony postfixes read that shared state: one adds a
 * set-effect line to the tooltips of recorded items, the other adds or removes the effect on the
 * player whenever equipment status effects are refreshed, requiring recorded items in both the
 * helmet and chest slots. Until Apply has built the effect, both postfixes return early.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SmithAndSaga
{
    // 開拓者のセット効果
    // 条件：ヒルディルの服の帽子＋上着（HelmetHat1-10 / ArmorDress1-10 / ArmorTunic1-10 のうち、ホームアイテムのスタミナ補正を持つもの）
    // 効果：ホームアイテムのスタミナ消費補正
    internal static class HomeBonus
    {
        /// <summary>
        /// Becomes the Unity object name of the effect, from which effectHash is taken for lookups
        /// in SEMan.
        /// </summary>
        private const string EffectName = "SE_SmithAndSaga_Home";

        public const string NameJa = "開拓者";
        public const string NameEn = "Homesteader";

        /// <summary>
        /// Built once and reused for every later ObjectDB, so values read from config when it is
        /// created stay fixed afterwards.
        /// </summary>
        private static SE_Stats effect;
        private static int effectHash;
        /// <summary>
        /// Holds m_shared.m_name values rather than prefab names, so Member compares by the shared
        /// item name.
        /// </summary>
        private static HashSet<string> members;

        /// <summary>
        /// Yields 30 names, interleaved per number: HelmetHat1, ArmorDress1, ArmorTunic1,
        /// HelmetHat2, and so on.
        /// </summary>
        private static IEnumerable<string> Candidates()
        {
            for (int i = 1; i <= 10; i++)
            {
                yield return "HelmetHat" + i;
                yield return "ArmorDress" + i;
                yield return "ArmorTunic" + i;
            }
        }

        public static void Apply(ObjectDB db)
        {
            // With the set disabled the effect is never created, which keeps both postfixes
            // inactive.
            if (!SnS.HomeSet.Value || db == null) return;

            if (effect == null)
            {
                SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = EffectName;

                bool ja = false;
                // If the language lookup throws, ja stays false and the English texts are used.
                try
                {
                    ja = Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Japanese";
                }
                catch { }
                se.m_name = ja ? NameJa : NameEn;
                se.m_tooltip = ja ? "ヒルディルの服の帽子と上着をそろえた証。" : "A hat and a garment from Hildir's clothes.";
                // Uses the Hoe prefab's first icon, or null if that prefab or its icons are
                // missing.
                se.m_icon = Icon(db, "Hoe");

                se.m_homeItemStaminaUseModifier = SnS.HomeStamina.Value;

                effect = se;
                effectHash = se.NameHash();
            }
            // The Contains check keeps a repeated Apply on the same ObjectDB from registering the
            // effect twice.
            if (db.m_StatusEffects != null && !db.m_StatusEffects.Contains(effect))
            {
                db.m_StatusEffects.Add(effect);
            }

            // ホームアイテムのスタミナ補正を持つ装備を、このセットの対象として記録する
            if (members == null)
            {
                // The scan runs only once; a modifier of zero or above excludes the item.
                members = new HashSet<string>();
                var found = new List<string>();

                foreach (var name in Candidates())
                {
                    var prefab = db.GetItemPrefab(name);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;

                    var shared = drop.m_itemData.m_shared;
                    if (shared.m_homeItemsStaminaModifier >= 0f) continue;

                    members.Add(shared.m_name);
                    // A modifier of -0.15 is logged as "ArmorDress2 -15%".
                    found.Add(name + " " + (shared.m_homeItemsStaminaModifier * 100f).ToString("0") + "%");
                }

                SnS.Log.LogInfo("Home set pieces: " + (found.Count > 0 ? string.Join(", ", found.ToArray()) : "(none)"));
            }
        }

        private static Sprite Icon(ObjectDB db, string prefab)
        {
            var go = db.GetItemPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private static bool Member(ItemDrop.ItemData item)
        {
            // False for a null item or shared data, and for every item before Apply has built the
            // member set.
            return item != null && item.m_shared != null
                && members != null && members.Contains(item.m_shared.m_name);
        }

        // 装備ツールチップに「開拓者」の行を足す
        [HarmonyPatch]
        private static class ItemTooltip
        {
            private static MethodBase TargetMethod()
            {
                // Returns the first public static GetTooltip whose first parameter is an ItemData.
                foreach (var m in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name == "GetTooltip" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                    {
                        return m;
                    }
                }
                return null;
            }

            /// <summary>
            /// Appends the set line with the piece count fixed at 2; if an exception occurs before
            /// the append, the tooltip is left unchanged and a warning is logged.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    if (effect == null || !SnS.HomeSet.Value) return;
                    if (!Member(item)) return;

                    __result += string.Format(
                        "\n\n$item_seteffect (<color=orange>{0}</color> $item_parts):<color=orange>{1}</color>\n{2}",
                        2,
                        effect.m_name, effect.GetTooltipString());
                }
                catch (Exception e)
                {
                    SnS.Log.LogWarning("Home tooltip: " + e.Message);
                }
            }
        }

        // 帽子・上着のどちらかが外れたらすぐはずす
        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        private static class EquipmentChanged
        {
            /// <summary>
            /// Harmony fills the last two arguments from the private m_helmetItem and m_chestItem
            /// fields; only players are handled.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData ___m_helmetItem, ItemDrop.ItemData ___m_chestItem)
            {
                try
                {
                    if (effect == null || !(__instance is Player)) return;

                    // Turning the set off in config makes active false, so an effect already
                    // present is removed on the next refresh.
                    bool active = SnS.HomeSet.Value && Member(___m_helmetItem) && Member(___m_chestItem);
                    SEMan sem = __instance.GetSEMan();
                    bool has = sem.HaveStatusEffect(effectHash);

                    if (active && !has)
                    {
                        sem.AddStatusEffect(effect, false, 0, 0f, -1);
                    }
                    else if (!active && has)
                    {
                        sem.RemoveStatusEffect(effectHash, true);
                    }
                }
                catch (Exception e)
                {
                    SnS.Log.LogWarning("Home set: " + e.Message);
                }
            }
        }
    }
}
