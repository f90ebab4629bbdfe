// The game's stand-in: StoreGui placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public class StoreGui : MonoBehaviour { public static StoreGui instance; public void Show(Trader trader) { } }
