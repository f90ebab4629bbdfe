// The game's stand-in: Container (a chest: its inventory, opened by a player, saved in its ZDO), TombStone,
// and the stations that take items and give others in time: Smelter, Fireplace, CookingStation, Fermenter,
// Windmill, SapCollector, ResourceRoot, Beehive.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public GameObject m_destroyedLootPrefab;
    public PlayerStatType m_discoverStat;
    public Action m_onTakeAllSuccess;
    protected Inventory m_inventory;
    protected ZNetView m_nview;
    protected Piece m_piece;
    protected bool m_inUse;
    protected bool m_loading;

    protected virtual void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview != null)
        {
            m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
            m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
            m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
            m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        }
        if (m_nview != null && m_nview.IsValid()) Load();
    }
    private void OnContainerChanged() { if (m_loading || !IsOwner()) return; Save(); }
    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", Convert.ToBase64String(pkg.GetArray()));
    }
    private bool Load()
    {
        string data = m_nview.GetZDO().GetString("items", "");
        if (string.IsNullOrEmpty(data)) return false;
        m_loading = true;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        m_loading = false;
        return true;
    }
    public Inventory GetInventory() => m_inventory;
    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var player = character as Player;
        if (player == null) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        if (!CheckAccess(player.GetPlayerID())) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return false; }
        if (IsInUse()) { character.Message(MessageHud.MessageType.Center, "$msg_inuse"); return false; }
        if (!Rpc.Send(m_nview, "RPC_RequestOpen", player.GetPlayerID())) RPC_OpenResponse(0L, true);
        return true;
    }
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (!granted) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        SetInUse(true);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public: return true;
            case PrivacySetting.Private: return m_piece == null || m_piece.GetCreator() == playerID;
            default: return true;
        }
    }
    public bool IsInUse() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 : m_inUse;
    public bool CanBeRemoved() => m_inventory.NrOfItems() == 0;
    public void SetInUse(bool inUse)
    {
        if (IsInUse() == inUse) return;
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
        if (inUse) m_openEffects.Create(transform.position, transform.rotation); else m_closeEffects.Create(transform.position, transform.rotation);
    }
    // The owner answers whether the chest may be opened, stacked into or emptied (not while someone else uses it).
    private void RPC_RequestOpen(long uid, long playerID) => Respond(uid, "RPC_OpenResponse", !IsInUse() && CheckAccess(playerID));
    private void RPC_RequestStack(long uid, long playerID) => Respond(uid, "RPC_StackResponse", CheckAccess(playerID));
    private void RPC_RequestTakeAll(long uid, long playerID) => Respond(uid, "RPC_TakeAllResponse", CheckAccess(playerID));
    private void Respond(long uid, string method, bool granted) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(uid, method, granted); }
    public bool StackAll() { var p = Player.m_localPlayer; if (p == null) return false; if (!Rpc.Send(m_nview, "RPC_RequestStack", p.GetPlayerID())) RPC_StackResponse(0L, true); return true; }
    private void RPC_StackResponse(long uid, bool granted)
    {
        var p = Player.m_localPlayer;
        if (p == null || !granted) return;
        int n = m_inventory.StackAll(p.GetInventory());
        if (n > 0) p.Message(MessageHud.MessageType.TopLeft, "$msg_stackall " + n);
    }
    public bool TakeAll(Humanoid character) { var p = character as Player; if (!Rpc.Send(m_nview, "RPC_RequestTakeAll", p != null ? p.GetPlayerID() : 0L)) RPC_TakeAllResponse(0L, true); return true; }
    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        var p = Player.m_localPlayer;
        if (p == null || !granted) return;
        p.GetInventory().MoveAll(m_inventory);
        m_onTakeAllSuccess?.Invoke();
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0) { if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject); }
    }
    public void DropAllItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToArray()) ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }
    public bool IsPlacedByPlayer() => m_piece != null && m_piece.IsPlacedByPlayer();
    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public EffectList m_removeEffect = new EffectList();
    protected Container m_container;
    protected ZNetView m_nview;
    private string m_ownerName = "";
    private long m_owner;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (m_nview != null && m_nview.IsValid()) { m_owner = m_nview.GetZDO().GetLong("owner", 0L); m_ownerName = m_nview.GetZDO().GetString("ownerName", ""); }
    }
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName; m_owner = ownerUID;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("ownerName", ownerName); m_nview.GetZDO().Set("owner", ownerUID); m_nview.GetZDO().Set("timeOfDeath", (long)Time.time); }
    }
    public long GetOwner() => m_owner;
    public bool IsOwner() { var p = Player.m_localPlayer; return p != null && p.GetPlayerID() == m_owner; }
    public string GetHoverText() => Localization.instance.Localize(m_text + " " + m_ownerName + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => m_text;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        var player = character as Player;
        if (player == null) return false;
        player.GetInventory().MoveAll(m_container.GetInventory());
        if (m_container.GetInventory().NrOfItems() == 0) OnTakeAllSuccess();
        return true;
    }
    // Everything was taken: the tombstone goes.
    private void OnTakeAllSuccess()
    {
        m_removeEffect.Create(transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }

    public string m_name = "Smelter";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    protected ZNetView m_nview;
    protected bool m_haveRoof;
    protected bool m_blockedSmoke;
    private readonly List<string> m_queue = new List<string>();
    private float m_fuel;
    private float m_bakeTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_fuel = m_nview.GetZDO().GetFloat("fuel", 0f);
            m_bakeTimer = m_nview.GetZDO().GetFloat("accTime", 0f);
            int n = m_nview.GetZDO().GetInt("queued", 0);
            for (int i = 0; i < n; i++) m_queue.Add(m_nview.GetZDO().GetString("item" + i, ""));
        }
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch != null) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
        if (m_emptyOreSwitch != null) { m_emptyOreSwitch.m_onUse = OnEmpty; m_emptyOreSwitch.m_onHover = OnHoverEmptyOre; }
        if (m_nview != null)
        {
            m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        }
        var wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed = (Action)Delegate.Combine(wear.m_onDestroyed, new Action(DropAllItems));
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }
    private void SaveQueue()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("queued", m_queue.Count);
        for (int i = 0; i < m_queue.Count; i++) m_nview.GetZDO().Set("item" + i, m_queue[i]);
    }
    private string OnHoverAddFuel() => Localization.instance.Localize(m_name + " ($piece_smelter_fuel: " + GetFuel() + "/" + m_maxFuel + ")");
    private string OnHoverAddOre() => Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")");
    private string OnHoverEmptyOre() => Localization.instance.Localize(m_name + " (" + GetProcessedQueueSize() + " $piece_smelter_ready)");
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) { foreach (var c in m_conversion) { item = user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name); if (item != null) break; } }
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return false; }
        if (!IsItemAllowed(item.m_dropPrefab)) { user.Message(MessageHud.MessageType.Center, "$msg_wontwork"); return false; }
        if (GetQueueSize() >= m_maxOre) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        user.GetInventory().RemoveItem(item, 1);
        if (!Rpc.Send(m_nview, "RPC_AddOre", item.m_dropPrefab.name, false)) RPC_AddOre(0L, item.m_dropPrefab.name, false);
        return true;
    }
    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null) return false;
        if (item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        user.GetInventory().RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        if (!Rpc.Send(m_nview, "RPC_AddFuel")) RPC_AddFuel(0L);
        return true;
    }
    private void RPC_AddOre(long sender, string name, bool fromQueue)
    {
        if (!IsItemAllowed(name) || GetQueueSize() >= m_maxOre) return;
        QueueOre(name);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }
    private void RPC_AddFuel(long sender)
    {
        if (GetFuel() > m_maxFuel - 1) return;
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }
    private bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item) { int n = GetProcessedQueueSize(); if (n <= 0) return false; DropAllProcessed(); return true; }
    private int m_processed;
    private string m_processedItem = "";
    public int GetProcessedQueueSize() => m_processed;
    private void DropAllProcessed() { if (m_processed > 0 && m_processedItem != "") Spawn(m_processedItem, m_processed); m_processed = 0; }
    public bool IsItemAllowed(GameObject item) => item != null && IsItemAllowed(item.name);
    public bool IsItemAllowed(string itemName) { foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == itemName) return true; return false; }
    private ItemConversion GetItemConversion(string itemName) { foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == itemName) return c; return null; }
    private void QueueOre(string name) { m_queue.Add(name); SaveQueue(); }
    private string GetQueuedOre() => m_queue.Count > 0 ? m_queue[0] : "";
    private void RemoveOneOre() { if (m_queue.Count > 0) m_queue.RemoveAt(0); SaveQueue(); }
    public int GetQueueSize() => m_queue.Count;
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", m_fuel) : m_fuel;
    private void SetFuel(float fuel) { m_fuel = fuel; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("fuel", fuel); }
    private float GetBakeTimer() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_accTime, m_bakeTimer) : m_bakeTimer;
    private void SetBakeTimer(float t) { m_bakeTimer = t; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("accTime", t); }
    public bool IsActive() => (m_maxFuel == 0 || GetFuel() > 0f) && m_queue.Count > 0 && (!m_requiresRoof || m_haveRoof) && !m_blockedSmoke;
    private void UpdateSmelter()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateRoof(); UpdateSmoke();
        if (!IsActive()) return;
        // a second of work (of the windmill's power): the fuel burns over the product's time, m_fuelPerProduct a product
        float work = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - work * m_fuelPerProduct / m_secPerProduct));
        float t = GetBakeTimer() + work;
        if (t >= m_secPerProduct)
        {
            t = 0f;
            string ore = GetQueuedOre();
            var conv = GetItemConversion(ore);
            RemoveOneOre();
            if (conv != null && conv.m_to != null) QueueProcessed(conv.m_to.gameObject.name);
        }
        SetBakeTimer(t);
    }
    private void QueueProcessed(string ore)
    {
        if (!m_spawnStack) { Spawn(ore, 1); return; }
        if (m_processedItem != ore && m_processed > 0) DropAllProcessed();
        m_processedItem = ore; m_processed++;
        if (m_processed >= 10) DropAllProcessed();
    }
    private void Spawn(string ore, int stack)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ore) : null;
        if (prefab == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        var go = UnityEngine.Object.Instantiate(prefab, at, m_outputPoint != null ? m_outputPoint.rotation : Quaternion.identity);
        var drop = go.GetComponent<ItemDrop>();
        if (drop != null) { ItemDrop.OnCreateNew(drop); drop.SetStack(stack); }
        m_produceEffects.Create(at, Quaternion.identity);
    }
    /// <summary>
    /// In this stub the roof is always present, and UpdateSmoke never reports blocked smoke.
    /// Valheim's Smelter checks for cover overhead and for a blocked smoke outlet. As a result,
    /// IsActive here never stops for m_requiresRoof or smoke, only for fuel or an empty queue.
    /// </summary>
    private void UpdateRoof() { m_haveRoof = true; }
    private void UpdateSmoke() { m_blockedSmoke = false; }
    public void DropAllItems()
    {
        foreach (var ore in m_queue) Spawn(ore, 1);
        m_queue.Clear(); SaveQueue();
        DropAllProcessed();
    }
}


