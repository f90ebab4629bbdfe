/*
 * Checks, mostly by substring search over the source text of other files, that the features listed
 * in the class summary are wired in. It also checks the menhir ring and body meshes numerically,
 * and checks the plugin version stamp. Run first normalises every text with N, then cuts method
 * bodies out with Body so that some checks look only inside one method. Each check goes through T,
 * which counts it and appends a "FAIL" message when it fails. Run returns true, with detail "ok",
 * only when no check failed.
 */
using System;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Samotest 0.40.935.
    ///  1. KSZTAŁT: Bifröst gra własnym serduszkiem – przetwornikową kostką, przeniesioną
    ///     na piedestał (klucz BifrostSerceWygladPrzetwornikaV1, domyślnie wł.). Bez złotego
    ///     restylu, budowniczy współdzielony z realnym przetwornikiem budowli.
    ///  2. MENHIR: falowanie wyłączone, złoto przygaszone, pierścień z kutego złota i brązu.
    ///  3. INGWAZ: naprawa budowli z odświeżeniem wyglądu (RPC_HealthChanged).
    ///  4. RAIDHO: kucanie na chmurze pod Shiftem w locie, przez ZSyncAnimation.
    /// </summary>
    internal static class MagiaSelfTest935
    {
        /// <summary>
        /// A null source becomes an empty string, so later Contains calls never throw. CRLF becomes
        /// LF, so line endings do not affect matching.
        /// </summary>
        static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// Returns the text from the first ordinal match of signature through the brace that closes
        /// its body, found by counting braces. For example, "void F() { if (x) { } }" moves depth
        /// through 1, 2, 1, 0 and returns the whole text. Every '{' and '}' character counts,
        /// wherever it appears.
        /// </summary>
        static string Body(string src, string signature)
        {
            // Each early exit returns an empty string, so the callers' Contains checks simply fail
            // instead of throwing.
            if (src == null) { return ""; }
            int sig = src.IndexOf(signature, StringComparison.Ordinal);
            if (sig < 0) { return ""; }
            // The search starts at the signature, so the first brace after it opens the method
            // body.
            int open = src.IndexOf('{', sig);
            if (open < 0) { return ""; }
            int depth = 0;
            for (int i = open; i < src.Length; i++)
            {
                char c = src[i];
                if (c == '{') { depth++; }
                else if (c == '}')
                {
                    depth--;
                    // Depth returns to zero only at the brace that matches the opening one, so
                    // nested blocks stay inside the returned text.
                    if (depth == 0) { return src.Substring(sig, i - sig + 1); }
                }
            }
            // When the braces never balance before the end of the text, the result is empty.
            return "";
        }

        /// <summary>
        /// Each string parameter is the source text of one file, and each check searches one or
        /// more of them. The checks parameter receives the number of checks run, whether they
        /// passed or failed.
        /// </summary>
        internal static bool Run(string cubeSrc, string convModelSrc, string convPieceSrc,
            string pedModelSrc, string bootSrc, string texSrc, string modelSrc, string wardFxSrc,
            string wardGunSrc, string cloudSrc, string raidhoPluginSrc,
            string pluginSrc, out string detail, out int checks)
        {
            // A separate local counter is needed because C# lambdas cannot capture out parameters,
            // and T must increment the count.
            int checks_ = 0; int fail = 0;
            StringBuilder sb = new StringBuilder();
            Action<bool, string> T = (ok, ad) => { checks_++; if (!ok) { fail++; sb.Append("FAIL ").Append(ad).Append("; "); } };

            // Normalisation has to happen before any Body or Contains call, so that every later
            // match sees LF-only text.
            cubeSrc = N(cubeSrc); convModelSrc = N(convModelSrc); convPieceSrc = N(convPieceSrc);
            pedModelSrc = N(pedModelSrc); bootSrc = N(bootSrc); texSrc = N(texSrc);
            modelSrc = N(modelSrc); wardFxSrc = N(wardFxSrc); wardGunSrc = N(wardGunSrc);
            cloudSrc = N(cloudSrc); raidhoPluginSrc = N(raidhoPluginSrc);
            pluginSrc = N(pluginSrc);

            // 1. Serduszko przetwornika
            string build = Body(cubeSrc, "internal static Mesh BuildConverterHeart(int seed, out Material[] mats, out MagiaConverterGeo.Cube geo)");
            T(build.Contains("MakeMesh(seed, out geo)") && build.Contains("NewMaterials(geo != null && geo.Plain)") && build.Contains("SetGlow(mats, MagiaConverter.RestGlow, Violet)"), "budowniczy: kostka + materiały z runami + blask spoczynku");
            // The first half requires the prefab to use the shared builder. The second half fails
            // if it still calls MakeMesh directly.
            T(convModelSrc.Contains("MagiaConverterCube.BuildConverterHeart(0, out var heartMats, out geo)") && !convModelSrc.Contains("MagiaConverterCube.MakeMesh(0, out geo)"), "Przetwornik (prefab) używa budowniczego");
            T(convPieceSrc.Contains("MagiaConverterCube.BuildConverterHeart(_seed, out var mats, out geo)") && !convPieceSrc.Contains("MagiaConverterCube.NewMaterials(geo.Plain)"), "Przetwornik (żywy obiekt) używa budowniczego");
            string attach = Body(cubeSrc, "internal static GameObject AttachConverterHeart(Transform parent, float scale)");
            // The negative checks make sure the pedestal heart gets none of the restyling calls
            // named here.
            T(attach.Contains("BuildConverterHeart(0, out var mats, out var geo)") && attach.Contains("MagiaBifrostHeartKostka.ChildName") && attach.Contains("Vector3.one * scale")
              && !attach.Contains("BuildOn") && !attach.Contains("StyleMaterials") && !attach.Contains("AddGoldCore"), "piedestał: ta sama kostka i materiały, bez złotego restylu");
            // Both branches of the key switch are required, along with unchanged position and
            // hover lines.
            T(pedModelSrc.Contains("if (MagiaBifrostBoot.HeartLikeConverter) MagiaAltar.AttachConverterHeartTo(heartHost.transform, HeartScale);") && pedModelSrc.Contains("else MagiaAltar.AttachHeartKostkaTo(heartHost.transform, HeartScale, true);")
              && pedModelSrc.Contains("heartHost.transform.localPosition = new Vector3(0f, HeartHoverY, 0f);") && pedModelSrc.Contains("hover.Bind(HeartHoverYIdle);"), "piedestał: klucz wybiera serce, pozycja/skala/unoszenie bez zmian");
            T(bootSrc.Contains("HeartLikeConverterKey = \"BifrostSerceWygladPrzetwornikaV1\"") && bootSrc.Contains("cfg.Bind(sec, HeartLikeConverterKey, true,")
              && bootSrc.Contains("HeartLikeConverterCfg == null || HeartLikeConverterCfg.Value"), "klucz BifrostSerceWygladPrzetwornikaV1 = true (domyślnie wł.)");

            // 2. Menhir: złoto i pierścień
            T(texSrc.Contains("m.SetFloat(MagiaMenhirTex933Rules.RippleProp, MagiaMenhirTex933Rules.Ripple935)"), "Custom/Piece: falowanie wierzchołków wyłączone (podstawa nie odjeżdża, nacięcia nie puchną)");
            T(texSrc.Contains("new[] { gd, gd, gd }, MagiaMenhirTex933Rules.GoldMetal, MagiaMenhirTex933Rules.GoldGloss935"), "złoto lekko przygaszone");
            T(texSrc.Contains("\"MR_MenhirZlotoPierscien935\", s_goldA, s_goldN, s_goldM") && texSrc.Contains("\"MR_MenhirBraz935\", s_goldA, s_goldN, s_goldM"), "pierścień: kute złoto (gęstszy kafel), nacięcia z tej samej tekstury (brąz)");
            T(modelSrc.Contains("rr.sharedMaterials = new[] { ringNotch, ringGold };") && !modelSrc.Contains("rr.sharedMaterials = new[] { stone, gold };"), "pierścień bez kamienia");
            float[] brz = MagiaMenhirTex933Rules.Bronze935;
            // The three components of Bronze935 must strictly decrease, and the first must stay
            // below 0.6.
            T(brz[0] > brz[1] && brz[1] > brz[2] && brz[0] < 0.6f, "brąz ciemniejszy od złota, ciepły");
            var ring = MagiaMenhirGeom930.Ring();
            double nacMax = 0; int nacN = 0, zloN = 0;
            // Vertex indices repeat across triangles, so seen marks each vertex once for the
            // distance pass below.
            bool[] seen = new bool[ring.VCount];
            foreach (int k in new[] { 0, 1 }) foreach (int vi in ring.Sub[k])
            {
                seen[vi] = true;
                // These counters count index entries per submesh, not distinct vertices. The check
                // below only needs them to be non-zero.
                if (k == 0) { nacN++; } else { zloN++; }
            }
            for (int i = 0; i < ring.VCount; i++) if (seen[i])
            {
                var v = ring.At(i);
                // ru is the vertex's distance from the Y axis.
                double ru = System.Math.Sqrt((double)(v.X * v.X + v.Z * v.Z));
                // rr is the distance from the circle of radius 0.31 in the XZ plane, which is the
                // tube radius of a torus. For example, vertex (0.3325, 0, 0) gives ru 0.3325 and
                // rr 0.0225, so its deviation is 0.
                double rr = System.Math.Sqrt((ru - 0.31f) * (ru - 0.31f) + v.Y * v.Y);
                nacMax = System.Math.Max(nacMax, System.Math.Abs(rr - 0.0225f));
            }
            // Both submeshes must lie on the same tube of radius 0.0225 within 0.0001 m. The
            // largest deviation is printed in the message.
            T(nacN > 0 && zloN > 0 && nacMax < 0.0001, "pierścień: nacięcia i złoto na jednej rurze (odchyłka " + nacMax.ToString("0.000000") + " m)");
            var body = MagiaMenhirGeom930.Body();
            double cx = 0, cz = 0; int bn = 0;
            // The average runs over index entries, so vertices shared by several triangles weigh
            // more.
            foreach (int vi in body.Sub[0]) { var v = body.At(vi); cx += v.X; cz += v.Z; bn++; }
            // The XZ centroid of submesh 0 must lie within 0.001 of the origin.
            T(bn > 0 && System.Math.Abs(cx / bn) < 0.001 && System.Math.Abs(cz / bn) < 0.001, "podstawa wyśrodkowana w siatce");

            // 3. Ingwaz: naprawa budowli
            string ai = Body(wardFxSrc, "private static void TickIngwaz(MagiaWardGun ward, G.Gun g)");
            // Both TickIngwaz and the RPC handler must heal through this one method.
            string ingH = Body(wardFxSrc, "internal static float IngwazApplyHeal(ZNetView wnv, ZDO tz, float max, float heal)");
            T(ingH.Contains("tz.Set(ZDOVars.s_health, nh)") && ingH.Contains("wnv.InvokeRPC(ZNetView.Everybody, \"RPC_HealthChanged\", nh)"), "Ingwaz: zdrowie + RPC_HealthChanged (jak WearNTear.RPC_Repair)");
            // The second half fails if the tick still sets health directly without sending the
            // RPC.
            T(ai.Contains("if (wnv.IsOwner()) { IngwazApplyHeal(wnv, tz, max, heal); local++; }") && !ai.Contains("tz.Set(ZDOVars.s_health, cur + heal)"), "Ingwaz: właściciel ZDO budowli leczy z odświeżeniem wyglądu");
            // Besides the mask and the per-cycle set, the collider buffer size 384 must appear
            // literally in the file.
            T(ai.Contains("IngwazPieceMask()") && ai.Contains("s_ingwazSeen.Add(wnt)") && wardFxSrc.Contains("new Collider[384]"), "Ingwaz: warstwy budowli, każda raz na cykl");
            // The RPC handler's body is cut out and searched inline.
            T(Body(wardGunSrc, "private void RPC_IngwazHeal(long sender, ZDOID id, float heal)").Contains("MagiaWard736Fx.IngwazApplyHeal(pnv, z, max, heal)"), "Ingwaz: RPC do właściciela też odświeża wygląd");
            T(wardFxSrc.Contains("\"Ingwaz 935: naprawa – kamień ") && wardFxSrc.Contains("\"Ingwaz 935: naprawa wstrzymana – kamień ") && wardGunSrc.Contains("\"Ingwaz 935: naprawa u właściciela ZDO"), "Ingwaz: dziennik „Ingwaz 935: naprawa …”");

            // 4. Kucanie na chmurze: Shift w locie, przez ZSyncAnimation
            T(raidhoPluginSrc.Contains("CloudShiftCrouchKey = \"RaidhoChmuraShiftKucanieV1\"") && raidhoPluginSrc.Contains("Config.Bind(portal, CloudShiftCrouchKey, true,"), "klucz RaidhoChmuraShiftKucanieV1 = true");
            // Three things are checked together: the UpdateCrouch patch target, the call that sets
            // crouch only while flying with crouch wanted, and the animation bool write.
            T(cloudSrc.Contains("AccessTools.Method(typeof(Player), \"UpdateCrouch\")") && cloudSrc.Contains("SetZCrouch(__instance, Local._flying && Local._crouchWant)")
              && Body(cloudSrc, "private static void SetZCrouch(Player p, bool on)").Contains("z.SetBool(s_crouchingHash, on)"), "kucanie przez ZSyncAnimation (ZDO → inni gracze)");
            T(Body(cloudSrc, "private static bool IsCrouchingPrefix(Player __instance, ref bool __result)").Contains("__result = false;"), "bez skradania (IsCrouching = false w locie)");
            // The marker comment on the DriveCrouch call is part of the required text.
            T(cloudSrc.Contains("DriveCrouch(shift); // 0.40.935") && Body(cloudSrc, "private void DriveCrouch(bool shift)").Contains("RuneOfRaidhoPlugin.CloudShiftCrouch && _flying && shift"), "kucanie tylko przy Shift w locie");
            T(cloudSrc.Contains("if (RuneOfRaidhoPlugin.CloudShiftCrouch) SetZCrouch(p, false);") && Body(cloudSrc, "private void Restore()").Contains("SetZCrouch(p, false)"), "start czyści kucanie sprzed lotu; lądowanie/śmierć/wylogowanie – wstaje");
            // Other players' crouch pose must come from CloudCrouchOf, never from a hard reset to
            // false.
            T(cloudSrc.Contains("TrySetBool(anim, \"crouching\", CloudCrouchOf(ch));") && !cloudSrc.Contains("TrySetBool(anim, \"crouching\", false);"), "poza nie jest zerowana na siłę u innych graczy");
            T(cloudSrc.Contains("\"RaidhoCloud 935: kucanie na chmurze "), "dziennik kucania");

            // Later version stamps are accepted as well, so the check passes as long as the plugin
            // is at least one of these versions.
            string[] stamps =
            {
                "0.40.935", "0.40.936", "0.40.937", "0.40.938", "0.40.939", "0.40.940", "0.40.941", "0.40.942",
                "0.40.943", "0.40.944", "0.40.945", "0.40.947", "0.40.948", "0.40.949", "0.40.950", "0.40.951",
                "0.40.952", "0.40.953", "0.40.954", "0.40.955", "0.40.956", "0.40.957", "0.40.958", "0.40.959",
                "0.40.960", "0.40.961", "0.40.962", "0.40.963", "0.40.964", "0.40.965", "0.40.966", "0.40.967",
                "0.40.968", "0.40.969", "0.40.970", "0.40.971", "0.40.972", "0.40.973", "0.40.974", "0.40.975",
                "0.40.976", "0.40.977", "0.40.978", "0.40.979", "0.40.980", "0.40.981", "0.40.982", "0.40.983",
                "0.40.984", "0.40.985", "0.40.986", "0.40.987", "0.40.988", "0.40.989", "0.40.990"
            };
            bool stampOk = false;
            foreach (string st in stamps)
            {
                // The loop stops at the first stamp that AtLeast accepts for pluginSrc.
                if (MagiaVersionStamp.AtLeast(pluginSrc, st)) { stampOk = true; break; }
            }
            T(stampOk, "wersja 0.40.935");

            // When any check fails, detail lists every failure message in the order the checks
            // ran.
            detail = fail == 0 ? "ok" : sb.ToString();
            checks = checks_;
            return fail == 0;
        }
    }
}
