// The game's stand-in: the world's trees, saplings, rocks and lore runestones as vanilla prefabs, with
// what the mod reads (a tree's TreeBase on a trunk collider, its log and stump; a sapling's Piece and
// Plant, which grows into its tree; a rock's MineRock, MineRock5 or Destructible on colliders and its
// drops; a runestone location holding a RuneStone), and the zones' rows that place them: trees in
// forest by the forest factor, rocks by biome, the runestones as locations.
using System.Collections.Generic;
using UnityEngine;

internal static class VanillaNature
{
    // tree, its biomes, its sapling, how many a zone tries; trees stand where the forest factor is 0..1
    private static readonly string[][] s_trees =
    {
        new[] { "Beech1", "Meadows", "Beech_Sapling", "20" }, new[] { "Oak1", "Meadows", "Oak_Sapling", "3" },
        new[] { "Birch1", "Meadows Plains", "Birch_Sapling", "6" }, new[] { "FirTree", "BlackForest Mountain", "FirTree_Sapling", "20" },
        new[] { "Pinetree_01", "BlackForest", "PineTree_Sapling", "10" },
    };
    // rock, its kind (MineRock5: areas, one collider each; MineRock; Destructible), biomes, drop, how many a zone tries
    private static readonly string[][] s_rocks =
    {
        new[] { "Rock_3", "Destructible", "Meadows BlackForest", "Stone", "3" }, new[] { "rock4_forest", "MineRock5", "BlackForest", "Stone", "2" },
        new[] { "rock4_copper", "MineRock5", "BlackForest", "CopperOre", "1" }, new[] { "MineRock_Tin", "MineRock", "BlackForest", "TinOre", "1" },
    };
    internal static readonly List<ZoneSystem.ZoneVegetation> Vegetation = new List<ZoneSystem.ZoneVegetation>();
    internal static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();

    internal static void Build(Transform holder, List<GameObject> netPrefabs)
    {
        var byName = new Dictionary<string, GameObject>();
        foreach (var p in netPrefabs) byName[p.name] = p;
        foreach (var t in s_trees)
        {
            string species = t[0].TrimEnd('1').Replace("_0", "");
            var log = Net(holder, species + "_log", netPrefabs);
            var lc = log.AddComponent<CapsuleCollider>(); lc.direction = 2; lc.height = 8f; lc.radius = 0.4f;
            var tl = log.AddComponent<TreeLog>(); tl.m_health = 60f;
            Drop(tl.m_dropWhenDestroyed, byName["Wood"], 8);
            var stub = Net(holder, species + "_Stub", netPrefabs);
            var sc = stub.AddComponent<CapsuleCollider>(); sc.height = 0.8f; sc.radius = 0.4f; sc.center = new Vector3(0f, 0.4f, 0f);
            stub.AddComponent<Destructible>().m_health = 20f;
            Drop(stub.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed, byName["Wood"], 2);

            var tree = Net(holder, t[0], netPrefabs);
            var trunk = new GameObject("trunk");
            trunk.transform.SetParent(tree.transform, false);
            var cc = trunk.AddComponent<CapsuleCollider>(); cc.height = 10f; cc.radius = 0.4f; cc.center = new Vector3(0f, 5f, 0f);
            var tb = tree.AddComponent<TreeBase>();
            tb.m_health = 40f; tb.m_trunk = trunk; tb.m_logPrefab = log; tb.m_stubPrefab = stub;
            Vegetation.Add(Row(t[0], tree, t[1], int.Parse(t[3]), true));

            var sap = Net(holder, t[2], netPrefabs);
            var sp = sap.AddComponent<Piece>(); sp.m_name = "$piece_sapling_" + species.ToLowerInvariant();
            var pl = sap.AddComponent<Plant>(); pl.m_name = sp.m_name; pl.m_grownPrefabs = new[] { tree }; pl.m_growTime = 3000f; pl.m_growTimeMax = 5000f;
            var pc = sap.AddComponent<CapsuleCollider>(); pc.height = 1f; pc.radius = 0.2f; pc.center = new Vector3(0f, 0.5f, 0f);
        }
        foreach (var r in s_rocks)
        {
            var rock = Net(holder, r[0], netPrefabs);
            rock.layer = LayerMask.NameToLayer("static_solid");
            DropTable drops;
            if (r[1] == "MineRock5")
            {
                // four areas side by side, each its own collider and health
                for (int i = 0; i < 4; i++)
                {
                    var area = new GameObject("area" + i);
                    area.transform.SetParent(rock.transform, false);
                    area.transform.localPosition = new Vector3(i % 2 * 2f - 1f, 1f + i / 2 * 2f, 0f);
                    area.layer = rock.layer;
                    area.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 3f);
                }
                var m5 = rock.AddComponent<MineRock5>(); m5.m_name = "$piece_" + r[0].ToLowerInvariant(); m5.m_health = 30f; drops = m5.m_dropItems;
            }
            else
            {
                var box = rock.AddComponent<BoxCollider>(); box.size = new Vector3(2f, 2f, 2f); box.center = Vector3.up;
                if (r[1] == "MineRock") { var mr = rock.AddComponent<MineRock>(); mr.m_name = "$piece_" + r[0].ToLowerInvariant(); mr.m_health = 60f; drops = mr.m_dropItems; }
                else { rock.AddComponent<Destructible>().m_health = 40f; drops = rock.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed; }
            }
            Drop(drops, byName[r[3]], 4);
            Vegetation.Add(Row(r[0], rock, r[2], int.Parse(r[4]), false));
        }
        // a lore runestone of the meadows: a location whose stone tells a text
        var loc = Net(holder, "Runestone_Meadows", netPrefabs);
        loc.AddComponent<Location>().m_exteriorRadius = 4f;
        var stone = new GameObject("RuneStone");
        stone.transform.SetParent(loc.transform, false);
        stone.layer = LayerMask.NameToLayer("static_solid");
        var sb = stone.AddComponent<BoxCollider>(); sb.size = new Vector3(1f, 2.5f, 0.5f); sb.center = new Vector3(0f, 1.25f, 0f);
        var rs = stone.AddComponent<RuneStone>(); rs.m_name = "$piece_lore"; rs.m_label = "$lore_meadows_label01"; rs.m_text = "$lore_meadows_text01";
        Locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = loc.name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(loc), m_biome = Heightmap.Biome.Meadows, m_exteriorRadius = 4f, m_quantity = 50 });
    }

    private static GameObject Net(Transform holder, string name, List<GameObject> netPrefabs)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder);
        go.AddComponent<ZNetView>().m_persistent = true;
        netPrefabs.Add(go);
        return go;
    }
    private static void Drop(DropTable table, GameObject item, int stack)
    {
        table.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = stack, m_stackMax = stack, m_weight = 1f });
    }
    private static ZoneSystem.ZoneVegetation Row(string name, GameObject prefab, string biomes, int max, bool inForest)
    {
        var biome = Heightmap.Biome.None;
        foreach (var b in biomes.Split(' ')) biome |= (Heightmap.Biome)System.Enum.Parse(typeof(Heightmap.Biome), b);
        return new ZoneSystem.ZoneVegetation { m_name = name, m_prefab = prefab, m_biome = biome, m_min = 0f, m_max = max, m_minAltitude = 1f, m_inForest = inForest, m_forestTresholdMin = 0f, m_forestTresholdMax = 1f };
    }
}
