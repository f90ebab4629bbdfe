// The game's stand-in: ItemDrop placeholder (the characters part owns it) with only what the world part uses.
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
