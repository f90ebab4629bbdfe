/*
 * Pure rules for three summoned engineer weapons: a thrown spear, a whip and a bell. Constants fix
 * the damage, charge, heat, range and recipe values, and the static methods turn charge, quality,
 * armor and hold time into clamped numbers. Recipe strings go through StripStar so no star-metal
 * entry survives. The sound-name arrays hold several fallback names per event. SelfTest runs the
 * methods on fixed inputs and reports each broken expectation by name, so any change to a constant
 * or formula can be checked in one call.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using MagiaRuniczna;

namespace MagiaRuniczna
{
    internal static class MagiaEngineer411Rules
    {
        /// <summary>
        /// Section name under which these weapons' settings are grouped.
        /// </summary>
        internal const string Sec = "Bronie inzyniera";

        internal const string SpearPrefab   = "MR_WloczniaPrzyzwana";
        internal const string WhipPrefab    = "MR_MackaBicz";
        internal const string BellPrefab    = "MR_PrzekletyDzwon";
        internal const string SpearBase     = "SpearBronze";
        internal const string WhipBase      = "MaceIron";
        internal const string BellBase      = "MaceIron";
        /// <summary>
        /// Keys that keep each weapon's heat apart; the spear, whip and bell each have their own.
        /// </summary>
        internal const string HeatSpear     = "eng:wlocznia";
        internal const string HeatWhip      = "eng:macka";
        internal const string HeatBell      = "eng:dzwon";
        internal const string SpearKey      = "WloczniaPrzepisV1";
        internal const string WhipKey       = "MackaPrzepisV1";
        internal const string BellKey       = "DzwonPrzepisV1";
        internal const string RecallKeyName = "WloczniaPrzyzwanieKlawiszV1";
        /// <summary>
        /// Mark, id and start-time key strings attached to a spear while it flies.
        /// </summary>
        internal const string FlightMark    = "mr411_lot";
        internal const string FlightId      = "mr411_uid";
        internal const string FlightSince   = "mr411_od";

        internal const float SpearThrowPierce     = 22f;
        internal const float SpearThrowPerLevel   = 3f;
        internal const float SpearReturnPierce    = 16f;
        internal const float SpearReturnPerLevel  = 3f;
        internal const float SpearArmorIgnore     = 0.4f;
        internal const float SpearArmorSoft       = 100f;
        internal const float SpearChargePerSec    = 0.1f;
        internal const float SpearChargePerHit    = 0.2f;
        internal const int SpearChargeSteps       = 8;
        internal const float SpearChargeStepSec   = 1.25f;
        internal const float SpearChargeStepY     = 0.5f;
        /// <summary>
        /// Each charge step adds 0.1875 to the throw multiplier, so all 8 steps give 1 + 1.5 = 2.5.
        /// </summary>
        internal const float SpearChargeDamagePerStep = 0.1875f;
        internal const float SpearThrowHeat       = 4f;
        internal const float SpearRecallHeat      = 2.5f;
        internal const float SpearMaxHeat         = 12f;
        internal const float SpearDecay           = 3f;
        internal const float SpearSpeed           = 22f;
        internal const float SpearRange           = 28f;
        internal const float SpearLife            = 45f;
        internal const float SpearReturnMin       = 0.45f;
        internal const float SpearNear            = 2.5f;
        internal const float SpearNearSec         = 0.8f;

        internal const float WhipSlash            = 16f;
        internal const float WhipSlashPerLevel    = 3f;
        internal const float WhipPoison           = 10f;
        internal const float WhipPoisonPerLevel   = 2f;
        internal const float WhipRangeMin         = 3.2f;
        internal const float WhipRangeMax         = 14f;
        internal const float WhipChargeSec        = 1.1f;
        internal const float WhipHeatPerSec       = 1f;
        internal const float WhipStrikeHeat       = 1f;
        internal const float WhipMaxHeat          = 14f;
        internal const float WhipDecay            = 3.2f;
        internal const float WhipKnockCharge      = 0.85f;
        internal const float WhipKnockDist        = 8f;
        internal const float WhipPush             = 28f;

        internal const float BellTickSpirit       = 4f;
        internal const float BellTickPerLevel     = 0.5f;
        internal const float BellTickSec          = 0.5f;
        internal const float BellEchoSpirit       = 18f;
        internal const float BellEchoPerLevel     = 3f;
        internal const float BellEchoSec          = 3f;
        internal const float BellRadius           = 15f;
        internal const float BellSlow             = 0.45f;
        internal const float BellSlowBoss         = 0.18f;
        internal const float BellSlowSec          = 1.4f;
        internal const float BellHeatPerSec       = 3.75f;
        internal const float BellHeatPerSecV3     = 1.55f;
        internal const float BellMaxHeat          = 24f;
        internal const float BellDecay            = 6f;
        internal const float BellHeight           = 2.15f;

        /// <summary>
        /// Entries are "name:number:number" separated by commas; StripStar also accepts semicolons.
        /// </summary>
        internal const string SpearReqs = "Bronze:8:4,FineWood:6:2,Flint:4:2,Resin:2:1";
        internal const string WhipReqs  = "Iron:6:3,Root:8:2,Guck:6:2,LeatherScraps:4:2";
        internal const string BellReqs  = "Silver:4:2,Iron:6:2,Chain:2:1,BoneFragments:8:4";

        internal const string BookLead = "Krąg runiczny → Zaklinanie: na broni, narzędziu i zbroi wybierasz jeden efekt runy. Amulet i pierścień nie mają poziomów. Działają po założeniu, bez dopłaty Esencją za poziom. Klawisz U otwiera panel zaklętych przedmiotów: ładowanie oraz włączanie i wyłączanie.";
        internal const string TutEnchant = "Przy stole run zakładka Zaklinanie nakłada runę na broń, zbroję albo amulet. Opisy działania są w zakładkach Amulety oraz Zbroje i Bronie. Na broni, narzędziu i zbroi wybierasz jeden efekt. Amulet i pierścień nie mają poziomów i nie kupuje się ich Esencją. Działają po założeniu. Klawisz U otwiera panel zaklętych przedmiotów (bez Księgi): ładowanie oraz włączanie i wyłączanie.";

        /// <summary>
        /// A flying spear may be moved only when its owner is dead; a spear not in flight may
        /// always be moved.
        /// </summary>
        internal static bool MayMoveFlyingSpear(bool inFlight, bool ownerDead)
        {
            return !inFlight || ownerDead;
        }

        /// <summary>
        /// A new spear is made only when none is in the bag and none is anywhere else, which keeps
        /// a player to one spear.
        /// </summary>
        internal static bool ShouldMintSpear(bool inBag, bool elsewhere)
        {
            return !inBag && !elsewhere;
        }

        /// <summary>
        /// Clamps charge to 0–1, treating NaN (the only value not equal to itself) as 0, then maps
        /// it to brightness 0.35–1.0; charge 0.5 gives 0.675.
        /// </summary>
        internal static float RuneBright(float charge)
        {
            float c = charge < 0f || charge != charge ? 0f : (charge > 1f ? 1f : charge);
            return 0.35f + 0.65f * c;
        }

        /// <summary>
        /// Result ranges from 0.08 to 0.22: charge adds up to 0.1 and flicker up to 0.04, each
        /// clamped to 0–1 with NaN taken as 0.
        /// </summary>
        internal static float AuraBright(float charge, float flicker)
        {
            float c = charge < 0f || float.IsNaN(charge) ? 0f : (charge > 1f ? 1f : charge);
            float f = flicker < 0f || float.IsNaN(flicker) ? 0f : (flicker > 1f ? 1f : flicker);
            return 0.08f + SpearChargePerSec * c + 0.04f * f;
        }

        // Base plus per × (quality − 1), quality 1–4.
        internal static float At(float basis, float per, int quality)
        {
            // Quality outside 1–4 is clamped first, so quality 7 gives the level-4 value; for the
            // throw, At(22, 3, 4) = 31.
            int q = quality < 1 ? 1 : (quality > 4 ? 4 : quality);
            return basis + per * (q - 1);
        }

        /// <summary>
        /// Ten seconds alone, or five hits alone, fill the charge; 3 s plus 2 hits gives 0.3 + 0.4
        /// = 0.7. Negative or NaN time and negative hits count as zero, and the sum is capped at 1.
        /// </summary>
        internal static float SpearCharge(float seconds, int hits)
        {
            if (seconds < 0f || float.IsNaN(seconds)) seconds = 0f;
            if (hits < 0) hits = 0;
            float c = seconds * SpearChargePerSec + hits * SpearChargePerHit;
            return c < 0f ? 0f : (c > 1f ? 1f : c);
        }

        /// <summary>
        /// Whole 1.25 s steps, truncated and capped at 8: 1.24 s gives 0, 1.25 s gives 1, and 10 s
        /// or more gives 8.
        /// </summary>
        internal static int SpearStepsFromTime(float seconds)
        {
            if (seconds < 0f || float.IsNaN(seconds)) seconds = 0f;
            int steps = (int)(seconds / SpearChargeStepSec);
            return steps < 0 ? 0 : (steps > SpearChargeSteps ? SpearChargeSteps : steps);
        }

        internal static int ClampSteps(int steps)
        {
            return steps < 0 ? 0 : (steps > SpearChargeSteps ? SpearChargeSteps : steps);
        }

        internal static float SpearThrowDamageMul(int steps)
        {
            return 1f + SpearChargeDamagePerStep * ClampSteps(steps);
        }

        /// <summary>
        /// Half a unit per step, so 8 steps give 4, the same height as 8 × SpearChargeStepY.
        /// </summary>
        internal static float SpearChargeOccupancy(int steps)
        {
            return ClampSteps(steps) * 0.5f;
        }

        /// <summary>
        /// The charge scales the quality value from 45% up to 100%: quality 3 with charge 0.5 gives
        /// 22 × 0.725 = 15.95, and full charge at quality 1 gives exactly 16.
        /// </summary>
        internal static float SpearReturnOf(int quality, float charge)
        {
            float c = charge < 0f || float.IsNaN(charge) ? 0f : (charge > 1f ? 1f : charge);
            return At(SpearReturnPierce, SpearReturnPerLevel, quality) * (0.45f + 0.55f * c);
        }

        /// <summary>
        /// Armor reduces damage by a / (a + 100), where a is armor with the ignored fraction taken
        /// away. Raw 22 against armor 80 gives 12.22; ignoring 0.4 leaves a = 48 and gives 14.86.
        /// Non-positive or NaN raw gives 0, and ignore is clamped to 0–1.
        /// </summary>
        internal static float AfterArmor(float raw, float armor, float ignore)
        {
            if (raw <= 0f || float.IsNaN(raw)) return 0f;
            if (armor < 0f || float.IsNaN(armor)) armor = 0f;
            if (ignore < 0f || float.IsNaN(ignore)) ignore = 0f;
            if (ignore > 1f) ignore = 1f;
            float a = armor * (1f - ignore);
            return raw * (1f - a / (a + SpearArmorSoft));
        }

        /// <summary>
        /// Raises the raw damage so that the plain armor formula, with no ignore, yields what a 40%
        /// armor ignore would. Raw 22 at armor 80 becomes 22 × 14.86 / 12.22 ≈ 26.8, which the
        /// armor then cuts to 14.86. This works because AfterArmor is linear in raw. When the
        /// unignored result is under 0.05, raw is returned unchanged so the ratio never divides by
        /// a near-zero value.
        /// </summary>
        internal static float PierceSent(float raw, float armor)
        {
            float without = AfterArmor(raw, armor, 0f);
            float with = AfterArmor(raw, armor, SpearArmorIgnore);
            if (without < 0.05f) return raw;
            return raw * (with / without);
        }

        /// <summary>
        /// Hold time is scaled linearly over 1.1 s from 3.2 to 14 m; holding 0.55 s gives 3.2 +
        /// 10.8 × 0.5 = 8.6 m, and longer holds stay at 14.
        /// </summary>
        internal static float WhipRange(float held)
        {
            if (held < 0f || float.IsNaN(held)) held = 0f;
            float t = held / WhipChargeSec;
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return WhipRangeMin + (WhipRangeMax - WhipRangeMin) * t;
        }

        /// <summary>
        /// Needs at least 0.85 charge, then either an airborne target or a distance of 8 m or more.
        /// </summary>
        internal static bool WhipKnocks(float charge, float dist, bool airborne)
        {
            if (charge < WhipKnockCharge) return false;
            return airborne || dist >= WhipKnockDist;
        }

        /// <summary>
        /// A true flag gives the smaller slow, 0.18 instead of 0.45.
        /// </summary>
        internal static float BellSlowOf(bool bossOrPlayer)
        {
            return bossOrPlayer ? BellSlowBoss : BellSlow;
        }

        /// <summary>
        /// Appends the star-metal entry with a leading comma, so the input should be a non-empty
        /// list.
        /// </summary>
        internal static string WithMetal(string reqs)
        {
            return reqs + ",MagiaRuniczna_GwiezdnyMetal:3:1";
        }

        /// <summary>
        /// Splits on commas and semicolons and trims each entry. An entry is dropped when its name
        /// before the first colon matches any of the three star-metal names; an entry with no
        /// colon, or starting with one, is compared whole. What remains is rejoined with commas
        /// only, so "Bronze:8:4; MR_StarMetal:3:1" becomes "Bronze:8:4". Null gives "".
        /// </summary>
        internal static string StripStar(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string[] keep = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> parts = new List<string>();
            for (int i = 0; i < keep.Length; i++)
            {
                string seg = keep[i].Trim();
                int colon = seg.IndexOf(':');
                string name = colon > 0 ? seg.Substring(0, colon).Trim() : seg;
                if (name == "MagiaRuniczna_GwiezdnyMetal" || name == "$item_mr_star_metal" || name == "MR_StarMetal") continue;
                if (seg.Length > 0) parts.Add(seg);
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Recipe getters return the constant lists with any star metal removed and the separators
        /// normalized.
        /// </summary>
        internal static string SpearRecipe() { return StripStar(SpearReqs); }
        internal static string WhipRecipe() { return StripStar(WhipReqs); }
        internal static string BellRecipe() { return StripStar(BellReqs); }

        /// <summary>
        /// Each sound event lists several names; SelfTest requires at least two per list.
        /// </summary>
        internal static readonly string[] SfxSpearThrow = new[]
        {
            "sfx_spear_throw", "sfx_spear_poke", "sfx_unarmed_swing", "sfx_knife_swing"
        };
        internal static readonly string[] SfxSpearHit = new[]
        {
            "sfx_spear_hit", "sfx_arrow_hit", "sfx_sword_hit"
        };
        internal static readonly string[] SfxSpearReturn = new[]
        {
            "sfx_spear_throw", "sfx_spear_poke", "sfx_unarmed_swing"
        };
        internal static readonly string[] SfxWhipSwing = new[]
        {
            "sfx_atgeir_attack", "sfx_club_swing", "sfx_unarmed_swing"
        };
        internal static readonly string[] SfxWhipHit = new[]
        {
            "sfx_club_hit", "sfx_unarmed_hit", "sfx_sword_hit"
        };
        internal static readonly string[] SfxBell = new[]
        {
            "sfx_bell", "sfx_hildir_gong", "sfx_metal_heavy", "sfx_forge_addfuel"
        };

        /// <summary>
        /// Each failed check adds a short label. Afterwards why joins them with "; ", or is empty
        /// when all pass, and true is returned only when the list is empty. The recipe checks
        /// require silver only in the bell, no star metal in any recipe, no eitr in the whip, and
        /// exactly four parsed spear ingredients.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> fail = new List<string>();
            if (Math.Abs(SpearCharge(10f, 0) - 1f) > 0.0001f) fail.Add("moc z czasu");
            if (Math.Abs(SpearCharge(0f, 5) - 1f) > 0.0001f) fail.Add("moc z ciosów");
            if (SpearCharge(1f, 0) <= 0f || SpearCharge(-1f, -2) != 0f) fail.Add("moc pusta");
            if (SpearReturnOf(1, 0f) >= SpearReturnOf(1, 1f)) fail.Add("powrót rośnie z mocą");
            if (Math.Abs(SpearReturnOf(1, 1f) - SpearReturnPierce) > 0.01f) fail.Add("pełny powrót");
            if (Math.Abs(At(SpearThrowPierce, SpearThrowPerLevel, 4) - (SpearThrowPierce + SpearThrowPerLevel * 3f)) > 0.01f) fail.Add("poziom 4");
            // Confirms that eight steps span 10 s and 4 units of height, tying the step constants
            // to the charge timing.
            if (Math.Abs(SpearChargeStepSec * 8f - 10f) > 1e-6f || Math.Abs(SpearChargeStepY * 8f - 4f) > 0.0001f) fail.Add("stopnie ładowania");
            if (SpearStepsFromTime(0f) != 0 || SpearStepsFromTime(1.24f) != 0 || SpearStepsFromTime(SpearChargeStepSec) != 1 || SpearStepsFromTime(10f) != 8) fail.Add("czas na stopnie");
            if (Math.Abs(SpearThrowDamageMul(0) - 1f) > 1e-6f || Math.Abs(SpearThrowDamageMul(8) - 2.5f) > 0.0001f) fail.Add("mnożnik rzutu");
            if (Math.Abs(At(SpearThrowPierce, SpearThrowPerLevel, 1) * SpearThrowDamageMul(8) - 55f) > 0.01f) fail.Add("pełny rzut ×2,5");
            float raw = At(SpearThrowPierce, SpearThrowPerLevel, 1);
            float hit = AfterArmor(raw, 80f, 0f);
            float through = AfterArmor(raw, 80f, SpearArmorIgnore);
            if (through <= hit) fail.Add("pancerz");
            // Passing the boosted pierce through armor with no ignore must land within 0.05 of the
            // directly ignored result.
            if (Math.Abs(AfterArmor(PierceSent(raw, 80f), 80f, 0f) - through) > 0.05f) fail.Add("wysłane przebicie");
            if (Math.Abs(WhipRange(0f) - WhipRangeMin) > 0.01f || Math.Abs(WhipRange(WhipChargeSec) - WhipRangeMax) > 0.01f) fail.Add("zasięg macki");
            if (WhipRange(0.55f) <= WhipRangeMin || WhipRange(0.55f) >= WhipRangeMax) fail.Add("zasięg w połowie");
            if (!WhipKnocks(0.9f, 9f, false) || !WhipKnocks(0.9f, 1f, true) || WhipKnocks(0.5f, 20f, true)) fail.Add("strącenie");
            if (BellSlowOf(false) <= BellSlowOf(true)) fail.Add("spowolnienie");
            if (SfxSpearThrow.Length < 2 || SfxSpearHit.Length < 2 || SfxWhipSwing.Length < 2
                || SfxWhipHit.Length < 2 || SfxBell.Length < 2 || SfxSpearReturn.Length < 2)
                fail.Add("dźwięki");
            if (SpearRecipe().IndexOf("Silver", StringComparison.Ordinal) >= 0) fail.Add("włócznia przed Górami");
            if (WhipRecipe().IndexOf("Silver", StringComparison.Ordinal) >= 0) fail.Add("macka przed Górami");
            if (BellRecipe().IndexOf("Silver", StringComparison.Ordinal) < 0) fail.Add("dzwon w Górach");
            if (SpearRecipe().IndexOf("MagiaRuniczna_GwiezdnyMetal", StringComparison.Ordinal) >= 0) fail.Add("włócznia jeszcze z gwiezdnym metalem");
            if (WhipRecipe().IndexOf("MagiaRuniczna_GwiezdnyMetal", StringComparison.Ordinal) >= 0) fail.Add("macka jeszcze z gwiezdnym metalem");
            if (BellRecipe().IndexOf("MagiaRuniczna_GwiezdnyMetal", StringComparison.Ordinal) >= 0) fail.Add("dzwon jeszcze z gwiezdnym metalem");
            if (StripStar(WithMetal(SpearReqs)).IndexOf("MagiaRuniczna_GwiezdnyMetal", StringComparison.Ordinal) >= 0) fail.Add("ściąganie metalu");
            if (WhipRecipe().IndexOf("Eitr", StringComparison.OrdinalIgnoreCase) >= 0) fail.Add("macka bez eitru");
            if (MayMoveFlyingSpear(true, false) || !MayMoveFlyingSpear(true, true) || !MayMoveFlyingSpear(false, false)) fail.Add("włócznia w locie");
            if (Math.Abs(RuneBright(0f) - 0.35f) > 0.001f || Math.Abs(RuneBright(1f) - 1f) > 0.001f) fail.Add("jasność runy");
            if (AuraBright(0f, 0f) > AuraBright(1f, 0f)) fail.Add("jasność aury");
            if (ShouldMintSpear(true, false) || ShouldMintSpear(false, true) || !ShouldMintSpear(false, false)) fail.Add("druga włócznia");
            if (MagiaEngineer946Rules.ParseReqs(SpearRecipe(), SpearRecipe()).Length != 4) fail.Add("cztery składniki włóczni, bez gwiezdnego metalu");
            if (MagiaEngineer946Rules.ParseReqs(WhipRecipe(), WhipRecipe()).Length < 1 || MagiaEngineer946Rules.ParseReqs(BellRecipe(), BellRecipe()).Length < 1) fail.Add("pusty przepis");
            if (BookLead.IndexOf("P1", StringComparison.Ordinal) >= 0 || BookLead.IndexOf("P2", StringComparison.Ordinal) >= 0
                || TutEnchant.IndexOf("kupuje się ich Esencją", StringComparison.Ordinal) < 0)
                fail.Add("księga bez poziomów amuletu");
            why = fail.Count == 0 ? "" : String.Join("; ", fail.ToArray());
            return fail.Count == 0;
        }

    }
}
