// The game's stand-in: placeholders of the world and UI parts' types (StringExtensionMethods, ObjectDB,
// MessageHud, ZNetScene) with only what the characters part uses.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se; return null; }
    public GameObject GetItemPrefab(string name) { foreach (var g in m_items) if (g != null && g.name == name) return g; return null; }
    public GameObject GetItemPrefab(int hash) { foreach (var g in m_items) if (g != null && g.name.GetStableHashCode() == hash) return g; return null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showInChat = false) { }
}

public class Localization
{
    public static Localization instance = new Localization();
    public string Localize(string text) => text;
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { }
    public void SetBool(string name, bool value) { }
    public void SetFloat(string name, float value) { }
    public void SetInt(string name, int value) { }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf("(Clone)"); return i >= 0 ? name.Substring(0, i) : name; }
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

public partial class ObjectDB { public List<Recipe> m_recipes = new List<Recipe>(); }

public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    public static Biome FindBiome(Vector3 point) => Biome.Meadows;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public void Show(Container container, int activeGroup = 1) { }
    public static bool IsVisible() => false;
}

public class DropTable
{
    public List<GameObject> GetDropList() => new List<GameObject>();
}

public class Minimap : MonoBehaviour { public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea } }
public class StoreGui : MonoBehaviour { public static StoreGui instance; public void Show(Trader trader) { } }
public class TextInput : MonoBehaviour { public static TextInput instance; public void RequestText(TextReceiver sign, string topic, int charLimit) { } }
