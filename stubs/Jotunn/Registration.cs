// Replacement for the Jotunn library: where the managers meet the game's stand-in. Main's Awake patches
// the game's methods with Harmony, as the library does: once the start menu has copied the game's object
// database, the vanilla prefabs are there (OnVanillaPrefabsAvailable); when ZNetScene and ObjectDB have
// awoken, the custom prefabs, items, recipes, status
// effects and pieces go into ZNetScene, ObjectDB and the piece tables (OnPrefabsRegistered,
// OnItemsRegistered, OnPiecesRegistered); ZoneSystem gets the vegetation, the console the commands, and
// Localization.Localize the plug-ins' $tokens.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    internal static class Registration
    {
        private static Harmony s_harmony;
        private static bool s_vanillaFired, s_batch;
        private static ObjectDB s_db, s_doneDb;
        private static ZNetScene s_scene, s_doneScene;

        // True once the custom content went into this ObjectDB/ZNetScene (later additions go in at once).
        internal static bool Registered { get; private set; }
        internal static bool ZonesReady { get; private set; }

        internal static void Hook()
        {
            if (s_harmony != null) return;
            s_harmony = new Harmony(Main.ModGuid);
            Patch(typeof(ZNetScene), "Awake", postfix: nameof(SceneAwake));
            Patch(typeof(ObjectDB), "Awake", postfix: nameof(DbAwake));
            Patch(typeof(ObjectDB), "CopyOtherDB", postfix: nameof(MenuDbCopied));
            Patch(typeof(ZoneSystem), "Awake", postfix: nameof(ZonesAwake));
            Patch(typeof(Localization), "Localize", prefix: nameof(LocalizePrefix), args: new[] { typeof(string) });
        }

        private static void Patch(Type type, string method, string prefix = null, string postfix = null, Type[] args = null)
        {
            MethodInfo target = AccessTools.Method(type, method, args);
            if (target == null) { Main.Log.LogWarning($"Jotunn: no {type.Name}.{method} in the game to hook"); return; }
            s_harmony.Patch(target,
                prefix: prefix != null ? new HarmonyMethod(typeof(Registration), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(Registration), postfix) : null);
        }

        private static void SceneAwake(ZNetScene __instance) { s_scene = __instance; TryRegister(); }
        private static void DbAwake(ObjectDB __instance) { s_db = __instance; TryRegister(); }
        // The start menu copies the game's database: the vanilla prefabs are in memory from then on.
        private static void MenuDbCopied() { if (!s_vanillaFired) { s_vanillaFired = true; PrefabManager.FireVanillaPrefabsAvailable(); } }

        private static void ZonesAwake()
        {
            ZoneManager.FireVanillaLocationsAvailable();
            ZonesReady = true;
            foreach (CustomVegetation v in ZoneManager.Instance.Vegetations) RegisterVegetation(v);
        }

        private static void LocalizePrefix(ref string __0) => __0 = LocalizationManager.Instance.Localize(__0);

        // The main scene is up when both its ZNetScene and its ObjectDB have awoken (the start menu's
        // ObjectDB, gone by then, doesn't count): the vanilla prefabs are there. Each new main scene (a world
        // loaded again) gets the custom content again; OnVanillaPrefabsAvailable fires the first time only.
        private static void TryRegister()
        {
            if (s_scene == null || s_db == null) return;
            if (s_scene == s_doneScene && s_db == s_doneDb) return;
            s_doneScene = s_scene; s_doneDb = s_db;
            if (!s_vanillaFired) { s_vanillaFired = true; PrefabManager.FireVanillaPrefabsAvailable(); }
            Registered = true;

            foreach (CustomPrefab p in new List<CustomPrefab>(PrefabManager.Instance.Prefabs.Values)) RegisterPrefab(p.Prefab);
            s_batch = true;
            foreach (CustomItem i in ItemManager.Instance.Items) RegisterItem(i);
            s_batch = false;
            foreach (CustomStatusEffect s in ItemManager.Instance.StatusEffects) RegisterStatusEffect(s);
            foreach (CustomRecipe r in ItemManager.Instance.Recipes) RegisterRecipe(r);
            foreach (CustomCreature c in CreatureManager.Instance.Creatures) c.ResolveDrops();
            UpdateRegisters();
            PrefabManager.FirePrefabsRegistered();
            ItemManager.FireItemsRegistered();
            foreach (CustomPiece p in PieceManager.Instance.Pieces) RegisterPiece(p);
            PieceManager.FirePiecesRegistered();
            LocalizationManager.Instance.PushToGame();

            Main.Log.LogInfo($"Jotunn: registered {ItemManager.Instance.Items.Count} items, {ItemManager.Instance.Recipes.Count} recipes, " +
                $"{PieceManager.Instance.Pieces.Count} pieces, {PieceManager.Instance.PieceTables.Count} piece tables, " +
                $"{ItemManager.Instance.StatusEffects.Count} status effects, {PrefabManager.Instance.Prefabs.Count} prefabs, " +
                $"{CreatureManager.Instance.Creatures.Count} creatures, {ZoneManager.Instance.Vegetations.Count} vegetation, " +
                $"{CommandManager.Instance.CustomCommands.Count} console commands, {LocalizationManager.Instance.TokenCount} translated tokens");
        }

        // The game's lookup tables (ObjectDB's by-hash maps) rebuilt after additions.
        private static void UpdateRegisters()
        {
            if (s_db == null) return;
            MethodInfo m = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (m != null && m.GetParameters().Length == 0) m.Invoke(s_db, null);
        }

        internal static void RegisterPrefab(GameObject prefab)
        {
            if (prefab == null || s_scene == null) return;
            GameObject have = s_scene.GetPrefab(prefab.name);
            if (have == null) s_scene.AddPrefab(prefab);
            else if (have != prefab) Main.Log.LogWarning($"Jotunn: ZNetScene already has a prefab {prefab.name}");
        }

        internal static void RegisterItem(CustomItem item)
        {
            if (item.ItemPrefab == null || s_db == null) return;
            if (!s_db.m_items.Contains(item.ItemPrefab)) s_db.m_items.Add(item.ItemPrefab);
            RegisterPrefab(item.ItemPrefab);
            if (!s_batch) UpdateRegisters();
        }

        internal static void RegisterStatusEffect(CustomStatusEffect se)
        {
            if (s_db == null || se.StatusEffect == null) return;
            if (!s_db.m_StatusEffects.Contains(se.StatusEffect)) s_db.m_StatusEffects.Add(se.StatusEffect);
        }

        internal static void RegisterRecipe(CustomRecipe recipe)
        {
            if (s_db == null || recipe.Recipe == null) return;
            if (!recipe.Resolve()) return;
            if (!s_db.m_recipes.Contains(recipe.Recipe)) s_db.m_recipes.Add(recipe.Recipe);
        }

        internal static void RegisterPiece(CustomPiece cp)
        {
            if (cp.PiecePrefab == null || cp.Piece == null) return;
            string owner = cp.PiecePrefab.name;
            cp.Resolve();
            if (!string.IsNullOrEmpty(cp.Category)) cp.Piece.m_category = PieceManager.Instance.AddPieceCategory(cp.Category);
            RegisterPrefab(cp.PiecePrefab);
            if (string.IsNullOrEmpty(cp.PieceTable)) return;
            PieceTable table = PieceManager.Instance.GetPieceTable(cp.PieceTable);
            if (table == null) { Main.Log.LogWarning($"Jotunn: piece {owner}: no piece table {cp.PieceTable}"); return; }
            if (!table.m_pieces.Contains(cp.PiecePrefab)) table.m_pieces.Add(cp.PiecePrefab);
            PieceManager.Instance.AddCategoryToTable(table, cp.Piece.m_category);
        }

        internal static void RegisterVegetation(CustomVegetation v)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || v.Vegetation == null) return;
            if (!zs.m_vegetation.Contains(v.Vegetation)) zs.m_vegetation.Add(v.Vegetation);
        }

        // Puts a command into the game's console (its table of commands by name); the console passes the
        // words after the name.
        internal static void RegisterCommand(ConsoleCommand cmd)
        {
            if (Terminal.Commands.ContainsKey(cmd.Name)) { Main.Log.LogWarning($"Jotunn: the console already has a command {cmd.Name}"); return; }
            Terminal.AddCommand(cmd.Name, cmd.Help, args => cmd.Run(args ?? Array.Empty<string>()), false);
        }

        // A vanilla prefab by name: the scene's named prefabs, then the object database.
        internal static GameObject GamePrefab(string name)
        {
            ZNetScene scene = s_scene != null ? s_scene : ZNetScene.instance;
            if (scene != null) { GameObject go = scene.GetPrefab(name); if (go != null) return go; }
            ObjectDB db = s_db != null ? s_db : ObjectDB.instance;
            if (db != null && db.m_items != null) { GameObject i = db.m_items.Find(x => x != null && x.name == name); if (i != null) return i; }
            return null;
        }

        internal static IEnumerable<GameObject> GamePrefabs()
        {
            ZNetScene scene = s_scene != null ? s_scene : ZNetScene.instance;
            if (scene?.m_prefabs != null) foreach (GameObject go in scene.m_prefabs.ToArray()) yield return go;
            if (scene?.m_nonNetViewPrefabs != null) foreach (GameObject go in scene.m_nonNetViewPrefabs.ToArray()) yield return go;
            ObjectDB db = s_db != null ? s_db : ObjectDB.instance;
            if (db?.m_items != null) foreach (GameObject go in db.m_items.ToArray()) yield return go;
        }

        internal static IEnumerable<Object> GameAssets()
        {
            ObjectDB db = s_db != null ? s_db : ObjectDB.instance;
            if (db?.m_StatusEffects != null) foreach (StatusEffect se in db.m_StatusEffects.ToArray()) yield return se;
            if (db?.m_recipes != null) foreach (Recipe r in db.m_recipes.ToArray()) yield return r;
            foreach (CustomStatusEffect se in ItemManager.Instance.StatusEffects) yield return se.StatusEffect;
        }

        internal static string GameLanguage() => Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;

        // Calls each subscriber on its own, so one failing handler doesn't stop the others.
        internal static void Fire(Action ev, string name)
        {
            if (ev == null) return;
            foreach (Delegate d in ev.GetInvocationList())
                try { ((Action)d)(); }
                catch (Exception e) { Main.Log.LogError($"{name}: {d.Method.DeclaringType?.FullName}.{d.Method.Name}: {e}"); }
        }
    }
}
