/*
 * Pure rule helpers for Kraina terrain and decoration, each class with its own self-test.
 * MagiaKraina4200Rules compresses heights above a threshold, drops one weather environment by
 * exact name, and detects snow shaders so that a trailing block of snow materials can be cut from
 * a material list. MagiaKraina4201Rules recognises Meadows grass by biome mask and name, builds
 * Polish count phrases and a summary of two config lists, and holds the crow prefab names and the
 * arch height table. No class keeps mutable state. Each SelfTest recomputes fixed cases and
 * returns false with a short Polish reason in why at the first mismatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    // Wysokość, pogoda i śnieg w Krainie.
    internal static class MagiaKraina4200Rules
    {
        // Skale terenu Krainy.
        internal const double TopScale = 0.6;
        /// <summary>
        /// SelfTest requires both terrain scales to lie above CapK and at most 1.
        /// </summary>
        internal const double SpireScale = 0.65;

        // Sufit wysokości: powyżej CapFrom każdy metr mnożony przez CapK.
        internal const double CapFrom = 30d;
        /// <summary>
        /// SelfTest requires CapK to lie in (0, 1].
        /// </summary>
        internal const double CapK = 0.3;

        /// <summary>
        /// The result is continuous at CapFrom and piecewise linear, so it never decreases. For
        /// example, 10 passes unchanged, while 100 becomes 30 + 70 × 0.3 = 51.
        /// </summary>
        internal static double Cap(double v)
        {
            if (v <= CapFrom) return v;
            return CapFrom + (v - CapFrom) * CapK;
        }

        // Burza jest w Krainie pomijana.
        internal const string StormEnv = "Mistlands_thunder";

        internal static bool KeepEnv(string name)
        {
            // Ordinal, case-sensitive comparison: only the exact storm name is dropped, so
            // "mistlands_thunder" in lower case would be kept.
            return !string.Equals(name, StormEnv, StringComparison.Ordinal);
        }

        internal static bool SnowShader(string shaderName)
        {
            // Case-insensitive substring match, so "Valheim/Snow Mesh" and "custom/snow" both
            // count, while null or empty names never do.
            return !string.IsNullOrEmpty(shaderName)
                && shaderName.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Ile materiałów z początku listy zostaje po zdjęciu śnieżnych z końca;
        // -1, gdy nie ma czego zdejmować albo śnieg siedzi też wcześniej.
        internal static int KeepCount(IList<string> shaderNames)
        {
            if (shaderNames == null || shaderNames.Count == 0) return -1;
            // Walks back from the end while the materials are snow. For example, [Vegetation, Snow
            // Mesh] stops at keep = 1.
            int keep = shaderNames.Count;
            while (keep > 0 && SnowShader(shaderNames[keep - 1])) keep--;
            // With no trailing snow there is nothing to strip.
            if (keep == shaderNames.Count) return -1;
            // Snow found before the trailing block rejects the whole list rather than leaving snow
            // behind. For example, [Snow, Vegetation, Snow] gives keep = 2, then hits snow at
            // index 0 and returns -1.
            for (int i = 0; i < keep; i++)
                if (SnowShader(shaderNames[i])) return -1;
            // A list made only of snow materials returns 0, meaning that no material is kept.
            return keep;
        }

        internal static bool SelfTest(out string why)
        {
            why = null;
            double prev = -1d;
            // Steps from 0 to 120 in half-unit increments and fails if any value drops below the
            // previous one, with a 1e-9 tolerance.
            for (double v = 0d; v <= 120d; v += 0.5)
            {
                double c = Cap(v);
                if (c < prev - 1e-9) { why = "sufit nie jest monotoniczny"; return false; }
                prev = c;
            }
            // Cap(100) is 51, which is under the 60 limit checked here.
            if (Math.Abs(Cap(10d) - 10d) > 1e-9 || Cap(100d) > 60d) { why = "sufit wysokości"; return false; }
            double top = TopScale, spire = SpireScale, k = CapK;
            if (top <= CapK || top > 1d || spire <= CapK || spire > 1d || k <= 0d || k > 1d)
            { why = "skale terenu"; return false; }
            // The storm must be dropped, while the clear and rain environments must stay.
            if (KeepEnv(StormEnv) || !KeepEnv("Mistlands_clear") || !KeepEnv("Mistlands_rain"))
            { why = "pogoda bez burzy"; return false; }
            if (!SnowShader("Valheim/Snow Mesh") || !SnowShader("custom/snow")
                || SnowShader("Custom/Vegetation") || SnowShader(null))
            { why = "shader śniegu"; return false; }
            // A single trailing snow overlay leaves one material. A lone vegetation material
            // yields -1, and a lone snow material yields 0.
            if (KeepCount(new[] { "Custom/Vegetation", "Valheim/Snow Mesh" }) != 1)
            { why = "nakładka śniegu jako ostatni materiał"; return false; }
            if (KeepCount(new[] { "Custom/Vegetation" }) != -1 || KeepCount(new[] { "Valheim/Snow Mesh" }) != 0)
            { why = "materiały bez śniegu / sam śnieg"; return false; }
            if (KeepCount(new[] { "Custom/Vegetation", "Valheim/Snow Mesh", "Custom/Vegetation" }) != -1)
            { why = "śnieg w środku zostaje"; return false; }
            return true;
        }
    }

    // Trawa Łąk, kruki i łuki w Krainie.
    internal static class MagiaKraina4201Rules
    {
        internal const int MeadowsBit = 1; // Heightmap.Biome.Meadows
        internal const string Crow = "Crow";
        internal const string CrowTemplate = "Seagal";
        internal const double ArchWallMin = 10d;

        /// <summary>
        /// SelfTest requires every entry to be at least 9 and the entries to rise strictly.
        /// </summary>
        internal static readonly double[] ArchClearRel =
            { 9d, 10.5d, 12d, 15d, 18d, 22d, 26d, 36d };

        internal static bool MeadowsGrass(int biome, string name)
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith("MR4179_", StringComparison.Ordinal)) return false;
            // Bit 1 must be set and bit 1024 must be clear, so mask 129 passes while 1025 and 16
            // do not. Names with the MR4179_ prefix are never treated as game grass.
            if ((biome & MeadowsBit) == 0 || (biome & 1024) != 0) return false;
            // The name test is a case-insensitive substring match, so "swampgrass" would match by
            // name but is rejected by its mask of 2.
            return name.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Liczba z odmienionym słowem "rodzaj".
        internal static string Kinds(int n)
        {
            // Applies the Polish plural rule to the absolute value: 1 gives rodzaj; last digit
            // 2–4, except endings 12–14, gives rodzaje; everything else gives rodzajów. For
            // example, 22 gives rodzaje and 12 gives rodzajów. The sign of n is kept in the
            // output.
            int abs = Math.Abs(n);
            int last = abs % 10;
            int lastTwo = abs % 100;
            string word = abs == 1 ? "rodzaj"
                : last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14) ? "rodzaje" : "rodzajów";
            return n + " " + word;
        }

        internal static string Lists(string biom, string relief)
        {
            // Null prints ? and an empty string prints (pusta), so a missing list can be told
            // apart from an empty one.
            return "KrainaBiomSwiatyV1: " + (biom == null ? "?" : biom.Length == 0 ? "(pusta)" : biom)
                + "; KrainaNizszeScianySwiatyV1: " + (relief == null ? "?" : relief.Length == 0 ? "(pusta)" : relief);
        }

        internal static bool SelfTest(out string why)
        {
            why = null;
            if (!MeadowsGrass(129, "grass green") || !MeadowsGrass(129, "grass green short"))
            { why = "trawa Łąk gry (maska 129)"; return false; }
            if (MeadowsGrass(129, "meadows shrubs") || MeadowsGrass(16, "heath grass")
                || MeadowsGrass(2, "swampgrass") || MeadowsGrass(512, "mistlands moss")
                || MeadowsGrass(32, "Ashlands grass short") || MeadowsGrass(1, "MR4179_zielen_grass green")
                || MeadowsGrass(1025, "grass green") || MeadowsGrass(1, null))
            { why = "nie-trawa Łąk"; return false; }
            if (Kinds(1) != "1 rodzaj" || Kinds(2) != "2 rodzaje" || Kinds(4) != "4 rodzaje"
                || Kinds(5) != "5 rodzajów" || Kinds(12) != "12 rodzajów" || Kinds(22) != "22 rodzaje"
                || Kinds(0) != "0 rodzajów")
            { why = "odmiana rodzajów"; return false; }
            if (Lists("A, B", "B") != "KrainaBiomSwiatyV1: A, B; KrainaNizszeScianySwiatyV1: B"
                || Lists("A", "").IndexOf("(pusta)", StringComparison.Ordinal) < 0)
            { why = "listy światów"; return false; }
            string crow = Crow;
            string template = CrowTemplate;
            if (crow != Crow || template != CrowTemplate) { why = "nazwy prefabów"; return false; }
            double wallMin = ArchWallMin;
            // The arch wall threshold must stay between 9 and 14.
            if (wallMin < 9d || wallMin > 14d) { why = "próg ścian łuku"; return false; }
            for (int i = 0; i < ArchClearRel.Length; i++)
            {
                if (ArchClearRel[i] < 9d) { why = "spód łuku poniżej prześwitu"; return false; }
                if (i > 0 && ArchClearRel[i] <= ArchClearRel[i - 1]) { why = "wysokości łuku rosnąco"; return false; }
            }
            return true;
        }
    }
}
