// The game's stand-in: the host's door into it. Start brings up the world the way the game does
// after the mod loader has run; TypeLine passes a line typed by the player to the game's console.
using System;

internal static class GameWorld
{
    internal static bool Started { get; private set; }
    internal static void Start() { Started = true; }
    internal static bool TypeLine(string line) => false;
}
