// The game's stand-in: Game (the running session: the player's profile, the world's difficulty
// rates, spawning and respawning the local player, waking sleepers in the morning, logout), PlayerProfile (the character's file),
// FejdStartup (the start menu's part: LoadMainScene).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_skillGainRate = 1f, m_foodRate = 1f, m_eitrRate = 1f, m_carryWeightRate = 1f;
    private static string s_profileFilename = "";
    private static FileHelpers.FileSource s_profileFileSource = FileHelpers.FileSource.Local;
    public static bool m_shuttingDown;
    public static event Action<GameObject> PlayerSpawned;   // the characters part makes it the local player

    public GameObject m_playerPrefab;
    public float m_worldLevelMineHPMultiplier = 2f;
    public float m_respawnLoadDuration = 8f;
    private PlayerProfile m_playerProfile;
    private bool m_requestRespawn, m_respawnAfterDeath, m_firstSpawn = true;
    private float m_respawnWait;
    private GameObject m_localPlayer;

    private void Awake()
    {
        instance = this;
        m_shuttingDown = false;
        if (string.IsNullOrEmpty(s_profileFilename)) s_profileFilename = "Player";
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileFileSource);
        m_playerProfile.Load();
    }
    private void Start()
    {
        ZRoutedRpc.instance?.Register("SavePlayerProfile", RPC_SavePlayerProfile);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public float m_saveInterval = 1200f;
    private float m_saveTimer;
    private void Update()
    {
        // the local player has died: after a while it comes back at the spawn point
        var local = Player.m_localPlayer;
        if (local != null && m_firstSpawn && !m_requestRespawn) RequestRespawn(0f, false);   // the first spawn: at the logout point or the world's start
        if (local != null && local.IsDead() && !m_requestRespawn) RequestRespawn(10f, true);
        if (m_requestRespawn) UpdateRespawn(Time.deltaTime);
        UpdateSleeping();
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer >= m_saveInterval)
        {
            m_saveTimer = 0f;
            SavePlayerProfile(false);
            ZNet.instance?.Save(false);
        }
    }
    // the server's part of sleeping: when every player lies asleep the time skips to the morning, then the sleepers wake
    private bool m_sleeping;
    private void UpdateSleeping()
    {
        var env = EnvMan.instance;
        if (env == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (m_sleeping)
        {
            if (env.IsTimeSkipping()) return;
            m_sleeping = false;
            foreach (var p in Player.GetAllPlayers().ToArray()) if (p.IsSleeping()) { p.SetSleeping(false); p.AttachStop(); }
        }
        else if (EveryoneSleeping()) { env.SkipToMorning(); m_sleeping = true; }
    }
    private static bool EveryoneSleeping()
    {
        var all = Player.GetAllPlayers();
        foreach (var p in all) if (!p.InBed()) return false;
        return all.Count > 0;
    }
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true; m_respawnAfterDeath = afterDeath; m_respawnWait = -delay;
    }
    private void UpdateRespawn(float dt)
    {
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt)) return;
        m_requestRespawn = false;
        var local = Player.m_localPlayer;
        if (local != null)
        {
            // the same character stands up again at the spawn point
            local.transform.position = point;
            local.OnSpawned(false);
            m_firstSpawn = false;
            SetLocalPlayerObject(local.gameObject);
            PlayerSpawned?.Invoke(local.gameObject);
        }
        else SpawnPlayer(point);
    }
    // where the player comes back: the bed of the profile, else the world's start (the ground at 0,0)
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = false;
        // In this stub, when there is no bed point and no usable logout point, the player goes to
        // the ground height at the world's origin as soon as the delay has run out. The game
        // instead looks up its start location and waits until the area around the point is ready.
        if (m_playerProfile.HaveCustomSpawnPoint()) point = m_playerProfile.GetCustomSpawnPoint();
        else if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint()) { point = m_playerProfile.GetLogoutPoint(); usedLogoutPoint = true; }
        else { point = Vector3.zero; point.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : 0f; }
        ZNet.instance?.SetReferencePosition(point);
        return m_respawnWait >= 0f;
    }
    public GameObject SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null) return null;
        var go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        m_localPlayer = go;
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) ZNet.instance?.SetLocalCharacter(nview.GetZDO().m_uid, m_playerProfile.GetName());
        m_firstSpawn = false;
        PlayerSpawned?.Invoke(go);
        return go;
    }
    internal void SetLocalPlayerObject(GameObject go)
    {
        m_localPlayer = go;
        var nview = go != null ? go.GetComponent<ZNetView>() : null;
        if (nview != null && nview.GetZDO() != null) ZNet.instance?.SetLocalCharacter(nview.GetZDO().m_uid, m_playerProfile.GetName());
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) { s_profileFilename = filename; s_profileFileSource = fileSource; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (setLogoutPoint && m_localPlayer != null) m_playerProfile.SetLogoutPoint(m_localPlayer.transform.position);
        m_playerProfile.Save();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SavePlayerProfile(long sender) => SavePlayerProfile(false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true);
        ZNet.instance?.Shutdown(save);
        if (changeToStartScene) GameWorld.UnloadMainScene();
    }
}

