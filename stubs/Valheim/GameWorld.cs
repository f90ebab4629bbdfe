// The game's stand-in: the host's door into it. Start brings up the start menu the way the game does once
// the mod loader has run; EnterWorld then starts the world from it, unless a plug-in already did (its
// singletons and their Awake, the world, a local Player, the HUD); TypeLine passes a line typed by the
// player to the game's console. Each part of the stand-in adds its share
// through the partial hooks below.
using System;

internal static partial class GameWorld
{
    internal static bool Started { get; private set; }

    internal static void Start()
    {
        if (Started) return;
        Started = true;
        StartWorld();        // the start menu, with the game's prefabs (World/ files)
    }

    internal static bool InMenu => FejdStartup.instance != null;

    internal static void EnterWorld()
    {
        if (InMenu) FejdStartup.instance.StartWorld();   // network, scene, object database, zones, environment
        StartCharacters();   // the local Player (Characters/ files)
        StartUi();           // HUD, map, inventory screen, console (Ui/ files)
    }

    internal static bool TypeLine(string line)
    {
        bool taken = false;
        TypeConsole(line, ref taken);
        return taken;
    }

    static partial void StartWorld();
    static partial void StartCharacters();
    static partial void StartUi();
    static partial void TypeConsole(string line, ref bool taken);
}
