// The game's stand-in: SmokeSpawner placeholder (the world part owns it) with only what the characters part uses.
using UnityEngine;

public class SmokeSpawner : MonoBehaviour { public bool IsBlocked() => false; }
