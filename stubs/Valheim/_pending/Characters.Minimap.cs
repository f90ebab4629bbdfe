// The game's stand-in: Minimap placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public class Minimap : MonoBehaviour { public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea } }
