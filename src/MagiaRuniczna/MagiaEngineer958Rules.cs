/*
 * Holds the hammer's tuning values and the pure formulas that turn quality and charge into
 * reserved flow, radius, damage, tool damage, push, effect size and ring count. Hold timing rules
 * decide when a press counts as a charge and when the lift freeze applies. Two self-tests check
 * that these formulas keep their ranges and ordering; one returns a flag and message, and the
 * other throws on the first failed check. Name matching lets a prefab be recognized by id or by
 * display name.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    // ====== Młot Jotunów ======

    internal static class MagiaEngineer958Rules
    {
        internal const string MlotPrefab = "MR_MlotJotunow";
        internal const string MlotBase = "SledgeIron";
        /// <summary>
        /// Key under which the charge flow is reserved and released.
        /// </summary>
        internal const string HeatMlot = "eng:mlot";

        /// <summary>
        /// Flow reserved at full charge; MlotFlowFor scales it linearly.
        /// </summary>
        internal const float MlotChargeFlow = 3f;
        internal const bool MlotTrzymanyZamach = true; // zamach specjalny trzymany
        internal const float MlotUnoszenieSec = 0.35f;
        internal const float MlotMaxTrzymanie = 5f;
        /// <summary>
        /// How long a released charge can still trigger a slam.
        /// </summary>
        internal const float MlotArmedSec = 2.5f;      // wygaśnięcie bufora po puszczeniu
        /// <summary>
        /// Hold time that separates a quick click from a charge.
        /// </summary>
        internal const float MlotKlikSec = 0.22f;

        internal const float MlotBlunt = 85f;           // bazowa blunt
        internal const float MlotBluntPerLevel = 12f;   // +12 absolutnie na poziom
        internal const float MlotSlam = 55f;
        internal const float MlotSlamPerLevel = 12f;
        internal const float MlotSlamChop = 70f;
        internal const float MlotSlamChopPerLevel = 10f;
        internal const float MlotSlamPick = 80f;
        internal const float MlotSlamPickPerLevel = 10f;
        internal const int MlotSlamToolTier = 3; // poziom narzędzia dla rąbania/kopania
        internal const float MlotSlamPush = 40f;
        internal const float MlotSlamPushPerLevel = 5f;
        internal const float MlotSlamPushCharge = 20f; // potężniejsze uderzenie z niemal pełnym ładunkiem

        // Promień eksplozji piorunu: 2,5–8 m. Promień bierze
        // większy wpływ z ładowania niż z jakości.
        internal const float MlotSlamRadMin = 2.5f;
        internal const float MlotSlamRadMax = 8f;

        /// <summary>
        /// Seconds of holding needed to reach charge 1; e.g. 0.6 s gives 0.5.
        /// </summary>
        internal const float MlotChargeSec = 1.2f; // czas pełnego ładowania [s]
        internal const float MlotStamina = 16f;
        internal const float MlotSlamStamina = 24f; // piorun runiczny na całym ładowaniu
        internal const float MlotWeight = 3.6f;
        internal const float MlotDurability = 200f;
        internal const int MlotToolTier = 2;

        // minimalny czas trzymania przed ciężkim zamachem
        internal static bool ToLadowanie(float trzymany) { return trzymany >= MlotKlikSec; }
        /// <summary>
        /// True from 0.35 s up to, but not including, 5 s after the swing start; outside that
        /// window the player animates normally.
        /// </summary>
        internal static bool Zamrozony(float odStartu) { return odStartu >= MlotUnoszenieSec && odStartu < MlotMaxTrzymanie; }

        /// <summary>
        /// Returns false rather than throwing, and checks flow at 0, NaN, half and above-full
        /// charge plus the freeze and click thresholds.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            bool ok = MlotFlowFor(0f) == 0f && MlotFlowFor(float.NaN) == 0f
                && Math.Abs(MlotFlowFor(0.5f) - 1.5f) < 0.001f && Math.Abs(MlotFlowFor(2f) - 3f) < 0.001f
                && !Zamrozony(0.1f) && Zamrozony(1.0f) && !Zamrozony(6.0f)
                && !ToLadowanie(0.1f) && ToLadowanie(0.3f);

            why = ok ? "młot: ładowanie bierze przepływ rosnąco do 6 Y/s, puste = 0" : "zły przepływ ładowania młota";
            return ok;
        }

        // przepływ trzymany przy danym ładowaniu 0..1 (do MlotChargeFlow)
        internal static float MlotFlowFor(float charge01)
        {
            // NaN and non-positive charge reserve nothing; charge above 1 is capped, so 2 gives 3,
            // the same as 1.
            if (float.IsNaN(charge01) || charge01 <= 0f) return 0f;
            return (charge01 >= 1f ? 1f : charge01) * MlotChargeFlow;
        }

        // czas trzymania [s] → ładowanie 0..1
        internal static float ChargeT(float heldSec)
        {
            // NaN and non-positive times give 0, so a bad clock value never produces charge.
            if (float.IsNaN(heldSec) || heldSec <= 0f) return 0f;
            if (heldSec >= MlotChargeSec) return 1f;
            return heldSec / MlotChargeSec;
        }

        // --- piorun runiczny: czyste funkcje (zero Unity I/O poza matematyką) ---
        // Promień eksplozji skaluje się zarówno z ładowaniem trzymania, jak i ze spójnym
        // bonusem jakości.
        internal static float SlamRadius(int quality, float charge)
        {
            // Accepts either a 0..1 fraction or held seconds: values up to 1.0001 are used
            // directly, larger ones go through ChargeT, so 0.6 stays 0.6 and 2.4 s becomes 1.
            float ch = ChargeT(charge < 0f ? 0f : charge);
            if (charge >= 0f && charge <= 1.0001f && charge < MlotChargeSec) ch = charge; // czysty ułamek 0..1 to ChargeT, nie z

            if (charge > 1.0001f) ch = ChargeT(charge);
            if (ch < 0f) ch = 0f;
            if (ch > 1f) ch = 1f;
            // Quality 1 gives 0 and quality 4 gives 1 in this fraction.
            float q01 = (MagiaEngineer957Rules.ClampQuality(quality) - 1) / 3f;
            // Charge weighs 0.55 and quality 0.45 here, e.g. charge 1 at quality 1 gives 2.5 + 5.5
            // × 0.55 ≈ 5.53 m.
            float rad = MlotSlamRadMin + (MlotSlamRadMax - MlotSlamRadMin) * (0.55f * ch + 0.45f * q01);
            if (rad < MlotSlamRadMin) rad = MlotSlamRadMin;
            if (rad > MlotSlamRadMax) rad = MlotSlamRadMax;
            return rad;
        }

        /// <summary>
        /// Charge weighs 0.8 and quality 0.2: quality 1 spans 2.5 to 6.9 m and quality 4 spans 3.6
        /// to 8 m.
        /// </summary>
        internal static float SlamRadius01(int quality, float tCharge)
        {
            float ch = tCharge < 0f ? 0f : tCharge > 1f ? 1f : tCharge;
            float q01 = (MagiaEngineer957Rules.ClampQuality(quality) - 1) / 3f;
            float rad = MlotSlamRadMin + (MlotSlamRadMax - MlotSlamRadMin) * (0.8f * ch + 0.2f * q01);
            if (rad < MlotSlamRadMin) rad = MlotSlamRadMin;
            if (rad > MlotSlamRadMax) rad = MlotSlamRadMax;
            return rad;
        }

        internal static int SlamRing(float radius)
        {
            // Example: 8 m gives round(5 × 1.6) = 8, while 2.5 m gives round(−0.8) = −1, which is
            // raised to 0.
            int n = (int)Math.Round((radius - 3f) * 1.6f);
            return n < 0 ? 0 : n <= 8 ? n : 8;
        }

        internal static float SlamDamage(int quality, float tCharge)
        {
            // The quality-scaled base is multiplied by 0.45 at zero charge up to 1.0 at full
            // charge; the 0.2 slam minimum gives 0.56.
            float ch = tCharge < 0f ? 0f : tCharge > 1f ? 1f : tCharge;
            return MagiaEngineer957Rules.AtQuality(MlotSlam, MlotSlamPerLevel, quality)
                * (0.45f + 0.55f * ch);
        }

        internal static float SlamChop(int quality, float tCharge)
        {
            float ch = tCharge < 0f ? 0f : tCharge > 1f ? 1f : tCharge;
            return MagiaEngineer957Rules.AtQuality(MlotSlamChop, MlotSlamChopPerLevel, quality) * (0.45f + 0.55f * ch);
        }

        internal static float SlamPickaxe(int quality, float tCharge)
        {
            float ch = tCharge < 0f ? 0f : tCharge > 1f ? 1f : tCharge;
            return MagiaEngineer957Rules.AtQuality(MlotSlamPick, MlotSlamPickPerLevel, quality) * (0.45f + 0.55f * ch);
        }

        internal static float SlamPush(int quality, float tCharge)
        {
            // Unlike damage, push adds up to 20 on top of the quality value rather than
            // multiplying it.
            float ch = tCharge < 0f ? 0f : tCharge > 1f ? 1f : tCharge;
            return MagiaEngineer957Rules.AtQuality(MlotSlamPush, MlotSlamPushPerLevel, quality)
                + MlotSlamPushCharge * ch;
        }

        // Skala efektu eksplozji z promienia: ~1 = stand. prefab (promień ~4).
        // Clamp zapobiega zamienieniu efektu w tło gry na obszarach ekstremalnych.
        internal static float SlamVfxScale(float radius)
        {
            // 4 m gives 1; the limits mean 2.5 m gives 0.625 and 8 m gives 2.
            float s = radius / 4.0f;
            if (s < 0.6f) s = 0.6f;
            if (s > 2.0f) s = 2.0f;
            return s;
        }
        /// <summary>
        /// Matches the exact id, any id with that prefix, the Polish name anywhere in the text, or
        /// the English name in any letter case.
        /// </summary>
        internal static bool IsMlotPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            return prefab == MlotPrefab || prefab.StartsWith(MlotPrefab, StringComparison.Ordinal)
                || prefab.IndexOf(MlotNamePl, StringComparison.Ordinal) >= 0
                || prefab.IndexOf(MlotNameEn, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // samotest reguł młota: rzuca przy pierwszym niespełnionym warunku.
        internal static string SelfTest()
        {
            // Each check throws with its message, so only the first failure is reported; null
            // means all passed.
            void T(bool cond, string msg) { if (!cond) throw new InvalidOperationException(msg); }
            T(SlamRadius01(1, 0f) == MlotSlamRadMin && Math.Abs(SlamRadius01(4, 1f) - MlotSlamRadMax) < 0.0001f, "Młot: promień 2,5–8 m");
            T(SlamRadius01(1, 1f) - SlamRadius01(1, 0f) > 4f && SlamRadius01(4, 0f) < 4f && SlamRadius01(4, 1f) <= 8.001f, "Młot: ładunek zmienia zasięg o ponad 4 m, jakość mniej");
            T(SlamVfxScale(MlotSlamRadMin) <= 0.7f && SlamVfxScale(MlotSlamRadMax) >= 1.9f && SlamRadius01(1, 0f) <= 3.0f && SlamRadius01(1, 1f) >= 6.5f && SlamRing(MlotSlamRadMin) == 0 && SlamRing(MlotSlamRadMax) == 8, "Młot: chmura i zasięg rosną z ładunkiem (2,5 → 8 m)");
            T(SlamDamage(1, 0f) < SlamDamage(1, 1f) && SlamDamage(4, 1f) > SlamDamage(1, 1f), "Młot: obrażenia rosną z ładunkiem i jakością");
            T(SlamChop(1, 0f) < SlamChop(1, 1f) && SlamChop(4, 1f) > SlamChop(1, 1f) && SlamPickaxe(1, 1f) >= MlotSlamChop, "Młot: rąbanie i kilof rosną z ładunkiem, poziom narzędzia żelazo");
            // The effect lists are pinned, so reordering them fails the test, and PlayRing relies
            // on index 0 existing.
            T(VfxMlotSlam[0] == "vfx_RockDestroyed" && VfxMlotSlam[1] == "vfx_sledge_hit" && SfxMlotSlam[0] == "sfx_rock_destroyed", "Młot: dawny efekt gaśnięcia Tarczy");
            return null;
        }

        // efekty uderzenia młota: vfx i dźwięk.
        internal static readonly string[] VfxMlotSlam = { "vfx_RockDestroyed", "vfx_sledge_hit" };
        internal static readonly string[] SfxMlotSlam = { "sfx_rock_destroyed" };
        internal const string MlotReqsKey = "MlotJotunowPrzepisV1";
        /// <summary>
        /// Comma-separated entries of an item name and two numbers joined by colons.
        /// </summary>
        internal const string MlotReqsDefault = "Silver:8:4,Obsidian:10:5,Crystal:4:2,FineWood:6:2";
        internal const string MlotNamePl = "Młot Jotunów";
        internal const string MlotNameEn = "Jotun Hammer";
    }
}
