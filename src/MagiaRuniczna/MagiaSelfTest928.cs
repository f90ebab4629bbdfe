/*
 * Checks that several source texts contain, or lack, specific code fragments, and runs a separate
 * rule self-test. Run normalizes every input, cuts method bodies out with Body, and counts
 * repeated fragments with Count. The local T records each check's outcome under a label. Run
 * returns true only when no check failed; detail then gives the two tallies, otherwise the joined
 * labels of the failed checks.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>Pass 0.40.928: mgła przy umieszczeniu, rdzeń słupa, lądowanie na piersi, straż.</summary>
    internal static class MagiaSelfTest928
    {
        /// <summary>
        /// Returns the text from the start of the signature through the brace that closes the first
        /// '{' after it, so the signature itself is included. Braces are counted blindly, including
        /// any inside strings or comments. Returns "" when there is no source, no signature match,
        /// no '{', or no balancing brace.
        /// </summary>
        private static string Body(string src, string signature)
        {
            if (src == null) return "";
            // Ordinal comparison matches the exact characters, unaffected by culture.
            int i = src.IndexOf(signature, System.StringComparison.Ordinal);
            if (i < 0) return "";
            int b = src.IndexOf('{', i);
            if (b < 0) return "";
            int depth = 0;
            for (int k = b; k < src.Length; k++)
            {
                if (src[k] == '{') depth++;
                else if (src[k] == '}')
                {
                    depth--;
                    // Example: for "void F(){a{b}}" with the signature at i=0, the first '{' is at
                    // 8 and depth returns to zero at k=13, so the substring has length 14 and is
                    // the whole text.
                    if (depth == 0) return src.Substring(i, k - i + 1);
                }
            }

            // An empty result makes every later Contains on it false, so positive checks on that
            // body fail and negated ones pass.
            return "";
        }

        internal static bool Run(string pieceSrc, string pickSrc, string scoutSrc, string fxSrc,
            string landSrc, string pluginSrc, out string detail, out int checks)
        {
            // Replacing CRLF with LF lets multi-line patterns such as the one with "\n" below
            // match either kind of line ending; null inputs become "".
            pieceSrc = N(pieceSrc); pickSrc = N(pickSrc); scoutSrc = N(scoutSrc); fxSrc = N(fxSrc);
            landSrc = N(landSrc); pluginSrc = N(pluginSrc);
            int total = 0;
            List<string> fails = new List<string>();
            // Every call counts toward total, whether it passes or fails; only a failing call adds
            // its label to fails.
            void T(bool ok, string outcome) { total++; if (!ok) fails.Add(outcome); }
            string rErr;
            int rChecks;
            // The rule self-test counts as one check here, and its own check count is added to the
            // result at the end. Its error text is appended to the label, which is kept only on
            // failure.
            T(MagiaBifrost928Rules.SelfTest(out rErr, out rChecks), "reguły 928: " + rErr);

            // ---- (A) Mgła: odkryty lub zwiad zastępuje minimapę; mgła przed opłatą ----
            string sel = Body(pickSrc, "internal void SelectPoint(float x, float z)");
            // Both positions are measured within the same extracted body, so comparing them checks
            // that the fog test comes before the payment call in the source. A missing fragment
            // gives -1 and fails the check.
            int fog = sel.IndexOf("ExploredOrScouted", System.StringComparison.Ordinal);
            int pay = sel.IndexOf("ClientPayEssence(", System.StringComparison.Ordinal);
            T(fog > 0 && pay > 0 && fog < pay, "(A) mgła sprawdzana przed opłatą w SelectPoint");
            T(sel.Contains("_prepaidNonce = prepaid > 0 ? _nonce : 0L"), "(A) przedpłata przypisana do nonce");
            T(scoutSrc.Contains("s_hasCircle = true")
              && scoutSrc.Contains("MagiaBifrost928Rules.ScoutCovers"), "(A) zwiad pamięta koło i liczy je jako odkryte");
            T(scoutSrc.Contains("MagiaBifrost928Rules.FogAllows(explored, scouted)"),
                "(A) odkryte albo zwiad");
            T(pieceSrc.Contains("MagiaBifrostScoutReveal.ExploredOrScouted(new Vector3(px, py, pz)"), "(A) Accept: mgła z uwzględnieniem zwiadu");
            T(!pieceSrc.Contains("AccessTools.Method(typeof(Minimap), \"IsExplored\"")  , "(A) Accept bez gołego IsExplored");
            // Przedpłata z odmowy wraca do faktycznego płatnika.
            T(pieceSrc.Contains("MagiaBifrost928Rules.RefundToPedestal(ringSaysPed, clientPrepaid, clientPrepaidNonce, nonce)"),
                "(A) zwrot do faktycznego płatnika");
            // Requires exactly two occurrences, not merely at least one.
            T(Count(pieceSrc, "RefundLandReject(inv, z, refundAmount, fromPed, nonce);") == 2 && !pieceSrc.Contains("RefundLandReject(inv, z, price, fromPed, nonce);"),
                "(A) obie odmowy lądowania oddają kwotę płatnika");
            // The pattern includes a newline plus the exact indentation of the following line, so
            // it only matches that precise layout.
            int zeroPrepaid = pieceSrc.IndexOf("_prepaidNonce = 0L;\n            bool ringSaysPed", System.StringComparison.Ordinal);
            int readPrepaid = pieceSrc.IndexOf("int clientPrepaid = _prepaidEssence;", System.StringComparison.Ordinal);
            // Passes only when the read of the prepaid amount appears earlier in the file than the
            // zeroing, and both are found.
            T(readPrepaid > 0 && zeroPrepaid > readPrepaid, "(A) przedpłata odczytana przed wyzerowaniem");

            // ---- (B) Powrót do 927: panele pozlota_, cząstki z gry, bez zmian 928a ----
            T(fxSrc.Contains("GameObject.CreatePrimitive(PrimitiveType.Quad)")
              && fxSrc.Contains("bill.name = \"pozlota_\" + k;"), "(B) panele pozlota_ zostają (927)");
            T(fxSrc.Contains("TryAttachVanillaParticles(root.transform, rise);"), "(B) cząstki z gry zostają (927)");
            T(fxSrc.Contains("private const int BandRings = 10;")
              && Count(fxSrc, "Mathf.Sin(u * Mathf.PI)") == 2, "(B) powłoki i ich końce jak w 927");
            T(!fxSrc.Contains("ViewFade") && !fxSrc.Contains("CameraFade")
              && !fxSrc.Contains("ShellAlpha") && !fxSrc.Contains("LampBright")
              && !fxSrc.Contains("MakeCache"), "(B) bez zmian 928a (obrys, kamera, +20%)");
            T(fxSrc.Contains("PoseShell(fx, i, rad, height, alpha * (0.55f + 0.45f * grow));")
              && fxSrc.Contains("PoseShell(fx, i, rad, height, alpha);"), "(B) alfa powłok jak w 927");

            // ---- (B) Rdzeń: miękki, w słupie przelotu i trwałym ----
            T(Count(fxSrc, "AttachCore(root.transform);") == 2 && Count(fxSrc, "PoseCore(fx, height,") == 2, "(B) rdzeń w słupie przelotu i trwałym");
            T(fxSrc.Contains("MagiaWorldFx.Textured(CoreTexture(), CoreColor(0f))")
              && !fxSrc.Contains("Shader.Find("), "(B) rdzeń z alpha-blended MagiaWorldFx");
            T(fxSrc.Contains("MagiaBifrost928Rules.CoreTexAlpha(")
              && fxSrc.Contains("UnityEngine.Object.Destroy(fx.CoreMat)"), "(B) miękka tekstura rdzenia, materiał niszczony");

            // ---- (C) Lądowanie: klatka piersiowa gracza, promienie, RECOVER, straż ----
            string land = Body(landSrc, "internal static Result ResolveAtKnown(");
            T(land.Contains("AllSolidMask()") && !land.Contains("MagiaBifrostPiece.SolidMask()"),
                "(C) promienie we wszystkie stałe bryły");
            T(land.Contains("KnownRayStartY(known.y)") && land.Contains("KnownRayLength()")
              && land.Contains("MagiaBifrost928Rules.KnownVerdict("),
                "(C) pasmo −0,6/+0,5 i Y kręgu + 0,3");
            T(!land.Contains("MagiaBifrostLand924Rules.AcceptHit")
              && !land.Contains("MagiaBifrostAudit926Rules.Verdict("),
                "(C) bez starego pasma −2,5/+1,6");
            string isGround = Body(landSrc, "static bool IsGroundCollider(Collider c, Vector3 ground)");
            T(isGround.Contains("IsTerrainFamily(c)") && isGround.Contains("s_chest[i] == c")
              && !isGround.Contains("GetComponentInParent<Heightmap>() != null) return true"),
                "(C) teren w klatce piersiowej = zakopanie, nie grunt");
            T(Body(landSrc, "static void ProbeCollision(Vector3 ground").Contains("OverlapSphereNonAlloc(ground + Vector3.up * 1.3f"),
                "(C) sonda klatki piersiowej");
            string rec = Body(landSrc, "internal static bool RecoverIfInside(Player player, Vector3 landRef, out Vector3 moved)");
            T(rec.Contains("FindFreeNear(landRef") && !rec.Contains("at.y, cand"),
                "(C) RECOVER od Y lądowania");
            string free = Body(landSrc, "internal static bool FindFreeNear(");
            T(free.Contains("RecoverRayStartY(landRef.y)") && free.Contains("AcceptRecoverHit(landRef.y"),
                "(C) wolne miejsce ≤ 1,5 m nad lądowaniem");
            string snap = Body(pieceSrc, "private static bool SnapOnce(Player player)");
            T(snap.Contains("RecoverIfInside(player, s_land,") && snap.Contains("SnapHeightOk(s_land.y, height)")
              && snap.Contains("RecoverRayStartY(s_land.y)"), "(C) SnapOnce od s_land.y, bez dosuwania na dach");
            T(!snap.Contains("GetSolidHeight(at, out height, 1)"), "(C) SnapOnce bez GetSolidHeight z bieżącego Y");
            string tick = Body(pieceSrc, "internal static void TickTravel()");
            T(tick.Contains("TickLandGuard(player);") && tick.Contains("s_guardUntil = Time.time + MagiaBifrost928Rules.GuardSec"),
                "(C) straż 2 s po przybyciu");
            T(Body(pieceSrc, "private static void TickLandGuard(Player player)").Contains("MagiaBifrost928Rules.GuardTrips("),
                "(C) straż: > 3 m nad lądowaniem");

            // ---- Wersja ----
            bool versionOk = MagiaVersionStamp.AtLeast(pluginSrc, "0.40.928");
            // Tries 0.40.928 first, then 0.40.929 through 0.40.990 in turn, skipping 946, and
            // stops at the first version for which AtLeast reports true.
            for (int v = 929; v <= 990 && !versionOk; v++)
            {
                if (v == 946) continue;
                versionOk = MagiaVersionStamp.AtLeast(pluginSrc, "0.40." + v);
            }
            T(versionOk, "wersja 0.40.928+");

            // Example: 30 wiring checks plus 12 rule checks gives checks = 42.
            checks = total + rChecks;
            // On success detail reads like "30 okablowania + 12 reguł"; on failure it is the
            // failed labels joined with "; ".
            detail = fails.Count == 0 ? (total + " okablowania + " + rChecks + " reguł") : string.Join("; ", fails);
            return fails.Count == 0;
        }

        /// <summary>
        /// Treats null as "" and converts CRLF line endings to LF.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// Counts non-overlapping occurrences: each match moves the search past the whole match, so
        /// "aa" occurs once in "aaa". An empty or null source yields 0.
        /// </summary>
        private static int Count(string s, string what)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int i = 0; int p = 0;
            while ((p = s.IndexOf(what, p, System.StringComparison.Ordinal)) >= 0) { i++; p += what.Length; }
            return i;
        }
    }
}
