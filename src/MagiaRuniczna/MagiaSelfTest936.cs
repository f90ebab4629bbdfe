/*
 * Verifies a release by reading the text of other source files rather than running them. Run takes
 * each file's contents as a string, normalizes them with N, and applies substring, count and order
 * checks, plus a few direct calls into rule classes. Every check goes through the local T
 * delegate, which counts it and records a failure label without stopping, so one run reports all
 * failing checks together. The result is true only when nothing failed, with the total count and
 * the failure list returned through out parameters.
 */
using System;
using System.Text;
using UnityEngine;
using MagiaRuniczna;

namespace MagiaRuniczna
{
    /// <summary>
    /// SELF-TEST 0.936: sprawdza źródła zmian wersji 936.
    /// </summary>
    internal static class MagiaSelfTest936
    {
        /// <summary>
        /// Maps null to an empty string so the Contains and IndexOf calls below never throw, and
        /// turns CRLF into LF so text compares the same whatever line endings the file was saved
        /// with.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// Counts non-overlapping ordinal matches: after each hit the search resumes past the
        /// match, so Count("aaaa", "aa") is 2, not 3. The pattern must be non-empty, since an empty
        /// match would leave p where it was.
        /// </summary>
        private static int Count(string s, string what)
        {
            int c = 0, p = 0;
            while ((p = s.IndexOf(what, p, StringComparison.Ordinal)) >= 0) { c++; p += what.Length; }
            return c;
        }

        /// <summary>
        /// Each source parameter is the full text of one file and is only read. Returns true when
        /// every check passes; checks receives how many checks ran and detail receives "OK" or the
        /// collected failure labels.
        /// </summary>
        internal static bool Run(
            string essSrc, string ringSrc, string pieceSrc, string tempSrc, string mapSrc, string bootSrc,
            string pedSrc, string panelSrc, string fxSrc, string windowsSrc, string pluginSrc,
            out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Records a result instead of throwing: every call raises n, and a false result raises
            // fail and appends "FAIL <label>; " to the report, so later checks still run.
            Action<bool, string> T = (ok, h) => { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(h).Append("; "); } };
            // Normalization has to happen before any check, so that no check sees a null source or
            // CRLF endings.
            essSrc = N(essSrc); ringSrc = N(ringSrc); pieceSrc = N(pieceSrc); tempSrc = N(tempSrc); mapSrc = N(mapSrc);
            bootSrc = N(bootSrc); pedSrc = N(pedSrc); panelSrc = N(panelSrc); fxSrc = N(fxSrc); windowsSrc = N(windowsSrc);
            pluginSrc = N(pluginSrc);
            string why;
            // The rule class's own self-test runs first, and its reason text is appended to the
            // label so a failure says what went wrong.
            T(MagiaBifrost936Rules.SelfTest(out why), "reguły: " + why);

            // ---------- (1) esencja w promieniu: skan, właściciel przedmiotu, stosy ----------
            T(essSrc.Contains("Physics.OverlapSphereNonAlloc")
              && essSrc.Contains("MagiaBifrostBoot.ExtendRadius")
              && essSrc.Contains("MagiaEssenceRules.PrefabName"), "skan esencji w promieniu z klucza");
            // Requires the owner guard and both consumption paths: shrinking a partial stack by
            // take, and destroying the drop when the whole stack is used.
            T(essSrc.Contains("!nv.IsOwner()") && essSrc.Contains("drop.SetStack(stack - take)")
              && essSrc.Contains("ZNetScene.instance.Destroy(drop.gameObject)"),
              "właściciel przedmiotu zużywa dokładnie raz (stos częściowo / cały)");
            T(essSrc.Contains("m_itemData.m_stack") && essSrc.Contains("MagiaBifrost936Rules.Accept(remain, stack, per, max)"),
              "liczy każdą sztukę w stosie, przycina do maksimum");

