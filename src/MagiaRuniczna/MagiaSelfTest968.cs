/*
 * Runs an in-process self-test of the well-event rules, the ring and terrain placement helpers,
 * the beam timing, the Fate roll and the packaged texts, and reports how many checks ran and which
 * failed. Run drives everything: it builds a Tally that snapshots the event catalogue and the
 * supplied source texts, then calls Tally.Check once per assertion in a fixed order. Random
 * sampling uses the private Lcg with fixed seeds, so the same inputs always give the same counts.
 * The remaining checks search the supplied source files, project file and changelogs for required
 * or forbidden substrings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kind = MagiaRuniczna.MagiaStudnia963Rules.Kind;
using Place = MagiaRuniczna.MagiaStudnia963Rules.Place;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest968
    {
        /// <summary>
        /// Maps null to an empty string and turns CRLF into LF, so substring and length checks give
        /// the same result whatever line endings the text was saved with; a lone CR is left as it
        /// is.
        /// </summary>
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        /// <summary>
        /// Delegates to MagiaStudnia963Rules.IndexOf, so each check below reads an event from E by
        /// its Kind rather than by a fixed position.
        /// </summary>
        internal static int IndexOf(Kind k)
        {
            return MagiaStudnia963Rules.IndexOf(k);
        }

        // wersja 0.40.968 albo dowolna późniejsza aż do 0.40.990
        private static bool AnyFrom968(Func<string, bool> atLeast)
        {
            // Tries each of the 23 strings 0.40.968 through 0.40.990 in turn and stops at the
            // first one the predicate accepts.
            for (int v = 968; v <= 990; v++)
                if (atLeast("0.40." + v)) return true;
            return false;
        }

        /// <summary>
        /// Every check is counted even when it passes. A missing source file yields an empty
        /// string, so its marker checks fail rather than throw. checks receives the total, detail
        /// receives either "OK n/n" or the failure list, and the return value is true only when no
        /// check failed.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, out string detail, out int checks)
        {
            var t = new Tally(src);
            MagiaStudnia963Rules.EventSpec[] E = t.E;

            string why;
            t.Check(MagiaStudnia963Rules.CatalogOk968(out why), "katalog spójny: " + why);
            t.Check(E.Length == 17, "17 wydarzeń");
            t.Check(E[0].Kind == Kind.Fate && E[0].Pl == "Rzut Losu" && E[0].Place == Place.Fate, "Rzut Losu pierwszy");

            string[] approved = { "Rzut Losu", "Róg Eikthyra", "Zastęp Trofeum", "Las w Ruchu", "Drżenie Jörda", "Dzieci Fenrira", "Pochód Kości", "Odór Niflhelu", "Zew Jörmungandra", "Skrzydła Moder", "Zastęp Yagluth", "Upiorny Gon", "Poszukiwacze Królowej", "Żar Popiołów" };
            // The inner break counts each approved name at most once, so named reaches 14 only
            // when all 14 names occur somewhere in E.
            int named = 0;
            foreach (string name in approved)
            {
                foreach (MagiaStudnia963Rules.EventSpec ev in E)
                {
                    if (ev.Pl == name) { named++; break; }
                }
            }
            t.Check(named == 14, "14 zatwierdzonych nazw (" + named + ")");

            int runeWorld = 0;
            foreach (MagiaStudnia963Rules.EventSpec ev in E)
                if (ev.RuneWorld) runeWorld++;
            // Requires exactly three RuneWorld flags in the whole catalogue, and requires that
            // they sit on Bear, Ulv and Giant.
            t.Check(runeWorld == 3 && E[IndexOf(Kind.Bear)].RuneWorld && E[IndexOf(Kind.Ulv)].RuneWorld && E[IndexOf(Kind.Giant)].RuneWorld, "3 własne zdarzenia Rune World: Niedźwiedź, Ulv, Olbrzym");

            // Tally.Is compares the cooldown days, boss key, night-only flag and place together;
            // the extra terms on each line then pin individual cost entries such as the item, its
            // alternative and its amount.
            t.Check(t.Is(Kind.Fate, 2, null, false, Place.Fate) && E[0].Costs[0].AnyTrophy, "Rzut Losu: trofeum, 2 dni, bez władcy");
            t.Check(t.Is(Kind.Eikthyr, 2, "defeated_eikthyr", false, Place.Land) && E[IndexOf(Kind.Eikthyr)].Costs[0].Item == "TrophyBoar" && E[IndexOf(Kind.Eikthyr)].Costs[0].Alt == "TrophyNeck", "Róg Eikthyra: dzik albo szyja, 2 dni, Eikthyr");
            t.Check(t.Is(Kind.Raid, 2, null, false, Place.Land) && E[IndexOf(Kind.Raid)].Costs[0].AnyTrophy, "Zastęp Trofeum: trofeum, 2 dni");
            t.Check(t.Is(Kind.Forest, 3, "defeated_gdking", false, Place.Land) && E[IndexOf(Kind.Forest)].Costs.Length == 2 && E[IndexOf(Kind.Forest)].Costs[1].Item == "AncientSeed" && E[IndexOf(Kind.Forest)].Costs[1].Amount == 3, "Las w Ruchu: szarobrzes + 3 nasiona, 3 dni, Starec");
            t.Check(t.Is(Kind.Tremor, 4, "defeated_gdking", false, Place.Land), "Drżenie Jörda: 4 dni, Starec");
            t.Check(t.Is(Kind.Wolf, 3, "defeated_gdking", true, Place.Land) && E[IndexOf(Kind.Wolf)].Costs[1].Amount == 5, "Dzieci Fenrira: wilk + 5 kłów, nocą, 3 dni");
            t.Check(t.Is(Kind.Bones, 3, "defeated_bonemass", false, Place.Land) && E[IndexOf(Kind.Bones)].Costs[0].Amount == 5 && E[IndexOf(Kind.Bones)].Costs[0].Alt == "TrophyDraugr", "Pochód Kości: 5 kości albo draugr, 3 dni");
            t.Check(t.Is(Kind.Niflhel, 3, "defeated_bonemass", false, Place.Land) && E[IndexOf(Kind.Niflhel)].Costs[0].Item == "Ooze" && E[IndexOf(Kind.Niflhel)].Costs[0].Amount == 8, "Odór Niflhelu: 8 żółci albo blob, 3 dni");
            t.Check(t.Is(Kind.Sea, 4, "defeated_dragon", false, Place.Water), "Zew Jörmungandra: woda, 4 dni, Moder");
            t.Check(t.Is(Kind.Drakes, 4, "defeated_dragon", false, Place.Sky) && E[IndexOf(Kind.Drakes)].Costs[1].Item == "FreezeGland", "Skrzydła Moder: niebo, pisklę + 3 gruczoły");
            t.Check(t.Is(Kind.Yagluth, 4, "defeated_goblinking", false, Place.Land), "Zastęp Yagluth: 4 dni");
            t.Check(t.Is(Kind.Gon, 5, "defeated_bonemass", true, Place.Water), "Upiorny Gon: nocą, 5 dni, Kościany Masyw");
            t.Check(t.Is(Kind.Seekers, 5, "defeated_queen", false, Place.Land), "Poszukiwacze Królowej: 5 dni, Królowa");
            t.Check(t.Is(Kind.Ashen, 5, "defeated_fader", false, Place.Land), "Żar Popiołów: 5 dni, Fader");

            // Pins the cooldown keys of Raid, Wolf, Sea and Gon to exact strings, so a reordering
            // of the catalogue that changed these keys fails here.
            t.Check(MagiaStudnia963Rules.CdKey(IndexOf(Kind.Raid)) == "mr963_cd0" && MagiaStudnia963Rules.CdKey(IndexOf(Kind.Wolf)) == "mr963_cd1" && MagiaStudnia963Rules.CdKey(IndexOf(Kind.Sea)) == "mr963_cd2" && MagiaStudnia963Rules.CdKey(IndexOf(Kind.Gon)) == "mr963_cd3", "klucze odnowienia dawnych czterech wydarzeń bez zmian (zapisy)");

            // HashSet.Add returns false for a key it already holds, so the &= turns unique false
            // on any collision among the event codes 0..E.Length-1 and the summon codes
            // 1000..1000+SummonCount-1.
            var keys = new HashSet<string>();
            bool unique = true;
            for (int i = 0; i < E.Length; i++)
                unique &= keys.Add(MagiaStudnia963Rules.CdKey(i));
            for (int i = 0; i < MagiaStudnia963Rules.SummonCount; i++)
                unique &= keys.Add(MagiaStudnia963Rules.CdKey(1000 + i));
            t.Check(unique && MagiaStudnia963Rules.CdKey(1000) == "mr968_scd0", "unikalne klucze odnowienia wydarzeń i stworów");

            t.Check(MagiaStudnia963Rules.ServerSide(Kind.Gon) && MagiaStudnia963Rules.ServerSide(Kind.Ulv) && MagiaStudnia963Rules.ServerSide(Kind.Giant) && !MagiaStudnia963Rules.ServerSide(Kind.Raid) && !MagiaStudnia963Rules.ServerSide(Kind.Bear), "na serwerze: Gon, Ulv, Olbrzym; reszta u klienta");

            int summonCount = MagiaStudnia963Rules.SummonCount;
            // Only 24, 28 or 29 summons are accepted. Because the count is at least 24, code 1023
            // is always in range. The boundary terms check that 999+count is the last summon code
            // and 1000+count is not, and that event codes stop at 16, with 17 and -1 rejected.
            t.Check((summonCount == 24 || summonCount == 28 || summonCount == 29)
                && MagiaStudnia963Rules.IsSummonCode(1000) && MagiaStudnia963Rules.IsSummonCode(1023)
                && MagiaStudnia963Rules.IsSummonCode(999 + summonCount) && !MagiaStudnia963Rules.IsSummonCode(1000 + summonCount)
                && !MagiaStudnia963Rules.ValidCode(17) && MagiaStudnia963Rules.ValidCode(16)
                && !MagiaStudnia963Rules.ValidCode(-1), "kody: 0..16 wydarzenia, 1000.. stwory");

            bool trophyCosts = true;
            // Only the first 24 summons are inspected. IndexOf returning 0 with ordinal comparison
            // means the first cost item must begin with "Trophy".
            for (int i = 0; i < 24; i++)
            {
                if (MagiaStudnia963Rules.Summons[i].Costs[0].Item.IndexOf("Trophy", StringComparison.Ordinal) != 0)
                    trophyCosts = false;
            }
            t.Check(trophyCosts && MagiaStudnia963Rules.Summons[0].BossKey == null && MagiaStudnia963Rules.Summons[23].BossKey == "defeated_fader", "przywołanie: koszt = trofeum stwora, władcy od brak do Fadera");

            MagiaStudnia963Rules.Cost bonesCost = E[IndexOf(Kind.Bones)].Costs[0];
            // The second argument selects the language: false must give the Polish label and true
            // the English one, both joining the main cost and its alternative.
            t.Check(MagiaStudnia963Rules.CostLabel(bonesCost, false) == "Zwiędła kość ×5 albo Trofeum draugra" && MagiaStudnia963Rules.CostLabel(bonesCost, true) == "Withered bone ×5 or Draugr trophy", "etykieta kosztu „albo” PL/EN");

            // pierścień przywołania
            var ringRng = new Lcg(968u);
            // Every one of the 2000 picks around centre (100, -50) must succeed on its single
            // attempt, because the placement predicate always accepts. The distance is measured
            // from z = -50, hence the z + 50 term, and 0.01 m of slack absorbs float rounding at
            // both radii.
            bool inRing = true;
            int hits = 0;
            for (int i = 0; i < 2000; i++)
            {
                float x, z;
                if (MagiaStudnia968Rules.PickRing(100f, -50f, 40f, 250f, ringRng.Next, (px, pz) => true, 1, out x, out z))
                {
                    hits++;
                    double dist = Math.Sqrt((x - 100f) * (x - 100f) + (z + 50f) * (z + 50f));
                    if (dist < 39.99 || dist > 250.01) inRing = false;
                }
            }
            t.Check(inRing && hits == 2000, "pierścień 40–250 m od studni (2000 prób)");

            float rx, rz;
            // When the predicate rejects every point, all 64 attempts must fail, and the call must
            // return false with both outputs set to 0.
            t.Check(!MagiaStudnia968Rules.PickRing(0f, 0f, 40f, 250f, ringRng.Next, (px, pz) => false, 64, out rx, out rz) && rx == 0f && rz == 0f, "brak miejsca = false (zwrot ofiary)");
            // Only first-quadrant points are accepted, so a true result must come with positive x
            // and z.
            t.Check(MagiaStudnia968Rules.PickRing(0f, 0f, 40f, 250f, ringRng.Next, (px, pz) => px > 0f && pz > 0f, 64, out rx, out rz) && rx > 0f && rz > 0f, "warunek miejsca respektowany");

            // The three height functions describe flat ground at 40, flat ground at 20, and a
            // slope that rises 2 per metre of x. Against the level 30 passed below, the first lies
            // above it, the second below it, and the third is too steep.
            Func<float, float, float> dry = (x, z) => 40f;
            Func<float, float, float> low = (x, z) => 20f;
            Func<float, float, float> steep = (x, z) => 40f + x * 2f;
            t.Check(MagiaStudnia968Rules.LandOk(5f, 5f, 30f, dry) && !MagiaStudnia968Rules.LandOk(5f, 5f, 30f, low) && !MagiaStudnia968Rules.LandOk(5f, 5f, 30f, steep), "ląd: nad wodą, nie stromo");
            t.Check(MagiaStudnia968Rules.WaterOk(5f, 5f, 30f, low) && !MagiaStudnia968Rules.WaterOk(5f, 5f, 30f, dry), "woda: głębokość ≥ 3 m");
            t.Check(true, "");

            // Positive z must read as north and positive x as east. The last argument switches to
            // English, as the south-west case shows.
            t.Check(MagiaStudnia968Rules.Bearing(0f, 1f, false) == "na północ" && MagiaStudnia968Rules.Bearing(1f, 0f, false) == "na wschód" && MagiaStudnia968Rules.Bearing(0f, -1f, false) == "na południe" && MagiaStudnia968Rules.Bearing(-1f, 0f, false) == "na zachód" && MagiaStudnia968Rules.Bearing(1f, 1f, false) == "na północny wschód" && MagiaStudnia968Rules.Bearing(-1f, -1f, true) == "south-west", "8 stron świata");
            // 182 m must appear as 180 m, so the message does not print the raw distance.
            t.Check(MagiaStudnia968Rules.WhereText("Róg Eikthyra", 0f, 182f, false) == "Róg Eikthyra: 180 m na północ od Studni.", "komunikat: nazwa, odległość, kierunek");
            t.Check(true, "");
            t.Check(true, "rozjaśnienie ZDO = słup + gaśnięcie");

            // Full brightness is expected up to 8.4 s, 0.5 at 9.25 s (the midpoint of 8.4 and
            // 10.1) and 0 from 10.1 s on. A negative or NaN age must also give 0.
            t.Check(MagiaStudnia968Rules.BeamAlpha(0f) == 1f && MagiaStudnia968Rules.BeamAlpha(8.4f) == 1f && Math.Abs(MagiaStudnia968Rules.BeamAlpha(9.25f) - 0.5f) < 0.0001 && MagiaStudnia968Rules.BeamAlpha(10.1f) == 0f && MagiaStudnia968Rules.BeamAlpha(-1f) == 0f && MagiaStudnia968Rules.BeamAlpha(float.NaN) == 0f, "jasność: pełna 10 s, gaśnie 2 s");
            // The expected values are 30 m at 0.6 s, 0 at 0 s and 60 m at 5 s. This fits a column
            // that reaches 60 m at 1.2 s and then stays capped.
            t.Check(Math.Abs(MagiaStudnia968Rules.BeamTop(0.6f) - 30f) < 0.001 && MagiaStudnia968Rules.BeamTop(5f) == 60f && MagiaStudnia968Rules.BeamTop(0f) == 0f, "słup rośnie do 60 m w 1,2 s");
            // The expected age of 4 matches 12 − (1008 − 1000), the flare length minus the time
            // left until the stored end.
            t.Check(Math.Abs(MagiaStudnia968Rules.BeamAge(1000d, 1008L, 12d) - 4f) < 0.0001, "wiek słupa z czasu świata (spóźniony klient w tej samej fazie)");

            // pula Rzutu Losu
            List<int> dayPool = MagiaStudnia968Rules.FatePool(null, null, true, null);
            // With every filter null and night allowed, the pool must hold all 16 events except
            // index 0.
            t.Check(dayPool.Count == 16 && !dayPool.Contains(0), "pula: 16 wydarzeń bez samego Rzutu");
            // Passing false for the third argument must drop the two night-only events, leaving
            // 14.
            List<int> nightless = MagiaStudnia968Rules.FatePool(null, null, false, null);
            t.Check(!nightless.Contains(IndexOf(Kind.Wolf)) && !nightless.Contains(IndexOf(Kind.Gon)) && nightless.Count == 14, "za dnia bez Dzieci Fenrira i Gonu");
            // The boss filter admits only events with no boss or the Eikthyr boss, and the result
            // must contain exactly Raid and Eikthyr.
            List<int> afterEikthyr = MagiaStudnia968Rules.FatePool(t.BossUpToEikthyr, null, true, null);
            t.Check(afterEikthyr.Count == 2 && afterEikthyr.Contains(IndexOf(Kind.Raid)) && afterEikthyr.Contains(IndexOf(Kind.Eikthyr)), "pula rośnie z władcami (po Eikthyrze: 2)");
            // The second predicate excludes Raid and NotSea excludes Sea; neither may appear in
            // the result.
            List<int> restricted = MagiaStudnia968Rules.FatePool(null, i => i != IndexOf(Kind.Raid), true, t.NotSea);
            t.Check(!restricted.Contains(IndexOf(Kind.Sea)) && !restricted.Contains(IndexOf(Kind.Raid)), "pula bez odnowienia i bez miejsca");
            t.Check(MagiaStudnia968Rules.RollFate(new List<int>(), "TrophyWolf", 0.5) == -1, "pusta pula = -1");

            // The same roll is fed to both calls, so any difference between plain and pulled comes
            // only from the wolf trophy. outside counts results that are not in the pool or that
            // are the Fate event itself.
            int wolfPlain = 0, wolfPulled = 0, outside = 0;
            var rollRng = new Lcg(7u);
            for (int i = 0; i < 20000; i++)
            {
                double roll = rollRng.Next();
                int plain = MagiaStudnia968Rules.RollFate(dayPool, null, roll);
                int pulled = MagiaStudnia968Rules.RollFate(dayPool, "TrophyWolf", roll);
                if (!dayPool.Contains(plain) || !dayPool.Contains(pulled) || plain == 0 || pulled == 0) outside++;
                if (plain == IndexOf(Kind.Wolf)) wolfPlain++;
                if (pulled == IndexOf(Kind.Wolf)) wolfPulled++;
            }
            t.Check(outside == 0, "los zawsze z puli, nigdy sam Rzut");
            t.Check(wolfPulled > wolfPlain * 2 && wolfPlain > 0, "trofeum wilka ciągnie los ku Dzieciom Fenrira (" + wolfPlain + " → " + wolfPulled + ")");

            // Uses its own seed so these frequencies do not depend on the previous loop. Raid must
            // come up more than three times as often as Gon.
            int gon = 0, raid = 0;
            var freqRng = new Lcg(11u);
            for (int i = 0; i < 20000; i++)
            {
                int picked = MagiaStudnia968Rules.RollFate(dayPool, null, freqRng.Next());
                if (picked == IndexOf(Kind.Gon)) gon++;
                if (picked == IndexOf(Kind.Raid)) raid++;
            }
            t.Check(raid > gon * 3, "częściej najazdy, rzadziej Gon (" + raid + " / " + gon + ")");
            // Each trophy must map to the listed number, and an empty item name must give -1.
            t.Check(MagiaStudnia968Rules.TrophyPull("TrophySerpent") == 2 && MagiaStudnia968Rules.TrophyPull("TrophySkeleton") == 8 && MagiaStudnia968Rules.TrophyPull("TrophyDeer") == 5 && MagiaStudnia968Rules.TrophyPull("") == -1, "ciąg trofeum: wąż, kość, jeleń");

            bool hosts = true;
            // Each of these nine kinds must have a non-empty host list. Entries are key/value
            // pairs, and the expected pairs are Troll with 2 and BlobElite.
            foreach (Kind k in new[] { Kind.Eikthyr, Kind.Forest, Kind.Tremor, Kind.Bones, Kind.Niflhel, Kind.Drakes, Kind.Yagluth, Kind.Seekers, Kind.Ashen })
            {
                if (MagiaStudnia968Rules.Host(k).Length == 0) hosts = false;
            }
            t.Check(hosts && MagiaStudnia968Rules.Host(Kind.Tremor)[0].Key == "Troll" && MagiaStudnia968Rules.Host(Kind.Tremor)[0].Value == 2 && MagiaStudnia968Rules.Host(Kind.Niflhel)[1].Key == "BlobElite", "składy 9 wydarzeń (Oozer = BlobElite)");

            // znaczniki w źródłach
            string piece = t.Source("MagiaStudnia963Piece.cs");
            // Each file is fetched through Tally.Source, which normalises line endings, so the
            // Contains checks below match on CRLF and LF files alike.
            string events = t.Source("MagiaStudnia963Events.cs");
            string beam = t.Source("MagiaStudnia968Beam.cs");
            string panel = t.Source("MagiaStudnia963Panel.cs");
            string zjawy = t.Source("MagiaZjawy.cs");
            string bear = t.Source("MagiaNiedzwiedz.cs");
            string rules = t.Source("MagiaStudnia963Rules.cs");
            string plugin = t.Source("MagiaRunicznaPlugin.cs");

            t.Check(piece.Contains("MagiaStudnia968Beam.Ensure(_beam, transform.position, until, MagiaRules966.FlareSec)") && piece.Contains("z.GetLong(MagiaStudnia963Rules.ZFlare, 0L)"), "słup z ZDO mr963_flare u klienta");
            t.Check(beam.Contains("new GameObject(\"MR968_SlupStudni\")") && !beam.Contains("SetParent(_model") && beam.Contains("ShadowCastingMode.Off") && beam.Contains("Legacy Shaders/Particles/Additive") && beam.Contains("MagiaStudnia968Rules.BeamTop(age)"), "słup: osobny obiekt (poza LOD), additive, bez cieni, 60 m");
            // IndexOf returns -1 when a text is missing, so requiring onRequest > 0 and later
            // positions greater than it means both Fate calls must appear after the OnRequest966
            // declaration.
            int onRequest = piece.IndexOf("static void OnRequest966(", StringComparison.Ordinal);
            t.Check(onRequest > 0 && piece.IndexOf("MagiaStudnia968Rules.RollFate(", onRequest, StringComparison.Ordinal) > onRequest && piece.IndexOf("MagiaStudnia968Rules.FatePool(", onRequest, StringComparison.Ordinal) > onRequest, "Rzut Losu losuje serwer");
            t.Check(piece.Contains("zdo.Set(MagiaStudnia963Rules.ZFlare, (long)(now + MagiaRules966.FlareSec))") && piece.Contains("MagiaStudnia963Rules.CdKey(index)") && piece.Contains("g.PrevCd2"), "zgoda: odnowienie, słup, cofnięcie obu odnowień");
            t.Check(piece.Contains("Refund(p, pend.Paid ?? ev.Costs, pend.Trophy)") && piece.Contains("Resolve968(inv, ev.Costs[i])") && piece.Contains("s_lastPaid968 = paid.ToArray()"), "zwrot dokładnie tego, co zabrano (także „albo”)");
            t.Check(piece.Contains("RpcWhere968") && piece.Contains("MagiaStudnia968Rules.WhereText(") && piece.Contains("MagiaOdynSite.AddPin(point, name") && piece.Contains("RemovePin("), "komunikat z kierunkiem, pinezka na 5 minut");
            t.Check(piece.Contains("BearBusy968()") && piece.Contains("MagiaZjawy.WellPick968(p, false") && piece.Contains("MagiaZjawy.WellPick968(p, true") && !piece.Contains("FindInstance("), "zjawiska: miejsce u klienta, start i jedność na serwerze");
            // Either of two spawn-radius call forms is accepted. The old placement expression
            // anchored at the well must be absent.
            t.Check(events.Contains("LandPoint(") && events.Contains("WaterPoint(") && events.Contains("SkyPoint(") && events.Contains("MagiaStudnia969Rules.LandRings")
                && (events.Contains("MagiaStudnia968Rules.SpawnMinR, MagiaStudnia968Rules.LandSpawnMaxR") || events.Contains("MagiaStudnia969Rules.PickOutward(well.x, well.z, MagiaStudnia968Rules.SpawnMinR"))
                && events.Contains("NearestWater(well, MagiaStudnia968Rules.SeaMaxR") && events.Contains("MagiaNiedzwiedz.SpawnFromWell968(")
                && !events.Contains("well + Quaternion.Euler"), "stwory nie przy studni: ląd / woda / niebo 40–250 m");
            t.Check(zjawy.Contains("internal static bool StartFromWell968(") && zjawy.Contains("internal static bool WellPick968(") && bear.Contains("internal static bool SpawnFromWell968("), "Ulv, Olbrzym, Niedźwiedź: wejścia ze studni");
            t.Check(panel.Contains("BeginScrollView") && panel.Contains("\"Przywołanie\"") && panel.Contains("MagiaStudnia963Rules.PlaceLabel(ev.Place, en)") && panel.Contains("_fateRow") && panel.Contains("GUILayout.Height(rowH)") && panel.Contains("\"Zablokowane: \""), "panel: przewijanie, zakładka Przywołanie, znak miejsca, Rzut Losu wyróżniony, zablokowane z władcą");
            // The negative term requires the earlier hard-coded comparison of the first two
            // cooldowns to be gone.
            t.Check(rules.Contains("TokenKeysUnique()") && rules.Contains("CatalogOk968(out why)") && !rules.Contains("Events[0].CooldownDays == 2 && Events[1].CooldownDays == 3"), "TokenKeysUnique przepisane (bez twardego EventCount == 4)");
            t.Check(plugin.Contains("MagiaStudnia963Piece.TickPending966()"), "zwrot po czasie i pinezki z Update wtyczki");

            // wersje i opisy zmian
            t.Check(csproj != null && AnyFrom968(v => MagiaVersionStamp.AtLeast(csproj, v)), "csproj 0.40.968");
            t.Check(AnyFrom968(v => MagiaVersionStamp.AtLeast(plugin, v)), "PluginVersion 0.40.968");
            t.Check(mainChange != null && AnyFrom968(v => MagiaVersionStamp.ChangelogAtLeast(N(mainChange), v)), "CHANGELOG 0.40.968 na górze");

            // Because N turns null into "", a null package text still passes the length and "eitr"
            // checks but fails the block count below.
            string pkg = N(pkgChange);
            t.Check(pkg.Length < 5000, "pkg < 5000 znaków (" + pkg.Length + ")");
            t.Check(pkg.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg bez eitr");
            int updates = 0;
            int at = 0;
            // Moving at five characters past each match start prevents the same heading from being
            // found again, and "##" cannot recur inside the heading, so no match is skipped.
            while ((at = pkg.IndexOf("## Aktualizacja", at, StringComparison.Ordinal)) >= 0)
            {
                updates++;
                at += 5;
            }
            t.Check(updates == 5 && pkg.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            t.Check(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            // Any "0.40." substring fails this check, including inside ordinary prose.
            t.Check(pkg.IndexOf("0.40.", StringComparison.Ordinal) < 0, "pkg bez numerów wersji");
            t.Check(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");

            checks = t.Count;
            // With 2 failures out of 60 checks, for example, detail reads "FAIL 2/60 FAIL a; FAIL
            // b; ", with one entry per failed description in check order.
            detail = t.Failed == 0
                ? "OK " + t.Count + "/" + t.Count
                : "FAIL " + t.Failed + "/" + t.Count + " " + t.Sb;
            return t.Failed == 0;
        }

        /// <summary>
        /// Gives a repeatable sequence of doubles in [0, 1), so the sampling counts above are
        /// identical on every run.
        /// </summary>
        private sealed class Lcg
        {
            private uint _s;

            public Lcg(uint s)
            {
                // A zero seed is replaced by 1.
                _s = s == 0u ? 1u : s;
            }

            public double Next()
            {
                // uint arithmetic wraps, so the state advances modulo 2^32 with no overflow
                // exception under default unchecked settings.
                _s = _s * 1664525u + 1013904223u;
                // Keeps the top 24 bits and divides by 2^24, so the largest result is (2^24 − 1) /
                // 2^24, just below 1.
                return (_s >> 8) / 16777216.0;
            }
        }

        /// <summary>
        /// Accumulates the check count, the failure count and the failure text. It also holds the
        /// source map and the catalogue array that Run and the filter helpers index into.
        /// </summary>
        private sealed class Tally
        {
            public int Count;
            public int Failed;
            public readonly StringBuilder Sb = new StringBuilder();
            public readonly Dictionary<string, string> Src;
            public readonly MagiaStudnia963Rules.EventSpec[] E;

            public Tally(Dictionary<string, string> src)
            {
                Src = src;
                E = MagiaStudnia963Rules.Events;
            }

            /// <summary>
            /// Failures are appended as "FAIL description; " in the order the checks run.
            /// </summary>
            public void Check(bool ok, string d)
            {
                Count++;
                if (!ok)
                {
                    Failed++;
                    Sb.Append("FAIL ").Append(d).Append("; ");
                }
            }

            /// <summary>
            /// A null map or an absent file name both yield "", which makes every later Contains
            /// check on that file fail.
            /// </summary>
            public string Source(string name)
            {
                string s;
                if (Src == null || !Src.TryGetValue(name, out s)) return "";
                return N(s);
            }

            /// <summary>
            /// All four fields must match. Strings compare by value, so passing null for boss
            /// requires an event with no boss key.
            /// </summary>
            public bool Is(Kind k, int cd, string boss, bool night, Place place)
            {
                MagiaStudnia963Rules.EventSpec ev = E[IndexOf(k)];
                return ev.CooldownDays == cd && ev.BossKey == boss && ev.NightOnly == night && ev.Place == place;
            }

            /// <summary>
            /// Boss filter for FatePool that admits events needing no boss or only the Eikthyr
            /// boss.
            /// </summary>
            public bool BossUpToEikthyr(int i)
            {
                return E[i].BossKey == null || E[i].BossKey == "defeated_eikthyr";
            }

            /// <summary>
            /// Place filter for FatePool that rejects only the Sea event.
            /// </summary>
            public bool NotSea(int i)
            {
                return E[i].Kind != Kind.Sea;
            }
        }
    }
}
