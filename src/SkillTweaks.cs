using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;

namespace SmithAndSaga
{
    // - XP multiplier: Skills.RaiseSkill, for the local player only.
    // - No-death-loss: Skills.OnDeath skipped in full.
    internal static class SkillTweaks
    {
        // Skill levels taken off are banked in a pool kept in the player's
        // custom data
        const string PoolKey = "SmithAndSaga.SkillXpPool";

        // Req(0) = 1, Req(99) = 500.5
        public static float Req(int level)
        {
            // Req(n) is the progress needed to go from level n to n + 1. For example, Req(9) is
            // about 16.31.
            return Mathf.Pow(level + 1, 1.5f) * 0.5f + 0.5f;
        }

        public static float GetPool(Player p)
        {
            string raw;
            float v;

            // The invariant culture keeps the decimal separator fixed across locales. A missing,
            // unreadable or negative value reads as 0.
            return p != null && p.m_customData != null && p.m_customData.TryGetValue(PoolKey, out raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? Mathf.Max(0, v)
                : 0;
        }

        public static void SetPool(Player p, float v)
        {
            if (p == null || p.m_customData == null)
            {
                return;
            }

            // "R" round-trips the float, so the stored pool parses back unchanged.
            p.m_customData[PoolKey] = Mathf.Max(0, v).ToString("R", CultureInfo.InvariantCulture);
        }

        // One whole level off the bar plus the progress toward the next,
        // both into the pool
        public static bool LowerOne(Player p, Skills.Skill sk)
        {
            if (p == null || sk == null)
            {
                return false;
            }

            int level = Mathf.FloorToInt(sk.m_level);
            if (level <= 0 && sk.m_accumulator <= 0)
            {
                return false;
            }

            float gain = sk.m_accumulator;
            if (level > 0)
            {
                // At level 10 with 5 progress, this banks 5 + Req(9), about 21.31, and drops the
                // skill to level 9.
                gain += Req(level - 1);
                sk.m_level = level - 1;
            }
            sk.m_accumulator = 0;
            SetPool(p, GetPool(p) + gain);

            return true;
        }

        // Progress left until the bar's next level
        public static float NeedForNext(Skills.Skill sk)
        {
            int level = Mathf.FloorToInt(sk.m_level);

            return Mathf.Max(0, Req(level) - sk.m_accumulator);
        }

        // Spends the pool on one level, if it holds enough
        public static bool RaiseOne(Player p, Skills.Skill sk)
        {
            if (p == null || sk == null || sk.m_level >= 100f)
            {
                return false;
            }

            float need = NeedForNext(sk);
            float pool = GetPool(p);
            // The small tolerance keeps float rounding from leaving a level just out of reach.
            if (pool + 0.0001f < need)
            {
                return false;
            }

            SetPool(p, pool - need);
            sk.m_level = Mathf.Min(100f, Mathf.Floor(sk.m_level) + 1f);
            // Partial progress was already counted in need, so it is cleared rather than kept.
            // Raising from level 9 with a pool of 21.31 costs 16.31 and leaves 5 in the pool.
            sk.m_accumulator = 0;

            return true;
        }

        // Only the local player's skill gains are multiplied
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class XpGain
        {
            private static void Prefix(ref float factor, Player ___m_player)
            {
                if (___m_player != null && ___m_player == Player.m_localPlayer)
                {
                    // Max keeps the multiplier at zero or above.
                    factor *= Mathf.Max(0, SnS.XpMultiplier.Value);
                }
            }
        }

        [HarmonyPatch(typeof(Skills), "OnDeath")]
        private static class NoDeathLoss
        {
            private static bool Prefix()
            {
                // A Harmony prefix that returns false skips the original method, so OnDeath does
                // not run while the option is on.
                return !SnS.NoDeathSkillLoss.Value;
            }
        }
    }
}
