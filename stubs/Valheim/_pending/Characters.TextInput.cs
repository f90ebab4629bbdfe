// The game's stand-in: TextInput placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public class TextInput : MonoBehaviour { public static TextInput instance; public void RequestText(TextReceiver sign, string topic, int charLimit) { } }
