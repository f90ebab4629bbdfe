// The game's stand-in: placeholder Player for the UI part until the characters part's lands.
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}