public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    protected ZNetView m_nview;
    protected Piece m_piece;
    protected bool m_wet;
    private float m_fuel = -1f;
    private float m_lastTime;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_fuel = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", m_startFuel) : m_startFuel;
        m_lastTime = Time.time;
        if (m_nview != null) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", m_fuel) : m_fuel;
    public void SetFuel(float fuel) { m_fuel = Mathf.Clamp(fuel, 0f, m_maxFuel); if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("fuel", m_fuel); }
    public bool IsBurning() => m_infiniteFuel || (GetFuel() > 0f && !m_wet);
    private void UpdateFireplace()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float now = Time.time, dt = now - m_lastTime; m_lastTime = now;
        CheckWet();
        if (!m_infiniteFuel && IsBurning() && m_secPerFuel > 0f) SetFuel(GetFuel() - dt / m_secPerFuel);
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }
    /// <summary>
    /// The fire is never wet in this stub, unlike Valheim, where rain on an uncovered fire puts it
    /// out. IsBurning here depends only on fuel, unless m_infiniteFuel is set.
    /// </summary>
    private void CheckWet() { m_wet = false; }
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.Ceil(m_fuel) + "/" + (int)m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + (m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : ""));
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || !m_canRefill) return false;
        var inv = user.GetInventory();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!inv.HaveItem(fuel)) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel); return false; }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuel); return false; }
        inv.RemoveItem(fuel, 1);
        if (!Rpc.Send(m_nview, "RPC_AddFuel")) RPC_AddFuel(0L);
        return true;
    }
    private void RPC_AddFuel(long sender)
    {
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        return Interact(user, false, false);
    }
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }

    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 1;
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_canOvercookItems = true;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();
    public EffectList m_pickEffector = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    protected ZNetView m_nview;
    /// <summary>
    /// In this stub, slot contents and cook times exist only in these arrays and are never written
    /// to the ZDO. They aren't shared with other clients or kept across a reload, unlike Valheim's
    /// CookingStation.
    /// </summary>
    private string[] m_slotItems;
    private float[] m_slotTimes;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_slotItems = new string[Mathf.Max(1, m_slots.Length)];
        m_slotTimes = new float[m_slotItems.Length];
        for (int i = 0; i < m_slotItems.Length; i++) m_slotItems[i] = "";
        if (m_addFoodSwitch != null) m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }
    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;
    // The player puts food on (the item given, or the first the station cooks from the inventory).
    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
            foreach (var c in m_conversion) { item = c.m_from != null ? user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name) : null; if (item != null) break; }
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_nocookitems"); return false; }
        return UseItem(user, item);
    }
    // The player adds one of the fuel item.
    private bool OnAddFuelSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null) return false;
        if (item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        user.GetInventory().RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("fuel", GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        return true;
    }
    private ItemConversion GetItemConversion(string itemName) { foreach (var c in m_conversion) if (c.m_from != null && (c.m_from.gameObject.name == itemName || c.m_to.gameObject.name == itemName)) return c; return null; }
    public bool IsItemAllowed(string itemName) { foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == itemName) return true; return false; }
    private void UpdateCooking()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (m_slotItems[i] == "") continue;
            var conv = GetItemConversion(m_slotItems[i]);
            if (conv == null) continue;
            m_slotTimes[i] += 1f;
            if (m_slotItems[i] == conv.m_from.gameObject.name && m_slotTimes[i] > conv.m_cookTime) { m_slotItems[i] = conv.m_to.gameObject.name; m_doneEffect.Create(transform.position, Quaternion.identity); }
            else if (m_overCookedItem != null && m_slotItems[i] == conv.m_to.gameObject.name && m_slotTimes[i] > conv.m_cookTime * 2f) { m_slotItems[i] = m_overCookedItem.gameObject.name; m_overcookedEffect.Create(transform.position, Quaternion.identity); }
        }
    }
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (m_slotItems[i] == "") continue;
            var conv = GetItemConversion(m_slotItems[i]);
            if (conv != null && m_slotItems[i] == conv.m_from.gameObject.name) continue;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_slotItems[i]) : null;
            if (prefab != null) user.GetInventory().AddItem(prefab, 1);
            m_slotItems[i] = ""; m_slotTimes[i] = 0f;
            return true;
        }
        return OnAddFoodSwitch(m_addFoodSwitch, user, null);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name)) return false;
        for (int i = 0; i < m_slotItems.Length; i++)
            if (m_slotItems[i] == "") { m_slotItems[i] = item.m_dropPrefab.name; m_slotTimes[i] = 0f; user.GetInventory().RemoveOneItem(item); m_addEffect.Create(transform.position, Quaternion.identity); return true; }
        user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
        return false;
    }
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Ready is 3, as in Valheim, whose Fermenter also has a status for a barrel left exposed
    /// without cover, which stops fermenting. This stub has no such status, and GetStatus never
    /// checks cover.
    /// </summary>
    public enum Status { Empty, Fermenting, Ready = 3 }

    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public int m_producedItems = 4; }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    protected ZNetView m_nview;
    private string m_content = "";
    private long m_startTime;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) { m_content = m_nview.GetZDO().GetString("Content", ""); m_startTime = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L); }
    }
    private Status GetStatus()
    {
        if (string.IsNullOrEmpty(m_content)) return Status.Empty;
        long start = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_startTime, m_startTime) : m_startTime;
        return (Character.Now() - new System.DateTime(start)).TotalSeconds > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }
    public string GetHoverText() => Localization.instance.Localize(m_name + " (" + GetStatus() + ")");
    public string GetHoverName() => m_name;
    private ItemConversion GetItemConversion(string itemName) { foreach (var c in m_conversion) if (c.m_from != null && c.m_from.gameObject.name == itemName) return c; return null; }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetStatus() == Status.Ready)
        {
            var conv = GetItemConversion(m_content);
            if (conv != null && conv.m_to != null)
                for (int i = 0; i < conv.m_producedItems; i++) { var go = UnityEngine.Object.Instantiate(conv.m_to.gameObject, (m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up), Quaternion.identity); ItemDrop.OnCreateNew(go); }
            SetContent("");
            m_tapEffects.Create(transform.position, transform.rotation);
            return true;
        }
        if (GetStatus() == Status.Empty)
        {
            foreach (var c in m_conversion) { var item = user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name); if (item != null) return UseItem(user, item); }
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
        }
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null) return false;
        user.GetInventory().RemoveOneItem(item);
        SetContent(item.m_dropPrefab.name);
        m_addedEffects.Create(transform.position, transform.rotation);
        return true;
    }
    private void SetContent(string name)
    {
        m_content = name; m_startTime = Character.Now().Ticks;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("Content", name); m_nview.GetZDO().Set(ZDOVars.s_startTime, m_startTime); }
    }
}

