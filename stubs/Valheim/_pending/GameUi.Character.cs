// The game's stand-in: placeholder Character for the UI part until the characters part's lands.
using UnityEngine;

public class Character : MonoBehaviour { }
