/*
 * Maps each summon kind to its label, reserve, prefab name, unlock level and cost text, mostly
 * read from plugin config entries. Available and WheelKinds build the selectable list from the
 * unlock thresholds. The bat swarm is kept out of the reserve-based kinds and appended last.
 * CostText chooses between flow cost, per-second energy rate and a flat reserve figure, depending
 * on which magic modes are on. ResolvePrefab looks up the configured prefab in the network scene,
 * then walks a per-kind fallback list, logging a warning whenever it substitutes a prefab or finds
 * none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAlgiz
{
    /// <summary>
    /// Rodzaje przywołań Algiza; prefab znamy po nazwie z configu.
    /// </summary>
    internal static class SummonTypes
    {
        /// <summary>Nazwa rodzaju w kółku i w wiadomościach.</summary>
        public static string DisplayName(SummonKind k)
        {
            switch (k)
            {
                case SummonKind.Neck: return "Nyks";
                case SummonKind.Boar: return "Dzik";
                case SummonKind.Wolf: return "Wilk";
                case SummonKind.Hatchling: return "Wyvern";
                case SummonKind.Golem: return "Golem";
                case SummonKind.Bat: return "Nietoperze";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Gives the reserve amount for each kind from config. The bat swarm takes nothing from it,
        /// and any kind without a case gets 60. CostText and CastText turn this value into the
        /// per-second energy rate.
        /// </summary>
        public static float Reserve(SummonKind k)
        {
            switch (k)
            {
                case SummonKind.Neck: return RuneOfAlgizPlugin.ReserveNeck.Value;
                case SummonKind.Boar: return RuneOfAlgizPlugin.ReserveBoar.Value;
                case SummonKind.Wolf: return RuneOfAlgizPlugin.ReserveWolf.Value;
                case SummonKind.Hatchling: return RuneOfAlgizPlugin.ReserveHatchling.Value;
                case SummonKind.Golem: return RuneOfAlgizPlugin.ReserveGolem.Value;
                case SummonKind.Bat: return 0f; // rój: jednorazowy, nie z rezerwy
                default: return 60f;
            }
        }

        /// <summary>Nazwa prefabu summona konkretnego typu (z configu).</summary>
        public static string PrefabName(SummonKind k)
        {
            // Prefab names come from config, except for the bat, which is fixed. ResolvePrefab
            // tries this name before its fallbacks.
            switch (k)
            {
                case SummonKind.Neck: return RuneOfAlgizPlugin.PrefabNeck.Value;
                case SummonKind.Boar: return RuneOfAlgizPlugin.PrefabBoar.Value;
                case SummonKind.Wolf: return RuneOfAlgizPlugin.PrefabWolf.Value;
                case SummonKind.Hatchling: return RuneOfAlgizPlugin.PrefabHatchling.Value;
                case SummonKind.Golem: return RuneOfAlgizPlugin.PrefabGolem.Value;
                case SummonKind.Bat: return "Bat";
                default: return "Boar";
            }
        }

        /// <summary>
        /// Unlock thresholds by rune level: Neck and Boar at 1, Wolf and Bat at 2, Hatchling at 3,
        /// Golem at 4. A level of 0 or below unlocks nothing.
        /// </summary>
        public static bool Unlocked(SummonKind k, int runeLevel)
        {
            switch (k)
            {
                case SummonKind.Neck: return runeLevel >= 1;
                case SummonKind.Boar: return runeLevel >= 1;
                case SummonKind.Wolf: return runeLevel >= 2;
                case SummonKind.Hatchling: return runeLevel >= 3;
                case SummonKind.Golem: return runeLevel >= 4;
                case SummonKind.Bat: return runeLevel >= 2;
                default: return false;
            }
        }

        /// <summary>Dostępne rodzaje z rezerwy dla runy danego poziomu.</summary>
        public static List<SummonKind> Available(int runeLevel)
        {
            var list = new List<SummonKind>();
            // The order follows the enum's declaration order. At level 2 the result holds Neck,
            // Boar and Wolf, while Hatchling and Golem are still locked.
            foreach (SummonKind k in Enum.GetValues(typeof(SummonKind)))
            {
                if (k == SummonKind.Bat) continue; // nietoperze dokładane osobno w WheelKinds
                if (Unlocked(k, runeLevel)) list.Add(k);
            }
            return list;
        }
        /// <summary>Kółko: dostępne typy + nietoperze.</summary>
        public static List<SummonKind> WheelKinds(int runeLevel)
        {
            List<SummonKind> l = Available(runeLevel);
            // Bat goes last on the wheel, after every reserve kind, and only from level 2.
            if (Unlocked(SummonKind.Bat, runeLevel)) l.Add(SummonKind.Bat);
            return l;
        }

        /// <summary>Koszt rzutu z przepływu Algiza; przy energii summonów także stawka na sekundę.</summary>
        internal static string CastText(SummonKind k, int level)
        {
            // Bat has a fixed 120 charge. Golem uses the golem energy price when that mode is on.
            // Every other kind asks AlgizFlowCosts for its level-based base cost.
            float basic = k == SummonKind.Bat ? 120f
                : k == SummonKind.Golem && MagiaEnergyGolem.On
                    ? MagiaEnergyGolem.Price
                    : AlgizFlowCosts.Basic(k, level);
            string s = basic.ToString("0.#") + " Y";
            // The per-second rate is appended only for reserve kinds, never for the bat swarm.
            if (k != SummonKind.Bat && MagiaEnergySummons.On)
                s += " · " + MagiaEnergySummons.RateFor(Reserve(k)).ToString("0.##") + " Y/s";
            return s;
        }
        public static string CostText(SummonKind k, int level = 1)
        {
            // Flow mode takes precedence over energy mode. With neither on, the reserve is shown
            // as a negative figure, e.g. a reserve of 60 prints "−60".
            if (MagiaCastFlow.AlgizOn) return CastText(k, level);
            if (MagiaEnergySummons.On) return MagiaEnergySummons.RateFor(Reserve(k)).ToString("0.##") + " Y/s";
            return k == SummonKind.Bat ? "−" + 120f.ToString("0") + " jednorazowo" : "−" + Reserve(k).ToString("0");
        }

        /// <summary>Znajduje prefab po nazwie, potem zapasowe (awarie zostają głośne, ale działają).</summary>
        public static GameObject ResolvePrefab(SummonKind k)
        {
            // Returns null before the network scene exists, so callers must handle a missing
            // prefab.
            if (ZNetScene.instance == null) return null;
            string primary = PrefabName(k);
            GameObject go = ZNetScene.instance.GetPrefab(primary);
            if (go != null) return go;

            // Fallbacks are tried in order. For example, if the configured Wolf prefab is missing,
            // "Wolf" is tried and then "Boar".
            string[] fallbacks;
            switch (k)
            {
                case SummonKind.Neck: fallbacks = new[] { "Neck", "Boar" }; break;
                case SummonKind.Boar: fallbacks = new[] { "Boar", "Neck" }; break;
                case SummonKind.Wolf: fallbacks = new[] { "Wolf", "Boar" }; break;
                case SummonKind.Hatchling: fallbacks = new[] { "Hatchling", "Drake", "Wolf" }; break;
                case SummonKind.Golem: fallbacks = new[] { "StoneGolem", "GoblinBrute", "Troll" }; break;
                case SummonKind.Bat: fallbacks = new[] { "Bat" }; break;
                default: fallbacks = new[] { "Boar", "Neck" }; break;
            }
            foreach (var f in fallbacks)
            {
                go = ZNetScene.instance.GetPrefab(f);
                if (go != null)
                {
                    // Warns only when a prefab with a different name is substituted.
                    if (f != primary)
                        RuneOfAlgizPlugin.Log.LogWarning(
                            "Prefab '" + primary + "' niedostępny – używam '" + f + "'.");
                    return go;
                }
            }
            // When every candidate is missing, this logs the kind and the configured name and
            // returns null.
            RuneOfAlgizPlugin.Log.LogWarning(
                "Brak prefabu dla " + DisplayName(k) + " (" + primary + ").");
            return null;
        }
    }

    /// <summary>Leżące koło Algiza w ciepłym złocie.</summary>
    internal sealed class SurfaceRing : MagiaSurfaceRing
    {
        /// <summary>
        /// All ring parameters are fixed for Algiz; only the object name differs between instances.
        /// </summary>
        public SurfaceRing(string name) : base("RuneOfAlgiz", RuneOfAlgizPlugin.Log, name, WarmGold, "Algiz", 2.5f, 0.28f, false) { }
    }
}
