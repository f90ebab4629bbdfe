// The game's stand-in: placeholder Inventory for the UI part until the characters part's lands.
using System.Collections.Generic;

public class Inventory
{
    public int GetWidth() => 0;
    public int GetHeight() => 0;
    public List<ItemDrop.ItemData> GetAllItems() => new List<ItemDrop.ItemData>();
    public ItemDrop.ItemData GetItemAt(int x, int y) => null;
    public bool RemoveItem(ItemDrop.ItemData item) => false;
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y) => false;
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false) => null;
}