public class Windmill : MonoBehaviour
{
    public float m_minPitch = 1f;
    public float m_maxPitch = 1.5f;
    public float m_maxVol = 1f;
    /// <summary>
    /// This stub always returns 1, so a Smelter linked to a windmill works at the same rate as one
    /// without. In Valheim, the output depends on the wind and on whether the mill is sheltered.
    /// </summary>
    public float GetPowerOutput() => 1f;
}

public class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 4;
    public ItemDrop m_spawnItem;
    public EffectList m_extractEffect = new EffectList();
    public Transform m_spawnPoint;
    protected ZNetView m_nview;
    protected ResourceRoot m_root;
    private int m_level;
    private float m_timer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt("level", 0);
        InvokeRepeating("UpdateTick", 1f, 1f);
    }
    private void UpdateTick()
    {
        if (m_root == null) foreach (var r in UnityEngine.Object.FindObjectsOfType<ResourceRoot>()) if (Vector3.Distance(r.transform.position, transform.position) < 10f) { m_root = r; break; }
        if (m_root == null || GetLevel() >= m_maxLevel) return;
        float product = (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_product, m_timer) : m_timer) + 1f;
        if (product >= m_secPerUnit && m_root.RemoveResource(1f)) { product = 0f; SetLevel(GetLevel() + 1); }
        m_timer = product;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_product, product);
    }
    private int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", m_level) : m_level;
    private void SetLevel(int level) { m_level = level; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level); }
    public string GetHoverText() => Localization.instance.Localize(m_name + " (" + GetLevel() + "/" + m_maxLevel + ")");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetLevel() <= 0 || m_spawnItem == null) return false;
        for (int i = 0; i < GetLevel(); i++) { var go = UnityEngine.Object.Instantiate(m_spawnItem.gameObject, m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up, Quaternion.identity); ItemDrop.OnCreateNew(go); }
        SetLevel(0);
        m_extractEffect.Create(transform.position, Quaternion.identity);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ResourceRoot : MonoBehaviour, Hoverable
{
    public string m_name = "$item_ancientroot";
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 1f;
    protected ZNetView m_nview;
    private float m_level = -1f;
    private long m_lastUpdate;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_level = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("level", m_maxLevel) : m_maxLevel;
        m_lastUpdate = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, Character.Now().Ticks) : Character.Now().Ticks;
        InvokeRepeating("UpdateTick", 1f, 1f);
    }
    private void UpdateTick()
    {
        float dt = (float)GetTimeSinceLastUpdate();
        m_lastUpdate = Character.Now().Ticks;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_lastTime, m_lastUpdate);
        SetLevel(Mathf.Min(m_maxLevel, GetLevel() + m_regenPerSec * dt));
    }
    private double GetTimeSinceLastUpdate() => (Character.Now() - new System.DateTime(m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, m_lastUpdate) : m_lastUpdate)).TotalSeconds;
    public float GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("level", m_level) : m_level;
    private void SetLevel(float level) { m_level = level; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level); }
    public bool CanDrain(float amount) => GetLevel() > amount;
    public bool RemoveResource(float amount) { if (!CanDrain(amount)) return false; SetLevel(GetLevel() - amount); return true; }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    protected ZNetView m_nview;
    /// <summary>
    /// Nothing in this stub ever raises m_level, so Interact always returns false and no honey is
    /// dropped. Valheim's Beehive fills with honey over time.
    /// </summary>
    private int m_level;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => Localization.instance.Localize(m_name + " (" + m_level + "/" + m_maxHoney + ")");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_level <= 0 || m_honeyItem == null) return false;
        for (int i = 0; i < m_level; i++) { var go = UnityEngine.Object.Instantiate(m_honeyItem.gameObject, transform.position + Vector3.up, Quaternion.identity); ItemDrop.OnCreateNew(go); }
        m_level = 0;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