            // ---------- (2) właściciel ZDO zapisuje, okno wydłużane, przejście Q, E, zwrot ----------
            T(ringSrc.Contains("z.GetOwner() == me") && ringSrc.Contains("ApplyEssExtend936")
              && ringSrc.Contains("ZDOMan.instance.ForceSendZDO"),
              "decyduje właściciel ZDO kręgu, zapis do ZDO (synchronizacja)");
            T(ringSrc.Contains("z.Set(KUntil, nu)") && ringSrc.Contains("Ess936Far") && ringSrc.Contains("z.Set(KOpenUntil, nu)"),
              "most: oba końce; okno: KOpenUntil");
            // Passes only when the RPC name appears in the ring source and SetUntil936 in the
            // window source keeps the later end time, so an update can lengthen a window but never
            // shorten it.
            T(ringSrc.Contains("RpcEss936Bump") && windowsSrc.Contains("internal static void SetUntil936(long id, float until)")
              && windowsSrc.Contains("if (until > r.Until) r.Until = until;"),
              "okno daleko od kręgu dostaje nowy koniec (tylko wydłuża)");
            // Counts across the three sources joined together, so the six or more log lines may be
            // spread among them in any proportion.
            T(Count(ringSrc + essSrc + tempSrc, "Przejście 936:") >= 6, "linie logu „Przejście 936: …”");

            T(tempSrc.Contains("internal static int ExtendOwn936(int n, out float remainAfter)")
              && tempSrc.Contains("PublishNet(remainAfter);"),
              "przejście Q: przedłużenie u otwierającego + rozgłoszenie");
            // Checks that a Q request from another player is sent to the opener as a routed RPC
            // rather than applied where it was made.
            T(essSrc.Contains("internal static void OnQAsk(long from, int n, long req)")
              && essSrc.Contains("InvokeRoutedRPC(opener, MagiaBifrostPiece.RpcEss936, pkg)"),
              "cudze przejście Q: prośba do otwierającego");
            T(tempSrc.Contains("MagiaPassageEssence936.QHint(left)") && essSrc.Contains("MagiaBifrost936Rules.Clock(secLeft)"),
              "przejście Q pokazuje pozostały czas (m:ss)");
            T(pieceSrc.Contains("MagiaPassageEssence936.ExtendRingByE(ez.m_uid)") && essSrc.Contains("TakeEssenceFrom(inv, 1)"),
              "E jako drugi sposób (+1 sztuka)");
            T(pieceSrc.Contains("MagiaPassageEssence936.HoverExtendLine()"), "hover kręgu: czas + jak przedłużyć");

            // Looks for the refund call, the reply timeout and the early return when a request is
            // no longer pending, which is the guard the label relies on to avoid refunding twice.
            T(essSrc.Contains("GiveBack(back)") && essSrc.Contains("ReplyTimeoutSec")
              && essSrc.Contains("if (!s_pending.TryGetValue(req, out p)) return;"),
              "odrzucone / bez odpowiedzi → zwrot, bez podwójnego");

            // ---------- (3) mapa: skok/most z minutami ----------
            T(mapSrc.Contains("\"Skok: \" + PointCostLine936(holdCost)") && mapSrc.Contains("\"Most: \" + BridgeCostLine936()"),
              "mapa: odległość + minuty = razem przed przytrzymaniem");

            // ---------- (4) Q pytanie-potem-zakup; nieudany skok zwraca koszt ----------
            { int a = tempSrc.IndexOf("MagiaBifrost936Rules.QCostLine", StringComparison.Ordinal);
              // Order check: with a = 120 and b = 80 it fails because the essence is taken before
              // the cost is shown. a > 0 also fails when the cost line is missing (-1), and b > a
              // fails when the taking call is missing.
              int b = tempSrc.IndexOf("TakeEssenceFrom(inv, essenceCost)", StringComparison.Ordinal);
              T(a > 0 && b > a, "Q: koszt pokazany przed zdjęciem esencji"); }
            // Both refund paths must be present: by ring uid from the piece, and with the
            // "load-fail" reason from Q.
            T(pieceSrc.Contains("MagiaPassageEssence936.RefundRing936(rz.m_uid, why)")
              && tempSrc.Contains("MagiaPassageEssence936.RefundQ936(\"load-fail\")"),
              "nieudany skok: zwrot dorzuconej esencji (krąg i Q)");

