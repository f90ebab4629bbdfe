// The game's stand-in: CraftingStation placeholder (the characters part owns it) with only what the world part uses.
using UnityEngine;

public class CraftingStation : MonoBehaviour { }
