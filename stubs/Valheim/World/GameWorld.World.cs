// The game's stand-in: the world part of the start. The game's main scene brings up its singletons
// on one object (the network as server, the scene with its prefabs, the object database, zones,
// environment, the session) so their Awake runs with the prefab lists already filled; the vanilla
// prefabs that the mod clones by name stand in a hidden holder.
using UnityEngine;

internal static partial class GameWorld
{
    internal static GameObject Main { get; private set; }
    internal static GameObject PrefabHolder { get; private set; }

    static partial void StartWorld()
    {
        ZInput.Initialize();
        PrefabHolder = new GameObject("_VanillaPrefabs");
        PrefabHolder.SetActive(false);
        Object.DontDestroyOnLoad(PrefabHolder);
        VanillaPrefabs.Build(PrefabHolder.transform, out var netPrefabs, out var otherPrefabs, out var items);

        Main = new GameObject("_GameMain");
        Main.SetActive(false);
        Main.AddComponent<ZNet>();
        var scene = Main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(netPrefabs);
        scene.m_nonNetViewPrefabs.AddRange(otherPrefabs);
        var db = Main.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        Main.AddComponent<ZoneSystem>();
        Main.AddComponent<EnvMan>();
        Main.AddComponent<ClutterSystem>();
        Main.AddComponent<AudioMan>();
        Main.AddComponent<MusicMan>();
        Main.AddComponent<SpawnSystem>();
        Main.AddComponent<Game>();
        Main.SetActive(true);   // Awake of each, in that order
        WorldGenerator.Initialize(ZNet.World);
        var water = new GameObject("WaterVolume");
        water.AddComponent<WaterVolume>();
    }
}
