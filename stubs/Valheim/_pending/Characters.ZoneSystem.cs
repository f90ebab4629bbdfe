// The game's stand-in: ZoneSystem placeholder (the world part owns it) with only what the characters part uses.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float GetGroundHeight(Vector3 p) => 0f;
}
