/*
 * Runs a self-test of the Norn table code and returns whether every check passed. Run first
 * normalises ten source texts, then calls MagiaNornRules with fixed inputs: range, preparation
 * pours, the contributor list, pricing and overheat, quieting, the essence pool, refusals,
 * weather, effects, targeting rules and settings repair. It also checks MagiaNornGeom meshes and
 * then searches the source texts for required substrings. Every check goes through one local
 * delegate that counts it and records failures in a shared StringBuilder. The total count and
 * either "OK" or the failure list come back through the out parameters.
 */
namespace MagiaRuniczna
{
    internal static class MagiaSelfTest937
    {
        /// <summary>
        /// Null becomes an empty string, so the substring checks below simply fail instead of
        /// throwing. CRLF becomes LF, so every text has the same line endings before searching.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// Counts ordinal matches that do not overlap, because the search resumes after each match.
        /// For example, Count("aaaa", "aa") is 2, not 3.
        /// </summary>
        private static int Count(string s, string what) { int n = 0, i = 0; while ((i = s.IndexOf(what, i, System.StringComparison.Ordinal)) >= 0) { n++; i += what.Length; } return n; }
        /// <summary>
        /// Compares with an absolute tolerance, which is 0.001 by default. Checks on pours of over
        /// a thousand Y pass a wider 0.05.
        /// </summary>
        private static bool Near(float a, float b, float eps = 0.001f) { return System.Math.Abs(a - b) <= eps; }

        internal static bool Run(string rulesSrc, string tableSrc, string worldSrc, string bootSrc, string panelSrc,
                                 string modelSrc, string sfxSrc, string pluginSrc, string inputSrc, string pedSrc,
                                 out string detail, out int checks)
        {
            // n counts every check and fail counts only the failed ones. Together they give the
            // checks output and the overall result.
            int n = 0, fail = 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each call counts as one check whether it passes or not. A failure appends "FAIL
            // <label>; " so that detail lists every failed label in order.
            System.Action<bool, string> T = delegate(bool ok, string cz) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(cz).Append("; "); } };
            // Normalised before any substring search, so all the later Contains calls see non-null
            // text with LF line endings.
            rulesSrc = N(rulesSrc); tableSrc = N(tableSrc); worldSrc = N(worldSrc); bootSrc = N(bootSrc); panelSrc = N(panelSrc);
            modelSrc = N(modelSrc); sfxSrc = N(sfxSrc); pluginSrc = N(pluginSrc); inputSrc = N(inputSrc); pedSrc = N(pedSrc);

            MagiaNornRules.Settings def = MagiaNornRules.Settings.Default;

            // zasięg: 100 / +50 na pylon / maks 300; próg 300 + 100 na przydatny pylon / maks 700
            T(Near(MagiaNornRules.Range(0, def), 100f) && Near(MagiaNornRules.Range(1, def), 150f)
              && Near(MagiaNornRules.Range(4, def), 300f) && Near(MagiaNornRules.Range(9, def), 300f), "zasięg 100 / +50 na pylon / maks 300");
            // Four pylons is the useful maximum, since (300 − 100) / 50 = 4. The preparation cap
            // is therefore 300 + 4 × 100 = 700, and 9 pylons still give 700.
            T(MagiaNornRules.MaxPylons(def) == 4 && Near(MagiaNornRules.PrepCap(0, def), 300f)
              && Near(MagiaNornRules.PrepCap(9, def), 700f), "próg przygotowania liczy tylko przydatne pylony");
            // A distance exactly equal to the radius counts as inside (100 at radius 100). 100.5
            // is outside.
            T(MagiaNornRules.InRange(100f, 0f, 100f) && !MagiaNornRules.InRange(100.5f, 0f, 100f), "cel w zasięgu (koło)");

