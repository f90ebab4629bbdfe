// Replacement for the Jotunn library: PrefabManager - copies of vanilla prefabs, empty prefabs and the
// plug-ins' own prefabs, kept inactive under a hidden container (so their Awake doesn't run) and put into
// the game's ZNetScene when it awakes; its Cache finds any loaded object by type and name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ??= new PrefabManager();

        // Fired once the game's vanilla prefabs exist (the start menu's object database), before registration.
        public static event Action OnVanillaPrefabsAvailable;
        // Fired after the custom prefabs were put into ZNetScene.
        public static event Action OnPrefabsRegistered;

        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject m_container;

        // The hidden, inactive parent of every prefab made here.
        internal GameObject Container
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("_JotunnPrefabContainer");
                    m_container.SetActive(false);
                    m_container.hideFlags = HideFlags.HideAndDontSave;
                    Object.DontDestroyOnLoad(m_container);
                }
                return m_container;
            }
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name)) { Main.Log.LogWarning("CreateEmptyPrefab: no name"); return null; }
            var go = new GameObject(name);
            go.transform.SetParent(Container.transform, false);
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null) { Main.Log.LogWarning($"CreateClonedPrefab {name}: no prefab {baseName} to copy"); return null; }
            return CreateClonedPrefab(name, basePrefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || prefab == null) { Main.Log.LogWarning($"CreateClonedPrefab {name}: nothing to copy"); return null; }
            GameObject copy = Object.Instantiate(prefab, Container.transform);
            copy.name = name;
            return copy;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));
        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid()) { Main.Log.LogWarning("AddPrefab: no prefab"); return; }
            string name = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(name)) { Main.Log.LogWarning($"AddPrefab: {name} is already added"); return; }
            Prefabs.Add(name, customPrefab);
            if (Registration.Registered) Registration.RegisterPrefab(customPrefab.Prefab);
        }

        // A prefab by name: the custom ones, then the game's scene and object database, then the cache. A copy
        // made here and not added is no prefab yet (the library's cache of loaded objects was taken before it).
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab cp) && cp.Prefab != null) return cp.Prefab;
            GameObject go = Registration.GamePrefab(name);
            if (go != null) return go;
            foreach (CustomItem ci in ItemManager.Instance.Items) if (ci.ItemPrefab != null && ci.ItemPrefab.name == name) return ci.ItemPrefab;
            foreach (CustomPiece p in PieceManager.Instance.Pieces) if (p.PiecePrefab != null && p.PiecePrefab.name == name) return p.PiecePrefab;
            go = Cache.GetPrefab<GameObject>(name);
            return go != null && m_container != null && go.transform.root == m_container.transform ? null : go;
        }

        internal static void FireVanillaPrefabsAvailable() => Registration.Fire(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        internal static void FirePrefabsRegistered() => Registration.Fire(OnPrefabsRegistered, nameof(OnPrefabsRegistered));

        // Every loaded object by type and name: the registered prefabs first (custom, then the game's),
        // then every object of the scene (hidden prefab holders included); objects that are no GameObject
        // or component (sounds, materials, status effects...) are found in the fields of the components
        // and in the object database.
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => GetPrefab(typeof(T), name) as T;

            public static Object GetPrefab(Type type, string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (IsSceneType(type))
                {
                    foreach (GameObject go in Candidates())
                        if (go != null && go.name == name) { Object o = Pick(go, type); if (o != null) return o; }
                    return null;
                }
                return GetPrefabs(type).TryGetValue(name, out Object found) ? found : null;
            }

            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var result = new Dictionary<string, Object>();
                if (IsSceneType(type))
                {
                    foreach (GameObject go in Candidates())
                        if (go != null && !result.ContainsKey(go.name)) { Object o = Pick(go, type); if (o != null) result[go.name] = o; }
                    return result;
                }
                var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (GameObject go in Candidates())
                {
                    if (go == null || !seen.Add(go)) continue;
                    foreach (Component c in go.GetComponents<Component>()) Held(c, type, result, seen);
                }
                foreach (Object o in Registration.GameAssets()) { Take(o, type, result); if (o != null && seen.Add(o)) Held(o, type, result, seen); }
                return result;
            }

            private static bool IsSceneType(Type t) => t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t);
            private static Object Pick(GameObject go, Type type) => type == typeof(GameObject) ? go : (Object)go.GetComponent(type);

            private static IEnumerable<GameObject> Candidates()
            {
                foreach (CustomPrefab cp in Instance.Prefabs.Values) yield return cp.Prefab;
                foreach (GameObject go in Registration.GamePrefabs()) yield return go;
                foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true)) yield return go;
            }

            private static void Take(Object o, Type type, Dictionary<string, Object> result)
            {
                if (o != null && type.IsInstanceOfType(o) && !result.ContainsKey(o.name)) result[o.name] = o;
            }

            // The objects held in the fields of an object (directly, or in an array or list).
            private static void Held(Object owner, Type type, Dictionary<string, Object> result, HashSet<object> seen)
            {
                for (Type t = owner.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType.IsPrimitive || f.FieldType == typeof(string)) continue;
                        object v;
                        try { v = f.GetValue(owner); } catch { continue; }
                        if (v is Object o) Take(o, type, result);
                        else if (v is IEnumerable e)
                            foreach (object x in e) if (x is Object xo) Take(xo, type, result);
                    }
            }
        }
    }
}
