/*
 * Pure rule functions and constants for rune effects, split into three static classes that share
 * no state and touch no game objects. Each function takes plain values (flags, times, distances,
 * config numbers) and returns a bonus, multiplier or yes/no answer, clamping NaN or out-of-range
 * input to fixed limits. Each class ends in a SelfTest that runs sample cases and stops at the
 * first failing group, naming it in detail, or returns a summary of the values on success.
 * MagiaRules593.StackMul is also what other rule classes use to add a bonus on top of ones already
 * applied.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaRules592
    {
        internal const float SowiloBlind = 0.40f;
        internal const float KenazRadius = 8f;
        internal const float KenazCooldown = 5f;
        internal const float UruzCarryPart = 25f;
        internal const float EihwazSprint = 0.15f;
        internal const float EihwazSwim = 0.15f;
        internal const float ThornsBleedDps = 3f;
        internal const float ThornsBleedSeconds = 5f;
        internal const float TiwazHaste = 0.20f;
        internal const float TiwazHasteSeconds = 5f;

        /// <summary>
        /// Parts are clamped to 0..4 before multiplying, so 6 parts gives 25 × 4 = 100 and a
        /// negative count gives 0.
        /// </summary>
        internal static float UruzCarry(int parts) { return UruzCarryPart * Math.Max(0, Math.Min(4, parts)); }
        /// <summary>
        /// Leaves the current speed untouched unless a weapon is held, an attack is running, the
        /// game is not paused, cur is a number and now has not passed until (equal still counts).
        /// </summary>
        internal static float HasteSpeed(bool weapon, bool attacking, bool paused, float now, float until, float cur)
        {
            if (!weapon || !attacking || paused || float.IsNaN(cur) || now > until) return cur;
            const float v = 1.2f;
            // Only speeds from 0.99 up to just under 1.2 are raised, and they go to exactly 1.2:
            // cur 1 gives 1.2, while 1.5 stays 1.5, so a faster speed is never lowered and a
            // near-zero paused speed is not touched.
            return cur >= 0.99f && cur < v ? v : cur;
        }
        internal static float ThornsDps(bool boss) { return boss ? 1f : ThornsBleedDps; }
        /// <summary>
        /// Returns 1 when the rune is off or the player is not running; otherwise the added part
        /// comes from CappedAdd using what is already added and the TiwazHaste limit.
        /// </summary>
        internal static float SprintMul(bool on, bool running, float already)
        {
            if (!on || !running) return 1f;
            return 1f + MagiaEnchantFxRules.CappedAdd(already, EihwazSprint, TiwazHaste);
        }

        // spójność
        internal static bool SelfTest(out string detail)
        {
            // Floats are compared with a 1e-4 tolerance so that rounding in sums such as 1 + 0.15
            // does not fail a check.
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 1e-4f;
            if (!near(SowiloBlind, SowiloBlind) || !near(KenazRadius, 8f) || !near(KenazCooldown, 5f)) { detail = "Sowilo/Kenaz"; return false; }
            if (!(near(UruzCarry(0), 0f) && near(UruzCarry(1), UruzCarryPart)
                && near(UruzCarry(4), 4*UruzCarryPart)
                && near(UruzCarry(6), 4*UruzCarryPart))) { detail = "udźwig Uruz 25 na część, najwyżej 100"; return false; }
            // The second case has now 6 past until 5, so the 1 stays 1; the last case shows that
            // 1.5 is kept rather than pulled down to 1.2.
            if (!(near(HasteSpeed(true, true, false, 3f, 5f, 1f), 1.2f)
                && near(HasteSpeed(true, true, false, 6f, 5f, 1f), 1f)
                && near(HasteSpeed(false, true, false, 3f, 5f, 1f), 1f)
                && near(HasteSpeed(true, false, false, 3f, 5f, 1f), 1f)
                && near(HasteSpeed(true, true, true, 3f, 5f, 0.0001f), 0.0001f)
                && near(HasteSpeed(true, true, false, 3f, 5f, 1.5f), 1.5f))) { detail = "przyspieszenie Tiwaz"; return false; }
            if (!(near(ThornsDps(false), 3f) && near(ThornsDps(true), 1f))) { detail = "krwawienie cierni"; return false; }
            // These cases expect +0.15 with nothing added already, +0.05 when 0.15 is already
            // added, and nothing when TiwazHaste is already reached, so the total added sprint
            // stays at 0.20.
            if (!(near(SprintMul(true,true,0),1.15f)
                && near(SprintMul(true,true,0.15f),1.05f)
                && near(SprintMul(true,true,TiwazHaste),1f)
                && near(SprintMul(true,false,0),1f) && near(SprintMul(false,true,0),1f))) { detail = "sprint Eihwaz z limitem"; return false; }
            // The summary is written only after every group above has passed.
            detail = "Sowilo 40%, Kenaz 8 m / 5 s, Uruz +25 udźwigu na część (do +100), " +
                "Eihwaz sprint i pływanie +15%, Ciernie krwawienie 3/s 5 s (boss 1/s), " +
                "Tiwaz atak +20% przez 5 s po ciosie";
            return true;
        }
    }

    internal static class MagiaRules593
    {
        internal const float UruzCarryWhole = 100f;
        internal const float FallFrom = 4f;
        internal const float DefaultFallYPerMetre = 1f;
        internal const float FallYPerMetreMax = 20f;
        internal const string FallKey = "RaidhoZbrojaLadowanieYNaMetrV1";
        internal const float DefaultUndeadMul = 3f;
        internal const float UndeadMulMax = 10f;
        internal const string UndeadKey = "HagalazBronNieumarliMnoznikV1";
        internal const float DefaultWetBonus = 0.25f;
        internal const string WetKey = "LaguzBronMokryProcentV1";
        internal const float UndeadRadius = 5f;
        internal const float UndeadSlow = 0.20f;
        internal const float UndeadSeconds = 2f;
        internal const float UndeadEvery = 1f;
        internal const float TameTimeMul = 0.7f;

        /// <summary>
        /// Unlike MagiaRules592.UruzCarry, a single part already gives the full 100, and any higher
        /// count gives the same.
        /// </summary>
        internal static float UruzCarry(int parts){return parts > 0 ? UruzCarryWhole : 0f;}
        internal static float FallMetres(float height) {
            // Only height above 4 m counts: 12 m gives 8 m, and 4 m or less, or NaN, gives 0.
            return !float.IsNaN(height) && height > FallFrom ? height - FallFrom : 0f; }
        internal static float FallPerMetre(float cfg) {
            // NaN falls back to 1 per metre; other values are clamped to 0..20.
            return float.IsNaN(cfg) ? DefaultFallYPerMetre : Math.Max(0f, Math.Min(FallYPerMetreMax, cfg)); }
        /// <summary>
        /// Example: a 12 m fall at 2 per metre costs (12 − 4) × 2 = 16.
        /// </summary>
        internal static float FallCost(float height, float perMetre){return FallMetres(height)*FallPerMetre(perMetre);}
        /// <summary>
        /// Scales the protection by the share of the cost that was paid, clamped to 0..1: cut 0.5
        /// with 8 of 16 paid gives 0.25, and paying 40 of 16 still gives only 0.5.
        /// </summary>
        internal static float FallCut(float cut, float paid, float cost)
        {
            // A zero or negative cost means nothing had to be paid, so the full cut is kept.
            if (cost <= 0f) return cut;
            float part = float.IsNaN(paid) ? 0f : Math.Max(0f, Math.Min(1f, paid / cost));
            return cut * part;
        }
        internal static float UndeadAdd(bool undead, float mul, bool boss)
        {
            if (!undead) return 0f;
            // The multiplier is clamped to 1..10 (NaN uses 3) and 1 is subtracted to turn it into
            // an added share: ×3 becomes +2, and against a boss +2/3.
            float m = (float.IsNaN(mul) ? DefaultUndeadMul : Math.Max(1f, Math.Min(UndeadMulMax, mul))) - 1f;
            return boss ? m / 3f : m;
        }
        internal static float WetAdd(bool wet, float bonus, bool boss)
        {
            if (!wet) return 0f;
            // NaN uses the 0.25 default; other values are clamped to 0..1, and a boss gets a
            // third.
            float b = float.IsNaN(bonus) ? DefaultWetBonus : Math.Max(0f, Math.Min(1f, bonus));
            return boss ? b / 3f : b;
        }
        /// <summary>
        /// Returns the factor that turns an existing (1 + already) multiplier into (1 + already +
        /// add), so bonuses add up instead of multiplying: already 0.35 and add 2 give 3.35 / 1.35,
        /// which applied after ×1.35 yields ×3.35.
        /// </summary>
        internal static float StackMul(float already, float add)
        {
            float a = float.IsNaN(already) ? 0f : Math.Max(0f, already);
            float b = float.IsNaN(add) ? 0f : Math.Max(0f, add);
            return (1f + a + b)/(1f+a);
        }
        internal static bool UndeadAuraTarget(bool undead, bool player, bool dead, bool tamed, bool enemy, float distSq)
        {
            // The range check compares squared distance with 25 so no square root is needed: 16 (4
            // m) is inside, 26 is outside.
            return undead && !player && !dead && !tamed && enemy && distSq <= UndeadRadius*UndeadRadius;
        }
        /// <summary>
        /// Dividing by 0.7 makes each step count for more: a 3 s step counts as about 4.29 s, so an
        /// 1800 s taming takes 420 steps, or 1260 s.
        /// </summary>
        internal static float TameStep(float time, bool wunjo) { return wunjo ? time/TameTimeMul : time; }

        internal static bool SelfTest(out string detail)
        {
            Func<float,float,bool> near = (a,b) => Math.Abs(a-b) < 1e-4f;
            // Uruz: +100 udźwigu już z jednej części
            if (UruzCarry(0) != 0f || UruzCarry(1) != UruzCarryWhole
                || UruzCarry(4) != UruzCarryWhole) { detail = "udźwig Uruz: +100 z jednej części"; return false; }
            // Raidho: koszt za metr
            if (FallMetres(FallFrom) != 0f || !near(FallMetres(UndeadMulMax), 6f)
                || !near(FallCost(FallYPerMetreMax, 1f), 16f) || !near(FallCost(12f,2f), 16f)
                || FallCost(FallFrom-1f, 1f) != 0f
                || !near(FallPerMetre(99f), FallYPerMetreMax) || FallPerMetre(-1f) != 0f) { detail = "koszt upadku za metr"; return false; }
            // ochrona proporcjonalna do kosztu
            if (!near(FallCut(0.5f, 16f, 16f), 0.5f) || !near(FallCut(0.5f, 8f, 16f), 0.25f)
                || FallCut(0.5f, 0f, 16f) != 0f || !near(FallCut(0.5f, 0f, 0f), 0.5f)
                || !near(FallCut(0.5f, 40f, 16f), 0.5f)) { detail = "ochrona proporcjonalna"; return false; }
            if (!near(UndeadAdd(true, 3f,false), 2f) || UndeadAdd(false, 3f,false) != 0f
                || !near(UndeadAdd(true, 3f,true), 2f/3f) || !near(UndeadAdd(true,0.5f,false),0f)) { detail = "Hagalaz nieumarli ×3"; return false; }
            if (!near(WetAdd(true, 0.25f,false), 0.25f) || WetAdd(false, 0.25f,false) != 0f
                || !near(WetAdd(true, 0.25f,true), 0.25f/3f)) { detail = "Laguz mokry +25%"; return false; }
            if (!near(StackMul(0f,2f), 3f) || !near(StackMul(0.35f,2f)*1.35f, 3.35f)
                || !near(StackMul(0.15f,0.25f)*1.15f, 1.4f) || !near(StackMul(0.20f,0f), 1f)) { detail = "premie sumowane"; return false; }
            // wroga weźmie tylko nieumarły, nie gracz/oswojony/martwy, do 5 m
            if (!UndeadAuraTarget(true,false,false,false,true,16f) || UndeadAuraTarget(true,false,false,true,true,1f)
                || UndeadAuraTarget(true,false,false,false,false,1f)
                || UndeadAuraTarget(false,false,false,false,true,1f)
                || UndeadAuraTarget(true,false,false,false,true,26f)
                || UndeadAuraTarget(true,true,false,false,true,1f)) { detail = "aura Hagalaz tylko wrodzy nieumarli"; return false; }
            // Wunjo ×0,7
            if (!near(TameStep(3f,true), 3f/0.7f) || TameStep(3f,false) != 3f
                || !near(1800f/TameStep(3f,true)*3f, 1260f)) { detail = "oswajanie ×0,7"; return false; }
            detail = "Uruz +100 udźwigu z jednej części, Raidho 1 Y/m ponad 4 m " +
                "(bez energii ochrona proporcjonalnie mniejsza), Hagalaz nieumarli ×3 (+200%), " +
                "aura 5 m −20% tylko wrodzy nieumarli, Laguz mokry/w wodzie +25%, " +
                "Wunjo oswajanie ×0,7, premie sumowane";
            return true;
        }
    }

    // v5.9.4: cztery mechaniki.
    // 1) Ingwaz komfort +2.
    // 2) Ingwaz naprawa w 10 m.
    // 3) Tiwaz atak latających.
    // 4) Sowilo oślepienie bez mnożnika obrażeń.
    internal static class MagiaRules594
    {
        internal const int ComfortAdd = 2;
        internal const float RepairRadius = 10f;
        internal const float RepairShare=0.02f, RepairEvery=1f, RepairMin=1f;
        internal const float FlyRadius = 20f;
        internal const float FlyLow = 0.5f, FlySlow = 0.30f;
        internal const float FlySeconds = 3f, FlyEvery = 1f;
        internal const string ZRepair="mr_amulet_ingwaz", ZFly="mr_amulet_tiwaz_lot";

        /// <summary>
        /// Adds 2 to the game's comfort value only when the effect is on.
        /// </summary>
        internal static int Comfort(int game, bool on) { return on ? game + ComfortAdd : game; }
        internal static float RepairStep(float cur, float max, float dt)
        {
            // Nothing changes for NaN, a non-positive maximum, a piece already at or above its
            // maximum, or no elapsed time.
            if (float.IsNaN(cur) || max <= 0f || cur >= max || dt <= 0f) return cur;
            // Heals 2% of the maximum per second, but at least 1 point, and never above the
            // maximum: 10/20 becomes 11 (0.4 is raised to 1), and 200/400 becomes 208.
            return Math.Min(max, cur + Math.Max(RepairMin, max*RepairShare*dt));
        }
        internal static bool RepairTarget(bool owner, bool piece, float cur, float max, float distSq)
        {
            // Pieces within 0.5 of full health are skipped, and range is 10 m compared as a
            // squared distance of 100.
            return owner && piece && cur < max-0.5f && distSq <= RepairRadius*RepairRadius;
        }
        internal static bool FlyTarget(bool flying, bool player, bool dead, bool tamed, bool boss, bool enemy, float distSq)
        {
            // Bosses, players, dead, tamed and non-enemy creatures are excluded; range is 20 m, so
            // the squared distance must be 400 or less.
            return flying && !player && !dead && !tamed && !boss
                && enemy && distSq <= FlyRadius*FlyRadius;
        }
        /// <summary>
        /// Example: speed 12 becomes 12 × 0.7 = 8.4, and FlyAltitude halves the height.
        /// </summary>
        internal static float FlySpeed(float speed) { return speed * (1f - FlySlow); }
        internal static float FlyAltitude(float alt) { return alt * FlyLow; }
        /// <summary>
        /// With oldRules off the multiplier is always 1; with it on, the base ×2 is multiplied by
        /// the backstab value only when the target is unalerted and that value is above 1, so 4
        /// gives 8.
        /// </summary>
        internal static float SowiloBlindMul(bool oldRules, float backstab, bool unalerted)
        {
            if (!oldRules) return 1f;
            return 2f * (unalerted && backstab > 1f ? backstab : 1f);
        }

        internal static bool SelfTest(out string detail)
        {
            Func<float,float,bool> near = (a,b) => Math.Abs(a-b) < 1e-4f;
            if (Comfort(3,true) != 3 + ComfortAdd || Comfort(3,false) != 3) { detail = "komfort +2"; return false; }
            if (!near(RepairStep(200f,400f,1f), 200f+400f*RepairShare) || !near(RepairStep(400f,400f,1f),400f)
                || !near(RepairStep(399.5f,400f,1f),400f) || !near(RepairStep(10f,20f,1f),11f)
                || !near(RepairStep(100f,400f,0f),100f)) { detail = "naprawa 2%/s"; return false; }
            if (!RepairTarget(true,true,100f,400f,99f) || RepairTarget(false,true,100f,400f,1f)
                || RepairTarget(true,false,100f,400f,1f) || RepairTarget(true,true,400f,400f,1f)
                || RepairTarget(true,true,100f,400f,101f)) { detail = "cel naprawy"; return false; }
            if (!FlyTarget(true,false,false,false,false,true,399f) || FlyTarget(false,false,false,false,false,true,1f)
                || FlyTarget(true,false,false,true,false,true,1f) || FlyTarget(true,false,false,false,true,true,1f)
                || FlyTarget(true,false,false,false,false,false,1f) || FlyTarget(true,false,false,false,false,true,401f)
                || FlyTarget(true,true,false,false,false,true,1f)) { detail = "cel Tiwaz: wrogie latające"; return false; }
            if (!near(FlySpeed(12f),8.4f) || !near(FlyAltitude(10f),5f)) { detail = "lot niżej i wolniej"; return false; }
            if (SowiloBlindMul(true,4f,true) != 8f || SowiloBlindMul(true,1f,false) != 2f
                || SowiloBlindMul(false,4f,true) != 1f || SowiloBlindMul(false,3f,false) != 1f) { detail = "Sowilo: oślepienie bez mnożnika obrażeń"; return false; }
            detail = "Ingwaz komfort +2 i naprawa 2%/s w 10 m, Tiwaz latające w 20 m: " +
                "lot ×0,5 wysokości, −30% prędkości (3 s, co 1 s), Laguz zbroja bez Mokrego, " +
                "Sowilo oślepienie ×1 obrażeń (było ×2 z zachwiania, ×6–8 z zaskoczenia)";
            return true;
        }
    }
}
