/*
 * Maps each summon kind to a display name, a reserve value, a prefab name and the rune level that
 * unlocks it. Per-kind values are read from the plugin's configuration entries. Available walks
 * the enum and keeps the unlocked kinds. ResolvePrefab looks the configured name up in the network
 * scene and then falls back through a fixed list of built-in names per kind.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RuneOfDanceMacabre {
    internal static class SummonTypes {
        public static string DisplayName(SummonKind k) {
            switch (k) {
                case SummonKind.Skeleton: return "Szkielet";
                case SummonKind.Archer: return "Łucznik";
                case SummonKind.Draugr: return "Draugr";
                case SummonKind.Wraith: return "Upiór";
                case SummonKind.Ghost: return "Duch";
                case SummonKind.Ulv: return "Ulv";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Ulv returns 0 and unknown kinds 60. The other kinds read their config entry on every
        /// call, so an edited value is seen on the next call.
        /// </summary>
        public static float Reserve(SummonKind k) {
            switch (k) {
                case SummonKind.Skeleton: return RuneOfDanceMacabrePlugin.ReserveSkeleton.Value;
                case SummonKind.Archer: return RuneOfDanceMacabrePlugin.ReserveArcher.Value;
                case SummonKind.Draugr: return RuneOfDanceMacabrePlugin.ReserveDraugr.Value;
                case SummonKind.Wraith: return RuneOfDanceMacabrePlugin.ReserveWraith.Value;
                case SummonKind.Ghost: return RuneOfDanceMacabrePlugin.ReserveGhost.Value;
                // ulv nie ma reserve.
                case SummonKind.Ulv: return 0f;
                default: return 60f;
            }
        }

        public static string PrefabName(SummonKind k) {
            switch (k) {
                case SummonKind.Skeleton: return RuneOfDanceMacabrePlugin.PrefabSkeleton.Value;
                case SummonKind.Archer: return RuneOfDanceMacabrePlugin.PrefabArcher.Value;
                case SummonKind.Draugr: return RuneOfDanceMacabrePlugin.PrefabDraugr.Value;
                case SummonKind.Wraith: return RuneOfDanceMacabrePlugin.PrefabWraith.Value;
                case SummonKind.Ghost: return RuneOfDanceMacabrePlugin.PrefabGhost.Value;
                // Ulv and unknown kinds use fixed names instead of configuration.
                case SummonKind.Ulv: return "Ulv";
                default: return "Skeleton";
            }
        }

        /// <summary>
        /// Thresholds: Skeleton and Ulv from level 1, Archer from 2, Draugr from 3, Wraith and
        /// Ghost from 4. For example, level 2 unlocks Skeleton, Archer and Ulv, and levels below 1
        /// unlock nothing.
        /// </summary>
        public static bool Unlocked(SummonKind k, int runeLevel) {
            switch (k) {
                case SummonKind.Skeleton: return runeLevel >= 1;
                case SummonKind.Archer: return runeLevel >= 2;
                case SummonKind.Draugr: return runeLevel >= 3;
                case SummonKind.Wraith:
                case SummonKind.Ghost: return runeLevel >= 4;
                case SummonKind.Ulv: return runeLevel >= 1;   // Ulv jest od Szkieletu
                default: return false;
            }
        }

        /// <summary>Dostępne typy dla danego poziomu Runy, w kolejności rosnącej (domyślny = jedyny/pierwszy).</summary>
        public static List<SummonKind> Available(int runeLevel) {
            var list = new List<SummonKind>();
            // Order follows Enum.GetValues, which sorts by the underlying numeric values, not by
            // the case order in Unlocked.
            foreach (SummonKind k in System.Enum.GetValues(typeof(SummonKind)))
                if (Unlocked(k, runeLevel)) list.Add(k);
            return list;
        }

        /// <summary>Prefab danego typu; gdy prefab(e) go nie ma — fallback (archer → draugr → skeleton).</summary>
        public static GameObject ResolvePrefab(SummonKind k) {
            // Returns null until the network scene exists, so callers must handle a missing
            // prefab.
            if (ZNetScene.instance == null) return null;
            string primary = PrefabName(k);
            var p = ZNetScene.instance.GetPrefab(primary);
            if (p != null) return p;
            string[] fallbacks;
            switch (k) {
                case SummonKind.Archer: fallbacks = new[] { "Draugr_Ranged", "Skeleton", "Draugr" }; break;
                case SummonKind.Draugr: fallbacks = new[] { "Draugr", "Draugr_Elite", "Skeleton" }; break;
                case SummonKind.Wraith: fallbacks = new[] { "Wraith", "Ghost" }; break;
                case SummonKind.Ghost: fallbacks = new[] { "Ghost", "Wraith" }; break;
                case SummonKind.Ulv: fallbacks = new[] { "Ulv" }; break;
                default: fallbacks = new[] { "Skeleton", "Skeleton_NoArcher" }; break;
            }
            // The primary name is tried again if it is in the list, and the warning is logged only
            // when a different name succeeds. For example, a missing configured Archer prefab
            // tries Draugr_Ranged, then Skeleton, then Draugr.
            foreach (var name in fallbacks) {
                p = ZNetScene.instance.GetPrefab(name);
                if (p != null) {
                    if (name != primary) RuneOfDanceMacabrePlugin.Log.LogWarning($"Prefab '{primary}' niedostępny – używam '{name}'.");
                    return p;
                }
            }
            RuneOfDanceMacabrePlugin.Log.LogWarning($"Brak prefabu dla {DisplayName(k)} ({primary}).");
            return null;
        }
    }
}
