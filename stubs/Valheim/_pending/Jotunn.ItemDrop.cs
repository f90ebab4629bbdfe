// The game's stand-in: ItemDrop, Recipe, StatusEffect, Piece, PieceTable and CraftingStation placeholders for the Jotunn replacement (other parts own them).
using System.Collections.Generic;
using UnityEngine;
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public PieceTable m_buildPieces;
        }
    }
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
}
public class StatusEffect : ScriptableObject { public string m_name = ""; }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
}
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
}