            // wlewanie: przygotowanie osiada na progu, kto wlał – od największego
            MagiaNornRules.State st = new MagiaNornRules.State { Cap = MagiaNornRules.PrepCap(0, def) };
            // total sums both outputs of every pour, so it measures all flow the table accepted.
            string who = ""; float total = 0f; bool done = false;
            // Amounts sum to 395 against a cap of 300. Expected credit: Alfa 15, Beta 30, Gamma
            // 100. Beta's 200 then fits only 155 (145 already in), giving Beta 185. Alfa's last 50
            // adds nothing. Sorted order: Beta, Gamma, Alfa.
            string[] names = { "Alfa", "Beta", "Alfa", "Gamma", "Beta", "Alfa" };
            float[] amts = { 7.5f, 30f, 7.5f, 100f, 200f, 50f };
            float acc, prep; bool ready, quiet;
            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i]; float amt = amts[i];
                // ApplyPour returns the new state. acc is the part spent quieting heat, prep is
                // the part added to preparation, and ready and quiet report whether this pour
                // completed preparation or quieting.
                st = MagiaNornRules.ApplyPour(st, amt, def, out acc, out prep, out ready, out quiet);
                // Only prep is credited to the contributor, so flow past the cap never appears in
                // the contributor list.
                total += acc + prep; who = MagiaNornRules.AddWho(who, nm, prep);
                // Accumulated with |= because only the pour that reaches the cap is expected to
                // report ready.
                done |= ready;
                // The table starts with no heat, so no pour may quench anything or report
                // quieting.
                T(!quiet && Near(acc, 0f), "przygotowanie: bez wyciszania przy zimnym stole");
            }
            T(done && st.Ready && Near(st.Prep, 300f) && Near(total, 300f), "przygotowany dokładnie przy 300 Y (nadmiar odrzucony)");
            T(Near(MagiaNornRules.WhoTotal(who), 300f) && MagiaNornRules.ParseWho(who).Count == 3
              && MagiaNornRules.WhoLine(who).StartsWith("Beta", System.StringComparison.Ordinal), "kto wlał: 3 osoby, suma = 300, od największego");
            // A prepared table with no heat has no room left, so it accepts no more flow.
            T(Near(MagiaNornRules.PourRoom(st, def), 0f), "przygotowany i zimny stół nie przyjmuje przepływu");

            // więcej niż 8 osób → reszta jako „inni”, suma zostaje
            string big = "";
            // Twelve contributors of 10 each give a total of 120, beyond the eight-entry limit.
            for (int i = 0; i < 12; i++) big = MagiaNornRules.AddWho(big, "G" + i, 10f);
            // The parsed list must hold 8 entries and include an "inni=" entry, while the total
            // stays at 120.
            T(MagiaNornRules.ParseWho(big).Count == 8 && Near(MagiaNornRules.WhoTotal(big), 120f) && big.Contains("inni="), "ponad 8 osób → „inni”, suma zostaje");

            // porządki
            T(MagiaNornRules.CleanName("a;b=c\n") == "abc", "imię bez znaków rozdzielających");

            // efekt: głaz, zapłata, odnowienie
            st.Ess = 200;
            // The request targets 30 units away with no pylons, well inside the base range of 100.
            MagiaNornRules.Request rq = new MagiaNornRules.Request { Effect = 7, Radius = 0, Biome = 16, Dx = 30f, Dz = 0f };
            // The third argument is the pylon count, which is raised to 1 in the range test below.
            // The two long arguments are varied later to trigger the cooldown.
            MagiaNornRules.Price p = MagiaNornRules.Quote(st, rq, 0, 1000L, 0L, def);
            T(p.Ok && p.Essence == 40 && Near(p.Heat, 45f) && !p.Overheat && p.CooldownSec == 1800, "głaz: 40 esencji, żar 45, odnowienie 30 min");
            // Pay deducts the quoted essence and adds the quoted heat: 200 − 40 = 160 essence,
            // heat 0 + 45.
            st = MagiaNornRules.Pay(st, p);
            T(st.Ess == 160 && Near(st.Heat, 45f) && st.Ready, "zapłata: esencja i żar");
            // Changing the last long argument from 0 to 2800 must give a refusal whose reason
            // starts with the cooldown word.
            MagiaNornRules.Price p2 = MagiaNornRules.Quote(st, rq, 0, 1000L, 2800L, def);
            T(!p2.Ok && p2.Why.StartsWith("odnowienie", System.StringComparison.Ordinal), "odnowienie blokuje");
            // This weather request is paid without being inspected. The next quote's HeatAfter of
            // 115 = 70 + 45 shows it is expected to bring the heat to 70.
            MagiaNornRules.Request rq2 = new MagiaNornRules.Request { Effect = 0, Radius = 50, Minutes = 10, Option = 2, Biome = 1, Dx = 10f };
            st = MagiaNornRules.Pay(st, MagiaNornRules.Quote(st, rq2, 0, 1000L, 0L, def));
            // dopłata za przegrzanie: 40 esencji + 2 % za 1 żaru nad 100
            MagiaNornRules.Price over = MagiaNornRules.Quote(st, rq, 0, 1000L, 0L, def);
            // Heat 70 puts Status at 3. Adding the boulder's 45 would cross 100, so the quote is
            // still Ok but flagged Overheat.
            T(over.Ok && over.Overheat && MagiaNornRules.Status(st) == 3, "żar ≥ 70 = gorący; następny efekt ostrzega o przegrzaniu");
            // The surcharge is 2 % per heat point above 100: 115 − 100 = 15 gives 30 %, a
            // multiplier of 1.3, and 40 × 1.3 = 52. The extra is 12.
            T(Near(over.HeatAfter, 115f) && over.EssenceBase == 40 && over.Essence == 52 && over.EssenceExtra == 12 && Near(over.OverMul, 1.3f),
              "przegrzanie: koszt ×1,3 przy żarze 115 (40 + 12 esencji)");
            // 125 is 25 over, so 25 × 2 % = 50 % and the multiplier is 1.5. At or below 100 the
            // multiplier stays 1.
            T(Near(MagiaNornRules.OverheatMul(125f, def), 1.5f) && Near(MagiaNornRules.OverheatMul(100f, def), 1f) && Near(MagiaNornRules.OverheatMul(60f, def), 1f),
              "mnożnik przegrzania: 125 → ×1,5; do 100 bez dopłaty");
            T(MagiaNornRules.PriceLine(over, 0f).Contains("40 + 12 za przegrzanie") && MagiaNornRules.PriceLine(over, 0f).Contains("po: 115/100"), "panel: pełny koszt z dopłatą za przegrzanie");
            // 45 essence would cover the base cost of 40 but not the surcharged 52. The refusal
            // must therefore use the full cost.
            MagiaNornRules.State stLow = st; stLow.Ess = 45;
            MagiaNornRules.Price under = MagiaNornRules.Quote(stLow, rq, 0, 1000L, 0L, def);
            T(!under.Ok && under.Why.Contains("za mało esencji") && under.Why.Contains("45/52"), "dopłata liczy się do „za mało esencji”");
            // With OverBlock set, a quote that would pass 100 is refused instead of surcharged.
            MagiaNornRules.Settings blockSet = def; blockSet.OverBlock = true;
            MagiaNornRules.Price blocked = MagiaNornRules.Quote(st, rq, 0, 1000L, 0L, blockSet);
            T(!blocked.Ok && blocked.Overheat && blocked.Why.Contains("przegrzałby"), "StolNornPrzegrzanieBlokujV1 = true: efekt ponad 100 odrzucony");
            // A surcharge rate of zero leaves the base cost of 40 unchanged even above 100 heat.
            MagiaNornRules.Settings pct0 = def; pct0.OverPct = 0f;
            T(MagiaNornRules.Quote(st, rq, 0, 1000L, 0L, pct0).Essence == 40, "dopłata 0% = koszt bez zmian");
            // Essence is saved before paying so the next check can confirm exactly 52 was taken.
            int essOver = st.Ess;
            st = MagiaNornRules.Pay(st, over);
            // Paying an overheating quote clears preparation and the Ready flag, sets Hot, and
            // stores the real 115 rather than capping at 100. Status becomes 4.
            T(st.Hot && !st.Ready && Near(st.Prep, 0f) && Near(st.Heat, 115f) && MagiaNornRules.Status(st) == 4,
                "przegrzanie: przygotowanie przepada, zapisany prawdziwy żar 115");
            T(st.Ess == essOver - 52, "przegrzanie: dopłata pobrana z puli stołu");
            MagiaNornRules.Price p3 = MagiaNornRules.Quote(st, rq2, 0, 1000L, 0L, def);
            T(!p3.Ok && p3.Why.Contains("przegrzany"), "przegrzany stół nie rzuca");
            // Room is the quieting need plus a fresh preparation: 115 × 10 = 1150 Y, plus the cap
            // of 300, gives 1450.
            T(Near(MagiaNornRules.PourRoom(st, def), 1450f), "przegrzany przyjmuje wyciszenie (115 × 10 Y), potem nowe przygotowanie");

            // wyciszanie: najpierw żar, nadmiar do przygotowania; przygotowany traci tylko żar
            st = MagiaNornRules.ApplyPour(st, 1149f, def, out acc, out prep, out ready, out quiet);
            T(Near(acc, 1149f, 0.05f) && Near(prep, 0f) && !quiet && st.Hot, "wyciszanie w toku – dalej przegrzany");
            // Only 1 Y is needed to finish quieting. The remaining 10 Y flows into the new
            // preparation.
            st = MagiaNornRules.ApplyPour(st, 11f, def, out acc, out prep, out ready, out quiet);
            T(Near(acc, 1f, 0.05f) && quiet && !st.Hot && Near(st.Heat, 0f) && Near(prep, 10f) && Near(st.Prep, 10f), "wyciszony – nadmiar idzie w nowe przygotowanie");
            MagiaNornRules.State stPaste = new MagiaNornRules.State { Cap = 300f, Prep = 300f, Ready = true, Heat = 20f };
            // A prepared table with 20 heat takes only 20 × 10 = 200 Y. The other 300 Y is not
            // accepted, and preparation stays Ready.
            stPaste = MagiaNornRules.ApplyPour(stPaste, 500f, def, out acc, out prep, out ready, out quiet);
            T(Near(acc, 200f) && Near(prep, 0f) && stPaste.Ready && Near(stPaste.Heat, 0f), "wyciszanie przygotowanego: tylko żar");
            // HeatMul 20 makes the boulder's heat 900. From 50 the result is clamped to 200, so
            // room is 200 × 10 + 300 = 2300.
            MagiaNornRules.Settings hotSet = MagiaNornRules.Settings.Default; hotSet.HeatMul = 20f;
            MagiaNornRules.State hotStt = new MagiaNornRules.State { Cap = 300f, Prep = 300f, Ready = true, Ess = 100000, Heat = 50f };
            MagiaNornRules.Price hotP = MagiaNornRules.Quote(hotStt, rq, 0, 1000L, 0L, hotSet);
            hotStt = MagiaNornRules.Pay(hotStt, hotP);
            T(hotP.Overheat && Near(hotP.HeatAfter, 200f) && Near(hotStt.Heat, 200f) && hotStt.Hot && Near(MagiaNornRules.PourRoom(hotStt, def), 2300f),
              "przegrzanie: żar najwyżej 200 (2 000 Y wyciszania)");
            MagiaNornRules.State stHot = new MagiaNornRules.State { Cap = 300f, Hot = true, Heat = 125f };
            float ch;
            // ch only receives the preparation output, which this check does not inspect. 125 heat
            // needs exactly 1250 Y to quiet.
            stHot = MagiaNornRules.ApplyPour(stHot, 1250f, def, out acc, out ch, out ready, out quiet);
            T(Near(acc, 1250f, 0.05f) && quiet && !stHot.Hot && Near(stHot.Heat, 0f), "żar 125 = 1 250 Y wyciszania");

            // pula esencji
            T(MagiaNornRules.AcceptEssence(190, 25, def) == 10 && MagiaNornRules.AcceptEssence(200, 5, def) == 0
              && MagiaNornRules.AcceptEssence(0, -3, def) == 0, "pula esencji: przyjmuje tylko tyle, ile się zmieści (reszta wraca)");

            // odmowy z powodem
            MagiaNornRules.State stReady = new MagiaNornRules.State { Cap = 300f, Prep = 300f, Ready = true, Ess = 3 };
            // 3 essence is below the boulder's 40, so the quote must be refused with the essence
            // reason.
            MagiaNornRules.Price ep = MagiaNornRules.Quote(stReady, rq, 0, 0L, 0L, def);
            T(!ep.Ok && ep.Why.Contains("za mało esencji"), "za mało esencji – odmowa z powodem");
            // An unprepared table must report its progress as 120/300 in the reason.
            MagiaNornRules.Price np = MagiaNornRules.Quote(new MagiaNornRules.State { Cap = 300f, Prep = 120f, Ess = 100 }, rq, 0, 0L, 0L, def);
            T(!np.Ok && np.Why.Contains("nie jest przygotowany") && np.Why.Contains("120/300"), "nieprzygotowany – pokazuje postęp");
            MagiaNornRules.State stGood = stReady;
            // 150 units is beyond the base range of 100 with no pylons. The same request with one
            // pylon has range 150, and the inclusive edge makes it succeed.
            MagiaNornRules.Request rqFar = new MagiaNornRules.Request { Effect = 7, Biome = 1, Dx = 150f };
            MagiaNornRules.Price fp = MagiaNornRules.Quote(stGood, rqFar, 0, 0L, 0L, def);
            T(!fp.Ok && fp.Why.Contains("poza zasięgiem"), "poza zasięgiem – odmowa");
            MagiaNornRules.State stFar = stReady; stFar.Ess = 100; stFar.Ready = true; stFar.Prep = 300f; stFar.Cap = 300f;
            MagiaNornRules.Request rqPylon = new MagiaNornRules.Request { Effect = 7, Biome = 1, Dx = 150f };
            T(MagiaNornRules.Quote(stFar, rqPylon, 1, 0L, 0L, def).Ok, "pylon dodaje zasięg");

            // pogoda: góry bez deszczu, łąki bez śniegu, wiatr wszędzie, morze nic
            T(MagiaNornRules.WeatherEnvs(4, 1) == null && MagiaNornRules.WeatherEnvs(4, 4) != null
              && MagiaNornRules.WeatherEnvs(1, 4) == null && MagiaNornRules.WeatherEnvs(256, 0) == null, "pogoda: w górach śnieg bez deszczu, na łąkach bez śniegu, na morzu nic");
            // Biomes are bit flags 1 << b for b = 0..9. Every non-null weather list must be
            // non-empty and contain no empty names.
            for (int b = 0; b < 10; b++)
            {
                for (int w = 0; w < MagiaNornRules.WeatherNames.Length; w++)
                {
                    string[] envs = MagiaNornRules.WeatherEnvs(1 << b, w);
                    if (envs == null) continue;
                    T(envs.Length > 0 && System.Array.TrueForAll(envs, delegate(string e) { return !string.IsNullOrEmpty(e); }), "pogoda: listy niepuste");
                }
            }
            MagiaNornRules.State stWe = stReady;
            // Option 1 in biome 4 has no weather list (checked above), so the quote must say the
            // weather does not fit.
            MagiaNornRules.Request rqWe = new MagiaNornRules.Request { Effect = 0, Radius = 50, Minutes = 10, Option = 1, Biome = 4 };
            MagiaNornRules.Price we = MagiaNornRules.Quote(stWe, rqWe, 0, 0L, 0L, def);
            T(!we.Ok && we.Why.Contains("nie pasuje"), "pogoda nie z krainy – odmowa");

            // wszystkie efekty dostępne, koszty dodatnie, opisy
            foreach (MagiaNornRules.Effect ef in MagiaNornRules.Effects)
            {
                // Each effect is quoted with its first radius, and with its first duration when
                // Minutes exists. Otherwise the duration is 0.
                MagiaNornRules.Request r = new MagiaNornRules.Request { Effect = ef.Id, Radius = ef.Radii[0], Minutes = ef.Minutes != null ? ef.Minutes[0] : 0, Biome = 1 };
                T(MagiaNornRules.EssenceCost(r, def) > 0 && ef.Heat > 0f && ef.CooldownSec > 0 && !string.IsNullOrEmpty(ef.Desc),
                  "efekt " + ef.Name + ": koszt/żar/odnowienie/opis");
            }
            T(MagiaNornRules.Effects.Length == 9, "8 efektów (0.40.942: + Spokojna woda = 9)");

            // reguły: oswojone nieruszane, władca nietykalny, budowla chroni ziemię
            T(!MagiaNornRules.MayTouch(false, true, false) && !MagiaNornRules.MayTouch(false, false, true)
              && !MagiaNornRules.MayTouch(true, false, false) && MagiaNornRules.MayTouch(false, false, false), "oczyszczenie: nigdy władcy, oswojone, gracze");
            // Group membership must match prefab names that carry extra suffixes such as "_Elite"
            // and "(Clone)", and must reject other groups.
            T(MagiaNornRules.InGroup(MagiaNornRules.GroupIndex("szarly"), "Greydwarf_Elite(Clone)")
              && !MagiaNornRules.InGroup(MagiaNornRules.GroupIndex("trolle"), "Greydwarf"), "rodzaje stworów po prefabie");
            T(MagiaNornRules.HuntGroup(1, 0).Count > 0 && MagiaNornRules.HuntGroup(256, 0).Count == 0, "łowy: są na łąkach, nie na morzu");
            T(MagiaNornRules.Protected(5f, 5f, 4f, 4f, 6f, 6f, 1.5f) && !MagiaNornRules.Protected(10f, 10f, 4f, 4f, 6f, 6f, 1.5f), "ziemia pod budowlą chroniona");
            // 605 s is 10 min 05 s with the seconds zero-padded. Negative input is shown as "0 s".
            T(MagiaNornRules.Clock(605) == "10 min 05 s" && MagiaNornRules.Clock(-4) == "0 s", "zegar");

            // ustawienia: Sane prostuje oszukane wartości
            MagiaNornRules.Settings bad = MagiaNornRules.Settings.Default;
            // MaxRange below BaseRange and a NaN quieting rate are deliberately invalid, so that
            // Sane must repair them.
            bad.MaxRange = 5f; bad.BaseRange = 50f; bad.QuietYPerHeat = float.NaN;
            MagiaNornRules.Settings sane = bad.Sane();
            // Sane must restore the NaN rate to 10, and the defaults must keep a rate of 10, a 2 %
            // surcharge and no blocking.
            T(sane.MaxRange >= sane.BaseRange && Near(sane.QuietYPerHeat, 10f) && Near(MagiaNornRules.Settings.Default.QuietYPerHeat, 10f) && Near(MagiaNornRules.Settings.Default.OverPct, 2f) && !MagiaNornRules.Settings.Default.OverBlock, "ustawienia: Sane naprawia złe wartości");

            // modele: poprawność brył
            MagiaNornGeom.Part[] parts = { MagiaNornGeom.Table(64), MagiaNornGeom.Pylon(), MagiaNornGeom.Ring("r", 1.25f, 0.035f, 24, 4, 8) };
            foreach (MagiaNornGeom.Part pr in parts)
            {
                string wh;
                // Check writes the reason for a failed mesh into wh, which goes into that check's
                // label.
                T(MagiaNornGeom.Check(pr, out wh), "bryła " + pr.Name + ": " + wh);
            }

            // klucze ustawień i znaczniki w źródłach
            foreach (string key in new[] { "KOn", "KTableReqs", "KPylonReqs", "KLimit", "KBase", "KPerPylon", "KMax", "KPylonDist", "KPrepBase", "KPrepPylon", "KQuiet", "KEssCap", "KCostMul", "KCdMul", "KHeatMul", "KBoulder", "KOverPct", "KOverBlock" })
                T(bootSrc.Contains("cfg.Bind(sec, MagiaNornRules." + key + ","), "klucz " + key);
            // At least 18 quoted keys ending in V1 must appear in the rules text, alongside the
            // named quieting, surcharge and volume keys.
            T(Count(rulesSrc, "V1\"") >= 18 && rulesSrc.Contains("\"StolNornWyciszanieYZaPunktV1\"")
              && rulesSrc.Contains("\"StolNornPrzegrzanieEsencjaProcentV1\"") && rulesSrc.Contains("\"StolNornPrzegrzanieBlokujV1\"")
              && sfxSrc.Contains("\"GlosnoscStolNornV1\"") && sfxSrc.Contains("\"GlosnoscBifrostV1\"") && sfxSrc.Contains("\"GlosnoscChmuraRaidhoV1\""), "wszystkie nowe klucze V1 (także głośności)");
            // One concatenated text, so each forbidden name is searched across all six sources at
            // once.
            string all = tableSrc + worldSrc + bootSrc + panelSrc + sfxSrc + rulesSrc;
            T(!all.Contains("UseEitr") && !all.Contains("GetEitr") && !all.Contains("m_eitr") && !all.Contains("AddEitr"), "żadnego eitr");
            T(tableSrc.Contains("MagiaEnergyNorn937.Grant(want)") && tableSrc.Contains("MagiaEnergyNorn937.Release()") && !tableSrc.Contains("MagiaEnergy.FlowGrant"), "przygotowanie i wyciszanie płaci przepływ przez fasadę MagiaEnergyNorn937 (FlowGrant/FlowRelease)");
            // At least three IsOwner tests must exist in the table text, so that only the owner
            // updates the pool and effects.
            T(tableSrc.Contains("private void RPC_Pour(") && tableSrc.Contains("if (!Valid || !_nv.IsOwner()) return;") && !(Count(tableSrc, "_nv.IsOwner()") < 3), "pula i efekty liczy tylko właściciel ZDO stołu");
            T(tableSrc.Contains("MagiaNornRules.ApplyPour(") && tableSrc.Contains("MagiaNornRules.AddWho(") && tableSrc.Contains("MagiaNornRules.ZWho"), "wkład graczy w ZDO");
            // The stored request id must be compared with the incoming one, so that a repeated
            // request cannot fire an effect twice.
            T(tableSrc.Contains("z.GetLong(MagiaNornRules.ZReq, 0L) == req"), "jedna prośba = jeden efekt (bez podwójnych)");
            T(tableSrc.Contains("MagiaBifrostPiece.GiveBack(") || tableSrc.Contains("GiveBack("), "nieprzyjęta esencja wraca");
            T(tableSrc.Contains("MagiaAltar.AttachConverterHeartTo("), "serce stołu = serce Przetwornika (MagiaAltar)");
            T(Count(tableSrc + worldSrc + bootSrc, "MagiaNornRules.LogPrefix") >= 4 && rulesSrc.Contains("LogPrefix = \"Stół Norn: \""), "log „Stół Norn: …”");

            // efekty światowe
            T(worldSrc.Contains("GetEnvironmentOverride") && worldSrc.Contains("InInterior"), "pogoda: nadpisanie EnvMan, nie w lochach");
            // Both patches must be present, so that banished creatures flee and do not respawn
            // inside the circle.
            T(worldSrc.Contains("IsSpawnPointGood") && worldSrc.Contains("UpdateAI"), "odpędzenie: AI ucieka, brak odradzania w kole");
            T(worldSrc.Contains("m_attackPlayerObjects = false"), "łowy nie atakują budowli");
            T(worldSrc.Contains("GameCamera") && worldSrc.Contains("AddShake"), "głaz: drżenie kamery");
            T(modelSrc.Contains("_RippleDistance") || modelSrc.Contains("MagiaMenhirTex933.Resolve"), "materiały: tekstury gry bez falowania");
            T(panelSrc.Contains("MagiaNornRules.Quote(") && panelSrc.Contains("MagiaNornRules.PriceLine(") && panelSrc.Contains("MagiaNornRules.OverheatWarn"), "panel: pełny koszt i ostrzeżenie przed zapłatą");
            T(panelSrc.Contains("m_mapTexture") && panelSrc.Contains("m_explored"), "panel: mapa świata z mgłą");

            // wydajność panelu i czystość modeli
            T(panelSrc.Contains("s_st == null || !Mathf.Approximately(s_stSc, sc)")
              && !panelSrc.Contains("Style(16f * sc, Warn, true, TextAnchor.MiddleLeft) : head"), "panel: style budowane raz na skalę, nie co klatkę");
            T(modelSrc.Contains("MagiaPieceRipple937.Zero(stone)") && modelSrc.Contains("MagiaPieceRipple937.Zero(m)")
              && modelSrc.Contains("MagiaPieceRipple937.Zero(MagiaMenhirModel930.VlMat(\"MR_NornCiemnyMetal\""), "stół i pylon: materiały bez falowania (_RippleDistance = 0)");
            // World and table RPC names must differ, so that the two handlers cannot collide.
            T(worldSrc.Contains("RpcEffect = \"MR_Norn937EfektSwiat\"") && tableSrc.Contains("RpcCast = \"MR_Norn937Efekt\""), "nazwy RPC świata i stołu różne (przegląd scalenia)");
            T(inputSrc.Contains("MagiaNornPanel.IsOpen") && inputSrc.Contains("MagiaNornPanel.BlocksMenu"), "panel blokuje wejście i menu Esc");

            // budowa
            T(bootSrc.Contains("MagiaRuneStation.PiecePrefabName") && bootSrc.Contains("TryPlacePiece"), "Krąg runiczny + limit na gracza");
            // The plugin text must call all five boot steps: registration, config binding,
            // patching, ticking and RPC setup.
            T(pluginSrc.Contains("MagiaNornBoot.Register()") && pluginSrc.Contains("MagiaNornBoot.Bind(Config)")
              && pluginSrc.Contains("MagiaNornBoot.Apply(_harmony)") && pluginSrc.Contains("MagiaNornBoot.Tick()")
              && pluginSrc.Contains("MagiaNornBoot.EnsureRpc()"), "wtyczka: rejestracja, klucze, łatki, takt, RPC");

            // dźwięki: z prefabów gry, 3D, przestrzenne, wszystkie zdarzenia
            T(sfxSrc.Contains("spatialBlend = 1f") && sfxSrc.Contains("ZNetScene.instance.GetPrefab(n)") && sfxSrc.Contains("ZSFX"), "dźwięki 3D z prefabów gry");
            T(sfxSrc.Contains("ZRoutedRpc.Everybody, RpcPlay"), "dźwięk zdarzenia słyszą wszyscy w pobliżu");
            // Each listed event name must have a sound definition in the sound text.
            foreach (string key2 in new[] { "ChargeLoop", "Ready", "CastUrd", "CastVerdandi", "CastSkuld", "Overheat", "Quiet", "Open", "Hum", "Close",
                                            "Essence", "Heart", "Takeoff", "Wind", "Land" })
                T(sfxSrc.Contains("Snd " + key2 + " = MagiaSfx937.Def("), "dźwięk " + key2);
            // skok Bifrostu nie dublowany, stan chmury z zewnątrz
            T(!sfxSrc.Contains("\"sfx_thunder\", \"sfx_lightning\", \"sfx_eikthyr_idle\""), "skok Bifrostu nie dublowany (gra w TravelFx)");
            T(sfxSrc.Contains("RuneOfRaidho.RaidhoCloudFlight.IsCloudPose(p)") && sfxSrc.Contains("ZSyncAnimation.GetHash(\"crouching\")"), "chmura: stan z zewnątrz (pliki Raidho bez zmian)");
            T(pedSrc.Contains("internal static void CollectLive937("), "piedestał: lista do dźwięku serca");

            // wersja i poprawki po scaleniu
            T(MagiaVersionStamp.AtLeast(pluginSrc, "0.40.937"), "wersja 0.40.937");
            // A summoned hunt creature must get its hunter component right away, and only if it
            // has none yet.
            T(worldSrc.Contains("go.GetComponent<MagiaNornHunter>() == null) go.AddComponent<MagiaNornHunter>()"), "łowy: wezwany stwór od razu dostaje licznik zniknięcia");
            // A non-owner must reply to the sender instead of silently dropping the essence during
            // an ownership change.
            T(tableSrc.Contains("if (!_nv.IsOwner()) { _nv.InvokeRPC(sender, RpcEssReply, req, 0); return; }"), "esencja do stołu w trakcie zmiany gospodarza wraca do gracza");
            T(tableSrc.Contains("stół właśnie zmienił gospodarza"), "prośba o efekt przy zmianie gospodarza dostaje odpowiedź");
            T(sfxSrc.Contains("KillAll()") && sfxSrc.Contains("wiatr nie gra po śmierci"), "pętle dźwięków gasną po śmierci / wyjściu");
            T(sfxSrc.Contains("now >= s_quietUntil") && sfxSrc.Contains("40f * 40f"), "doładowanie świata (teleport, wejście) nie gra otwarcia/zamknięcia już otwartych przejść");
            // A dedicated server returns early, so boulder effects run only where something is
            // rendered.
            T(worldSrc.Contains("if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;"), "głaz: serwer dedykowany bez efektów");

            // checks reports every T call, including those made inside loops.
            checks = n;
            // detail lists every failure label, or is "OK" when no check failed.
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}