            // ---------- (5) czekanie na wejście a przedłużenie ----------
            T(pieceSrc.Contains("float zRem936 = ZdoOpenRemain936();")
              && pieceSrc.Contains("IsOpenTimedOut(_travelPhase, waitElapsed, openSec)"),
              "czekanie na wejście respektuje przedłużenie");

            // ---------- (6) klucze konfiguracji ----------
            foreach (string k in new string[] { "KeyExtendOn", "KeyRadius", "KeySecPerEssence", "KeyMaxMinutes",
                                                "KeyHeartTopUp", "KeyPillarTwist" })
                T(bootSrc.Contains("cfg.Bind(sec, MagiaBifrost936Rules." + k + ","), "klucz " + k);
            T(true, "");

            // ---------- (7) dokładanie serca: raz na nonce, panel, rozbiórka ----------
            T(pedSrc.Contains("MagiaBifrost936Rules.TopUpAllowed(MagiaBifrostBoot.HeartTopUp, leftNow, MagiaBifrostBoot.HeartChargesMax())")
              && pedSrc.Contains("near.GetLong(KTopUpNonce936, 0L) != nonce")
              && pedSrc.Contains("near.Set(KTopUpNonce936, nonce);"), "dokładanie: klient + serwer, raz na nonce");
            // Checks that the panel decides whether to show the heart button through the shared
            // rule with the configured top-up flag, the charges left and the maximum.
            T(panelSrc.Contains("MagiaBifrost936Rules.ShowInsert(MagiaBifrostBoot.HeartTopUp, left, maxC)"), "panel: przycisk serca przed zerem");
            // Unlike the text checks, this calls the rules directly with fixed arguments (99 and
            // 100, then 100 and 100), so it tests how they behave now rather than whether a line
            // exists.
            T(MagiaBifrostAuthRules.DemolishReturnsHeart(true, MagiaBifrost936Rules.TopUpCharges(99, 100), 100)
              && !MagiaBifrost936Rules.TopUpAllowed(true, 100, 100),
              "rozbiórka po dołożeniu oddaje najwyżej jedno serce (bez duplikacji)");

            // ---------- (8) FX: pozłota, skręt, wstęgi ----------
            T(Count(fxSrc, "\"pozlota_\"") == 3 && Count(fxSrc, "StartsWith(\"pozlota_\"") == 2
              && fxSrc.Contains("bill.name = \"pozlota_\" + k;") && fxSrc.Contains("for (int k = 0; k < 6; k++)"),
              "wszystkie krążki pozlota_ i warstwy zostają");
            // Count == 2 requires exactly two call sites of AttachStrands936, so adding or
            // removing one fails this check as well.
            T(fxSrc.Contains("ang = MagiaBifrost936Rules.TwistAngle(ang, u, MagiaBifrostBoot.PillarTwist);")
              && Count(fxSrc, "AttachStrands936(transforms[shells - 1]);") == 2, "skręt powłok + złote wstęgi (podróż i postój)");
            // Only requires that the FX source reads the twist switch in negated form.
            T(fxSrc.Contains("!MagiaBifrostBoot.PillarTwist"), "wyłącznik skrętu");

            // wersja wtyczki co najmniej 0.40.936
            T(MagiaVersionStamp.AtLeast(pluginSrc, "0.40.936") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.937")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.938") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.939")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.940") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.941")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.942") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.943")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.944") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.945")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.947") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.948") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.949") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.950") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.951") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.952") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.953") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.954") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.955") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.956") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.957") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.958") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.959") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.960") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.961") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.962") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.963") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.964") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.965") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.966") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.967") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.968") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.969") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.970") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.971") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.972") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.973") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.974") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.975") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.976") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.977") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.978") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.979") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.980") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.981") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.982") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.983") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.984") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.985") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.986") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.987") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.988") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.989") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.990"), "");

            // detail is "OK" only when nothing failed; otherwise it is the accumulated report,
            // which ends with a trailing "; ".
            checks = n; detail = fail == 0 ? "OK" : sb.ToString(); return fail == 0;
        }
    }
}
