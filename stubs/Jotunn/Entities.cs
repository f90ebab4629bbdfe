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
        /// <summary>
        /// fixReference is ignored in this stub, as it is in the other entity constructors that
        /// take it. In Jotunn, true makes the library swap mock references (objects named with the
        /// JVLmock_ prefix) for the game's real objects.
        /// </summary>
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
            {
                var refs = new LateRefs("Recipe_" + ItemPrefab.name);
                Recipe = new CustomRecipe(Config.GetRecipe(ItemPrefab, refs), refs);
            }
        }

        internal bool IsValid() => ItemPrefab != null && ItemDrop != null;
        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no item)";
    }

    public class CustomRecipe : CustomEntity
    {
        public Recipe Recipe { get; }
        private readonly LateRefs m_refs;

        internal CustomRecipe(Recipe recipe, LateRefs refs) { Recipe = recipe; m_refs = refs; }
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            m_refs = new LateRefs(string.IsNullOrEmpty(recipeConfig?.Name) ? "Recipe_" + recipeConfig?.Item : recipeConfig.Name);
            Recipe = recipeConfig?.GetRecipe(m_refs);
        }

        // Fills in the item, station and requirements that weren't there when it was made; false when the
        // recipe has no item.
        internal bool Resolve()
        {
            if (Recipe == null) return false;
            if (m_refs == null) return Recipe.m_item != null;
            Recipe.m_item = m_refs.FixItem(Recipe.m_item);
            CraftingStation cs = Recipe.m_craftingStation;
            Recipe.m_resources = m_refs.Fix(Recipe.m_resources, ref cs);
            Recipe.m_craftingStation = cs;
            return Recipe.m_item != null;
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
        private readonly LateRefs m_refs;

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
            if (Piece != null && !string.IsNullOrEmpty(Category)) Piece.m_category = PieceManager.Instance.AddPieceCategory(Category);
            m_refs = new LateRefs(piecePrefab != null ? piecePrefab.name : "piece");
            pieceConfig?.Apply(piecePrefab, m_refs);
        }

        // Fills in the station and requirement items that weren't there when it was made.
        internal void Resolve()
        {
            if (m_refs == null || Piece == null) return;
            CraftingStation cs = Piece.m_craftingStation;
            Piece.m_resources = m_refs.Fix(Piece.m_resources, ref cs);
            Piece.m_craftingStation = cs;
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

        /// <summary>
        /// Only the config's name and faction are written to the prefab here, and the drops later
        /// through ResolveDrops. Jotunn's CustomCreature also turns the SpawnConfigs into spawn
        /// entries, which this stub never does.
        /// </summary>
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

        // The callers pass the texts as in (or ref) arguments, as the library declares them.
        public void AddTranslation(in string language, in string token, in string translation)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(token)) return;
            if (!m_map.TryGetValue(language, out var d)) m_map[language] = d = new Dictionary<string, string>();
            d[Strip(token)] = translation ?? "";
            LocalizationManager.Instance.Added(language, Strip(token), translation ?? "");
        }
        public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
        {
            if (tokenValue == null) return;
            foreach (var kv in tokenValue) AddTranslation(language, kv.Key, kv.Value);
        }

        public bool Contains(in string language, in string token) =>
            !string.IsNullOrEmpty(token) && m_map.TryGetValue(language ?? "", out var d) && d.ContainsKey(Strip(token));

        public bool TryTranslate(string language, string token, out string translation)
        {
            translation = null;
            return !string.IsNullOrEmpty(token) && m_map.TryGetValue(language ?? "", out var d) && d.TryGetValue(Strip(token), out translation);
        }

        internal Dictionary<string, string> GetTranslations(string language) =>
            m_map.TryGetValue(language ?? "", out var d) ? new Dictionary<string, string>(d) : new Dictionary<string, string>();

        internal static string Strip(string token) => token.StartsWith("$", StringComparison.Ordinal) ? token.Substring(1) : token;
    }

    // A command for the game's console: a plug-in derives from it and registers it with the CommandManager.
    public abstract class ConsoleCommand
    {
        /// <summary>
        /// Jotunn's ConsoleCommand also has overridable members such as IsCheat and
        /// CommandOptionList. This stub has only Name, Help and Run.
        /// </summary>
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public override string ToString() => Name + " - " + Help;
    }
}
