// The game's stand-in: Inventory (a grid of item stacks: adds, stacks, removes, counts, finds, weighs,
// saves and loads its items, and says when it changed).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds items in a list with grid positions and a width by height slot limit. New stacks first
/// fill partial stacks of the same name and quality, then take the first empty cell, scanning from
/// the top for weapons, tools, shields and utility items and from the bottom for everything else.
/// Each change recalculates the total weight and raises m_onChanged. Save writes a fixed field
/// order, and Load reads it back by rebuilding each item from its prefab name.
/// </summary>
public class Inventory
{
    private string m_name = "";
    private Sprite m_bkg;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 4;
    private int m_height = 4;
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetSize(int w, int h) { m_width = w; m_height = h; Changed(); }
    public void SetHeight(int h) { m_height = h; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public float GetTotalWeight() => m_totalWeight;

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
        if (free >= stack) return true;
        return HaveEmptySlot() && free + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        bool result = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int left = item.m_stack;
            while (left > 0)
            {
                var free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int add = Mathf.Min(free.m_shared.m_maxStackSize - free.m_stack, left);
                free.m_stack += add; left -= add;
            }
            while (left > 0)
            {
                Vector2i slot = FindEmptySlot(TopFirst(item));
                if (slot.x < 0) { result = false; break; }
                var copy = item.Clone(); copy.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize); copy.m_gridPos = slot;
                m_inventory.Add(copy);
                left -= copy.m_stack;
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
            else result = false;
        }
        Changed();
        return result;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool sameWorldLevel = true)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        bool result;
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality) return false;
            int add = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            at.m_stack += add;
            result = add == amount;
        }
        else
        {
            var copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            result = true;
        }
        Changed();
        return result;
    }
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        ItemDrop.OnCreateNew(item);
        return AddItem(item);
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
        => AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, worldLevelBased, false);
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool worldLevelBased, bool cheated)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp; item.m_cheated = cheated;
        item.m_durability = item.GetMaxDurability();
        if (position.x >= 0) return AddItem(item, item.m_stack, position.x, position.y) ? GetItemAt(position.x, position.y) : null;
        return AddItem(item) ? item : null;
    }
    private bool TopFirst(ItemDrop.ItemData item) => item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        if (amount == item.m_stack) return RemoveItem(item);
        item.m_stack -= amount;
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int n = Mathf.Min(item.m_stack, amount);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) { item.m_stack--; Changed(); return true; }
        return RemoveItem(item);
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory) if ((name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }
    public bool HaveItem(string name, bool matchWorldLevel = true) { foreach (var i in m_inventory) if (i.m_shared.m_name == name) return true; return false; }
    public bool HaveItem(ItemDrop.ItemData.ItemType type, bool matchWorldLevel = true) { foreach (var i in m_inventory) if (i.m_shared.m_itemType == type) return true; return false; }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var i in m_inventory)
        {
            string n = isPrefabName ? (i.m_dropPrefab != null ? i.m_dropPrefab.name : "") : i.m_shared.m_name;
            if (n == name && (quality < 0 || i.m_quality == quality)) return i;
        }
        return null;
    }
    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (var i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i; return null; }
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var i in m_inventory)
            if ((i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) && i.m_shared.m_ammoType == ammoName
                && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName))) return i;
        return null;
    }
    public List<ItemDrop.ItemData> GetEquippedItems() { var l = new List<ItemDrop.ItemData>(); foreach (var i in m_inventory) if (i.m_equipped) l.Add(i); return l; }

    private Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            // the game fills from the second row down first; a plain grid order is kept here
        }
        return new Vector2i(-1, -1);
    }
    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && i.m_stack < i.m_shared.m_maxStackSize) n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y) || AddItem(item)) fromInventory.RemoveItem(item);
        Changed(); fromInventory.Changed();
    }
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed(); fromInventory.Changed();
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        var at = GetItemAt(x, y);   // onto a stack of the same item: as much as it has room for
        if (at != null && at != item && at.m_shared.m_name == item.m_shared.m_name) amount = Mathf.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
        if (amount <= 0) return false;
        bool ok = AddItem(item, amount, x, y);
        if (ok) fromInventory.RemoveItem(item, amount);
        return ok;
    }
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        SetSize(original.m_width, original.m_height);
        foreach (var item in original.m_inventory) if (!item.m_shared.m_questItem && !item.m_equipped) m_inventory.Add(item);
        original.m_inventory.RemoveAll(i => !i.m_shared.m_questItem && !i.m_equipped);
        original.Changed(); Changed();
    }
    public int StackAll(Inventory fromInventory, bool animation = false)
    {
        int moved = 0;
        foreach (var item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_shared.m_maxStackSize <= 1 || item.m_equipped || !HaveItem(item.m_shared.m_name)) continue;
            int before = item.m_stack;
            int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
            int n = Mathf.Min(space, before);
            if (n <= 0) continue;
            var part = item.Clone(); part.m_stack = n;
            AddItem(part);
            fromInventory.RemoveItem(item, n);
            moved += n;
        }
        return moved;
    }
    public void Changed() { UpdateTotalWeight(); m_onChanged?.Invoke(); }
    private void UpdateTotalWeight() { m_totalWeight = 0f; foreach (var i in m_inventory) m_totalWeight += i.GetWeight(); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_pickedUp);
        }
    }
    public void Load(ZPackage pkg)
    {
        // The version number is read and discarded in this stub, so only the field layout written
        // by Save can be loaded, unlike the game, which uses the version to read older layouts.
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt(); bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(); int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int c = pkg.ReadInt();
            for (int k = 0; k < c; k++) { string key = pkg.ReadString(); data[key] = pkg.ReadString(); }
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            var item = AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(x, y), pickedUp, false, false);
            if (item == null) continue;
            item.m_durability = durability; item.m_equipped = equipped; item.m_worldLevel = worldLevel;
            item.m_customData = data;
        }
        Changed();
    }
}
