// The game's stand-in: EffectList placeholder (the world part owns it) with what the characters part uses.
using UnityEngine;

public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}
