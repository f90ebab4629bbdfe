// The game's stand-in: placeholder Container for the UI part until the characters part's lands.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Inventory GetInventory() => null;
}
