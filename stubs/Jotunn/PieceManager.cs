// Replacement for the Jotunn library: PieceManager - custom pieces, piece tables and piece categories; the
// pieces go into the piece table of the hammer/cultivator (or a custom table) when the game's prefabs
// exist, so the hammer can place them; OnPiecesRegistered fires afterwards.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager s_instance;
        public static PieceManager Instance => s_instance ??= new PieceManager();

        public static event Action OnPiecesRegistered;

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();
        internal readonly List<CustomPieceTable> PieceTables = new List<CustomPieceTable>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        // The tools whose piece table a plain name stands for.
        private static readonly Dictionary<string, string> s_tools = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Hammer", "Hammer" }, { "_HammerPieceTable", "Hammer" }, { "Cultivator", "Cultivator" },
            { "_CultivatorPieceTable", "Cultivator" }, { "Hoe", "Hoe" }, { "_HoePieceTable", "Hoe" },
        };

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid()) { Main.Log.LogWarning($"AddPiece: {customPiece} has no prefab with a Piece"); return false; }
            string name = customPiece.PiecePrefab.name;
            if (Pieces.Exists(p => p.PiecePrefab != null && p.PiecePrefab.name == name)) { Main.Log.LogWarning($"AddPiece: {name} is already added"); return false; }
            // Unlike this stub, Jotunn's own AddPiece also adds the piece's prefab to
            // PrefabManager. Here PrefabManager.Prefabs stays unchanged, and
            // PrefabManager.GetPrefab finds the piece only by searching Pieces.
            Pieces.Add(customPiece);
            if (Registration.Registered) Registration.RegisterPiece(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string name) => Pieces.Find(p => p.PiecePrefab != null && p.PiecePrefab.name == name);

        public void AddPieceTable(CustomPieceTable customPieceTable)
        {
            if (customPieceTable == null || !customPieceTable.IsValid()) { Main.Log.LogWarning("AddPieceTable: no table"); return; }
            string name = customPieceTable.PieceTablePrefab.name;
            if (PieceTables.Exists(t => t.PieceTablePrefab.name == name)) { Main.Log.LogWarning($"AddPieceTable: {name} is already added"); return; }
            PieceTables.Add(customPieceTable);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPieceTable.PieceTablePrefab, false));
        }

        // The table prefab by its name or by the name of the tool that holds it ("Hammer", "Cultivator").
        internal GameObject GetPieceTablePrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            CustomPieceTable custom = PieceTables.Find(t => t.PieceTablePrefab != null && t.PieceTablePrefab.name == name);
            if (custom != null) return custom.PieceTablePrefab;
            if (s_tools.TryGetValue(name, out string tool))
            {
                GameObject toolPrefab = PrefabManager.Instance.GetPrefab(tool);
                ItemDrop drop = toolPrefab != null ? toolPrefab.GetComponent<ItemDrop>() : null;
                PieceTable pt = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (pt != null) return pt.gameObject;
            }
            GameObject go = PrefabManager.Instance.GetPrefab(name);
            return go != null && go.GetComponent<PieceTable>() != null ? go : null;
        }

        public PieceTable GetPieceTable(string name)
        {
            GameObject go = GetPieceTablePrefab(name);
            return go != null ? go.GetComponent<PieceTable>() : null;
        }

        // A category by name: the game's own, else a custom one numbered after them.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            Piece.PieceCategory? known = GetPieceCategory(name);
            if (known.HasValue) return known.Value;
            int next = 0;
            foreach (Piece.PieceCategory c in Enum.GetValues(typeof(Piece.PieceCategory)))
                if (c.ToString() != "All" && (int)c >= next) next = (int)c + 1;
            foreach (Piece.PieceCategory c in m_categories.Values) if ((int)c >= next) next = (int)c + 1;
            var cat = (Piece.PieceCategory)next;
            m_categories[name] = cat;
            return cat;
        }

        public Piece.PieceCategory? GetPieceCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_categories.TryGetValue(name, out Piece.PieceCategory c)) return c;
            if (Enum.TryParse(name, true, out Piece.PieceCategory v) && Enum.IsDefined(typeof(Piece.PieceCategory), v)) return v;
            return null;
        }

        public Dictionary<Piece.PieceCategory, string> GetPieceCategoriesMap()
        {
            var map = new Dictionary<Piece.PieceCategory, string>();
            foreach (Piece.PieceCategory c in Enum.GetValues(typeof(Piece.PieceCategory))) if (!map.ContainsKey(c)) map[c] = c.ToString();
            foreach (var kv in m_categories) map[kv.Value] = kv.Key;
            return map;
        }

        // Puts a prefab into a piece table (the category set on its Piece), once.
        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { Main.Log.LogWarning($"RegisterPieceInPieceTable: {prefab} has no Piece"); return; }
            PieceTable table = GetPieceTable(pieceTable);
            if (table == null) { Main.Log.LogWarning($"RegisterPieceInPieceTable {prefab.name}: no piece table {pieceTable}"); return; }
            if (!string.IsNullOrEmpty(category)) piece.m_category = AddPieceCategory(category);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            AddCategoryToTable(table, piece.m_category);
        }

        // The table shows the category's tab (its label is the category's name).
        internal void AddCategoryToTable(PieceTable table, Piece.PieceCategory cat)
        {
            if (table.m_categories == null || table.m_categories.Contains(cat)) return;
            table.m_categories.Add(cat);
            table.m_categoryLabels?.Add(GetPieceCategoriesMap().TryGetValue(cat, out string label) ? label : cat.ToString());
        }

        internal static void FirePiecesRegistered() => Registration.Fire(OnPiecesRegistered, nameof(OnPiecesRegistered));
    }
}