// the character's file: id, name, spawn and logout points, and the data the game keeps per world
public class PlayerProfile
{
    private readonly string m_filename;
    private readonly FileHelpers.FileSource m_fileSource;
    private string m_playerName = "Stranger";
    private long m_playerID;
    public bool m_firstSpawn = true;
    private Vector3? m_customSpawn, m_logoutPoint, m_deathPoint;
    private Vector3 m_homePoint;
    public byte[] m_playerData;
    public readonly Dictionary<string, float> m_playerStats = new Dictionary<string, float>();

    public void SetDeathPoint(Vector3 point) => m_deathPoint = point;
    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = string.IsNullOrEmpty(filename) ? "Player" : filename;
        m_fileSource = fileSource;
        // The ID follows from the file name's hash, so the same name always gives the same ID. It
        // is masked to a non-negative value and then raised by one, so it is never zero. The game
        // instead gives a new profile a generated unique ID.
        m_playerID = ((long)m_filename.GetStableHashCode() & 0x7FFFFFFFL) + 1L;
    }
    public static string GetCharacterFolderPath(FileHelpers.FileSource source = FileHelpers.FileSource.Local) => SaveSystem.GetCharactersSaveRootPath(source);
    public string GetPath() => Path.Combine(GetCharacterFolderPath(m_fileSource), m_filename + ".fch");
    public static bool HaveProfile(string name) => File.Exists(Path.Combine(GetCharacterFolderPath(FileHelpers.FileSource.Local), name + ".fch")) || File.Exists(Path.Combine(GetCharacterFolderPath(FileHelpers.FileSource.Legacy), name + ".fch"));
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_customSpawn.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawn ?? Vector3.zero;
    public Vector3 GetHomePoint() => m_homePoint;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;

    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(GetCharacterFolderPath(m_fileSource));
            var pkg = new ZPackage();
            // The layout written here has no version number, no hash and no per-world data, unlike
            // the game's character file.
            pkg.Write(m_playerName); pkg.Write(m_playerID); pkg.Write(m_firstSpawn);
            WriteV(pkg, m_customSpawn); WriteV(pkg, m_logoutPoint); WriteV(pkg, m_deathPoint);
            pkg.Write(m_playerData ?? new byte[0]);
            pkg.Write(m_playerStats.Count); foreach (var kv in m_playerStats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            File.WriteAllBytes(GetPath(), pkg.GetArray());
            return true;
        }
        catch (Exception e) { ZLog.LogWarning("Saving the profile failed: " + e.Message); return false; }
    }
    public bool Load()
    {
        try
        {
            if (!File.Exists(GetPath())) return false;
            var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
            m_playerName = pkg.ReadString(); m_playerID = pkg.ReadLong(); m_firstSpawn = pkg.ReadBool();
            m_customSpawn = ReadV(pkg); m_logoutPoint = ReadV(pkg); m_deathPoint = ReadV(pkg);
            m_playerData = pkg.ReadByteArray();
            if (m_playerData.Length == 0) m_playerData = null;
            int n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_playerStats[pkg.ReadString()] = pkg.ReadSingle();
            return true;
        }
        catch (Exception e) { ZLog.LogWarning("Loading the profile failed: " + e.Message); return false; }
    }
    private static void WriteV(ZPackage pkg, Vector3? v) { pkg.Write(v.HasValue); if (v.HasValue) pkg.Write(v.Value); }
    private static Vector3? ReadV(ZPackage pkg) => pkg.ReadBool() ? pkg.ReadVector3() : (Vector3?)null;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private bool m_startingWorld;
    private void Awake()
    {
        instance = this;
        SetupObjectDB();
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    // the menu's database is a copy of the game's
    private void SetupObjectDB()
    {
        var db = GetComponent<ObjectDB>();
        if (db != null && GameWorld.GameDB != null) db.CopyOtherDB(GameWorld.GameDB);
    }
    internal void StartWorld() { m_startingWorld = true; LoadMainScene(); }
    // the menu's start of a world: the main scene loads
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMainScene()
    {
        if (!m_startingWorld) return;
        m_startingWorld = false;
        GameWorld.LoadMainScene();
    }
}
