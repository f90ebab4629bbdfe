// The game's stand-in: ZInput placeholder (the world part owns it) with only what the characters part uses.
using UnityEngine;

public class ZInput
{
    public static bool GetButton(string name) => false;
    public static bool GetButtonDown(string name) => false;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}
