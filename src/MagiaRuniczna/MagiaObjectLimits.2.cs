/*
 * Holds one shared table of per-player limits on how many rune objects may stand at once, grouped
 * into five categories with Polish and English labels. Default looks up a rune's value in Table,
 * and Clamp keeps config values inside [MinLimit, MaxLimit]. BindSingle binds a config entry with
 * that default and range, then hands older per-level keys to MagiaConfigCleanup. SelfTest checks
 * the table's order and values and a few Default and Clamp results.
 */
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UIImage = UnityEngine.UI.Image;
using UITooltip = ObjectDB.Tooltip;
using GuiUtils = Jotunn.GUI.GUIUtils;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wspólne limity liczby obiektów postawionych naraz przez JEDNEGO gracza – jedna tabela zamiast
    /// trzech poziomów na każdy obiekt (0.40.599).
    /// </summary>
    internal static class MagiaObjectLimits
    {
        internal const string GroupPersonal = "obszar osobisty";
        internal const string GroupUtility = "użytkowe";
        internal const string GroupLightTravel = "światło i podróż";
        internal const string GroupCombat = "bojowe i woda";
        internal const string GroupCrops = "uprawy";
        /// <summary>
        /// These bounds set the accepted config range, and both BindSingle's AcceptableValueRange
        /// and Clamp use them.
        /// </summary>
        internal const int MinLimit = 1;
        internal const int MaxLimit = 8;
        internal const string CircleKey = "MaksKregowV3";
        internal const string AnchorKey = "LimitKotwicV3";

        /// <summary>
        /// One table entry holds the rune, its default limit, and its group and object labels in
        /// Polish (Group, What) and English (GroupEn, WhatEn).
        /// </summary>
        internal sealed class Row
        {
            internal MagiaRuneId Id; internal int Max;
            internal string Group; internal string GroupEn; internal string What; internal string WhatEn;
        }

        /// <summary>Wspólne domyślne limity (jedna tabela): Wunjo/Shelter/Pertho = 1; Berkano/Fehu/Ingwaz/Dagaz/Gebo = 2; Light/Raidho = 3; Kenaz/Tiwaz/Thurisaz/Laguz = 4; Jeran = 6.</summary>
        internal static readonly Row[] Table =
        {
            R(MagiaRuneId.Wunjo,    1, GroupPersonal,    "personal area",  "krąg spokoju",        "calm circle"),
            R(MagiaRuneId.Shelter,  1, GroupPersonal,    "personal area",  "bańka Othala",        "Othala bubble"),
            R(MagiaRuneId.Pertho,   1, GroupPersonal,    "personal area",  "znak odrodzenia",     "rebirth sign"),
            R(MagiaRuneId.Berkano,  2, GroupUtility,     "utility",        "krąg leczenia",       "healing circle"),
            R(MagiaRuneId.Fehu,     2, GroupUtility,     "utility",        "krąg pracy",          "work circle"),
            R(MagiaRuneId.Ingwaz,   2, GroupUtility,     "utility",        "znak warsztatu",      "workshop sign"),
            R(MagiaRuneId.Dagaz,    2, GroupUtility,     "utility",        "krąg przejrzystości", "clarity circle"),
            R(MagiaRuneId.Gebo,     2, GroupUtility,     "utility",        "znak wymiany",        "exchange sign"),
            R(MagiaRuneId.Light,    3, GroupLightTravel, "light and travel","kula światła",       "light orb"),
            R(MagiaRuneId.Raidho,   3, GroupLightTravel, "light and travel","kotwica (portal)",   "anchor (portal)"),
            R(MagiaRuneId.Kenaz,    4, GroupCombat,      "combat and water","krąg ognia",          "fire circle"),
            R(MagiaRuneId.Tiwaz,    4, GroupCombat,      "combat and water","krąg pieczęci",       "seal circle"),
            R(MagiaRuneId.Thurisaz, 4, GroupCombat,      "combat and water","ściana kolców",       "thorn wall"),
            R(MagiaRuneId.Laguz,    4, GroupCombat,      "combat and water","znak wody",           "water sign"),
            R(MagiaRuneId.Jeran,    6, GroupCrops,       "crops",          "krąg wzrostu",        "growth circle"),
        };

        /// <summary>
        /// This is a linear search through Table. Runes without a row, such as Isaz, give 0, which
        /// Clamp treats as having no default.
        /// </summary>
        internal static int Default(MagiaRuneId id)
        {
            foreach (Row r in Table) if (r.Id == id) return r.Max;
            return 0;
        }

        /// <summary>Wartość trzymana z configu w [1, 8]; wpisy poniżej zakresu wracają do domysłu, powyżej do 8.</summary>
        internal static int Clamp(int v, int def)
        {
            // Below 1, a positive default wins, or else the result is 1: Clamp(0, 2) = 2 and
            // Clamp(0, 0) = 1. Values above 8 become 8 (Clamp(99, 2) = 8), and values from 1 to 8
            // pass through unchanged.
            if (v < MinLimit) return def <= 0 ? MinLimit : def;
            return v > MaxLimit ? MaxLimit : v;
        }

        internal static ConfigEntry<int> BindSingle(ConfigFile cfg, string section, string key, MagiaRuneId id,
            string what, string oldPrefix, object attrs)
        {
            ConfigEntry<int> e = cfg.Bind(section, key, Default(id),
                new ConfigDescription(
                    "0.40.599: limit – ile " + what + " może mieć jeden gracz naraz (wspólna tabela limitów obiektów, domyślnie " + Default(id) + "). " +
                    "Każdy obiekt obciąża przepływ 0,5 Y/s.",
                    new AcceptableValueRange<int>(MinLimit, MaxLimit), attrs));
            // With a prefix such as "X", the key "X4" is passed to Rename along with the new
            // entry, and "X1" to "X3" are passed to Drop. An empty or null prefix skips both
            // calls.
            if (!string.IsNullOrEmpty(oldPrefix))
            {
                MagiaConfigCleanup.Rename(cfg, e, oldPrefix + "4");
                MagiaConfigCleanup.Drop(cfg, new string[] { oldPrefix + "1", oldPrefix + "2", oldPrefix + "3" },
                    "dawne limity poziomów " + oldPrefix + "1–3");
            }
            return e;
        }

        /// <summary>
        /// A short factory that keeps the Table initializer to one line per rune.
        /// </summary>
        private static Row R(MagiaRuneId id, int max, string g, string gEn, string what, string whatEn)
        {
            return new Row { Id = id, Max = max, Group = g, GroupEn = gEn, What = what, WhatEn = whatEn };
        }

        internal static bool SelfTest(out string detail)
        {
            // Expected Max values in Table order. Reordering or adding rows means updating this
            // array too, or SelfTest fails.
            int[] want = { 1, 1, 1, 2, 2, 2, 2, 2, 3, 3, 4, 4, 4, 4, 6 };
            bool ok = Table.Length == want.Length;
            // The loop condition includes ok, so the loop stops at the first mismatch. A length
            // mismatch skips the loop entirely.
            for (int i = 0; ok && i < Table.Length; i++) ok = Table[i].Max == want[i];
            // The &= keeps any earlier failure. These checks cover a rune with no row (Isaz gives
            // 0) and all three Clamp branches.
            ok &= Default(MagiaRuneId.Jeran) == 6 && Default(MagiaRuneId.Isaz) == 0
                  && Default(MagiaRuneId.Light) == 3 && Default(MagiaRuneId.Thurisaz) == 4
                  && Clamp(0, 2) == 2 && Clamp(99, 2) == 8 && Clamp(3, 2) == 3;
            // On failure, the detail only names the table and not which check failed.
            detail = ok ? "jedna tabela limitów 1/2/3/4/6 (" + Table.Length + " run)" : "tabela limitów";
            return ok;
        }
    }
}
