// The game's stand-in: the characters' share of the world's start. The player's prefab (a Player with its
// network view, body, skills, equipment, tombstone and controller) is given to the Game, which spawns it at the world's
// spawn point as the game does once the world is up (and again after each death); each spawned player
// becomes the local player with the profile's id, name and saved data.
using UnityEngine;

internal static partial class GameWorld
{
    internal static GameObject PlayerPrefab { get; private set; }

    static partial void StartCharacters()
    {
        if (PlayerPrefab == null) PlayerPrefab = BuildPlayerPrefab();
        Game.PlayerSpawned -= OnPlayerSpawned;
        Game.PlayerSpawned += OnPlayerSpawned;
        if (Player.m_localPlayer != null) return;
        if (Game.instance != null)
        {
            Game.instance.m_playerPrefab = PlayerPrefab;
            Game.instance.RequestRespawn(0f);
        }
        else OnPlayerSpawned(Object.Instantiate(PlayerPrefab, Vector3.zero, Quaternion.identity));
    }

    private static GameObject BuildPlayerPrefab()
    {
        var holder = new GameObject("_PlayerPrefab");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var go = new GameObject("Player");
        go.transform.SetParent(holder.transform);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();   // not saved with the world (the profile keeps the player), so it stays in the scene wherever it goes
        var body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.95f, 0f); body.radius = 0.4f; body.height = 1.9f;
        go.AddComponent<Rigidbody>();
        go.AddComponent<Skills>();
        go.AddComponent<VisEquipment>().m_isPlayer = true;
        go.AddComponent<Player>().m_tombstone = PrefabHolder.transform.Find("Player_tombstone")?.gameObject;
        go.AddComponent<PlayerController>();
        return go;
    }

    private static void OnPlayerSpawned(GameObject go)
    {
        var player = go != null ? go.GetComponent<Player>() : null;
        if (player == null) return;
        if (go.transform.parent != null) go.transform.SetParent(null);
        if (!go.activeSelf) go.SetActive(true);
        player.SetLocalPlayer();
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null)
        {
            player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
            if (profile.m_playerData != null && profile.m_playerData.Length > 0) player.Load(new ZPackage(profile.m_playerData));
        }
        else player.SetPlayerID(1L, "Player");
        player.OnSpawned(profile != null && profile.m_firstSpawn);
        if (profile != null) profile.m_firstSpawn = false;
    }
}
