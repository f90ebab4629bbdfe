// The game's stand-in: placeholder Recipe for the UI part until the characters part's lands.
using Object = UnityEngine.Object;

public class Recipe : Object { }
