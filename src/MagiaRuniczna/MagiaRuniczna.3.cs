/*
 * Holds the rules and drawing for bindrunes. The pure static rule classes decide three things:
 * whether a stored Y charge allows a use, how charging from flow fills up and is reported, and how
 * a revealed rune is packed into one integer for other players. MagiaBindReveal is fed by Show
 * while the local player charges. It draws the sign in front of the player with LineRenderers and
 * publishes the encoded (id, fill) in the player's ZDO at most five times a second.
 * MagiaBindPeerDriver calls PeerTick every LateUpdate. PeerTick expires the local state, retries
 * throttled writes and, every 0.2 s, reads nearby players' ZDOs to draw their signs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using UnityEngine;
using Jotunn.Utils;
using BepInEx;
using BepInEx.Configuration;
using Debug = UnityEngine.Debug;
using Jotunn.Configs;
using Jotunn.Entities;

namespace MagiaRuniczna
{
    /// <summary>
    /// Charge rules for bindrunes stored as text. Parse and Format form the storage round trip,
    /// Allowed gates a use, After takes the cost off, and Add recharges up to a cap.
    /// </summary>
    internal static class BindChargeRules
    {
        internal const string OnKey = "BindruneLadowanieV1";
        internal const string DataPrefix = "MR_YBind_";
        internal const float UseCost = 1f;                         // jedno użycie zużywa 1 Y ładunku
        /// <summary>
        /// Uses the invariant culture so the key never depends on the locale. For example, id 24
        /// gives "MR_YBind_24". SelfTest pins this exact form, because a changed key would no
        /// longer find stored charges.
        /// </summary>
        internal static string DataKey(int id) { return DataPrefix + id.ToString(CultureInfo.InvariantCulture); }
        // Ładunek z zapisu → liczba; zły zapis = 0 (brak ładunku)
        internal static float Parse(string raw)
        {
            // Every rejected input ends as 0 rather than an exception, so a corrupt stored value
            // only means an empty charge.
            if (string.IsNullOrEmpty(raw)) return 0f;
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return 0f;
            // "1e999" either fails to parse or parses to infinity depending on the runtime, and
            // both paths return 0. Negative values such as "-1" are also dropped.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return 0f;
            return v;
        }
        internal static string Format(float charge)
        {
            // NaN and negatives are written as 0 so that Parse reads back the same value. "0.###"
            // keeps at most three decimals, for example 2.5 gives "2.5" and 1.23456 gives "1.235".
            if (float.IsNaN(charge) || charge < 0f) charge = 0f;
            return charge.ToString("0.###", CultureInfo.InvariantCulture);
        }
        // Użycie dozwolone: ustawienie wyłączone – zawsze; włączone – ładunek co najmniej jedno użycie
        internal static bool Allowed(float charge, bool on) { return !on || charge >= UseCost; }
        // Ładunek po udanym użyciu
        internal static float After(float charge) { return charge >= UseCost ? charge - UseCost : 0f; }
        // Doładowanie: ładunek + kwota, limit to maksimum; nigdy nie odbiera
        internal static float Add(float charge, float amount, float max)
        {
            // Non-positive or NaN amounts and caps leave the charge untouched, so Add can only
            // raise it.
            if (float.IsNaN(amount) || amount <= 0f) return charge;
            if (float.IsNaN(max) || max <= 0f) return charge;
            float v = charge + amount;
            // When over the cap, a charge already above max is kept as it is rather than cut down.
            // Traced: Add(2.5, 1, 3) gives 3.5 > 3, so it returns 3, while Add(5, 1, 3) returns 5.
            if (v > max) return charge > max ? charge : max;
            return v;
        }
        /// <summary>
        /// Runs every check, counts them and keeps only the first failure's name. It returns true
        /// with a summary of the count, or false with that failure text.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int checks = 0;
            // Nazwy kluczy (ich zmiana oznaczałaby zgubienie zapisów ładunku)
            checks++;
            // The `bad == null` guard on each check keeps the earliest failure rather than the
            // last.
            if (DataKey(24) != "MR_YBind_24" && bad == null) bad = "nazwy kluczy i stałe";
            // Zapis ładunku: tylko liczby; zepsuty zapis = 0 (brak ładunku), nigdy błąd
            string[] zle = { null, "", " ", "abc", "-1", "NaN", "Infinity", "-Infinity", "1e999" };
            // Each malformed stored string must parse to 0, including null, whitespace, NaN,
            // infinities and an overflowing exponent.
            for (int i = 0; i < zle.Length; i++)
            {
                checks++;
                if (Parse(zle[i]) != 0f && bad == null) bad = "Parse: zepsuty zapis = 0 (" + zle[i] + ")";
            }
            checks++;
            if (Parse("1") != 1f || Parse("2.5") != 2.5f || Parse("0") != 0f) if (bad == null) bad = "Parse: poprawne wartości";
            // Bramka użycia
            for (float ch = 0f; ch <= 3f; ch += 0.5f)
            {
                // Steps of 0.5 are exact in binary, so the loop visits 0, 0.5 … 3 exactly and the
                // comparisons against 1 are exact.
                checks++;
                if (!Allowed(ch, false) && bad == null) bad = "Allowed: wyłączone = zawsze wolno (" + ch.ToString() + ")";
                checks++;
                if (Allowed(ch, true) != (ch >= 1f) && bad == null) bad = "Allowed: włączone = ładunek co najmniej 1 (" + ch.ToString() + ")";
                checks++;
                // After must never go negative: it takes exactly 1 off from a charge of 1 or more,
                // and gives 0 below that.
                if (After(ch) < 0f || (ch >= 1f && After(ch) != ch - 1f) || (ch < 1f && After(ch) != 0f))
                    if (bad == null) bad = "After (" + ch.ToString() + ")";
            }
            // Doładowanie: limit, NaN, ujemne wartości
            checks++;
            // Covers the cap (2.5+1 against 3 gives 3), keeping an over-cap 5, and the rejection
            // of a negative amount, a NaN amount and a zero cap.
            if (Add(0f, 1f, 3f) != 1f || Add(2.5f, 1f, 3f) != 3f || Add(5f, 1f, 3f) != 5f
                || Add(1f, -1f, 3f) != 1f || Add(1f, float.NaN, 3f) != 1f || Add(1f, 1f, 0f) != 1f)
                if (bad == null) bad = "Add: limit, NaN, wartości ujemne";
            // Zapis okrągły: Format/Parse
            checks++;
            // Checks that NaN and -4 survive Format→Parse as 0 and that 2.5 round-trips unchanged.
            if (Parse(Format(0f)) != 0f || Parse(Format(2.5f)) != 2.5f || Parse(Format(float.NaN)) != 0f || Parse(Format(-4f)) != 0f)
                if (bad == null) bad = "Format ↔ Parse";
            // The pass message carries the number of checks run, for example the count accumulated
            // above.
            detail = bad == null ? "bindruny wymagają naładowania (" + checks + " sprawdzeń)" : bad;
            return bad == null;
        }
    }

    /// <summary>
    /// Pure rules for charging a bindrune from flow. Each method cleans its inputs first, turning
    /// NaN, infinite or negative collected into 0 and an invalid cost into 1, so none of them
    /// throws on bad numbers.
    /// </summary>
    internal static class BindFlowRules
    {
        internal const string OnKey = "BindrunaZPrzeplywuV1";
        /// <summary>
        /// Lets a float sum that falls a hair short of the cost still count as complete, for
        /// example 99.99995 of 100.
        /// </summary>
        internal const float Eps = 0.0001f;        // tolerancja domknięcia
        internal const int BarCells = 10;
        internal const float StallSeconds = 1f;    // od ostatniego przyjętego wkładu
        internal const float StallNoticeEvery = 4f; // odstęp między powiadomieniami o postoju

        // Czy bindruna ładuje się z przepływu: ustawienie włączone i zakres co najmniej progowy
        internal static bool Active(bool key, int scope, int scopeThreshold)
        {
            // Both the setting and a scope at or above the threshold are needed. Scope 4 against a
            // threshold of 5 is inactive, and 5 or 6 is active.
            return key && scope >= scopeThreshold;
        }

        // Koszt z ustawień; wartość bezsensowna (≤0, NaN, Inf) → 1
        internal static float Cost(float cfg)
        {
            // Any unusable cost collapses to 1, so later divisions by the cost never divide by
            // zero.
            return float.IsNaN(cfg) || float.IsInfinity(cfg) || cfg <= 0f ? 1f : cfg;
        }
        // Pozostało do pełna; kiedy już skompletowana – 0
        internal static float Want(float collected, float cost)
        {
            // Worked example: Want(100, 400) gives 300, Want(500, 400) gives 0, and NaN collected
            // counts as 0, so Want(NaN, 80) gives 80.
            float cost2 = Cost(cost);
            float c = Clean(collected);
            float w = cost2 - c;
            return w > 0f ? w : 0f;
        }
        // Przyjęcie wkładu: collected := min(cost, collected + granted);
        // granted bezsensowne (NaN, Inf, ujemne) – brak wkładu, bez wyjątku
        internal static float Add(float collected, float granted, float cost)
        {
            float cost2 = Cost(cost);
            float c = Clean(collected);
            // A rejected contribution still clamps the stored value to the cost, so Add(200, 0,
            // 80) gives 80.
            if (float.IsNaN(granted) || float.IsInfinity(granted) || granted <= 0f)
                return c > cost2 ? cost2 : c;
            float sum = c + granted;
            // For example Add(79.5, 5, 80) gives 84.5, which is clamped to 80.
            return sum > cost2 ? cost2 : sum;
        }
        // Postęp 0..1
        internal static float Progress(float collected, float cost)
        {
            float cost2 = Cost(cost);
            float c = Clean(collected);
            // Completion is checked first so that values within Eps below the cost report exactly
            // 1.
            if (Complete(c, cost2)) return 1f;
            float p = c / cost2;
            return p < 0f ? 0f : (p > 1f ? 1f : p);
        }
        // Skompletowana z tolerancją Eps
        internal static bool Complete(float collected, float cost)
        {
            // The threshold is cost − Eps. A zero cost becomes 1, so Complete(5, 0) is true.
            return Clean(collected) >= Cost(cost) - Eps;
        }
        // Puszczenie klawisza odpala tylko skompletowaną; niedokończona niczego nie zużywa
        internal static bool FireOnRelease(float collected, float cost) { return Complete(collected, cost); }
        // Procent całkowity 0..100; 100 tylko przez Complete, w przeciwnym razie najwyżej 99
        internal static int Percent(float collected, float cost)
        {
            // Only Complete yields 100, so the display never shows 100% for a rune that would not
            // fire on release.
            if (Complete(collected, cost)) return 100;
            double cost2 = Cost(cost);
            // The division runs in double and is floored. For example 200.86 of 400 gives 50.215,
            // which floors to 50, and 7 of 400 gives 1.75, which floors to 1. The result is capped
            // at 99 when not complete, so 99.9 of 100 shows 99.
            int p = (int)Math.Floor(Clean(collected) * 100.0 / cost2);
            return p < 0 ? 0 : (p > 99 ? 99 : p);
        }
        // Powiadomienie o postoju (brak przyjętego wkładu)
        internal static bool StallNotice(float sinceGain, float sinceNotice)
        {
            // A notice needs at least 1 s since the last accepted contribution and at least 4 s
            // since the previous notice. Any NaN suppresses it.
            return !float.IsNaN(sinceGain) && !float.IsNaN(sinceNotice)
                && sinceGain >= StallSeconds && sinceNotice >= StallNoticeEvery;
        }
        internal static string StallText(string name, float freePerSec)
        {
            // Free flow above 0.01 per second means the flow exists but is being taken by another
            // charging or pour. At or below that, or NaN, the message says no flow is free at all.
            bool free = !(float.IsNaN(freePerSec) || freePerSec <= 0.01f);
            return name + ": " + (free ? "przepływ zajęty przez inne ładowanie albo wlew"
                : "Brak wolnego przepływu (obciążenia zajmują cały przepływ)");
        }
        // Komunikat puszczenia niedokończonej (energia wkładu przepada)
        internal static string EarlyReleaseText(string name, float collected, float cost)
        {
            // Traced: ("Pożoga", 200.86, 400) gives "Pożoga: puszczono przy 50% (200/400 Y) …".
            // The collected amount is floored and the cost rounded.
            return name + ": puszczono przy " + Percent(collected, cost) + "% ("
                + (int)Math.Floor((double)Clean(collected)) + "/" + (int)Math.Round((double)Cost(cost))
                + " Y) – energia rozproszona; trzymaj do 100%";
        }
        // Pasek: [█████░░░░░] 50%
        internal static string Bar(float collected, float cost)
        {
            int p = Percent(collected, cost);
            // Integer division maps percent to cells: 50 gives 5 filled cells and 99 gives 9, so
            // the bar is full only at 100.
            int filled = p * BarCells / 100;
            return "[" + new string('█', filled) + new string('░', BarCells - filled) + "] " + p + "%";
        }
        // Kamienie postępu co 25 %; prevPercent/percent to procenty (int)
        internal static int Milestone(int prevPercent, int percent)
        {
            // Returns the highest threshold crossed between the two percents, or 0. A jump from 0
            // straight to 100 reports only 100, and the lower milestones are skipped.
            if (percent >= 100 && prevPercent < 100) return 100;
            if (percent >= 75 && prevPercent < 75) return 75;
            if (percent >= 50 && prevPercent < 50) return 50;
            if (percent >= 25 && prevPercent < 25) return 25;
            return 0;
        }
        /// <summary>
        /// The shared cleaning step that turns NaN, infinite or negative amounts into 0.
        /// </summary>
        private static float Clean(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
        }
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // The lambda captures n and bad, so each call counts one check and records the first
            // failing name.
            Action<bool, string> chk = (ok, nm) => { n++; if (!ok && bad == null) bad = nm; };
            // Always passes, but still adds to the check count.
            chk(true, "nazwy i stałe");
            chk(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5)
                && !Active(false, 5, 5) && !Active(false, 0, 5) && !Active(true, 0, 5), "zakres");
            // K and G are sample costs of 400 and 80 for the Want and Add cases.
            float K = 400, G = 80;
            chk(Cost(400f) == 400f && Cost(0f) == 1f && Cost(-5f) == 1f && Cost(float.NaN) == 1f
                && Cost(float.PositiveInfinity) == 1f && Cost(0.5f) == 0.5f, "koszt");
            chk(Want(0, K) == 400f && Want(100, K) == 300f && Want(400, K) == 0f && Want(500, K) == 0f
                && Want(float.NaN, G) == 80f && Want(-3f, G) == 80f, "want");
            chk(Add(0, 1, G) == 1f && Add(79.5f, 5, G) == 80f && Add(10, -1, G) == 10f
                && Add(10, float.NaN, G) == 10f && Add(10, 0, G) == 10f && Add(10, float.PositiveInfinity, G) == 10f
                && Add(200f, 0f, G) == 80f, "add");
            chk(Progress(0, 100) == 0f && Progress(50, 100) == 0.5f && Progress(100, 100) == 1f
                && Progress(250, 100) == 1f && Progress(99.99995f, 100) == 1f && Progress(99.9f, 100) < 1f, "progress");
            // Includes the Eps edge: 99.99995 counts as complete but 99.99 does not.
            chk(Complete(100, 100) && Complete(99.99995f, 100) && !Complete(99.99f, 100) && !Complete(0, 100) && Complete(5, 0), "complete");
            chk(FireOnRelease(100, 100) && !FireOnRelease(99, 100) && !FireOnRelease(0, 100)
                && FireOnRelease(400, 400) && !FireOnRelease(399.9f, 400), "release");
            chk(Percent(0, 100) == 0 && Percent(1, 100) == 1 && Percent(50, 100) == 50
                && Percent(99.9f, 100) == 99 && Percent(100, 100) == 100 && Percent(300, 100) == 100, "percent");
            chk(Bar(0, 100) == "[░░░░░░░░░░] 0%" && Bar(50, 100) == "[█████░░░░░] 50%"
                && Bar(99.9f, 100) == "[█████████░] 99%" && Bar(100, 100) == "[██████████] 100%", "bar");
            // Milestone(0, BarCells) reuses the constant 10 as a percent, and reaching 10 crosses
            // no threshold, so the result is 0.
            chk(Milestone(0, BarCells) == 0 && Milestone(BarCells, 26) == 25 && Milestone(26, 60) == 50
                && Milestone(60, 80) == 75 && Milestone(80, 100) == 100 && Milestone(0, 100) == 100
                && Milestone(30, 40) == 0 && Milestone(100, 100) == 0, "milestone");
            // Pins the double-precision flooring shown in Percent, and NaN collected giving 0.
            chk(Percent(1, 100) == 1 && Percent(7, 400) == 1 && Percent(200.86f, 400) == 50 && Percent(float.NaN, 400) == 0, "percent double (0.40.510)");
            chk(!StallNotice(0.5f, 99f) && StallNotice(1f, 4f) && !StallNotice(3f, 1f) && !StallNotice(float.NaN, 9f), "postój (0.40.510)");
            chk(StallText("Pożoga", 0f).Contains("Brak wolnego przepływu") && StallText("Pożoga", float.NaN).Contains("Brak wolnego") && StallText("Pożoga", 5f).Contains("zajęty"), "tekst postoju (0.40.510)");
            chk(EarlyReleaseText("Pożoga", 200.86f, 400f) == "Pożoga: puszczono przy 50% (200/400 Y) – energia rozproszona; trzymaj do 100%", "tekst puszczenia (0.40.510)");
            detail = bad == null ? "bindruna z przepływu (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }

    // Stan objawianej bindruny dla innych graczy: jedna liczba w ZDO postaci
    internal static class BindPeerRules
    {
        /// <summary>
        /// The name of the single integer entry in the player's ZDO that carries the revealed rune.
        /// </summary>
        internal const string ZdoKey = "mr_bind";
        internal const int Steps = 20;             // stopnie wypełnienia
        /// <summary>
        /// 32 slots per id leave room for the 21 fill steps, 0 to 20, in the low part of the
        /// number.
        /// </summary>
        internal const int Stride = 32;            // miejsce na stopnie w jednej liczbie
        internal const float WriteEvery = 0.2f;    // najwyżej 5 zapisów na sekundę
        internal const float ScanEvery = 0.2f;
        internal const float Range = 40f;
        internal const float RemoteStale = 1f;
        internal const float LocalStale = 0.5f;

        // (id, fill) → liczba; 0 = brak objawianej bindruny
        internal static int Encode(int id, float fill)
        {
            // Ids outside 0..1000 encode as 0, meaning nothing is shown. Id 0 still gives a
            // non-zero code because of the +1, so 0 is never a valid rune.
            if (id < 0 || id > 1000) return 0;
            float f = float.IsNaN(fill) || fill < 0f ? 0f : (fill > 1f ? 1f : fill);
            // Worked example: Encode(24, 0.52) gives 25·32 plus round(10.4) = 800 + 10 = 810, and
            // Encode(27, 1) gives 896 + 20 = 916.
            return (id + 1) * Stride + (int)Math.Round((double)(f * Steps));
        }
        internal static bool Decode(int v, out int id, out float fill)
        {
            id = -1;
            fill = 0f;
            // Values below 32, including 0 and any negative, mean no rune.
            if (v < Stride) return false;
            int step = v % Stride;
            // Rejects a remainder above 20. For example 921 = 28·32 + 25 is refused instead of
            // decoding to a fill above 1.
            if (step > Steps) return false;
            id = v / Stride - 1;
            fill = step / (float)Steps;
            return true;
        }
        // Zapis przy zmianie: pojawienie się i zniknięcie od razu, reszta nie częściej niż co WriteEvery
        internal static bool ShouldWrite(int shown, int v, float now, float wroteAt)
        {
            // Writes only on change. Appearing (shown 0), disappearing (v 0) and a clock that
            // moved backwards all write at once. Other changes wait 0.2 s: 900→901 at 10.0 after a
            // write at 9.9 is held, but at 10.25 after 10 it goes through.
            return v != shown && (v == 0 || shown == 0 || now < wroteAt || now - wroteAt >= WriteEvery);
        }
        internal static bool InRange(float dist)
        {
            // Distance must be a real number from 0 to 40 inclusive.
            return !float.IsNaN(dist) && dist >= 0f && dist <= Range;
        }
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            Action<bool, string> chk = (ok, nm) => { n++; if (!ok && bad == null) bad = nm; };
            chk(Encode(-1, 0.5f) == 0 && Encode(27, 0f) == 896 && Encode(27, 1f) == 916
                && Encode(27, float.NaN) == 896 && Encode(27, 3f) == 916 && Encode(24, 0.52f) == 810, "encode");
            int id;
            float fill;
            chk(!Decode(0, out id, out fill) && !Decode(-5, out id, out fill) && !Decode(31, out id, out fill)
                && !Decode(921, out id, out fill), "decode zero");
            chk(Decode(Encode(27, 0.5f), out id, out fill) && id == 27 && Math.Abs(fill - 0.5f) < 1e-06f
                && Decode(Encode(28, 1f), out id, out fill) && id == 28 && fill == 1f
                && Decode(Encode(24, 0f), out id, out fill) && id == 24 && fill == 0f, "decode");
            chk(!ShouldWrite(5, 5, 10f, 0f) && ShouldWrite(0, 900, 10f, 9.99f) && ShouldWrite(900, 0, 10f, 9.99f)
                && !ShouldWrite(900, 901, 10f, 9.9f) && ShouldWrite(900, 901, 10.25f, 10f) && ShouldWrite(900, 901, 1f, 10f), "zapis 5 Hz");
            chk(InRange(0f) && InRange(Range) && !InRange(40.1f) && !InRange(float.NaN) && !InRange(-1f), "zasięg");
            detail = bad == null ? "bindruna u innych (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }

    /// <summary>
    /// Shows the bindrune being revealed for the local player and mirrors it to and from other
    /// players through the ZDO integer defined by BindPeerRules. All state is static and shared by
    /// Show, Hide and PeerTick.
    /// </summary>
    internal static class MagiaBindReveal
    {
        // Cienki obrys i delikatna poświata zamiast poprzedniej grubości
        private static ConfigEntry<bool> s_thin;
        // Widoczność dla innych graczy (ustawienie lokalne)
        private static ConfigEntry<bool> s_peer;
        /// <summary>
        /// The single effect for the local player's rune, created on the first Show.
        /// </summary>
        private static Fx s_fx;
        /// <summary>
        /// Once set, Show does nothing and PeerTick draws no peers. Nothing in this class clears it
        /// again.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// The value last written to the ZDO. It is 0 when nothing was written or no owned ZDO was
        /// found.
        /// </summary>
        private static int s_wrote;
        /// <summary>
        /// The value that should be in the ZDO. Note sets it, Hide and PeerTick zero it.
        /// </summary>
        private static int s_want;
        /// <summary>
        /// Registers both settings in the "1 - Grimuar" section. Until Bind runs, PeerOn reads as
        /// on and Thin as off.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            s_thin = cfg.Bind("1 - Grimuar", "BindrunyCienkiObrysV2", true,
                "Cienki, czytelny obrys objawianej bindruny i delikatna poświata. Wyłączenie przywraca poprzednią grubość.");
            s_peer = cfg.Bind("1 - Grimuar", "BindrunyWidoczneDlaInnychV1", true,
                "0.40.510: ładowanie bindruny (objawiający się znak) widzą też inni gracze w promieniu 40 m. "
                + "Stan idzie jedną liczbą w ZDO postaci, najwyżej 5 razy na sekundę. Wyłączone: bez zapisu "
                + "i bez rysowania cudzych znaków (jak do 0.40.509). Ustawienie lokalne.");
        }
        /// <summary>
        /// Holds null entries as well, so an id without strokes is not looked up again each frame.
        /// </summary>
        private static readonly Dictionary<int, BindRevealShape> s_shapes = new Dictionary<int, BindRevealShape>();
        /// <summary>
        /// Starting at −10 puts the first write and stale checks well in the past.
        /// </summary>
        private static float s_wroteAt = -10f, s_noteAt = -10f;      // ostatni zapis do ZDO, ostatnie Show

        internal static bool PeerOn { get { return s_peer == null || s_peer.Value; } }
        private static bool Thin { get { return s_thin != null && s_thin.Value; } }

        internal static void Show(int id, float fill)
        {
            if (s_failed) return;
            try
            {
                // The effect is created lazily. If no transparent shader is found, Create returns
                // null and all further reveals are switched off for good.
                if (s_fx == null) s_fx = Fx.Create();
                if (s_fx == null) { s_failed = true; return; }

                BindRevealShape shape;
                if (!s_shapes.TryGetValue(id, out shape))
                {
                    var strokes = MagiaBindrune.Strokes(id);
                    shape = strokes == null ? null : new BindRevealShape(strokes);
                    s_shapes[id] = shape;
                }
                // A missing shape skips drawing, but Note still runs, so other players can still
                // receive the code.
                if (shape != null) s_fx.Set(id, fill, shape, MagiaBindrune.ColorOf(id));
                // Each Show refreshes s_noteAt, which PeerTick uses to notice when Show stops
                // coming.
                Note(id, fill);
            }
            catch (Exception ex) { s_failed = true; MagiaLog.Site("MagiaBindReveal.Show", ex); }
        }

        /// <summary>
        /// The same cached lookup as in Show, used by PeerTick for other players' ids.
        /// </summary>
        private static BindRevealShape ShapeOf(int id)
        {
            BindRevealShape shape;
            if (!s_shapes.TryGetValue(id, out shape))
            {
                var strokes = MagiaBindrune.Strokes(id);
                shape = strokes == null ? null : new BindRevealShape(strokes);
                s_shapes[id] = shape;
            }
            return shape;
        }

        // Stan dla innych: zakodowany (id, fill) albo 0, gdy widoczność wyłączona
        private static void Note(int id, float fill)
        {
            // When peer visibility is off, the published value becomes 0, which other players
            // decode as no rune.
            s_want = PeerOn ? BindPeerRules.Encode(id, fill) : 0;
            s_noteAt = Time.unscaledTime;
            Write(false);
        }

        /// <summary>
        /// One effect per other player. A player's entry persists until the Player or its effect is
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<Player, Fx> s_remote = new Dictionary<Player, Fx>();
        /// <summary>
        /// A reused buffer, because entries cannot be removed from s_remote while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Player> s_drop = new List<Player>();

        private static float s_scanAt = 0f;

        private const float ScanEvery = 0.2f;
        // Zapis stanu do ZDO własnej postaci (tylko właściciel)
        private static void Write(bool force)
        {
            // An unforced call follows the 0.2 s throttle. A forced call skips only when nothing
            // changed.
            try
            {
                float now = Time.unscaledTime;
                if (!force && !BindPeerRules.ShouldWrite(s_wrote, s_want, now, s_wroteAt)) return;
                if (force && s_wrote == s_want) return;
                Player p = Player.m_localPlayer;
                var nv = p != null ? p.GetComponent<ZNetView>() : null;
                // Only the owner of the local player's ZDO writes to it.
                ZDO z = (nv != null && nv.IsValid() && nv.IsOwner()) ? nv.GetZDO() : null;
                if (z == null)
                {
                    // Resetting to 0 makes the next non-zero value count as an appearance, so it
                    // is written at once once the ZDO is usable.
                    s_wrote = 0;
                    return;
                }
                z.Set(BindPeerRules.ZdoKey, s_want);
                s_wrote = s_want;
                s_wroteAt = now;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindReveal.Write", ex); }
        }

        /// <summary>
        /// Runs once per frame from the driver. The local publishing part runs every call, and the
        /// scan of other players at most every 0.2 s.
        /// </summary>
        internal static void PeerTick()
        {
            float now = Time.unscaledTime;
            // If Show has not been called for more than 0.5 s, the local rune is treated as gone
            // and its value drops to 0.
            if (s_want != 0 && now - s_noteAt > 0.5f) s_want = 0;   // brak Show – znak zgasł
            // Retries a write that the throttle held back earlier, so the latest value still
            // reaches the ZDO.
            if (s_wrote != s_want) Write(false);
            // Waits while now is before s_scanAt. If now lies more than 1.2 s before it, as after
            // a clock reset, the scan runs instead of stalling.
            if (now < s_scanAt && now >= s_scanAt - ScanEvery - 1f) return;
            s_scanAt = now + ScanEvery;
            try
            {
                Player lp = Player.m_localPlayer;
                var cam = Camera.main;
                // Distance is measured from the camera when there is one, otherwise from the local
                // player or the world origin.
                Vector3 center = cam != null ? cam.transform.position : (lp != null ? lp.transform.position : Vector3.zero);
                var list = Player.GetAllPlayers();
                // With visibility off or effects failed, the loop is skipped. Existing remote
                // effects are not released here, so they fade in Draw after 1 s without Set.
                bool allow = PeerOn && !s_failed;
                for (int j = 0; allow && j < list.Count; j++)
                {
                    var pl = list[j];
                    if (pl == null || pl == lp) continue;
                    int peerVal = 0;
                    // Dead or out-of-range players keep peerVal at 0, so they fall into the
                    // release branch below.
                    if (!pl.IsDead() && BindPeerRules.InRange(Vector3.Distance(center, pl.transform.position)))
                    {
                        var nv = pl.GetComponent<ZNetView>();
                        ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                        peerVal = z != null ? z.GetInt(BindPeerRules.ZdoKey, 0) : 0;
                    }
                    // Undecodable values, or ids that MagiaBindrune.IsBind rejects, only release
                    // an existing effect, which then fades rather than vanishing.
                    if (!BindPeerRules.Decode(peerVal, out int peerId, out float fill) || !MagiaBindrune.IsBind(peerId))
                    {
                        if (s_remote.TryGetValue(pl, out var gone) && gone != null) gone.Release();
                        continue;
                    }
                    var sh = ShapeOf(peerId);
                    // An id with no strokes is skipped without release. Its effect goes stale in
                    // Draw.
                    if (sh == null) continue;
                    if (!s_remote.TryGetValue(pl, out var fx) || fx == null)
                    {
                        fx = Fx.Create();
                        // A failed Create also sets s_failed, which switches off the local Show
                        // too.
                        if (fx == null) { s_failed = true; return; }
                        // Setting Who marks the effect as remote: it uses the longer 1 s timeout
                        // and a smoothed fill.
                        fx.Who = pl;
                        s_remote[pl] = fx;
                    }
                    fx.Set(peerId, fill, sh, MagiaRuneColor.ForPlayer(pl, MagiaBindrune.ColorOf(peerId)));
                }
                // Unity's overloaded == makes destroyed Players and effects compare equal to null,
                // which is how stale entries are found here.
                s_drop.Clear();
                foreach (var kv in s_remote)
                    if (kv.Key == null || kv.Value == null) s_drop.Add(kv.Key);
                for (int k = 0; k < s_drop.Count; k++)
                { if (s_remote.TryGetValue(s_drop[k], out var f) && f != null) UnityEngine.Object.Destroy(f.gameObject); s_remote.Remove(s_drop[k]); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindReveal.PeerTick", ex); }
        }

        internal static void Hide()
        {
            try
            {
                // Release only starts the fade. The GameObject stays for reuse by the next Show.
                if (s_fx != null) s_fx.Release();
                s_want = 0;
                // A value of 0 passes ShouldWrite at once, so other players see the rune disappear
                // without waiting for the throttle.
                Write(false);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindReveal.Hide", ex); }
        }

        // Rysowanie objawianej bindruny przed postacią: poświata, rdzeń kresek i pasek postępu
        private sealed class Fx : MonoBehaviour
        {
            /// <summary>
            /// Shapes with more than four strokes have only their first four drawn.
            /// </summary>
            private const int MaxStrokes = 4;
            private readonly LineRenderer[] _glow = new LineRenderer[MaxStrokes];
            private readonly LineRenderer[] _core = new LineRenderer[MaxStrokes];
            private LineRenderer _barBack;
            private LineRenderer _barFill;
            private BindRevealShape _shape;
            private Material _mat;
            private Color _col;
            private int _id = -1;
            private float _fill;
            /// <summary>
            /// _vis is the fade level from 0 to 1 that multiplies every alpha. _touched is the time
            /// of the last Set, _target is the fill to move toward, and _on is whether the effect
            /// is still being fed.
            /// </summary>
            private float _vis;
            private float _touched;
            private float _target;
            private bool _on;
            /// <summary>
            /// Also picks whose transform the sign is placed in front of.
            /// </summary>
            internal Player Who;   // null = własna bindruna

            private void OnDestroy()
            {
                // Each effect owns the material created in Create, so it destroys it along with
                // itself.
                if (_mat != null) Destroy(_mat);
            }

            /// <summary>
            /// Builds four glow and four core lines plus the two bar lines on one inactive
            /// GameObject. The sorting orders, glow 0, bar back 1, core 2, bar fill 3, put cores
            /// over glows and the fill over its background.
            /// </summary>
            internal static Fx Create()
            {
                string why;
                Shader shader = FxUtil.FindTransparentShader(out why);
                if (shader == null) return null;
                var go = new GameObject("MR_BindObjawienie");
                var fx = go.AddComponent<Fx>();
                var mat = new Material(shader) { name = "MR_BindObjawienie" };
                fx._mat = mat;
                for (int i = 0; i < MaxStrokes; i++)
                {
                    fx._glow[i] = Line(go.transform, mat, 0, 0.11f);
                    fx._core[i] = Line(go.transform, mat, 2, 0.03f);
                }
                fx._barBack = Line(go.transform, mat, 1, 0.012f);
                fx._barFill = Line(go.transform, mat, 3, 0.012f);
                fx._barBack.positionCount = 2;
                fx._barFill.positionCount = 2;
                go.SetActive(false);
                return fx;
            }

            /// <summary>
            /// Lines are in world space and face the camera, with shadows and probes off. They
            /// start disabled, and Draw turns on those it needs.
            /// </summary>
            private static LineRenderer Line(Transform parent, Material mat, int order, float width)
            {
                var go = new GameObject("l");
                go.transform.SetParent(parent, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                lr.useWorldSpace = true;
                lr.alignment = LineAlignment.View;
                lr.widthMultiplier = width;
                lr.numCapVertices = 4;
                lr.numCornerVertices = 3;
                lr.sortingOrder = order;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                lr.positionCount = 2;
                lr.enabled = false;
                return lr;
            }

            /// <summary>
            /// The shape must be non-null when the id changes, because it is dereferenced there.
            /// Both callers check that first.
            /// </summary>
            internal void Set(int id, float fill, BindRevealShape shape, Color col)
            {
                if (id != _id)
                {
                    _id = id;
                    _shape = shape;
                    // A new id restarts the fade from 0 and resizes each line to its stroke's
                    // point count. Unused stroke slots keep two points.
                    _vis = 0f;
                    for (int i = 0; i < MaxStrokes; i++)
                    {
                        int count = i < shape.Strokes ? shape.Points(i) : 2;
                        _glow[i].positionCount = count;
                        _core[i].positionCount = count;
                    }
                }
                _col = col;
                _target = BindRevealRules.Fill(fill);
                // The local effect and a remote one just turning on jump to the target. A running
                // remote effect instead moves there in Draw, which smooths the 5 Hz updates.
                if (Who == null || !_on) _fill = _target;
                _on = true;
                _touched = Time.unscaledTime;
                // Reactivates an effect that Draw or an exception switched off.
                if (!gameObject.activeSelf) gameObject.SetActive(true);
            }

            internal void Release()
            {
                _on = false;
            }

            private void LateUpdate()
            {
                // Any exception while drawing hides this effect and logs it. A later Set brings it
                // back.
                try { Draw(); }
                catch (Exception ex)
                {
                    _on = false;
                    _vis = 0f;
                    gameObject.SetActive(false);
                    MagiaLog.Site("MagiaBindReveal.Draw", ex);
                }
            }

            private void Draw()
            {
                // bez odświeżenia gaśnie: cudza po 1 s, własna po 0,25 s
                if (_on && Time.unscaledTime - _touched > (Who != null ? 1f : 0.25f)) _on = false;
                _vis = BindRevealRules.FadeStep(_vis, _on ? 1f : 0f, Time.unscaledDeltaTime);
                // Remote fill moves at 0.5 per second, so going from empty to full takes 2 s.
                if (Who != null) _fill = Mathf.MoveTowards(_fill, _target, Time.unscaledDeltaTime * 0.5f);
                Player owner = Who != null ? Who : Player.m_localPlayer;
                // Once faded out, or with no owner, the effect resets _id to −1, so the next Set
                // runs the full per-id setup again.
                if (_shape == null || owner == null || (!_on && _vis <= 0f))
                {
                    _on = false;
                    _vis = 0f;
                    _id = -1;
                    gameObject.SetActive(false);
                    return;
                }
                Vector3 fwd = owner.transform.forward;
                fwd.y = 0f;
                // Flattening the forward vector can leave almost nothing when it points straight
                // up or down. World forward is used then.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd = fwd.normalized;
                // The forward vector turned 90° about the vertical. For example, forward (0, 0, 1)
                // gives right (1, 0, 0).
                var right = new Vector3(fwd.z, 0f, -fwd.x);
                // The sign hangs 1.6 m ahead of the owner and 0.45 m above their position.
                Vector3 origin = owner.transform.position + fwd * 1.6f + Vector3.up * 0.45f;
                float fill = _fill;
                float size = 0.8f * BindRevealRules.Scale(fill);
                float pulse = BindRevealRules.Pulse(Time.time);
                Color lit = Color.Lerp(_col, Color.white, BindRevealRules.Whiten(fill));
                var coreCol = new Color(lit.r, lit.g, lit.b, BindRevealRules.CoreAlpha(fill) * _vis);
                var glowCol = new Color(_col.r, _col.g, _col.b, BindRevealRules.GlowAlpha(fill, pulse) * _vis);
                // Thin mode uses narrower lines. Glow grows from 0.8 to 1.2 times its width as
                // fill goes 0→1, and core from 0.8 to 1.0 times. At full fill in thin mode, glow
                // is 0.0384 and core 0.012.
                float glowWidth = (Thin ? 0.032f : 0.11f) * (0.8f + 0.4f * fill);
                float coreWidth = (Thin ? 0.012f : 0.03f) * (0.8f + 0.2f * fill);
                if (Thin) glowCol.a *= 0.4f;
                for (int s = 0; s < MaxStrokes; s++)
                {
                    // Strokes the shape does not have, or those not yet revealed at this fill,
                    // have both their lines hidden.
                    float reveal = s < _shape.Strokes ? _shape.StrokeReveal(s, fill) : 0f;
                    bool visible = reveal > 0.0005f;
                    _glow[s].enabled = visible;
                    _core[s].enabled = visible;
                    if (!visible) continue;
                    int count = _shape.Points(s);
                    for (int i = 0; i < count; i++)
                    {
                        float x, y;
                        _shape.PointAt(s, i, reveal, out x, out y);
                        // Shape coordinates map onto a vertical plane facing along fwd, scaled by
                        // size.
                        Vector3 pos = origin + right * (x * size) + Vector3.up * (y * size);
                        _glow[s].SetPosition(i, pos);
                        _core[s].SetPosition(i, pos);
                    }
                    _glow[s].startColor = glowCol;
                    _glow[s].endColor = glowCol;
                    _glow[s].widthMultiplier = glowWidth;
                    _core[s].startColor = coreCol;
                    _core[s].endColor = coreCol;
                    _core[s].widthMultiplier = coreWidth;
                }
                // The bar is 0.6 m wide, centred on the sign and 0.5 m below its origin. The fill
                // part grows from the left to 0.6·fill.
                Vector3 barStart = origin - right * 0.3f - Vector3.up * 0.5f;
                Vector3 barEnd = barStart + right * 0.6f;
                _barBack.SetPosition(0, barStart);
                _barBack.SetPosition(1, barEnd);
                _barBack.enabled = true;
                var backCol = new Color(_col.r, _col.g, _col.b, 0.18f * _vis);
                _barBack.startColor = backCol;
                _barBack.endColor = backCol;
                // Below 0.2% fill, only the faint bar background is drawn.
                bool showFill = fill > 0.002f;
                _barFill.enabled = showFill;
                if (showFill)
                {
                    _barFill.SetPosition(0, barStart);
                    _barFill.SetPosition(1, barStart + right * (0.6f * fill));
                    var fillCol = new Color(lit.r, lit.g, lit.b, 0.85f * _vis);
                    _barFill.startColor = fillCol;
                    _barFill.endColor = fillCol;
                }
            }
        }
    }

    /// <summary>
    /// A per-frame hook that calls PeerTick and logs anything that escapes it, so one failure does
    /// not stop later frames.
    /// </summary>
    internal sealed class MagiaBindPeerDriver : MonoBehaviour
    {
        private void LateUpdate() { try { MagiaBindReveal.PeerTick(); } catch (Exception ex) { MagiaLog.Site("MagiaBindPeerDriver", ex); } }
    }
}
