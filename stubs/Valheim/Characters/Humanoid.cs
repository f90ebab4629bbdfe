// The game's stand-in: Humanoid (a character with an inventory and equipment: equips and unequips items,
// uses and picks up items, attacks with the current weapon, blocks).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps equipment as references into its own 8 by 4 inventory, one per slot. Equipping or
/// unequipping changes those references and then refreshes the animation state, the visible item
/// names, the equipment status effects and the m_onEquipmentChanged callback. Each fixed update
/// advances the attack and block timers, drains durability on a player's worn items, and steps the
/// current attack until it is done. An attack clones the current weapon's primary or secondary
/// attack. A block spends stamina and scales the hit by how far its damage exceeds block power,
/// with a bonus inside the first quarter second of blocking.
/// </summary>
public class Humanoid : Character
{
    [Serializable]
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }

    public float m_blockStaminaDrain = 25f;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();

    protected readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_lastCombatTimer = 99999f;
    protected float m_timeSinceLastAttack = 99999f;
    protected bool m_blocking;
    protected float m_blockTimer = 9999f;
    protected VisEquipment m_visEquipment;
    protected readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();
    public Action<ItemDrop.ItemData> m_onEquipmentChanged;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnInventoryChanged));
    }
    protected virtual void Start() { if (!IsPlayer()) GiveDefaultItems(); }

    public void GiveDefaultItems()
    {
        foreach (var go in m_defaultItems) if (go != null) GiveDefaultItem(go);
    }
    private void GiveDefaultItem(GameObject prefab)
    {
        var item = PickupPrefab(prefab, 0, false);
        if (item != null && !item.IsWeapon()) EquipItem(item, false);
    }
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        var go = UnityEngine.Object.Instantiate(prefab);
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null) { UnityEngine.Object.Destroy(go); return null; }
        if (stackSize > 0) drop.m_itemData.m_stack = stackSize;
        var item = drop.m_itemData;
        item.m_dropPrefab = prefab;
        bool ok = Pickup(go, autoequip, false);
        return ok ? item : null;
    }

    public Inventory GetInventory() => m_inventory;
    protected virtual void OnInventoryChanged() { }
    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_timeSinceLastAttack += fixedDeltaTime;
        m_lastCombatTimer += fixedDeltaTime;
        m_blockTimer += fixedDeltaTime;
        UpdateEquipment(fixedDeltaTime);
        if (m_currentAttack != null) { m_currentAttack.Update(fixedDeltaTime); if (m_currentAttack.IsDone()) { m_currentAttack.Stop(); m_currentAttack = null; } }
    }
    protected void UpdateEquipment(float dt)
    {
        if (!IsPlayer()) return;
        if (IsSwimming() && !IsOnGround()) HideHandItems();
        DrainEquipedItemDurability(m_rightItem, dt);
        DrainEquipedItemDurability(m_leftItem, dt);
        DrainEquipedItemDurability(m_helmetItem, dt);
        DrainEquipedItemDurability(m_chestItem, dt);
        DrainEquipedItemDurability(m_legItem, dt);
        DrainEquipedItemDurability(m_shoulderItem, dt);
        DrainEquipedItemDurability(m_utilityItem, dt);
        DrainEquipedItemDurability(m_trinketItem, dt);
    }
    private void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item == null || !item.m_shared.m_useDurability || item.m_shared.m_durabilityDrain <= 0f || item.m_durability <= 0f) return;
        item.m_durability -= item.m_shared.m_durabilityDrain * dt;
        if (item.m_durability <= 0f) { item.m_durability = 0f; UnequipItem(item, false); if (item.m_shared.m_destroyBroken) m_inventory.RemoveItem(item); }
    }

    // Equipment.
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (InAttack() || InDodge()) return false;
        if (IsPlayer() && !IsDead() && IsSwimming() && !IsOnGround() && (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)) return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_leftItem == null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) m_leftItem = item;
                else { UnequipItem(m_rightItem, triggerEquipEffects); if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem, triggerEquipEffects); m_rightItem = item; }
                m_hiddenRightItem = null; m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item; m_hiddenRightItem = null; m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item; m_hiddenRightItem = null; m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item; m_hiddenRightItem = null; m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item; m_hiddenRightItem = null; m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) { m_hiddenLeftItem = null; SetupVisEquipment(m_visEquipment, false); }
        if (m_hiddenRightItem == item) { m_hiddenRightItem = null; SetupVisEquipment(m_visEquipment, false); }
        if (!IsItemEquiped(item)) return;
        if (item.IsWeapon() && m_currentAttack != null && m_currentAttack.GetWeapon() == item) { m_currentAttack.Stop(); m_currentAttack = null; }
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_ammoItem == item) m_ammoItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }
    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); UnequipItem(m_chestItem, false); UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false); UnequipItem(m_ammoItem, false); UnequipItem(m_shoulderItem, false); UnequipItem(m_utilityItem, false); UnequipItem(m_trinketItem, false);
    }
    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_ammoItem == item || m_helmetItem == item
            || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item;
    }
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return false;
        var left = m_leftItem; var right = m_rightItem;
        if (!onlyRightHand) { UnequipItem(m_leftItem, true); m_hiddenLeftItem = left; }
        UnequipItem(m_rightItem, true); m_hiddenRightItem = right;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }
    /// <summary>
    /// The item argument is not read here: every equip plays the same effect list at the
    /// character's position.
    /// </summary>
    private void TriggerEquipEffect(ItemDrop.ItemData item) { m_equipEffects.Create(transform.position, Quaternion.identity); }
    protected virtual void SetupEquipment()
    {
        SetupAnimationState();
        if (m_nview != null && m_nview.IsValid()) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
        m_onEquipmentChanged?.Invoke(null);
    }
    protected void SetupAnimationState()
    {
        if (m_leftItem != null) SetAnimationState(m_leftItem.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.Torch ? ItemDrop.ItemData.AnimationState.LeftTorch : m_leftItem.m_shared.m_animationState);
        else if (m_rightItem != null) SetAnimationState(m_rightItem.m_shared.m_animationState);
        else SetAnimationState(ItemDrop.ItemData.AnimationState.Unarmed);
    }
    /// <summary>
    /// This stub only stores the state in a field, unlike the game, which passes it to the
    /// character's synced animator.
    /// </summary>
    private void SetAnimationState(ItemDrop.ItemData.AnimationState state) { m_animationState = state; }
    protected ItemDrop.ItemData.AnimationState m_animationState;
    protected void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        visEq.SetRightItem(m_rightItem != null ? m_rightItem.m_dropPrefab?.name ?? "" : "");
        visEq.SetLeftItem(m_leftItem != null ? m_leftItem.m_dropPrefab?.name ?? "" : "", m_leftItem != null ? m_leftItem.m_variant : 0);
        visEq.SetChestItem(m_chestItem != null ? m_chestItem.m_dropPrefab?.name ?? "" : "");
        visEq.SetLegItem(m_legItem != null ? m_legItem.m_dropPrefab?.name ?? "" : "");
        visEq.SetHelmetItem(m_helmetItem != null ? m_helmetItem.m_dropPrefab?.name ?? "" : "");
        visEq.SetShoulderItem(m_shoulderItem != null ? m_shoulderItem.m_dropPrefab?.name ?? "" : "", m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        visEq.SetUtilityItem(m_utilityItem != null ? m_utilityItem.m_dropPrefab?.name ?? "" : "");
        visEq.SetTrinketItem(m_trinketItem != null ? m_trinketItem.m_dropPrefab?.name ?? "" : "");
    }
    private void UpdateEquipmentStatusEffects()
    {
        var want = new List<StatusEffect>();
        foreach (var item in new[] { m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && item.m_shared.m_equipStatusEffect != null) want.Add(item.m_shared.m_equipStatusEffect);
        foreach (var se in m_equipmentStatusEffects.ToArray()) if (!want.Contains(se)) { m_seman.RemoveStatusEffect(se.NameHash()); m_equipmentStatusEffects.Remove(se); }
        foreach (var se in want) if (!m_equipmentStatusEffects.Contains(se)) { m_seman.AddStatusEffect(se); m_equipmentStatusEffects.Add(se); }
    }
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        if (m_unarmedWeapon != null) return m_unarmedWeapon.m_itemData;
        return null;
    }
    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null) return m_leftItem;
        return GetCurrentWeapon();
    }
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public override float GetBodyArmor()
    {
        float a = 0f;
        foreach (var item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) if (item != null) a += item.GetArmor();
        m_seman.ModifyArmor(ref a);
        return a;
    }
    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (var item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) if (item != null) mods.Apply(item.m_shared.m_damageModifiers);
    }

    // Using and picking up.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        var hovering = GetHoverObject();
        var interactable = hovering != null ? hovering.GetComponentInParent<Interactable>() : null;
        if (interactable != null && interactable.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item)) { m_consumeItemEffects.Create(transform.position, Quaternion.identity); }
            return;
        }
        if (inventory == m_inventory && ToggleEquipped(item)) return;
    }
    protected virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item, true); else EquipItem(item, true);
        return true;
    }
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }
    public virtual GameObject GetHoverObject() => null;
    public virtual bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsTeleporting() || go == null) return false;
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        if (m_inventory.ContainsItem(drop.m_itemData)) return false;
        var item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        if (drop.m_itemData.m_dropPrefab == null) drop.m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        if (autoequip && item.IsWeapon() && m_rightItem == null && m_hiddenRightItem == null && (m_leftItem == null || !m_leftItem.IsTwoHanded()) && (m_hiddenLeftItem == null || !m_hiddenLeftItem.IsTwoHanded())) EquipItem(item, true);
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        if (IsPlayer()) Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.Destroy(); else UnityEngine.Object.Destroy(go);
        return true;
    }
    public ItemDrop DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item.m_shared.m_questItem) return null;
        if (amount > item.m_stack) amount = item.m_stack;
        RemoveEquipAction(item);
        UnequipItem(item, false);
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (amount == item.m_stack) { if (!inventory.RemoveItem(item)) return null; }
        else if (!inventory.RemoveItem(item, amount)) return null;
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation);
        m_dropEffects.Create(transform.position, Quaternion.identity);
        return drop;
    }
    protected virtual void RemoveEquipAction(ItemDrop.ItemData item) { }

    // Attacks.
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if ((InAttack() && !HaveQueuedChain()) || InDodge() || !CanMove() || IsKnockedBack() || IsStaggering() || InMinorAction()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        if (!secondaryAttack && !weapon.HavePrimaryAttack()) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_currentAttack, m_timeSinceLastAttack, 1f)) return false;
        ClearActionQueue();
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        m_timeSinceLastAttack = 0f;
        return true;
    }
    public float GetTimeSinceLastAttack() => m_timeSinceLastAttack;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    /// <summary>
    /// This stub always gives false, so an attack still in progress never allows a new one, unlike
    /// the game, where a queued chained follow-up can start.
    /// </summary>
    public bool HaveQueuedChain() => false;
    public virtual bool CanMove() => !IsStaggering() && !IsDead();
    public bool IsKnockedBack() => false;
    public virtual bool InMinorAction() => false;
    protected virtual void ClearActionQueue() { }
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking()) return false;
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        float skill = GetSkillFactor(Skills.SkillType.Blocking);
        float power = blocker.GetBlockPower(skill);
        if (m_blockTimer != -1f && m_blockTimer < 0.25f) power *= blocker.m_shared.m_timedBlockBonus;
        float dmg = hit.GetTotalBlockableDamage();
        float stamina = m_blockStaminaDrain * Mathf.Clamp01(dmg / Mathf.Max(1f, power));
        UseStamina(stamina);
        bool blocked = HaveStamina() && dmg <= power;
        hit.m_damage.Modify(blocked ? 0f : Mathf.Clamp01((dmg - power) / Mathf.Max(1f, dmg)));
        RaiseSkill(Skills.SkillType.Blocking, blocked ? 1f : 0.5f);
        return true;
    }
    public override bool IsBlocking() => m_blocking && !InAttack() && !IsStaggering();
    public void SetBlocking(bool blocking) { if (blocking && !m_blocking) m_blockTimer = 0f; m_blocking = blocking; }
    public override HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => base.GetDamageModifiers(weakspot);
}
