/*
 * Runs a one-shot set of in-game self-checks once the object database and network scene exist,
 * launching the RunChecks coroutine on the plugin instance. Check, CheckGfx, CheckPl and
 * SmokeCrash write PASS, FAIL or SKIP lines into a shared StringBuilder report and update static
 * counters and the failure list. CheckGfx and CheckPl turn a failure into a skip on a headless
 * host or when the mod's texts are English, and SkipNote summarises those skips. Each private
 * predicate feeds fixed inputs to one rule set (pillar radii, refunds, pool restore, glyph sizes,
 * dispel slots, reflection shapes) and returns one bool, sometimes with a detail string. Start
 * attempts are capped per session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using RuneOfLaguz;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private static int s_siteRuns580;

        /// <summary>
        /// When true, RunOnce and TickReady do nothing.
        /// </summary>
        private static bool s_ran;
        /// <summary>
        /// s_checks counts every recorded check, including skips and crashes. s_skipped counts all
        /// skips, and s_skippedLang counts the English-text subset, so their difference is the
        /// number of hardware skips.
        /// </summary>
        private static int s_checks, s_skipped, s_skippedLang;   // 0.34.10: pominięcia z powodu angielskich tekstów
        /// <summary>
        /// TickReady starts the tests only while this is set.
        /// </summary>
        internal static bool Requested;
        /// <summary>
        /// Counts coroutine launches for the session. RunOnce compares it with MaxDeadStarts.
        /// </summary>
        private static int s_starts;
        /// <summary>
        /// The third launch logs a warning and still runs. Any later RunOnce call returns before
        /// starting.
        /// </summary>
        internal const int MaxDeadStarts = 3;
        private static int s_geboRuns;

        /// <summary>
        /// A disabled feature always passes. An enabled one needs its scope on and a non-null
        /// config entry set to true. For example, (on=true, scopeOn=true, cfg=false) gives false.
        /// </summary>
        private static bool KeyOk(bool on, bool scopeOn, ConfigEntry<bool> cfg)
        {
            return !on || (scopeOn && cfg != null && cfg.Value);
        }

        /// <summary>
        /// Treated as headless when there is no graphics device or when the network instance
        /// reports a dedicated server.
        /// </summary>
        internal static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                                      || (ZNet.instance != null && ZNet.instance.IsDedicated());

        /// <summary>
        /// Meant to be polled. It waits until both ObjectDB and ZNetScene instances exist, because
        /// the checks look up game prefabs and data.
        /// </summary>
        internal static void TickReady()
        {
            if (Requested && !s_ran && ObjectDB.instance != null && ZNetScene.instance != null)
                RunOnce();
        }

        public static void RunOnce()
        {
            // A missing plugin instance means there is nothing to host the coroutine.
            if (s_ran || MagiaRunicznaPlugin.Instance == null) return;
            if (s_starts >= MaxDeadStarts) return;
            // Pre-increment: on the third call s_starts becomes 3, so the warning fires exactly
            // once and this launch still proceeds.
            if (++s_starts == MaxDeadStarts)
                MagiaRunicznaPlugin.Log?.LogWarning("SMOKE: " + MaxDeadStarts + " próby uruchomienia nie weszły w testy (błąd ładowania kodu testów – patrz błąd wyżej); dalsze próby wstrzymane do końca sesji.");
            MagiaRunicznaPlugin.Instance.StartCoroutine(RunChecks());
        }

        /// <summary>
        /// Records an exception thrown by a whole group as one check and one failure. The listed
        /// text is cut to 90 characters plus an ellipsis, and the full exception goes to both logs.
        /// It returns 1 so callers can add it to a failure tally.
        /// </summary>
        private static int SmokeCrash(StringBuilder sb, string group, Exception ex)
        {
            s_checks++;
            var msg = "WYJĄTEK w grupie " + group + ": " + ex.GetType().Name + ": " + ex.Message;
            sb.AppendLine("[FAIL] " + msg);
            s_failed.Add(msg.Length > 90 ? msg.Substring(0, 90) + "…" : msg);
            MagiaLog.Site("MagiaSmokeTest.Group", ex);
            MagiaRunicznaPlugin.Log?.LogWarning("SMOKE: wyjątek w grupie '" + group + "': " + ex);
            return 1;
        }

        private static int CheckGfx(string name, bool ok, StringBuilder sb, bool core = true)
        {
            // Only a failing core check on a headless host becomes a skip. A pass, a non-headless
            // host or core=false falls through to an ordinary Check.
            if (ok || !Headless || !core) return Check(name, ok, sb);
            // A skip still counts as a check but returns 0, so it adds nothing to the failure
            // total.
            s_checks++;
            s_skipped++;
            sb.AppendLine("[SKIP] (serwer dedykowany bez grafiki/dźwięku) " + name);
            return 0;
        }

        // 0.34.10: teksty moda po angielsku – polskie napisy niesprawdzane, nie FAIL.
        private static int CheckPl(string name, bool ok, StringBuilder sb)
        {
            // Same pattern as CheckGfx, but gated on the mod language being English. It bumps
            // s_skippedLang as well, so SkipNote can split the two kinds of skip.
            if (ok || !MagiaLang.En) return Check(name, ok, sb);
            s_checks++;
            s_skipped++;
            s_skippedLang++;
            sb.AppendLine("[SKIP] (teksty moda po angielsku – polskie napisy niesprawdzane) " + name);
            return 0;
        }

        private static string SkipNote()
        {
            // Example: 5 skips with 2 from language give "3 na serwerze dedykowanym, 2 przy
            // tekstach EN". With no skips the result is an empty string.
            int hw = s_skipped - s_skippedLang;
            string tail = hw > 0 ? hw + " na serwerze dedykowanym" : "";
            if (s_skippedLang > 0) tail += (tail.Length > 0 ? ", " : "") + s_skippedLang + " przy tekstach EN";
            return tail;
        }

        // 0.34.14: wzorzec Harmony (prefiks/postfiks/transpiler/finalizer) zarejestrowany przez KONKRETNĄ
        // metodę moda na danym celu – tyle mierzy inwentarz hookPatch, żaden cel globalny.
        private static bool PatchedBy(System.Reflection.MethodBase target, System.Type owner, string method)
        {
            // A null target or owner, or a method with no Harmony patch info, counts as not
            // patched.
            if (target == null || owner == null) return false;
            HarmonyLib.Patches ps = HarmonyLib.Harmony.GetPatchInfo(target);
            if (ps == null) return false;
            // All four patch kinds are scanned. A match needs both the declaring type and the
            // method name, so a same-named method on another class does not count.
            foreach (var list in new[] { ps.Prefixes, ps.Postfixes, ps.Transpilers, ps.Finalizers })
                if (list != null)
                    foreach (HarmonyLib.Patch p in list)
                        if (p != null && p.PatchMethod != null && p.PatchMethod.DeclaringType == owner
                            && p.PatchMethod.Name == method) return true;
            return false;
        }

        /// <summary>
        /// Names in the failure list are cut to 60 characters plus an ellipsis, while the report
        /// line keeps the full name.
        /// </summary>
        private static int Check(string name, bool ok, StringBuilder sb)
        {
            s_checks++;
            sb.AppendLine((ok ? "[PASS] " : "[FAIL] ") + name);
            if (!ok) s_failed.Add(name.Length > 60 ? name.Substring(0, 60) + "…" : name);
            return ok ? 0 : 1;
        }

        // 0.38.15: zdarzenie-ślot rozkładu damage-dispel (MagiaDispelHold.HoldSlot): pierwszy ok,
        // duplikat = wspólne zdarzenie, reset zostawia świeżą linię.
        internal static bool DispelSlotOk()
        {
            // Because the chain uses &&, it stops at the first step whose return value or
            // accumulator differs. The expected values are 2 for a first hit, 1 for the same key
            // with a repeated event, and 0 for another key, which leaves Acc unchanged.
            MagiaDispelHold.HoldSlot s = new MagiaDispelHold.HoldSlot();
            bool okPair =
                   s.Advance("Kenaz", 7, 100, 5f, 0.5f, 1.5f) == 2 // 1. uderzenie
                && s.Advance("Kenaz", 7, 101, 5f, 0.5f, 1.5f) == 1 // 2. uderzenie: to samo wspólne
                && Mathf.Approximately(s.Acc, 1.0f)                // (101) zdarzenie = JEDNO rozłożenie
                && s.Advance("Fehu", 9, 101, 4f, 0.5f, 1.5f) == 0  // inne zarzewie – osobna linia sum
                && Mathf.Approximately(s.Acc, 1.0f)
                && s.Advance("Kenaz", 8, 102, 5f, 0.5f, 1.5f) == 2 // nowa chwila wspólnego
                && Mathf.Approximately(s.Acc, 0.5f)
                && s.Advance("Fehu", 9, 103, 1f, 0.5f, 1.5f) == 2
                && s.Advance("Kenaz", 8, 110, 5f, 0.5f, 1.5f) == 2;
            // After Reset, the slot must have a null Key and a zero accumulator.
            s.Reset();
            return okPair && s.Key == null && s.Acc == 0f;
        }

        /// <summary>
        /// Validates the Laguz size tables end to end: the default hand and pillar rows, agreement
        /// with the RuneOfLaguz plugin's radius functions, the wheel minimum, the config key names,
        /// the PillarRune range, start and clamp values, and the height curve. Each failure returns
        /// false with a detail naming the step that broke.
        /// </summary>
        private static bool LaguzSizesOk(out string detail)
        {
            MagiaRuneId lg = MagiaRuneId.Laguz;
            int[] hand = MagiaHandLimits.RowHandDefault(lg), slup = MagiaHandLimits.RowPillarDefault(lg);
            if (hand == null || slup == null
                || string.Join(",", hand) != "8,11,14,17" || string.Join(",", slup) != "12,16,20,23")
            { detail = "domyślne tabele " + (hand == null ? "brak" : string.Join(",", hand))
                      + " | " + (slup == null ? "brak" : string.Join(",", slup)); return false; }
            // Both arrays are indexed by level minus one, covering levels 1 to 4.
            float[] hd = new float[4], pd = new float[4];
            for (int i = 1; i <= 4; i++)
            {
                hd[i - 1] = MagiaHandLimits.HandR(lg, i);
                pd[i - 1] = MagiaHandLimits.PillarR(lg, i, 0f);
                // Written as !(a < b) so that a NaN radius also fails.
                if (!(hd[i - 1] < pd[i - 1])) { detail = "ręka ≥ słup L" + i; return false; }
                if (!Mathf.Approximately(RuneOfLaguzPlugin.RadiusFor(i), pd[i - 1])) { detail = "RadiusFor L" + i; return false; }
                if (!Mathf.Approximately(RuneOfLaguzPlugin.HandRadiusFor(i), hd[i - 1])) { detail = "HandRadiusFor L" + i; return false; }
            }
            // minimum kółka = 3 m.
            var mn = RuneOfLaguzPlugin.RadiusMinWheel;
            if (mn == null || !Mathf.Approximately((float)mn.DefaultValue, 3f))
            { detail = "minimum kółka"; return false; }
            // The live config value, not the default, is used below, so the range checks follow
            // whatever minimum the user has set.
            float wm = mn.Value;
            // klucze konfiguracji nowe (V3Laguz) – wartości 0.42.0 nie nadpisują nowych domyślnych.
            string kh = MagiaHandLimits.RowHandCfgKey(lg), kp = MagiaHandLimits.RowPillarCfgKey(lg);
            if (kh != "KragZRekiPromienV3Laguz" || kp != "SlupPromienV2Laguz") { detail = "klucze " + kh + " / " + kp; return false; }
            PillarRune pr = PillarRune.All[lg];
            for (int i = 1; i <= 4; i++)
            {
                // The pillar range must run from the wheel minimum to the level's pillar radius. A
                // stored radius of 0 must clamp to that maximum, and 0.5 must clamp up to the
                // minimum.
                if (!Mathf.Approximately(pr.MinR(i), wm) || !Mathf.Approximately(pr.MaxR(i), pd[i - 1])) { detail = "zakres słupa L" + i; return false; }
                if (!Mathf.Approximately(pr.StartRadius(i), wm)) { detail = "start słupa L" + i + " = " + pr.StartRadius(i); return false; }
                if (!Mathf.Approximately(pr.ClampRadius(i, 0f), pd[i - 1])) { detail = "stary słup bez promienia L" + i; return false; }
                if (!Mathf.Approximately(pr.ClampRadius(i, 0.5f), wm)) { detail = "przycięcie dołu L" + i; return false; }
            }
            // 40 m → 15 m poziom IV, 10 m ⇒ 7.5 m (reguła √), 3 m = minimum.
            if (!Mathf.Approximately(RuneOfLaguzPlugin.HeightFor(40), 15f)
                || Mathf.Abs(RuneOfLaguzPlugin.HeightFor(10) - 7.5f) > 0.01f
                || Mathf.Abs(RuneOfLaguzPlugin.HeightFor(3) - 15f * Mathf.Sqrt(0.075f)) > 0.01f
                || Mathf.Abs(RuneOfLaguzPlugin.HeightFor(40f) - 15f) > 0.01f)
            { detail = "wysokość"; return false; }
            // 0.42.3 – domyślne kółka wchodzą w zakres słupa (patrz DefaultsSane).
            detail = "ręka 8/11/14/17, słup 12/16/20/23, minimum 3, mgła " + 6f;
            // detail is set to the success text before DefaultsSane runs, so a DefaultsSane
            // failure still reports that text.
            return MagiaHandLimits.DefaultsSane(out _);
        }

        // 0.42.3 – słup startuje od najmniejszego promienia, nie od domyślnej tabeli kół:
        // wyższe poziomy nie mają już martwego zakresu bez skutku.
        private static bool PillarStartsSmallOk(out string detail)
        {
            // For every rune and level, the start radius must equal the smallest allowed radius,
            // which is MaxR for fixed-radius runes and MinR otherwise. It must also not exceed the
            // value a zero radius clamps to.
            int n = 0;
            foreach (var kv in PillarRune.All)
            {
                PillarRune pr = kv.Value;
                for (int l = 1; l <= 4; l++)
                {
                    // hi is at least lo, so an inverted MinR/MaxR pair cannot produce a target
                    // below the minimum.
                    float lo = pr.MinR(l), hi = Mathf.Max(lo, pr.MaxR(l)), st = pr.StartRadius(l);
                    float least = pr.FixedRadius ? pr.MaxR(l) : lo;
                    if (Mathf.Abs(st - least) > 0.001f || st > pr.ClampRadius(l, 0f) + 0.001f) { detail = kv.Value.Id + " L" + l + ": start " + st + ", najmniejszy " + least; return false; }
                    if (Mathf.Abs(pr.ClampRadius(l, 0f) - (pr.FixedRadius ? pr.MaxR(l) : hi)) > 0.001f) { detail = kv.Value.Id + " L" + l + ": stary słup bez promienia"; return false; }
                    n++;
                }
            }
            detail = n + " par runa/poziom";
            // Requires at least 40 rune/level pairs, which means at least 10 runes across 4
            // levels.
            return n >= 40;
        }

        // 0.42.2.58: każdy runowy słup: Desc/Icon i zakres MinR/MaxR;
        // wyższy rozmiar nigdy nie obniża utrzymania (UpkeepFor).
        private static bool PillarSizesOk()
        {
            // Each rune needs a description and an icon. Per level, MinR must be positive (NaN
            // fails) and MaxR at least MinR. For runes with positive upkeep, upkeep at MaxR must
            // not be lower than at MinR.
            foreach (PillarRune pr in PillarRune.All.Values)
            {
                if (string.IsNullOrEmpty(pr.Desc) || MagiaPillarPanel.Icon(pr) == null) return false;
                for (int l = 1; l <= 4; l++)
                {
                    float lo = pr.MinR(l), hi = pr.MaxR(l);
                    if (!(lo > 0f) || hi < lo) return false;
                    if (pr.Upkeep > 0f && pr.UpkeepFor(l, hi) < pr.UpkeepFor(l, lo)) return false;
                }
            }
            return true;
        }

        // 0.53.8: pamięć punktów WYŁĄCZANEJ miski naprawdę wraca; magia z pamięcią nie znika
        private static bool MagiaPoolRestoreSmoke()
        {
            bool f = false;
            // Expected: restoring with memory enabled from 0 returns the stored 50 and sets the
            // flag true.
            float a = MagiaPoolRestoreRules.Restore(ref f, 0f, true, 50f);    // wyłączenie → pamięć
            bool g = true;
            // With the flag already true, the current 30 is kept rather than the stored 50.
            float b = MagiaPoolRestoreRules.Restore(ref g, 30f, true, 50f);   // włączenie → pamięć
            bool h = false;
            // Without memory, the current 100 is returned unchanged.
            float c = MagiaPoolRestoreRules.Restore(ref h, 100f, false, 0f);  // miska bez pamięci → brak zmiany
            // CircleLifetime must give the same vanish verdict as the rules class for both 50 and
            // 0.
            return Mathf.Abs(a - 50f) < 0.001f && f && Mathf.Abs(b - 30f) < 0.001f
                && Mathf.Abs(c - 100f) < 0.001f
                && !MagiaPoolRestoreRules.VanishEmpty(a)                      // magia z pamięcią przeżywa
                && MagiaPoolRestoreRules.VanishEmpty(0f)                      // bez pamięci – znika
                && CircleLifetime.ShouldVanishEmpty(a) == MagiaPoolRestoreRules.VanishEmpty(a)
                && CircleLifetime.ShouldVanishEmpty(0f) == MagiaPoolRestoreRules.VanishEmpty(0f);
        }

        // 0.53.9: zwrot postawienia słupa – sufit zwrotu, zapis raportu i próg wypłaty.
        private static bool MagiaPillarRefundSmoke()
        {
            bool capOk = true;
            // Tallies with 0, 1 or 2 full OwnPool calls must all total exactly 100, so repeated
            // calls never push the sum past the starting amount.
            for (int hits = 0; hits <= 2; hits++)
            {
                MagiaPillarRefundRules.Tally t = new MagiaPillarRefundRules.Tally(100f);
                for (int i = 0; i < hits; i++)
                    t.OwnPool(100f, 100f, 0f, 600f);
                capOk = capOk && Mathf.Abs(t.Total - 100f) < 0.001f;
            }
            MagiaPillarRefundRules.Tally half = new MagiaPillarRefundRules.Tally(100f);
            half.OwnPool(90f, 100f, 0f, 600f);
            // Expected to come back as 100 from inputs of 105.
            float carry = MagiaPillarPiece.Reconcile(105f, 100f, 105f, 0f, 600f);
            MagiaPillarRefundRules.Tally store = new MagiaPillarRefundRules.Tally(100f);
            store.Store(40f);
            // 0.43.5: ile część miski zmieściłaby zwykłe ładowanie
            float grant = MagiaPillarRefundRules.Granted(100f, 200f, 150f);
            // Expected values: a partial pool tallies 90, Store(40) raises 100 to 140, and
            // Granted(100, 200, 150) gives 50. Pays accepts 11.9 against 100 but not 12, and
            // rejects 1 against 0.4.
            return capOk
                && Mathf.Abs(half.Total - 90f) < 0.001f
                && Mathf.Abs(store.Total - 140f) < 0.001f
                && Mathf.Abs(grant - 50f) < 0.001f
                && MagiaPillarRefundRules.Pays(100f, 11.9f)
                && !MagiaPillarRefundRules.Pays(100f, 12f)
                && !MagiaPillarRefundRules.Pays(0.4f, 1f)
                && Mathf.Abs(carry - 100f) < 0.001f;
        }

        // 0.42.6: słup-sierota.
        private static bool MagiaPillarOrphanSmoke()
        {
            // SlotTracks is true only for (true, true, false). IsOrphan is true only when the
            // first flag is set and the count is 0.
            bool rules = MagiaPillarOrphanRules.SlotTracks(true, true, false)
                      && !MagiaPillarOrphanRules.SlotTracks(false, true, false)
                      && !MagiaPillarOrphanRules.SlotTracks(true, false, false)
                      && !MagiaPillarOrphanRules.SlotTracks(true, true, true)
                      && !MagiaPillarOrphanRules.IsOrphan(true, 1) && !MagiaPillarOrphanRules.IsOrphan(true, 2)
                      && MagiaPillarOrphanRules.IsOrphan(true, 0) && !MagiaPillarOrphanRules.IsOrphan(false, 0);
            // Passing null must return 0 instead of throwing.
            bool slot = MagiaPillarPiece.LivePillarsTracking(null) == 0;   // adapter null – guard, nie wyjątek
            return rules && slot
                && MagiaPillarPiece.IsOrphan(true, false) && !MagiaPillarPiece.IsOrphan(true, true);
        }

        private static bool Pillar140Ok()
        {
            // geometria: dół cap i gdzie znaki dolne się mieszczą
            float top = 1.2f, capHalf = 0.12f;
            // StackHeight(1) gives the lower stack position and StackHeight(0) the upper one, both
            // above the given top.
            float step = PillarSockets.StackHeight(1, top), midl = PillarSockets.StackHeight(1, top);
            float upper = PillarSockets.StackHeight(0, top);
            // The lower glyph's bottom (its centre minus the cap half and 0.025) must sit at least
            // 0.05 above the top. The upper glyph must clear the lower one by more than 0.05.
            bool under = midl - capHalf - 0.025f >= top + 0.05f
                && upper - capHalf > midl + capHalf + 0.05f;
            // Expected to return the highest y, 1.25.
            float pile = MagiaPillar.TopOf(new[] { new Vector3(0f, 0.1f, 0f), new Vector3(0.3f, 1.25f, 0.1f),
                                                   new Vector3(-0.3f, 1.24f, -0.1f) }, 0f);
            Vector3 niche = MagiaPillar.NicheCentre(new[] { new Vector3(0.3f, 1.25f, 0.1f),
                new Vector3(-0.3f, 1.24f, -0.1f), new Vector3(0.6f, 1.0f, 0.6f) }, pile - 0.08f);
            // With a threshold of 1.25 - 0.08 = 1.17, averaging only the two higher points gives x
            // = z = 0. ClampNiche must limit an offset of 0.5 to about 0.12.
            bool stack = Mathf.Approximately(pile, 1.25f)
                && Mathf.Abs(niche.x) < 0.001f && Mathf.Abs(niche.z) < 0.001f   // kolista wnęka
                && MagiaPillar.ClampNiche(new Vector3(0.5f, 0, 0)).magnitude <= 0.1201f;
            // dymek: długa linia zawinięta nie wychodzi poza szerokość
            string hv = MagiaPillarPiece.WrapHover(
                "<color=yellow><b>E</b></color> przytrzymaj półtorej sekundy: to jest bardzo długa "
                + "linia dymka, która kiedyś wychodziła poza prawą krawędź ekranu gry", 46);
            // After wrapping at 46, the longest visible line must be at most 58 characters.
            bool hover = MagiaPillarPiece.LongestVisibleLine(hv) <= 58
                && MagiaPillarPiece.IsOrphan(true, false) && !MagiaPillarPiece.IsOrphan(true, true)
                && !MagiaPillarPiece.IsOrphan(false, false);
            // 0.42.2.156: każda runa utrzymaniowa na wszystkich poziomach ma dodatni koszt utrzymania
            bool upkeep = true;
            foreach (var kv in PillarRune.All)
            {
                PillarRune pr = kv.Value;
                // Only timed or aura runes with positive base upkeep are checked.
                if (!pr.Timed && !pr.IsAura) continue;
                if (pr.Upkeep <= 0f) continue;
                try
                {
                    // Upkeep is tried at each level with radius 0.5 and with clamps of 1 and 25.
                    // An exception for one rune is logged and leaves the upkeep flag as it was.
                    for (int l = 1; l <= 4; l++)
                        foreach (float r in new[] { 0.5f, pr.ClampRadius(l, 1f), pr.ClampRadius(l, 25f) })
                            if (!(pr.UpkeepFor(l, r) > 0f)) upkeep = false;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Pillar140Ok#1", ex); }
            }
            return under && stack && hover && upkeep && step > 0f;
        }

        // widoczna wysokość znaków słupa runicznego: kreski, płytka i fragmenty po dopasowaniu trafiają w cel.
        private static bool PillarVisibleSizeOk()
        {
            // Every temporary object goes into tmp so the finally block destroys it, even when a
            // measurement throws.
            var tmp = new List<GameObject>();
            try
            {
                float goal = PillarSockets.VisibleSize;
                // The target height is 0.26. VisibleFit must return 1 for sizes of 0 and 0.1.
                bool fit = Mathf.Abs(goal - 0.26f) < 0.001f
                    && PillarSockets.VisibleFit(0f) == 1f
                    && PillarSockets.VisibleFit(0.1f) == 1f
                    && PillarSockets.IsGlyphQuadMesh("Quad") && !PillarSockets.IsGlyphQuadMesh("Sphere");
                const float rMapLine = 0.42f;
                var lineRoot = new GameObject("MR_TestSlupGebo"); tmp.Add(lineRoot);
                float[] widLine = { 0.2f, 0.2f, 0.1f, 0.1f };
                // Builds an X of four line renderers with endpoints at ±0.42, so the extent should
                // be 2 × 0.42 = 0.84. Their widths vary and the expected visible size is 0.94.
                for (int k = 0; k < 4; k++)
                {
                    var line = new GameObject("Kreska"); line.transform.SetParent(lineRoot.transform, false);
                    var lr = line.AddComponent<LineRenderer>();
                    lr.useWorldSpace = false; lr.positionCount = 2;
                    lr.startWidth = lr.endWidth = widLine[k];
                    bool a = k % 2 == 0;
                    lr.SetPosition(0, new Vector3(-rMapLine,  a ? -rMapLine : rMapLine, 0f));
                    lr.SetPosition(1, new Vector3( rMapLine,  a ?  rMapLine : -rMapLine, 0f));
                }
                // A yaw-only rotation leaves the vertical extent the same, so the measurement must
                // not depend on the object's yaw.
                lineRoot.transform.rotation = Quaternion.Euler(0f, 37f, 0f);
                var gLine = MagiaPillarPiece.MeasureGlyph(lineRoot.transform);
                bool lines = gLine.Kind == "kreski" && Mathf.Abs(gLine.Extent - 0.84f) < 0.001f
                    && Mathf.Abs(gLine.Visible - 0.94f) < 0.001f;
                // Size times VisibleFit must land within 0.002 of the 0.26 target for the line
                // glyph, the plate and the Dagaz quad.
                float kenazShown = gLine.Visible * PillarSockets.VisibleFit(gLine.Visible);
                var plateRoot = new GameObject("MR_TestSlupPlytka"); tmp.Add(plateRoot);
                var gKenaz = MagiaPillarPiece.MeasureGlyph(
                    MagiaRuneDisplay.FloatingGlyph(plateRoot.transform, 0.6f, MagiaRuneId.Kenaz, "MR_TestKenaz").transform);
                bool plates = gKenaz.Kind == "płytka"
                    && Mathf.Abs(gKenaz.Visible - 0.4704f) < 0.001f;
                float kenazFit = gKenaz.Visible * PillarSockets.VisibleFit(gKenaz.Visible);
                var dRoot = new GameObject("MR_TestSlupDagaz"); tmp.Add(dRoot);
                RuneOfDagaz.DagazZone.GlyphQuad(dRoot.transform);
                var gDagaz = MagiaPillarPiece.MeasureGlyph(dRoot.transform);
                bool dagaz = gDagaz.Kind == "płytka" && Mathf.Abs(gDagaz.Visible - 0.9407999f) < 0.001f;
                float dagazFit = gDagaz.Visible * PillarSockets.VisibleFit(gDagaz.Visible);
                float ownGlyph = 0.26f;
                var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere); tmp.Add(sphere);
                // A primitive sphere must measure a negative visible size, which means no glyph
                // was found.
                bool noGlyph = MagiaPillarPiece.MeasureGlyph(sphere.transform).Visible < 0f;
                bool split = Mathf.Abs(kenazShown - goal) < 0.002f && Mathf.Abs(kenazFit - goal) < 0.002f
                    && Mathf.Abs(dagazFit - goal) < 0.002f && Mathf.Abs(ownGlyph - goal) < 0.0005f;
                // The measured sizes and the target are logged whatever the result.
                MagiaRunicznaPlugin.Log?.LogInfo("Słup runiczny, widoczna wysokość znaków (0.40.116): Gebo "
                    + kenazShown.ToString("0.000") + " m, płytka " + kenazFit.ToString("0.000") + " m, Dagaz " + dagazFit.ToString("0.000") + " m, własny znak " + ownGlyph.ToString("0.000") + " m, cel " + goal.ToString("0.000") + " m");
                return fit && lines && plates && dagaz && noGlyph && split;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.PillarVisibleSizeOk", ex); return false; }
            finally { foreach (var tmpGo in tmp) { if (tmpGo != null) UnityEngine.Object.Destroy(tmpGo); } }
        }

        private static bool DagazHazeOk()
        {
            // Expected verdicts: fog, mist, smoke and haze names are accepted. Fire names,
            // "DagazMist" and the empty string are rejected.
            return RuneOfDagaz.DagazHaze.IsHaze("vfx_ground_fog") && RuneOfDagaz.DagazHaze.IsHaze("Mist")
                && RuneOfDagaz.DagazHaze.IsHaze("fire_smoke") && RuneOfDagaz.DagazHaze.IsHaze("cave_haze")
                && !RuneOfDagaz.DagazHaze.IsHaze("fire") && !RuneOfDagaz.DagazHaze.IsHaze("flames")
                && !RuneOfDagaz.DagazHaze.IsHaze("DagazMist")
                && !RuneOfDagaz.DagazHaze.IsHaze("");
        }

        private static bool CircleNoChargeGateOk()
        {
            try
            {
                // For each of the three caster types, a non-public instance CheckCanCast must
                // exist with exactly four parameters, the fourth named "start". A reflection
                // exception is logged and counts as a failure.
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                foreach (Type owner in new Type[] {
                    typeof(RuneOfKenaz.RuneCaster), typeof(RuneOfTiwaz.RuneCaster), typeof(RuneOfLight.RuneCaster) })
                {
                    MethodInfo m = owner.GetMethod("CheckCanCast", flags);
                    if (m == null || m.GetParameters().Length != 4 || m.GetParameters()[3].Name != "start") return false;
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Pillar#L164", ex); return false; }
        }

        private static bool PillarNoRmbOk()
        {
            // Reflection confirms that MagiaPillarPiece has neither a HoldKey method nor a
            // _rmbActive field in any binding.
            var f = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var pp = typeof(MagiaPillarPiece);
            // słup nie ma przytrzymania prawym przyciskiem
            bool pillar = pp.GetMethod("HoldKey", f) == null && pp.GetField("_rmbActive", f) == null;
            bool sense = typeof(MagiaDispelHold).GetMethod("IsPillarTarget", f) != null
                && !MagiaDispelHold.IsPillarTarget(null);              // null-guard: nie wyjątek
            // 0.42.2.169: remis pary nie kradnie klatki
            bool tie = MagiaDispelHold.OtherMayTake("Ingwaz", 100, 10f, "Jeran", 100, 5f)
                && !MagiaDispelHold.OtherMayTake("Ingwaz", 100, 10f, "Jeran", 100, 8f);
            return pillar && sense && tie;
        }

        private static bool PillarGlyphBoundsOk()
        {
            // The glyph at index 0 is the upper one and index 1 the lower one. With a 0.145 glyph
            // radius they must be at least 0.05 apart, the lower must stay above 1.08, and their
            // midpoint must be 1.5.
            float upper = PillarSockets.GlyphHeight(0, 1.5f, 1.08f), lower = PillarSockets.GlyphHeight(1, 1.5f, 1.08f);
            float glyphR = 0.145f;
            bool fixedUp = upper - glyphR - (lower + glyphR) >= 0.05f;
            bool fixedLow = lower - glyphR > 1.08f;
            bool niche = Mathf.Abs((upper + lower) * 0.5f - 1.5f) < 0.001f;
            // FitScale(1.2) must be 0.2, so the result is 1.2 × 0.2 = 0.24. A small size of 0.1 is
            // left at scale 1.
            bool fitOk = Mathf.Abs(PillarSockets.FitScale(1.2f) * 1.2f - 0.24f) < 0.001f && PillarSockets.FitScale(0.1f) == 1f;
            Vector3 centre = MagiaPillar.NicheCentre(new[] { new Vector3(-0.2f, 0.5f, -0.2f),
                new Vector3(-0.15f, 1f, -0.05f), new Vector3(0.15f, 1.10f, 0.30f) }, 0.9f);
            // With threshold 0.9, the points at y 1.0 and 1.10 average to x = 0 and z = (−0.05 +
            // 0.30) / 2 = 0.125.
            bool corrected = Mathf.Abs(centre.x) < 0.001f && Mathf.Abs(centre.z - 0.125f) < 0.001f;
            return fixedUp && fixedLow && niche && fitOk && corrected;
        }

        internal static bool SurfaceRingPointsOk()
        {
            foreach (Type owner in new Type[] { typeof(MagiaSurfaceRing), typeof(RuneOfShelter.SurfaceRing) })
            {
                // Both ring types need a private static Points whose constant value, read with
                // GetRawConstantValue, is 56.
                FieldInfo f = owner.GetField("Points", BindingFlags.Static | BindingFlags.NonPublic);
                if (f == null || !(f.GetRawConstantValue() is int n) || n != 56) return false;
            }
            return true;
        }

        internal static bool PillarTestModeOk()
        {
            // Outside test mode this always passes. In test mode every rune in PillarRune.Order
            // must report level 4.
            if (!MagiaBookItem.IsTestMode) return true;
            foreach (MagiaRuneId lg in PillarRune.Order)
                if (MagiaPillarPanel.LevelFor(lg) != 4) return false;
            return true;
        }

        internal static bool PillarResizeOk()
        {
            try
            {
                // Uses an in-memory DictStore so sockets can be written without a live piece.
                var st = new PillarSockets.DictStore();
                int a = 8, b = 4;
                PillarSockets.Insert(st, 0, a, 4, 10f, 3, 1L);
                PillarSockets.Insert(st, 1, b, 4, 10f, 3, 1L);
                // Resizing slot 1 to 14.5 with 2 summons must succeed, and shrinking slot 0 to 3
                // must be refused.
                if (!PillarSockets.Resize(st, 1, b, 14.5f, 2)) return false;
                if (PillarSockets.Resize(st, 0, b, 3f, 2)) return false;
                // After the resize, the shared radius and both slots read 14.5, and slot 1 keeps
                // level 4 with MaxSummons 2.
                bool resizeOk = Mathf.Abs(PillarSockets.Shared(st) - 14.5f) < 0.001f
                    && Mathf.Abs(PillarSockets.Read(st, 0).Radius - 14.5f) < 0.001f
                    && Mathf.Abs(PillarSockets.Read(st, 1).Radius - 14.5f) < 0.001f
                    && PillarSockets.Read(st, 1).MaxSummons == 2
                    && PillarSockets.Read(st, 1).Level == 4;
                PillarSockets.DictStore m = new PillarSockets.DictStore();
                m.SetFloat(PillarSockets.Key("mr_slup_radius", 0), 8f);
                m.SetFloat(PillarSockets.Key("mr_slup_radius", 1), 13f);
                // With raw radii of 8 and 13 stored, Shared must return the larger one, 13.
                bool mixedOk = Mathf.Abs(PillarSockets.Shared(m) - 13f) < 0.001f;
                // Gron do wspólnego sufitu 25 m.
                PillarRune grn = PillarRune.All[MagiaRuneId.Light];
                float grnMax = grn.MaxR(4);
                // At level 4 a request of 99 clamps to the larger of MaxR and 25, and 0 clamps to
                // MaxR. CapFor with a null store returns the given cap.
                bool grnOk = Mathf.Abs(grn.ClampRadius(4, 99f) - Mathf.Max(grnMax, 25f)) < 0.001f
                    && Mathf.Abs(grn.ClampRadius(4, 0f) - grnMax) < 0.001f
                    && Mathf.Abs(PillarSockets.CapFor(null, grnMax) - grnMax) < 0.001f;
                PillarRune sp = grn;
                // Upkeep at 25 must equal upkeep at MaxR(4).
                bool liveCost = Mathf.Abs(sp.UpkeepFor(4, 25f) - sp.UpkeepFor(4, sp.MaxR(4))) < 0.0001f;
                // Keeps the four flags and the level-4 maximum, or the exception text, for
                // diagnostics.
                LastResizeDbg = resizeOk + " " + mixedOk
                    + " " + grnOk + " " + liveCost + " hand=" + grnMax;
                return resizeOk && mixedOk && grnOk && liveCost;
            }
            catch (Exception ex) { LastResizeDbg = ex.ToString(); return false; }
        }
    }
}
