// The game's stand-in: placeholder Piece for the UI part until the characters part's lands.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int GetAmount(int qualityLevel) => 0; }
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
}
