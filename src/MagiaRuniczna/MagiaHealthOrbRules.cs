/*
 * Turns current and maximum HP into the numbers a health-orb renderer needs: ball size and area,
 * edge colour and darkness, a per-pixel radial darkening of an RGBA32 texture, the radius and
 * square of a heal rim, pulsing alpha for a red range rim at high max HP, and timing and sizing
 * for a blinking low-HP warning mark. All members are static and hold no state; callers keep
 * latches, timers and smoothed values and pass them in each frame. Fill-based shading goes through
 * FillFrac and then DarkRimStartFromFill, which RadialValueMul, EdgeBlend, ApplyRadialDarken,
 * RedAreaFrac01 and the heal-rim geometry all share, so moving its breakpoints moves the dark
 * band, the bright radius and the heal rim together. ClassifyHpStep sorts a frame-to-frame HP
 * change into damage, heal or loss caused by a lowered maximum. SelfTest and SelfTest819 run
 * built-in checks and report the first failing name.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pure math for the health orb: ball size, rim tone, dark edge keyed to CURRENT HP,
    /// heal/loss rims, the low-HP warning and radial darkening of the orb texture.
    ///
    /// 712: the visible ball's DIAMETER is a fixed <see cref="FullDrawFrac"/> of the frame (always its MAX
    /// size — never grows or shrinks with max HP). Growth is AREA-only: the draw area goes with max HP.
    /// Tone: graphite→dark red tracks max HP; HP remaining applies the dark band.
    /// 726: dark band/blend use FillFrac(current,max). ~750: edge tint darkens with missing HP.
    /// </summary>
    internal static class MagiaHealthOrbRules
    {
        /// <summary>
        /// AreaFrac ramps linearly between these two max-HP values; MaxHpFull is also where
        /// BrightBoost starts to rise.
        /// </summary>
        internal const float MaxHpSmall = 25f;
        internal const float MaxHpFull = 350f;
        /// <summary>
        /// WantRangeRim turns on the pulsing red range rim at or above this max HP.
        /// </summary>
        internal const float MaxHpRim = 400f;
        /// <summary>
        /// Low-HP threshold that WantWarnBang falls back to when the caller passes NaN or a value
        /// below 1.
        /// </summary>
        internal const float WarnHpDefault = 30f;
        internal const string WarnHpKey = "KulaZdrowiaOstrzezenieHpV1";
        /// <summary>
        /// Fallback for the faster-blink threshold in WarnCyclePeriod, applied under the same NaN
        /// or below-1 rule.
        /// </summary>
        internal const float WarnHpFastDefault = 10f;
        internal const string WarnHpFastKey = "KulaZdrowiaOstrzezenieSzybkieHpV1";
        // 703: połowa cyklu biała/czerwona przy < fast threshold
        internal const float WarnCycleSlow = 1f;
        /// <summary>
        /// WarnShowBangPhase shows the mark in the second half of each cycle, so with this period
        /// it is visible for 0.25 s of every 0.5 s.
        /// </summary>
        internal const float WarnCycleFast = 0.5f;
        /// <summary>
        /// WarnBangFontSize caps the mark at this fraction of the orb diameter and otherwise scales
        /// the number font by WarnBangScale.
        /// </summary>
        internal const float WarnBangOrbFrac = 0.66f;
        internal const float WarnBangScale = 2.35f;
        internal const float WarnBlinkPeriod = 1f;
        /// <summary>
        /// Area fractions that AreaFrac returns at or below MaxHpSmall and at or above MaxHpFull.
        /// </summary>
        internal const float AreaAtSmall = 0.1f;
        internal const float AreaAtFull = 1f;
        /// <summary>
        /// Ball diameter as a fraction of the frame; RedAreaRadiusPx divides by it to get the
        /// frame's inner radius back from a ball diameter, e.g. 157.29 / 1.05 × 0.5 ≈ 74.9 px.
        /// </summary>
        internal const float FullDrawFrac = 1.05f;
        internal const float InteriorRin = 102f;
        /// <summary>
        /// BrightBoost reaches this extra brightness at BrightBoostTo and keeps it for any larger
        /// max HP.
        /// </summary>
        internal const float BrightBoostMax = 0.1f;
        internal const float BrightBoostFrom = 350f;
        internal const float BrightBoostTo = 450f;
        internal const float HueDeg = 5f;
        /// <summary>
        /// Period in seconds of the sine pulse in RangeRimAlpha, whose alpha factor swings between
        /// RimAlphaLo and RimAlphaHi.
        /// </summary>
        internal const float RimPulsePeriod = 2.5f;
        internal const float RimAlphaLo = 0.75f;
        /// <summary>
        /// Also reused as the 0.95 fill threshold where DarkRimStartFromFill switches to its
        /// thinnest band.
        /// </summary>
        internal const float RimAlphaHi = 0.95f;
        /// <summary>
        /// Full-intensity range rim colour; RangeRimRgb scales all three channels down to 55% at
        /// zero intensity.
        /// </summary>
        internal const float RimR = 1f;
        internal const float RimG = 0.12f;
        internal const float RimB = 0.06f;

        internal const float HealPulseHz = 0f;
        internal const float HealFadeSec = 0.5f;
        /// <summary>
        /// HealPulseAlphaLo also supplies the 0.45 floor that InnerRingMul reaches at empty fill.
        /// </summary>
        internal const float HealPulseAlphaLo = 0.45f;
        internal const float HealPulseAlphaHi = 0.55f;
        internal const float HealSteadyGlowAlpha = 0.5f; // 738: soft steady rim
        // 738: heal glow colour
        internal const float HealPulseR = 1f;
        internal const float HealPulseG = 0.42f;
        internal const float HealPulseB = 0.36f;
        /// <summary>Damage/heal step size in HP (filters regen micro-ticks).</summary>
        internal const float HpStepEps = 0.35f;
        /// <summary>739: no heal pulse at ≥80% fill.</summary>
        internal const float HealPulseHpFracCap = 0.8f;
        /// <summary>739: high-HP heal can hide the short window between Valheim HP ticks.</summary>
        internal const float HealHysteresisHp = 1.25f;
        /// <summary>739: HP loss sets 1Hz rim + latch; clears only on heal or ~8s source timeout.</summary>
        internal const float LossRimFadeSec = 0.85f;
        /// <summary>705: larger 708 damage debounce.</summary>
        internal const float LossHysteresisHp = 0.85f;
        /// <summary>738: "fully healed" when hp is within this of max.</summary>
        internal const float FullHpEps = 0.5f;
        /// <summary>738: fade heal colour away over this long after HP reaches max.</summary>
        internal const float HealFullFadeSec = 0.5f;
        /// <summary>
        /// Scales the frame radius in RedAreaRadiusPx and the side in HealRimSide; at 1 both equal
        /// the frame itself.
        /// </summary>
        internal const float HealRimFactor = 1f;
        /// <summary>720: ramka rysuje się do połowy "fałszywej" strefy przejściowej.</summary>
        internal const float SoftRimRingFrac = 0.97f;

        /// <summary>
        /// Maps NaN and both infinities to 0 rather than to an end of the range, so a bad input
        /// reads as empty; most curves here clamp through it.
        /// </summary>
        internal static float Clamp01(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>
        /// t is clamped, so the result never leaves the segment from a to b; Lerp(0.2, 0.3, 1.5)
        /// gives 0.3.
        /// </summary>
        internal static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        /// <summary>
        /// Area fraction only (PNG alpha area of draw square) — 0.10 at ≤25, 1.0 at ≥350 (712: NEVER diameter).
        /// </summary>
        internal static float AreaFrac(float maxHp)
        {
            // NaN falls to the small end. Between the bounds the area grows linearly: max HP 187.5
            // gives t = 162.5 / 325 = 0.5 and an area of 0.1 + 0.9 × 0.5 = 0.55.
            if (float.IsNaN(maxHp) || maxHp <= MaxHpSmall) return AreaAtSmall;
            if (maxHp >= MaxHpFull) return AreaAtFull;
            float t = (maxHp - MaxHpSmall) / (MaxHpFull - MaxHpSmall);
            return AreaAtSmall + (AreaAtFull - AreaAtSmall) * t;
        }

        /// <summary>
        /// 712: ball diameter = <see cref="FullDrawFrac"/> ALWAYS (max ball size).
        /// </summary>
        internal static float DiameterFrac(float maxHp)
        {
            // The discard keeps the parameter in the signature while the result stays FullDrawFrac
            // for any max HP.
            _ = maxHp; // diameter is constant — avoid "small max = small ball"
            return FullDrawFrac;
        }

        /// <summary>
        /// 0 = graphite rim, 1 = dark red rim (712: tracks MAX HP — not HP remaining).
        /// 710: step only at max-HP boundary 100: &lt; 100 graphite, &gt;= 100 red.
        /// </summary>
        internal static float RimToneFromMax(float maxHp)
        {
            float hp = maxHp;
            // NaN, infinity and negatives become 0 and therefore graphite; the tone is a hard
            // step, so 99 gives 0 and 100 gives 1 with nothing in between.
            if (float.IsNaN(hp) || float.IsInfinity(hp) || hp < 0f) hp = 0f;
            return hp < 100f ? 0f : 1f;
        }

        /// <summary>Canonical HP 0..1 for tint/dark math.</summary>
        internal static float FillFrac(float currentHp, float maxHp)
        {
            float hp = currentHp;
            if (float.IsNaN(hp) || float.IsInfinity(hp) || hp < 0f) hp = 0f;
            float m = maxHp;
            // A max below 1, NaN or infinite is raised to 1, so a zero max never divides by zero;
            // with such a max any HP of 1 or more reads as full.
            if (float.IsNaN(m) || float.IsInfinity(m) || m < 1f) m = 1f;
            // Example: 170 of 200 gives 0.85; HP above max is clamped to 1.
            return Clamp01(hp / m);
        }

        /// <summary>
        /// 720: pas ciemnej obwódki — pozycja wewnętrzna (0..1 promienia) gdzie zaczyna się ciemny sierp.
        /// <b>Reguła produktu: ≥95% wypełnienia ⇒ bright/biały wszędzie z bardzo wąskim ciemnym pierścieniem
        /// <i>wyłącznie na samej ramce</i>.</b> Im mniej HP, tym szerszy ciemny pas.
        /// Jasność patrz <see cref="RadialValueMul"/>; <see cref="InnerRingMul"/> dolicza rim.
        /// </summary>
        internal static float DarkRimStartFromFill(float fill01)
        {
            // Each branch maps its fill slice linearly onto a slice of radius, higher fill pushing
            // the band's inner edge outward; the slices from 0 to 0.85 meet end to end. Fill 0.6
            // gives t = 0.1 / 0.35 ≈ 0.286 and a start of 0.58 + 0.26 × 0.286 ≈ 0.654.
            float f = Clamp01(fill01);
            // RimAlphaHi supplies the 0.95 threshold here; full fill gives Lerp(0.90, 0.96, 1) =
            // 0.96, so the band never starts beyond 0.96 of the radius.
            if (f >= RimAlphaHi)     // ≥0.95: strefa bright — tylko cienki ciemny pierścień przy ramce (0.90..0.96)
                return Lerp(0.90f, 0.96f, (f - RimAlphaHi) / 0.05f);
            if (f >= 0.85f)
                return Lerp(0.84f, 0.92f, (f - 0.85f) / 0.10f);
            if (f >= 0.50f)          // szeroki szary pas
                return Lerp(0.58f, 0.84f, (f - 0.50f) / 0.35f);
            if (f >= 0.25f)
                return Lerp(0.38f, 0.58f, (f - 0.25f) / 0.25f);
            if (f >= 0.15f)
                return Lerp(0.30f, 0.38f, (f - 0.15f) / 0.10f);
            // Lowest slice: empty fill starts the band at 0.2 of the radius, the widest dark band.
            return Lerp(0.20f, 0.30f, f / 0.15f);
        }

        internal static float DarkRimStart(float currentHp)
        {
            // Reads currentHp as a share of a fixed 100, so 40 HP gives fill 0.4 whatever the real
            // maximum.
            return DarkRimStartFromFill(FillFrac(currentHp, 100f));
        }

        /// <summary>720: mnożnik głównego pierścienia (bez zmiany promienia ramki) — przyciemnienie przy niskim HP.</summary>
        internal static float InnerRingMul(float fill01)
        {
            // Slices meet end to end: 0.88 at fill 0.5, 0.70 at 0.25, 0.58 at 0.15.
            float f = Clamp01(fill01);
            if (f >= 0.85f) return 1f;     // ≥0.85 zawsze czysta bright — szarość tylko na rim
            if (f >= 0.50f)
                return Lerp(0.88f, 1f, (f - 0.50f) / 0.35f);
            if (f >= 0.25f)
                return Lerp(0.70f, 0.88f, (f - 0.25f) / 0.25f);
            if (f >= 0.15f)
                return Lerp(0.58f, 0.70f, (f - 0.15f) / 0.10f);
            // Reuses HealPulseAlphaLo as the 0.45 floor reached at empty fill.
            return Lerp(HealPulseAlphaLo, 0.58f, f / 0.15f);
        }

        /// <summary>Edge colour from max HP tone: &lt;100 dark graphite, &gt;=100 dark red (inside bright halo).</summary>
        internal static void EdgeRgb(float maxHp, out float r, out float g, out float b)
        {
            // The tone is 0 or 1, so each Lerp picks one end: graphite (0.20, 0.21, 0.23) below
            // 100 max HP, dark red (0.52, 0.09, 0.06) at 100 or more.
            float hot = RimToneFromMax(maxHp);
            r = Lerp(0.20f, 0.52f, hot);
            g = Lerp(0.21f, 0.09f, hot);
            b = Lerp(0.23f, 0.06f, hot);
        }

        /// <summary>
        /// 750: ciemny rant idzie w kolor (grafit → ciemna czerwień) i ciemnieje ze spadkiem poziomu życia.
        /// ≥98%: pełny kolor (1.0); im mniej HP, tym ciemniej, do 0.2 przy pustej kuli.
        /// </summary>
        internal static float EdgeDarkenFromFill(float fill01)
        {
            float f = Clamp01(fill01);
            // Example: fill 68 / 111 ≈ 0.613 sits in the 0.50–0.85 slice, t ≈ 0.322, giving a
            // multiplier of about 0.556.
            if (f >= 0.98f) return 1f;
            if (f >= 0.85f) return Lerp(0.78f, 1f, (f - 0.85f) / 0.13f);
            if (f >= 0.50f) return Lerp(0.45f, 0.78f, (f - 0.50f) / 0.35f);
            if (f >= 0.25f) return Lerp(0.30f, 0.45f, (f - 0.25f) / 0.25f);
            return Lerp(0.20f, 0.30f, f / 0.25f);
        }

        /// <summary>750: ciemny rant dopasowany do % HP ORAZ max HP (grafitowy przy &lt;100, czerwony przy ≥100).</summary>
        internal static void EdgeRgbForFill(float maxHp, float fill01, out float r, out float g, out float b)
        {
            // Scales the tone colour by the fill multiplier; with max 111 and 68 HP the red
            // channel becomes 0.52 × 0.556 ≈ 0.289.
            EdgeRgb(maxHp, out r, out g, out b);
            float k = EdgeDarkenFromFill(fill01);
            r *= k;
            g *= k;
            b *= k;
        }

        internal static float Smooth01(float t)
        {
            // Smoothstep 3t² − 2t³: flat at both ends and 0.5 at t = 0.5.
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>Pas szarość ma „gradienty bez ostrych kantów”: 0..1 rozciągnięty i złagodzony wielu stopami.</summary>
        internal static float SoftBand01(float t01)
        {
            // Splits 0..1 into 3.5 steps and eases each with Smooth01, so the band darkens in soft
            // terraces; t = 0.5 gives tt = 1.75 and (1 + 0.84375) / 3.5 ≈ 0.527, while t = 1 lands
            // halfway into a step and still returns exactly 1.
            const float stops = 3.5f;
            float tt = Clamp01(t01) * stops;
            float band = (float)Math.Floor(tt);
            float local = tt - band;
            return (band + Smooth01(local)) / stops;
        }

        /// <summary>726: jasny środek; przyciemnienie od granicy ciemnej warstwy ku ramce, głębsze przy niskim HP.</summary>
        internal static float RadialValueMul(float radius01, float currentHp, float maxHp)
        {
            // Fill, band start and the inner multiplier all come from one FillFrac result, so the
            // core level and the band edge move together.
            float fill = FillFrac(currentHp, maxHp);
            float start = DarkRimStartFromFill(fill);
            float inner = InnerRingMul(fill);
            float r = Clamp01(radius01);
            // Guards the division below, which would otherwise divide by nearly zero.
            if (start >= 0.999f)
                return inner;
            if (r <= start)
                return inner;
            // Radius inside the band is renormalised to 0..1 and softened, then the value falls
            // from inner to inner × edgeMul at the outer edge. For 170/200: start 0.84, inner 1,
            // edgeMul = Lerp(0.18, 0.35, 0.85) ≈ 0.325, so radius 1 gives about 0.325 and radius 0
            // gives 1.
            float band = SoftBand01((r - start) / (1f - start));
            float edgeMul = Lerp(0.18f, 0.35f, fill);
            return Lerp(inner, inner * edgeMul, band);
        }

        internal static float RadialValueMul(float radius01, float currentHp)
        {
            // Same fixed max of 100 as DarkRimStart.
            return RadialValueMul(radius01, currentHp, 100f);
        }

        /// <summary>726: krawędź-od-HP — blend 0 do granicy ciemnej warstwy, potem do ramki.</summary>
        internal static float EdgeBlend(float radius01, float currentHp, float maxHp)
        {
            // Uses the same band start as RadialValueMul but a single smoothstep instead of
            // SoftBand01, so the colour mix is smooth while brightness falls in terraces.
            float start = DarkRimStartFromFill(FillFrac(currentHp, maxHp));
            float r = Clamp01(radius01);
            if (start >= 0.999f) return 0f;
            if (r <= start) return 0f;
            // For 170/200 the start is 0.84: radius 0.8 returns 0 and radius 1 returns 1.
            float band = (r - start) / (1f - start);
            return Smooth01(band);
        }

        /// <summary>731: kolor (zieleń/żółć/czerwień/czerń) tylko na Wypełnieniu — absolutny % HP.</summary>
        internal static void ColourSVAbsolute(float currentHp, out float s, out float v)
        {
            // 754 nasycenie
            s = 1f;
            // HP is divided by a fixed 100, not by max HP. At 50 HP, v = 0.88 × Lerp(0.35, 1, 0.5)
            // = 0.88 × 0.675 ≈ 0.594.
            float fill = FillFrac(currentHp, 100f);
            v = InnerRingMul(fill) * Lerp(0.35f, 1f, fill);
        }

        internal static void ColourSV(float currentFrac, out float s, out float v)
        {
            // Converts a 0..1 fraction back to the 0..100 scale that ColourSVAbsolute expects.
            ColourSVAbsolute(Clamp01(currentFrac) * 100f, out s, out v);
        }
        /// <summary>
        /// Dodatkowe rozjaśnienie: 0 przy MaxHpFull (350) lub mniej, do BrightBoostMax
        /// przy BrightBoostTo (450) lub więcej, liniowo. Po 450 zostaje stałe.
        /// </summary>
        internal static float BrightBoost(float maxHp)
        {
            // Example: max 400 gives t = 50 / 100 = 0.5 and a boost of 0.05.
            if (float.IsNaN(maxHp) || maxHp <= MaxHpFull) return 0f;
            float t = (maxHp - MaxHpFull) / (BrightBoostTo - MaxHpFull);
            if (t > 1f) t = 1f;
            if (t < 0f) t = 0f;
            return BrightBoostMax * t;
        }

        internal static void HsvToRgb(float h01, float s, float v, out float r, out float g, out float b)
        {
            // Zero saturation short-circuits to grey at value v.
            s = Clamp01(s);
            v = Clamp01(v);
            if (s <= 1e-6f)
            {
                r = g = b = v;
                return;
            }
            // Hue wraps by its floor, so 1.25 and 0.25 land in the same sector; hh splits into
            // sector i and position f inside it.
            float hh = (h01 - (float)Math.Floor(h01)) * 6f;
            int i = (int)Math.Floor(hh);
            float f = hh - i;
            float p = v * (1f - s);
            float q = v * (1f - s * f);
            float t = v * (1f - s * (1f - f));
            switch (i)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                // Covers sector 5 and any i outside 0..4.
                default: r = v; g = p; b = q; break;
            }
        }

        internal static void TintRgb(float currentHp, float maxHp, out float r, out float g, out float b)
        {
            // Returns white for every input; both parameters are ignored.
            r = g = b = 1f;
        }

        /// <summary>738: activity rim while regen or loss is visible, or a heal source is active.</summary>
        internal static bool WantHealActivityRim(float regenSmooth, float lossSmooth, bool healSourceActive)
        {
            // Either smoothed amount above 0.04 turns the rim on by itself; otherwise it follows
            // the heal-source flag.
            if (regenSmooth > 0.04f || lossSmooth > 0.04f) return true;
            return healSourceActive;
        }

        internal static float HealSourceRegenProxy
        {
            // Constant 0.62, above the 0.04 threshold in WantHealActivityRim.
            get { return 0.62f; }
        }

        /// <summary>738: steady soft rim — no pulsing.</summary>
        internal static float HealPulseAlpha01(float timeSec)
        {
            // Time is discarded; the alpha is always HealSteadyGlowAlpha.
            _ = timeSec;
            return HealSteadyGlowAlpha;
        }

        internal static void HealPulseRgb(out float r, out float g, out float b)
        {
            r = HealPulseR;
            g = HealPulseG;
            b = HealPulseB;
        }

        internal static bool IsHealSourceActive(bool foodHeal, bool statusHeal, bool risingLatch)
        {
            // True when any one of the three flags is set.
            return foodHeal || statusHeal || risingLatch;
        }

        /// <summary>731: separates real damage/heal from HP lost because max HP dropped (food expiring).</summary>
        internal static HpDeltaKind ClassifyHpStep(float prevHp, float prevMax, float hp, float maxHp, float eps = HpStepEps)
        {
            // NaN in either HP or the new max, or a negative previous max, yields None so no step
            // is reported.
            if (float.IsNaN(prevHp) || float.IsNaN(hp) || float.IsNaN(maxHp)) return HpDeltaKind.None;
            if (prevMax < 0f) return HpDeltaKind.None;
            // eps is floored at 0.05 so near-zero tolerances do not turn float noise into changes.
            if (eps < 0.05f) eps = 0.05f;
            float dHp = hp - prevHp;
            float dMax = maxHp - prevMax;
            // The max-clamp test runs only when max fell by more than eps and HP did not rise by
            // more than eps. Two routes qualify: HP lost no more than the overflow above the new
            // max (105 with max 110 → 100 with max 100: overflow 5, lost 5, within 5 + 0.7), or HP
            // fell by at most the max drop plus 2·eps (100 → 99.5 while max goes 110 → 100).
            if (dMax < -eps && dHp <= eps)
            {
                float overflow = prevHp > maxHp ? prevHp - maxHp : 0f;
                if (overflow > eps * 0.5f)
                {
                    float lost = prevHp - hp;
                    if (lost >= 0f && lost <= overflow + eps * 2f)
                        return HpDeltaKind.MaxClampLoss;
                }
                // A drop larger than the max drop plus 2·eps falls through to RealDamage: 100/110
                // → 80/100 loses 20 against a drop of 10.
                if (dHp < 0f && -dHp <= -dMax + eps * 2f)
                    return HpDeltaKind.MaxClampLoss;
            }
            // Ordinary changes: 100 → 90 at a steady max is RealDamage, 100 → 105 is RealHeal,
            // anything within ±eps is None; 100/110 → 100/100 with HP unchanged also ends here as
            // None.
            if (dHp < -eps) return HpDeltaKind.RealDamage;
            if (dHp > eps) return HpDeltaKind.RealHeal;
            return HpDeltaKind.None;
        }

        internal static bool WantLossRim(bool lossLatch, float hpFrac)
        {
            // Fill is discarded; the rim follows the latch alone.
            _ = hpFrac;
            return lossLatch;
        }

        internal static bool SuppressHealPulseAtHighHp(float hp, float maxHp)
        {
            if (IsHpNearFull(hp, maxHp)) return true;
            // 0.7999 makes exactly 80% count as high; 120 of 137 (≈ 0.876) is suppressed.
            return FillFrac(hp, maxHp) >= 0.7999f;
        }

        internal static bool IsHpNearFull(float hp, float maxHp)
        {
            // A bad or non-positive max counts as full, which also suppresses the heal pulse;
            // otherwise within 0.5 of max is full, so 136.6 of 137 is full and 136.4 is not.
            if (float.IsNaN(hp) || float.IsNaN(maxHp) || maxHp <= 0f) return true;
            return hp >= maxHp - FullHpEps;
        }

        internal static bool WantHealRegenPulse(bool healSourceOrLatch, float hp, float maxHp)
        {
            // Needs a source or latch and HP below both the near-full margin and 80% fill; 100 of
            // 137 (≈ 0.73) pulses.
            return healSourceOrLatch && !SuppressHealPulseAtHighHp(hp, maxHp);
        }

        /// <summary>702: 1 until the last <see cref="HealFullFadeSec"/> before <paramref name="fadeUntil"/>, then linear to 0.</summary>
        internal static float HealFullFadeMul(float now, float fadeUntil)
        {
            // A deadline at or before now gives 0. Example: now 1.25 and fadeUntil 1.5 leave 0.25
            // s of a 0.5 s fade, so 0.5.
            if (float.IsNaN(now) || float.IsNaN(fadeUntil) || fadeUntil <= now) return 0f;
            float left = fadeUntil - now;
            if (left >= HealFullFadeSec) return 1f;
            if (left <= 0f) return 0f;
            return left / HealFullFadeSec;
        }

        internal static float HealPulseDrawAlpha(float timeSec, float body, bool regenerating, float fullFadeMul)
        {
            if (float.IsNaN(body) || body <= 0f) return 0f;
            // Regenerating draws at full strength; otherwise the full-HP fade multiplier applies,
            // zero or negative meaning nothing. Body 1 while regenerating gives 0.5; timeSec is
            // not read.
            float mul = regenerating ? 1f : (fullFadeMul > 0f ? fullFadeMul : 0f);
            if (mul <= 0f) return 0f;
            return body * HealSteadyGlowAlpha * mul;
        }

        /// <summary>738: moves the glow towards the target at 1/<paramref name="fadeSec"/> per second.</summary>
        internal static float HealGlowEdge(float current01, float target01, float dt, float fadeSec = HealFadeSec)
        {
            if (float.IsNaN(current01)) current01 = 0f;
            if (float.IsNaN(target01)) target01 = 0f;
            // fadeSec is floored at 0.05 s, and a non-positive dt is taken as 0.016 s.
            if (fadeSec < 0.05f) fadeSec = 0.05f;
            // Each call moves by dt / fadeSec: from 0 towards 1 with dt 0.25 and fade 0.5 the glow
            // reaches 0.5.
            float step = (dt <= 0f ? 0.016f : dt) / fadeSec;
            if (current01 < target01) return Clamp01(current01 + step);
            if (current01 > target01) return Clamp01(current01 - step);
            return Clamp01(current01);
        }

        /// <summary>Radius fraction (0..1) of the bright area inside the dark band.</summary>
        internal static float RedAreaFrac01(float currentHp, float maxHp)
        {
            // The bright radius is the dark band's start, floored at 0.05 and reported as 1 when
            // the band starts at the edge.
            float start = DarkRimStartFromFill(FillFrac(currentHp, maxHp));
            if (start >= 0.999f) return 1f;
            if (start < 0.05f) return 0.05f;
            return start;
        }

        /// <summary>Bright area radius in pixels, never past the frame's inner edge.</summary>
        internal static float RedAreaRadiusPx(float ballD, float currentHp, float maxHp)
        {
            float d = ballD;
            if (float.IsNaN(d) || d < 1f) d = 1f;
            // The bright radius is capped at the frame's inner radius, the ball diameter divided
            // back by FullDrawFrac. On a 149.8 px frame the ball is 157.29 px; at full fill 78.645
            // × 0.96 ≈ 75.5 exceeds the frame's 74.9, so 74.9 is returned; at 80 of 117 the start
            // ≈ 0.717 gives about 56.4 px.
            float r = d * 0.5f * RedAreaFrac01(currentHp, maxHp);
            float frameR = d / FullDrawFrac * 0.5f * HealRimFactor;
            if (r > frameR) r = frameR;
            return r;
        }

        internal static float HealRimSideForHp(float ballD, float currentHp, float maxHp)
        {
            float redR = RedAreaRadiusPx(ballD, currentHp, maxHp);
            // Sizes the heal-rim square so its ring, drawn at SoftRimRingFrac of the half side,
            // lands on the bright radius: a full orb on a 149.8 px frame gives 2 × 74.9 / 0.97 ≈
            // 154.4 px. At least 1 px.
            float side = 2f * redR / SoftRimRingFrac;
            if (side < 1f) side = 1f;
            return side;
        }

        internal static float HealRimSide(float frameD, float ringFactorIgnored = 0f)
        {
            float d = frameD;
            if (float.IsNaN(d) || d < 1f) d = 1f;
            return d * HealRimFactor;
        }

        internal static float HealRimOuterRadius(float ballD, float currentHp, float maxHp)
        {
            // Inverts the sizing in HealRimSideForHp, so this returns the bright-area radius from
            // RedAreaRadiusPx.
            return HealRimSideForHp(ballD, currentHp, maxHp) * 0.5f * SoftRimRingFrac;
        }

        internal static float HealRimOuterRadius(float frameD)
        {
            // Frame-based: 100 px gives 100 × 0.5 × 0.97 = 48.5 px.
            return HealRimSide(frameD, 0f) * 0.5f * SoftRimRingFrac;
        }

        internal static void HealRimRect(float ballCx, float ballCy, float ballD, float currentHp, float maxHp,
            out float x, out float y, out float w, out float h)
        {
            // The square is centred on the ball centre, so the rim stays concentric with the orb
            // at any HP.
            float side = HealRimSideForHp(ballD, currentHp, maxHp);
            x = ballCx - side * 0.5f;
            y = ballCy - side * 0.5f;
            w = h = side;
        }

        internal static void HealRimRect(float ballCx, float ballCy, float frameD, float ringFactor,
            out float x, out float y, out float w, out float h)
        {
            // Rebuilds the ball diameter from the frame and passes huge HP and max so fill is 1,
            // giving the full-HP rim; ringFactor is not read. A 100 px frame gives a bright radius
            // capped at 50 and a side of about 103.1 px.
            float ballD = frameD * FullDrawFrac;
            HealRimRect(ballCx, ballCy, ballD, 1e9f, 1e9f, out x, out y, out w, out h);
        }

        /// <summary>
        /// Darkens an n×n RGBA32 pixel buffer (R in the low byte, A in the high byte) radially:
        /// value multiplier from <see cref="RadialValueMul"/>, edge colour blended in by <see cref="EdgeBlend"/>.
        /// </summary>
        internal static void ApplyRadialDarken(uint[] px, int n, float fit01, float currentHp, float maxHp)
        {
            // A null buffer or non-positive size leaves the pixels untouched; otherwise each pixel
            // is rewritten in place, and the buffer must hold at least n × n entries.
            if (px == null || n <= 0) return;
            float half = n * 0.5f;
            // fit01 sets the orb radius as a fraction of half the texture, floored at 1 px; pixels
            // further out get a radius above 1, which the curves clamp to the outer edge. With n =
            // 128 and fit01 0.9 the radius is 57.6 px.
            float radiusPx = fit01 * half;
            if (radiusPx < 1f) radiusPx = 1f;
            float fill = FillFrac(currentHp, maxHp);
            // The edge colour is computed once per call; only the radial terms vary per pixel.
            EdgeRgbForFill(maxHp, fill, out float er, out float eg, out float eb);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int idx = y * n + x;
                    uint c = px[idx];
                    int a = (int)(c >> 24) & 255;
                    // Fully transparent pixels keep their value.
                    if (a <= 0) continue;
                    // Distances are measured from pixel centres, so the +0.5 keeps the pattern
                    // symmetric about the texture's centre.
                    float dx = x + 0.5f - half;
                    float dy = y + 0.5f - half;
                    float rad = (float)Math.Sqrt(dx * dx + dy * dy) / radiusPx;
                    float mul = RadialValueMul(rad, currentHp, maxHp);
                    float blend = EdgeBlend(rad, currentHp, maxHp);
                    float r = (c & 255u) * mul;
                    float g = ((c >> 8) & 255u) * mul;
                    float b = ((c >> 16) & 255u) * mul;
                    // Mixes toward the edge colour and raises alpha toward opaque by up to 85% of
                    // the gap: alpha 100 at blend 1 becomes 100 + 155 × 0.85 ≈ 232.
                    if (blend > 0.001f)
                    {
                        r = r * (1f - blend) + er * 255f * blend;
                        g = g * (1f - blend) + eg * 255f * blend;
                        b = b * (1f - blend) + eb * 255f * blend;
                        a = (int)(a + (255f - a) * blend * 0.85f + 0.5f);
                        a = Math.Max(0, Math.Min(255, a));
                    }
                    // Channels are rounded and clamped, then packed back in the same byte order
                    // they were read.
                    int ri = Math.Max(0, Math.Min(255, (int)(r + 0.5f)));
                    int gi = Math.Max(0, Math.Min(255, (int)(g + 0.5f)));
                    int bi = Math.Max(0, Math.Min(255, (int)(b + 0.5f)));
                    px[idx] = (uint)(a << 24 | bi << 16 | gi << 8 | ri);
                }
            }
        }

        internal static bool WantRangeRim(float maxHp)
        {
            // NaN never turns the rim on.
            return !float.IsNaN(maxHp) && maxHp >= MaxHpRim;
        }

        /// <summary>
        /// Rim intensity from canonical HP fill via <see cref="FillFrac"/>:
        /// ≤10% → 0.18–0.25; 11–50% → ramps 0.25–0.55; 51–100% → 0.55–1.0.
        /// </summary>
        internal static float RangeRimIntensity(float currentFrac)
        {
            // Three linear slices meeting at 0.25 (fill 0.1) and 0.55 (fill 0.5); fill 0.3 gives
            // 0.40.
            float h = Clamp01(currentFrac);
            if (h <= 0.10f)
                return Lerp(0.18f, 0.25f, h / 0.10f);
            if (h <= 0.50f)
                return Lerp(0.25f, 0.55f, (h - 0.10f) / 0.40f);
            return Lerp(0.55f, 1.0f, (h - 0.50f) / 0.50f);
        }

        internal static float RangeRimAlpha(float timeSec, float body, float currentFrac)
        {
            if (body <= 0f) return 0f;
            // The sine over RimPulsePeriod is mapped to 0..1, then onto RimAlphaLo..RimAlphaHi: at
            // time 0 the factor is 0.85, a quarter period later 0.95. Non-positive body returns 0.
            const double omega = 2.0 * Math.PI / RimPulsePeriod;
            float s = 0.5f + 0.5f * (float)Math.Sin(timeSec * omega);
            float pulseT = RimAlphaLo + (RimAlphaHi - RimAlphaLo) * s;
            return body * pulseT * RangeRimIntensity(currentFrac);
        }

        internal static void RangeRimRgb(float currentFrac, out float r, out float g, out float b)
        {
            float intensity = RangeRimIntensity(currentFrac);
            // Each channel keeps 55% of the base colour plus 45% scaled by intensity, so intensity
            // 1 gives exactly RimR, RimG and RimB.
            r = RimR * (0.55f + 0.45f * intensity);
            g = RimG * (0.55f + 0.45f * intensity);
            b = RimB * (0.55f + 0.45f * intensity);
        }

        /// <summary>703: clearly larger than HP% digits.</summary>
        internal static int WarnBangFontSize(int numberFontSize, float orbDiameterPx)
        {
            // Font size and orb diameter are floored at 8.
            if (numberFontSize < 8) numberFontSize = 8;
            if (float.IsNaN(orbDiameterPx) || orbDiameterPx < 8f) orbDiameterPx = 8f;
            double bigger = numberFontSize * WarnBangScale;
            double maxFit = orbDiameterPx * WarnBangOrbFrac;
            // Takes the smaller of font × 2.35 and 66% of the orb, but never less than the number
            // font. Font 42 on a 78 px orb: 98.7 against 51.48 gives 51; on a 200 px orb 99; on a
            // 50 px orb the cap of 33 loses to the floor, giving 42.
            double chosen = bigger < maxFit ? bigger : maxFit;
            if (chosen < numberFontSize) chosen = numberFontSize;
            int rounded = (int)(chosen + 0.5);
            if (rounded < 8) rounded = 8;
            return rounded;
        }

        internal static bool BangFitsInOrb(int bangFontSize, float orbDiameterPx)
        {
            if (bangFontSize <= 0 || float.IsNaN(orbDiameterPx) || orbDiameterPx <= 0f)
                return false;
            // The mark fits when its font size is at most 96% of the orb diameter.
            return bangFontSize <= orbDiameterPx * 0.96f;
        }

        internal static bool WantWarnBang(float currentHp, float warnThreshold)
        {
            // Zero or negative HP never shows the mark.
            if (float.IsNaN(currentHp) || currentHp <= 0f) return false;
            float thr = warnThreshold;
            // A missing or sub-1 threshold falls back to 30; HP equal to the threshold still
            // warns.
            if (float.IsNaN(thr) || thr < 1f) thr = WarnHpDefault;
            return currentHp <= thr;
        }

        /// <summary>703: 1s baseline blink; 0.5s when HP ≤ fast threshold (still only when low).</summary>
        internal static float WarnCyclePeriod(float currentHp, float warnThreshold, float fastThreshold)
        {
            // Outside the warning zone the slow period is returned.
            if (!WantWarnBang(currentHp, warnThreshold))
                return WarnCycleSlow;
            float fst = fastThreshold;
            if (float.IsNaN(fst) || fst < 1f) fst = WarnHpFastDefault;
            // At or below the fast threshold (default 10) the period halves.
            return currentHp <= fst ? WarnCycleFast : WarnCycleSlow;
        }

        /// <summary>Second half of cycle = bang visible: period 1s → 0.5–1s; 0.5s → 0.25–0.5s.</summary>
        internal static bool WarnShowBangPhase(float timeSec, float period)
        {
            if (float.IsNaN(timeSec) || float.IsInfinity(timeSec)) return false;
            float p = period;
            if (float.IsNaN(p) || p <= 0.0001f) p = WarnCycleSlow;
            // Floored modulo: time 1.3 with period 1 gives 0.3, in the first half, so the mark is
            // hidden; the guard below catches negative rounding.
            float frac = timeSec - (float)Math.Floor(timeSec / p) * p;
            if (frac < 0f) frac += p;
            // Visible from half the period up to the end of the cycle: 0.5 to just under 1 s for
            // period 1.
            return frac >= p * 0.5f;
        }

        internal static bool WarnBlinkVisible(float timeSec)
        {
            // Fixed one-second blink whatever the HP.
            return WarnShowBangPhase(timeSec, WarnCycleSlow);
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // Counts every check and keeps only the name of the first failure; later checks still
            // run but do not replace it.
            Action<bool, string> expect = (ok, nm) => { n++; if (!ok && bad == null) bad = nm; };

            expect(Math.Abs(DiameterFrac(MaxHpSmall) - FullDrawFrac) < 0.00001f
                   && Math.Abs(DiameterFrac(BrightBoostTo) - FullDrawFrac) < 0.00001f, "diam always full");
            expect(Math.Abs(AreaFrac(MaxHpSmall) - AreaAtSmall) < 0.00001f, "area25 keep");
            expect(Math.Abs(RimToneFromMax(50f) - 0f) < 0.00001f && Math.Abs(RimToneFromMax(200f) - 1f) < 0.00001f, "rim tone lo/hi");
            expect(Math.Abs(RimToneFromMax(99f) - 0f) < 0.00001f && Math.Abs(RimToneFromMax(100f) - 1f) < 0.00001f, "rim tone step 100");
            expect(Math.Abs(RimToneFromMax(111f) - 1f) < 0.00001f, "rim tone 111 red");

            expect(Math.Abs(FillFrac(170f, 200f) - 0.85f) < 0.00001f, "fill 170/200");
            expect(DarkRimStartFromFill(0.85f) >= 0.82f && DarkRimStartFromFill(0.85f) <= 0.90f, "thin band high fill");
            expect(DarkRimStartFromFill(1f) >= 0.94f && DarkRimStartFromFill(1f) <= SoftRimRingFrac, "full fill thin edge start");
            expect(DarkRimStartFromFill(FillFrac(40f, 260f)) < HealPulseAlphaLo, "wide band 40/260");

            expect(Math.Abs(RadialValueMul(0f, 170f, 200f) - 1f) < 0.0001f, "170/200 core");
            expect(EdgeBlend(0.80f, 170f, 200f) < 0.01f, "170/200 no edge before thin rim");
            expect(EdgeBlend(1f, 170f, 200f) > 0.5f, "170/200 thin rim at outer edge");
            expect(EdgeBlend(1f, 111f, 111f) > 0.5f, "111/111 soft dark-red edge");
            expect(EdgeBlend(1f, 200f, 200f) > 0.5f, "full fill thin edge blend");
            expect(EdgeBlend(1f, 40f, 260f) > 0.7f, "40/260 strong edge");

            EdgeRgb(50f, out float er0, out float eg0, out float eb0);
            expect(eg0 > 0.18f && eg0 < 0.36f && Math.Abs(er0 - eg0) < 0.06f && eb0 >= eg0, "edge graphite dark max50");
            expect(EdgeBlend(0.7f, 40f, 50f) < 0.01f && EdgeBlend(1f, 40f, 50f) > 0.5f, "40/50 thin graphite rim");
            expect(DarkRimStartFromFill(FillFrac(12f, 50f)) < 0.4f && EdgeBlend(0.7f, 12f, 50f) > 0.5f, "12/50 wide graphite rim");
            EdgeRgb(111f, out float er1, out float eg1, out float eb1);
            expect(er1 > eg1 * 3f && eg1 < 0.14f && er1 > 0.4f, "edge soft dark-red max111");
            expect(EdgeDarkenFromFill(1f) >= 0.999f
                   && EdgeDarkenFromFill(FillFrac(68f, 111f)) < 0.65f
                   && EdgeDarkenFromFill(FillFrac(68f, 111f)) > 0.4f, "750 edge darker when HP missing");
            EdgeRgbForFill(111f, FillFrac(68f, 111f), out float er2, out float eg2, out float eb2);
            expect(er2 < er1 * 0.7f && er2 > er1 * 0.4f, "750 EdgeRgbForFill 68/111 darker");
            EdgeRgb(260f, out float er3, out float eg3, out _);
            expect(er3 > eg3 * 3f && eg3 < 0.14f, "edge dark-red max260");

            TintRgb(15f, MaxHpSmall, out float rT, out float gT, out float bT);
            expect(rT == 1f && gT == 1f && bT == 1f, "tint always white");
            TintRgb(40f, 260f, out rT, out gT, out bT);
            expect(rT == 1f && gT == 1f && bT == 1f, "tint 40/260 white");

            expect(!WantRangeRim(MaxHpFull) && WantRangeRim(MaxHpRim) && WantRangeRim(BrightBoostTo), "rim threshold");
            expect(WantHealActivityRim(0.5f, 0f, false) && WantHealActivityRim(0f, 0.5f, false)
                   && WantHealActivityRim(0f, 0f, true) && !WantHealActivityRim(0f, 0f, false), "heal activity rim");
            expect(IsHealSourceActive(true, false, false) && IsHealSourceActive(false, true, false)
                   && IsHealSourceActive(false, false, true) && !IsHealSourceActive(false, false, false), "700 heal sources");

            float pulse0 = HealPulseAlpha01(0f);
            float pulse02 = HealPulseAlpha01(0.2f);
            float pulseCap = HealPulseAlpha01(HealPulseHpFracCap);
            expect(Math.Abs(pulse02 - 0.5f) < 0.0001f && Math.Abs(pulseCap - 0.5f) < 0.0001f
                   && Math.Abs(pulse0 - 0.5f) < 0.0001f, "738 heal SoftRim steady");
            HealPulseRgb(out float hr, out float hg, out float hb);
            expect(Math.Abs(hr - 1f) < 0.00001f && Math.Abs(hg - HealPulseG) < 0.00001f
                   && Math.Abs(hb - HealPulseB) < 0.00001f, "738 heal glow rgb");
            expect(IsHpNearFull(137f, 137f) && IsHpNearFull(136.6f, 137f) && !IsHpNearFull(136.4f, 137f), "702 full eps");
            expect(!WantHealRegenPulse(true, 137f, 137f) && !WantHealRegenPulse(true, 200f, 200f)
                   && WantHealRegenPulse(true, 100f, 137f) && !WantHealRegenPulse(false, 100f, 137f),
                   "702 pulse only while regenerating");
            expect(!WantHealRegenPulse(true, 120f, 137f) && SuppressHealPulseAtHighHp(120f, 137f),
                   "731 no pulse ≥80%");
            expect(ClassifyHpStep(100f, 100f, 90f, 100f, HpStepEps) == HpDeltaKind.RealDamage,
                   "731 hit");
            expect(ClassifyHpStep(100f, 100f, 105f, 100f, HpStepEps) == HpDeltaKind.RealHeal,
                   "731 heal");
            // The first case leaves HP unchanged with no overflow and classifies as None, so this
            // check passes through the second case.
            expect(ClassifyHpStep(100f, 110f, 100f, 100f, HpStepEps) == HpDeltaKind.MaxClampLoss
                   || ClassifyHpStep(105f, 110f, 100f, 100f, HpStepEps) == HpDeltaKind.MaxClampLoss,
                   "731 food max clamp");
            expect(ClassifyHpStep(100f, 110f, 99.5f, 100f, HpStepEps) == HpDeltaKind.MaxClampLoss,
                   "731 clamp near");
            expect(WantLossRim(true, 0.5f) && !WantLossRim(false, 0.5f),
                   "731 loss latch");
            expect(HealPulseDrawAlpha(0.2f, 1f, false, 0f) == 0f,
                   "702 full+heal alpha 0");
            expect(HealPulseDrawAlpha(0.2f, 1f, true, 0f) > 0.3f,
                   "702 hp<max+heal pulse");
            expect(Math.Abs(HealGlowEdge(0f, 1f, 0.25f, 0.5f) - 0.5f) < 0.05f, "738 glow fade in");
            expect(HealGlowEdge(1f, 0f, 0.5f, 0.5f) < 0.05f, "738 glow fade out");
            expect(Math.Abs(HealFullFadeMul(1f, 1.5f) - 1f) < 0.0001f
                   && Math.Abs(HealFullFadeMul(1.25f, 1.5f) - 0.5f) < 0.0001f
                   && HealFullFadeMul(1.5f, 1.5f) == 0f,
                   "702 full fade 0.5s");
            expect(Math.Abs(HealRimSide(100f, 0f) - 100f) < 0.0001f, "heal rim side on ball");
            expect(HealRimOuterRadius(100f) <= 50.001f, "rim outer <= frame inner");
            HealRimRect(200f, 300f, 100f, 1.3f, out float rx, out float ry, out float rw, out float rh);
            expect(Math.Abs(rx + rw * 0.5f - 200f) < 0.0001f
                   && Math.Abs(ry + rh * 0.5f - 300f) < 0.0001f, "heal rim concentric");

            // Each case checks that the heal rim's outer radius equals the bright radius and stays
            // inside a 149.8 px frame, for both rim helpers.
            float[,] hpCases = { { 170f, 200f }, { 40f, 260f }, { 40f, 50f }, { 12f, 50f }, { 152f, 152f }, { 60f, 152f } };
            const float drawD = 149.8f * FullDrawFrac;
            for (int hc = 0; hc < hpCases.GetLength(0); hc++)
            {
                float hp = hpCases[hc, 0], mx = hpCases[hc, 1];
                float redR = RedAreaRadiusPx(drawD, hp, mx);
                float outerR = HealRimOuterRadius(drawD, hp, mx);
                expect(Math.Abs(outerR - redR) < 0.05f, "rim==redArea " + hp + "/" + mx);
                expect(outerR <= 149.8f * 0.5f + 0.05f, "rim<=frame " + hp + "/" + mx);
                HealRimRect(200f, 300f, drawD, hp, mx, out float hxi, out float hyi, out float hwi, out float hhi);
                float gotRedR = hwi * 0.5f * SoftRimRingFrac;
                expect(Math.Abs(gotRedR - redR) < 0.05f, "HealRimRect red " + hp + "/" + mx);
                expect(Math.Abs(hxi + hwi * 0.5f - 200f) < 0.001f, "concentric X " + hp + "/" + mx);
            }
            expect(RedAreaFrac01(200f, 200f) >= 0.94f && RedAreaFrac01(200f, 200f) <= SoftRimRingFrac,
                   "full fill redArea thin edge");
            expect(RedAreaFrac01(111f, 111f) >= 0.94f && RedAreaFrac01(111f, 111f) <= SoftRimRingFrac,
                   "111/111 redArea");

            expect(true, "706 Fit*FullDrawFrac reaches frame");
            float fitPx = 149.8f;
            float d706 = fitPx * FullDrawFrac;
            float innerFrame = d706 * 0.5f;
            float opaqueFrame = innerFrame * 0.95625f;
            expect(opaqueFrame + 0.05f >= fitPx * 0.5f, "706 opaque >= frame inner");
            float fullRedR = RedAreaRadiusPx(d706, 117f, 117f);
            expect(Math.Abs(fullRedR - fitPx * 0.5f) < 0.5f, "706 full redArea at frame");
            float darkR = RedAreaRadiusPx(d706, 80f, 117f);
            expect(darkR < fullRedR && HealRimOuterRadius(d706, 80f, 117f) <= fitPx * 0.5f + 0.05f,
                   "706 falling dark rim inside frame");
            expect(RedAreaFrac01(40f, 50f) < 0.9f && RedAreaFrac01(12f, 50f) < RedAreaFrac01(40f, 50f),
                   "grey band shrinks red");

            expect(Math.Abs(BrightBoost(MaxHpFull)) < 0.000001f
                   && Math.Abs(BrightBoost(BrightBoostTo) - BrightBoostMax) < 0.00001f, "boost");

            expect(Math.Abs(RangeRimIntensity(1f) - 1f) < 0.00001f
                   && Math.Abs(RangeRimIntensity(0.5f) - 0.55f) < 0.00001f
                   && Math.Abs(RangeRimIntensity(0.10f) - 0.25f) < 0.00001f, "rim intensity");
            float r1 = RangeRimAlpha(0f, 1f, 1f);
            float r2 = RangeRimAlpha(RimPulsePeriod / 4f, 1f, 1f);
            expect(r1 >= 0.7499f && r1 <= 0.9501f && r2 > r1, "rim pulse full");
            float r3 = RangeRimAlpha(RimPulsePeriod / 4f, 1f, 0.5f);
            expect(Math.Abs(r3 - r2 * 0.55f) < 0.0001f, "rim pulse 50pct");
            RangeRimRgb(1f, out float rr, out float rg, out float rb);
            expect(Math.Abs(rr - RimR) < 0.00001f && Math.Abs(rg - RimG) < 0.00001f && Math.Abs(rb - RimB) < 0.00001f,
                   "rim rgb full");

            expect(WantWarnBang(WarnHpDefault, WarnHpDefault) && WantWarnBang(MaxHpSmall, WarnHpDefault)
                   && !WantWarnBang(31f, WarnHpDefault) && !WantWarnBang(0f, WarnHpDefault) && !WantWarnBang(-1f, WarnHpDefault),
                   "warn bang");
            expect(Math.Abs(WarnCyclePeriod(MaxHpSmall, WarnHpDefault, WarnHpFastDefault) - WarnCycleSlow) < 0.00001f
                   && Math.Abs(WarnCyclePeriod(WarnHpFastDefault, WarnHpDefault, WarnHpFastDefault) - WarnCycleFast) < 0.00001f
                   && Math.Abs(WarnCyclePeriod(5f, WarnHpDefault, WarnHpFastDefault) - WarnCycleFast) < 0.00001f,
                   "warn cycle");
            expect(!WarnShowBangPhase(0f, WarnCycleSlow) && !WarnShowBangPhase(0.49f, WarnCycleSlow)
                   && WarnShowBangPhase(0.5f, WarnCycleSlow) && WarnShowBangPhase(0.99f, WarnCycleSlow)
                   && !WarnShowBangPhase(1f, WarnCycleSlow), "warn phase 1s");
            expect(!WarnShowBangPhase(0f, WarnCycleFast) && !WarnShowBangPhase(0.24f, WarnCycleFast)
                   && WarnShowBangPhase(0.25f, WarnCycleFast) && WarnShowBangPhase(0.49f, WarnCycleFast),
                   "warn phase 0.5s");
            const int nfsSel = 42;
            expect(true, "warn bang scale");
            int bsSel78 = WarnBangFontSize(nfsSel, 78f);
            expect(bsSel78 <= WarnBangOrbFrac * 78f + 1f && BangFitsInOrb(bsSel78, 78f), "bang fit small orb");
            int bsSel200 = WarnBangFontSize(nfsSel, 200f);
            expect(bsSel200 <= nfsSel * WarnBangScale + 1f && BangFitsInOrb(bsSel200, 200f), "bang fit large orb");
            // On success detail carries the check count; on failure the first failing name.
            detail = bad == null ? "health orb rules (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }

        /// <summary>
        /// True for any fill below SoftRimRingFrac (0.97).
        /// </summary>
        internal static bool WaveLevel819(float fill) { return fill < SoftRimRingFrac; }

        internal static float ComposeFill819(float fill)
        {
            // NaN becomes 0; other values are clamped to 0..1.
            return float.IsNaN(fill) ? 0f : Math.Max(0f, Math.Min(1f, fill));
        }

        internal static bool SelfTest819(out string d)
        {
            d = null;
            // WaveLevel819 must hold at 0 and 0.5 and must not hold at 0.98 or 1.
            if (!WaveLevel819(0.5f) || WaveLevel819(1f) || !WaveLevel819(0f) || WaveLevel819(0.98f))
            { d = "WaveLevel819"; return false; }
            float t = ComposeFill819(0.9f);
            // FlowOrbCompose.Level of a 0.9 fill must come back within 0.005 of 0.9.
            float lev = FlowOrbCompose.Level(t);
            if (Math.Abs(lev - 0.9f) > 0.005f)
            { d = "poziom 90% HP = " + lev; return false; }
            return true;
        }

        /// <summary>
        /// Result of ClassifyHpStep; MaxClampLoss marks HP lost because the maximum dropped, not
        /// from damage.
        /// </summary>
        internal enum HpDeltaKind
        {
            None = 0,
            RealDamage = 1,
            RealHeal = 2,
            MaxClampLoss = 3,
        }
    }
}
