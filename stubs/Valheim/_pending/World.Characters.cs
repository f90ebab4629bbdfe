// The game's stand-in: placeholders of the characters part's types (ItemDrop, StatusEffect, Piece,
// CraftingStation) with only what the world part uses; the characters part owns them.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophie, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        public class SharedData { public string m_name = ""; public ItemType m_itemType; }
        public SharedData m_shared = new SharedData();
    }
}
public class StatusEffect : ScriptableObject { }
public class CraftingStation : MonoBehaviour { }
public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public int GetAmount(int qualityLevel) => m_amount; }
}
