// The game's stand-in: ZSyncAnimation placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { }
    public void SetBool(string name, bool value) { }
    public void SetFloat(string name, float value) { }
    public void SetInt(string name, int value) { }
}
