// Replacement for the Jotunn library: the entities (Jotunn.Entities) that plug-ins hand to the managers -
// custom items, recipes, status effects, pieces, piece tables, prefabs, vegetation,
// creatures, localizations and console commands. Each remembers the plug-in that made it (SourceMod).
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract class CustomEntity
    {
        public BepInPlugin SourceMod { get; }
        protected CustomEntity() { SourceMod = Utils.ModRegistry.CallingPlugin(); }
    }

    public class CustomPrefab : CustomEntity
    {
        public GameObject Prefab { get; }
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        internal bool IsValid() => Prefab != null;
        public override string ToString() => Prefab != null ? Prefab.name : "(no prefab)";
    }

    public class CustomItem : CustomEntity
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; internal set; }
        internal ItemConfig Config { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }
        // A copy of a vanilla item under a new name.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemPrefab == null) Main.Log.LogWarning($"CustomItem {name}: no vanilla prefab {basePrefabName} to copy");
            Config = itemConfig;
            ApplyConfig();
        }

        private void ApplyConfig()
        {
            if (Config == null || ItemPrefab == null) return;
            Config.Apply(ItemPrefab);
            if (Config.Requirements != null && Config.Requirements.Length > 0)
                Recipe = new CustomRecipe(Config.GetRecipe(ItemPrefab)) { ItemConfig = Config };
        }

        internal bool IsValid() => ItemPrefab != null && ItemDrop != null;
        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no item)";
    }

    public class CustomRecipe : CustomEntity
    {
        public Recipe Recipe { get; }
        internal RecipeConfig Config { get; }
        internal ItemConfig ItemConfig { get; set; }

        internal CustomRecipe(Recipe recipe) { Recipe = recipe; }
        public CustomRecipe(RecipeConfig recipeConfig) : this(recipeConfig?.GetRecipe()) { Config = recipeConfig; }

        // Resolves the names (item, station, requirements) against the game's objects once they exist.
        internal bool Resolve()
        {
            if (Recipe == null) return false;
            string owner = Recipe.name;
            string item = Config?.Item;
            string station = Config != null ? Config.CraftingStation : ItemConfig?.CraftingStation;
            RequirementConfig[] reqs = Config != null ? Config.Requirements : ItemConfig?.Requirements;
            if (!string.IsNullOrEmpty(item))
            {
                GameObject go = PrefabManager.Instance.GetPrefab(item);
                Recipe.m_item = go != null ? go.GetComponent<ItemDrop>() : null;
            }
            if (Recipe.m_item == null) { Main.Log.LogWarning($"Recipe {owner}: no item {item}"); return false; }
            Recipe.m_craftingStation = Station(station, owner);
            if (reqs != null) Recipe.m_resources = RequirementConfig.Resolve(reqs, owner);
            return true;
        }

        internal static CraftingStation Station(string name, string owner)
        {
            name = CraftingStations.GetInternalName(name);
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = PrefabManager.Instance.GetPrefab(name);
            CraftingStation cs = go != null ? go.GetComponent<CraftingStation>() : null;
            if (cs == null) Main.Log.LogWarning($"{owner}: no crafting station {name}");
            return cs;
        }

        internal bool IsValid() => Recipe != null;
        public override string ToString() => Recipe != null ? Recipe.name : "(no recipe)";
    }

    public class CustomStatusEffect : CustomEntity
    {
        public StatusEffect StatusEffect { get; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
        internal bool IsValid() => StatusEffect != null;
        public override string ToString() => StatusEffect != null ? StatusEffect.name : "(no status effect)";
    }

    public class CustomPiece : CustomEntity
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        internal PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceTable;
        }
        public CustomPiece(GameObject piecePrefab, PieceConfig pieceConfig) : this(piecePrefab, pieceConfig?.PieceTable, false)
        {
            Config = pieceConfig;
            Category = pieceConfig?.Category;
            pieceConfig?.Apply(piecePrefab);
        }

        internal bool IsValid() => PiecePrefab != null && Piece != null;
        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : "(no piece)";
    }

    public class CustomPieceTable : CustomEntity
    {
        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }

        // A new table on an empty prefab.
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = PrefabManager.Instance.CreateEmptyPrefab(name, false);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            PieceTable.m_canRemovePieces = (config ?? new PieceTableConfig()).CanRemovePieces;
        }

        internal bool IsValid() => PieceTablePrefab != null && PieceTable != null;
        public override string ToString() => PieceTablePrefab != null ? PieceTablePrefab.name : "(no piece table)";
    }

    public class CustomVegetation : CustomEntity
    {
        public GameObject Prefab { get; }
        public ZoneSystem.ZoneVegetation Vegetation { get; }
        public string Name => Prefab != null ? Prefab.name : null;

        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig config)
        {
            Prefab = prefab;
            config = config ?? new VegetationConfig();
            Vegetation = new ZoneSystem.ZoneVegetation
            {
                m_name = prefab != null ? prefab.name : "",
                m_prefab = prefab,
                m_enable = true,
                m_biome = config.Biome,
                m_biomeArea = config.BiomeArea,
                m_min = config.Min,
                m_max = config.Max,
                m_forcePlacement = config.ForcePlacement,
                m_scaleMin = config.ScaleMin,
                m_scaleMax = config.ScaleMax,
                m_groupSizeMin = config.GroupSizeMin,
                m_groupSizeMax = config.GroupSizeMax,
                m_groupRadius = config.GroupRadius,
                m_blockCheck = config.BlockCheck,
                m_minAltitude = config.MinAltitude,
                m_maxAltitude = config.MaxAltitude,
                m_maxTilt = config.MaxTilt,
            };
        }
        internal bool IsValid() => Prefab != null;
        public override string ToString() => Name ?? "(no vegetation)";
    }

    public class CustomCreature : CustomEntity
    {
        public GameObject Prefab { get; }
        internal CreatureConfig Config { get; }

        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            Prefab = creaturePrefab;
            Config = creatureConfig ?? new CreatureConfig();
            if (Prefab == null) return;
            Character ch = Prefab.GetComponent<Character>();
            if (ch != null)
            {
                if (!string.IsNullOrEmpty(Config.Name)) ch.m_name = Config.Name;
                if (Config.Faction.HasValue) ch.m_faction = Config.Faction.Value;
            }
        }

        // The drops, resolved against the game's items once they exist.
        internal void ResolveDrops()
        {
            if (Prefab == null || Config.DropConfigs == null || Config.DropConfigs.Length == 0) return;
            CharacterDrop cd = Prefab.GetComponent<CharacterDrop>() ?? Prefab.AddComponent<CharacterDrop>();
            cd.m_drops = new List<CharacterDrop.Drop>();
            foreach (DropConfig dc in Config.DropConfigs)
            {
                GameObject item = dc != null ? PrefabManager.Instance.GetPrefab(dc.Item) : null;
                if (item == null) { Main.Log.LogWarning($"Creature {Prefab.name}: no drop item {dc?.Item}"); continue; }
                cd.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item, m_amountMin = dc.MinAmount, m_amountMax = dc.MaxAmount, m_chance = dc.Chance / 100f,
                    m_levelMultiplier = dc.LevelMultiplier,
                });
            }
        }

        internal bool IsValid() => Prefab != null;
        public override string ToString() => Prefab != null ? Prefab.name : "(no creature)";
    }

    // A plug-in's translations: language -> token -> text (tokens without their $).
    public class CustomLocalization : CustomEntity
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_map =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        internal IEnumerable<string> GetLanguages() => m_map.Keys;

        public void AddTranslation(string token, string translation) => AddTranslation("English", token, translation);
        public void AddTranslation(string language, string token, string translation)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(token)) return;
            if (!m_map.TryGetValue(language, out var d)) m_map[language] = d = new Dictionary<string, string>();
            d[Strip(token)] = translation ?? "";
            LocalizationManager.Instance.Added(language, Strip(token), translation ?? "");
        }
        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (tokenValue == null) return;
            foreach (var kv in tokenValue) AddTranslation(language, kv.Key, kv.Value);
        }

        public bool Contains(string language, string token) =>
            !string.IsNullOrEmpty(token) && m_map.TryGetValue(language ?? "", out var d) && d.ContainsKey(Strip(token));
        public bool Contains(ref string language, ref string token) => Contains(language, token);

        public bool TryTranslate(string language, string token, out string translation)
        {
            translation = null;
            return !string.IsNullOrEmpty(token) && m_map.TryGetValue(language ?? "", out var d) && d.TryGetValue(Strip(token), out translation);
        }
        public string TryTranslate(string token) => TryTranslate(LocalizationManager.Instance.CurrentLanguage, token, out string t) ? t : token;

        internal Dictionary<string, string> GetTranslations(string language) =>
            m_map.TryGetValue(language ?? "", out var d) ? new Dictionary<string, string>(d) : new Dictionary<string, string>();

        internal static string Strip(string token) => token.StartsWith("$", StringComparison.Ordinal) ? token.Substring(1) : token;
    }

    // A command for the game's console: a plug-in derives from it and registers it with the CommandManager.
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public override string ToString() => Name + " - " + Help;
    }
}
