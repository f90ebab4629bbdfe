// The game's stand-in: ObjectDB placeholder (another part owns it) with only what the characters part uses.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se; return null; }
    public GameObject GetItemPrefab(string name) { foreach (var g in m_items) if (g != null && g.name == name) return g; return null; }
    public GameObject GetItemPrefab(int hash) { foreach (var g in m_items) if (g != null && g.name.GetStableHashCode() == hash) return g; return null; }
    public List<Recipe> m_recipes = new List<Recipe>();
}
