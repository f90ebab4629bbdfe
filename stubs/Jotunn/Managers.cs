// Replacement for the Jotunn library: the smaller managers (Jotunn.Managers) - LocalizationManager
// ($tokens translated in the game's texts), CommandManager (console commands in the game's console),
// ZoneManager (vegetation, locations), CreatureManager, SynchronizationManager (admin state, config
// synchronization) and RenderManager (item icons).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ??= new LocalizationManager();

        public const string DefaultLanguage = "English";
        private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

        // One localization per plug-in (by its GUID), and one for the library itself.
        private readonly Dictionary<string, CustomLocalization> Localizations = new Dictionary<string, CustomLocalization>();

        // The calling plug-in's localization.
        public CustomLocalization GetLocalization() => GetLocalization(Utils.ModRegistry.CallingPlugin()?.GUID ?? Main.ModGuid);
        private CustomLocalization GetLocalization(string guid)
        {
            if (!Localizations.TryGetValue(guid, out CustomLocalization l)) Localizations[guid] = l = new CustomLocalization();
            return l;
        }

        internal string CurrentLanguage => Registration.GameLanguage() ?? DefaultLanguage;

        private bool HasIn(string language, string token)
        {
            foreach (CustomLocalization l in Localizations.Values) if (l.Contains(language, token)) return true;
            return false;
        }

        internal bool Translate(string token, out string text)
        {
            string lang = CurrentLanguage;
            foreach (CustomLocalization l in Localizations.Values) if (l.TryTranslate(lang, token, out text)) return true;
            foreach (CustomLocalization l in Localizations.Values) if (l.TryTranslate(DefaultLanguage, token, out text)) return true;
            text = null;
            return false;
        }

        // Replaces the known $tokens in a text (runs before the game's Localization.Localize).
        internal string Localize(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0 || Localizations.Count == 0) return text;
            return s_token.Replace(text, m => Translate(m.Value, out string t) ? t : m.Value);
        }

        // The game's own table gets every token in the current language (English where it has none), so the
        // game's lookups know them too; later translations follow as they are added.
        internal void PushToGame()
        {
            Localization game = Localization.instance;
            if (game == null) return;
            m_pushed = true;
            string lang = CurrentLanguage;
            foreach (CustomLocalization l in Localizations.Values)
            {
                foreach (var kv in l.GetTranslations(DefaultLanguage)) game.AddWord(kv.Key, kv.Value);
                if (lang != DefaultLanguage) foreach (var kv in l.GetTranslations(lang)) game.AddWord(kv.Key, kv.Value);
            }
        }
        private bool m_pushed;

        internal void Added(string language, string token, string text)
        {
            if (!m_pushed || Localization.instance == null) return;
            string lang = CurrentLanguage;
            if (string.Equals(language, lang, StringComparison.OrdinalIgnoreCase)) Localization.instance.AddWord(token, text);
            else if (string.Equals(language, DefaultLanguage, StringComparison.OrdinalIgnoreCase) && !HasIn(lang, token))
                Localization.instance.AddWord(token, text);
        }

        internal int TokenCount
        {
            get
            {
                var all = new HashSet<string>();
                foreach (CustomLocalization l in Localizations.Values)
                    foreach (string lang in l.GetLanguages()) foreach (string k in l.GetTranslations(lang).Keys) all.Add(k);
                return all.Count;
            }
        }
    }

    public class CommandManager
    {
        private static CommandManager s_instance;
        public static CommandManager Instance => s_instance ??= new CommandManager();

        internal readonly List<ConsoleCommand> CustomCommands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) { Main.Log.LogWarning("AddConsoleCommand: no command"); return; }
            if (cmd.Name.IndexOf(' ') >= 0) { Main.Log.LogWarning($"AddConsoleCommand: '{cmd.Name}' has a space in its name"); return; }
            if (CustomCommands.Exists(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            { Main.Log.LogWarning($"AddConsoleCommand: {cmd.Name} is already added"); return; }
            CustomCommands.Add(cmd);
            Registration.RegisterCommand(cmd);
        }
    }

    public class ZoneManager
    {
        private static ZoneManager s_instance;
        public static ZoneManager Instance => s_instance ??= new ZoneManager();

        // Fired once the game's ZoneSystem has its vanilla locations and vegetation.
        public static event Action OnVanillaLocationsAvailable;

        internal readonly List<CustomVegetation> Vegetations = new List<CustomVegetation>();

        public bool AddCustomVegetation(CustomVegetation customVegetation)
        {
            if (customVegetation == null || !customVegetation.IsValid()) { Main.Log.LogWarning("AddCustomVegetation: no prefab"); return false; }
            if (Vegetations.Exists(v => v.Name == customVegetation.Name)) { Main.Log.LogWarning($"AddCustomVegetation: {customVegetation.Name} is already added"); return false; }
            Vegetations.Add(customVegetation);
            if (PrefabManager.Instance.GetPrefab(customVegetation.Name) == null)
                PrefabManager.Instance.AddPrefab(new CustomPrefab(customVegetation.Prefab, false));
            if (Registration.ZonesReady) Registration.RegisterVegetation(customVegetation);
            return true;
        }

        // A location of the game's ZoneSystem by its prefab name.
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locations == null || string.IsNullOrEmpty(name)) return null;
            foreach (ZoneSystem.ZoneLocation zl in zs.m_locations) if (zl != null && zl.m_prefabName == name) return zl;
            return null;
        }

        internal static void FireVanillaLocationsAvailable() => Registration.Fire(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
    }

    public class CreatureManager
    {
        private static CreatureManager s_instance;
        public static CreatureManager Instance => s_instance ??= new CreatureManager();

        internal readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || !customCreature.IsValid()) { Main.Log.LogWarning("AddCreature: no prefab"); return false; }
            if (Creatures.Exists(c => c.Prefab.name == customCreature.Prefab.name)) { Main.Log.LogWarning($"AddCreature: {customCreature} is already added"); return false; }
            Creatures.Add(customCreature);
            if (!PrefabManager.Instance.Prefabs.ContainsKey(customCreature.Prefab.name))   // a clone is found in the scene, yet not registered
                PrefabManager.Instance.AddPrefab(new CustomPrefab(customCreature.Prefab, false));
            if (Registration.Registered) customCreature.ResolveDrops();
            return true;
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager s_instance;
        public static SynchronizationManager Instance => s_instance ??= new SynchronizationManager();

        // Fired when configuration arrives from the server (a local game is its own server, so it only
        // fires when the host or the tests hand over a synchronization).
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
        /// <summary>
        /// In this stub the flag starts true and changes only through the internal setter. In
        /// Jotunn it is updated from the server's admin check, so a client without admin rights
        /// reads false there.
        /// </summary>
        private bool m_admin = true;
        // In a local game the player hosts the world and so is its admin.
        public bool PlayerIsAdmin
        {
            get => m_admin;
            internal set => m_admin = value;
        }

    }

    // Renders icons of prefabs: the picture is drawn nowhere, the sprite holds a texture of the asked size.
    public class RenderManager
    {
        private static RenderManager s_instance;
        public static RenderManager Instance => s_instance ??= new RenderManager();

        private readonly Dictionary<string, Sprite> m_cache = new Dictionary<string, Sprite>();

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest == null || renderRequest.Target == null) return null;
             string key = renderRequest.TargetPlugin?.GUID + "|" + renderRequest.Target.name + "|" + renderRequest.Width + "x" + renderRequest.Height;
            if (renderRequest.UseCache && m_cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            // This stub never reads the request's Rotation, FieldOfView, DistanceMultiplier or
            // ParticleSimulationTime, and the texture stays unpainted. Jotunn's renderer uses
            // these values to place its camera and simulate particles before drawing the target
            // into the sprite. Only Width, Height, UseCache, TargetPlugin and the target's name
            // affect the result here: a 64x32 request gives a blank 64x32 sprite named after the
            // target plus "_icon".
            var tex = new Texture2D(renderRequest.Width, renderRequest.Height) { name = renderRequest.Target.name + "_icon" };
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = tex.name;
            if (renderRequest.UseCache) m_cache[key] = sprite;
            return sprite;
        }

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float FieldOfView { get; set; } = 0.5f;
            public float DistanceMultiplier { get; set; } = 1f;
            public bool UseCache { get; set; }
            public float ParticleSimulationTime { get; set; } = 5f;
            public BepInEx.BepInPlugin TargetPlugin { get; set; }
            public RenderRequest(GameObject target) { Target = target; }
        }
    }
}
