/*
 * Binds all settings, loads stored edits, installs Harmony patches and reapplies every item change
 * whenever the game builds its object database. Most settings are bound on a separate config file
 * under the cache path, which is never saved; their values are then overwritten from
 * Baked.Settings. A few entries (cheated flag, UI font size, sort mode) live in the plugin's
 * normal Config. Postfixes on ObjectDB Awake and CopyOtherDB call ApplyDatabase, which runs each
 * edit stage in a fixed order, each inside its own error guard. Update saves dirty item and motion
 * edits about once a second, and OnDestroy saves them on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SmithAndSaga
{
    /// <summary>
    /// BepInEx will not load this plugin alongside any plugin with one of the listed GUIDs, and
    /// loads it only inside the named process.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInIncompatibility("runewarden.MoreUpgrades")]
    [BepInIncompatibility("hearthwright.EquipmentEditor")]
    [BepInIncompatibility("hearthwright.ExtraRecipes")]
    [BepInIncompatibility("hearthwright.FixedKnockbackBlock")]
    [BepInIncompatibility("hearthwright.SmithAndSaga.Dev")]
    [BepInProcess("valheim.exe")]
    public class SnS : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id and as part of the fixed config file name.
        /// </summary>
        public const string ModGuid = "hearthwright.SmithAndSaga";
        public const string ModName = "Smith & Saga";
        public const string ModVersion = "0.3.0";

        /// <summary>
        /// Set in Awake so that static helpers can reach the plugin and its logger.
        /// </summary>
        internal static SnS Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Holds motion.cfg and the per-item edit files.
        /// </summary>
        internal static readonly string DataFolder = Path.Combine(Paths.ConfigPath, "SmithAndSaga");

        internal static ConfigEntry<int> MaxItemLevel, ForgeLevelLock, WorkbenchLevelLock, OtherTableLevelLock, FixedUpgradeCost, UpgradeStationLevel;
        internal static ConfigEntry<float> ResPerLevelReduce, StatsIncrease;
        internal static ConfigEntry<bool> RemoveCheatedFlag;
        internal static ConfigEntry<bool> UnlockWood, UnlockUpgrades;
        internal static ConfigEntry<string> WoodItems, UpgradeItems, SeasonalItems;
        internal static ConfigEntry<int> WoodMaxQuality;
        internal static ConfigEntry<bool> TraderHelmets;
        internal static ConfigEntry<bool> EnableStats, EnableAnimSpeed;
        internal static ConfigEntry<int> UiFontSize;
        internal static ConfigEntry<float> XpMultiplier;
        internal static ConfigEntry<bool> NoDeathSkillLoss;
        internal static ConfigEntry<float> SkillSpeedCap;
        internal static ConfigEntry<bool> SwapPickaxes, SwapSledges, SwapBows;
        internal static ConfigEntry<string> PickaxeSecondarySource, SledgeSecondarySource, BowSecondarySource;
        internal static ConfigEntry<bool> WarriorSet, NimbleSet;
        internal static ConfigEntry<float> WarriorReduction, WarriorKnockback, WarriorBlockBonus, NimbleRunBonus, NimbleDodgeBonus;
        internal static ConfigEntry<bool> HomeSet, SeriesSets, FlametalHelmetHeat;
        internal static ConfigEntry<float> HomeStamina;
        internal static ConfigEntry<int> CraftSortMode;

        /// <summary>
        /// Each skill here gets primary and secondary animation speed entries. The keys of
        /// AnimSpeed also decide which items Motion treats as weapons.
        /// </summary>
        internal static readonly Skills.SkillType[] WeaponSkills = {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
            Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.Crossbows,
            Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, Skills.SkillType.Unarmed, Skills.SkillType.Pickaxes
        };
        internal static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> AnimSpeed = new Dictionary<Skills.SkillType, ConfigEntry<float>>();
        internal static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> AnimSpeedSecondary = new Dictionary<Skills.SkillType, ConfigEntry<float>>();
        /// <summary>
        /// Two-handed weapons of these skills get their own speed entries and their own motion
        /// group, with a "2H" suffix.
        /// </summary>
        internal static readonly Skills.SkillType[] SplitTwoHanded = { Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs };
        internal static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> AnimSpeed2H = new Dictionary<Skills.SkillType, ConfigEntry<float>>();
        internal static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> AnimSpeedSecondary2H = new Dictionary<Skills.SkillType, ConfigEntry<float>>();

        /// <summary>
        /// Unscaled seconds since the last save.
        /// </summary>
        private float saveTimer;
        private readonly Harmony harmony = new Harmony(ModGuid);

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Entries bound on f keep their code defaults until ApplyBaked overwrites them.
            // Entries bound on Config instead are read from and saved to the plugin's own config
            // file.
            ConfigFile f = FixedConfig();
            bool trial = false;

            MaxItemLevel = f.Bind("Upgrades", "Max item level", 100, "Max upgrade level for items that are upgradeable.");
            ForgeLevelLock = f.Bind("Upgrades", "Forge level lock", 7, "Max forge level a recipe can require. 0 = auto.");
            WorkbenchLevelLock = f.Bind("Upgrades", "Workbench level lock", 5, "Max workbench level a recipe can require. 0 = auto.");
            OtherTableLevelLock = f.Bind("Upgrades", "Other table level lock", 0, "Max level other stations can require. 0 = auto (station's real max level).");
            ResPerLevelReduce = f.Bind("Upgrades", "Resource per level reduce", 1f, "Divide per-level upgrade materials (1 = vanilla).");
            StatsIncrease = f.Bind("Upgrades", "Stats per level increase", 1f, "Multiplier for per-level stats. Restart required.");
            FixedUpgradeCost = f.Bind("Upgrades", "Fixed upgrade cost", trial ? 1 : 0, "If > 0, every upgrade costs exactly this many of each material. 0 = off.");
            UpgradeStationLevel = f.Bind("Upgrades", "Upgrade station level", 1, "If > 0, upgrades never require a station level higher than this. 0 = off.");
            // Bound on Config rather than f, so its value persists between sessions.
            RemoveCheatedFlag = Config.Bind("Cheats", "Remove cheated flag", false, "Remove the 'obtained with cheats' item flag and stop high-damage items from being flagged. Toggle in the achievements panel.");

            UnlockWood = f.Bind("Recipes", "Wooden weapons", true, "Wooden weapon series craftable and upgradeable.");
            WoodItems = f.Bind("Recipes", "Wooden weapon items", "AxeWood,SwordWood,KnifeWood,BattleaxeWood,AtgeirWood,MaceWood,SledgeWood,SpearWood,THSwordWood", "Prefab names.");
            WoodMaxQuality = f.Bind("Recipes", "Unlocked max quality", 4, "Base max quality for unlocked items (raised further by 'Max item level').");
            UnlockUpgrades = f.Bind("Recipes", "Upgrade unlock", true, "Make the listed items upgradeable; seasonal items craftable all year.");
            TraderHelmets = f.Bind("Recipes", "Trader helmets", true, "Helmets sold by NPC traders can be upgraded at the workbench, using copies of the same helmet (+1 per level).");
            UpgradeItems = f.Bind("Recipes", "Upgrade unlock items", "SpearChitin,PickaxeAntler,HelmetMidsummerCrown,HelmetPointyHat,HelmetYule", "Prefab names.");
            SeasonalItems = f.Bind("Recipes", "Seasonal items", "HelmetMidsummerCrown,HelmetPointyHat,HelmetYule", "Prefab names.");

            EnableStats = f.Bind("Equipment", "Enable stat edits", true, "Apply item stat edits (BepInEx/config/SmithAndSaga/items).");
            EnableAnimSpeed = f.Bind("Equipment", "Enable animation speed", true, "Apply attack animation speed changes.");
            UiFontSize = Config.Bind("Equipment", "UI font size", 16, "Font size of the windows (at 1080p).");
            // BepInEx keeps each bound speed within 0.25 to 3 through the AcceptableValueRange.
            foreach (Skills.SkillType skill in WeaponSkills)
                AnimSpeed[skill] = f.Bind("AnimationSpeed", skill.ToString(), 1f, new ConfigDescription("Attack animation speed multiplier for " + skill, new AcceptableValueRange<float>(0.25f, 3f)));

            XpMultiplier = f.Bind("Skills", "XP multiplier", 1.3f, "Skill experience gain multiplier (1.3 = +30%).");
            NoDeathSkillLoss = f.Bind("Skills", "No skill loss on death", true, "Dying does not lower skills.");

            SkillSpeedCap = f.Bind("Combat", "Skill speed cap", 60f, "Skill level where the edited animation speed is fully applied (skill 0 = x1.00, grows linearly up to this level).");
            SwapPickaxes = f.Bind("Combat", "Pickaxe secondary", true, "Pickaxes get another weapon's secondary attack (blunt damage only, pickaxe effects).");
            PickaxeSecondarySource = f.Bind("Combat", "Pickaxe secondary source", "AtgeirIron", "Item whose secondary attack pickaxes use.");
            SwapSledges = f.Bind("Combat", "Sledge secondary", true, "Sledges get another weapon's secondary attack (blunt damage only, source effects / sounds).");
            SledgeSecondarySource = f.Bind("Combat", "Sledge secondary source", "Battleaxe", "Item whose secondary attack sledges use.");
            SwapBows = f.Bind("Combat", "Bow secondary", true, "Bows get the bare-hand kick (pierce damage only, kick effects / sounds, no arrows needed).");
            BowSecondarySource = f.Bind("Combat", "Bow secondary source", "PlayerUnarmed", "Item whose secondary attack bows use.");
            foreach (Skills.SkillType skill in WeaponSkills)
                AnimSpeedSecondary[skill] = f.Bind("AnimationSpeed (secondary)", skill.ToString(), 1f, new ConfigDescription("Secondary attack animation speed multiplier for " + skill, new AcceptableValueRange<float>(0.25f, 3f)));
            foreach (Skills.SkillType skill in SplitTwoHanded)
            {
                // The two-handed defaults copy the one-handed value as read at this point, which
                // is before ApplyBaked runs. A baked one-handed value therefore does not flow into
                // them.
                AnimSpeed2H[skill] = f.Bind("AnimationSpeed", skill + " (two-handed)", AnimSpeed[skill].Value, new ConfigDescription("Attack animation speed multiplier for two-handed " + skill, new AcceptableValueRange<float>(0.25f, 3f)));
                AnimSpeedSecondary2H[skill] = f.Bind("AnimationSpeed (secondary)", skill + " (two-handed)", AnimSpeedSecondary[skill].Value, new ConfigDescription("Secondary attack animation speed multiplier for two-handed " + skill, new AcceptableValueRange<float>(0.25f, 3f)));
            }

            WarriorSet = f.Bind("Set bonus", "Warrior set", true, "Bronze / Iron / Padded / Silver(Drake+Wolf) / Carapace / Flametal: helmet+chest+legs from these series (may be mixed) give the '戦士' buff. Restart required.");
            WarriorReduction = f.Bind("Set bonus", "Warrior damage reduction", 0.125f, "Blunt / slash damage taken is lowered by this fraction while the '戦士' buff is active (0.125 = 12.5%).");
            WarriorKnockback = f.Bind("Set bonus", "Warrior knockback", 0.5f, "Knockback taken is multiplied by this while the '戦士' buff is active (0.5 = half).");
            WarriorBlockBonus = f.Bind("Set bonus", "Warrior block skill", 20f, "Blocking skill bonus of the '戦士' buff. Restart required.");
            NimbleSet = f.Bind("Set bonus", "Nimble set", true, "Leather / Troll / Root / Fenris / Lox / Ask: helmet+chest+legs from these series (may be mixed) give the '身軽' buff, on top of any vanilla set bonus.");
            NimbleRunBonus = f.Bind("Set bonus", "Nimble run skill", 10f, "Run skill bonus of the '身軽' buff. Restart required.");
            NimbleDodgeBonus = f.Bind("Set bonus", "Nimble dodge skill", 10f, "Dodge skill bonus of the '身軽' buff. Restart required.");
            SeriesSets = f.Bind("Set bonus", "Series sets", true, "Silver / Padded / Carapace / Flametal: helmet+chest+legs of one series give a series bonus (frost / blunt / pierce / slash resistance). Restart required.");
            FlametalHelmetHeat = f.Bind("Set bonus", "Flametal helmet heat resistance", true, "The flametal helmet gets the same heat resistance as the chest and legs. Restart required.");
            HomeSet = f.Bind("Set bonus", "Home set", true, "Hildir's clothes that already lower base-item stamina: any such helmet + chest give the home buff.");
            HomeStamina = f.Bind("Set bonus", "Home set stamina", -0.5f, "Base-item (building, hoe, cultivator...) stamina change of the home buff (-0.5 = 50% less). Restart required.");

            CraftSortMode = Config.Bind("Crafting", "Sort mode", 0, "Crafting list sort (craftable first): 0 = game default, 1 = name, 2 = category (lower station level first).");
            // Must run after every Bind, since a baked row whose key is not yet bound is skipped
            // with a warning.
            ApplyBaked(f);

            // Stored edits load before the patches go in, so the first ObjectDB postfix already
            // has them.
            StatStore.LoadAll();
            Motion.Load();

            int applied = 0, failed = 0;
            // Each class carrying HarmonyPatch is patched on its own, so a failing target only
            // adds to the failed count and the rest still apply. GetTypes includes nested classes
            // such as ObjectDBAwake.
            foreach (Type t in typeof(SnS).Assembly.GetTypes())
            {
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { harmony.CreateClassProcessor(t).Patch(); applied++; }
                catch (Exception e) { failed++; Log.LogWarning("Patch " + t.Name + " failed: " + (e.InnerException ?? e).Message); }
            }
            try
            {
                // Patched by hand rather than by attribute. The null parameter list lets
                // AccessTools find Inventory.Changed by name alone.
                harmony.Patch(AccessTools.Method(typeof(Inventory), "Changed", null),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(Upgrades.InventoryChangedPatch), "Prefix")));
                applied++;
            }
            catch (Exception e) { failed++; Log.LogWarning("Inventory.Changed patch failed: " + e.Message); }
            // StatStore.OverrideCount is reported alongside the patch counts.
            Log.LogInfo(ModName + " " + ModVersion + " loaded. Patches: " + applied + " ok, " + failed + " failed. Item edit files: " + StatStore.OverrideCount);
        }

        /// <summary>
        /// Lives under the cache path. With saveOnInit and SaveOnConfigSet both false, neither
        /// creating the file nor binding or setting its entries writes it to disk.
        /// </summary>
        private static ConfigFile FixedConfig() =>
            new ConfigFile(Path.Combine(Paths.CachePath, ModGuid + ".fixed.cfg"), false) { SaveOnConfigSet = false };

        /// <summary>
        /// Each Baked.Settings row holds a section, a key and a serialized value.
        /// SetSerializedValue parses the value with the entry's own type converter.
        /// </summary>
        private static void ApplyBaked(ConfigFile f)
        {
            int applied = 0;
            foreach (string[] s in Baked.Settings)
            {
                ConfigDefinition def = new ConfigDefinition(s[0], s[1]);
                if (!f.ContainsKey(def)) { Log.LogWarning("Baked setting not found: [" + s[0] + "] " + s[1]); continue; }
                f[def].SetSerializedValue(s[2]);
                applied++;
            }
            // Runs after the loop, so the fixed upgrade cost ends at 0 whatever the baked rows
            // set.
            FixedUpgradeCost.Value = 0;
            Log.LogInfo("Fixed settings applied: " + applied);
        }

        private void Update()
        {
            // Unscaled time keeps the save interval running while the game's time scale is changed
            // or stopped.
            saveTimer += Time.unscaledDeltaTime;
            if (saveTimer > 1f)
            {
                saveTimer = 0f;
                StatStore.SaveDirty();
                Motion.SaveIfDirty();
            }
            // Runs every frame, not only on save ticks.
            Ui.Tick();
        }

        private void OnGUI() => Ui.Draw();
        /// <summary>
        /// A final save on unload keeps edits made within the last second.
        /// </summary>
        private void OnDestroy() { StatStore.SaveDirty(); Motion.SaveIfDirty(); }

        internal static void ApplyDatabase(ObjectDB db)
        {
            // Skips databases that have no items yet. Awake and CopyOtherDB both reach this point,
            // so each stage can run more than once per session.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // Motion runs after the recipe and secondary-swap stages, so it sees the recipes and
            // secondary attacks they leave. Item edits run last.
            Step("recipes", () => Recipes.Apply(db));
            Step("upgrades", () => Upgrades.ApplyAll(db));
            Step("secondary swaps", () => Combat.ApplySecondarySwaps(db));
            Step("set bonus", () => SetBonus.Apply(db));
            Step("home set", () => HomeBonus.Apply(db));
            Step("motion", () => Motion.Apply(db));
            Step("trader helmets", () => TraderHelmetUpgrades.Apply(db));
            Step("item edits", () => StatStore.ApplyAll(db));
        }

        /// <summary>
        /// A failing stage is logged with its full exception and then returns, so later stages
        /// still run.
        /// </summary>
        private static void Step(string name, Action a)
        {
            try { a(); } catch (Exception e) { Log.LogError("Step '" + name + "' failed: " + e); }
        }

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on the same method, so edits
        /// are applied to the finished database.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")] private static class ObjectDBAwake
        { [HarmonyPriority(Priority.Last)] private static void Postfix(ObjectDB __instance) => ApplyDatabase(__instance); }

        /// <summary>
        /// Repeats the same work on the database filled by CopyOtherDB.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] private static class ObjectDBCopy
        { [HarmonyPriority(Priority.Last)] private static void Postfix(ObjectDB __instance) => ApplyDatabase(__instance); }
    }

    /// <summary>
    /// Describes one editable item stat. Get and Set read and write it on shared item data, and
    /// Applies decides per item whether the stat fits.
    /// </summary>
    internal class StatDef
    {
        public string Key, Label, Group, Note;
        public float Min, Max, Step;
        public bool Percent, Toggle, NeedsDurability, FixedRange;
        public Func<ItemDrop.ItemData.SharedData, float> Get;
        public Action<ItemDrop.ItemData.SharedData, float> Set;
        public Func<ItemDrop.ItemData.SharedData, bool> Applies;
    }
}
