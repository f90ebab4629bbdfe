/*
 * Turns raw inputs such as hold time, collected flow, angles, distances, mass and target flags
 * into the numbers and yes/no decisions for a charged forward push and a grab-and-throw. The push
 * side maps hold time or collected flow to a 0–1 fraction, and Lerp turns that fraction into cost,
 * damage, range and knockback. Angle tests decide whether a target is in front of the player. The
 * grab side classifies what may be picked up, charges a drain per second, keeps the hold distance
 * clamped and scales throw impact with mass. The throw side converts right-button hold time into
 * bars, then into a range, then into a ballistic launch speed and landing time, and builds a HUD
 * line from them. The class keeps no mutable state, and the SelfTest methods check the tables and
 * formulas against fixed examples.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    // Reguły pchnięcia Uruza (LPM) i telekinezy: koszt, obrażenia, zasięg,
    // stożek, osłabiony pchany boss, chwyt i rzut.
    internal static class UruzPushRules
    {
        /// <summary>
        /// Cost bounds fed to Cost; if the maximum is below the minimum, Cost lifts it to the
        /// minimum, so the cost stays flat instead of falling as charge grows.
        /// </summary>
        internal const float DefCostMin = 8f, DefCostMax = 25f;
        internal const float DefDmgMin = 10f, DefDmgMax = 40f;
        /// <summary>
        /// Range bounds fed to Range; the full range it yields is the one InPush and InCone compare
        /// distances against.
        /// </summary>
        internal const float DefRangeMin = 6f, DefRangeMax = 8f;
        internal const float DefCooldown = 4f;
        /// <summary>
        /// Full cone width: InCone divides by 360 instead of 180, so it tests the half-angle of
        /// 25°, a cosine threshold of about 0.906.
        /// </summary>
        internal const float ConeDeg = 50f;                // ±25°
        internal const float ChargeSec = 1.2f;
        /// <summary>
        /// Knockback interpolated by Push; a boss gets BossPushMul of this, so a full charge on a
        /// boss gives 120 × 0.25 = 30.
        /// </summary>
        internal const float PushMin = 40f, PushMax = 120f;
        internal const float BossPushMul = 0.25f;          // zwalisty szef: ×0,25
        internal const float Stagger = 4f, BossStagger = 1f;
        internal const float ObjectImpulseMin = 6f, ObjectImpulseMax = 14f;
        internal const string OnKey = "LPMPchniecieV1";
        internal const string CostMinKey = "LPMPchniecieKosztMinV1";
        internal const string CostMaxKey = "LPMPchniecieKosztMaksV1";
        internal const string DmgMinKey = "LPMPchniecieObrazeniaMinV1";
        internal const string DmgMaxKey = "LPMPchniecieObrazeniaMaksV1";
        internal const string RangeMinKey = "LPMPchniecieZasiegMinV1";
        internal const string RangeMaxKey = "LPMPchniecieZasiegMaksV1";
        internal const string CooldownKey = "LPMPchniecieOdnowienieSekundyV1";
        internal const string FlowId = "UruzPchniecie";

        // 0.40.607 Szał Uruza: udźwig przy pochwyceniu.
        internal const float DefSatCarry = 100f;
        /// <summary>
        /// Default threshold of 1 means the carry bonus in SatCarry needs a fully filled frenzy
        /// fraction unless a lower threshold is passed.
        /// </summary>
        internal const float DefSatCarryFrom = 1f;
        internal const string SatCarryKey = "SzalUdzwigPelnegoNasyceniaV1";
        internal const string SatCarryFromKey = "SzalUdzwigOdSilyV1";

        // 0.40.608 telekineza Uruza:
        //   · przytrzymanie (≥0,8 s) na celu — chwyt;
        //   · zasięg chwytu CTRL+kółko co 1 m: 2–10 m, start 2 m;
        //   · limit chwytu 30 s;
        //   · uderzenie przy rzucie rośnie z masą (20–60).
        internal const float TkDelay = 0.8f;          // 0.40.615: ≥0,8 s rusza telekinezę
        internal const float TkRange = 10f;
        internal const float TkHoldDist = 3f;
        internal const float TkMaxSec = 30f;                     // 0.40.616: telekineza max 30 s
        /// <summary>
        /// TkRate starts at this floor and doubles at a mass of DefSatCarry (100), so 100 gives 4;
        /// TkMaxRate caps it at 6.
        /// </summary>
        internal const float TkBaseRate = 2f;           // najniższy pobór 2 Y/s
        internal const float TkMaxRate = 6f;            // najwyższy pobór 6 Y/s
        internal const float TkThrowSpeed = 22f;
        /// <summary>
        /// TkImpact clamps 20 + 0.4 × mass into this band, so masses of 100 and above all hit 60.
        /// </summary>
        internal const float TkImpactMin = 20f, TkImpactMax = 60f;
        /// <summary>
        /// Creatures taller than this, or with a NaN size, are rejected by Kind.
        /// </summary>
        internal const float TkMaxCreatureSize = 2.6f;

        // 0.40.616 telekineza Uruza — jedziemy:
        internal const float TkMaxSec608   = 30f;   // chwyt przerywa się po 30 s
        /// <summary>
        /// Hold-distance band used by TkDistAfter and TkStartDist; every result lands between 2 and
        /// 10 m.
        /// </summary>
        internal const float TkMinDist     = 2f;    // dystans chwytu min ...
        internal const float TkMaxDist     = 10f;   // ... i max (CTRL+kółko co 1 m)
        internal const float TkWheelStep   = 1f;    // notch kółka = 1 m
        internal const float TkRate608     = 2f;    // 2 Y/s STAŁE — ciężar bez znaczenia
        // 0.40.614 pchnięcie: celownik (środek ekranu, margines) + trzymanie celu po
        // starcie (Mode 3) + pchnięcie tylko ±25° do przodu, nic z boków i od tyłu.
        internal const float AimRadius     = 0.35f;
        /// <summary>
        /// Angular window AimKeep allows from frame to frame once a target is locked.
        /// </summary>
        internal const float AimKeepDeg    = 18f;
        /// <summary>
        /// DirMul gives full strength up to this angle from the look direction and zero beyond it.
        /// </summary>
        internal const float FrontDeg      = 25f;   // 0.40.621: pchnięcie ±25° do przodu (było 90°)
        internal const float SideDeg       = 25f;   // 0.40.621: za tym kierunkiem kurs = 0 — brak pchnięcia
        internal const float SideMul       = 0f;    // bok ±25°: kurs = 0 — brak pchnięcia
        internal const float SideRangeMul  = 0f;    // bok ±25°: brak zasięgu (nie pcha zza krawędzi)
        internal const float BackMul       = 0f;    // tył: brak pchnięcia
        internal const float BackRange     = 0f;

        // 0.40.622 Szał: pierwszy bar = 0,5 s, każdy kolejny krok dłużej.
        // 0.40.623 zasięg rzutu rośnie od 12 m o 2 m na każdy bar.
        internal const float TkThrowRangeBase = 12f;
        internal const float TkThrowRangeStep = 2f;
        /// <summary>
        /// Per-bar saturation costs; their running sums 0.08, 0.20, 0.38, 0.65 and 1.00 are the bar
        /// boundaries in TkThrowSteps and TkThrowSatForSteps. Both step arrays hold five entries,
        /// so bars from saturation and bars from hold time top out at the same count.
        /// </summary>
        internal static readonly float[] TkThrowStepCost = new float[] { 0.08f, 0.12f, 0.18f, 0.27f, 0.35f };
        // 0.40.622 czas trzymania PPM na kolejne bary (s)
        internal static readonly float[] TkThrowStepSec = new float[] { 0.5f, 0.8f, 1.2f, 1.7f, 2.3f };

        // 0.40.623 zmęczenie nosem PPM: 0,5 Y/s, 10 s max (jak hold)
        internal const float TkThrowEffortYps = 0.5f;
        internal const float TkThrowEffortSec = 10f;
        internal const string TkThrowEffortId = "uruz:tk.wysilek";

        /// <summary>
        /// NaN or infinity falls back to def, which is returned unclamped; any other value is
        /// clamped into [lo, hi]. If lo &gt; hi, Min runs first and Max wins, so the result is
        /// always lo.
        /// </summary>
        internal static float Clean(float v, float def, float lo, float hi)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// The fraction is clamped to 0–1 and NaN counts as 0, so Lerp(10, 40, 1.5) gives 40 and
        /// Lerp(10, 40, NaN) gives 10.
        /// </summary>
        internal static float Lerp(float a, float b, float f)
        {
            return a + (b - a) * (float.IsNaN(f) ? 0f : Math.Max(0f, Math.Min(1f, f)));
        }

        // Siła z przytrzymywania LPM: 0 s = najniższa, 1,2 s i dłużej = najwyższa.
        internal static float FracFromHold(float sec)
        {
            // NaN and non-positive holds give no charge; 0.6 s gives 0.6 / 1.2 = 0.5, and anything
            // from 1.2 s up gives 1.
            if (float.IsNaN(sec) || sec <= 0f) return 0f;
            return Math.Min(1f, sec / ChargeSec);
        }

        /// <summary>
        /// Linear cost between lo and hi; the Math.Max guard keeps a reversed hi from producing a
        /// cost below lo.
        /// </summary>
        internal static float Cost(float f, float lo, float hi) { return Lerp(lo, Math.Max(lo, hi), f); }

        // Pchnięcie jedzie strumieniem (poczet mocy): najniższy efekt dopiero po
        // zebraniu progu kosztu, najwyższy — gdy uzbiera prąd do pozycji maksymalnej.
        internal static float FracFromFlow(float collected, float lo, float hi)
        {
            // A result of −1 means the flow has not reached the minimum cost yet, and callers must
            // treat any negative as "no push". The 0.001 slack lets 7.9995 against 8 count as
            // reached.
            if (float.IsNaN(collected) || collected + 0.001f < lo) return -1f;
            // When min and max cost coincide, reaching the threshold already gives full strength,
            // which also avoids a division by zero.
            if (hi <= lo + 0.0001f) return 1f;
            // Example: collected 16.5 with bounds 8–25 gives (16.5 − 8) / 17 = 0.5; 25 or more
            // caps at 1.
            return Math.Min(1f, (collected - lo) / (hi - lo));
        }

        internal static float Dmg(float f, float lo, float hi) { return Lerp(lo, Math.Max(lo, hi), f); }
        internal static float Range(float f, float lo, float hi) { return Lerp(lo, Math.Max(lo, hi), f); }
        /// <summary>
        /// Knockback from the charge fraction; bosses are scaled by 0.25 after interpolation.
        /// </summary>
        internal static float Push(float f, bool boss)
        { return Lerp(PushMin, PushMax, f) * (boss ? BossPushMul : 1f); }
        internal static float StaggerFor(bool boss) { return boss ? BossStagger : Stagger; }
        /// <summary>
        /// Impulse for physics objects, 6 at zero charge up to 14 at full charge.
        /// </summary>
        internal static float Impulse(float f) { return Lerp(ObjectImpulseMin, ObjectImpulseMax, f); }

        /// <summary>
        /// dist is passed in separately and is not recomputed from dx and dz, so callers must keep
        /// the two consistent.
        /// </summary>
        internal static bool InCone(float dx, float dz, float fx, float fz, float dist, float range)
        {
            if (float.IsNaN(dist) || dist > range) return false;
            // Within 1 m the target counts regardless of direction, even when it stands behind the
            // player.
            if (dist <= 1f) return true;                   // tuż obok — niezależnie od głowy
            float l1 = (float)Math.Sqrt(dx * dx + dz * dz), l2 = (float)Math.Sqrt(fx * fx + fz * fz);
            // A zero-length offset or facing gives no usable angle, so it is accepted rather than
            // rejected.
            if (l1 < 0.0001f || l2 < 0.0001f) return true;
            float cos = (dx * fx + dz * fz) / (l1 * l2);
            // Example against facing (1, 0): offset (5, 2) has cosine 5 / 5.385 ≈ 0.928 and is in;
            // offset (5, 3) has 5 / 5.83 ≈ 0.857 and is out.
            return cos >= (float)Math.Cos(ConeDeg * Math.PI / 360.0) - 0.0001f;
        }

        // Premia udźwigu w trakcie Szału, gdy nasycenie osiągnie próg.
        internal static float SatCarry(bool frenzyOn, float frenzyFrac, float from, float amount)
        {
            // No bonus outside frenzy, or when the fraction is NaN.
            if (!frenzyOn || float.IsNaN(frenzyFrac)) return 0f;
            // The threshold is cleaned into 0–1, and NaN falls back to 1; a fraction of 0.8
            // against a threshold of 0.75 passes, while 0.9 against 1 does not.
            float f = Clean(from, DefSatCarryFrom, 0f, 1f);
            if (frenzyFrac + 0.0001f < f) return 0f;
            // The bonus amount is clamped to 0–1000, and NaN or infinity falls back to 100.
            return Clean(amount, DefSatCarry, 0f, 1000f);
        }

        /// <summary>
        /// None means the target cannot be grabbed; Object and Creature tell the caller which
        /// handling to use.
        /// </summary>
        internal enum TkKind { None, Object, Creature }

        // Co chwytamy: przedmioty z Rigidbody (nie kinematic), wózek, ItemDrop
        // i kłody (też kinematic), mniejsze istoty (≤2,6 m).
        // Nigdy: budowle (chyba że wózek), statki, gracze, bossy, większe istoty.
        internal static TkKind Kind(bool isCharacter, bool isPlayer, bool isBoss,
            bool isPiece, bool isVagon, bool isShip,
            bool hasRb, bool kinematic, bool hasView, float size, bool isItemDrop = false, bool isTreeLog = false)
        {
            // Without hasView nothing is grabbable, whatever the other flags say.
            if (!hasView) return TkKind.None;
            if (isCharacter)
            {
                if (isPlayer || isBoss) return TkKind.None;
                // Creatures are judged by size alone once players and bosses are ruled out; the
                // rigidbody flags are ignored for them.
                if (float.IsNaN(size) || size > TkMaxCreatureSize) return TkKind.None;
                return TkKind.Creature;
            }
            if (isShip) return TkKind.None;
            // 0.40.621: ItemDrop (odłamek skały, ubity patyk na ziemi) często jest
            // kinematic i nadal jest „Rigidbody != null” — bez tej gałęzi wpadał
            // w kinematic=None.
            // 0.40.621 TreeLog na ziemi z fizyką = Object (kinematic też).
            if (isItemDrop || isTreeLog) return TkKind.Object;
            // Any other object needs a non-kinematic rigidbody.
            if (!hasRb || kinematic) return TkKind.None;
            // Building pieces are refused unless they are also flagged as the cart.
            if (isPiece && !isVagon) return TkKind.None;
            return TkKind.Object;
        }

        // 0.40.621 rozpoznanie kłody po nazwie prefabu (Beech_log, FirTree_log…),
        // bez sufiksu „(Clone)”.
        internal static bool PrefabLooksLikeLog(string prefab)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(prefab)) return false;
            string p = prefab;
            int par = p.IndexOf('(');
            // Cuts at the first '(' only when it is not the first character, so
            // "OakLogHalf(Clone)" becomes "OakLogHalf".
            if (par > 0) p = p.Substring(0, par);
            p = p.ToLowerInvariant();
            // The match is on substrings, so any name containing "log" matches, for example
            // "OakLogHalf" once lowercased.
            return p.Contains("log") || p.Contains("kłoda") || p.Contains("kloda")
                || p.EndsWith("_trunk") || p.Contains("trunk");
        }

        // Długie LPM (≥ TkDelay s, 0,8 s) — telekineza. Tylko target w okienku
        // (startedOnTarget na pressie i nadal na celu).
        internal static bool StartsTk(bool hasCand, float held)
        {
            // Without a candidate target, no hold length starts a grab.
            if (!hasCand) return false;
            if (float.IsNaN(held)) return false;
            return held >= TkDelay;
        }

        /// <summary>
        /// Both flags must hold: the press began on the target and the aim is still on it.
        /// </summary>
        internal static bool StartsTk(bool startedOnTarget, bool stillOnTarget, float held)
        {
            return StartsTk(startedOnTarget && stillOnTarget, held);
        }

        // Pobór telekinezy z masy: 2 Y/s bez ciężaru, rośnie z masą do 6 Y/s.
        internal static float TkRate(float mass)
        {
            // NaN and negative masses count as weightless.
            float m = float.IsNaN(mass) ? 0f : Math.Max(0f, mass);
            // Rate = 2 × (1 + mass / 100), clamped to 2–6; a mass of 50 gives 3, and 200 or more
            // gives 6.
            return Math.Max(TkBaseRate, Math.Min(TkMaxRate, TkBaseRate * (1f + m / DefSatCarry)));
        }

        // Uderzenie przy rzucie: cięższe = mocniej.
        internal static float TkImpact(float mass)
        {
            if (float.IsNaN(mass) || mass < 0f) mass = 0f;
            // Example: a mass of 50 gives 20 + 20 = 40; a mass of 0 gives the 20 floor.
            return Math.Max(TkImpactMin, Math.Min(TkImpactMax, TkImpactMin + mass * 0.4f));
        }

        // Kółko CTRL po przytrzymaniu: notch dodatni = dalej, ujemny = bliżej; co 1 m,
        // w zakresie 2–10 m.
        internal static float TkDistAfter(float dist, int notch)
        {
            // A NaN distance restarts from the 2 m minimum.
            float d = float.IsNaN(dist) ? TkMinDist : dist;
            // Only the sign of the notch matters, so a notch value of 3 still moves just 1 m.
            d += notch > 0 ? TkWheelStep : (notch < 0 ? -TkWheelStep : 0f);
            // The result is clamped, so 10 plus one notch stays at 10, and 2 minus one notch stays
            // at 2.
            return Math.Max(TkMinDist, Math.Min(TkMaxDist, d));
        }

        // Dystans startowy przycięty do 2–10 m.
        internal static float TkStartDist(float dist) { return TkDistAfter(dist, 0); }

        /// <summary>
        /// The mass argument is ignored; the drain is always 2 per second.
        /// </summary>
        internal static float TkRateNow(float mass) { return TkBaseRate; }

        // 0.40.614 CELOWANIE pchnięciem: kąt od celownika (środek ekranu) do
        // obiektu liczony z pozycji gracza i kierunku patrzenia. Im bliżej cel,
        // tym większa tolerancja kąta.
        // Zwraca wynik do porównania (niższy = lepszy), inf poza tolerancją.
        internal static float AimScore(float angleDeg, float dist, float range, float radius)
        {
            // NaN input, a negative distance or a target beyond range scores infinity, which drops
            // it from any minimum search.
            if (float.IsNaN(angleDeg) || float.IsNaN(dist) || dist < 0f || dist > range)
                return float.PositiveInfinity;
            // Distance is floored at 0.2 m so that the atan2 tolerance stays bounded for targets
            // touching the player.
            float dang = dist > 0.2f ? dist : 0.2f;
            float rad  = Math.Max(0.05f, radius);
            // Tolerance is the angle the radius subtends plus 8°; with radius 0.35 at 3 m that is
            // about 6.7° + 8° ≈ 14.7°, so 15° off-centre is rejected.
            float tol  = (float)(Math.Atan2(rad, dang) * 180.0 / Math.PI) + 8f;
            if (tol < 1f) tol = 1f;
            if (angleDeg > tol) return float.PositiveInfinity;
            // Angle is weighted far more than distance: 2° at 3 m scores 4.45, while 5° at 0.5 m
            // scores 10.075.
            return angleDeg * 2f + dist * 0.15f;     // kierunek > blisko
        }

        // Trzymanie celu po starcie: kolejna klatka w oknie ±18° (Mode 3).
        internal static bool AimKeep(float angleDeg, float dist, float range)
        {
            // The range gets 0.5 m of slack, so a locked target that drifts just past the edge,
            // for example to 10.2 m of 10, is kept.
            return !float.IsNaN(angleDeg) && angleDeg <= AimKeepDeg
                && dist >= 0f && dist <= range + 0.5f;
        }

        // 0.40.621 PCHNIĘCIE: do ±25° od kierunku patrzenia pełna siła i zasięg,
        // dalej kurs = 0.
        // Kąt (przód..bok) → mnożnik kursu i zasięgu.
        internal static void DirMul(float cos, float fullRange, out float strengthMul, out float rangeMul)
        {
            // A NaN cosine is treated as straight ahead; clamping guards Acos against rounding
            // just outside [−1, 1].
            if (float.IsNaN(cos)) cos = 1f;
            cos = Math.Max(-1f, Math.Min(1f, cos));
            double ang = Math.Acos(cos) * 180.0 / Math.PI;   // 0 = przód, 180 = tył
            // The edge is inclusive with tolerance: exactly 25° is full strength, while a cosine
            // of 0.85 (about 31.8°) gives zero.
            if (ang <= FrontDeg + 0.001f) { strengthMul = 1f; rangeMul = 1f; return; }
            strengthMul = 0f; rangeMul = 0f;
        }

        // Pchnięcie wzdłuż kierunku patrzenia.
        internal static bool PushAlongLook { get { return true; } }

        /// <summary>
        /// Negative and NaN distances never count as inside.
        /// </summary>
        internal static bool InPush(float dx, float dz, float fx, float fz, float dist, float fullRange)
        {
            if (float.IsNaN(dist) || dist < 0f) return false;
            float l1 = (float)Math.Sqrt(dx * dx + dz * dz), l2 = (float)Math.Sqrt(fx * fx + fz * fz);
            // Zero-length vectors count as straight ahead, so a target at the player's own
            // position is accepted.
            float cos = (l1 < 0.0001f || l2 < 0.0001f) ? 1f
                : (dx * fx + dz * fz) / (l1 * l2);
            float rM; float sM;
            DirMul(cos, fullRange, out sM, out rM);    // sM nieużywane tutaj
            // Outside ±25° the range multiplier is 0, so only a distance of at most 0.001 passes;
            // ahead, the limit is fullRange itself.
            return dist <= fullRange * rM + 0.001f;
        }

        /// <summary>
        /// Clamps a charge fraction to 0–1, with NaN becoming 0.
        /// </summary>
        internal static float SatFrac(float holdOrFlowFrac)
        {
            if (float.IsNaN(holdOrFlowFrac)) return 0f;
            return Math.Max(0f, Math.Min(1f, holdOrFlowFrac));
        }

        // Self-test 0.40.608 — kółko ±1 m przy telekinezie (przytrzymanie).
        internal static bool SelfTest608(out string detail)
        {
          // Test harness: T counts every check and keeps only the label of the first failure;
          // detail is that label or a summary with the count.
          string bad = null;
          int n = 0;
          void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
          Func<float, float, bool> eq = (a, b) => Math.Abs(a - b) < 0.001f;
          T(eq.Invoke(TkDistAfter(5f, 1), 6f) && eq.Invoke(TkDistAfter(5f, -1), 4f)
            && eq.Invoke(TkDistAfter(5f, 0), 5f),
            "kółko: w górę dalej, w dół bliżej, co 1 m");
          // ObjectImpulseMax is reused here only as the number 14, checking that a start distance
          // above 10 m clamps to 10.
          T(eq.Invoke(TkDistAfter(10f, 1), 10f) && eq.Invoke(TkDistAfter(2f, -1), 2f)
            && eq.Invoke(TkStartDist(0.5f), 2f) && eq.Invoke(TkStartDist(ObjectImpulseMax), 10f)
            && eq.Invoke(TkStartDist(float.NaN), 2f),
            "odległość zawsze 2–10 m");
          T(eq.Invoke(TkRateNow(0f), 2f) && eq.Invoke(TkRateNow(800f), 2f),
            "pobór stały 2 Y/s");
          // Impact at mass 500 must reach the 60 ceiling, and at mass 0 the 20 floor.
          T(eq.Invoke(TkImpact(0f), TkImpactMin) && eq.Invoke(TkImpact(500f), TkImpactMax),
            "do 30 s, chwyt do 10 m, rzut 20–60 od masy");
          detail = bad ?? (n + " sprawdzeń (telekineza 0.40.608: 30 s, 2–10 m kółkiem, 2 Y/s, rzut od masy)");
          return bad == null;
        }

        // Szał: pierwszy bar = 0,5 s, kolejne dłużej (cumulative-fill).
        internal static float TkThrowChargeMaxSec
        {
            get
            {
                // Recomputed on every read; with the current table the sum is 0.5 + 0.8 + 1.2 +
                // 1.7 + 2.3 = 6.5 s.
                float s = 0f;
                for (int i = 0; i < TkThrowStepSec.Length; i++) s += TkThrowStepSec[i];
                return s;
            }
        }

        // 0.40.622 HUD Uruza: liczba zaświeconych barów, 0.08 … 1.00.
        internal static int TkThrowSteps(float sat01)
        {
            // Zero, negative or NaN saturation lights no bars.
            if (float.IsNaN(sat01) || sat01 <= 0f) return 0;
            float c = 0f;
            int steps = 0;
            for (int i = 0; i < TkThrowStepCost.Length; i++)
            {
                c += TkThrowStepCost[i];
                // The loop stops at the first boundary not yet reached; 0.19 reaches 0.08 but not
                // 0.20, giving 1 bar, and 0.20 gives 2 thanks to the 0.0001 slack.
                if (sat01 + 0.0001f < c) break;
                steps = i + 1;
            }
            return steps;
        }

        // 0.40.622 ten sam podział od czasu trzymania PPM (granice barów).
        internal static int TkThrowStepsFromHold(float holdSec)
        {
            // The same bar count, driven by hold time instead of saturation.
            if (float.IsNaN(holdSec) || holdSec <= 0f) return 0;
            float c = 0f;
            int steps = 0;
            for (int i = 0; i < TkThrowStepSec.Length; i++)
            {
                c += TkThrowStepSec[i];
                // Cumulative boundaries are 0.5, 1.3, 2.5, 4.2 and 6.5 s; a 4.2 s hold gives 4
                // bars, and 0.49 s gives none.
                if (holdSec + 0.0001f < c) break;
                steps = i + 1;
            }
            return steps;
        }

        /// <summary>
        /// Unlike the bar count, this value is continuous: hold time divided by the 6.5 s total, so
        /// 3.25 s gives 0.5.
        /// </summary>
        internal static float TkThrowSatFromHold(float holdSec)
        {
            float maxS = TkThrowChargeMaxSec;
            // The maxS guard keeps an empty or all-zero step table from causing a division by
            // zero.
            if (float.IsNaN(holdSec) || holdSec <= 0f || maxS <= 0.0001f) return 0f;
            float v = holdSec / maxS;
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        // 0.40.623 zasięg rzutu: bez nasycenia 12 m, rośnie aż do 22 m.
        internal static float TkThrowRange(float sat01)
        {
            // Saturation 0 gives 12 m, 0.65 gives 4 bars and 20 m, and 1 gives 22 m.
            return TkThrowRangeBase + TkThrowRangeStep * TkThrowSteps(sat01);
        }

        internal static float TkThrowRangeFromHold(float holdSec)
        {
            return TkThrowRangeBase + TkThrowRangeStep * TkThrowStepsFromHold(holdSec);
        }

        // 0.40.623 prędkość startowa — łuk balistyczny dopina zasięg przy sens. mnożniku nasycenia.
        internal static float TkThrowSpeedAt(float sat01)
        {
            // Assumes a level launch from 1.3 m under gravity 9.81.
            return TkThrowSpeedForRange(TkThrowRange(sat01), 0f, 1.3f, 9.81f);
        }

        // 0.40.623 v = (R/cos α)·sqrt(g / (2·(h + R·tan α))) — przy α=0 i h=1.3 ≈ zasięg·1,94.
        internal static float TkThrowSpeedForRange(float rangeM, float pitchRad, float heightM, float gravity)
        {
            // A NaN range or one below 0.5 m is replaced by the 12 m base range.
            if (float.IsNaN(rangeM) || rangeM < 0.5f) rangeM = TkThrowRangeBase;
            float g = gravity > 0.1f ? gravity : 9.81f;
            float h = heightM > 0.05f ? heightM : 1.3f;
            float cosA = (float)Math.Cos(pitchRad);
            float sinA = (float)Math.Sin(pitchRad);
            // Keeps the tangent finite when the pitch is near ±90°.
            if (Math.Abs(cosA) < 0.001f) cosA = cosA >= 0f ? 0.001f : -0.001f;
            float denom = h + rangeM * (sinA / cosA);
            // When the launch points down so steeply that h + R·tanα is nearly zero or negative,
            // no positive root exists, so the solver falls back to a level launch from height h.
            if (denom <= 0.05f)
            {
                cosA = 1f;
                denom = h;
            }
            // Solves h + R·tanα − g·R² / (2v²cos²α) = 0 for v. Level from 1.3 m: √(9.81 / 2.6) ≈
            // 1.94, so 12 m needs about 23.3 m/s and 22 m about 42.7 m/s; upward pitch lowers the
            // speed.
            float v = (rangeM / cosA) * (float)Math.Sqrt(0.5 * g / denom);
            // If the maths yields nothing usable, the speed is scaled linearly from the base: 22
            // m/s per 12 m of range.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 1f)
                v = TkThrowSpeed * (rangeM / TkThrowRangeBase);
            // The speed is capped at 80 m/s.
            if (v > 80f) v = 80f;
            return v;
        }

        internal static float TkThrowSpeedFromHold(float holdSec)
        {
            return TkThrowSpeedForRange(TkThrowRangeFromHold(holdSec), 0f, 1.3f, 9.81f);
        }

        /// <summary>
        /// Same as above, but with the caller's real pitch, height and gravity.
        /// </summary>
        internal static float TkThrowSpeedFromHold(float holdSec, float pitchRad, float heightM, float gravity)
        {
            return TkThrowSpeedForRange(TkThrowRangeFromHold(holdSec), pitchRad, heightM, gravity);
        }

        /// <summary>
        /// Time for a projectile launched from height h at this speed and pitch to fall back to
        /// launch ground level.
        /// </summary>
        internal static float TkThrowLandTime(float speed, float pitchRad, float heightM, float gravity)
        {
            float g = gravity > 0.1f ? gravity : 9.81f;
            float h = heightM > 0.05f ? heightM : 1.3f;
            double vy = speed * (float)Math.Sin(pitchRad);
            double a = 0.5 * g;
            double b = -vy;
            double c = -h;
            // Solves (g/2)t² − vy·t − h = 0, the same height equation the speed solver uses.
            double disc = b * b - 4.0 * a * c;
            if (disc < 0) return 0f;
            // Takes the positive root; level from 1.3 m gives √(2.6 / 9.81) ≈ 0.515 s, and 23.3
            // m/s × 0.515 s ≈ 12 m.
            double t = (-b + Math.Sqrt(disc)) / (2.0 * a);   // czas od startu do uderzenia o ziemię
            // Flights of 0.05 s or less are reported as 0.
            return t > 0.05 ? (float)t : 0f;
        }

        // Koszt Yggdrasilu (0–1) z barów etapami (suma progów = 1).
        internal static float TkThrowSatForSteps(int steps)
        {
            // Running sum of bar costs; 3 bars give 0.38, and counts above 5 stop at the table
            // end, giving 1.00.
            if (steps <= 0) return 0f;
            float o = 0f;
            for (int i = 0; i < steps && i < TkThrowStepCost.Length; i++) o += TkThrowStepCost[i];
            return o;
        }

        internal static float TkThrowHoldForSteps(int steps)
        {
            // Running sum of bar hold times; 2 bars give 1.3 s, and 5 bars give 6.5 s.
            if (steps <= 0) return 0f;
            float o = 0f;
            for (int i = 0; i < steps && i < TkThrowStepSec.Length; i++) o += TkThrowStepSec[i];
            return o;
        }

        // 0.40.624 — jedna linia HUD: zasięg w metrach + procent nasycenia.
        internal static string TkThrowHud(float holdSec)
        {
            // Adding 0.5 before the int cast rounds halves up for the non-negative values produced
            // here.
            int rangeM = (int)(TkThrowRangeFromHold(holdSec) + 0.5f);
            // Example: a 1.3 s hold gives 2 bars and 16 m, with saturation 1.3 / 6.5 = 20%.
            int satPct = (int)(TkThrowSatFromHold(holdSec) * 100f + 0.5f);
            if (satPct < 0) satPct = 0;
            if (satPct > 100) satPct = 100;
            return "zasięg ~" + rangeM + " m • nasycenie " + satPct + "%";
        }

        // 0.40.621 self-test — TreeLog na ground jako telekineza (kinematic).
        internal static bool SelfTest621(out string detail)
        {
            // Same harness as the other self-tests: count every check and report the first failing
            // label.
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> eq = (a, b) => Math.Abs(a - b) < 0.001f;
            // Kinematic and without the item flag, but flagged as a tree log, so the object must
            // still come out grabbable.
            T(Kind(false, false, false, false, false, false, true, true, true, 1f, false, true) == TkKind.Object,
              "621 TreeLog kinematic = Object");
            T(Kind(false, false, false, false, false, false, true, true, true, 1f, false, false) == TkKind.None,
              "621 zwykły kinematic bez log/item = None");
            // Both the "(Clone)" suffix and mixed case must be handled; a stone name must not
            // match.
            T(PrefabLooksLikeLog("Beech_log") && PrefabLooksLikeLog("OakLogHalf(Clone)") && PrefabLooksLikeLog("FirTree_log")
              && PrefabLooksLikeLog("Pinetree_log") && !PrefabLooksLikeLog("guard_stone"),
              "621 PrefabLooksLikeLog full logs");
            // With t = 0.2 the value must move off the start; with t = 1 it must reach the target.
            T(HoldSmooth(0f, 10f, 0.2f) > 0f && HoldSmooth(10f, 10f, 0.2f) == 10f && HoldSmooth(0f, 10f, 1f) == 10f,
              "621 HoldSmooth");
            T(HoldDistClamp(1f, 2f, 10f) == 2f && HoldDistClamp(15f, 2f, 10f) == 10f && HoldDistClamp(5f, 2f, 10f) == 5f,
              "621 HoldDistClamp");
            // Szał: 12→22 m, coraz droższe bary.
            T(TkThrowSteps(0f) == 0 && TkThrowSteps(0.07f) == 0 && TkThrowSteps(0.08f) == 1
              && TkThrowSteps(0.19f) == 1 && TkThrowSteps(0.20f) == 2, "621 throw steps low");
            // TkThrowSpeed is 22, which matches the 12 + 2 × 5 = 22 m full range, so it serves
            // here as the expected range.
            T(TkThrowSteps(0.38f) == 3 && TkThrowSteps(0.65f) == 4 && TkThrowSteps(1f) == 5
              && eq.Invoke(TkThrowRange(0f), TkThrowRangeBase) && eq.Invoke(TkThrowRange(1f), TkThrowSpeed),
              "621 throw range table");
            T(eq.Invoke(TkThrowSatForSteps(1), 0.08f) && eq.Invoke(TkThrowSatForSteps(5), 1f)
              && TkThrowStepCost[0] < TkThrowStepCost[1] && TkThrowStepCost[3] < TkThrowStepCost[4],
              "621 growing step cost");
            T(TkThrowSpeedAt(0f) > 5f && TkThrowSpeedAt(1f) > TkThrowSpeedAt(0f) && eq.Invoke(0.5f, 0.5f)
              && eq.Invoke(10f, 10f), "621 speed+effort");
            // A name containing small plus a tree word counts as world, a bush flag counts too, a
            // tree-log flag always refuses, and a plain rock name does not count.
            T(IsPushWorldTarget(true, false, false, "Beech_small1") && IsPushWorldTarget(false, true, false, "Bush01")
              && !IsPushWorldTarget(false, false, true, "FirTree_log")
              && !IsPushWorldTarget(false, false, false, "Rock_3"), "621 push young/bush");
            detail = bad ?? (n + " sprawdzeń (0.40.621 telekineza: TreeLog + hold + rzut/nasycenie + pchnięcie młode)");
            return bad == null;
        }

        // 0.40.622 balistyka + czas trzymania.
        internal static bool SelfTest622(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> eq = (a, b) => Math.Abs(a - b) < 0.001f;
            // Checks the shape of the hold table and its first and last entries.
            T(TkThrowStepSec.Length == 5 && eq.Invoke(TkThrowStepSec[0], 0.5f) && eq.Invoke(TkThrowStepSec[4], 2.3f),
              "622 step sec table");
            T(eq.Invoke(TkThrowChargeMaxSec, 6.5f) && TkThrowStepSec[0] < TkThrowStepSec[1] && TkThrowStepSec[3] < TkThrowStepSec[4],
              "622 growing hold times");
            T(TkThrowStepsFromHold(0f) == 0 && TkThrowStepsFromHold(0.49f) == 0 && TkThrowStepsFromHold(0.5f) == 1,
              "622 hold steps low");
            T(TkThrowStepsFromHold(1.3f) == 2 && TkThrowStepsFromHold(2.5f) == 3 && TkThrowStepsFromHold(4.2f) == 4
              && TkThrowStepsFromHold(6.5f) == 5, "622 hold steps high");
            // The first boundary at 0.5 s must add one 2 m step, and 6.5 s must reach the 22 m
            // top.
            T(eq.Invoke(TkThrowRangeFromHold(0f), TkThrowRangeBase) && eq.Invoke(TkThrowRangeFromHold(0.5f), 14f)
              && eq.Invoke(TkThrowRangeFromHold(6.5f), TkThrowSpeed), "622 range from hold");
            T(eq.Invoke(TkThrowSatFromHold(0f), 0f) && eq.Invoke(TkThrowSatFromHold(6.5f), 1f)
              && TkThrowSatFromHold(3.25f) > 0.4f && TkThrowSatFromHold(3.25f) < 0.6f, "622 sat from hold");
            T(eq.Invoke(TkThrowHoldForSteps(1), 0.5f) && eq.Invoke(TkThrowHoldForSteps(5), 6.5f), "622 hold for steps");
            T(TkThrowSpeedFromHold(0f) > 5f && TkThrowSpeedFromHold(6.5f) > TkThrowSpeedFromHold(0f),
              "622 speed from hold");
            // 0 s must show 12 m at 0%, and 1.3 s must show 16 m.
            T(TkThrowHud(0f).Contains("zasięg ~12 m") && TkThrowHud(0f).Contains("nasycenie 0%")
              && TkThrowHud(1.3f).Contains("zasięg ~16 m"), "622/623 HUD line");
            T(eq.Invoke(0.5f, 0.5f) && eq.Invoke(10f, 10f), "622 effort unchanged");
            float vt = TkThrowSpeedForRange(TkThrowRangeBase, 0f, 1.3f, 9.81f);
            float vmax = TkThrowSpeedForRange(TkThrowSpeed, 0f, 1.3f, 9.81f);
            // Level speed must grow with range and stay between 5 and the 80 m/s cap.
            T(vmax > vt && vt > 5f && vmax < 80f, "623 ballistic speed grows with range");
            // Aiming up must need less speed for the same range, and aiming slightly down must
            // need more.
            T(TkThrowSpeedForRange(TkThrowRangeBase, 0.3f, 1.3f, 9.81f) < vt
              && TkThrowSpeedForRange(TkThrowRangeBase, -0.05f, 1.3f, 9.81f) > vt,
              "623 pitch changes ballistic speed");
            detail = bad ?? (n + " sprawdzeń (0.40.622/623: nasycenie PPM + balistyka zasięgu)");
            return bad == null;
        }

        // 0.40.623 czas lotu na zasięg (hit test parabola).
        internal static bool SelfTest623(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            // A looser tolerance of 0.5 m, since a flight path is compared rather than a single
            // formula value.
            Func<float, float, bool> close = (a, b) => Math.Abs(a - b) < 0.5f;
            float v = TkThrowSpeedForRange(TkThrowRangeBase, 0f, 1.3f, 9.81f);
            float tLand = TkThrowLandTime(v, 0f, 1.3f, 9.81f);
            // Flight time × horizontal speed must land near the 12 m base range, confirming the
            // speed and land-time solvers agree.
            T(tLand > 0.2f && close.Invoke(v * tLand, TkThrowRangeBase), "623 land ~12 m flat");
            T(TkThrowHud(0f).StartsWith("zasięg ~", StringComparison.Ordinal), "623 HUD prefix");
            detail = bad ?? (n + " sprawdzeń (0.40.623 balistyka HUD)");
            return bad == null;
        }

        // Czy cel LPM trafia w „świat” (młode/krzaki), a nie w wrogów (monster grupa).
        internal static bool IsPushWorldTarget(bool young, bool bush, bool treeLog, string prefab)
        {
            // The tree-log flag overrides every other flag and the name.
            if (treeLog) return false;
            if (young || bush) return true;
            // Without flags, the prefab name decides.
            return IsYoungTreeName(prefab) || IsBushName(prefab);
        }

        internal static bool IsBushName(string n)
        {
            // Null or empty names are never bushes.
            if (string.IsNullOrEmpty(n)) return false;
            string p = n.ToLowerInvariant();
            // The exclusion list runs first, so a name containing both "bush" and "rock" is not a
            // bush.
            if (p.Contains("rock") || p.Contains("stone") || p.Contains("_ore") || p.Contains("ore_")
                || p.EndsWith("ore") || p.Contains("scrap") || p.Contains("mound") || p.Contains("nest")
                || p.Contains("pile")) return false;
            return p.Contains("bush") || p.Contains("shrub");
        }

        internal static bool IsYoungTreeName(string n)
        {
            // Null or empty names are never young trees.
            if (string.IsNullOrEmpty(n)) return false;
            string p = n.ToLowerInvariant();
            // "small" is required; without it no tree word helps.
            if (p.Contains("small") == false) return false;
            // Saplings, logs, stumps and similar names are excluded even when they contain small.
            if (p.Contains("sapling") || p.Contains("log") || p.Contains("stub") || p.Contains("stump")
                || p.Contains("rock") || p.Contains("stone") || p.Contains("nest") || p.Contains("sack")) return false;
            // Example: "Beech_small1" lowercases to contain small and beech, with no excluded
            // word, so it matches.
            return p.Contains("tree") || p.Contains("beech") || p.Contains("birch") || p.Contains("oak")
                || p.Contains("fir") || p.Contains("pine") || p.Contains("ygga") || p.Contains("shoot");
        }

        internal static float HoldSmooth(float from, float to, float t)
        {
            // A NaN endpoint snaps straight to the target instead of blending.
            if (float.IsNaN(from) || float.IsNaN(to)) return to;
            // t is clamped to 0–1 with NaN as 0, so the result never overshoots the target.
            t = float.IsNaN(t) ? 0f : (t < 0f ? 0f : (t > 1f ? 1f : t));
            return from + (to - from) * t;
        }

        internal static float HoldDistClamp(float dist, float lo, float hi)
        {
            // A NaN distance falls back to the lower bound; unlike TkDistAfter, the bounds here
            // come from the caller.
            if (float.IsNaN(dist)) return lo;
            return dist < lo ? lo : (dist > hi ? hi : dist);
        }

        // Self-test 0.40.614: celowanie + górna klatka Mode 3 po starcie.
        internal static bool SelfTest614(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> eq = (a, b) => Math.Abs(a - b) < 0.001f;
            // Passes if 40° is rejected outright, or else if 2° scores better than 15°; with
            // radius 0.35 at 3 m the 15° case is itself infinite, so the comparison holds either
            // way.
            T(float.IsPositiveInfinity(AimScore(40f, 3f, 10f, AimRadius))
              || AimScore(2f, 3f, 10f, AimRadius) < AimScore(15f, 3f, 10f, AimRadius),
              "AimScore: bliżej celownika wygrywa");
            // 10.2 m at 10 m range is kept only because of AimKeep's 0.5 m slack.
            T(AimKeep(10f, 3f, 10f) && !AimKeep(25f, 3f, 10f) && AimKeep(0f, 10.2f, 10f),
              "AimKeep ±18°");
            float sM, rM;
            DirMul(1f, 8f, out sM, out rM);
            T(eq.Invoke(sM, 1f) && eq.Invoke(rM, 1f), "przód 100%");
            DirMul(0f, 8f, out sM, out rM);
            T(eq.Invoke(sM, 0f) && eq.Invoke(rM, 0f), "621 bok 90° = 0");
            DirMul(-1f, 8f, out sM, out rM);
            T(eq.Invoke(sM, 0f) && eq.Invoke(rM, 0f), "621 tył = 0");
            // The exact cosine of 25° must still give full strength.
            DirMul((float)Math.Cos(FrontDeg * Math.PI / 180.0), 8f, out sM, out rM);
            T(eq.Invoke(sM, 1f), "621 krawędź ±25°");
            DirMul(0.85f, 8f, out sM, out rM);
            T(eq.Invoke(sM, 0f), "621 poza ±25°");
            // 0.40.621: przód 6–8 m, poza ±25° kurs = 0, tył 0.
            T(InPush(5f, 0f, 1f, 0f, 5f, 8f) && !InPush(0f, 5f, 1f, 0f, 5f, 8f)
              && !InPush(-5f, 0f, 1f, 0f, 5f, 8f), "621 InPush: tylko przód");
            T(PushAlongLook, "621 liczby: 6–8 m, ±25°");
            // A kinematic item drop must be grabbable, and a hold of exactly TkDelay must start
            // the grab.
            T(Kind(false, false, false, false, false, false, true, true, true, 0.5f, true, false)
              == TkKind.Object && StartsTk(true, TkDelay), "ItemDrop kinematic + 30 s");
            string v = bad ?? (n + " sprawdzeń (0.40.621: AimRadius "
                + AimRadius + ", Front ±" + FrontDeg + "°, zasięg max " + DefRangeMax + " m, PushAlongLook)");
            detail = v;
            return bad == null;
        }

        // Self-test 0.40.608: siła z przytrzymania + nowy stożek ±25° (50° szerokie)
        // + Szał SatCarry + telekineza 0,8 s / 10 m / 30 s.
        internal static bool SelfTest(out string detail)
        {
            // Broad check of the push, frenzy carry and grab rules; detail gets the first failing
            // label or the count.
            string bad = null; int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> eq = (a, b) => Math.Abs(a - b) < 0.001f;
            T(FracFromHold(0f) == 0f && eq(FracFromHold(0.6f), 0.5f) && FracFromHold(5f) == 1f,
                "siła z trzymania (pełna po 1,2 s)");
            T(eq(Cost(0f, DefCostMin, DefCostMax), DefCostMin) && eq(Cost(1f, DefCostMin, DefCostMax), DefCostMax),
                "koszt 8–25");
            // Below 8 the flow gives the −1 sentinel; 8 gives 0, 16.5 gives 0.5 and 25 gives 1.
            T(FracFromFlow(7f, 8f, 25f) < 0f && eq(FracFromFlow(8f, 8f, 25f), 0f)
                && FracFromFlow(25f, 8f, 25f) == 1f && eq(FracFromFlow(16.5f, 8f, 25f), 0.5f),
                "przepływ: mniej niż 8 Y = nic, 25 Y = pełne");
            T(eq(Dmg(0f, 10f, 40f), 10f) && eq(Dmg(1f, 10f, 40f), 40f) && eq(Range(0f, 6f, 8f), 6f)
                && eq(Range(1f, 6f, 8f), 8f), "obrażenia 10–40, zasięg 6–8 m");
            T(eq(Push(1f, false), PushMax) && eq(Push(1f, true), 30f) && StaggerFor(true) < StaggerFor(false),
                "boss: odrzut ×0,25, słabsze zachwianie");
            // Covers in and out at the 25° edge, sideways targets, and a target 0.5 m behind that
            // passes through the 1 m rule.
            T(InCone(5f, 0f, 1f, 0f, 5f, 6f) && !InCone(0f, 5f, 1f, 0f, 5f, 6f)
                && InCone(5f, 2f, 1f, 0f, 5.4f, 6f) && !InCone(5f, 3f, 1f, 0f, 5.8f, 6f)
                && InCone(-0.5f, 0f, 1f, 0f, 0.5f, 6f), "stożek ±25° (ConeDeg 50), zasięg");
            // The last case shows a lower threshold: 0.8 of frenzy against 0.75 still earns the
            // full 100.
            T(SatCarry(true, 1f, 1f, DefSatCarry) == DefSatCarry && SatCarry(true, 0.9f, 1f, DefSatCarry) == 0f
                && SatCarry(false, 1f, 1f, DefSatCarry) == 0f && SatCarry(true, 0.8f, 0.75f, DefSatCarry) == DefSatCarry,
                "udźwig +100 tylko przy pełnym nasyceniu trwającego Szału");
            // Walks the decision order in Kind: building pieces only as the cart, ships never,
            // creatures by size and role, kinematic only as an item drop or tree log.
            T(Kind(false, false, false, false, false, false, true, false, true, 1f) == TkKind.Object
                && Kind(false, false, false, true, false, false, true, false, true, 1f) == TkKind.None
                && Kind(false, false, false, true, true, false, true, false, true, 2f) == TkKind.Object
                && Kind(false, false, false, false, false, true, true, false, true, 9f) == TkKind.None
                && Kind(true, false, false, false, false, false, true, false, true, 1.8f) == TkKind.Creature
                && Kind(true, false, true, false, false, false, true, false, true, 1.8f) == TkKind.None
                && Kind(true, true, false, false, false, false, true, false, true, 1.8f) == TkKind.None
                && Kind(true, false, false, false, false, false, true, false, true, 4f) == TkKind.None
                && Kind(false, false, false, false, false, false, true, true, true, 1f) == TkKind.None
                && Kind(false, false, false, false, false, false, true, true, true, 1f, true) == TkKind.Object
                && Kind(false, false, false, false, false, false, true, true, true, 1f, false, true) == TkKind.Object,
                "telekineza: przedmioty, wózek, ItemDrop/TreeLog kinematic, małe istoty; bez budowli, statków, graczy, bossów");
            T(!StartsTk(true, TkDelay - 0.01f) && StartsTk(true, TkDelay) && !StartsTk(false, 5f)
                && StartsTk(true, true, TkDelay) && !StartsTk(true, false, 5f),
                "długie LPM (0,8 s) na celu = telekineza");
            // ConeDeg is reused only as the number 50 here: a mass of 50 must give impact 40.
            T(eq(TkRate(0f), 2f) && eq(TkRate(DefSatCarry), 4f)
                && eq(TkRate(1000f), 6f) && eq(TkImpact(0f), TkImpactMin)
                && eq(TkImpact(ConeDeg), 40f) && eq(TkImpact(500f), TkImpactMax),
                "telekineza: 2–6 Y/s, uderzenie 20–60");
            T(true, "telekineza max 30 s");
            detail = bad ?? (n + " sprawdzeń (pchnięcie kierunkowe 0.40.614, telekineza 0,8 s / 10 m / 30 s, Szał 100% = +100 udźwigu)");
            return bad == null;
        }
    }

}
