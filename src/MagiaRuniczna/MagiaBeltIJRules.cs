/*
 * Holds the constants and small pure helpers for the Irminsul, Isafold, Ingwaz and Jera belt
 * effects: copy-count scaling, cooldown checks, and name tests that recognise crops, saplings and
 * ores. SelfTest checks the helpers against fixed cases.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.828 (→MagiaFlowCore): reguły pasów I…J — skalowanie, nośniki procków,
    /// cooldowny, rozpoznawanie roślin/rud. Liczby/stałe po stronie pasów.
    /// </summary>
    internal static class MagiaBeltIJRules
    {
        // Irminsul
        internal const float RichChance = 0.20f;     // Dar węzła — stała
        // Isafold
        internal const float MagnetRange = 15f, MagnetAge = 6f, OreSense = 50f, ShardRange = 3f, ShardDmg = 10f, HeartCd = 300f, ParalyzeSlow = 0.40f;
        // Ingwaz
        internal const float CropChance = 0.25f, WildFaster = 0.5f, SaplingMul = 3f;
        // Jera
        internal const float RootHp = 2f, RootSta = 5f, VineSlow = 0.4f, HarvestCd = 600f, HarvestRange = 15f;

        internal static float Up(int n, float per)    // liniowo, bonus>0
        {
            // For example, n = 2 and per = 0.2 give 1.4; n of 0 or less gives 1.
            return n > 0 ? 1f + per * n : 1f;
        }
        internal static float Faster(int n, float per)    // czas×1/(1+per·n), min 1/3
        {
            // For example, per 0.4 with n = 1 gives 1/1.4 ≈ 0.714; n = 10 gives 1 + 4 = 5, which
            // is capped at 3, so the result is 1/3.
            return n > 0 ? 1f / Mathf.Min(3f, 1f + per * n) : 1f;
        }
        internal static bool Ready(float now, float last, float cd)
        {
            // A negative last means never used, so the check passes at once; for example, now 10,
            // last 0 and cd 300 give false.
            return last < 0f || now - last >= cd;
        }
        /// <summary>Uprawa = respawn nie większy niż 0.</summary>
        internal static bool IsCrop(float respawnMin)
        {
            return respawnMin <= 0f;
        }
        internal static bool IsSapling(string name)
        {
            // Case-insensitive substring match, so both "Beech_Sapling(Clone)" and
            // "sapling_carrot" pass.
            return !string.IsNullOrEmpty(name) && name.ToLowerInvariant().Contains("sapling");
        }
        internal static bool IsOre(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            // Lower-cases the name and then matches ore words as substrings; for example,
            // "rock4_copper" matches and "Rock_3" does not.
            string s = name.ToLowerInvariant();
            return s.Contains("copper") || s.Contains("tin") || s.Contains("silver") ||
                s.Contains("iron") || s.Contains("blackmarble") || s.Contains("obsidian") ||
                s.Contains("flametal") || s.Contains("meteorite");
        }

        /// <summary>Kontrole lokalne.</summary>
        internal static List<string> SelfTest()
        {
            // Returns the names of failed checks; an empty list means every check passed.
            var bad = new List<string>();
            if (Mathf.Abs(Faster(1, 0.40f) - 1f / 1.4f) > 0.001f) { bad.Add("Faster(1)"); }
            if (Faster(0, 0.40f) != 1f) { bad.Add("Faster(0)"); }
            if (Faster(10, 0.40f) < 0.33f) { bad.Add("Faster limit"); }
            if (!IsCrop(0f) || IsCrop(240f)) { bad.Add("IsCrop"); }
            if (!IsSapling("Beech_Sapling(Clone)") || !IsSapling("sapling_carrot")) { bad.Add("IsSapling"); }
            if (!IsOre("rock4_copper") || IsOre("Rock_3")) { bad.Add("IsOre"); }
            if (!Ready(10f, -1f, 300f) || Ready(10f, 0f, 300f)) { bad.Add("Ready"); }
            return bad;
        }
    }
}
