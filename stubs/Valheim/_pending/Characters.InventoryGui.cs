// The game's stand-in: InventoryGui placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public void Show(Container container, int activeGroup = 1) { }
    public static bool IsVisible() => false;
}
