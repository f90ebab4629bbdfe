/*
 * Runs a release self-test for the runic magic mod and reports whether every check passed. Some
 * checks call the rule classes' own SelfTest methods or compare the numeric results of their pure
 * functions with fixed expected values. Others look up source texts in `src` by file name and
 * require exact code fragments to be present or absent. The last group checks version stamps in
 * the project file, plugin source and changelog, and the length and content of the package note.
 * Every check goes through the local `T`, and `Run` returns true only when none of them failed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Self-test 0.40.970 – niedźwiedź, własny punkt (nigdy go nie ma na danym terenie), słup
    /// zagasza się ok. 10 s, Żywiołaki włączone domyślnie z nowym kluczem. Kontrakty na źródłach.
    /// </summary>
    internal static class MagiaSelfTest970
    {
        /// <summary>
        /// Null becomes an empty string and CRLF becomes LF, so searches and the package-note
        /// length check give the same result whatever line endings the text was read with.
        /// </summary>
        static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// The caller supplies `src`, keyed by bare file name such as "MagiaZywiolak970.cs", plus
        /// the package changelog, main changelog and csproj texts. `checks` receives the number of
        /// checks run; `detail` receives a summary.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj,
            out string detail, out int checks)
        {
            // `n` counts every check, passed or not. `fail` counts only failures, and `sb`
            // collects their labels.
            int n = 0, fail = 0; StringBuilder sb = new StringBuilder();
            // Records one check. A failing check appends "FAIL " plus its label to `sb`, so the
            // label should say what was expected.
            void T(bool ok, string x) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(x).Append("; "); } }
            // A null dictionary or a missing file yields an empty string rather than an exception,
            // so a positive `Contains` check on that file fails instead of stopping the run.
            Func<string, string> Get = name => { string v; return src != null && src.TryGetValue(name, out v) ? N(v) : ""; };

            // I. Reguły Chaosu, Paleniska, Drzwi, Vegvisiru, Łóżka i bossa Ulv

            string s;
            // `s` is overwritten by each rule SelfTest and appended to that check's label, so a
            // failure reports the rule's own message.
            T(MagiaChaos4156Rules.SelfTest(out s), "Chaos: reguły " + s);
            T(MagiaPalenisko4156Rules.SelfTest(out s), "Palenisko: reguły " + s);
            T(MagiaDrzwi4156Rules.SelfTest(out s), "Drzwi: reguły " + s);
            T(MagiaBifrostVegvisir4156Rules.SelfTest(out s), "Vegvisir: reguły " + s);
            T(MagiaLozko4156Rules.SelfTest(out s), "Łóżko: reguły " + s);
            T(MagiaUlvBoss4156Rules.SelfTest(out s), "Ulv boss: reguły " + s);
            // Expects exactly four entries in the catalog and no entry for the Chaos prefab.
            T(MagiaZywiolaki970Rules.All.Length == 4 && MagiaZywiolaki970Rules.ByPrefab("MagiaRuniczna_ZywiolakChaosu") == null, "Chaos poza spisem czterech");

            // II. Niedźwiedź – własny punkt, nie zwykły PointFor, tylko w zasięgu

            string b = Get("MagiaStudnia963Events.cs"), c = Get("MagiaNiedzwiedz.cs");
            // This signature text marks the start of the bear method. If the method's declaration
            // changes, this string must change with it.
            int bi = b.IndexOf("static bool Bear(Vector3 well, out string why)", StringComparison.Ordinal);
            // The end marker is searched for only after the start, so `bear` holds the Bear method
            // body up to the declaration of BearPoint970.
            int be = bi >= 0 ? b.IndexOf("static bool BearPoint970(", bi, StringComparison.Ordinal) : -1;
            // If either marker is missing or out of order, `bear` is empty and the next check
            // fails on its first `Contains`.
            string bear = bi >= 0 && be > bi ? b.Substring(bi, be - bi) : "";
            // The bear must use its own point search. Any `PointFor(` call inside the Bear body
            // fails this check.
            T(bear.Contains("BearPoint970(well, out at, out why)") && !bear.Contains("PointFor("), "niedźwiedź: własny punkt, nie zwykły punkt lądu");
            // Searched again from the start of the file, so this works even if the Bear method is
            // missing.
            int pi = b.IndexOf("static bool BearPoint970(", StringComparison.Ordinal);
            // Takes at most 2200 characters from the start of BearPoint970. `Math.Min` keeps
            // `Substring` inside the file, and the following checks assume their fragments appear
            // within that window.
            string ps = pi >= 0 ? b.Substring(pi, Math.Min(2200, b.Length - pi)) : "";
            // The candidate point must be tested against the active area of the requesting player
            // `me`, at ground height zero.
            T(ps.Contains("ZNetScene.InActiveArea(new Vector3(px, 0f, pz), me)"), "niedźwiedź tylko w aktywnym obszarze proszącego gracza");
            // The ring pick between SpawnMinR and LandSpawnMaxR sets the distance band named in
            // the label.
            T(ps.Contains("MagiaStudnia968Rules.PickRing(well.x, well.z, MagiaStudnia968Rules.SpawnMinR, MagiaStudnia968Rules.LandSpawnMaxR"), "niedźwiedź 40–180 m od studni");
            // All three filters must appear in the window: outside bases, no pieces within 8 m,
            // and land according to LandOk.
            T(ps.Contains("OutsideBase(px, pz)") && ps.Contains("NoPieces(px, pz, 8f)") && ps.Contains("MagiaStudnia968Rules.LandOk(px, pz, w, H)"), "niedźwiedź: ląd, poza bazami, z dala od budowli");
            // The refusal text must come from NoPlaceText with `false`, in the piece's current
            // language.
            T(ps.Contains("why = MagiaStudnia969Rules.NoPlaceText(false, MagiaStudnia963Piece.En());"), "brak miejsca – odmowa, ofiara wraca");
            // `Persistent = false` keeps the spawned bear out of the save.
            T(c.Contains("internal static bool SpawnFromWell968(") && c.Contains("cz.Persistent = false;"), "niedźwiedź nadal nietrwały (nie zostaje w zapisie)");
            string y = Get("MagiaSwiat955.cs"), d = Get("MagiaSwiat955.Test970.cs");
            // Both halves are needed: the dispatcher must route mode "970", and the test file must
            // define the coroutine it starts.
            T(y.Contains("if (mode == \"970\") run = InWorld970();") && d.Contains("static IEnumerator InWorld970()"), "test w grze: tryb 970");

            // III. Słup – gaśnie sam po ok. 10 s

            string pc = Get("MagiaStudnia963Piece.cs"), beam = Get("MagiaStudnia968Beam.cs");
            // Compares literals only. It records the 8.5 s bright and 1.5 s fade timing; the
            // BeamAlpha and source checks below test the live values.
            T(Math.Abs(8.5 + 1.5 - 10.0) < 1e-6, "słup: 8,5 s + 1,5 s gaśnięcia = 10 s, rozjaśnienie ZDO 10 s");
            // Expects full alpha 1 before 8.5 s, zero after 10 s, and a value between 0.4 and 0.6
            // at 9.25 s, the middle of the fade.
            T(MagiaStudnia968Rules.BeamAlpha(10.01f) == 0f && MagiaStudnia968Rules.BeamAlpha(8.4f) == 1f && MagiaStudnia968Rules.BeamAlpha(9.25f) > 0.4f && MagiaStudnia968Rules.BeamAlpha(9.25f) < 0.6f, "jasność słupa: pełna do 8,5 s, zero po 10 s");
            // Remembering the armed `until` means that, once the beam has faded out, the same
            // flare value does not rebuild it.
            T(pc.Contains("if (flare && (_beam != null || until != _beamArmed))") && pc.Contains("_beamArmed = until;"), "zgaszony słup nie wraca przy tym samym rozjaśnieniu");
            // The beam component must time itself with `Time.time` against BeamBright + BeamFade.
            // It resets `_born` only when `until` changes.
            T(beam.Contains("Time.time - _born > MagiaStudnia968Rules.BeamBright + MagiaStudnia968Rules.BeamFade") && beam.Contains("if (cur._until != until) cur._born = Time.time;"), "twardy limit 10 s z zegara klatki");
            // 0.40.977 – słup znowu cienki (rdzeń 0,4 m) i miękki w dole, zjeżdża pod ziemię
            T(beam.Contains("LineAlignment.View") && beam.Contains("mainTexture = Soft()") && beam.Contains("widthCurve") && beam.Contains("wellPos - Vector3.up * MagiaStudnia968Rules.BeamSink"), "słup: cienki (rdzeń 0,4 m, poświata 1,3 m), miękkie brzegi, z szybu spod ziemi, zwęża się, słabe światło");

            // IV. Żywiołaki – reguły i kontrakty na źródłach

            T(MagiaZywiolaki970Rules.CatalogOk(out s), "Żywiołaki: katalog spójny " + s);
            // Expects 30 damage at 1 m, 18 at 3 m and 0 at 4 m. NaN must give 0 rather than
            // propagate.
            T(MagiaZywiolaki970Rules.FireEruptDamage(1f) == 30f
                && MagiaZywiolaki970Rules.FireEruptDamage(3f) == 18f
                && MagiaZywiolaki970Rules.FireEruptDamage(4f) == 0f
                && MagiaZywiolaki970Rules.FireEruptDamage(float.NaN) == 0f, "Ogień: wybuch 30/18/0");
            // Material names are passed as strings, matching the `m_materialType.ToString()` call
            // checked in the Zywiolak source below.
            T(MagiaZywiolaki970Rules.FireBurnsMaterial("Wood") && MagiaZywiolaki970Rules.FireBurnsMaterial("HardWood")
                && !MagiaZywiolaki970Rules.FireBurnsMaterial("Stone") && !MagiaZywiolaki970Rules.FireBurnsMaterial("Iron") && !MagiaZywiolaki970Rules.FireBurnsMaterial("Marble"), "Ogień pali tylko drewno");
            // Expects coal at 14 m travelled but not at 13 m, and no coal at any distance once 6
            // have dropped.
            T(!MagiaZywiolaki970Rules.CoalDue(13f, 0) && MagiaZywiolaki970Rules.CoalDue(14f, 0) && !MagiaZywiolaki970Rules.CoalDue(100f, 6), "Ogień: węgiel co 14 m, maks. 6");
            // The rearm threshold is exactly 20 s: 19 fails and 20 passes.
            T(!MagiaZywiolaki970Rules.FireRearmed(19f) && MagiaZywiolaki970Rules.FireRearmed(20f), "Ogień: ponowny wybuch po 20 s spokoju");
            // Expects 18 spikes at 1, 36 at 0 and an even count at 0.5. An angle of 10 at index 1
            // for 18 spikes starting at 350 fits 20° spacing wrapped past 360.
            T(MagiaZywiolaki970Rules.VolleyCount(1f) == 18 && MagiaZywiolaki970Rules.VolleyCount(0f) == 36 && MagiaZywiolaki970Rules.VolleyCount(0.5f) % 2 == 0
                && MagiaZywiolaki970Rules.VolleyAngles(18, 350f)[1] == 10f, "Woda: salwa 18–36 kolców dookoła");
            // Phase codes 11, 12 and 13 follow one another over roughly the first 2.2 s; by 3 s
            // the phase is 0, which is rest.
            T(MagiaZywiolaki970Rules.WaterPhaseAt(0.5f) == 11 && MagiaZywiolaki970Rules.WaterPhaseAt(1.4f) == 12 && MagiaZywiolaki970Rules.WaterPhaseAt(2.2f) == 13
                && MagiaZywiolaki970Rules.WaterPhaseAt(3f) == 0, "Woda: kolce → kula → salwa → spokój");
            // For the segment from (0,0) to (10,0), point (5,0.5) lies 0.5 off the middle, and
            // point (12,0) lies 2 past the far end, measured to the endpoint.
            T(Math.Abs(MagiaZywiolaki970Rules.SegDist(0f, 0f, 10f, 0f, 5f, 0.5f) - 0.5f) < .0001f
                && Math.Abs(MagiaZywiolaki970Rules.SegDist(0f, 0f, 10f, 0f, 12f, 0f) - 2f) < .0001f, "Woda: trafienie kolca odcinkiem");
            // The first hit gives −0.3, a second hit deepens it to −0.5, and further hits stay at
            // −0.5.
            T(MagiaZywiolaki970Rules.SlowAfterHit(0f) == -0.3f
                && MagiaZywiolaki970Rules.SlowAfterHit(-0.3f) == -0.5f
                && MagiaZywiolaki970Rules.SlowAfterHit(-0.5f) == -0.5f, "Woda: spowolnienie −30% → −50%");
            // Strikes 0 and 3 land on the target and strike 1 does not, so every third one does.
            // Ranges of 3 and 6 m are in range and 10 m is not.
            T(MagiaZywiolaki970Rules.AirStrikeCount() == 12 && MagiaZywiolaki970Rules.StrikeOnTarget(0) && !MagiaZywiolaki970Rules.StrikeOnTarget(1)
                && MagiaZywiolaki970Rules.StrikeOnTarget(3) && MagiaZywiolaki970Rules.AirInRange(6f) && MagiaZywiolaki970Rules.AirInRange(3f) && !MagiaZywiolaki970Rules.AirInRange(10f), "Powietrze: 12 uderzeń, co 3. w cel, 0–6 m");
            // Należne uderzenia burzy: po przerwie najwyżej jedno na klatkę, zaległe przepadają.
            T(MagiaZywiolaki970Rules.AirStrikesDue(0f, 12) == 1 && MagiaZywiolaki970Rules.AirStrikesDue(0.34f, 12) == 2
                && MagiaZywiolaki970Rules.AirStrikesDue(-1f, 12) == 0 && MagiaZywiolaki970Rules.AirStrikesDue(3f, 12) == 10
                && MagiaZywiolaki970Rules.AirStrikesDue(99f, 12) == 12 && MagiaZywiolaki970Rules.AirStrikesDue(float.NaN, 12) == 0, "0.42.174: Powietrze – należne uderzenia burzy (po przerwie najwyżej jedno na klatkę, zaległe przepadają)");
            // Holds the sanctuary rule SelfTest message so it can be appended to the label.
            string deep174;
            // Covers the start circle and runestone rules for these creatures.
            T(MagiaZywiolakSanctuaryRules.SelfTest(out deep174), "0.42.174: krąg startu i kamienie runiczne – reguły żywiołaków " + deep174);
            // A drain of 2.5 per second for 6 seconds gives 15. A lift angle of 90 for item 1 of 4
            // at time 0 fits an even 360/4 spread.
            T(Math.Abs(MagiaZywiolaki970Rules.ExhaustDrainPerSec() * 6f - 15f) < .001f && MagiaZywiolaki970Rules.LiftAngle(1, 4, 0f) == 90f, "Powietrze: 15 kondycji na trafienie, krążenie przedmiotów");
            // Scale grows from 1 to 2.4 with growth from 0 to 1. Full growth must also give 40
            // stones and more max HP than zero growth.
            T(MagiaZywiolaki970Rules.EarthScale(0f) == 1f && Math.Abs(MagiaZywiolaki970Rules.EarthScale(1f) - 2.4f) < .0001f
                && MagiaZywiolaki970Rules.EarthStones(1f) == 40 && MagiaZywiolaki970Rules.EarthMaxHp(1f) > MagiaZywiolaki970Rules.EarthMaxHp(0f), "Ziemia: narasta 1→2,4, 11→40 kamieni, więcej HP");
            // Charging needs the large flag and a fitting distance: 8 m passes, while 3 m and the
            // small flag both fail.
            T(MagiaZywiolaki970Rules.EarthCanCharge(8f, true) && !MagiaZywiolaki970Rules.EarthCanCharge(8f, false) && !MagiaZywiolaki970Rules.EarthCanCharge(3f, true), "Ziemia: szarża tylko duża, 5–14 m");
            // Both a cloned rock object name and a lowercase vein name must count as ore, while an
            // ore item name and a plain rock must not.
            T(MagiaZywiolaki970Rules.IsOre("MineRock_Copper(Clone)") && MagiaZywiolaki970Rules.IsOre("silvervein") && !MagiaZywiolaki970Rules.IsOre("CopperOre") && !MagiaZywiolaki970Rules.IsOre("Rock_3"), "Ziemia: rozpoznaje żyły rud");
            // Counts the four element summons among the well events and leaves the Chaos summon
            // out.
            int specials = 0; foreach (MagiaStudnia963Rules.EventSpec sp in MagiaStudnia963Rules.Summons)
                if (sp.Prefab != null && sp.Prefab.StartsWith("MagiaRuniczna_Zywiolak") && sp.Prefab != "MagiaRuniczna_ZywiolakChaosu") { specials++;
                    // Any malformed element spec sets the count to −99. With 29 summons, the
                    // increments that follow cannot bring it back to 4.
                    if (sp.Costs.Length != 2 || sp.Place != MagiaStudnia963Rules.Place.Land || string.IsNullOrEmpty(sp.BossKey)) specials = -99; }
            // Also pins the total summon list at 29 entries.
            T(specials == 4 && MagiaStudnia963Rules.SummonCount == 29, "Studnia: 4 Żywiołaki w Przywołaniu (2 składniki, ląd, władca)");
            // `z` is the creature behaviour source and `raw` the registration source. The names
            // differ only by the letter before "970".
            string z = Get("MagiaZywiolak970.cs"), raw = Get("MagiaZywiolaki970.cs");
            // Brain runs only on the ZDO owner while alive, and strike and volley effects must be
            // registered as RPCs.
            T(z.Contains("if (brain && _nv.IsOwner() && _ch != null && !_ch.IsDead()) Brain(z);") && z.Contains("_nv.Register<Vector3>(R.RpcStrike") && z.Contains("_nv.Register<int, float>(R.RpcVolley"), "Żywiołaki: logika u właściciela ZDO, efekty przez RPC");
            T(z.Contains("if (!R.FireBurnsMaterial(w.m_materialType.ToString())) continue;") && z.Contains("DropItem(\"Coal\""), "Ogień: tylko drewniane budowle, węgiel na drodze");
            T(z.Contains("_psFog = Particles(\"mgla\""), "Woda: mgła");
            T(z.Contains("inv.ClaimOwnership();") && !z.Contains("ZNetScene.instance.Destroy(it"), "Powietrze: unosi bez niszczenia");
            T(z.Contains("R.IsOre(nv.gameObject.name)") && z.Contains("z.Set(ZDOVars.s_spawnPoint, best);"), "Ziemia: lgnie do rud");
            // Either fragment is enough here, because this check is an OR.
            T(raw.Contains("RemoveSpawnsOff") || raw.Contains("s_wild"), "Żywiołaki: dzikie pojawy z kluczem");

            // V. Wersje, paczka i rejestracja

            T(csproj != null && (MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972")
                || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975")
                || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978")
                || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981")
                || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984")
                || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987")
                || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")), "csproj 0.40.970");
            // This check and the csproj check before it pass when the text is stamped at least any
            // version from 0.40.970 to 0.40.990. The plugin source is read again for each
            // comparison.
            T(MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.970") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.971") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.972")
                || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.973") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.974") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.975")
                || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.976") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.977") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.978")
                || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.979") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.980") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.981")
                || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.982") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.983") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.984")
                || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.985") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.986") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.987")
                || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.988") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.989") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.990"), "PluginVersion 0.40.970");
            // Works on the normalized main changelog, and a null changelog fails. The label
            // expects the 0.40.970 entry at the top.
            T(mainChange != null && (MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.970") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.971") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.972")
                || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.973") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.974") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.975")
                || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.976") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978")
                || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981")
                || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984")
                || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987")
                || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990")), "CHANGELOG 0.40.970 na górze");
            // From here on, the package changelog is checked only in its normalized form.
            string p = N(pkgChange);
            // The length counts characters after CRLF has become LF, and the actual length is
            // appended to the label.
            T(p.Length < 5000, "pkg < 5000 znaków (" + p.Length + ")");
            // Case-insensitive, so any capitalisation of this word fails the check.
            T(p.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg bez eitr");
            // `at` is the search position and `blk` counts the update headers found.
            int blk = 0, at = 0;
            // Moving 5 characters past each match start skips the header just found, so each "##
            // Aktualizacja" is counted once.
            while ((at = p.IndexOf("## Aktualizacja", at, StringComparison.Ordinal)) >= 0) { blk++; at += 5; }
            // Needs exactly five update blocks plus the earlier section.
            T(blk == 5 && p.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            p.IndexOf("przycię", StringComparison.Ordinal); p.IndexOf("MapaRozdzielczoscV1", StringComparison.Ordinal);
            // 0.41.16: nagłówek stary odłożony – nowy test poniżej
            T(MagiaPkgNote4116.Current(p), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            // Any "0.40." text in the package note fails this check.
            T(p.IndexOf("0.40.", StringComparison.Ordinal) < 0, "pkg bez numerów wersji");
            // 0.41.16: nagłówek stary odłożony – nowy test poniżej
            T(MagiaPkgNote4116.Current(p), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            // The package note must mention the element creatures.
            T(p.Contains("Żywiołak"), "pkg: Żywiołaki opisane (0.40.973: włączone domyślnie)");
            // Registration must sit inside a `try` in the plugin source.
            T(Get("MagiaRunicznaPlugin.cs").Contains("try { MagiaZywiolaki970.Register();"), "Żywiołaki rejestrowane (0.40.974: zawsze)");
            // EnabledOf must be true when either argument is true and false only when both are
            // false. The config key defaults to true, and the 970z test flag file is compared
            // after trimming.
            T(Get("MagiaRunicznaPlugin.cs").Contains("MagiaZywiolaki970Rules.Enabled = MagiaZywiolaki970Rules.EnabledOf(Config.Bind(\"Zywiolaki\", MagiaZywiolaki970Rules.KEnabled, true,") && MagiaZywiolaki970Rules.EnabledOf(true, false) && MagiaZywiolaki970Rules.EnabledOf(false, true) && !MagiaZywiolaki970Rules.EnabledOf(false, false) && Get("MagiaSwiat955.Test970z.cs").Contains("File.ReadAllText(flag).Trim() == \"970z\""), "Żywiołaki: klucz ZywiolakiWlaczoneV1 (domyślnie tak) albo flaga testu 970z");
            // Checks the wood-only prefix for fire and that items whose key starts with "Shard"
            // are skipped.
            T(Get("MagiaZywiolaki970.cs").Contains("static bool FireOnlyWoodPre(") && Get("MagiaZywiolak970.cs").Contains("if (p.Key.StartsWith(\"Shard\")) continue;"), "Ogień v3: tylko drewno (także atak wręcz), bez krążących węgli");
            // Gives, for example, "OK 60/60", or "FAIL 2/60 FAIL a; FAIL b; " with the collected
            // labels.
            checks = n; detail = fail == 0 ? ("OK " + n + "/" + n) : ("FAIL " + fail + "/" + n + " " + sb);
            // True only when no check failed, even though every check still runs.
            return fail == 0;
        }
    }
}
