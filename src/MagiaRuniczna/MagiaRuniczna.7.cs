/*
 * Table lookups for two ring kinds (4 and 5) and a rule for when a pickaxe hit is used instead of
 * a chop hit. The kind number selects the prefab name, text token, config key, resource name,
 * capacity, display name and recipe, and any other kind gets an empty string, 0 or an empty list.
 * WornKind and CraftableKind also accept the non-ring kinds 0, 1 and 3. RockHitRules.SelfTest
 * returns the names of any failed check groups, or an empty string when all pass.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using TMPro;

namespace MagiaRuniczna
{
    internal static class MagiaRingRules
    {
        internal const int KindBlack = 4, KindBronze = 5, KindMax = 5;
        internal const float CapacityBlack = 200f, CapacityBronze = 100f;
        internal const string PrefabBlack = "MagiaRuniczna_PierscienCzarny";
        internal const string PrefabBronze = "MagiaRuniczna_PierscienBraz";
        internal const string TokenBlack = "$item_magiaruniczna_pierscien_czarny";
        internal const string TokenBronze = "$item_magiaruniczna_pierscien_braz";
        internal const string KeyBlack = "PierscienCzarnyV1";
        internal const string KeyBronze = "PierscienBrazV1";
        internal const bool KeyDefault = true;
        internal const float GroundScale = 3.0f;
        internal const float ModelHeight = 0.035f;

        /// <summary>
        /// The lookups below use the same two-way pattern, so adding a kind means extending every
        /// one of them and IsRing.
        /// </summary>
        internal static string Token(int kind) { return kind == KindBlack ? TokenBlack : (kind == KindBronze ? TokenBronze : ""); }
        internal static string Prefab(int kind) { return kind == KindBlack ? PrefabBlack : (kind == KindBronze ? PrefabBronze : ""); }
        internal static string Key(int kind) { return kind == KindBlack ? KeyBlack : (kind == KindBronze ? KeyBronze : ""); }
        internal static string ResName(int kind) { return kind == KindBlack ? "PierscienCzarny" : (kind == KindBronze ? "PierscienBraz" : ""); }
        internal static float Capacity(int kind) { return kind == KindBlack ? CapacityBlack : (kind == KindBronze ? CapacityBronze : 0f); }
        internal static string Name(int kind) { return kind == KindBlack ? "Pierścień z czarnego metalu" : (kind == KindBronze ? "Pierścień z brązu" : ""); }
        internal static bool IsRing(int kind) { return kind == KindBlack || kind == KindBronze; }
        /// <summary>
        /// Joins the parts with dots, for example name "PierscienCzarny" and ext "png" give
        /// "MagiaRuniczna.PierscienCzarny.png".
        /// </summary>
        internal static string Resource(string name, string ext) { return "MagiaRuniczna." + name + "." + ext; }

        /// <summary>
        /// Names and amounts are paired by index, so each names array and its amounts array must
        /// have the same length.
        /// </summary>
        internal static readonly string[] RecipeNamesBlack = new[] { "BlackMetal", "Ruby", "YggdrasilWood" };
        internal static readonly int[] RecipeAmountsBlack = new[] { 3, 1, 2 };
        internal static readonly string[] RecipeNamesBronze = new[] { "Bronze", "SurtlingCore" };
        internal static readonly int[] RecipeAmountsBronze = new[] { 2, 1 };

        internal static List<KeyValuePair<string, int>> Recipe(int kind)
        {
            var r = new List<KeyValuePair<string, int>>();
            // For a kind that is not a ring, names is null and an empty list is returned before
            // the amounts, which default to bronze, are read.
            string[] names = kind == KindBlack ? RecipeNamesBlack : (kind == KindBronze ? RecipeNamesBronze : null);
            int[] amounts = kind == KindBlack ? RecipeAmountsBlack : RecipeAmountsBronze;
            if (names == null) return r;
            for (int i = 0; i < names.Length; i++) r.Add(new KeyValuePair<string, int>(names[i], amounts[i]));
            return r;
        }

        internal static int WornKind(int raw)
        {
            // Kinds 1, 3, 4 and 5 are kept; every other value, including negatives, becomes 0.
            if (raw == 1 || raw == 3 || IsRing(raw)) return raw;
            return 0;
        }

        internal static bool CraftableKind(int kind, bool ironOn, bool blackOn, bool bronzeOn)
        {
            // Kinds 0 and 1 are always craftable, while 3, 4 and 5 each depend on their own
            // switch; any other kind is not.
            return kind == 0 || kind == 1
                || (kind == 3 && ironOn)
                || (kind == KindBlack && blackOn)
                || (kind == KindBronze && bronzeOn);
        }
    }

    internal static class RockHitRules
    {
        internal const string OnKey = "SkalyKilofV1";
        internal const int Normal = 0;
        internal const int Weak = 2;
        internal const int Immune = 3;

        internal static bool UsePickaxe(bool on, int chopMod, int pickaxeMod)
        {
            // Requires the switch on, the chop modifier equal to Immune, and a pickaxe modifier of
            // Normal or Weak; every other modifier pair keeps the normal hit.
            return on && chopMod == Immune && (pickaxeMod == Normal || pickaxeMod == Weak);
        }

        internal static string SelfTest()
        {
            string bad = "";
            // Each failed check appends its group name and a space, so a non-empty result lists
            // every failed group.
            Action<bool, string> check = (ok, n) => { if (!ok) bad += n + " "; };
            check(UsePickaxe(true, Immune, Normal) && UsePickaxe(true, Immune, Weak), "skala");
            check(!UsePickaxe(false, Immune, Normal) && !UsePickaxe(false, Immune, Weak), "klucz");
            check(!UsePickaxe(true, Immune, 1) && !UsePickaxe(true, Immune, 3) && !UsePickaxe(true, Immune, 4)
                && !UsePickaxe(true, Immune, 5) && !UsePickaxe(true, Immune, 6), "kilofOdporny");
            check(!UsePickaxe(true, 0, 0) && !UsePickaxe(true, 1, 0) && !UsePickaxe(true, 2, Weak)
                && !UsePickaxe(true, 4, 0) && !UsePickaxe(true, 5, 0) && !UsePickaxe(true, 6, 0), "drzewaIInne");
            return bad;
        }
    }
}
