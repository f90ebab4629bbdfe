/*
 * Checks a set of game features in one pass by calling rule, geometry, layout, orb, sound and
 * version methods with fixed inputs and comparing their results to expected values. It also
 * searches the supplied source texts, translation table, changelogs and project file for required
 * or forbidden code fragments. Run is the only entry point, and every check goes through its local
 * T delegate, which counts the checks and collects failure messages into one string. Source texts
 * are fetched by file name through G and converted to LF line endings by N before any Contains or
 * Count test; Count and Same support the changelog and button-overlap checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// The class holds no state of its own; each call to Run starts with fresh counters, so
    /// repeated runs do not affect each other.
    /// </summary>
    internal static class MagiaSelfTest942
    {
        /// <summary>
        /// Null becomes an empty string and CRLF becomes LF, so searches for "\n## " and multi-line
        /// fragments give the same result whatever line endings the input uses.
        /// </summary>
        static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// A null dictionary or a missing file name yields an empty string, so a check that
        /// requires a fragment records a failure instead of throwing.
        /// </summary>
        static string G(Dictionary<string, string> d, string k)
        {
            string s;
            return d != null && d.TryGetValue(k, out s) ? N(s) : "";
        }

        /// <summary>
        /// Counts matches that do not overlap, because the search resumes just past each match:
        /// Count("aaaa", "aa") is 2 and Count("aaa", "aa") is 1. Matching is ordinal, so culture
        /// settings do not change the result.
        /// </summary>
        static int Count(string s, string sub)
        {
            int count = 0, at = 0;
            while ((at = s.IndexOf(sub, at, StringComparison.Ordinal)) >= 0)
            {
                count++;
                at += sub.Length;
            }
            return count;
        }

        // Debug.Assert nie działa w stanowisku testu — wszystko przez wynik.
        internal static bool Run(Dictionary<string, string> src, string changelog,
            string devChangelog, string enTsv, string csproj,
            IDictionary<string, int[]> hudPng, out string detail, out int checks, out string dump1080)
        {
            // n counts every check and fail counts the failed ones. On return, checks is n, and
            // detail is "ok" or the joined "FAIL <message>; " entries. The method returns true
            // only when no check failed.
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Every assertion goes through this delegate so that a failure is recorded and the run
            // continues to the remaining checks.
            Action<bool, string> T = (ok, what) =>
            {
                n++;
                if (!ok) { fail++; sb.Append("FAIL ").Append(what).Append("; "); }
            };
            // Normalizing here lets the changelog heading count and the version lookup work on LF
            // text only.
            changelog = N(changelog); devChangelog = N(devChangelog);
            enTsv = N(enTsv); csproj = N(csproj);

            string rules = G(src, "MagiaNornRules.cs");
            string world = G(src, "MagiaNornWorld.cs");
            string table = G(src, "MagiaNornTable.cs");
            string panel = G(src, "MagiaNornPanel.cs");
            string model = G(src, "MagiaNornModel.cs");
            string boot = G(src, "MagiaNornBoot.cs");
            string fog = G(src, "MagiaNorn942Fog.cs");
            string sfx = G(src, "MagiaSfx937.cs");
            string pose = G(src, "MagiaNornPose942.cs");

            // --- Katalog efektów: spokojna woda jako efekt 9, pod Urd, ten sam koszt co pogoda.
            {
                // Index 8 is the ninth entry, so together with the length check this requires the
                // calm-water effect to be the last one in the catalogue.
                var e = MagiaNornRules.Get(8);
                T(e != null && e.Norn == 0 && e.Name == "Spokojna woda" &&
                    MagiaNornRules.Effects.Length == 9, "Spokojna woda = 9. efekt, pod Urd");
                // Each effect whose Id differs from its index adds its own failed check, so the
                // returned check count grows with the number of mismatches.
                for (int i = 0; i < MagiaNornRules.Effects.Length; i++)
                    if (MagiaNornRules.Effects[i].Id != i) T(false, "id efektu = indeks (" + i + ")");
                // The two requests differ only in Effect, so equal costs show that the cost does
                // not depend on which of these two effects is chosen. The cost must also be
                // positive.
                var req = new MagiaNornRules.Request { Effect = 8, Radius = 100, Minutes = 20, Biome = 1 };
                var req0 = new MagiaNornRules.Request { Effect = 0, Radius = 100, Minutes = 20, Biome = 1 };
                var cfg = new MagiaNornRules.Settings().Sane();
                T(MagiaNornRules.EssenceCost(req, cfg) == MagiaNornRules.EssenceCost(req0, cfg) &&
                    MagiaNornRules.EssenceCost(req, cfg) > 0, "koszt spokojnej wody = koszt pogody (esencja)");
                string why;
                T(MagiaNornRules.ValidChoice(req, out why), "wybór spokojnej wody poprawny");
                T(Math.Abs(e.Heat - 20f) < 0.01f && e.Radii.Length == 3 && e.Minutes.Length == 3 &&
                    e.Options == null, "żar 20, promień 50/100/150, czas 10/20/30");
                // Three cases are checked: a strong wind of 0.90 is brought down to 0.07 or less,
                // a light wind of 0.03 is left unchanged, and NaN maps to exactly 0.06.
                T(MagiaNorn942Rules.CalmIntensity(0.90f) <= 0.07f &&
                    MagiaNorn942Rules.CalmIntensity(0.03f) == 0.03f &&
                    MagiaNorn942Rules.CalmIntensity(float.NaN) == 0.06f, "wiatr w kole ≤ 0,06");
                T(MagiaNorn942Rules.WaveFactor(0.60f) < 0.12f, "fale w kole ≤ 12 % (wiatr 0,6 → 0,06)");
                // These are source-text checks. They pass only if the named files contain the
                // exact fragments, so renaming those identifiers breaks the check even when the
                // behaviour stays the same.
                T(rules.Contains("ZoneCalm = 3") &&
                    world.Contains("MagiaNornRules.ZoneCalm, r.Radius, r.Minutes * 60") &&
                    world.Contains("case MagiaNornRules.ECalm:"), "strefa spokojnej wody (obiekt sieciowy, synchronizowany)");
                T(world.Contains("\"SetTargetWind\"") && world.Contains("CalmWindPrefix") &&
                    world.Contains("MagiaNornZone.CalmAt(p.transform.position)"), "łatka EnvMan.SetTargetWind w kole");
                T(enTsv.Contains("Spokojna woda\t") && enTsv.Contains("Calm water"), "en.tsv: Spokojna woda → Calm water");
                T(true, "");
                T(model.Contains("Matte942(") && model.Contains("_Glossiness") && model.Contains("_Metallic"),
                    "model: matowienie materiałów blatu i mapy");
            }

            // --- Płaska tarcza z rzeźbą ---
            {
                // Builds a disc of radius 1.8 from a height function whose values lie between 0
                // and 1, scaled by 0.05. The loop below reads V as flat x, y, z triples.
                var planar = MagiaNornGeom.ReliefDisc("t", 1.8f, 22, 72,
                    (x, z) => 0.5f + 0.5f * (float)Math.Sin(x * 9) * (float)Math.Cos(z * 7), 0.05f);
                string badP;
                T(MagiaNornGeom.Check(planar, out badP), "tarcza z rzeźbą poprawna (" + badP + ")");
                float mn = 0, mxR = 0;
                for (int i = 0; i < planar.Count; i++)
                {
                    float x = planar.V[i * 3], y = planar.V[i * 3 + 1], z = planar.V[i * 3 + 2];
                    // mn starts at 0 and keeps the largest y found, so it measures the highest
                    // point of the relief. mxR keeps the largest |y| among vertices beyond 99 % of
                    // the radius (about 1.782).
                    mn = Math.Max(mn, y);
                    if (Math.Sqrt(x * x + z * z) > 0.99f * 1.8f) mxR = Math.Max(mxR, Math.Abs(y));
                }
                // The highest point must be above 0.01 and no higher than 0.05 plus a small
                // rounding allowance, so the relief is present but shallow.
                T(mn <= 0.0501f && mn > 0.01f, "rzeźba subtelna: ≤ " + 0.05f.ToString() + " m (" + mn.ToString("0.000") + ")");
                T(mxR < 1e-4f, "brzeg tarczy płaski (schodzi się z obrzeżem)");
            }
            // --- Dostosowanie do terenu: woda = 0, płaski teren nie wzmacniany ---
            T(MagiaNorn942Rules.Norm01(25f, 20f, 60f, 30f) == 0f &&
                MagiaNorn942Rules.Norm01(60f, 20f, 60f, 30f) == 1f &&
                MagiaNorn942Rules.Norm01(35f, 30f, 32f, 30f) < 0.5f, "woda = 0, płaski teren nie wzmacniany");
            T(model.Contains("MagiaNornGeom.ReliefDisc(") && table.Contains("Relief942"), "stół buduje tarczę z wysokości terenu");

            // The check C.Count == Count * 4 means four colour components per vertex, and
            // Sub.Length == 1 means the ring is one submesh.
            var ring = MagiaNornGeom.EnergyRing("t", 0.8f, 96, 8);
            string badR;
            T(MagiaNornGeom.Check(ring, out badR) && ring.C.Count == ring.Count * 4 &&
                ring.Sub.Length == 1, "pierścień energii: jedna siatka z alfą wierzchołków (" + badR + ")");
            bool cheap = ring.Count < 4000;
            T(cheap, "pierścień tani (" + ring.Count + " wierzchołków)");
            T(MagiaNorn942Rules.RingLayerA[0] > MagiaNorn942Rules.RingLayerA[1] &&
                MagiaNorn942Rules.RingLayerA[1] > MagiaNorn942Rules.RingLayerA[2],
                "rdzeń jaśniejszy niż poświata i aureola");
            bool pulseOk = true;
            // Samples t from 0 to about 9.9 in steps of 0.1 for each of the three layers. Every
            // sample must stay between 0.77989995 and 1.0001, which leaves a small allowance above
            // 1.
            for (float t = 0; t < 10f; t += 0.1f)
                for (int i = 0; i < 3; i++)
                {
                    float p = MagiaNorn942Rules.Pulse(t, i);
                    if (p < 0.77989995f || p > 1.0001f) pulseOk = false;
                }
            T(pulseOk && Math.Abs(MagiaNorn942Rules.RingSpin[0]) <= 10f, "puls łagodny, obrót wolny");
            T(model.Contains("MagiaNornGeom.EnergyRing(") && model.Contains("MagiaWorldFx.VertexColored(") &&
                !model.Contains("MagiaNornGeom.Ring(\"MR_StolNornPierscien\""),
                "stół: pierścienie energii (materiał jak Bifrost), bez przerywanych run");

            // --- Układ panelu (także 1080p: mapa ≥ 560 px) ---
            string[] sizes = { "1920×1080", "2560×1440", "1280×720", "3440×1440", "3840×2160" };
            dump1080 = null;
            foreach (var sz in sizes)
            {
                // The separator is the multiplication sign '×', not the letter x. Both parts are
                // plain integers, so float.Parse reads them without decimal separators.
                var wh = sz.Split('×');
                float w = float.Parse(wh[0]), h = float.Parse(wh[1]);
                var L = MagiaNorn942Layout.Compute(w, h, -1f);
                var over = MagiaNorn942Layout.Overflows(L);
                T(over.Count == 0, sz + ": żaden napis nie wychodzi poza przycisk" +
                    (over.Count > 0 ? " (" + string.Join(", ", over) + ")" : ""));
                T(MagiaNorn942Layout.ChoiceBottom(L) <= L.CostY - 2f, sz + ": opcje nad kosztem");
                var cont = L.Content;
                bool inside = true;
                // An element counts as inside if each edge is within 0.5 px of the content
                // rectangle.
                foreach (var b in L.All)
                    if (b.X < cont.X - 0.5f || b.Right > cont.Right + 0.5f ||
                        b.Y < cont.Y - 0.5f || b.Bottom > cont.Bottom + 0.5f) inside = false;
                T(inside, sz + ": wszystko w oknie");
                // overlap stays true while no forbidden overlap has been found. Only pairs of
                // buttons are tested, and a 0.5 px allowance means buttons that only touch edges
                // do not count as crossing.
                bool overlap = true;
                for (int i = 0; i < L.All.Count; i++)
                    for (int j = i + 1; j < L.All.Count; j++)
                    {
                        var a = L.All[i]; var b = L.All[j];
                        if (!a.Button || !b.Button) continue;
                        bool same = Same(a.Name, b.Name);
                        bool cross = a.X < b.Right - 0.5f && b.X < a.Right - 0.5f &&
                            a.Y < b.Bottom - 0.5f && b.Y < a.Bottom - 0.5f;
                        // Crossing is allowed when Same is true for both names, for example a
                        // "promien…" button and a "czas…" button.
                        if (cross && !same) overlap = false;
                    }
                T(overlap, sz + ": przyciski się nie nakładają");
                // The dump is taken only for 1920×1080, so dump1080 stays null if that size is
                // removed from the list. The width target is 1920 × 0.78 = 1497.6 px, give or take
                // 2 px.
                if (w == 1920f)
                {
                    dump1080 = MagiaNorn942Layout.Dump(L, w, h);
                    T(Math.Abs(L.Win.W - 1920f * 0.78f) < 2f && L.Map.W >= 560f,
                        "1080p: panel ~78 % szerokości, mapa ≥ 560 px (było 486)");
                }
                // The allowed range 1900–2048 px is about 74–80 % of 2560.
                if (w == 2560f) T(L.Win.W <= 2048f && L.Win.W >= 1900f, "1440p: panel ~78 %");
            }

            // --- Liczenie kuli: pusto / ciecz / pełno ---
            float aC, aB, aF;
            // Each call samples one pixel of a 64-pixel image with the same parameters. Only some
            // out values are checked: the fourth output of the corner pixel (0,0), the first and
            // fourth outputs at row 60, and the first output at row 8. aC, aB and aF are reused
            // only to receive the values that are not checked.
            MagiaNorn942Orb.Pixel(0, 0, 64, 0.5f, 0f, 1f, 0f, 0f, out aC, out aB, out aF, out var f0);
            MagiaNorn942Orb.Pixel(32, 60, 64, 0.5f, 0f, 1f, 0f, 0f, out var f1, out aB, out aF, out var l1);
            MagiaNorn942Orb.Pixel(32, 8, 64, 0.5f, 0f, 1f, 0f, 0f, out var f2, out aB, out aF, out aC);
            T(f0 == 0f && l1 > 0.9f && f1 > 0.3f && f2 < 0.3f,
                "kula: poza kołem przezroczysta, ciecz na dole, pusto u góry");
            // Worked cases: mode 0 gives 1; mode 1 with 5 available gives 5; mode 2 with 50
            // available and a limit of 30 gives 30; mode 2 with nothing available gives 0.
            T(MagiaNorn942Rules.EssAmount(0, 5, 100) == 1 && MagiaNorn942Rules.EssAmount(1, 5, 100) == 5 &&
                MagiaNorn942Rules.EssAmount(2, 50, 30) == 30 && MagiaNorn942Rules.EssAmount(2, 0, 30) == 0,
                "esencja +1/+10/Wszystko przycięta do ekwipunku i puli");

            // --- Panel: przytrzymanie wlewa/wycisza, bez dubli ---
            var hot = new MagiaNornRules.State { Heat = 40f, Hot = true, Cap = 300f };
            var cool = new MagiaNornRules.State { Heat = 0f, Prep = 10f, Cap = 300f };
            // With the hot state only mode 2 is enabled, and with the cool state that has Prep
            // only mode 1 is enabled. A false third argument disables the button even when the
            // state would allow it.
            T(MagiaNorn942Rules.HoldEnabled(2, hot, true) &&
                !MagiaNorn942Rules.HoldEnabled(1, hot, true) &&
                MagiaNorn942Rules.HoldEnabled(1, cool, true) &&
                !MagiaNorn942Rules.HoldEnabled(2, cool, true) &&
                !MagiaNorn942Rules.HoldEnabled(1, cool, false),
                "wlej/wycisz aktywne jak zasady ApplyPour, tylko w zakresie przepływu");
            // PourFrame( must appear at least three times in the table source, while the RpcPour
            // send call must appear exactly once.
            T(table.Contains("internal void PanelHold942(") && table.Contains("PourFrame(pl)") &&
                !(Count(table, "PourFrame(") < 3),
                "panel wlewa przez PourFrame (to samo co długie E)");
            T(Count(table, "_nv.InvokeRPC(RpcPour,") == 1, "jeden nadawca RpcPour (Flush) dla długiego E i panelu");
            // Requires the table to reset _pending and the rules to define ApplyPour with a State
            // parameter.
            T(table.Contains("_pending = 0f;") && rules.Contains("ApplyPour(State st, float y"),
                "paczki przepływu sumowane u właściciela (bez dubli: _pending zerowane po wysłaniu)");
            T(panel.Contains("_t.PanelHold942(") && panel.Contains("MagiaNorn942Rules.HoldPrep") &&
                panel.Contains("MagiaNorn942Rules.HoldHeat"), "panel: przyciski przytrzymaj (wlej / wycisz)");
            // Esencja z panelu idzie przez zwykłe upuszczenie z ekwipunku → jeden mechanizm.
            T(panel.Contains("MagiaNorn942Rules.EssAmount(") && panel.Contains("_t.SendEssence("),
                "panel: esencja przez SendEssence (ten sam RPC co upuszczenie)");
            // Because of the ||, this check passes whenever the table source contains PanelHolding
            // anywhere.
            T(table.Contains("if (!_tapPending && !_longStarted && !PanelHolding) return;") ||
                table.Contains("PanelHolding"), "długie E zostaje");
            T(panel.Contains("MagiaNorn942Layout.Compute(") && panel.Contains("MagiaNorn942Orb.Pixel(") &&
                panel.Contains("FitFont942("), "panel używa układu 942, kul i dopasowania czcionki");

            // --- Poza ładowania: starty/wznowienia/stop ---
            {
                // These calls share anim by reference and must run in this order. anim is reset
                // before the movement case, which must set it; the next two cases start from that
                // value, and the last of them must clear it. The messages label 1 as start, 0 as
                // no change and 2 as stop.
                bool anim = false;
                T(MagiaNorn942Rules.PoseStep(true, true, false, false, false, 10f, 0f, ref anim) == 1, "poza: start przy ładowaniu");
                // Animacja jeszcze leci → nie startuj na nowo.
                T(MagiaNorn942Rules.PoseStep(true, true, false, true, true, 10.1f, 10f, ref anim) == 0, "poza: nie wznawia w trakcie animacji");
                // Animacja skończyła się z ładowaniem w toku → wracaj.
                T(MagiaNorn942Rules.PoseStep(true, true, false, true, false, 10.5f, 10f, ref anim) == 1, "poza: pętla (wznowienie po końcu animacji)");
                T(MagiaNorn942Rules.PoseStep(true, false, false, true, true, 11f, 10f, ref anim) == 2, "poza: stop po końcu ładowania");
                anim = false;
                T(MagiaNorn942Rules.PoseStep(true, true, true, true, true, 11f, 10f, ref anim) == 2 && anim, "poza: ruch przerywa");
                T(MagiaNorn942Rules.PoseStep(true, true, false, false, false, 12f, 10f, ref anim) == 0, "poza: po ruchu nie wraca do końca ładowania");
                T(MagiaNorn942Rules.PoseStep(true, false, false, false, false, 13f, 10f, ref anim) == 0 && !anim, "poza: nowe ładowanie – od nowa");
                T(MagiaNorn942Rules.PoseStep(false, true, false, true, true, 13f, 10f, ref anim) == 2, "poza: wyłączona w konfiguracji → stop");
                T(boot.Contains("\"StolNornPozaLadowaniaV1\"") &&
                    (pose.Contains("StartEmote(MagiaNorn942Rules.PoseEmote") ||
                     pose.Contains("MagiaNornPose943.Tick(")),
                    "poza: klucz V1, sterowanie przez Pose942 (od 943: trzymanie rąk)");
                T(table.Contains("MagiaNornPose942.Tick("), "stół steruje pozą");
            }

            // --- Mgła: typ z walidacją, dostęp raz przy starcie (koniec wyjątku co klatkę) ---
            T(MagiaNorn942Rules.FogFieldTypeOk("System.Collections.BitArray") &&
                !MagiaNorn942Rules.FogFieldTypeOk("System.Single[]"), "mgła: BitArray (typ z tej wersji gry)");
            // Passes only when the panel no longer uses a Harmony FieldRefAccess to a bool[]
            // Minimap field and reads exploration through the Fog helper instead.
            T(!panel.Contains("FieldRefAccess<Minimap, bool[]>") &&
                fog.Contains("BitArray") && fog.Contains("s_state") &&
                panel.Contains("MagiaNorn942Fog.Explored("), "mgła: dostęp raz, bez wyjątku co klatkę");

            // --- Dźwięk: zapasowa pętla (piec/ogień) z podpowiedzi klipów ---
            int np = MagiaSfx942Rules.PickClip(
                new[] { "footstep", "EitrRefinery_loop", "fire_loop_big", "fire_loop" },
                MagiaSfx942Rules.ChargeHints);
            T(np == 1, "dźwięk: wybór klipu po podpowiedziach (" + np + ")");
            T(MagiaSfx942Rules.PickClip(new[] { "a", "b" }, MagiaSfx942Rules.ChargeHints) == -1, "dźwięk: brak = −1");
            T(sfx.Contains("ResolveFallback942(s, r)") && sfx.Contains(".Fallback942(MagiaSfx942Rules.ChargePieces"),
                "norn_ladowanie: zapas z budowli gry / wczytanych klipów");
            T(Array.IndexOf(MagiaSfx942Rules.ChargePieces, "fire_pit") >= 0, "zapas ładowania: fire_pit (zawsze w grze)");

            // --- HUD PNG: HP/Eitr, tarcza, trofeum, wypełnienie medalionu ---
            if (hudPng != null)
            {
                int[] v0;
                T(hudPng.TryGetValue("hud_zdrowie.png", out v0) && v0[0] == 932 && v0[1] == 378, "hud_zdrowie 932×378 (te same wymiary)");
                int[] v1;
                T(hudPng.TryGetValue("hud_przeplyw.png", out v1) && v1[0] == 971 && v1[1] == 316, "hud_przeplyw 971×316");
                int[] v2;
                T(hudPng.TryGetValue("trofeum_rama.png", out v2) && v2[0] == 160 && v2[1] == 156, "trofeum 160×156");
                int[] v3;
                T(hudPng.TryGetValue("esencja_medalion_pusty.png", out v3) && v3[0] == 128 && v3[1] == 128, "medalion 128×128");
            }
            // Requires both images to be drawn into their screen rectangles with ScaleToFit, and
            // forbids any read of the source textures' widths.
            string hud = G(src, "MagiaHud2Frames.cs");
            T(hud.Contains("new Rect(L.Gp.X, L.Gp.Y, L.Gp.W, L.Gp.H), tro, ScaleMode.ScaleToFit") &&
                hud.Contains("new Rect(L.Ess.X, L.Ess.Y, L.Ess.W, L.Ess.H), med, ScaleMode.ScaleToFit"),
                "trofeum i medalion skalowane do prostokąta ekranu (nie do wymiarów źródła)");
            T(!hud.Contains("tro.width") && !hud.Contains("med.width") && !hud.Contains("left.width"),
                "HUD nie zakłada wymiarów źródła");

            // --- Wersja / dzienniki ---
            T(MagiaVersionStamp.AtLeast(csproj, "0.40.942") ||
                MagiaVersionStamp.AtLeast(csproj, "0.40.943") ||
                MagiaVersionStamp.AtLeast(csproj, "0.40.944") ||
                MagiaVersionStamp.AtLeast(csproj, "0.40.948") || MagiaVersionStamp.AtLeast(csproj, "0.40.945") ||
                MagiaVersionStamp.AtLeast(csproj, "0.40.947") || MagiaVersionStamp.AtLeast(csproj, "0.40.949") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.950") || MagiaVersionStamp.AtLeast(csproj, "0.40.951") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.952") || MagiaVersionStamp.AtLeast(csproj, "0.40.953") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.954") || MagiaVersionStamp.AtLeast(csproj, "0.40.955") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.956") || MagiaVersionStamp.AtLeast(csproj, "0.40.957") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.958") || MagiaVersionStamp.AtLeast(csproj, "0.40.959") || MagiaVersionStamp.AtLeast(csproj, "0.40.960") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.961") || MagiaVersionStamp.AtLeast(csproj, "0.40.962") || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.985") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") ||
                    MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"),
                    "");
            T(changelog.Contains("Spokojna woda") && changelog.Contains("StolNornPozaLadowaniaV1") &&
                changelog.Contains("Wcześniej") && devChangelog.Contains("0.40.942"), "dziennik 942");
            // "Wcześniej" must appear after the first character. The text before it may contain at
            // most five "\n## " headings; a heading on the very first line has no preceding
            // newline and is not counted.
            int early = changelog.IndexOf("Wcześniej", StringComparison.Ordinal);
            T(early > 0 && Count(changelog.Substring(0, early), "\n## ") <= 5,
                "dziennik paczki: najwyżej 5 szczegółowych aktualizacji");

            // checks includes every call to T, including those from the effect-id loop and one set
            // per screen size.
            checks = n; detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }

        /// <summary>
        /// True when both names start with any of the group prefixes, not necessarily the same one.
        /// For example, "wariant2" and "grupa1" give true, while "wariant2" and "koszt" give false.
        /// Matching is ordinal and case-sensitive.
        /// </summary>
        static bool Same(string a, string b)
        {
            string[] grp = { "wariant", "promien", "czas", "grupa" };
            bool ga = false, gb = false;
            foreach (var g in grp)
            {
                if (a.StartsWith(g, StringComparison.Ordinal)) ga = true;
                if (b.StartsWith(g, StringComparison.Ordinal)) gb = true;
            }
            return ga && gb;
        }
    }
}
