/*
 * Loads the Pertho rune plugin. At startup it registers the item text, installs Harmony patches
 * through MagiaScrollLatch and PerthoGuard, and adds a PerthoCaster component. Once vanilla
 * prefabs exist, it builds the craftable item, cloned from SurtlingCore, and the zone prefab, each
 * inside its own try so one failure does not block the other.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System;

namespace RuneOfPertho
{
    /// <summary>
    /// Clients must have the mod with a matching minor version, and config sync is admin-only.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfPerthoPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofpertho";
        public const string PluginName = "Rune of Pertho";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfPertho";
        public const string ItemToken = "$item_runeofpertho";
        public const string BaseItemPrefab = "SurtlingCore";
        public const string ZonePrefabName = "PerthoSign";

        internal static RuneOfPerthoPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null if creating the sign prefab throws.
        /// </summary>
        internal static UnityEngine.GameObject ZonePrefab;

        private CustomItem _item;

        void Awake()
        {
            Instance = this;
            Log      = Logger;

            // The base prefab being cloned does not exist yet during Awake, so item creation waits
            // for this event.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;

            var loc = LocalizationManager.Instance.GetLocalization();
            var d = new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_runeofpertho", "Runa Powrotu (Pertho)" },
                { "item_runeofpertho_desc",
                  "Pertho – powrót. Kółko wybiera grób z mapy albo odrodzenie. " +
                  "Powrót do grobu (120 eitru) przenosi cię na miejsce śmierci; znacznik potem znika, " +
                  "a runa odnawia się 8 minut. Odrodzenie to znak na 700 eitru, napełniany z paska. Po użyciu zapas przepada." }
            };
            loc.AddTranslation("Polish", d);
            // English gets a copy of the same dictionary, so both languages show identical text
            // without sharing one dictionary instance.
            loc.AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>(d));

            var harmony = new Harmony(PluginGUID);
            MagiaRuniczna.MagiaScrollLatch.Ensure(harmony);
            PerthoGuard.TryApply(harmony);

            gameObject.AddComponent<PerthoCaster>();
            Log.LogInfo("Rune of Pertho 0.42.218 załadowany.");
        }

        private void OnVanilla()
        {
            // Unsubscribes first, so the item and prefab are built once even if the event is
            // raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;

            try { CreateItem(); }
            catch (Exception e) { Log.LogError("Przedmiot Pertho: " + e); }

            try { ZonePrefab = PerthoSign.CreatePrefab(); }
            catch (Exception e) { Log.LogError("Znak Pertho: " + e); }
        }

        /// <summary>
        /// The recipe is crafted at a level 1 workbench: 8 leather scraps and 4 bone fragments,
        /// plus 2 of each per upgrade level, all recovered on deconstruction.
        /// </summary>
        private void CreateItem()
        {
            var config = new ItemConfig
            {
                Name           = ItemToken,
                Description    = "$item_runeofpertho_desc",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements    = new[]
                {
                    new RequirementConfig("LeatherScraps",  8, 2, true),
                    new RequirementConfig("BoneFragments",  4, 2, true),
                },
                Amount    = 1,
                Weight    = 0.4f,
                StackSize = 1
            };
            _item = new CustomItem(ItemPrefabName, BaseItemPrefab, config);

            // Overrides the data copied from the clone: a single-stack tool with four quality
            // levels, no durability, allowed through portals, then finished by
            // HardenAsPermanentTool.
            var shared = _item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType         = ItemDrop.ItemData.ItemType.Tool;
            shared.m_maxQuality       = 4;
            shared.m_maxStackSize     = 1;
            shared.m_useDurability    = false;
            shared.m_teleportable     = true;
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);

            ItemManager.Instance.AddItem(_item);
            Log.LogInfo("Dodano przedmiot RuneOfPertho.");
        }
    }
}
