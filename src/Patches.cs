using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SmithAndSaga
{
    // Every gameplay patch is gated to the LOCAL player via `__instance == Player.m_localPlayer`
    // (or the equivalent injected character field).
    internal static class Patches
    {
        /// <summary>
        /// Attack state seen on the previous fixed update of the local player, used to detect the
        /// first attack frame.
        /// </summary>
        static bool wasAttacking;

        static bool PlayerIsWetproof(Character c)
        {
            var p = c as Player;
            // Non-player characters and other players are never treated as wetproof.
            if (p == null || p != Player.m_localPlayer) return false;
            if (SetBonus.Wetproof(p)) return true;
            var inv = p.GetInventory();
            if (inv == null) return false;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // Only equipped items count; carried wetproof items do not block the debuff.
                if (it != null && it.m_equipped && StatStore.IsWetproof(it)) return true;
            }
            return false;
        }

        /// <summary>The local player's current attack animation multiplier — 1 when the mod's animation-speed
        /// scaling is off; otherwise taken from the weapon's speed entry at the current skill progress.</summary>
        internal static float CurrentMult(Character c)
        {
            if (!SnS.EnableAnimSpeed.Value) return 1f;
            var h = c as Humanoid;
            if (h == null) return 1f;
            var w = h.GetCurrentWeapon();
            // With no weapon the Unarmed skill is used and the attack counts as one-handed.
            Skills.SkillType st = w != null && w.m_shared != null ? w.m_shared.m_skillType : Skills.SkillType.Unarmed;
            bool secondary = (bool)fSecondary.GetValue(h);  // secondary attack uses its own entry
            var entry = Combat.SpeedEntry(st, w != null && Combat.IsTwoHanded(w.m_shared), secondary);
            // Without a speed entry for this skill and grip the speed stays unchanged at 1.
            return entry == null ? 1f : Combat.SpeedAt(entry.Value, Combat.SkillProgress(c, st));
        }

        static readonly FieldInfo fSecondary =
            AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

        // The wet status effect is blocked for the LOCAL player when a set bonus or an equipped item is wetproof.
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        static class AddSEByHash
        {
            static bool Prefix(int nameHash, Character ___m_character, ref StatusEffect __result)
            {
                // Returning false skips the original method, so callers receive a null effect and
                // no wet debuff is added.
                if (nameHash == SEMan.s_statusEffectWet && PlayerIsWetproof(___m_character))
                { __result = null; return false; }
                return true;
            }
        }

        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        static class AddSEByObject
        {
            static bool Prefix(StatusEffect statusEffect, Character ___m_character, ref StatusEffect __result)
            {
                // A null effect is passed on to the original method unchanged.
                if (statusEffect != null && statusEffect.NameHash() == SEMan.s_statusEffectWet && PlayerIsWetproof(___m_character))
                { __result = null; return false; }
                return true;
            }
        }

        // Attack animation speed: the animator is scaled by the multiplier on the first attack frame,
        // and the animation's speed events are scaled by the same multiplier while attacking.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        static class AnimFixedUpdate
        {
            static void Postfix(Character ___m_character, Animator ___m_animator)
            {
                if (___m_character == null || ___m_animator == null) return;
                if (___m_character != Player.m_localPlayer) return;   // local player only (see header)
                bool attacking = ___m_character.InAttack();
                // Scaling only on the transition into an attack matters because the animator speed
                // is multiplied, not assigned, so repeating it every frame would compound.
                if (attacking && !wasAttacking)                       // apply once, on the first attack frame
                {
                    float mult = CurrentMult(___m_character);
                    if (!Mathf.Approximately(mult, 1f)) ___m_animator.speed *= mult;
                }
                // Updated every local-player frame, so the next attack is again detected as a new
                // transition.
                wasAttacking = attacking;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        static class AnimSpeedEvent
        {
            static void Prefix(ref float speedScale, Character ___m_character)
            {
                // Speed events outside an attack keep their own scale.
                if (___m_character == null || ___m_character != Player.m_localPlayer || !___m_character.InAttack()) return;
                speedScale *= CurrentMult(___m_character);
            }
        }

        // Skills page: selecting a skill updates the mod's panel.
        [HarmonyPatch(typeof(SkillsDialog), "SkillClicked")]
        static class SkillsClicked
        {
            static void Postfix(int ___m_selectionIndex) { Ui.OnSkillClicked(___m_selectionIndex); }
        }

        // Equipment editor tab, created from the crafting panel update.
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        static class CraftingPanel
        {
            static void Postfix(InventoryGui __instance) { Ui.EnsureTab(__instance); }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        static class GuiHide
        {
            /// <summary>
            /// Hiding the inventory closes both panels, while switching tabs closes only the
            /// editor.
            /// </summary>
            static void Postfix() { Ui.CloseEditor(); Ui.CloseSpeed(); }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
        static class TabCraft
        {
            static void Postfix() { Ui.CloseEditor(); }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
        static class TabUpgrade
        {
            static void Postfix() { Ui.CloseEditor(); }
        }

        [HarmonyPatch(typeof(SkillsDialog), "Setup")]
        static class SkillsSetup
        {
            static void Postfix(SkillsDialog __instance, Player player, System.Collections.Generic.List<GameObject> ___m_elements)
            { Ui.OnSkillsSetup(__instance, player, ___m_elements); }
        }
    }
}
