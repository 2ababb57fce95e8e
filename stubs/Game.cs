// Stand-in for the game the plug-in patches (global namespace): its data classes with the fields the
// plug-in reads and writes, and each method the plug-in patches or calls doing the plainest thing
// the game does. It is not the game; private members keep the names and parameter names the
// plug-in's patches bind to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(g => g != null && g.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string m_language = "English";
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    /// <summary>Replaces each known $token; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$\w+", m => m_words.TryGetValue(m.Value, out string w) ? w : m.Value);
}

public class DLCMan : MonoBehaviour
{
    public class DLCInfo
    {
        public string m_name;
        public uint[] m_steamAPPID;
        public bool m_installed;
    }

    public static DLCMan instance;
    public List<DLCInfo> m_dlcs = new List<DLCInfo>();
    private void Awake() { instance = this; }
}

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes o, int times)
        {
            m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times; m_chop += o.m_chop * times; m_pickaxe += o.m_pickaxe * times;
            m_fire += o.m_fire * times; m_frost += o.m_frost * times; m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times;
        }

        /// <summary>Chop and pickaxe damage hurt trees and rocks, not characters.</summary>
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_pushForce;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

/// <summary>Effect prefab names; Create spawns one object per name.</summary>
public class EffectList
{
    public string[] m_effectPrefabs = new string[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Select(n =>
        {
            var go = new GameObject(n);
            go.transform.position = basePos;
            go.transform.SetParent(baseParent);
            return go;
        }).ToArray();
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;

    /// <summary>A stable hash of the object's name (the same in every run).</summary>
    public int NameHash() => StableHash(name);

    public virtual string GetTooltipString() => m_tooltip;

    /// <summary>
    /// Folds each character into a running value. The game hashes names with its own
    /// GetStableHashCode, so hash values here match each other but not the game's.
    /// </summary>
    internal static int StableHash(string s)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in s) h = h * 33 ^ c;
            return h;
        }
    }
}

public class SE_Stats : StatusEffect
{
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_homeItemStaminaUseModifier;
}

