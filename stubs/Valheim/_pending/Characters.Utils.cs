// The game's stand-in: Utils placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf("(Clone)"); return i >= 0 ? name.Substring(0, i) : name; }
}
