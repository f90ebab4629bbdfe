// The game's stand-in: placeholder Piece for the UI part until the characters part's lands.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement { }
}
