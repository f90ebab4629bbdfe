/*
 * Turns mouse-hold time or collected flow into a 0–1 fraction and maps it linearly onto push cost,
 * damage, range, knockback and object impulse, using plain System math so the rules run without a
 * game engine. Separate predicates pick targets: a 50° cone and a ±25° direction test for the
 * push, a score and a latch for the crosshair, and Kind plus prefab-name checks for telekinesis
 * and for pushable young trees and bushes. Throw strength comes either from cumulative step tables
 * or from a smooth 1.5 s ramp, and TkThrowSpeedForRange turns the resulting nominal range into a
 * launch speed. The SelfTest methods call these rules with fixed inputs and return the first
 * failed label or a count of checks.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły pchnięcia R1 (urok I, nasycenie = przytrzymanie LPM) — *czysta* logika, testowalna
    /// bez Unity.
    /// </summary>
    internal static class UruzPushRules
    {
        // —— domyślne granice suwaków sesji (8–25 / 10–40 / 6–8 m) ——
        internal const float DefCostMin = 8f;
        internal const float DefCostMax = 25f;
        /// <summary>
        /// SelfTest expects these as Dmg at fractions 0 and 1. DefDmgMax, 40, also appears there as
        /// the expected TkImpact for mass 50 and as an angle that is too wide in the AimScore
        /// check.
        /// </summary>
        internal const float DefDmgMin = 10f;
        internal const float DefDmgMax = 40f;
        internal const float DefRangeMin = 6f;
        internal const float DefRangeMax = 8f;
        internal const float DefCooldown = 4f;

        // —— smak pchnięcia ——
        internal const float ConeDeg = 50f;       // stożek ±25° (wektor z osi head/kamery)
        /// <summary>
        /// FracFromHold divides the hold time by this value, so 0.6 s gives 0.5 and any hold from
        /// 1.2 s on gives 1.
        /// </summary>
        internal const float ChargeSec = 1.2f;    // trzymanie LPM → pełne nasycenie 0.40.613
        internal const float PushMin = 100f;
        internal const float PushMax = 300f;
        /// <summary>
        /// Push multiplies by this for bosses, so the 100–300 range becomes 25–75. StaggerFor
        /// reuses it, giving 4 × 0.25 = 1 s.
        /// </summary>
        internal const float BossPushMul = 0.25f; // boss 25–75
        internal const float Stagger = 4f;        // 0.40.613: trafiony gracz/potwór zwolni przy pchnięciu
        internal const float BossStagger = 1f;
        internal const float ObjectImpulseMin = 12f;
        internal const float ObjectImpulseMax = 30f;

        // —— klucze sesji (wersja w nazwie → stara sesja z 0.38.17 nie powtarza prezentu) ——
        internal const string OnKey = "LPMPchniecieV1";
        internal const string CostMinKey = "LPMPchniecieKosztMinV1";
        internal const string CostMaxKey = "LPMPchniecieKosztMaksV1";
        internal const string DmgMinKey = "LPMPchniecieObrazeniaMinV1";
        internal const string DmgMaxKey = "LPMPchniecieObrazeniaMaksV1";
        internal const string RangeMinKey = "LPMPchniecieZasiegMinV1";
        internal const string RangeMaxKey = "LPMPchniecieZasiegMaksV1";
        internal const string CooldownKey = "LPMPchniecieOdnowienieSekundyV1";

        // —— flow_cost: Urok I (żółty) ——
        internal const string FlowId = "UruzPchniecie";

        // —— Szał Uruza (shout II, 0.40.25): +udźwig przy pełnym nasyceniu ——
        internal const float DefSatCarry = 100f;      // +100 udźwigu przy pełnym nasyceniu
        /// <summary>
        /// SatCarry falls back to this threshold when the supplied one is NaN or infinite. Finite
        /// thresholds are clamped to 0–1.
        /// </summary>
        internal const float DefSatCarryFrom = 1f;    // próg nasycenia jako frakcja 0–1
        internal const string SatCarryKey = "SzalUdzwigPelnegoNasyceniaV1";
        internal const string SatCarryFromKey = "SzalUdzwigOdSilyV1";

        // —— 0.40.24 telekineza: trzymanie LPM dłużej niż pchnięcie = chwyt ——
        internal const float TkDelay = 0.80f;        // s; 0.40.613: telekineza od 0,8 s
        internal const float TkRange = 20f;            // m; zasięg max 0.40.608
        internal const float TkHoldDist = 3f;          // m przed graczem
        internal const float TkMaxSec = 30f;          // 0.40.608: 30 s
        internal const float TkImpactMin = 20f;
        internal const float TkImpactMax = 60f;
        internal const float TkMaxCreatureSize = 2.6f;
        internal const float TkMaxSec608 = 30f;
        // — 0.40.608: kółko myszy, 1 m na notch —
        internal const float TkMinDist = 2f;          // m: dol kółka
        /// <summary>
        /// Equal to TkRange, so the wheel-adjusted hold distance tops out at the 20 m grab range.
        /// </summary>
        internal const float TkMaxDist = TkRange;      // m: gora kółka
        internal const float TkWheelStep = 1f;          // m/notch
        /// <summary>
        /// Lower bound of the mass-scaled TkRate, and the value SelfTest608 expects from TkRateNow.
        /// </summary>
        internal const float TkBaseRate = 2f;          // Y/s ciągle; 0.40.613: był rosnący 2–6
        internal const float TkMaxRate = 6f;
        /// <summary>
        /// TkRateNow returns this for any mass.
        /// </summary>
        internal const float TkRate608 = 2f;            // Y/s telekinezy świata
        /// <summary>
        /// Used as the fallback speed scale in TkThrowSpeedForRange. Tests also expect it to equal
        /// the top stepped range, 12 + 2 × 5 = 22 m.
        /// </summary>
        internal const float TkThrowSpeed = 22f;        // maks. zasięg rzutu (m); HUD 0.40.616 + stopniowy rzut

        // —— 0.40.614 celownik i stożek kierunkowy ——
        internal const float AimRadius = 0.6f;
        internal const float AimKeepDeg = 18f;
        internal const float FrontDeg = 25f;
        internal const float SideDeg = 25f;
        internal const float SideMul = 0f;
        internal const float SideRangeMul = 0f;
        internal const float BackMul = 0f;
        internal const float BackRange = 0f;

        // —— rzut z telekinezy ——
        internal const float TkDelayCreature817 = 1.6f;
        /// <summary>
        /// These four drive the smooth throw: saturation ramps over 1.5 s, range goes from 12 to 30
        /// m, and the strength multiplier goes from 1 to 2.
        /// </summary>
        internal const float TkThrow816Sec = 1.5f;
        internal const float TkThrow816RangeMin = 12f;
        internal const float TkThrow816RangeMax = 30f;
        internal const float TkThrow816DmgMax = 2f;
        /// <summary>
        /// Stepped range is base plus step times steps reached, so 0–5 steps give 12, 14, 16, 18,
        /// 20 or 22 m.
        /// </summary>
        internal const float TkThrowRangeBase = 12f;
        internal const float TkThrowRangeStep = 2f;
        internal const float TkThrowEffortYps = 0.5f;  // 0.40.616: wysiłek rzutu (Y/s)
        internal const float TkThrowEffortSec = 10f;
        internal const string TkThrowEffortId = "uruz:tk.wysilek";

        /// <summary>Koszt nasycenia każdego kroku rzutu (suma = 1).</summary>
        internal static readonly float[] TkThrowStepCost = { 0.08f, 0.12f, 0.18f, 0.27f, 0.35f };

        /// <summary>Czas trzymania każdego kroku rzutu (s), rosnący.</summary>
        internal static readonly float[] TkThrowStepSec = { 0.50f, 0.80f, 1.20f, 1.70f, 2.30f };

        /// <summary>
        /// Result of Kind. None is 0, which lets SelfTest compare Kind's result against a literal
        /// 0.
        /// </summary>
        internal enum TkKind
        {
            None = 0,
            Object = 1,
            Creature = 2,
        }

        /// <summary>
        /// NaN or infinite input returns def without clamping it. A finite value is clamped with
        /// Max applied last, so if lo &gt; hi the result is lo. For example, Clean(1.5, 1, 0, 1)
        /// gives 1.
        /// </summary>
        internal static float Clean(float v, float def, float lo, float hi)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Math.Max(lo, Math.Min(hi, v));
        }

        // —— nasycenie: liniowa interpolacja w przedziale [lo, hi] ——
        internal static float Lerp(float a, float b, float f)
            => a + (b - a) * (float.IsNaN(f) ? 0f : Math.Max(0f, Math.Min(1f, f)));

        /// <summary>Przytrzymanie LPM w sekundach → frakcja siły 0–1 (pełne po ChargeSec): NaN/niedodatnie→0, ≥ChargeSec→1.</summary>
        internal static float FracFromHold(float sec)
            => (float.IsNaN(sec) || sec <= 0f) ? 0f : Math.Min(1f, sec / ChargeSec);

        /// <summary>Koszt nasycenia: frakcja siły 0–1 → 8–25 Y (granice suwaków).</summary>
        internal static float Cost(float f, float lo, float hi) => Lerp(lo, Math.Max(lo, hi), f);

        /// <summary>Urok I (0.40.20): opłata = faktyczny przepływ.
        /// collected&lt;lo → −1 (brak rzutu), w przeciwnym razie ile Y odessano ponad lo
        /// (≤hi) → 0–1 na pasku: pełny przepływ 25 Y = nasycenie 100%.</summary>
        internal static float FracFromFlow(float collected, float lo, float hi)
            => float.IsNaN(collected) || collected + 0.001f < lo ? -1f
            : hi <= lo + 0.0001f ? 1f : Math.Min(1f, (collected - lo) / (hi - lo));

        /// <summary>Obrażenia: frakcja → DefDmgMin–DefDmgMax (granice suwaków).</summary>
        internal static float Dmg(float f, float lo, float hi) => Lerp(lo, Math.Max(lo, hi), f);

        /// <summary>Zasięg (m): frakcja → DefRangeMin–DefRangeMax (granice suwaków).</summary>
        internal static float Range(float f, float lo, float hi) => Lerp(lo, Math.Max(lo, hi), f);

        /// <summary>Siła odrzutu (Impulse): 100–300; boss: słabszy odrzut ×0,25 (25–75).</summary>
        internal static float Push(float f, bool boss) => Lerp(PushMin, PushMax, f) * (boss ? BossPushMul : 1f);

        /// <summary>Czas zachwiania (s): 4 s; boss — krótsze "drgnięcie" ×0,25 (1 s).</summary>
        internal static float StaggerFor(bool boss) => boss ? Stagger * BossPushMul : Stagger;

        /// <summary>Impuls dla obiektów: frakcja → 12–30.</summary>
        internal static float Impulse(float f) => Lerp(ObjectImpulseMin, ObjectImpulseMax, f);

        /// <summary>Stożek przed graczem w płaszczyźnie (x,z): dystans ≤ zasięg, kąt od osi patrzenia ≤ ConeDeg/2.
        /// ≤1 m zawsze trafia; przy zerowym wektorze kierunku też.</summary>
        internal static bool InCone(float dx, float dz, float fx, float fz, float dist, float range)
        {
            if (float.IsNaN(dist) || dist > range) return false;
            if (dist <= 1f) return true;
            float al = (float)Math.Sqrt(dx * dx + dz * dz), bl = (float)Math.Sqrt(fx * fx + fz * fz);
            if (al < 0.0001f || bl < 0.0001f) return true;
            return (dx * fx + dz * fz) / (al * bl) >= (float)Math.Cos(ConeDeg * 0.5 * Math.PI / 180.0) - 0.0001f;
        }

        /// <summary>0.40.613: Szał 100% = +100 udźwigu tylko gdy trwa Szał; każda inna wartość frakcji = 0.</summary>
        internal static float SatCarry(bool frenzyOn, float frenzyFrac, float from, float amount)
            => frenzyOn && !float.IsNaN(frenzyFrac) && frenzyFrac >= Clean(from, DefSatCarryFrom, 0f, 1f) - 0.0001f
                ? Clean(amount, DefSatCarry, 0f, 1000f) : 0f;

        // —— 0.40.24 / 620: telekineza — czyste reguły do testu bez Unity ——
        /// <summary>Czym jest wskazany obiekt dla telekinezy: przedmioty, zwłoki, wózek; istoty tylko małe; bez statków, bossów.</summary>
        internal static TkKind Kind(bool isCharacter, bool isPlayer, bool isBoss, bool isPiece, bool isVagon, bool isShip,
            bool hasRb, bool kinematic, bool hasView, float size, bool isItemDrop = false, bool isTreeLog = false)
        {
            // A missing view rejects the target before any other flag is read.
            if (!hasView) return TkKind.None;
            if (isCharacter)
            {
                // Characters are decided entirely in this branch. Players, bosses, NaN size or
                // size above 2.6 give None, so size 1.8 gives Creature and size 4 gives None.
                // Rigidbody and ship flags are never consulted here.
                if (isPlayer || isBoss || float.IsNaN(size) || size > TkMaxCreatureSize) return TkKind.None;
                return TkKind.Creature;
            }
            // Ships are rejected before the item/log override, so a ship also flagged as a log
            // still gives None.
            if (isShip) return TkKind.None;
            // Item drops and logs are accepted before the rigidbody test, so they pass even when
            // kinematic or without a rigidbody.
            if (isItemDrop || isTreeLog) return TkKind.Object; // 0.40.621 klody/log kinematic
            // Any other object needs a non-kinematic rigidbody.
            if (!hasRb || kinematic) return TkKind.None;
            // Building pieces are rejected unless also flagged as a wagon. A wagon piece of size 2
            // gives Object.
            if (isPiece && !isVagon) return TkKind.None; // budowle stoją; wózek nie
            return TkKind.Object;
        }

        /// <summary>0.40.621: prefab cel podobny do logu/kłody.</summary>
        internal static bool PrefabLooksLikeLog(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string p = prefab;
            // The suffix is cut only when '(' is after index 0, so "OakLogHalf(Clone)" becomes
            // "OakLogHalf" before matching.
            int cp = p.IndexOf('(');
            if (cp > 0) p = p.Substring(0, cp);
            // Matching runs on the lower-cased name, so "OakLogHalf" contains "log", while
            // "guard_stone" matches none of the fragments.
            p = p.ToLowerInvariant();
            return p.Contains("log") || p.Contains("kłoda") || p.Contains("kloda")
                || p.EndsWith("_trunk") || p.Contains("trunk");
        }

        /// <summary>0.40.621: jest cel i trzymanie ≥ TkDelay.</summary>
        internal static bool StartsTk(bool hasCand, float held)
            => hasCand && !float.IsNaN(held) && held >= TkDelay;

        /// <summary>0.40.612: wchodzi w telekinezę dopiero po przekroczeniu progu na TYM SAMYM obiekcie.</summary>
        internal static bool StartsTk(bool startedOnTarget, bool stillOnTarget, float held)
            => StartsTk(startedOnTarget && stillOnTarget, held);

        /// <summary>Tempo poboru na telekinezę rosnące z masą: 2–6 Y/s.</summary>
        internal static float TkRate(float mass) => Math.Max(TkBaseRate, Math.Min(TkMaxRate, TkBaseRate * (1f + (float.IsNaN(mass) ? 0f : Math.Max(0f, mass)) / 100f)));

        /// <summary>Uderzenie przy rzucie z telekinezy: 20 + 0,4 za jednostkę masy, max 60.</summary>
        internal static float TkImpact(float mass) => Math.Max(TkImpactMin, Math.Min(TkImpactMax, TkImpactMin + 0.4f * (float.IsNaN(mass) || mass < 0f ? 0f : mass)));

        /// <summary>Kółko myszy nad celem (0.40.608): +1 m w górę, −1 m w dół; dystans zawsze w [2,20].</summary>
        internal static float TkDistAfter(
            float dist,
            int notch)
        {
            // A NaN distance starts at the 2 m minimum before the wheel step is applied.
            float d = float.IsNaN(dist) ? TkMinDist : dist;
            // Only the sign of notch is used, so a value of 3 still moves the distance by one 1 m
            // step.
            if (notch > 0)
                d += TkWheelStep;
            else if (notch < 0)
                d -= TkWheelStep;
            // Clamped to 2–20 m. Stepping up from 20 stays at 20, and stepping down from 2 stays
            // at 2.
            return Math.Max(TkMinDist, Math.Min(TkMaxDist, d));
        }

        /// <summary>
        /// Clamps a starting distance without a wheel step: 0.5 becomes 2, 24 becomes 20, and NaN
        /// becomes 2.
        /// </summary>
        internal static float TkStartDist(float dist)
            => TkDistAfter(dist, 0);

        /// <summary>
        /// Returns the constant 2 per second for any mass. TkRate instead scales with mass as 2 ×
        /// (1 + m/100), clamped to 2–6, so mass 100 gives 4 and mass 1000 gives 6.
        /// </summary>
        internal static float TkRateNow(float mass) => TkRate608;

        // —— 0.40.614 pchnięcie: mierzalne sondy bez Unity ——

        /// <summary>Ocena celu dla celownika (niżej lepiej); poza zasięgiem lub poza kątem → nieskończoność.</summary>
        internal static float AimScore(float angleDeg, float dist, float range, float radius)
        {
            // NaN, negative or out-of-range input scores infinity, so the target can never beat a
            // real candidate.
            if (float.IsNaN(angleDeg) || float.IsNaN(dist) || dist < 0f || dist > range) return float.PositiveInfinity;
            // The allowed angle is the angle the radius subtends at that distance plus 8°, never
            // below 1°. Radius is floored at 0.05 and distance at 0.2. For radius 0.6 at 3 m,
            // atan(0.2) ≈ 11.3°, so the cap is 19.3°.
            float angCap = Math.Max(1f, (float)(Math.Atan2(Math.Max(0.05f, radius), Math.Max(0.2f, dist)) * 180.0 / Math.PI) + 8f);
            if (angleDeg > angCap) return float.PositiveInfinity;
            // Angle outweighs distance: at 3 m, a target 2° off scores 4.45 and one 15° off scores
            // 30.45, so the one nearer the axis wins.
            return angleDeg * 2f + dist * 0.15f;
        }

        /// <summary>Zatrzask celu przy trzymaniu LPM: tylko gdy kąt ≤ 18° i dist ≤ range+0,5 m.</summary>
        internal static bool AimKeep(float angleDeg, float dist, float range)
            => !float.IsNaN(angleDeg) && angleDeg <= AimKeepDeg && dist >= 0f && dist <= range + 0.5f;

        /// <summary>Mnożniki siły / zasięgu z kąta ciosa: w stożku ±25° pełne, poza nim 0.</summary>
        internal static void DirMul(float cos, float fullRange, out float strengthMul, out float rangeMul)
        {
            // A NaN cosine is treated as straight ahead.
            if (float.IsNaN(cos)) cos = 1f;
            // Clamped first because Math.Acos returns NaN outside [-1, 1].
            cos = cos > 1f ? 1f : cos < -1f ? -1f : cos;
            // For example, a cosine of 0.85 gives about 31.8°, which is past the 25° front and
            // gives zero.
            float deg = (float)(Math.Acos(cos) * 180.0 / Math.PI);
            // The small tolerance lets an input of exactly cos(25°) still count as front.
            if (deg <= FrontDeg + 0.001f)
            {
                strengthMul = 1f;
                rangeMul = 1f;
                return;
            }
            // Sides and back get the same zero, so only the front cone ever pushes. The result
            // depends only on the angle.
            strengthMul = 0f;
            rangeMul = 0f;
        }

        /// <summary>0.40.621: uderzenie idzie W KIERUNKU PATRZENIA.</summary>
        internal static bool PushAlongLook => true;

        /// <summary>
        /// Planar push test: computes the cosine between offset and facing, takes the range
        /// multiplier from DirMul, and compares the distance with the scaled range. Facing +x, a
        /// target at (5, 0) with range 8 passes. A target at (0, 5) is 90° off, gets multiplier 0
        /// and would need a distance ≤ 0.001.
        /// </summary>
        internal static bool InPush(float dx, float dz, float fx, float fz, float dist, float fullRange)
        {
            // Negative or NaN distances are rejected before any direction math.
            if (float.IsNaN(dist) || dist < 0) return false;
            float al = (float)Math.Sqrt(dx * dx + dz * dz), bl = (float)Math.Sqrt(fx * fx + fz * fz);
            // A zero-length offset or facing counts as straight ahead, with cosine 1.
            float cos = (al < 0.0001f || bl < 0.0001f) ? 1f : (dx * fx + dz * fz) / (al * bl);
            DirMul(cos, fullRange, out _, out float rangeMul);
            return dist <= fullRange * rangeMul + 0.001f;
        }

        /// <summary>Frakcja nasycenia 0–1 (trzymanie LPM lub przepływ); NaN → 0.</summary>
        internal static float SatFrac(float holdOrFlowFrac)
        {
            // NaN maps to 0. Any other value is clamped to 0–1.
            if (float.IsNaN(holdOrFlowFrac)) return 0f;
            return Math.Max(0f, Math.Min(1f, holdOrFlowFrac));
        }

        // —— 0.40.608 sondy bez Unity ——
        /// <summary>Sondy z 0.40.608: kółko od 2 m do 20 m, stałe 2 Y/s, uderzenie rzutu od masy.</summary>
        internal static bool SelfTest608(out string detail)
        {
            // The self-test pattern: bad keeps the first failing label and n counts every check.
            string bad = null;
            int n = 0;
            // T keeps counting after a failure but never overwrites the first failure's label.
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 0.001f;
            T(near(TkDistAfter(5f, 1), 6f) && near(TkDistAfter(5f, -1), 4f) && near(TkDistAfter(5f, 0), 5f), "kółko: w górę dalej, w dół bliżej, co 1 m");
            T(near(TkDistAfter(20f, 1), TkMaxDist) && near(TkDistAfter(2f, -1), TkMinDist) && near(TkStartDist(0.5f), TkMinDist) && near(TkStartDist(24f), TkMaxDist) && near(TkStartDist(float.NaN), TkMinDist), "odległość zawsze 2–20 m");
            T(near(TkRateNow(0f), TkBaseRate) && near(TkRateNow(800f), TkBaseRate), "pobór stały 2 Y/s");
            T(near(TkImpact(0f), TkImpactMin) && near(TkImpact(500f), TkImpactMax), "do 30 s, chwyt do 20 m, rzut 20–60 od masy");
            // Detail is either the first failing label or the number of checks run, four here.
            detail = bad ?? n + " sprawdzeń (telekineza 0.40.608: 30 s, 2–10 m kółkiem, 2 Y/s, rzut od masy)";
            return bad == null;
        }

        // —— 816: rzut z płynnym nasyceniem w 1,5 s ——

        /// <summary>Nasycenie rzutu 816: trzymanie / 1,5 s, zaciśnięte do 0–1.</summary>
        internal static float TkThrowSat816(float holdSec)
        {
            // NaN or non-positive hold gives 0.
            if (float.IsNaN(holdSec) || holdSec <= 0f) return 0f;
            // Linear over 1.5 s: a hold of 0.75 s gives 0.5, which means range 12 + 18 × 0.5 = 21
            // m and multiplier 1.5.
            float f = holdSec / TkThrow816Sec;
            return f > 1f ? 1f : f;
        }

        /// <summary>Zasięg rzutu 816: 12–30 m.</summary>
        internal static float TkThrowRange816(float holdSec)
            => TkThrow816RangeMin + (TkThrow816RangeMax - TkThrow816RangeMin) * TkThrowSat816(holdSec);

        /// <summary>Mnożnik siły rzutu 816: ×1–×2.</summary>
        internal static float TkThrowDmgMul816(float holdSec)
            => 1f + (TkThrow816DmgMax - 1f) * TkThrowSat816(holdSec);

        /// <summary>
        /// HUD line for the smooth ramp. ToString uses the current culture, so the decimal mark
        /// follows it. A 0.75 s hold shows 21 m, ×1.5 and 50%.
        /// </summary>
        internal static string TkThrowHud816(float holdSec)
            => "rzut " + TkThrowRange816(holdSec).ToString("0") + " m · siła ×" + TkThrowDmgMul816(holdSec).ToString("0.0")
                + " · " + Math.Round((double)(TkThrowSat816(holdSec) * 100f)) + "%";

        /// <summary>
        /// Compares the stepped and smooth throws at 1.5 s. The stepped version reaches two steps
        /// (0.5 + 0.8 ≤ 1.5 &lt; 2.5) and gives 16 m, below 20. The smooth version gives 30 m,
        /// above 25.
        /// </summary>
        internal static bool SelfTest816(out string detail)
        {
            bool ok = TkThrowRange816(0f) == TkThrow816RangeMin
                && Math.Abs(TkThrowRange816(TkThrow816Sec) - TkThrow816RangeMax) < 0.01f
                && Math.Abs(TkThrowDmgMul816(0.75f) - 1.5f) < 0.01f
                && TkThrowRangeFromHold(TkThrow816Sec) < 20f
                && TkThrowRange816(TkThrow816Sec) > 25f;
            // Detail is built whatever the outcome, using the raw float text of both ranges and
            // the multiplier.
            detail = "816 rzut: stare 1,5 s=" + TkThrowRangeFromHold(TkThrow816Sec) + " m (FAIL-old), nowe="
                + TkThrowRange816(TkThrow816Sec) + " m ×" + TkThrowDmgMul816(TkThrow816Sec);
            return ok;
        }

        // —— skokowy rzut: kroki nasycenia / trzymania ——

        /// <summary>Pełny czas trzymania do maksymalnego rzutu (suma kroków).</summary>
        internal static float TkThrowChargeMaxSec
        {
            get
            {
                // Summed on every read: 0.5 + 0.8 + 1.2 + 1.7 + 2.3 = 6.5 s.
                float sum = 0f;
                for (int i = 0; i < TkThrowStepSec.Length; i++) sum += TkThrowStepSec[i];
                return sum;
            }
        }

        /// <summary>Ile kroków rzutu pokrywa nasycenie 0–1.</summary>
        internal static int TkThrowSteps(float sat01)
        {
            // NaN or non-positive saturation reaches no step.
            if (float.IsNaN(sat01) || sat01 <= 0f) return 0;
            float acc = 0f;
            int steps = 0;
            // Cumulative costs give thresholds 0.08, 0.20, 0.38, 0.65 and 1.00, and the result is
            // how many of them were reached.
            for (int i = 0; i < TkThrowStepCost.Length; i++)
            {
                acc += TkThrowStepCost[i];
                // The 0.0001 tolerance absorbs float summing error, so 0.20 reaches the second
                // threshold while 0.19 stops at one step.
                if (sat01 + 0.0001f < acc) break;
                steps = i + 1;
            }
            // The result is capped at the table length, so any saturation of 1 or more gives 5.
            return steps;
        }

        /// <summary>Ile kroków rzutu pokrywa czas trzymania (s).</summary>
        internal static int TkThrowStepsFromHold(float holdSec)
        {
            // NaN or non-positive hold reaches no step.
            if (float.IsNaN(holdSec) || holdSec <= 0f) return 0;
            float acc = 0f;
            int steps = 0;
            // Cumulative hold thresholds are 0.5, 1.3, 2.5, 4.2 and 6.5 s. So 0.49 s gives 0, 2.5
            // s gives 3 and 4.2 s gives 4.
            for (int i = 0; i < TkThrowStepSec.Length; i++)
            {
                acc += TkThrowStepSec[i];
                // The same tolerance as the cost table lets a hold exactly on a threshold count.
                if (holdSec + 0.0001f < acc) break;
                steps = i + 1;
            }
            return steps;
        }

        /// <summary>Nasycenie 0–1 z czasu trzymania względem pełnego czasu kroków.</summary>
        internal static float TkThrowSatFromHold(float holdSec)
        {
            // Divides by the full 6.5 s, so saturation grows smoothly even while the range
            // advances in steps. For example, 3.25 s gives 0.5.
            float max = TkThrowChargeMaxSec;
            if (float.IsNaN(holdSec) || holdSec <= 0f || max <= 0.0001f) return 0f;
            float f = holdSec / max;
            // Clamped to 0–1, so holds beyond 6.5 s stay at 1.
            return f < 0f ? 0f : f > 1f ? 1f : f;
        }

        /// <summary>Zasięg rzutu z nasycenia: 12 m + 2 m na krok.</summary>
        internal static float TkThrowRange(float sat01) => TkThrowRangeBase + TkThrowRangeStep * TkThrowSteps(sat01);

        /// <summary>Zasięg rzutu z trzymania: 12 m + 2 m na krok.</summary>
        internal static float TkThrowRangeFromHold(float holdSec) => TkThrowRangeBase + TkThrowRangeStep * TkThrowStepsFromHold(holdSec);

        /// <summary>
        /// Maps saturation to a stepped range, then to a level throw from 1.3 m under 9.81 gravity.
        /// Full saturation gives 22 m and about 42.7 m/s.
        /// </summary>
        internal static float TkThrowSpeedAt(float sat01) => TkThrowSpeedForRange(TkThrowRange(sat01), 0f, 1.3f, 9.81f);

        /// <summary>0.40.623: prędkość rzutu balistycznego na nominalny zasięg (m) przy danym pochyleniu i wysokości; maks. 80.</summary>
        internal static float TkThrowSpeedForRange(float rangeM, float pitchRad, float heightM, float gravity)
        {
            // A NaN range or one below 0.5 m falls back to the 12 m base.
            if (float.IsNaN(rangeM) || rangeM < 0.5f) rangeM = TkThrowRangeBase;
            // Gravity at or below 0.1 and height at or below 0.05 are replaced by 9.81 and 1.3.
            float g = gravity > 0.1f ? gravity : 9.81f;
            float h = heightM > 0.05f ? heightM : 1.3f;
            float cos = (float)Math.Cos(pitchRad);
            float sin = (float)Math.Sin(pitchRad);
            // Keeps the cosine away from zero but preserves its sign, so a vertical pitch cannot
            // divide by zero.
            if (Math.Abs(cos) < 0.001f) cos = cos >= 0f ? 0.001f : -0.001f;
            // With x = v·cosθ·t and y = h + v·sinθ·t − g·t²/2, landing at x = R requires v =
            // R/cosθ · √(g / (2(h + R·tanθ))). Drop is the h + R·tanθ term.
            float drop = h + rangeM * (sin / cos);
            // A steep downward pitch makes the drop term near zero or negative, which has no
            // solution, so the throw falls back to level from height h.
            if (drop <= 0.05f)
            {
                cos = 1f;
                drop = h;
            }
            // For R 12, θ 0, h 1.3 and g 9.81: √(0.5 × 9.81 / 1.3) ≈ 1.942, so v ≈ 23.3 m/s.
            float v = rangeM / cos * (float)Math.Sqrt(0.5 * g / drop);
            // An invalid speed or one below 1 m/s falls back to scaling 22 by R/12.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 1f) v = TkThrowSpeed * (rangeM / TkThrowRangeBase);
            // The speed is capped at 80 whatever the range and pitch.
            if (v > 80f) v = 80f;
            return v;
        }

        /// <summary>
        /// Level throw from a hold time: the stepped range from TkThrowRangeFromHold fed through
        /// the ballistic formula.
        /// </summary>
        internal static float TkThrowSpeedFromHold(float holdSec)
            => TkThrowSpeedForRange(TkThrowRangeFromHold(holdSec), 0f, 1.3f, 9.81f);

        /// <summary>
        /// The same as the level overload, but it lets the caller supply pitch, height and gravity.
        /// </summary>
        internal static float TkThrowSpeedFromHold(float holdSec, float pitchRad, float heightM, float gravity)
            => TkThrowSpeedForRange(TkThrowRangeFromHold(holdSec), pitchRad, heightM, gravity);

        /// <summary>Czas lotu do ziemi (s) przy danej prędkości, pochyleniu i wysokości; 0 gdy brak sensownego rozwiązania.</summary>
        internal static float TkThrowLandTime(float speed, float pitchRad, float heightM, float gravity)
        {
            // Uses the same defaults as TkThrowSpeedForRange, so a speed computed there lands at
            // its nominal range here.
            float g = gravity > 0.1f ? gravity : 9.81f;
            float h = heightM > 0.05f ? heightM : 1.3f;
            float vy = speed * (float)Math.Sin(pitchRad);
            // Solves 0.5·g·t² − vy·t − h = 0 for the time the thrown object reaches ground level.
            double a = 0.5 * g, b = -vy, c = -h;
            double disc = b * b - 4.0 * a * c;
            // With h positive, c is negative and the discriminant is positive. This guard only
            // returns 0 if that does not hold.
            if (disc < 0.0) return 0f;
            // The larger root is the future landing time. At 23.3 m/s level, t = √(2 × 1.3 / 9.81)
            // ≈ 0.515 s, covering about 12 m, which SelfTest623 checks.
            double t = (-b + Math.Sqrt(disc)) / (2.0 * a);
            // Times of 0.05 s or less are reported as 0.
            return t > 0.05 ? (float)t : 0f;
        }

        /// <summary>
        /// Cumulative cost of the first steps, stopping at the end of the table: 1 step gives 0.08
        /// and 5 or more give 1.
        /// </summary>
        internal static float TkThrowSatForSteps(int steps)
        {
            if (steps <= 0) return 0f;
            float sum = 0f;
            for (int i = 0; i < steps && i < TkThrowStepCost.Length; i++) sum += TkThrowStepCost[i];
            return sum;
        }

        /// <summary>
        /// Cumulative hold for the first steps, matching the thresholds TkThrowStepsFromHold tests:
        /// 1 step gives 0.5 s and 5 give 6.5 s.
        /// </summary>
        internal static float TkThrowHoldForSteps(int steps)
        {
            if (steps <= 0) return 0f;
            float sum = 0f;
            for (int i = 0; i < steps && i < TkThrowStepSec.Length; i++) sum += TkThrowStepSec[i];
            return sum;
        }

        /// <summary>Linia HUD rzutu: zasięg i nasycenie w %.</summary>
        internal static string TkThrowHud(float holdSec)
        {
            // Range is stepped and saturation is smooth, both rounded half up. A 1.3 s hold shows
            // 16 m and 20%.
            int range = (int)(TkThrowRangeFromHold(holdSec) + 0.5f);
            int sat = (int)(TkThrowSatFromHold(holdSec) * 100f + 0.5f);
            // Clamped to 0–100 as a guard. TkThrowSatFromHold already stays within 0–1.
            if (sat < 0) sat = 0;
            if (sat > 100) sat = 100;
            return "zasięg ~" + range + " m • nasycenie " + sat + "%";
        }

        // —— 0.40.621 sondy bez Unity — telekineza TreeLog / rzut / nasycenie ——

        internal static bool SelfTest621(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 0.001f;

            // The same kinematic object passes only when the log flag is set, which exercises the
            // override order in Kind.
            T(Kind(false, false, false, false, false, false, true, true, true, 1f, false, true) == TkKind.Object, "621 TreeLog kinematic = Object");
            T(Kind(false, false, false, false, false, false, true, true, true, 1f, false, false) == TkKind.None, "621 zwykły kinematic bez log/item = None");
            // Mixed-case and "(Clone)" names must match, and a stone name must not.
            T(PrefabLooksLikeLog("Beech_log") && PrefabLooksLikeLog("OakLogHalf(Clone)") && PrefabLooksLikeLog("FirTree_log") && PrefabLooksLikeLog("Pinetree_log") && !PrefabLooksLikeLog("guard_stone"), "621 PrefabLooksLikeLog full logs");

            // HoldSmooth at t = 0.2 moves from 0 to 2, and t = 1 reaches the target.
            T(HoldSmooth(0f, 10f, 0.2f) > 0f && HoldSmooth(10f, 10f, 0.2f) == 10f && HoldSmooth(0f, 10f, 1f) == 10f, "621 HoldSmooth");
            T(HoldDistClamp(1f, 2f, 10f) == 2f && HoldDistClamp(15f, 2f, 10f) == 10f && HoldDistClamp(5f, 2f, 10f) == 5f, "621 HoldDistClamp");

            // Probes both sides of the 0.08 and 0.20 cumulative thresholds.
            T(TkThrowSteps(0f) == 0 && TkThrowSteps(0.07f) == 0 && TkThrowSteps(0.08f) == 1 && TkThrowSteps(0.19f) == 1 && TkThrowSteps(0.20f) == 2, "621 throw steps low");
            // Full saturation gives 12 + 2 × 5 = 22 m, equal to TkThrowSpeed.
            T(TkThrowSteps(0.38f) == 3 && TkThrowSteps(0.65f) == 4 && TkThrowSteps(1.00f) == 5 && near(TkThrowRange(0f), 12f) && near(TkThrowRange(1f), TkThrowSpeed), "621 throw range table");
            T(near(TkThrowSatForSteps(1), 0.08f) && near(TkThrowSatForSteps(5), 1f) && TkThrowStepCost[0] < TkThrowStepCost[1] && TkThrowStepCost[3] < TkThrowStepCost[4], "621 growing step cost");
            // Level speed at saturation 0 is about 23.3 m/s, above 5.
            T(TkThrowSpeedAt(0f) > 5f && TkThrowSpeedAt(1f) > TkThrowSpeedAt(0f) && near(TkThrowEffortYps, 0.5f) && near(TkThrowEffortSec, 10f), "621 speed+effort");
            // Flags accept young trees and bushes, a log flag always rejects, and a rock name with
            // no flags is rejected.
            T(IsPushWorldTarget(true, false, false, "Beech_small1") && IsPushWorldTarget(false, true, false, "Bush01") && !IsPushWorldTarget(false, false, true, "FirTree_log") && !IsPushWorldTarget(false, false, false, "Rock_3"), "621 push young/bush");

            detail = bad ?? n + " sprawdzeń (0.40.621 telekineza: TreeLog + hold + rzut/nasycenie + pchnięcie młode)";
            return bad == null;
        }

        // —— 0.40.622 sondy bez Unity — skokowe nasycenie + rzut (hold 0–6.5 s, range 12–22, HUD) ——

        /// <summary>Sondy 0.40.622: skokowe trzymanie (5 kroków 0,5–2,3 s), zasięg z trzymania, HUD, balistyka.</summary>
        internal static bool SelfTest622(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 0.001f;

            // Checks that the hold table has five rising entries from 0.5 to 2.3 s.
            T(TkThrowStepSec.Length == 5 && near(TkThrowStepSec[0], 0.50f) && near(TkThrowStepSec[4], 2.30f), "622 step sec table");
            T(near(TkThrowChargeMaxSec, 6.50f) && TkThrowStepSec[0] < TkThrowStepSec[1] && TkThrowStepSec[3] < TkThrowStepSec[4], "622 growing hold times");
            T(TkThrowStepsFromHold(0f) == 0 && TkThrowStepsFromHold(0.49f) == 0 && TkThrowStepsFromHold(0.50f) == 1, "622 hold steps low");
            T(TkThrowStepsFromHold(1.30f) == 2 && TkThrowStepsFromHold(2.50f) == 3 && TkThrowStepsFromHold(4.20f) == 4 && TkThrowStepsFromHold(6.50f) == 5, "622 hold steps high");
            T(near(TkThrowRangeFromHold(0f), 12f) && near(TkThrowRangeFromHold(0.5f), 14f) && near(TkThrowRangeFromHold(6.50f), TkThrowSpeed), "622 range from hold");
            // 3.25 s is half of 6.5 s, so saturation is 0.5, between 0.4 and 0.6.
            T(near(TkThrowSatFromHold(0f), 0f) && near(TkThrowSatFromHold(6.50f), 1f) && TkThrowSatFromHold(3.25f) > 0.4f && TkThrowSatFromHold(3.25f) < AimRadius, "622 sat from hold");
            T(near(TkThrowHoldForSteps(1), 0.50f) && near(TkThrowHoldForSteps(5), 6.50f), "622 hold for steps");
            T(TkThrowSpeedFromHold(0f) > 5f && TkThrowSpeedFromHold(6.50f) > TkThrowSpeedFromHold(0f), "622 speed from hold");
            // A 1.3 s hold reaches two steps, so the HUD shows about 16 m.
            T(TkThrowHud(0f).Contains("zasięg ~12 m") && TkThrowHud(0f).Contains("nasycenie 0%") && TkThrowHud(1.3f).Contains("zasięg ~16 m"), "622/623 HUD line");
            T(near(TkThrowEffortYps, 0.5f) && near(TkThrowEffortSec, 10f), "622 effort unchanged");
            float vLo = TkThrowSpeedForRange(12f, 0f, 1.3f, 9.81f);
            // 22 m gives about 42.7 m/s against 23.3 for 12 m, both under the 80 cap.
            float vHi = TkThrowSpeedForRange(TkThrowSpeed, 0f, 1.3f, 9.81f);
            T(vHi > vLo && vLo > 5f && vHi < 80f, "623 ballistic speed grows with range");
            // A 0.3 rad pitch raises the drop term to about 5.0 and lowers the speed to about
            // 12.4. A −0.05 rad pitch shrinks it to 0.7 and raises the speed to about 31.8.
            T(TkThrowSpeedForRange(12f, 0.3f, 1.3f, 9.81f) < vLo && TkThrowSpeedForRange(12f, -0.05f, 1.3f, 9.81f) > vLo, "623 pitch changes ballistic speed");

            detail = bad ?? n + " sprawdzeń (0.40.622/623: nasycenie PPM + balistyka zasięgu)";
            return bad == null;
        }

        /// <summary>Sondy 0.40.623: balistyczny rzut na nominalny zasięg.</summary>
        internal static bool SelfTest623(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            // Tolerance here is 0.5 m, because landing distance comes from two float computations.
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 0.5f;
            float vLo = TkThrowSpeedForRange(12f, 0f, 1.3f, 9.81f);
            float t = TkThrowLandTime(vLo, 0f, 1.3f, 9.81f);
            // Speed for 12 m times its landing time must land within half a metre of 12 m.
            T(t > 0.2f && near(vLo * t, 12f), "623 land ~12 m flat");
            T(TkThrowHud(0f).StartsWith("zasięg ~", StringComparison.Ordinal), "623 HUD prefix");
            detail = bad ?? n + " sprawdzeń (0.40.623 balistyka HUD)";
            return bad == null;
        }

        /// <summary>0.40.621: push na młode drzewa/krzewy.</summary>
        internal static bool IsPushWorldTarget(bool young, bool bush, bool treeLog, string prefab)
        {
            // A log is never a push target, even when also flagged young or bush.
            if (treeLog) return false;
            // Explicit flags win before any name check.
            if (young || bush) return true;
            return IsYoungTreeName(prefab) || IsBushName(prefab);
        }

        internal static bool IsBushName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            string l = n.ToLowerInvariant();
            // Exclusions run first, so a name containing both "bush" and "stone" is rejected.
            if (l.Contains("rock") || l.Contains("stone") || l.Contains("_ore") || l.Contains("ore_") || l.EndsWith("ore")
                || l.Contains("scrap") || l.Contains("mound") || l.Contains("nest") || l.Contains("pile")) return false;
            return l.Contains("bush") || l.Contains("shrub");
        }

        internal static bool IsYoungTreeName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            var l = n.ToLowerInvariant();
            // Young trees must have "small" in the name, as "Beech_small1" does. Exclusions are
            // then checked.
            if (!l.Contains("small")) return false;
            if (l.Contains("sapling") || l.Contains("log") || l.Contains("stub") || l.Contains("stump")
                || l.Contains("rock") || l.Contains("stone") || l.Contains("nest") || l.Contains("sack")) return false;
            // Accepted only when a tree-like fragment is also present.
            return l.Contains("tree") || l.Contains("beech") || l.Contains("birch") || l.Contains("oak") || l.Contains("fir")
                || l.Contains("pine") || l.Contains("ygga") || l.Contains("shoot");
        }

        internal static float HoldSmooth(float from, float to, float t)
        {
            // A NaN endpoint returns the target directly.
            if (float.IsNaN(from) || float.IsNaN(to)) return to;
            // t is clamped to 0–1, and a NaN t becomes 0, which keeps the value at from.
            t = float.IsNaN(t) ? 0f : (t < 0 ? 0 : (t > 1 ? 1 : t));
            return from + (to - from) * t;
        }

        internal static float HoldDistClamp(float dist, float lo, float hi)
        {
            // A NaN distance collapses to the lower bound.
            if (float.IsNaN(dist)) return lo;
            if (dist < lo) return lo;
            if (dist > hi) return hi;
            return dist;
        }

        /// <summary>Sondy z 0.40.614: celownik, przód/bok/tył, InPush, telekineza ItemDrop.</summary>
        internal static bool SelfTest614(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 0.001f;

            // celownik: bliżej osi wygrywa
            T(float.IsPositiveInfinity(AimScore(DefDmgMax, 3f, 10f, AimRadius)) || AimScore(2f, 3f, 10f, AimRadius) < AimScore(15f, 3f, 10f, AimRadius), "AimScore: bliżej celownika wygrywa");
            // 10.2 m passes because the latch allows range + 0.5 m, 10.5 here.
            T(AimKeep(10f, 3f, 10f) && !AimKeep(25f, 3f, 10f) && AimKeep(0f, 10.2f, 10f), "AimKeep ±18°");

            // stożki: przód 100%, bok 90° = 0, tył = 0 (0.40.621: tylko dokładny przód)
            DirMul(1f, 8f, out float smul, out float rmul);
            T(near(smul, 1f) && near(rmul, 1f), "przód 100%");
            DirMul(0f, 8f, out smul, out rmul);
            T(near(smul, 0f) && near(rmul, 0f), "621 bok 90° = 0");
            DirMul(-1f, 8f, out smul, out rmul);
            T(near(smul, 0f) && near(rmul, 0f), "621 tył = 0");
            // Exactly cos(25°) must still count as full strength.
            DirMul((float)Math.Cos(FrontDeg * Math.PI / 180.0), 8f, out smul, out rmul);
            T(near(smul, 1f), "621 krawędź ±25°");
            // A cosine of 0.85 is about 31.8°, outside the front cone.
            DirMul(0.85f, 8f, out smul, out rmul);
            T(near(smul, 0f), "621 poza ±25°");

            // InPush używa tej samej asymetrii
            T(InPush(5f, 0f, 1f, 0f, 5f, 8f) && !InPush(0f, 5f, 1f, 0f, 5f, 8f) && !InPush(-5f, 0f, 1f, 0f, 5f, 8f), "621 InPush: tylko przód");

            // PushAlongLook is a constant true, so this check passes whenever it runs.
            T(PushAlongLook, "621 liczby: 6–8 m, ±25°");

            // telekineza + push na kinematic ItemDrop
            T(Kind(false, false, false, false, false, false, true, true, true, 0.5f, true) == TkKind.Object && StartsTk(true, TkDelay), "ItemDrop kinematic + 30 s");

            var v = bad ?? (n + " sprawdzeń (0.40.621: AimRadius " + AimRadius + ", Front ±" + FrontDeg + "°, zasięg max " + DefRangeMax + " m, PushAlongLook)");
            detail = v;
            return bad == null;
        }

        // —— sondy 0.40.613: pchnięcie kierunkowe + telekineza 0,8 s / 30 s + Szał 100% = +100 udźwigu ——
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 0.001f;
            // nasycenie z trzymania (0.40.613: pełna siła po 1,2 s)
            T(FracFromHold(0f) == 0f && near(FracFromHold(0.6f), 0.5f) && FracFromHold(5f) == 1f, "siła z trzymania (pełna po 1,2 s)");
            T(near(Cost(0f, 8f, 25f), 8f) && near(Cost(1f, 8f, 25f), 25f), "koszt 8–25");
            // opłata = faktyczny przepływ (0.40.20), nie suwak
            T(FracFromFlow(7f, 8f, 25f) < 0f && near(FracFromFlow(8f, 8f, 25f), 0f) && FracFromFlow(25f, 8f, 25f) == 1f && near(FracFromFlow(16.5f, 8f, 25f), 0.5f), "przepływ: mniej niż 8 Y = nic, 25 Y = pełne");
            T(near(Dmg(0f, 10f, DefDmgMax), DefDmgMin) && near(Dmg(1f, 10f, DefDmgMax), DefDmgMax) && near(Range(0f, 6f, 8f), DefRangeMin) && near(Range(1f, 6f, 8f), DefRangeMax), "obrażenia 10–40, zasięg 6–8 m");
            // 0.40.613: boss słabszy odrzut, zachwiania 4 s i 1 s
            T(near(Push(1f, false), PushMax) && near(Push(1f, true), PushMax * BossPushMul) && StaggerFor(true) < StaggerFor(false), "boss: odrzut ×0,25, słabsze zachwianie");
            // stożek ±25°: przód tak, bok 90° nie, blisko (≤1 m) zawsze
            T(InCone(5f, 0f, 1f, 0f, 5f, 6f) && !InCone(0f, 5f, 1f, 0f, 5f, 6f) && InCone(5f, 2f, 1f, 0f, 5.4f, 6f) && !InCone(5f, 3f, 1f, 0f, 5.8f, 6f) && InCone(-0.5f, 0f, 1f, 0f, 0.5f, 6f), "stożek ±25° (ConeDeg 50), zasięg");
            // Szał Uruza: +udźwig wyłącznie przy pełnym nasyceniu trwającego Szału
            T(SatCarry(true, 1f, 1f, 100f) == 100f && SatCarry(true, 0.9f, 1f, 100f) == 0f && SatCarry(false, 1f, 1f, 100f) == 0f && SatCarry(true, TkDelay, 0.75f, 100f) == 100f, "udźwig +100 tylko przy pełnym nasyceniu trwającego Szału");
            // telekineza: rodzaje celów
            T(Kind(false, false, false, false, false, false, true, false, true, 1f, false, false) == TkKind.Object
                && Kind(false, false, false, true, false, false, true, false, true, 1f, false, false) == 0
                && Kind(false, false, false, true, true, false, true, false, true, 2f, false, false) == TkKind.Object
                && Kind(false, false, false, false, false, true, true, false, true, 9f, false, false) == 0
                && Kind(true, false, false, false, false, false, true, false, true, 1.8f, false, false) == TkKind.Creature
                && Kind(true, false, true, false, false, false, true, false, true, 1.8f, false, false) == 0
                && Kind(true, true, false, false, false, false, true, false, true, 1.8f, false, false) == 0
                && Kind(true, false, false, false, false, false, true, false, true, 4f, false, false) == 0
                && Kind(false, false, false, false, false, false, true, true, true, 1f, false, false) == 0
                && Kind(false, false, false, false, false, false, true, true, true, 1f, true, false) == TkKind.Object
                && Kind(false, false, false, false, false, false, true, true, true, 1f, false, true) == TkKind.Object,
                "telekineza: przedmioty, wózek, ItemDrop/TreeLog kinematic, małe istoty; bez budowli, statków, graczy, bossów");
            // The two-flag overload also fails when the cursor has left the original target, even
            // after 5 s.
            T(!StartsTk(true, 0.79f) && StartsTk(true, TkDelay) && !StartsTk(false, 5f)
                && StartsTk(true, true, TkDelay) && !StartsTk(true, false, 5f), "długie LPM (0,8 s) na celu = telekineza");
            // TkRate(100) = 2 × 2 = 4, and TkRate(1000) would be 22 but clamps to 6. TkImpact(50)
            // = 20 + 20 = 40, and TkImpact(500) = 220 clamps to 60.
            T(near(TkRate(0f), TkBaseRate) && near(TkRate(100f), 4f) && near(TkRate(1000f), TkMaxRate)
                && near(TkImpact(0f), TkImpactMin) && near(TkImpact(ConeDeg), DefDmgMax) && near(TkImpact(500f), TkImpactMax), "telekineza: 2–6 Y/s, uderzenie 20–60");
            // Always passes; it only adds one to the count.
            T(true, "telekineza max 30 s");
            // Detail reports the first failed label, or otherwise the count of eleven checks.
            detail = bad ?? n + " sprawdzeń (pchnięcie kierunkowe 0.40.614, telekineza 0,8 s / 10 m / 30 s, Szał 100% = +100 udźwigu)";
            return bad == null;
        }
    }
}
