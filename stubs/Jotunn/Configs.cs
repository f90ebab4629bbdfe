// Replacement for the Jotunn library: the configs (Jotunn.Configs) that describe items, recipes, pieces,
// piece tables, vegetation and creatures; each turns itself into the game's objects when registered.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }

        internal bool IsValid() => !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);
    }

    // The game's objects named in a config (requirement items, crafting station, a recipe's item): found
    // when the config is applied if they exist by then, else when the game registers the entity. The
    // requirement objects made here stay the same objects (callers keep them), only their item is filled in.
    internal sealed class LateRefs
    {
        private readonly string m_owner;
        private readonly Dictionary<Piece.Requirement, string> m_items = new Dictionary<Piece.Requirement, string>(ReferenceEqualityComparer.Instance);
        private string m_station, m_item;

        internal LateRefs(string owner) { m_owner = owner; }

        internal static ItemDrop ItemOf(string name)
        {
            GameObject go = Managers.PrefabManager.Instance.GetPrefab(name);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        internal Piece.Requirement[] Requirements(RequirementConfig[] reqs)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig rc in reqs ?? Array.Empty<RequirementConfig>())
            {
                if (rc == null || !rc.IsValid()) continue;
                var r = new Piece.Requirement { m_resItem = ItemOf(rc.Item), m_amount = rc.Amount, m_amountPerLevel = rc.AmountPerLevel, m_recover = rc.Recover };
                if (r.m_resItem == null) m_items[r] = rc.Item;
                list.Add(r);
            }
            return list.ToArray();
        }

        internal CraftingStation Station(string name)
        {
            name = CraftingStations.GetInternalName(name);
            if (string.IsNullOrEmpty(name)) return null;
            CraftingStation cs = StationOf(name);
            if (cs == null) m_station = name;
            return cs;
        }

        internal ItemDrop Item(string name)
        {
            ItemDrop drop = ItemOf(name);
            if (drop == null) m_item = name;
            return drop;
        }

        private static CraftingStation StationOf(string name)
        {
            GameObject go = Managers.PrefabManager.Instance.GetPrefab(name);
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }

        // Fills in what wasn't there when the config was applied; requirements whose item still isn't
        // there are left out.
        internal Piece.Requirement[] Fix(Piece.Requirement[] resources, ref CraftingStation station)
        {
            if (m_station != null && station == null)
            {
                station = StationOf(m_station);
                if (station == null) Main.Log.LogWarning($"{m_owner}: no crafting station {m_station}");
            }
            m_station = null;
            if (resources == null || m_items.Count == 0) return resources;
            var list = new List<Piece.Requirement>();
            foreach (Piece.Requirement r in resources)
            {
                if (r != null && r.m_resItem == null && m_items.TryGetValue(r, out string name))
                {
                    r.m_resItem = ItemOf(name);
                    if (r.m_resItem == null) { Main.Log.LogWarning($"{m_owner}: requirement {name} is no item in the game, left out"); continue; }
                    m_items.Remove(r);
                }
                list.Add(r);
            }
            return list.ToArray();
        }

        internal ItemDrop FixItem(ItemDrop item)
        {
            if (item == null && m_item != null) item = ItemOf(m_item);
            if (item == null) Main.Log.LogWarning($"{m_owner}: no item {m_item}");
            else m_item = null;
            return item;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool? Enabled { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
        public Sprite[] Icons { get; set; }
        // The first icon.
        public Sprite Icon
        {
            get => Icons != null && Icons.Length > 0 ? Icons[0] : null;
            set => Icons = value != null ? new[] { value } : null;
        }
        public float? Weight { get; set; }
        public int? StackSize { get; set; }
        public string PieceTable { get; set; }

        // Writes the texts and numbers set here into the item's shared data.
        internal void Apply(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Name)) sh.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) sh.m_description = Description;
            if (Icons != null && Icons.Length > 0) sh.m_icons = Icons;
            if (Weight.HasValue) sh.m_weight = Weight.Value;
            if (StackSize.HasValue) sh.m_maxStackSize = StackSize.Value;
            if (!string.IsNullOrEmpty(PieceTable))
            {
                GameObject table = Managers.PieceManager.Instance.GetPieceTablePrefab(PieceTable);
                if (table != null) sh.m_buildPieces = table.GetComponent<global::PieceTable>();
            }
        }

        // The recipe that crafts the item, when requirements are given (null otherwise).
        internal Recipe GetRecipe(GameObject prefab, LateRefs refs)
        {
            if (Requirements == null || Requirements.Length == 0) return null;
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + prefab.name;
            r.m_item = prefab.GetComponent<ItemDrop>();
            r.m_amount = Amount;
            r.m_enabled = Enabled ?? true;
            r.m_minStationLevel = MinStationLevel;
            r.m_craftingStation = refs.Station(CraftingStation);
            r.m_resources = refs.Requirements(Requirements);
            return r;
        }
    }

    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        internal Recipe GetRecipe(LateRefs refs)
        {
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            r.m_item = refs.Item(Item);
            r.m_amount = Amount;
            r.m_enabled = Enabled;
            r.m_minStationLevel = MinStationLevel;
            r.m_craftingStation = refs.Station(CraftingStation);
            r.m_resources = refs.Requirements(Requirements);
            return r;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool? Enabled { get; set; }
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig == null) return;
            var list = new List<RequirementConfig>(Requirements ?? Array.Empty<RequirementConfig>()) { requirementConfig };
            Requirements = list.ToArray();
        }

        internal void Apply(GameObject prefab, LateRefs refs)
        {
            Piece p = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (p == null) return;
            if (Requirements != null && Requirements.Length > 0) p.m_resources = refs.Requirements(Requirements);
            if (!string.IsNullOrEmpty(CraftingStation)) p.m_craftingStation = refs.Station(CraftingStation);
            if (!string.IsNullOrEmpty(Name)) p.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) p.m_description = Description;
            if (Enabled.HasValue) p.m_enabled = Enabled.Value;
            if (Icon != null) p.m_icon = Icon;
        }
    }

    public class PieceTableConfig
    {
        /// <summary>
        /// Jotunn's PieceTableConfig also carries category settings such as UseCategories and
        /// CustomCategories. This stub keeps only CanRemovePieces, so a table made from it gets no
        /// category setup.
        /// </summary>
        public bool CanRemovePieces { get; set; } = true;
    }

    public class VegetationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public float Min { get; set; }
        public float Max { get; set; } = 10f;
        public bool ForcePlacement { get; set; }
        public float ScaleMin { get; set; } = 1f;
        public float ScaleMax { get; set; } = 1f;
        public int GroupSizeMin { get; set; } = 1;
        public int GroupSizeMax { get; set; } = 1;
        public float GroupRadius { get; set; }
        public bool BlockCheck { get; set; } = true;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MaxTilt { get; set; } = 90f;
    }

    public class DropConfig
    {
        public string Item { get; set; }
        public int MinAmount { get; set; } = 1;
        public int MaxAmount { get; set; } = 1;
        public float Chance { get; set; } = 100f;
        public bool LevelMultiplier { get; set; } = true;
    }

    // Where and how often a creature spawns (the callers give none).
    public class SpawnConfig
    {
    }

    public class CreatureConfig
    {
        public string Name { get; set; }
        public Character.Faction? Faction { get; set; }
        public DropConfig[] DropConfigs { get; set; } = Array.Empty<DropConfig>();
        public SpawnConfig[] SpawnConfigs { get; set; } = Array.Empty<SpawnConfig>();
    }

    // The internal names of the game's crafting stations.
    public static class CraftingStations
    {
        /// <summary>
        /// Workbench is the only station property in this stub. Jotunn's CraftingStations also has
        /// properties for the other stations, such as Forge and Stonecutter. Here those internal
        /// names are reachable only through GetInternalName and the lookup below.
        /// </summary>
        public static string Workbench => "piece_workbench";

        private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "None", "" }, { "Workbench", "piece_workbench" }, { "Forge", "forge" }, { "Stonecutter", "piece_stonecutter" },
            { "Cauldron", "piece_cauldron" }, { "ArtisanTable", "piece_artisanstation" }, { "BlackForge", "blackforge" },
            { "GaldrTable", "piece_magetable" }, { "MeadKetill", "piece_MeadCauldron" },
        };

        // A station's internal name from its friendly name; other names (already internal) pass through.
        public static string GetInternalName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return s_names.TryGetValue(name, out string n) ? n : name;
        }
    }
}
