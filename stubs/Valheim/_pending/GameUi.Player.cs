// The game's stand-in: placeholder Player for the UI part until the characters part's lands.
using System.Collections.Generic;
using UnityEngine;

public class Player : Character
{
    public class Food { public string m_name = ""; public ItemDrop.ItemData m_item; public float m_time; public float m_health; }
    public static Player m_localPlayer;
    public Inventory GetInventory() => null;
    public List<Food> GetFoods() => new List<Food>();
    public long GetPlayerID() => 0L;
    public string GetPlayerName() => "";
    public GameObject GetHoverObject() => null;
    public Character GetHoverCreature() => null;
    public bool InPlaceMode() => false;
    public Piece GetSelectedPiece() => null;
    public void GetAvailableRecipes(ref List<Recipe> available) { }
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) => false;
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1) { }
}