public class SEMan
{
    public static readonly int s_statusEffectWet = StatusEffect.StableHash("Wet");

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    /// <summary>Adds the database's effect of that name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel, worldLevel);
    }

    /// <summary>Adds the effect unless one of the same name is on already, which is returned instead.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        StatusEffect have = m_statusEffects.Find(s => s.NameHash() == statusEffect.NameHash());
        if (have != null) return have;
        // The shared effect asset itself goes on the list, so every character holding it shares
        // one object. The game adds a clone and sets that clone up for this character.
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(s => s.NameHash() == nameHash);
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Jump, Run, Dodge, Crossbows }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Progress toward the next level, 0..1.</summary>
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / (Mathf.Pow(Mathf.Floor(m_level) + 1f, 1.5f) * 0.5f + 0.5f));
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.05f;
    private Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake() { m_player = GetComponent<Player>(); }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill s))
            m_skillData[skillType] = s = new Skill(m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType });
        return s;
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    /// <summary>
    /// Returns the bare level. The game's version also adds the skill modifiers from the player's
    /// status effects, which is what the dialog's total bar shows there.
    /// </summary>
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;

    /// <summary>Adds factor to the skill's progress.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        // Only progress grows here, and the level never rises. The game scales the gain by the
        // skill's increase step and the world's skill gain rate. Once progress reaches the next
        // level's requirement, it raises the level by one and resets progress.
        GetSkill(skillType).m_accumulator += factor;
    }

    /// <summary>Every skill loses a share of its level and its progress.</summary>
    public void OnDeath()
    {
        foreach (Skill s in m_skillData.Values)
        {
            s.m_level -= s.m_level * m_DeathLowerFactor;
            s.m_accumulator = 0f;
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount for quality 1; above it, the per-level amount for each level past 1.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The minimum station level, plus one for each quality level past 1.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public class SeasonalItemGroup : ScriptableObject
{
    public List<Recipe> Recipes = new List<Recipe>();
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
    }

    public List<TradeItem> m_items = new List<TradeItem>();
}

public class Attack
{
    public enum AttackType { Horizontal, Area }

    public AttackType m_attackType;
    public string m_attackAnimation = string.Empty;
    public float m_attackStamina;
    public float m_attackRange = 1.5f;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_bowDraw;
    public float m_drawStaminaDrain;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts the attack: refuses without the weapon's ammo, plays the start effect and
    /// triggers the hit at once.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        string ammo = weapon.m_shared.m_ammoType;
        if (!string.IsNullOrEmpty(ammo) && character.GetInventory().GetAmmoItem(ammo) == null) return false;
        weapon.m_shared.m_startEffect?.Create(character.transform.position, Quaternion.identity);
        // The hit lands during Start. In the game, OnAttackTrigger runs later from an animation
        // event, and starting an attack also costs stamina.
        OnAttackTrigger();
        return true;
    }

    public void OnAttackTrigger()
    {
        m_weapon.m_shared.m_triggerEffect?.Create(m_character.transform.position, Quaternion.identity);
        if (m_attackType == AttackType.Area) DoAreaAttack();
        else DoMeleeAttack();
    }

    /// <summary>The attack ends at the character's next update after its hit.</summary>
    public void Update(float dt)
    {
        m_character.ClearAttack(this);
    }

    public void OnTrailStart()
    {
        m_weapon.m_shared.m_trailStartEffect?.Create(m_character.transform.position, Quaternion.identity);
    }

    private void DoMeleeAttack() { foreach (Character c in Targets()) Hit(c); }
    private void DoAreaAttack() { foreach (Character c in Targets()) Hit(c); }

    private IEnumerable<Character> Targets() =>
        Resources.FindObjectsOfTypeAll<Character>().Where(c => c != m_character && Vector3.Distance(c.transform.position, m_character.transform.position) <= m_attackRange);

    /// <summary>The hit carries the weapon's damage at its quality, this attack's multipliers and the
    /// weapon's tool tier.</summary>
    private void Hit(Character target)
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_toolTier = m_weapon.m_shared.m_toolTier, m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier };
        // No skill factor is applied here. The game also scales a hit by a random factor drawn
        // from the wielder's level in the weapon's skill.
        hit.m_damage.Modify(m_damageMultiplier);
        ModifyDamage(hit);
        target.Damage(hit);
        m_weapon.m_shared.m_hitEffect?.Create(target.transform.position, Quaternion.identity);
    }

    private void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        hitData.m_damage.Modify(damageFactor);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public int m_maxQuality = 1;
            public string m_dlc = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel, m_timedBlockBonus = 1.5f;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f;
            public float m_movementModifier;
            public float m_attackStaminaModifier, m_blockStaminaModifier, m_dodgeStaminaModifier, m_runStaminaModifier, m_jumpStaminaModifier, m_swimStaminaModifier, m_sneakStaminaModifier, m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public short m_toolTier;
            public string m_ammoType = string.Empty;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList(), m_hitTerrainEffect = new EffectList(), m_triggerEffect = new EffectList(), m_startEffect = new EffectList(), m_trailStartEffect = new EffectList();
            public GameObject m_spawnOnHitTerrain;
            public string m_setName = string.Empty;
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return d;
        }

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        /// <summary>The item's name, description and main stats at that quality.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            // Only the description, armor and durability are written. The game's tooltip also
            // lists quality, weight, damage, block and the item's other stats.
            SharedData s = item.m_shared;
            string text = s.m_description;
            if (s.m_armor > 0f || s.m_armorPerLevel > 0f) text += "\n$item_armor: " + (s.m_armor + Mathf.Max(0, qualityLevel - 1) * s.m_armorPerLevel);
            if (s.m_useDurability) text += "\n$item_durability: " + item.m_durability + "/" + item.GetMaxDurability();
            return text;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetAmmoItem(string ammoName) =>
        m_inventory.Find(i => i.m_shared.m_ammoType == ammoName && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable));

    private void Changed() { m_onChanged?.Invoke(); }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public HitData m_lastHit;
    protected SEMan m_seman;
    protected bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;

    protected virtual void Awake() { m_seman = new SEMan(this); }

    public SEMan GetSEMan() => m_seman;
    public virtual bool InAttack() => false;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>Takes the hit's damage off health.</summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        // The total comes straight off health. The game first applies the target's damage
        // modifiers and, for players, armor, and sends the hit to the object's owner.
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
    }

    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold)
    {
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    private readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null;

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? m_leftItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);

    /// <summary>Starts the current weapon's primary or secondary attack.</summary>
    protected bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        if (attack.Start(this, weapon)) return true;
        m_currentAttack = null;
        return false;
    }

    public void CustomFixedUpdate(float dt) { m_currentAttack?.Update(dt); }
    internal void ClearAttack(Attack attack) { if (m_currentAttack == attack) m_currentAttack = null; }

    /// <summary>Puts the item in its slot and updates the equipment effects.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield: Swap(ref m_leftItem, item); break;
            // Every other type takes the right-hand slot, including shoulder, utility, ammo and
            // two-handed items. The game keeps separate shoulder, utility and ammo slots and
            // empties the left hand for a two-handed weapon.
            default: Swap(ref m_rightItem, item); break;
        }
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        UpdateEquipmentStatusEffects();
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    /// <summary>Puts on the set effects whose set is worn in full and takes off the others.</summary>
    protected void UpdateEquipmentStatusEffects()
    {
        // Only set effects are handled here. The game also puts on each worn item's own equip
        // status effect.
        var worn = new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem }.Where(i => i != null).ToList();
        var want = worn.Where(i => i.m_shared.m_setStatusEffect != null && !string.IsNullOrEmpty(i.m_shared.m_setName)
                && worn.Count(o => o.m_shared.m_setName == i.m_shared.m_setName) >= i.m_shared.m_setSize)
            .Select(i => i.m_shared.m_setStatusEffect).Distinct().ToList();
        foreach (StatusEffect se in m_equipmentStatusEffects.Except(want)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in want.Except(m_equipmentStatusEffects)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.AddRange(want);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_equipmentMovementModifier;
    private Skills m_skills;
    private CraftingStation m_currentStation;
    internal List<SeasonalItemGroup> m_seasonalItemGroups = new List<SeasonalItemGroup>();

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
        m_skills = gameObject.AddComponent<Skills>();
    }

    public Skills GetSkills() => m_skills;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    /// <summary>The stand-in keeps no calendar, so no seasonal group is in season and nothing is
    /// added here.</summary>
    public void UpdateCurrentSeason() { }

    /// <summary>Primary input starts the primary attack; secondary input starts the secondary
    /// attack, except on bow-draw weapons.</summary>
    private void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InAttack() || weapon == null) return;
        if (m_attack) StartAttack(null, false);
        else if (m_secondaryAttack && !weapon.m_shared.m_attack.m_bowDraw) StartAttack(null, true);
    }

    private void UpdateModifiers()
    {
        m_equipmentMovementModifier = new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem }.Where(i => i != null).Sum(i => i.m_shared.m_movementModifier);
    }

    /// <summary>
    /// Only carried amounts are compared, and discover is ignored. In the game, discover makes the
    /// check look at the materials the player has discovered instead.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel) =>
        recipe.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel));
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void CustomFixedUpdate(float dt) { }

    /// <summary>An animation event that sets the animator's speed.</summary>
    public void Speed(float speedScale) { m_animator.speed = speedScale; }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public void SetValue(float value) { m_value = value; }
    public void SetWidth(float width) { ((RectTransform)transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width); }
}

