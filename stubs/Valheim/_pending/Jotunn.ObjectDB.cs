// The game's stand-in: ObjectDB placeholder for the Jotunn replacement (the world part owns it).
using System.Collections.Generic;
using UnityEngine;
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.Find(g => g != null && g.name == name);
}
