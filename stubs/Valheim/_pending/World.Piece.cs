// The game's stand-in: Piece placeholder (the characters part owns it) with only what the world part uses.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public int GetAmount(int qualityLevel) => m_amount; }
}
