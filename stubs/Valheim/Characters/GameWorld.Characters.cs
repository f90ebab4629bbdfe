// The game's stand-in: the characters' share of the world's start: the local Player is spawned with its
// inventory, skills and equipment slots, as the game does once the world is up.
using UnityEngine;

internal static partial class GameWorld
{
    internal static Player LocalPlayer => Player.m_localPlayer;

    static partial void StartCharacters()
    {
        if (Player.m_localPlayer != null) return;
        var go = new GameObject("Player");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Skills>();
        go.AddComponent<VisEquipment>();
        var player = go.AddComponent<Player>();
        go.SetActive(true);
        Player.m_localPlayer = player;
        player.SetPlayerID(1L, "Player");
        player.OnSpawned(false);
    }
}
