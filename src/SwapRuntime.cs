/*
 * Patches Attack methods with Harmony so that, for the length of each patched call, a weapon whose
 * current attack RuleFor reports as swapped has its shared data altered and then restored. Each
 * prefix calls Begin, which snapshots the fields into a State and changes them. The matching
 * finalizer calls End, which writes the snapshot back even when the original method throws. A null
 * State (no rule, or a caught error) makes End do nothing. The damage flag is set only for melee
 * and area attacks, the ammo flag only for Start and OnAttackTrigger, and effects are swapped in
 * every patched call when the rule asks for them. Two postfixes also filter the final hit damage
 * and start bow secondary attacks from player input.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SmithAndSaga;

// While a swapped secondary attack runs, the weapon's shared data temporarily carries only the
// rule's damage type, the source's effects and no ammo; everything is restored afterwards.
internal static class SwapRuntime
{
    /// <summary>
    /// Only the first StartAttack result is logged.
    /// </summary>
    static bool bowInputLogged;

    /// <summary>
    /// Reflection handles for private game members used below.
    /// </summary>
    static readonly FieldInfo fWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
    /// <summary>
    /// Prefab names already logged by Diagnose, so each one is logged once.
    /// </summary>
    static readonly HashSet<string> diagnosed = new HashSet<string>();
    static readonly FieldInfo fSecAttack = AccessTools.Field(typeof(Character), "m_secondaryAttack");
    static readonly FieldInfo fSecHold = AccessTools.Field(typeof(Character), "m_secondaryAttackHold");
    static readonly FieldInfo fAttackHold = AccessTools.Field(typeof(Character), "m_attackHold");
    static readonly MethodInfo mStartAttack = AccessTools.Method(typeof(Humanoid), "StartAttack");
    /// <summary>
    /// Prefab names already logged by the hit filter, so each one is logged once.
    /// </summary>
    static readonly HashSet<string> hitLogged = new HashSet<string>();

    /// <summary>
    /// A snapshot of the shared-data fields Begin may change. The Damage and Effects flags record
    /// which optional groups were replaced, so End restores only those.
    /// </summary>
    internal class State
    {
        public ItemDrop.ItemData.SharedData Shared;
        public HitData.DamageTypes Dmg;
        public HitData.DamageTypes DmgLv;
        public bool Effects;
        public EffectList Hit;
        public EffectList HitTerrain;
        public EffectList Trigger;
        public EffectList Start;
        public EffectList Trail;
        public string Ammo;
        public bool Damage;
        public GameObject SpawnTerrain;
    }

    /// <summary>
    /// Supports only blunt, slash and pierce. Any other type yields 0.
    /// </summary>
    static float Pick(HitData.DamageTypes d, HitData.DamageType t)
    {
        switch (t)
        {
            case HitData.DamageType.Blunt:
                return d.m_blunt;
            case HitData.DamageType.Slash:
                return d.m_slash;
            case HitData.DamageType.Pierce:
                return d.m_pierce;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Builds a fresh value with only the chosen type set. For example, blunt 20, pierce 5 and
    /// pickaxe 30 filtered to Blunt leaves just blunt 20. A type that Pick does not support yields
    /// all zeros.
    /// </summary>
    static HitData.DamageTypes Only(HitData.DamageTypes d, HitData.DamageType t)
    {
        HitData.DamageTypes result = new HitData.DamageTypes();
        float value = Pick(d, t);
        if (t == HitData.DamageType.Blunt)
        {
            result.m_blunt = value;
        }
        else if (t == HitData.DamageType.Slash)
        {
            result.m_slash = value;
        }
        else if (t == HitData.DamageType.Pierce)
        {
            result.m_pierce = value;
        }
        return result;
    }

    /// <summary>
    /// Damage strips the shared damage down to the rule's type and clears the on-hit terrain spawn.
    /// Ammo clears the ammo type for NoAmmo rules. Effects are replaced whenever the rule has
    /// SourceEffects and a source was resolved. Errors are logged and turned into a null State.
    /// </summary>
    internal static State Begin(Attack atk, ItemDrop.ItemData w, bool damage, bool ammo)
    {
        try
        {
            if (w == null || w.m_shared == null)
            {
                return null;
            }
            Combat.SwapRule rule = Combat.RuleFor(w, atk);
            if (rule == null)
            {
                return null;
            }
            Diagnose(w, rule);
            ItemDrop.ItemData.SharedData shared = w.m_shared;
            // The snapshot is taken before any change, so End writes back the values from before
            // the call.
            State st = new State
            {
                Shared = shared,
                Dmg = shared.m_damages,
                DmgLv = shared.m_damagesPerLevel,
                Ammo = shared.m_ammoType,
            };
            if (damage)
            {
                shared.m_damages = Only(st.Dmg, rule.DamageType);
                shared.m_damagesPerLevel = Only(st.DmgLv, rule.DamageType);
                st.Damage = true;
                st.SpawnTerrain = shared.m_spawnOnHitTerrain;
                shared.m_spawnOnHitTerrain = null;
            }
            if (rule.SourceEffects && rule.SourceShared != null)
            {
                ItemDrop.ItemData.SharedData src = rule.SourceShared;
                st.Effects = true;
                st.Hit = shared.m_hitEffect;
                st.HitTerrain = shared.m_hitTerrainEffect;
                st.Trigger = shared.m_triggerEffect;
                st.Start = shared.m_startEffect;
                st.Trail = shared.m_trailStartEffect;
                shared.m_hitEffect = src.m_hitEffect;
                shared.m_hitTerrainEffect = src.m_hitTerrainEffect;
                shared.m_triggerEffect = src.m_triggerEffect;
                shared.m_startEffect = src.m_startEffect;
                shared.m_trailStartEffect = src.m_trailStartEffect;
            }
            if (ammo && rule.NoAmmo)
            {
                // Cleared only for this call. End puts back the saved ammo type.
                shared.m_ammoType = string.Empty;
            }
            return st;
        }
        catch (Exception e)
        {
            SnS.Log.LogWarning("Secondary swap: " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Damage, per-level damage and ammo are always written back. Terrain spawn and effects are
    /// written back only if Begin replaced them. It must receive the State from the same patched
    /// call's Begin.
    /// </summary>
    internal static void End(State st)
    {
        if (st == null)
        {
            return;
        }
        ItemDrop.ItemData.SharedData shared = st.Shared;
        shared.m_damages = st.Dmg;
        shared.m_damagesPerLevel = st.DmgLv;
        shared.m_ammoType = st.Ammo;
        if (st.Damage)
        {
            shared.m_spawnOnHitTerrain = st.SpawnTerrain;
        }
        if (st.Effects)
        {
            shared.m_hitEffect = st.Hit;
            shared.m_hitTerrainEffect = st.HitTerrain;
            shared.m_triggerEffect = st.Trigger;
            shared.m_startEffect = st.Start;
            shared.m_trailStartEffect = st.Trail;
        }
    }

    /// <summary>
    /// Logs once per prefab the first time its swap takes effect at runtime.
    /// </summary>
    static void Diagnose(ItemDrop.ItemData w, Combat.SwapRule rule)
    {
        string name = Combat.PrefabName(w) ?? "(null)";
        if (diagnosed.Add(name))
        {
            SnS.Log.LogInfo("Secondary swap active: " + name + " -> " + rule.Name);
        }
    }

    /// <summary>
    /// Reads the attack's private weapon field. It is used where the patched method has no weapon
    /// parameter, while Start passes its weapon directly.
    /// </summary>
    static ItemDrop.ItemData WeaponOf(Attack a)
    {
        return fWeapon.GetValue(a) as ItemDrop.ItemData;
    }

    /// <summary>
    /// Runs after the player's own attack input handling. For the local player with bow swaps
    /// enabled, it starts the secondary attack itself when the weapon draws like a bow and has a
    /// secondary attack.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    static class BowSecondaryInput
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !SnS.SwapBows.Value)
            {
                return;
            }
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null || !weapon.m_shared.m_attack.m_bowDraw || !weapon.HaveSecondaryAttack())
            {
                return;
            }
            // A held primary attack takes priority, so nothing is started.
            if ((bool)fAttackHold.GetValue(__instance))
            {
                return;
            }
            // Acts only when secondary is pressed or held.
            if (!(bool)fSecAttack.GetValue(__instance) && !(bool)fSecHold.GetValue(__instance))
            {
                return;
            }
            // Skipped while an attack is running, so an ongoing attack is not restarted.
            if (__instance.InAttack())
            {
                return;
            }
            // Calls the private StartAttack with a null first argument and true as the second. The
            // returned bool is logged only once.
            bool started = (bool)mStartAttack.Invoke(__instance, new object[] { null, true });
            if (!bowInputLogged)
            {
                bowInputLogged = true;
                SnS.Log.LogInfo("Bow secondary input: StartAttack -> " + started);
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    static class AttackStart
    {
        /// <summary>
        /// Start has the ammo flag but not the damage flag, so a NoAmmo rule clears the ammo type
        /// while the attack starts.
        /// </summary>
        static void Prefix(Attack __instance, ItemDrop.ItemData weapon, out State __state)
        {
            __state = Begin(__instance, weapon, false, true);
        }

        /// <summary>
        /// Finalizers run whether or not the original throws. Returning the exception unchanged
        /// lets it propagate after the shared data is restored.
        /// </summary>
        static Exception Finalizer(State __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    static class AttackTrigger
    {
        static void Prefix(Attack __instance, out State __state)
        {
            // Uses the same flags as Start, with the weapon read from the attack.
            __state = Begin(__instance, WeaponOf(__instance), false, true);
        }

        static Exception Finalizer(State __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    static class Melee
    {
        static void Prefix(Attack __instance, out State __state)
        {
            // Melee hits get the damage flag, so the shared damage holds only the rule's type
            // while the hit resolves.
            __state = Begin(__instance, WeaponOf(__instance), true, false);
        }

        static Exception Finalizer(State __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "ModifyDamage")]
    static class HitFilter
    {
        /// <summary>
        /// Runs after the game has built the hit's damage. It reduces the hit to the rule's single
        /// type and sets tool tier 0. For example, with the sledge rule, blunt 40, pickaxe 25 and
        /// chop 10 become blunt 40 only.
        /// </summary>
        static void Postfix(Attack __instance, HitData hitData)
        {
            try
            {
                if (hitData == null)
                {
                    return;
                }
                ItemDrop.ItemData weapon = WeaponOf(__instance);
                Combat.SwapRule rule = Combat.RuleFor(weapon, __instance);
                if (rule == null)
                {
                    return;
                }
                // Captured before filtering, only to show in the log what was removed.
                float pickaxe = hitData.m_damage.m_pickaxe;
                float chop = hitData.m_damage.m_chop;
                hitData.m_damage = Only(hitData.m_damage, rule.DamageType);
                hitData.m_toolTier = 0;
                string name = Combat.PrefabName(weapon) ?? "?";
                if (hitLogged.Add(name))
                {
                    SnS.Log.LogInfo("Secondary hit filter: " + name + " -> " + rule.DamageType + " "
                        + Pick(hitData.m_damage, rule.DamageType).ToString("0.#")
                        + " (removed pickaxe " + pickaxe.ToString("0.#")
                        + ", chop " + chop.ToString("0.#") + ")");
                }
            }
            catch (Exception e)
            {
                SnS.Log.LogWarning("Secondary hit filter: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    static class Area
    {
        static void Prefix(Attack __instance, out State __state)
        {
            // Area attacks use the same damage-only flags as melee.
            __state = Begin(__instance, WeaponOf(__instance), true, false);
        }

        static Exception Finalizer(State __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "Update")]
    static class AttackUpdate
    {
        static void Prefix(Attack __instance, out State __state)
        {
            // Runs every update with neither flag, so only the effects are swapped in.
            __state = Begin(__instance, WeaponOf(__instance), false, false);
        }

        static Exception Finalizer(State __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "OnTrailStart")]
    static class TrailStart
    {
        static void Prefix(Attack __instance, out State __state)
        {
            // Effects only, so the trail start effect comes from the source while the trail
            // begins.
            __state = Begin(__instance, WeaponOf(__instance), false, false);
        }

        static Exception Finalizer(State __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }
}
