// The game's stand-in: PlayerProfile placeholder (the world part owns it) with only what the characters part uses.
using UnityEngine;

public class PlayerProfile
{
    public bool m_firstSpawn = true;
    public byte[] m_playerData;
    public string GetName() => "Stranger";
    public long GetPlayerID() => 1L;
    public void SetDeathPoint(Vector3 point) { }
}
