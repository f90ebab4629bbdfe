// The game's stand-in: placeholder ItemDrop and ItemData for the UI part until the characters part's land.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public string m_name = ""; public string m_description = ""; public int m_maxStackSize = 1; public int m_maxQuality = 1; }
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public Sprite GetIcon() => null;
    }
    public ItemData m_itemData = new ItemData();
}
