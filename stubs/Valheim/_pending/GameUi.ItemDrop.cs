// The game's stand-in: placeholder ItemDrop and ItemData for the UI part until the characters part's land.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData { public int m_stack = 1; }
}
