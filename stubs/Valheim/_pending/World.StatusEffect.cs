// The game's stand-in: StatusEffect placeholder (the characters part owns it) with only what the world part uses.
using UnityEngine;

public class StatusEffect : ScriptableObject { }
