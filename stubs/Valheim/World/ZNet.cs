// The game's stand-in: ZNet, the network of a one-machine world: this machine is the server, and the
// local player is its one peer. Net time runs with the frames; ZNetPeer, ZRpc, the socket, PlayerInfo,
// World (the world's file, name and seed) and the backend kind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum OnlineBackendType { Steamworks, None = 3 }

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
        public long m_uid;
    }

    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.None;
    private static bool m_isServer = true, m_openServer, m_publicServer, m_online;
    private static string m_serverName = "", m_serverPassword = "";
    private static World m_world;
    public static World World => m_world;
    internal static bool s_dedicated;
    public static bool m_loadError;

    private double m_netTime = 2340.0;   // a fresh world: the morning of its first day
    private Vector3 m_referencePosition;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly List<string> m_adminList = new List<string>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;
    private ZNetPeer m_localPeer;

    private void Awake()
    {
        instance = this;
        if (m_world == null) m_world = World.GetCreateWorld("World", FileHelpers.FileSource.Local);
        m_zdoMan = ZDOMan.instance ?? new ZDOMan(32);
        m_routedRpc = ZRoutedRpc.instance ?? new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        m_localPeer = new ZNetPeer(new ZSocket("127.0.0.1"), false) { m_uid = ZDOMan.GetSessionID(), m_playerName = "Player" };
        m_peers.Add(m_localPeer);
        m_localPeer.m_rpc.Register("Save", RPC_Save);
        LoadWorld();
    }
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance?.ShutDown();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save) SaveWorld(true);
        ZNetScene.instance?.Shutdown();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
        var player = LocalCharacter();
        if (player != null) m_referencePosition = player.transform.position;
        m_localPeer.m_refPos = m_referencePosition;
        UpdatePlayerList();
    }
    // the local player's character: the object whose ZDO the peer names
    private GameObject LocalCharacter()
    {
        if (m_localPeer.m_characterID.IsNone()) FindLocalCharacter();
        if (m_localPeer.m_characterID.IsNone() || ZNetScene.instance == null) return null;
        return ZNetScene.instance.FindInstance(m_localPeer.m_characterID);
    }
    // the local player, once the characters part has made it (Player.m_localPlayer)
    private void FindLocalCharacter()
    {
        var f = typeof(ZNet).Assembly.GetType("Player")?.GetField("m_localPlayer", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var nview = (f?.GetValue(null) as Component)?.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) m_localPeer.m_characterID = nview.GetZDO().m_uid;
    }
    internal void SetLocalCharacter(ZDOID id, string playerName)
    {
        m_localPeer.m_characterID = id;
        if (!string.IsNullOrEmpty(playerName)) m_localPeer.m_playerName = playerName;
    }
    private void UpdatePlayerList()
    {
        m_players.Clear();
        foreach (var p in m_peers)
            m_players.Add(new PlayerInfo { m_name = p.m_playerName, m_host = p.m_socket.GetHostName(), m_characterID = p.m_characterID, m_publicPosition = true, m_position = p.m_refPos, m_uid = p.m_uid });
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public double GetTimeSeconds() => m_netTime;
    internal static double Now => instance != null ? instance.m_netTime : 0.0;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public void SetNetTime(double time) => m_netTime = time;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => s_dedicated;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || IsAdmin(m_localPeer.m_socket.GetHostName());
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) { foreach (var p in m_peers) if (p.m_uid == uid) return p; return null; }
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Count > 0 ? m_peers[0] : null;
    public int GetNrOfPlayers() => m_peers.Count;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public World GetWorld() => m_world;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; m_localPeer.m_refPos = pos; }

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server; m_openServer = openServer; m_publicServer = publicServer;
        m_serverName = serverName; m_serverPassword = password; m_world = world;
    }
    public static void ResetServerHost() { m_online = false; }

    private const int c_worldVersion = 1;
    // the world's file, read when the world starts: its time, its objects, its zones and keys
    private void LoadWorld()
    {
        try
        {
            string path = m_world.GetDBPath();
            if (!File.Exists(path)) return;
            var pkg = new ZPackage(File.ReadAllBytes(path));
            int version = pkg.ReadInt();
            m_netTime = pkg.ReadDouble();
            m_zdoMan.LoadWorld(pkg, version);
            m_pendingZones = pkg;
        }
        catch (Exception e) { ZLog.LogWarning("Loading the world failed: " + e.Message); m_loadError = true; }
    }
    private ZPackage m_pendingZones;   // the zones' part, for the ZoneSystem when it wakes
    internal ZPackage TakeZoneData() { var p = m_pendingZones; m_pendingZones = null; return p; }
    // the world's save: the net time, every persistent ZDO, the zones, written beside the world
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        // The sync flag is ignored, so the file is always written before this returns. The game's
        // SaveWorld runs a save that is not sync on a background thread.
        if (m_world == null) return;
        SaveOtherPlayerProfiles();
        try
        {
            Directory.CreateDirectory(World.GetWorldSavePath(m_world.m_fileSource));
            var pkg = new ZPackage();
            pkg.Write(c_worldVersion);
            pkg.Write(m_netTime);
            m_zdoMan.Save(pkg);
            ZoneSystem.instance?.Save(pkg);
            File.WriteAllBytes(m_world.GetDBPath(), pkg.GetArray());
            m_world.SaveWorldMetaData();
        }
        catch (Exception e) { ZLog.LogWarning("Saving the world failed: " + e.Message); }
    }
    // a save asked for (the console's "save"): the request reaches the server as an RPC
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (sync) SaveWorld(true); else m_localPeer.m_rpc.Invoke("Save");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Save(ZRpc rpc) => SaveWorld(false);
    // every player saves its character: the server asks them all
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveOtherPlayerProfiles() => ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SavePlayerProfile");
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public long m_playerID;

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Close();
}

