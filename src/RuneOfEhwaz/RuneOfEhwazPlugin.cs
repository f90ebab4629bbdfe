/*
 * Registers the plugin and, during Awake, binds three config entries and adds one set of item
 * texts under both Polish and English. It then passes a Harmony instance to EhwazGuard, registers
 * EhwazPeer and attaches two components to its own game object. Once the game's base prefabs
 * exist, it clones a base prefab into a craftable quality-4 tool and hands it to the item manager.
 * SoundGain gives other code a 0–1 volume taken from the two sound entries.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RuneOfEhwaz
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfEhwazPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofehwaz";
        public const string PluginName = "Rune of Ehwaz";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfEhwaz";
        public const string ItemToken = "$item_runeofehwaz";
        public const string BaseItemPrefab = "SurtlingCore"; // Surtling Core

        /// <summary>
        /// Set in Awake so static helpers can reach the live plugin.
        /// </summary>
        internal static RuneOfEhwazPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> SoundOn;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<float> MaxHealthBonusL4;

        CustomItem _item;

        void Awake()
        {
            Instance = this;
            Log = Logger;
SoundOn = Config.Bind("1 - Ehwaz (więź)", "DzwiekiV1", true, new ConfigDescription("Ton przy przejmowaniu, nawiązaniu i uwolnieniu."));
SoundVolume = Config.Bind("1 - Ehwaz (więź)", "GlosnoscV1", 0.5f, new ConfigDescription("Jak głośno gra Ehwaz.", new AcceptableValueRange<float>(0f, 1f)));
// Accepts 0 to 1000 and is marked admin-only, so only an admin can change it under the
// synchronization mode above.
MaxHealthBonusL4 = Config.Bind("1 - Ehwaz (więź)", "PremiaZdrowiaPoziom4NajwyzejV1", 150f, new ConfigDescription("0.36.96: poziom 4 daje dziesiątą część zdrowia najsilniejszego związanego stworzenia, najwyżej tyle zdrowia więcej.", new AcceptableValueRange<float>(0f, 1000f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The item clones BaseItemPrefab, so it can only be built after the base prefabs
            // exist.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            var loc = LocalizationManager.Instance.GetLocalization();
            var pol = new Dictionary<string, string>
            {
                { "item_runeofehwaz", "Runa Więzi (Ehwaz)" },
                { "item_runeofehwaz_desc", "Ehwaz – więź. Wyceluj w stworzenie i przytrzymaj lewy przycisk myszy. Sznur trzyma cel, choć zejdzie z celownika. Przerywa puszczenie, prawy przycisk albo oddalenie ponad 12 metrów. Wydany eitr nie wraca. Po przejęciu nad stworzeniem jest znak. Inni gracze też widzą ten znak i sznur podczas przejęcia. Celownik na wrogu: E = Do ataku! Celownik na swoim stworzeniu: prawy przycisk przez 1,5 sekundy uwalnia. Troll się nie poddaje." },
            };
            // AddTranslation takes the language by ref, which is why these are locals rather than
            // literals.
            string pl = "Polish", en = "English";
            loc.AddTranslation(ref pl, pol);
            // English gets a copy of the same dictionary, so both languages show the Polish text.
            loc.AddTranslation(ref en, new Dictionary<string, string>(pol));

            EhwazGuard.TryApply(new Harmony(PluginGUID));
            EhwazPeer.Register();
            gameObject.AddComponent<EhwazPeerDriver>();
            gameObject.AddComponent<EhwazCaster>();
            Log.LogInfo("Rune of Ehwaz " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// Returns 0 when sound is switched off and 0.5 when the entries are not yet bound.
        /// Otherwise it returns the volume clamped to 0–1, so 0.7 stays 0.7.
        /// </summary>
        internal static float SoundGain()
        {
            if (SoundOn != null && !SoundOn.Value) return 0f;
            return SoundVolume != null ? Mathf.Clamp01(SoundVolume.Value) : 0.5f;
        }

        void OnVanilla()
        {
            // Unsubscribes first, so the item is created only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            // A failure is logged instead of escaping the event handler.
            try { CreateItem(); }
            catch (System.Exception e) { Log.LogError("Przedmiot Ehwaz: " + e); }
        }

        void CreateItem()
        {
            ItemConfig cfg = new ItemConfig();
            cfg.Name = ItemToken;
            cfg.Description = "$item_runeofehwaz_desc";
            cfg.CraftingStation = "piece_workbench";
            cfg.MinStationLevel = 1;
            // Each requirement gives a base amount, an extra amount per quality level, and whether
            // the material comes back when the item is deconstructed.
            cfg.Requirements = new[]
            {
                new RequirementConfig("LeatherScraps", 8, 2, true),
                new RequirementConfig("BoneFragments", 4, 2, true)
            };
            cfg.Amount = 1;
            cfg.Weight = 0.4f;
            cfg.StackSize = 1;

            // Cloning copies the base prefab, and the shared item data is then changed on that
            // copy.
            _item = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var sh = _item.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            sh.m_maxQuality = 4;
            sh.m_maxStackSize = 1;
            sh.m_useDurability = false;
            sh.m_teleportable = true;
            // Runs after the settings above, so anything it sets on the same fields takes
            // precedence.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(sh);
            ItemManager.Instance.AddItem(_item);
            Log.LogInfo("Dodano przedmiot RuneOfEhwaz.");
        }
    }
}
