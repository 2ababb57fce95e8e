/*
 * Keeps per-item stat edits keyed by prefab name and pushes them onto the game's shared item data.
 * Load fills the override sections from the built-in table and from saved .cfg files. ApplyAll
 * runs against an ObjectDB: it caches each editable item's SharedData, snapshots its unedited
 * values into originals, and writes back override-or-original values through the Stats
 * definitions. Set, Reset and ResetAll change a section, reapply that item at once and mark it
 * dirty, and SaveDirty later writes each dirty item to its own file. ApplyItem needs both a cached
 * SharedData and a snapshot, so edits made before ApplyAll are kept but take effect only once it
 * has seen the item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SmithAndSaga
{
    internal static class StatStore
    {
        /// <summary>
        /// Saved sections live here, one file per prefab. LoadAll reads every .cfg file in it, and
        /// Save creates the folder on demand.
        /// </summary>
        public static readonly string Folder = Path.Combine(SnS.DataFolder, "items");

        /// <summary>
        /// Prefab name to stat key to value. Prefab names match case-insensitively, but each inner
        /// dictionary uses the default comparer, so a stat key must match exactly, e.g. "res.Fire"
        /// and not "res.fire". An entry whose inner dictionary is empty is still meaningful: it
        /// hides a baked section and makes ApplyItem restore originals.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, float>> overrides =
            new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The unedited game values per prefab, taken by Snapshot, which ApplyItem falls back to
        /// for any stat without an override and from which it rebuilds the damage-modifier list.
        /// </summary>
        private static readonly Dictionary<string, Original> originals =
            new Dictionary<string, Original>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// References to the live SharedData objects found in ObjectDB. Writing to them changes
        /// every item instance that shares that data, which is how edits reach the game.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> shared =
            new Dictionary<string, ItemDrop.ItemData.SharedData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefabs whose overrides changed since the last SaveDirty, including removals, so that a
        /// reset is written to disk too.
        /// </summary>
        private static readonly HashSet<string> dirty =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each section is a "[Prefab]" header line followed by "key = value" lines. Keys are
        /// "stat", "dmg.type", "dmgLv.type", "res.Type" or "staminaMod.kind", and Load reads
        /// each value as one float.
        /// </summary>
        private const string BakedText =
            "[ArmorBronzeChest]\narmor = 10\n" +
            "[ArmorBronzeLegs]\narmor = 10\n" +
            "[ArmorCarapaceChest]\narmor = 34\n" +
            "[ArmorCarapaceLegs]\narmor = 34\n" +
            "[ArmorDeepNorthHeavyChest]\narmor = 46\n" +
            "[ArmorDeepNorthHeavylegs]\narmor = 46\n" +
            "[ArmorDress1]\narmorLv = 2\n" +
            "[ArmorDress10]\narmorLv = 2\n" +
            "[ArmorDress2]\narmorLv = 2\n" +
            "[ArmorDress3]\narmorLv = 2\n" +
            "[ArmorDress4]\narmorLv = 2\n" +
            "[ArmorDress5]\narmorLv = 2\n" +
            "[ArmorDress6]\narmorLv = 2\n" +
            "[ArmorDress7]\narmorLv = 2\n" +
            "[ArmorDress8]\narmorLv = 2\n" +
            "[ArmorDress9]\narmorLv = 2\n" +
            "[ArmorFenringChest]\narmor = 12\n" +
            "[ArmorFenringLegs]\narmor = 12\n" +
            "[ArmorFlametalChest]\narmor = 40\n" +
            "[ArmorFlametalLegs]\narmor = 40\n" +
            "[ArmorHarvester1]\narmorLv = 2\n" +
            "[ArmorHarvester2]\narmorLv = 2\n" +
            "[ArmorIronChest]\narmor = 16\n" +
            "[ArmorIronLegs]\narmor = 16\n" +
            "[ArmorLoxChest]\narmor = 18\n" +
            "[ArmorLoxLegs]\narmor = 18\n" +
            "[ArmorPaddedCuirass]\narmor = 28\n" +
            "[ArmorPaddedGreaves]\narmor = 28\n" +
            "[ArmorRagsChest]\narmorLv = 1\n" +
            "[ArmorRagsLegs]\narmorLv = 1\n" +
            "[ArmorRootChest]\narmor = 10\nmovement = -0.02\nres.Fire = 1\n" +
            "[ArmorRootLegs]\narmor = 10\n" +
            "[ArmorTunic1]\narmorLv = 2\n" +
            "[ArmorTunic10]\narmorLv = 2\n" +
            "[ArmorTunic2]\narmorLv = 2\n" +
            "[ArmorTunic3]\narmorLv = 2\n" +
            "[ArmorTunic4]\narmorLv = 2\n" +
            "[ArmorTunic5]\narmorLv = 2\n" +
            "[ArmorTunic6]\narmorLv = 2\n" +
            "[ArmorTunic7]\narmorLv = 2\n" +
            "[ArmorTunic8]\narmorLv = 2\n" +
            "[ArmorTunic9]\narmorLv = 2\n" +
            "[ArmorWolfChest]\narmor = 22\n" +
            "[ArmorWolfLegs]\narmor = 22\n" +
            "[ArrowBloodGold]\nattackForce = 60\nweight = 0\n" +
            "[ArrowBronze]\nattackForce = 55\ndmg.pierce = 35\nweight = 0\n" +
            "[ArrowCarapace]\nattackForce = 40\ndmg.pierce = 75\nweight = 0\n" +
            "[ArrowCharred]\nattackForce = 40\ndmg.pierce = 85\nweight = 0\n" +
            "[ArrowFire]\ndmg.fire = 36\ndmg.pierce = 11\nweight = 0\n" +
            "[ArrowFlint]\nattackForce = 30\ndmg.pierce = 30\nweight = 0\n" +
            "[ArrowFrost]\nattackForce = 30\nweight = 0\n" +
            "[ArrowIron]\nattackForce = 55\ndmg.pierce = 45\nweight = 0\n" +
            "[ArrowNeedle]\nattackForce = 40\ndmg.pierce = 65\nweight = 0\n" +
            "[ArrowObsidian]\nattackForce = 45\nweight = 0\n" +
            "[ArrowPoison]\nattackForce = 30\nweight = 0\n" +
            "[ArrowSilver]\nattackForce = 50\ndmg.pierce = 26\ndmg.spirit = 56\nweight = 0\n" +
            "[ArrowWood]\ndmg.pierce = 22\nweight = 0\n" +
            "[AtgeirBlackmetal]\nattackStamina = 14\nblockPowerLv = 2\ndeflectionLv = 0\ndurability = 180\nparryBonus = 2.5\nsecondaryStamina = 28\n" +
            "[AtgeirBronze]\nattackStamina = 11\nblockPowerLv = 2\ndeflectionLv = 0\ndurability = 120\nparryBonus = 2.5\nsecondaryStamina = 22\n" +
            "[AtgeirHimminAfl]\nattackStamina = 15\nblockPowerLv = 2\ndeflectionLv = 0\nparryBonus = 2.5\nsecondaryStamina = 30\n" +
            "[AtgeirIron]\nattackStamina = 12\nblockPowerLv = 2\ndeflectionLv = 0\ndurability = 180\nparryBonus = 2.5\nsecondaryStamina = 24\n" +
            "[AxeBerzerkr]\nblockPowerLv = 1\nparryBonus = 2.5\n" +
            "[AxeBlackMetal]\nattackForce = 40\nattackStamina = 9\nblockPower = 42\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 51\ndmg.slash = 51\ndmgLv.blunt = 2.5\ndmgLv.slash = 2.5\ndurability = 180\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 9\n" +
            "[AxeBronze]\nattackForce = 40\nattackStamina = 6\nblockPower = 15\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 21\ndmg.slash = 21\ndmgLv.blunt = 2.5\ndmgLv.slash = 2.5\ndurability = 120\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 6\nweight = 1.5\n" +
            "[AxeEarly]\nblockPower = 6\nblockPowerLv = 2\ndeflectionLv = 0\ndurability = 180\n" +
            "[AxeFlint]\nattackForce = 40\nattackStamina = 5\nblockPower = 7\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 11\ndmg.slash = 11\ndmgLv.blunt = 2.5\ndmgLv.slash = 2.5\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 5\n" +
            "[AxeGold]\nattackForce = 40\nattackStamina = 11\nblockPower = 69\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 89\ndmg.slash = 89\ndmgLv.blunt = 5\ndmgLv.slash = 5\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 11\nweight = 2.5\n" +
            "[AxeGold_BloodLightning]\nattackForce = 40\nattackStamina = 12\nblockPower = 69\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 99\ndmg.slash = 99\ndmgLv.blunt = 3\ndmgLv.slash = 3\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 12\n" +
            "[AxeGold_FrostFire]\nattackForce = 40\nattackStamina = 12\nblockPower = 69\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 73\ndmg.slash = 73\ndmgLv.blunt = 3\ndmgLv.slash = 3\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 12\n" +
            "[AxeIron]\nattackForce = 40\nattackStamina = 7\nblockPower = 24\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 31\ndmg.slash = 31\ndmgLv.blunt = 2.5\ndmgLv.slash = 2.5\ndurability = 180\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 7\nweight = 1.5\n" +
            "[AxeJotunBane]\nattackForce = 40\nattackStamina = 10\nblockPower = 51\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmg.blunt = 41\ndmg.poison = 58\ndmg.slash = 41\ndmgLv.blunt = 2.5\ndmgLv.poison = 8\ndmgLv.slash = 2.5\nmovement = -0.03\nparryBonus = 2.5\nsecondaryStamina = 10\n" +
            "[Battleaxe]\nattackForce = 60\nattackStamina = 8\nblockPower = 30\nblockPowerLv = 2\ndeflection = 50\ndeflectionLv = 0\nmovement = -0.1\nparryBonus = 2.5\nsecondaryStamina = 4\nweight = 4\n" +
            "[BattleaxeBlackmetal]\nattackForce = 60\nattackStamina = 10\nblockPowerLv = 2\ndeflection = 50\ndeflectionLv = 0\nmovement = -0.1\nparryBonus = 2.5\nsecondaryStamina = 5\n" +
            "[BattleaxeCrystal]\nattackForce = 60\nattackStamina = 9\nblockPowerLv = 2\ndeflection = 30\ndeflectionLv = 0\ndmgLv.spirit = 0.5\nmovement = -0.1\nparryBonus = 2.5\nsecondaryStamina = 5\n" +
            "[BattleaxeGold]\nattackStamina = 13\nblockPowerLv = 2\ndeflection = 50\ndeflectionLv = 0\nmovement = -0.1\nsecondaryStamina = 7\n" +
            "[BattleaxeGold_BloodLightning]\nattackForce = 60\nattackStamina = 13\nblockPowerLv = 2\ndeflection = 50\ndeflectionLv = 0\nmovement = -0.1\nparryBonus = 2.5\nsecondaryStamina = 7\n" +
            "[BattleaxeGold_FrostFire]\nattackForce = 60\nattackStamina = 13\nblockPowerLv = 2\ndeflection = 50\ndeflectionLv = 0\nsecondaryStamina = 7\n" +
            "[BattleaxeSkullSplittur]\nattackForce = 60\nattackStamina = 11\nblockPowerLv = 2\ndeflection = 50\ndeflectionLv = 0\nmovement = -0.1\nparryBonus = 2.5\nsecondaryStamina = 6\n" +
            "[BattleaxeWood]\nattackForce = 55\nblockPower = 10\nblockPowerLv = 1\ndeflection = 50\ndeflectionLv = 0\ndmg.chop = 35\ndmg.slash = 30\ndmgLv.chop = 5\ndmgLv.slash = 6\nmovement = -0.1\nparryBonus = 2.5\nweight = 3\n" +
            "[BowAshlands]\ndrawStamina = 10\nsecondaryStamina = 20\n" +
            "[BowAshlandsBlood]\ndrawStamina = 10\nsecondaryStamina = 20\n" +
            "[BowAshlandsRoot]\ndrawStamina = 10\nsecondaryStamina = 20\n" +
            "[BowAshlandsStorm]\ndrawStamina = 10\nsecondaryStamina = 20\n" +
            "[BowDraugrFang]\ndrawStamina = 7\nsecondaryStamina = 14\n" +
            "[BowFineWood]\ndrawStamina = 5\nsecondaryStamina = 10\n" +
            "[BowGold]\nattackForce = 30\ndrawStamina = 11\nsecondaryStamina = 22\n" +
            "[BowGold_BloodLightning]\ndrawStamina = 11\nsecondaryStamina = 22\n" +
            "[BowGold_FrostFire]\ndrawStamina = 11\nsecondaryStamina = 22\n" +
            "[BowHuntsman]\ndrawStamina = 6\nsecondaryStamina = 12\n" +
            "[BowSpineSnap]\ndrawStamina = 9\nsecondaryStamina = 18\n" +
            "[CapeDeerHide]\nstaminaMod.home = -0.15\nstaminaMod.swim = -0.2\n" +
            "[CapeFeather]\narmor = 10\n" +
            "[CapeLinen]\narmor = 10\nres.Frost = 1\nstaminaMod.block = -0.1\nstaminaMod.dodge = -0.1\nstaminaMod.run = 0\nweight = 0.5\n" +
            "[CapeLox]\narmor = 10\nstaminaMod.attack = -0.05\nwetproof = 1\n" +
            "[CapeTrollHide]\narmor = 4\nstaminaMod.sneak = -0.5\n" +
            "[CapeWolf]\narmor = 7\nstaminaMod.jump = -0.1\nstaminaMod.run = -0.1\nweight = 1\n" +
            "[Club]\nblockPower = 6\nblockPowerLv = 2\ndeflectionLv = 0\ndmg.blunt = 15\nparryBonus = 2.5\nweight = 1.5\n" +
            "[CrossbowArbalest]\nbackstab = 6\n" +
            "[CrossbowGold]\nbackstab = 6\n" +
            "[CrossbowRipper]\nbackstab = 6\n" +
            "[CrossbowRipperBlood]\nbackstab = 6\n" +
            "[CrossbowRipperLightning]\nbackstab = 6\n" +
            "[CrossbowRipperNature]\nbackstab = 6\n" +
            "[FistBjornClaw]\nblockPowerLv = 2\ndeflectionLv = 0\n" +
            "[FistBjornUndeadClaw]\nattackStamina = 10\nblockPower = 20\ndeflectionLv = 0\ndmg.pierce = 20\ndmg.slash = 60\nsecondaryStamina = 20\n" +
            "[FistFenrirClaw]\nattackStamina = 9\nblockPower = 10\nsecondaryStamina = 18\n" +
            "[FistGold]\nattackStamina = 13\nblockPower = 36\nblockPowerLv = 2\ndeflectionLv = 0\n" +
            "[HelmetBronze]\narmor = 10\n" +
            "[HelmetCarapace]\narmor = 34\n" +
            "[HelmetCelebration]\nres.Frost = 1\n" +
            "[HelmetDNHeavy]\narmor = 46\n" +
            "[HelmetDrake]\narmor = 22\n" +
            "[HelmetDverger]\narmor = 10\narmorLv = 2\nuseDurability = 1\nwetproof = 1\n" +
            "[HelmetFenring]\narmor = 12\n" +
            "[HelmetFlametal]\narmor = 40\n" +
            "[HelmetIron]\narmor = 16\n" +
            "[HelmetLox]\narmor = 18\n" +
            "[HelmetMidsummerCrown]\narmorLv = 2\nres.Frost = 1\nuseDurability = 1\n" +
            "[HelmetPadded]\narmor = 28\n" +
            "[HelmetPointyHat]\narmor = 0\narmorLv = 2\nres.Frost = 1\nwetproof = 1\n" +
            "[HelmetRoot]\narmor = 10\n" +
            "[HelmetSweatBand]\narmorLv = 2\nstaminaMod.block = -0.1\nstaminaMod.dodge = -0.1\nstaminaMod.jump = -0.1\nstaminaMod.run = -0.1\nstaminaMod.sneak = -0.1\nstaminaMod.swim = -0.1\nwetproof = 1\n" +
            "[HelmetYule]\narmorLv = 2\nres.Frost = 1\n" +
            "[KnifeBlackMetal]\nattackStamina = 7\nblockPower = 22\nblockPowerLv = 1\ndeflectionLv = 0\nsecondaryStamina = 21\nweight = 1\n" +
            "[KnifeChitin]\nattackStamina = 5\nblockPower = 12\nblockPowerLv = 1\ndeflectionLv = 0\nsecondaryStamina = 15\nweight = 1\n" +
            "[KnifeCopper]\nattackStamina = 4\nblockPower = 7\nblockPowerLv = 1\ndeflectionLv = 0\nsecondaryStamina = 12\nweight = 1\n" +
            "[KnifeFlint]\nattackStamina = 3\nblockPower = 2\nblockPowerLv = 1\ndeflectionLv = 0\nsecondaryStamina = 9\nweight = 1\n" +
            "[KnifeGold]\nattackStamina = 10\nblockPower = 39\nblockPowerLv = 2\ndeflectionLv = 0\nsecondaryStamina = 30\nweight = 1\n" +
            "[KnifeSilver]\nattackStamina = 6\nblockPower = 17\nblockPowerLv = 1\ndeflectionLv = 0\ndmgLv.spirit = 0.5\nsecondaryStamina = 18\nweight = 1\n" +
            "[KnifeSkollAndHati]\nattackStamina = 12\nblockPowerLv = 2\ndeflectionLv = 0\nsecondaryStamina = 36\nweight = 2\n" +
            "[KnifeWood]\nweight = 0.5\n" +
            "[MaceBronze]\nattackForce = 55\nattackStamina = 6\nblockPower = 17\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nparryBonus = 2.5\nsecondaryStamina = 3\nweight = 3\n" +
            "[MaceEldner]\nattackForce = 55\nattackStamina = 11\nblockPower = 62\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nparryBonus = 2.5\nsecondaryStamina = 6\nweight = 4\n" +
            "[MaceEldnerBlood]\nattackForce = 55\nattackStamina = 11\nblockPower = 62\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nparryBonus = 2.5\nsecondaryStamina = 6\nweight = 4\n" +
            "[MaceEldnerLightning]\nattackForce = 55\nattackStamina = 11\nblockPower = 62\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.lightning = 5\nparryBonus = 2.5\nsecondaryStamina = 6\nweight = 4\n" +
            "[MaceEldnerNature]\nattackForce = 55\nattackStamina = 11\nblockPower = 62\nblockPowerLv = 2\ndeflection = 40\ndmgLv.poison = 5\nsecondaryStamina = 6\nweight = 4\n" +
            "[MaceGold]\nattackForce = 55\nattackStamina = 12\nblockPower = 71\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nparryBonus = 2.5\nsecondaryStamina = 6\nweight = 4.5\n" +
            "[MaceGold_BloodLightning]\nattackForce = 55\nattackStamina = 12\nblockPower = 71\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.blunt = 6\nparryBonus = 2.5\nsecondaryStamina = 6\nweight = 4.5\n" +
            "[MaceGold_FrostFire]\nattackForce = 55\nattackStamina = 12\nblockPower = 71\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.blunt = 6\nparryBonus = 2.5\nsecondaryStamina = 6\nweight = 4.5\n" +
            "[MaceIron]\nattackForce = 55\nattackStamina = 7\nblockPower = 26\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nparryBonus = 2.5\nsecondaryStamina = 4\nweight = 3\n" +
            "[MaceNeedle]\nattackForce = 55\nattackStamina = 9\nblockPower = 44\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.blunt = 6\ndmgLv.pierce = 2\ndmgLv.poison = 3\nparryBonus = 2.5\nsecondaryStamina = 5\nweight = 3.5\n" +
            "[MaceSilver]\nattackForce = 55\nattackStamina = 8\nblockPower = 35\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.blunt = 3\ndmgLv.frost = 3\ndmgLv.spirit = 1\nparryBonus = 2.5\nsecondaryStamina = 4\nweight = 3.5\n" +
            "[MaceWood]\nattackForce = 55\nattackStamina = 4\nblockPower = 8\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmg.blunt = 15\ndmgLv.blunt = 6\nparryBonus = 2.5\nsecondaryStamina = 2\n" +
            "[PickaxeAntler]\nattackForce = 70\nblockPower = 4\nblockPowerLv = 2\ndeflectionLv = 0\ndmg.blunt = 11\ndmg.pickaxe = 22\ndmg.pierce = 11\ndmgLv.blunt = 2\ndmgLv.pickaxe = 6\ndmgLv.pierce = 4\nparryBonus = 2.5\n" +
            "[PickaxeBlackMetal]\nattackForce = 70\nattackStamina = 10\nblockPower = 31\nblockPowerLv = 2\ndeflectionLv = 0\ndmg.blunt = 51\ndmg.pierce = 51\ndmgLv.blunt = 2\ndmgLv.pickaxe = 6\ndmgLv.pierce = 4\nparryBonus = 2.5\n" +
            "[PickaxeBronze]\nattackForce = 70\nblockPower = 13\nblockPowerLv = 2\ndeflectionLv = 0\ndmg.blunt = 21\ndmg.pierce = 21\ndmgLv.blunt = 2\ndmgLv.chop = 0\ndmgLv.pickaxe = 6\ndmgLv.pierce = 4\ndurability = 150\nparryBonus = 2.5\n" +
            "[PickaxeIron]\nattackForce = 70\nattackStamina = 9\nblockPower = 22\nblockPowerLv = 2\ndeflectionLv = 0\ndmg.blunt = 31\ndmg.pierce = 31\ndmgLv.blunt = 2\ndmgLv.pickaxe = 6\ndmgLv.pierce = 4\nparryBonus = 2.5\n" +
            "[ShieldBanded]\ndeflectionLv = 0\n" +
            "[ShieldBlackmetal]\ndeflectionLv = 0\n" +
            "[ShieldBlackmetalTower]\nblockPower = 117\nblockPowerLv = 9\n" +
            "[ShieldBoneTower]\nblockPower = 37\nblockPowerLv = 9\n" +
            "[ShieldBronzeBuckler]\nblockPower = 16\nblockPowerLv = 6\nmovement = 0\n" +
            "[ShieldCarapaceBuckler]\nmovement = 0\n" +
            "[ShieldFlametalTower]\nblockPower = 157\nblockPowerLv = 9\n" +
            "[ShieldIronBuckler]\nmovement = 0\n" +
            "[ShieldIronTower]\nblockPower = 57\nblockPowerLv = 9\n" +
            "[ShieldRoots]\nblockPower = 53\nblockPowerLv = 7\ndeflectionLv = 0\n" +
            "[ShieldSerpentscale]\nblockPower = 77\nblockPowerLv = 9\n" +
            "[ShieldWoodTower]\nblockPower = 17\nblockPowerLv = 9\n" +
            "[SledgeDemolisher]\nblockPowerLv = 1\ndeflectionLv = 0\nmovement = -0.1\nparryBonus = 2.5\n" +
            "[SledgeGold]\nblockPowerLv = 2\ndeflectionLv = 0\nmovement = -0.1\nparryBonus = 2.5\n" +
            "[SledgeIron]\nblockPowerLv = 2\ndeflectionLv = 0\nmovement = -0.1\nparryBonus = 2.5\n" +
            "[SledgeStagbreaker]\nblockPowerLv = 2\ndeflectionLv = 0\ndmgLv.pierce = 0.5\nparryBonus = 2.5\n" +
            "[Snowball]\nweight = 0.5\n" +
            "[SpearBronze]\nattackStamina = 5\nbackstab = 6\nblockPower = 14\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\nmovement = -0.03\nsecondaryStamina = 5\n" +
            "[SpearCarapace]\nattackStamina = 9\nbackstab = 6\nblockPower = 50\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\nmovement = -0.03\nsecondaryStamina = 9\n" +
            "[SpearChitin]\nblockPower = 23\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\ndmg.pierce = 1\ndmgLv.pierce = 6\ndurability = 150\nmovement = -0.03\n" +
            "[SpearElderbark]\nattackStamina = 6\nbackstab = 6\nblockPower = 23\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\nmovement = -0.03\nsecondaryStamina = 6\n" +
            "[SpearFlint]\nattackStamina = 4\nbackstab = 6\nblockPower = 6\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\ndmg.pierce = 15\nmovement = -0.03\nsecondaryStamina = 4\n" +
            "[SpearGold]\nattackStamina = 11\nbackstab = 6\nblockPower = 68\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\nmovement = -0.03\nsecondaryStamina = 11\n" +
            "[SpearGold_BloodLightning]\nattackStamina = 11\nbackstab = 6\nblockPower = 68\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\ndmgLv.pierce = 6\nmovement = -0.03\nsecondaryStamina = 11\n" +
            "[SpearGold_FrostFire]\nattackStamina = 11\nbackstab = 6\nblockPower = 68\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\ndmgLv.pierce = 6\nmovement = -0.03\nsecondaryStamina = 11\n" +
            "[SpearSplitner]\nattackStamina = 10\nbackstab = 6\nblockPower = 59\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\nmovement = -0.03\nsecondaryStamina = 10\n" +
            "[SpearSplitner_Blood]\nattackStamina = 10\nbackstab = 6\nblockPower = 59\nblockPowerLv = 2\ndeflection = 60\nmovement = -0.03\nsecondaryStamina = 10\n" +
            "[SpearSplitner_Lightning]\nattackStamina = 10\nbackstab = 6\nblockPower = 59\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\ndmgLv.lightning = 5\nmovement = -0.03\nsecondaryStamina = 10\n" +
            "[SpearSplitner_Nature]\nattackStamina = 10\nbackstab = 6\nblockPower = 59\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 2.5\ndmgLv.poison = 5\nmovement = -0.03\nsecondaryStamina = 10\n" +
            "[SpearWolfFang]\nattackStamina = 7\nbackstab = 6\nblockPower = 32\nblockPowerLv = 2\ndeflection = 60\ndeflectionLv = 0\nmovement = -0.03\nsecondaryStamina = 7\n" +
            "[SwordBlackmetal]\nattackStamina = 11\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nsecondaryStamina = 22\nweight = 3.5\n" +
            "[SwordBronze]\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nparryBonus = 2\nweight = 2\n" +
            "[SwordDyrnwyn]\nattackStamina = 14\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmg.fire = 20\ndmg.slash = 140\ndmgLv.fire = 6\ndmgLv.slash = 3\nmovement = 0\nparryBonus = 2.5\nweight = 2\n" +
            "[SwordGold]\nattackStamina = 14\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nweight = 4\n" +
            "[SwordGold_BloodLightning]\nattackStamina = 14\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.slash = 6\nweight = 4\n" +
            "[SwordGold_FrostFire]\nattackStamina = 14\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.slash = 6\nweight = 4\n" +
            "[SwordIron]\nattackStamina = 9\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nsecondaryStamina = 18\nweight = 2\n" +
            "[SwordMistwalker]\nattackStamina = 12\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.frost = 4\ndmgLv.slash = 3\ndmgLv.spirit = 4\nsecondaryStamina = 24\nweight = 2\n" +
            "[SwordNiedhogg]\nattackStamina = 13\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nsecondaryStamina = 26\nweight = 3.5\n" +
            "[SwordNiedhoggBlood]\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nweight = 3.5\n" +
            "[SwordNiedhoggLightning]\nattackStamina = 14\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.lightning = 5\nweight = 3.5\n" +
            "[SwordNiedhoggNature]\nattackStamina = 14\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmgLv.poison = 5\nweight = 3.5\n" +
            "[SwordSilver]\nattackStamina = 10\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\nsecondaryStamina = 20\nweight = 3\n" +
            "[SwordWood]\nblockPower = 3\nblockPowerLv = 2\ndeflection = 40\ndeflectionLv = 0\ndmg.slash = 15\ndmgLv.slash = 6\nsecondaryStamina = 8\nweight = 1.5\n" +
            "[THSwordGold]\nattackStamina = 16\nblockPowerLv = 2\ndeflectionLv = 0\nparryBonus = 2.5\nsecondaryStamina = 32\n" +
            "[THSwordKrom]\nattackForce = 50\nblockPowerLv = 1\ndeflectionLv = 0\nparryBonus = 2.5\n" +
            "[THSwordSlayer]\nattackForce = 50\nblockPowerLv = 1\ndeflectionLv = 0\nparryBonus = 2.5\n" +
            "[THSwordWood]\nattackForce = 50\nblockPowerLv = 1\ndeflectionLv = 0\ndmg.slash = 29\ndmgLv.slash = 4.5\nparryBonus = 2.5\n" +
            "[TrinketBronzeStamina]\narmor = 20\nwetproof = 1\n";

        /// <summary>
        /// Counts sections, including empty ones left by a bare header, so it can exceed the number
        /// of items that have any actual edit.
        /// </summary>
        public static int OverrideCount => overrides.Count;

        /// <summary>
        /// Reads the baked table, then every saved file in Folder, so a saved section replaces the
        /// baked one.
        /// </summary>
        public static void LoadAll()
        {
            // The baked table loads first, so any file section for the same prefab replaces it as
            // a whole rather than merging key by key.
            Load(BakedText);
            // Nothing is cleared beforehand, so sections from earlier loads stay unless a file
            // names the same prefab again.
            if (Directory.Exists(Folder))
                foreach (string file in Directory.GetFiles(Folder, "*.cfg")) Load(File.ReadAllText(file));
        }

        /// <summary>
        /// Parses the section format into overrides. Each header starts a fresh dictionary that
        /// replaces any existing section for that prefab, and the following "key = value" lines
        /// fill it. Example: "dmg.pierce = 35" has '=' at index 11, so the key is "dmg.pierce" and
        /// the value is 35f.
        /// </summary>
        private static void Load(string text)
        {
            // Stays null until the first header, so key lines before any header are ignored.
            Dictionary<string, float> current = null;
            foreach (string raw in text.Split('\n'))
            {
                // Trimming also strips a trailing '\r', so files with Windows line endings parse
                // the same as the baked text.
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // A header with nothing between the brackets, "[]", yields an empty prefab name
                // and is stored like any other.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new Dictionary<string, float>();
                    // Assigns rather than adds, so a repeated header, in the same text or a later
                    // file, discards the earlier section for that name.
                    overrides[line.Substring(1, line.Length - 2)] = current;
                    continue;
                }
                // Only the first '=' splits the line, so everything after it is treated as the
                // value text.
                int eq = line.IndexOf('=');
                float v;
                // Lines with no '=', with '=' first (empty key), or with a value that is not an
                // invariant-culture float are skipped silently. A repeated key within a section
                // keeps its last value.
                if (current != null && eq > 0 &&
                    float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v))
                    current[line.Substring(0, eq).Trim()] = v;
            }
        }

        /// <summary>
        /// Writes the item's overrides to Folder/&lt;prefab&gt;.cfg in the baked table's format. An
        /// item with no overrides gets its bare header, which empties the baked section on the next
        /// load, so a reset is kept as well.
        /// </summary>
        public static void Save(string prefab)
        {
            Dictionary<string, float> ov;
            // ov stays null when the item has no section, and that case falls through to writing
            // just the header.
            overrides.TryGetValue(prefab, out ov);
            Directory.CreateDirectory(Folder);
            // Values are written with the invariant culture so that Load, which parses with the
            // same culture, reads back the same float regardless of the system locale.
            File.WriteAllText(Path.Combine(Folder, prefab + ".cfg"), "[" + prefab + "]\n" + string.Concat(
                (ov ?? new Dictionary<string, float>()).Select(kv => kv.Key + " = " + kv.Value.ToString(CultureInfo.InvariantCulture) + "\n")));
        }

        /// <summary>
        /// Writes one file per changed prefab and then forgets the changes. If a Save throws, the
        /// exception escapes before Clear, so every name stays marked for the next attempt.
        /// </summary>
        public static void SaveDirty()
        {
            if (dirty.Count == 0) return;
            // Iterates a copy of the set rather than the set itself.
            foreach (string p in dirty.ToList()) Save(p);
            dirty.Clear();
        }

        /// <summary>
        /// Binds the store to a loaded ObjectDB. Every editable item is cached and snapshotted
        /// whether or not it has edits, so later Set calls on any of them can apply immediately.
        /// Existing overrides are applied only while EnableStats is on.
        /// </summary>
        public static void ApplyAll(ObjectDB db)
        {
            // Returns early for a missing database or item list; nothing is cached, and ApplyItem
            // stays a no-op for those items.
            if (db == null || db.m_items == null) return;
            int count = 0;
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null ||
                    drop.m_itemData.m_shared == null) continue;
                var s = drop.m_itemData.m_shared;
                // Items that Stats does not treat as editable are neither cached nor snapshotted,
                // so no override can ever be applied to them.
                if (!Stats.IsEditable(s)) continue;
                // The GameObject name is the key that matches the section headers and the .cfg
                // file names.
                string name = go.name;
                // Replaces any earlier reference, so after ObjectDB is rebuilt, edits go to the
                // new SharedData object.
                shared[name] = s;
                // A non-forced snapshot keeps the earlier original for overridden stats, because a
                // reused SharedData may already carry values this store wrote.
                Snapshot(name, s, false);
                // ContainsKey is true even for an empty section, so such items are counted and get
                // their originals written back.
                if (SnS.EnableStats.Value && overrides.ContainsKey(name))
                {
                    ApplyItem(name);
                    count++;
                }
            }
            // The log line appears only when at least one item had a section to apply.
            if (count > 0) SnS.Log.LogInfo("Applied edits to " + count + " items");
        }

        /// <summary>
        /// Records the unedited values of an item. On the first call, or when force is true, it
        /// takes every applicable stat and a copy of the damage-modifier list. On later non-forced
        /// calls it refreshes only stats without an override, since the current value of an
        /// overridden stat may be one ApplyItem wrote.
        /// </summary>
        private static void Snapshot(string name, ItemDrop.ItemData.SharedData s, bool force)
        {
            Original o;
            // TryGetValue runs first so that o holds the existing snapshot when this branch is
            // taken.
            if (originals.TryGetValue(name, out o) && !force)
            {
                Dictionary<string, float> ov;
                overrides.TryGetValue(name, out ov);
                foreach (var def in Stats.All)
                {
                    if (!def.Applies(s)) continue;
                    // Skipping overridden keys keeps their first recorded value as the original;
                    // refreshing them would record the edit as the base and break Reset.
                    if (ov != null && ov.ContainsKey(def.Key)) continue;
                    o.Values[def.Key] = def.Get(s);
                }
                // The refresh branch leaves Mods alone: s.m_damageModifiers may already be a list
                // built by ApplyItem with resist overrides in it.
                return;
            }
            o = new Original();
            foreach (var def in Stats.All)
                if (def.Applies(s)) o.Values[def.Key] = def.Get(s);
            // Copies the list so that later changes to the game's list do not alter the snapshot.
            // A null list is stored as empty, so ApplyItem can always copy Mods.
            o.Mods = s.m_damageModifiers != null
                ? new List<HitData.DamageModPair>(s.m_damageModifiers)
                : new List<HitData.DamageModPair>();
            originals[name] = o;
        }

        /// <summary>
        /// Rebuilds one item from scratch: each applicable stat gets its override if present,
        /// otherwise its original. Removing an override and calling this therefore restores the
        /// game value. It does not check EnableStats.
        /// </summary>
        public static void ApplyItem(string name)
        {
            ItemDrop.ItemData.SharedData s;
            Original o;
            // Does nothing for a name ApplyAll has not seen, since both the cached SharedData and
            // the snapshot are needed.
            if (!shared.TryGetValue(name, out s) || !originals.TryGetValue(name, out o)) return;
            Dictionary<string, float> ov;
            overrides.TryGetValue(name, out ov);
            foreach (var def in Stats.All)
            {
                if (!def.Applies(s)) continue;
                float v;
                // A stat that applies now but has neither an override nor a recorded original is
                // left untouched.
                if (ov != null && ov.TryGetValue(def.Key, out v)) def.Set(s, v);
                else if (o.Values.TryGetValue(def.Key, out v)) def.Set(s, v);
            }
            // Starting from a copy of the original modifiers means resist edits never build on
            // earlier edits and never change the stored snapshot.
            var mods = new List<HitData.DamageModPair>(o.Mods);
            if (ov != null)
            {
                foreach (HitData.DamageType t in Stats.ResistTypes)
                {
                    float rv;
                    // The key is "res." plus the enum name, e.g. "res.Fire" for the Fire type, and
                    // it must match that case exactly.
                    if (!ov.TryGetValue("res." + t, out rv)) continue;
                    // Any override for a type first drops every original modifier of that type, so
                    // a value of 0 clears an existing resistance or weakness for it.
                    mods.RemoveAll(m => m.m_type == t);
                    // Values above 0.5 count as on. Example: res.Frost = 1 adds Resistant for
                    // Frost; res.Frost = 0 leaves Frost with no modifier at all.
                    if (rv > 0.5f)
                        mods.Add(new HitData.DamageModPair
                        {
                            m_type = t,
                            m_modifier = HitData.DamageModifier.Resistant
                        });
                }
            }
            // A new list is assigned on each call, so the stored originals are never shared with
            // the game object.
            s.m_damageModifiers = mods;
        }

        /// <summary>
        /// Reapplies every cached item, for example after settings change, using the same path as a
        /// single edit.
        /// </summary>
        public static void ApplyAllCached()
        {
            // While stats are disabled this returns without touching anything, so whatever values
            // the items currently hold remain.
            if (!SnS.EnableStats.Value) return;
            // Iterates a copy of the keys.
            foreach (string name in shared.Keys.ToList())
                ApplyItem(name);
        }

        /// <summary>
        /// Gives an item a durability stat when it has none and refills the local player's matching
        /// items. Example: with m_maxDurability at 0 it stores a durability override of 100, and
        /// each carried item then gets GetMaxDurability() as its current durability.
        /// </summary>
        public static void FillDurability(string name)
        {
            ItemDrop.ItemData.SharedData s;
            if (!shared.TryGetValue(name, out s)) return;
            // Set marks the item dirty and reapplies it, so the new maximum is already on the
            // shared data before the refill loop reads it.
            if (s.m_maxDurability <= 0f) Set(name, "durability", 100f);
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Items are matched by reference to the same SharedData object, so only instances of
            // this prefab from the current ObjectDB are refilled, and only in the local player's
            // inventory.
            foreach (var it in p.GetInventory().GetAllItems())
                if (it != null && it.m_shared == s)
                    it.m_durability = it.GetMaxDurability();
        }

        /// <summary>
        /// Returns null for any name ApplyAll has not cached.
        /// </summary>
        public static ItemDrop.ItemData.SharedData GetShared(string name)
        {
            ItemDrop.ItemData.SharedData s;
            return shared.TryGetValue(name, out s) ? s : null;
        }

        /// <summary>
        /// Reads the snapshotted game value, not the current one. On a miss it returns false with v
        /// set to 0.
        /// </summary>
        public static bool TryGetOriginal(string name, string key, out float v)
        {
            v = 0f;
            Original o;
            return originals.TryGetValue(name, out o) && o.Values.TryGetValue(key, out v);
        }

        /// <summary>
        /// Checks the snapshotted modifier list, so a resist override does not change the answer.
        /// </summary>
        public static bool OriginalResist(string name, HitData.DamageType t)
        {
            Original o;
            return originals.TryGetValue(name, out o) && Stats.HasResist(o.Mods, t);
        }

        /// <summary>
        /// True only when the exact key is present in the item's section.
        /// </summary>
        public static bool IsOverridden(string name, string key)
        {
            Dictionary<string, float> ov;
            return overrides.TryGetValue(name, out ov) && ov.ContainsKey(key);
        }

        /// <summary>
        /// Unlike ApplyAll's ContainsKey check, an empty section counts as no override here.
        /// </summary>
        public static bool HasAnyOverride(string name)
        {
            Dictionary<string, float> ov;
            return overrides.TryGetValue(name, out ov) && ov.Count > 0;
        }

        /// <summary>
        /// Returns the stored override only; the original value is not consulted when the key is
        /// missing.
        /// </summary>
        public static float GetOverride(string name, string key, float fallback)
        {
            Dictionary<string, float> ov;
            float v;
            return overrides.TryGetValue(name, out ov) && ov.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>
        /// Records one edit, creating the item's section on first use.
        /// </summary>
        public static void Set(string name, string key, float value)
        {
            Dictionary<string, float> ov;
            if (!overrides.TryGetValue(name, out ov))
            {
                ov = new Dictionary<string, float>();
                overrides[name] = ov;
            }
            ov[key] = value;
            // Marking dirty before applying means the edit is saved even when ApplyItem returns
            // early because the item is not cached yet.
            dirty.Add(name);
            ApplyItem(name);
        }

        /// <summary>
        /// Removes one key. When the key was not present, nothing is marked dirty or reapplied.
        /// </summary>
        public static void Reset(string name, string key)
        {
            Dictionary<string, float> ov;
            if (overrides.TryGetValue(name, out ov) && ov.Remove(key))
            {
                // Dropping the emptied section lets HasAnyOverride and OverrideCount treat the
                // item as unedited; Save then writes a bare header, which still hides the baked
                // section on the next load.
                if (ov.Count == 0) overrides.Remove(name);
                dirty.Add(name);
                ApplyItem(name);
            }
        }

        /// <summary>
        /// Clears every edit of an item, including resist overrides, so ApplyItem restores all
        /// original stats and modifiers.
        /// </summary>
        public static void ResetAll(string name)
        {
            // Only an existing section triggers the save and reapply; an unknown name is ignored.
            if (overrides.Remove(name))
            {
                dirty.Add(name);
                ApplyItem(name);
            }
        }

        /// <summary>
        /// Answers from the "wetproof" override alone, keyed by the item's drop prefab name. It
        /// ignores EnableStats and the original value, and returns false for a null item or prefab.
        /// </summary>
        public static bool IsWetproof(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            // Uses the same above-0.5 threshold as resist overrides, so the baked "wetproof = 1"
            // counts as on.
            return GetOverride(item.m_dropPrefab.name, "wetproof", 0f) > 0.5f;
        }
    }
}
