// The game's stand-in: the world part of the start, as the game goes: the start menu (FejdStartup and
// its object database, a copy of the game's) comes up first; starting a world (the player's, or one a plug-in
// sets up from the menu: profile, world, server, LoadMainScene) then unloads it and
// loads the main scene, whose singletons stand on one object (the network as server, the scene with
// its prefabs, the object database, zones, environment, the session...) so each Awake runs with the
// prefab lists filled. The vanilla prefabs stand in a hidden holder.
using System.Collections.Generic;
using UnityEngine;

internal static partial class GameWorld
{
    internal static GameObject Menu { get; private set; }
    internal static GameObject Main { get; private set; }
    internal static GameObject PrefabHolder { get; private set; }
    private static List<GameObject> s_netPrefabs, s_otherPrefabs, s_items;
    private static ObjectDB s_gameDB;
    private static ZoneSystem.ZoneLocation s_startTemple;   // the game's own database, as shipped: what the menu copies

    static partial void StartWorld()
    {
        ZInput.Initialize();
        PrefabHolder = new GameObject("_VanillaPrefabs");
        PrefabHolder.SetActive(false);
        Object.DontDestroyOnLoad(PrefabHolder);
        VanillaPrefabs.Build(PrefabHolder.transform, out s_netPrefabs, out s_otherPrefabs, out s_items);
        s_startTemple = VanillaPrefabs.StartTemple(PrefabHolder.transform, s_netPrefabs);
        VanillaNature.Build(PrefabHolder.transform, s_netPrefabs);
        var dbHolder = new GameObject("_GameMainObjectDB");
        dbHolder.transform.SetParent(PrefabHolder.transform);
        s_gameDB = dbHolder.AddComponent<ObjectDB>();
        s_gameDB.m_items.AddRange(s_items);
        s_gameDB.m_StatusEffects.AddRange(VanillaPrefabs.StatusEffects());

        Menu = new GameObject("_Menu");
        Menu.SetActive(false);
        Menu.AddComponent<ObjectDB>();
        Menu.AddComponent<FejdStartup>();
        Menu.SetActive(true);                 // the menu's ObjectDB, then FejdStartup takes the game's lists
    }

    // the main scene: the menu goes, the game's singletons come
    internal static void LoadMainScene()
    {
        if (Menu != null) { Object.DestroyImmediate(Menu); Menu = null; }
        Main = new GameObject("_GameMain");
        Main.SetActive(false);
        Main.AddComponent<ZNet>();
        var scene = Main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(s_netPrefabs);
        scene.m_nonNetViewPrefabs.AddRange(s_otherPrefabs);
        var db = Main.AddComponent<ObjectDB>();
        db.m_items.AddRange(s_items);
        db.m_StatusEffects.AddRange(s_gameDB.m_StatusEffects);
        var zones = Main.AddComponent<ZoneSystem>();
        zones.m_locations.Add(s_startTemple);
        zones.m_locations.AddRange(VanillaNature.Locations);
        zones.m_vegetation.AddRange(VanillaNature.Vegetation);
        Main.AddComponent<EnvMan>();
        Main.AddComponent<ClutterSystem>();
        Main.AddComponent<AudioMan>();
        Main.AddComponent<MusicMan>();
        var spawn = Main.AddComponent<SpawnSystem>();
        spawn.m_spawnLists.Add(VanillaPrefabs.SpawnList(PrefabHolder.transform));
        Main.AddComponent<Game>();
        Main.SetActive(true);   // Awake of each, in that order
        WorldGenerator.Initialize(ZNet.World);
        zones.PlaceStartLocation(s_startTemple);
        zones.GenerateLocations();
        var water = new GameObject("WaterVolume");
        water.transform.SetParent(Main.transform);
        water.AddComponent<WaterVolume>();
    }
    internal static ObjectDB GameDB => s_gameDB;

    // logout: the world is saved and the main scene unloaded
    internal static void UnloadMainScene()
    {
        if (Main != null) Object.Destroy(Main);
        Main = null;
    }
}
