/*
 * Binds the server-synced settings for the items that extend the cauldron and reads them back with
 * bounds applied. Each property returns a default until Bind has stored its entry: a 5 m range, a
 * 0.15 cut in brewing time, the shelf turned on, and a 0.2 mortar chance. KindOf maps a game
 * object's prefab name to one of three kind codes by comparing it with
 * MagiaKociolek955Rules.ExtensionPrefabs.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaKociolek955
    {
        internal const int KindRack = 1;
        internal const int KindShelf = 2;
        internal const int KindMortar = 4;

        private static ConfigEntry<float> s_range;
        private static ConfigEntry<float> s_rack;
        private static ConfigEntry<float> s_mortar;
        private static ConfigEntry<bool> s_shelf;

        /// <summary>
        /// The value is clamped again here, so a value outside the declared range is still kept
        /// within 1 to 20 m.
        /// </summary>
        internal static float ExtRange
        {
            get { return s_range == null ? 5f : Mathf.Clamp(s_range.Value, 1f, 20f); }
        }

        internal static float RackCut
        {
            get { return s_rack == null ? 0.15f : Mathf.Clamp(s_rack.Value, 0f, 0.6f); }
        }

        /// <summary>
        /// An unbound shelf setting counts as on.
        /// </summary>
        internal static bool ShelfOn
        {
            get { return s_shelf == null || s_shelf.Value; }
        }

        internal static float MortarChance
        {
            get { return s_mortar == null ? 0.2f : Mathf.Clamp01(s_mortar.Value); }
        }

        /// <summary>
        /// All four entries are bound as admin-only in one section.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null)
            {
                return;
            }

            try
            {
                string section = "15 - Dekoracje runiczne";
                ConfigurationManagerAttributes adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
                s_range = cfg.Bind(section, "KociolekRozszerzeniaZasiegV1", 5f,
                    new ConfigDescription(
                        "Zasięg (m), w którym stojak na przyprawy, regał alchemika i moździerz łączą się z Kociołkiem " +
                        "runicznym jak rozszerzenia stacji. Synchronizowane z serwera (admin). V1.",
                        new AcceptableValueRange<float>(1f, 20f), adminOnly));
                s_rack = cfg.Bind(section, "KociolekStojakCzasV1", 0.15f,
                    new ConfigDescription(
                        "Stojak na przyprawy przy kociołku skraca warzenie o tę część (0,15 = −15%). " +
                        "Synchronizowane z serwera (admin). V1.",
                        new AcceptableValueRange<float>(0f, 0.6f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_shelf = cfg.Bind(section, "KociolekRegalPoziomV1", true,
                    new ConfigDescription(
                        "Regał alchemika przy kociołku daje poziom stacji 2 (odblokowuje mocniejsze przepisy, " +
                        "np. Wywar z odłamków). Synchronizowane z serwera (admin). V1.",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_mortar = cfg.Bind(section, "KociolekMozdzierzSzansaV1", 0.2f,
                    new ConfigDescription(
                        "Moździerz przy kociołku: szansa na +1 Esencję w przepisach na Esencję (rzut właściciela " +
                        "przy starcie partii). Synchronizowane z serwera (admin). V1.",
                        new AcceptableValueRange<float>(0f, 1f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (System.Exception ex)
            {
                // If binding throws, it is logged. Entries bound before the failure keep their
                // values, and the rest fall back to the property defaults.
                MagiaLog.Site("MagiaKociolek955.Bind", ex);
            }
        }

        /// <summary>
        /// Returns 1, 2 or 4 for the rack, shelf or mortar. A null object or any other prefab gives
        /// 0.
        /// </summary>
        internal static int KindOf(GameObject go)
        {
            if (go == null)
            {
                return 0;
            }

            // The instance name is first reduced to its prefab name and passed through
            // MagiaMlotek4209Rules.Orig before it is compared.
            string orig = MagiaMlotek4209Rules.Orig(Utils.GetPrefabName(go.name));
            if (orig == MagiaKociolek955Rules.ExtensionPrefabs[0])
            {
                return KindRack;
            }

            if (orig == MagiaKociolek955Rules.ExtensionPrefabs[1])
            {
                return KindShelf;
            }

            if (orig == MagiaKociolek955Rules.ExtensionPrefabs[2])
            {
                return KindMortar;
            }

            return 0;
        }
    }
}