public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_totalSkillText;
    public float m_spacing = 34f;
    internal ScrollRect skillListScrollRect;
    private List<GameObject> m_elements = new List<GameObject>();
    private int m_selectionIndex;

    /// <summary>Shows the dialog with one row per skill: name, level text and the three bars.</summary>
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject el in m_elements) Destroy(el);
        m_elements.Clear();
        List<Skills.Skill> skills = player.GetSkills().GetSkillList();
        float total = 0f;
        for (int i = 0; i < skills.Count; i++)
        {
            Skills.Skill s = skills[i];
            GameObject el = Instantiate(m_elementPrefab, m_listRoot);
            el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -i * m_spacing);
            el.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower());
            el.transform.Find("levelbar/leveltext").GetComponent<TMP_Text>().text = ((int)s.m_level).ToString();
            el.transform.Find("levelbar").GetComponent<GuiBar>().SetValue(s.m_level / 100f);
            el.transform.Find("levelbar_total").GetComponent<GuiBar>().SetValue(player.GetSkills().GetSkillLevel(s.m_info.m_skill) / 100f);
            el.transform.Find("currentlevel").GetComponent<GuiBar>().SetValue(s.GetLevelPercentage());
            m_elements.Add(el);
            total += s.m_level;
        }
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, skills.Count * m_spacing);
        m_totalSkillText.text = "$skill_total: " + total.ToString("0");
    }

    public void SkillClicked(GameObject selectedObject) { m_selectionIndex = m_elements.IndexOf(selectedObject); }
    public void OnClose() { gameObject.SetActive(false); }
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>One row of the crafting list.</summary>
    public class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
        public RecipeDataPair(Recipe recipe, GameObject element, bool canCraft) { Recipe = recipe; InterfaceElement = element; CanCraft = canCraft; }
    }

    public static InventoryGui instance;
    public RectTransform m_crafting;
    public Button m_tabCraft, m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 32f;
    public SkillsDialog m_skillsDialog;
    private float m_recipeListBaseSize = 200f;
    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private bool m_visible, m_upgradeMode;

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
        UpdateCraftingPanel();
    }

    public void Hide() { m_visible = false; }

    public void OnTabCraftPressed()
    {
        m_upgradeMode = false;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_upgradeMode = true;
        UpdateCraftingPanel();
    }

    public void OnOpenSkills() { m_skillsDialog.Setup(Player.m_localPlayer); }

    /// <summary>Lists the enabled recipes of the player's station (those without a station when there
    /// is none); the upgrade tab lists only items the player carries.</summary>
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        // No known-recipe or quality check is made. The game lists only recipes the player has
        // learned, and on the upgrade tab only carried items still below their maximum quality.
        List<Recipe> recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_enabled && r.m_item != null
            && (station == null ? r.m_craftingStation == null : r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name)
            && (!m_upgradeMode || player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name) > 0)).ToList();
        UpdateRecipeList(recipes);
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair p in m_availableRecipes) Destroy(p.InterfaceElement);
        m_availableRecipes.Clear();
        for (int i = 0; i < recipes.Count; i++)
        {
            GameObject el = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            el.SetActive(true);
            el.name = recipes[i].m_item.name;
            el.GetComponentsInChildren<TMP_Text>(true)[0].text = Localization.instance.Localize(recipes[i].m_item.m_itemData.m_shared.m_name);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -i * m_recipeListSpace);
            // Quality 1 is always checked, even on the upgrade tab. The game checks upgrade rows
            // against the next quality of the carried item.
            m_availableRecipes.Add(new RecipeDataPair(recipes[i], el, Player.m_localPlayer.HaveRequirements(recipes[i], false, 1)));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, recipes.Count * m_recipeListSpace));
    }
}
