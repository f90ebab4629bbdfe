// The game's stand-in: ItemDrop (an item lying in the world, picked up into an inventory) and its
// ItemData (one stack of an item: shared definition, stack, quality, durability, custom data, slot).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, FishingRod = 9, Crossbow = 10, Staves = 12 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodEatAnimTime = 1.1f;
            public float m_foodRegen;
            public bool m_isDrink;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public StatusEffect m_attackStatusEffect;
            public GameObject m_spawnOnHitTerrain;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public StatusEffect m_consumeStatusEffect;
            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;
        public SharedData m_shared = new SharedData();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = new Vector2i(0, 0);
        public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        public GameObject m_lastProjectile;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow || t == ItemType.Shield
                || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }
        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// The worldLevel argument is ignored in this stub, so armor depends only on quality; the
        /// game's item also adds armor for each world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public int GetValue() => m_shared.m_value * m_stack;
        public float GetWeight(int stackOverride = -1) => (stackOverride >= 0 ? stackOverride : m_stack) * GetNonStackedWeight();
        public float GetNonStackedWeight() => m_shared.m_weight + m_shared.m_weight * m_shared.m_scaleWeightByQuality * (m_quality - 1);
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// The worldLevel argument is ignored in this stub, so damage grows only with quality; the
        /// game's item also raises equipment damage by world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var d = m_shared.m_damages.Clone();
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max == 0f ? 1f : Mathf.Clamp01(m_durability / max); }
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);
        public float GetBlockPower(int quality, float skillFactor) { float b = GetBaseBlockPower(quality); return b + b * skillFactor * 0.5f; }
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        /// <summary>
        /// This stub's tooltip shows only the description, stack, weight, quality and durability,
        /// while the game's tooltip also lists values such as damage, armor, block and food stats.
        /// The crafting and upgrade arguments are ignored.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool upgrade = false)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(item.m_shared.m_description);
            sb.Append("\n");
            if (item.m_shared.m_maxStackSize > 1) sb.Append("\n$item_stack: " + (stackOverride >= 0 ? stackOverride : item.m_stack) + "/" + item.m_shared.m_maxStackSize);
            sb.Append("\n$item_weight: " + item.GetWeight(stackOverride).ToString("0.0"));
            if (item.m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: " + qualityLevel);
            if (item.m_shared.m_useDurability) sb.Append("\n$item_durability: " + Mathf.RoundToInt(item.GetDurabilityPercentage() * 100f) + "%");
            return sb.ToString();
        }
    }

    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ItemData m_itemData = new ItemData();
    public Action<ItemDrop> m_onDrop;
    internal ZNetView m_nview;
    private float m_spawnTime;

    protected virtual void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData);   // each copy its own, as the engine does not share it
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }
    protected virtual void Start()
    {
        if (m_itemData.m_shared.m_autoStack && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) Invoke(nameof(AutoStackItems), 0.2f);
    }
    protected virtual void OnDestroy() { s_instances.Remove(this); }

    // A drop lying by others of the same item takes them into its own stack, up to the stack's size.
    private void AutoStackItems()
    {
        int max = m_itemData.m_shared.m_maxStackSize;
        if (max <= 1 || m_itemData.m_stack >= max || m_nview == null || !m_nview.IsValid()) return;
        string name = Utils.GetPrefabName(gameObject);
        foreach (ItemDrop other in new List<ItemDrop>(s_instances))
        {
            if (other == null || other == this || other.m_nview == null || !other.m_nview.IsValid() || !other.m_nview.IsOwner()) continue;
            if (Utils.GetPrefabName(other.gameObject) != name || other.m_itemData.m_quality != m_itemData.m_quality) continue;
            if (Vector3.Distance(other.transform.position, transform.position) > 4f) continue;
            int take = Mathf.Min(other.m_itemData.m_stack, max - m_itemData.m_stack);
            if (take <= 0) break;
            m_itemData.m_stack += take;
            if (take >= other.m_itemData.m_stack) other.m_nview.Destroy(); else other.SetStack(other.m_itemData.m_stack - take);
        }
        Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        ItemDrop drop;
        if (prefab != null)
        {
            drop = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        }
        else
        {
            var go = new GameObject(item.m_shared.m_name);
            go.transform.position = position; go.transform.rotation = rotation;
            drop = go.AddComponent<ItemDrop>();
        }
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.Save();
        drop.m_onDrop?.Invoke(drop);
        return drop;
    }
    public static void OnCreateNew(GameObject go)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null) OnCreateNew(drop);
    }
    public static void OnCreateNew(ItemDrop item, bool cheated = false) { item.m_itemData.m_durability = item.m_itemData.GetMaxDurability(); item.m_itemData.m_cheated = cheated; item.Save(); }
    public static void OnCreateNew(ItemData item) { item.m_durability = item.GetMaxDurability(); }

    public void Save() { if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO()); }
    public void Load() { if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO()); }
    public static void SaveToZDO(ItemData itemData, ZDO zdo) => SaveToZDO(itemData, zdo, -1);
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index)
    {
        zdo.Set("durability", itemData.m_durability);
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("crafterID", itemData.m_crafterID);
        zdo.Set("crafterName", itemData.m_crafterName);
        zdo.Set("dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in itemData.m_customData) { zdo.Set("data_" + i, kv.Key); zdo.Set("data__" + i, kv.Value); i++; }
    }
    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong("crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString("crafterName", itemData.m_crafterName);
        int n = zdo.GetInt("dataCount", 0);
        if (n > 0) itemData.m_customData.Clear();
        for (int i = 0; i < n; i++) itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Min(stack, m_itemData.m_shared.m_maxStackSize); Save(); }   // keeps 0: a paid stack stays empty
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1) { if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject); return true; }
        m_itemData.m_stack--; Save(); return true;
    }
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality + "] ";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        return character.Pickup(gameObject, true, false);   // the character picks it up, as the game does
    }
    public bool UseItem(Humanoid user, ItemData item) => false;
}
