// The game's stand-in: ObjectDB (the item prefabs, recipes and status effects, by name and hash; Awake
// files them, CopyOtherDB takes another database's lists) and Recipe.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public class Tooltip { }

    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    // the lists of another database (the menu's, in the game) become this one's
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var go in m_items) if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
        m_terrainOps.Clear(); m_terrainOpsByHash.Clear();
        var sources = new List<GameObject>(m_items);
        if (ZNetScene.instance != null) { sources.AddRange(ZNetScene.instance.m_prefabs); sources.AddRange(ZNetScene.instance.m_nonNetViewPrefabs); }
        foreach (var go in sources)
        {
            var op = go != null ? go.GetComponentInChildren<TerrainOp>(true) : null;
            if (op != null) { m_terrainOps.Add(op); m_terrainOpsByHash[op.gameObject.name.GetStableHashCode()] = op; }
        }
    }
    internal void Refresh() => UpdateRegisters();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var go) && go != null) return go;
        foreach (var g in m_items) if (g != null && g.name.GetStableHashCode() == hash) { m_itemByHash[hash] = g; return g; }
        return null;
    }
    public bool TryGetTerrainOp(int hash, out TerrainOp op) => m_terrainOpsByHash.TryGetValue(hash, out op) && op != null;
    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects) if (se != null && se.name.GetStableHashCode() == nameHash) return se;
        return null;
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
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        // This stub ignores quality, the one-ingredient flag and the inventory, and singleReqItem
        // stays null. need is the sum of every requirement's m_amount times craftMultiplier:
        // requirements of 2 and 3 with a multiplier of 2 give 10. The game's recipes also scale
        // requirements with the quality level.
        need = 0; singleReqItem = null;
        foreach (var r in m_resources) need += r.m_amount * craftMultiplier;
        return m_amount * craftMultiplier;
    }
}
