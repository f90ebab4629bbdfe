// The start's loader: does what BepInEx does for the game. It finds every [BepInPlugin] class in
// Jotunn.dll and MagiaRuniczna.dll, orders them by their [BepInDependency] attributes (a plug-in whose
// hard dependency is absent is not loaded, and the log says why; soft ones only order), creates each
// on its own GameObject (Awake), starts the game's stand-in world, and runs the engine's frame loop
// (Start before the first Update). Tests start the plug-ins through this same loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Host
{
    public static class Loader
    {
        public static readonly List<BaseUnityPlugin> Loaded = new List<BaseUnityPlugin>();
        public static readonly List<string> Skipped = new List<string>();
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Host");
        public static bool Started { get; private set; }

        public static IEnumerable<Assembly> PluginAssemblies()
        {
            yield return typeof(Jotunn.Main).Assembly;
            yield return Assembly.Load("MagiaRuniczna");
        }

        // Every [BepInPlugin] class, in the order BepInEx would load them.
        public static List<Type> Ordered(IEnumerable<Type> types, List<string> skipped)
        {
            var byGuid = new Dictionary<string, Type>();
            foreach (var t in types)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || t.IsAbstract) continue;
                if (byGuid.ContainsKey(meta.GUID)) { skipped.Add($"{t.FullName}: GUID {meta.GUID} stands twice"); continue; }
                byGuid[meta.GUID] = t;
            }
            var result = new List<Type>();
            var state = new Dictionary<string, int>();
            bool Visit(string guid)
            {
                if (state.TryGetValue(guid, out int s)) return s == 2;
                state[guid] = 1;
                var t = byGuid[guid];
                foreach (var dep in t.GetCustomAttributes<BepInDependency>())
                {
                    bool hard = (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    if (!byGuid.ContainsKey(dep.DependencyGUID))
                    {
                        if (hard) { skipped.Add($"{t.FullName}: hard dependency {dep.DependencyGUID} is missing"); state[guid] = 3; return false; }
                        continue;
                    }
                    if (state.TryGetValue(dep.DependencyGUID, out int ds) && ds == 1) continue; // a cycle: BepInEx breaks it too
                    if (!Visit(dep.DependencyGUID) && hard) { skipped.Add($"{t.FullName}: hard dependency {dep.DependencyGUID} was not loaded"); state[guid] = 3; return false; }
                }
                state[guid] = 2;
                result.Add(t);
                return true;
            }
            foreach (var guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);
            return result;
        }

        // Loads every plug-in (Awake), then starts the game's world. gameDir holds BepInEx/ (config, log).
        public static void Start(string gameDir)
        {
            if (Started) return;
            Started = true;
            Directory.CreateDirectory(gameDir);
            Paths.SetRoot(Path.Combine(Path.GetFullPath(gameDir), "BepInEx"));
            Application.persistentDataPath = Path.Combine(Path.GetFullPath(gameDir), "persistent");   // the saved world and profile
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);   // the game folder's plug-in folder, as BepInEx has it
            EngineScene.OnException = (e, where) => Log.LogError($"{where}: {e}");
            var types = new List<Type>();
            foreach (var asm in PluginAssemblies())
            {
                try { types.AddRange(asm.GetTypes()); }
                catch (ReflectionTypeLoadException e) { types.AddRange(e.Types.Where(t => t != null)); }
            }
            foreach (var t in Ordered(types, Skipped))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                var holder = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                try
                {
                    var plugin = Chainloader.Load(t, holder);
                    Loaded.Add(plugin);
                    Log.LogInfo($"Loaded plug-in {meta.GUID} ({meta.Name} {meta.Version})");
                }
                catch (Exception e) { Skipped.Add($"{t.FullName}: {e.GetBaseException().Message}"); Log.LogError($"Could not load {meta.GUID}: {e}"); }
            }
            foreach (var s in Skipped) Log.LogWarning("Not loaded: " + s);
            Log.LogInfo($"{Loaded.Count} plug-ins loaded");
            RunFrames(1);   // each plug-in's Start, before the game's world comes up
            GameWorld.Start();
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType?.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            Log.LogInfo($"Harmony patches applied to {patched.Count} game methods" + (patched.Count > 0 ? ": " + string.Join(", ", patched) : ""));
        }

        public static void RunFrames(int n, float dt = 1f / 30f)
        {
            for (int i = 0; i < n; i++) EngineScene.RunFrame(dt);
        }

        // A line of player input. Host words press, hold or release a key, scroll, move the mouse (look: by
        // DX DY for a frame, the "Mouse X"/"Mouse Y" axes that turn the view) or run
        // frames; any other line is typed into the game's console. Returns false on "quit".
        public static bool Input(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            switch (w[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "frames": RunFrames(w.Length > 1 ? int.Parse(w[1]) : 1); return true;
                case "press":
                    foreach (var k in Keys(w)) UnityEngine.Input.Press(k);
                    RunFrames(1);
                    foreach (var k in Keys(w)) UnityEngine.Input.Release(k);
                    RunFrames(1);
                    return true;
                case "hold": foreach (var k in Keys(w)) UnityEngine.Input.Press(k); RunFrames(1); return true;
                case "release": foreach (var k in Keys(w)) UnityEngine.Input.Release(k); RunFrames(1); return true;
                case "wheel": UnityEngine.Input.mouseScrollDelta = new Vector2(0f, w.Length > 1 ? float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture) : 1f); RunFrames(1); return true;
                case "look": UnityEngine.Input.Look(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture)); RunFrames(1); return true;
                case "mouse": UnityEngine.Input.mousePosition = new Vector3(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture), 0f); return true;
            }
            if (!GameWorld.TypeLine(line)) Log.LogWarning("The game's console did not take: " + line);
            RunFrames(1);
            return true;
        }
        private static IEnumerable<KeyCode> Keys(string[] w)
        {
            for (int i = 1; i < w.Length; i++)
                if (UnityEngine.Input.TryKey(w[i], out var k)) yield return k;
                else Log.LogWarning("No such key: " + w[i]);
        }
    }
}
