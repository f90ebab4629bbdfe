// The game's stand-in: Game placeholder (the world part owns it) with only what the characters part uses.
using System;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static event Action<GameObject> PlayerSpawned;
    public GameObject m_playerPrefab;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void RequestRespawn(float delay, bool afterDeath = false) { SpawnPlayer(Vector3.zero); }
    public GameObject SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null) return null;
        var go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        PlayerSpawned?.Invoke(go);
        return go;
    }
}
