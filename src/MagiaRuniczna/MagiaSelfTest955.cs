/*
 * Runs the version 955 and 956 checks and reports whether every one passed. It first calls the
 * SelfTest method of several rule classes. It then scans all supplied .cs sources with regular
 * expressions for cost requirements that turn recovery off. Finally it searches named source files
 * and the English translation table for required or forbidden snippets. The local functions T and
 * G share the counters n and fail, the failure text sb and the src dictionary, and the method
 * returns true only when fail is still zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// SELFTEST v0.42.955 — kontrakty wersji 955 i 956.
    /// </summary>
    internal static class MagiaSelfTest955
    {
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// enTsv is the English translation table text; like src, it may be null and is then
        /// treated as empty.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string enTsv, out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Records one check per call and adds the message only on failure.
            void T(bool ok, string ad) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(ad).Append("; "); } }
            // Missing files and a null dictionary both read as an empty string, so positive
            // Contains checks fail and negated ones pass.
            string G(string name) { string s; return src != null && src.TryGetValue(name, out s) ? N(s) : ""; }
            enTsv = N(enTsv);

            // Each rule class runs its own self test; its failure text is added to the label,
            // which is kept only when that test fails.
            string fw; T(MagiaWyglad955Rules.SelfTest(out fw), "wygląd 955: " + fw);
            string fk; T(MagiaKociolek955Rules.SelfTest(out fk), "kociołek 955: " + fk);
            string fo; T(MagiaOdlamek955Rules.SelfTest(out fo), "odłamki 955: " + fo);
            string fm; T(MagiaMarkKind955.SelfTest(out fm), "kolory znaczników stworzeń: " + fm);
            string fp; T(MagiaKragPodest955Rules.SelfTest(out fp), "postument Kręgu – komplet tekstur: " + fp);
            string fl; T(MagiaLawaFit955Rules.SelfTest(out fl), "lampa z lawą: szkło i kałuża bez przerwy do podstawy i nasadki: " + fl);

            // ---------- 1) rozbiórka zwraca każdy model ----------
            var bez = new List<string>();
            // Matches a RequirementConfig constructor whose last argument is false, with no
            // semicolon in between; "new RequirementConfig(mats[i], n[i], 0, false)" matches,
            // while the same call ending in true does not.
            var reNo = new Regex(@"new RequirementConfig\([^;]*?,\s*false\)");
            var reRec = new Regex(@"m_recover\s*=\s*false");
            int wszystkie = 0;
            // Only keys ending in .cs are counted, compared ordinally; exempt files are counted
            // but not scanned.
            if (src != null) foreach (var kv in src)
                {
                    if (!kv.Key.EndsWith(".cs", StringComparison.Ordinal)) continue;
                    wszystkie++;
                    if (Array.IndexOf(NoRecoverOk, kv.Key) >= 0) continue;
                    string t = N(kv.Value);
                    if (reNo.IsMatch(t) || reRec.IsMatch(t)) bez.Add(kv.Key);
                }
            // More than 100 source files are required, so a nearly empty dictionary fails even
            // with no offenders; offending file names are joined into the message.
            T(wszystkie > 100 && bez.Count == 0, "rozbiórka: pełny zwrot kosztu we wszystkich budowlach (" + wszystkie + " plików; bez zwrotu: " + string.Join(",", bez.ToArray()) + ")");
            T(G("MagiaEngineer946Rules.cs").Contains("Recover = true") && G("MagiaDekoracje944.cs").Contains("new RequirementConfig(mats[i], n[i], 0, true)"), "rozbiórka: kowadło i ozdoby z m_recover");
            T(G("MagiaWyglad955.cs").Contains("RecoverAudit"), "rozbiórka: audyt w grze (log)");

            // ---------- 2) kociołek ----------
            string k = G("MagiaKociolek944.cs");
            // Each of the six RPC names is a separate check, so a missing one is reported by name.
            foreach (var rpc in new[] { "RpcReserve", "RpcReserved", "RpcPaid", "RpcPaidAck", "RpcStatus", "RpcStatusAns" })
                T(k.Contains("K5." + rpc), "RPC 955: " + rpc);
            T(k.Contains("K5.OwnerVerify(") && k.Contains("K5.AddRange(") && k.Contains("K5.RefundEssence("), "zapłata: manifest sprawdzany, opłacone zakresy, zwrot tylko Esencji");
            T(k.Contains("K5.Advance(") && k.Contains("K5.Done("), "warzenie: postęp tylko z ogniem (pauza)");
            // The pattern "\n" + text + "\t" only matches text that forms the whole first cell of
            // a row, not part of another cell.
            T(k.Contains("MagiaLang.Tr(") && enTsv.Contains("\nKociołek nie odpowiada.\t"), "kociołek: komunikaty przez MagiaLang + en.tsv");
            string og = G("MagiaKociolekOgien954.cs");
            T(og.Contains("RpcFuelAck") && og.Contains("_fuelDone"), "drewno zabierane dopiero po potwierdzeniu właściciela");

            // ---------- 3) Grimoire otwiera księgę; 4) świece/ogień; 5) rozszerzenia ----------
            T(G("MagiaDekorLook944.cs").Contains("GrimuarUI.OpenFromLectern(") && G("GrimuarUI.Lektorium955.cs").Contains("OpenFromLectern"), "Grimoire [E] otwiera księgę");
            T(G("MagiaWyglad955.cs").Contains("GrimoireFix") && G("MagiaWyglad955.cs").Contains("DestroyImmediate"), "świeca Grimoire nie przechwytuje E");
            // Passes if the key appears in either of the two files.
            T(G("MagiaKociolek955.cs").Contains("KociolekRozszerzeniaZasiegV1") || G("MagiaKociolek955Rules.cs").Contains("KociolekRozszerzeniaZasiegV1"), "rozszerzenia kociołka – klucze V1");
            T(G("MagiaWyglad955.cs").Contains("StationExtension"), "stojak/regał/moździerz jako rozszerzenia");

            // ---------- 10) odłamki runiczne ----------
            string f = G("MagiaOdlamek955.cs");
            T(f.Contains("GenerateDropList") && f.Contains("IsAdminOnly"), "odłamki: łup z wrogów, klucze serwera");
            T(G("MagiaConverterFilter.cs").Contains("MagiaOdlamek955Rules.ShardPointsTenths("), "Przetwornik liczy odłamki jako punkty (956)");

            // ---------- 12/11/1) kowadło animowane + błysk; 11) kolory pierścieni ----------
            string kiv = G("MagiaEngineer955.cs");
            T(kiv.Contains("m_useAnimation = f.m_useAnimation") && kiv.Contains("m_craftItemEffects") && G("MagiaEngineer946.Station.cs").Contains("MagiaEngineer955.CopyForge(cs)"), "kowadło: animacja i efekty kuźni");
            // The station file must contain the call with _cs here, and the call with cs in the
            // check above; the two snippets are distinct strings.
            T(kiv.Contains("m_inUseObject") && kiv.Contains("MR955_ForgeInUse") && kiv.Contains("ForgeUseAnimation = 2") && G("MagiaEngineer946.Station.cs").Contains("MagiaEngineer955.CopyForge(_cs)"), "kowadło: młot kuźni (m_inUseObject) też na postawionej kopii, animacja 2");
            T(kiv.Contains("fx.Strike()"), "kowadło: błysk run przy wykuciu");
            T(G("MagiaNornChargeFx943.cs").Contains("Norn955Hands") && G("MagiaOdynLinkStream955.cs").Contains("DrawFromTo"), "Norny: strumienie z dłoni jak sieć Odyna");
            // The Fx half is negated, so it also passes when that file is absent.
            T(G("MagiaMarkSet.Points.cs").Contains("MagiaMarkRing955") && !G("MagiaMarkSet.Fx.cs").Contains("MagiaMarkRing955"), "złote cienkie pierścienie tylko na znacznikach budowli; stworzenia w wyglądzie 954");

            // ---------- 956: K1 Esencja + fragmenty komunikatów ----------
            string k1; int k1Ess;
            // SelfTestK1 gives its own verdict plus an amount of Esencja, which must be at least
            // 10; the out text goes into the message either way.
            T(MagiaKociolek955Rules.SelfTestK1(out k1, out k1Ess) && k1Ess >= 10, "956 K1: runiczna za Esencję – manifest z Esencją przyjęty, zwrot 1× Esencja (" + k1 + ")");
            T(k.Contains("RemoveExact(inv, K5.EssPrefab, essNeed, false)") && k.Contains("K5.RefundPlan(rec.Items, rec.Ess)") && k.Contains("K5.RefundPlan(_paidItems, _paidEss)") && !k.Contains("GiveItem(pl, \"MagiaRuniczna_Esencja\", rec.Ess)"),
                "956 K1: Esencja poza składnikami manifestu, zwrot przez RefundPlan");
            // \bMsg\(" finds Msg called directly with a string literal; no such call may remain in
            // the cauldron source.
            T(!Regex.IsMatch(k, @"\bMsg\(""") && enTsv.Contains("\nBrak Esencji.\t") && enTsv.Contains("\nKociołek nie potwierdził zapłaty – sprawdzam…\t"),
                "956: komunikaty kociołka tłumaczone (Msg przez MagiaLang.Tr)");
            // pierścienie Mannaz: strefa stworów w kolorze kategorii, złoto dla elementów
            var pts = G("MagiaMarkSet.Points.cs");
            // Besides the source snippets, PointRingGold must be false for 0 and true for 1.
            T(pts.Contains("MagiaMarkKind955.PointRingGold(p.Cat) ? MagiaMarkRing955.Gold(") && pts.Contains(": PointTint(p.Cat, 0.45f * pulse)")
                && G("MannazPlaceRules.cs").Contains("Stwory = 0") && !MagiaMarkKind955.PointRingGold(0) && MagiaMarkKind955.PointRingGold(1),
                "956 Mannaz: strefa stworów w kolorze kategorii, złoto tylko dla elementów");
            // Norny: komety, iskry i smuga odtwarzane po powrocie do menu
            var nl = G("MagiaOdynLinkStream955.cs");
            T(nl.Contains("AnyLost(s_comets)) DropComets()") && nl.Contains("AnyLost(s_motes)") && G("MagiaBeam.cs").Contains("_tip != null && _mote != null) return;"), "956 Norny: komety/iskry/smuga odtwarzane po powrocie do menu");
            // K2 palenisko: drewno do stosu zabierane dokładnie, odmowa serwera zwraca drewno
            var ogK = G("MagiaKociolekOgien954.cs");
            // Requires the held-fuel flag, ReturnFuel and the translated refusal row, and forbids
            // the pattern that removes fuel right after HaveItem.
            T(ogK.Contains("_fuelHeld = true") && ogK.Contains("ReturnFuel()") && !ogK.Contains("inv.HaveItem(_fuelName)) inv.RemoveItem(_fuelName, 1)") && enTsv.Contains("\nPalenisko nie odpowiada – drewno wróciło.\t"),
                "956 ogień: drewno zabierane przy prośbie, odmowa/brak odpowiedzi = zwrot (nie za darmo)");
            // K3 odłamki przez punkty, reszta zawsze
            var cf956 = G("MagiaConverterProcess.cs");
            T(!cf956.Contains("IsShard(") && cf956.Contains("KeyRemainder, rem"), "956 Przetwornik: odłamki przez punkty, reszta punktów zostaje (nic nie ginie)");
            // K4 Grimoire: jeden wariant świecy, światło na knocie
            var wyg = G("MagiaWyglad955.cs");
            T(!wyg.Contains("f.m_enabledObjectLow, f.m_enabledObjectHigh }) if (o != null) o.SetActive(true)") && wyg.Contains("off.SetActive(false)") && wyg.Contains("\"MR954_Plomien\""), "956 Grimoire: jeden wariant świecy, światło na knocie");
            // LecternCovers(1.296, 0.32) must be true.
            T(G("MagiaWyglad954.cs").Contains("MagiaWyglad955Rules.LecternColH") && MagiaWyglad955Rules.LecternCovers(1.296f, 0.32f), "956 Grimoire: zderzacz lektorium 1,32 × 0,66 m");
            // K5 pierścień, kręgi
            T(G("MagiaStones930.cs").Contains("MagiaWyglad955Rules.RingSway("), "pierścień menhiru buja się");
            T(G("MagiaKragHover945.cs").Contains("MagiaWyglad955Rules.KragPlateY("), "krąg lewituje");

            // checks counts every T call, including each RPC name and each rule-class self test.
            checks = n;
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
        /// <summary>
        /// Files exempt from the recovery scan, matched against dictionary keys by exact name.
        /// </summary>
        internal static readonly string[] NoRecoverOk = new[] { "MagiaWardGunPiece.cs", "MagiaEmblemShields.cs" };
    }
}