// the loopback socket of the local peer
public class ZSocket : ISocket
{
    private readonly string m_host;
    public ZSocket(string host) { m_host = host; }
    public string GetHostName() => m_host;
    /// <summary>
    /// This stub socket always reports itself connected, and Close does nothing. The game's ZSocket
    /// wraps a real network connection.
    /// </summary>
    public bool IsConnected() => true;
    public void Close() { }
}

// a direct RPC channel to one peer: on one machine it calls the handlers registered on it
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    public ZRpc(ISocket socket) { m_socket = socket; }
    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(_ => f(this));
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>((_, a) => f(this, a));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>((_, a, b) => f(this, a, b));
    public void Invoke(string method, params object[] parameters)
    {
        // This calls the registered handler directly, on this machine. The game's ZRpc serialises
        // the call and sends it over the socket to the remote end. A name with no handler is
        // silently dropped here.
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var m)) m.Invoke(0L, parameters);
    }
}

public class World
{
    public string m_name = "";
    public string m_worldName = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public string m_fileName = "";

    public World() { }
    public World(string name, string seed)
    {
        m_name = name; m_worldName = name; m_fileName = name; m_seedName = seed;
        m_seed = seed.GetStableHashCode();
        m_uid = ((long)name.GetStableHashCode() << 32) ^ (uint)seed.GetStableHashCode();
    }
    public static string GetWorldSavePath(FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local) => SaveSystem.GetWorldsSaveRootPath(fileSource);
    public string GetDBPath() => Path.Combine(GetWorldSavePath(m_fileSource), m_fileName + ".db");
    public string GetMetaPath() => Path.Combine(GetWorldSavePath(m_fileSource), m_fileName + ".fwl");
    // the world of that name: read from its file, or made (with a seed of its name) and saved
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        var w = new World(name, name) { m_fileSource = source };
        try
        {
            string meta = w.GetMetaPath();
            if (File.Exists(meta))
            {
                var pkg = new ZPackage(File.ReadAllBytes(meta));
                w.m_name = pkg.ReadString(); w.m_seedName = pkg.ReadString(); w.m_seed = pkg.ReadInt(); w.m_uid = pkg.ReadLong();
            }
            else w.SaveWorldMetaData();
        }
        catch (Exception e) { ZLog.LogWarning("World file of " + name + ": " + e.Message); }
        return w;
    }
    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(GetWorldSavePath(m_fileSource));
        var pkg = new ZPackage();
        pkg.Write(m_name); pkg.Write(m_seedName); pkg.Write(m_seed); pkg.Write(m_uid);
        File.WriteAllBytes(GetMetaPath(), pkg.GetArray());
    }
}

// where the game keeps its saves: the folder given after -savedir on the game's command line, else the player's data folder
public static class SaveSystem
{
    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source) => Path.Combine(SaveDataPath, source == FileHelpers.FileSource.Legacy ? "worlds" : "worlds_local");
    public static string GetCharactersSaveRootPath(FileHelpers.FileSource source) => Path.Combine(SaveDataPath, source == FileHelpers.FileSource.Legacy ? "characters" : "characters_local");
    private static string SaveDataPath
    {
        get
        {
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.FindIndex(a, x => string.Equals(x, "-savedir", StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < a.Length ? Path.GetFullPath(a[i + 1]) : Application.persistentDataPath;
        }
    }
}
