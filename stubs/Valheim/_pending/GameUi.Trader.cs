// The game's stand-in: placeholder Trader for the UI part until the characters part's lands.
using UnityEngine;

public class Trader : MonoBehaviour { }
