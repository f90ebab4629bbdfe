// The game's stand-in: MessageHud placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showInChat = false) { }
}
