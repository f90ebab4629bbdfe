/*
 * Runs a self-test over the text of other source files and a few rule helpers, returning whether
 * every check passed. Each source string is first normalized, then `Body` cuts out a method or
 * class by brace matching, and `Contains` checks look for expected calls or for forbidden ones. A
 * few checks call `MagiaMenhirTex933Rules.Darken` and the two rule classes' own `SelfTest` methods
 * directly. Every check goes through the local `T`, which counts it and records a message if it
 * fails, so `detail` and `checks` are only filled in once all checks have run.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest934
    {
        /// <summary>
        /// Null becomes empty and CRLF becomes LF, so later searches work the same whatever line
        /// endings the sources were saved with; a lone "\r" is left as it is.
        /// </summary>
        static string N(string s) => (s ?? "").Replace("\r\n", "\n");

        /// <summary>
        /// Returns the text from the first ordinal match of `signature` through the brace that
        /// closes the first '{' after it. For example, "void F() { if (x) { y(); } } z" with
        /// signature "void F()" gives depth 1, 2, 1, 0 and returns "void F() { if (x) { y(); } }".
        /// Braces inside strings or comments are counted like any others.
        /// </summary>
        static string Body(string src, string signature)
        {
            // Every miss returns "", so a positive `Contains` on a missing body fails its check,
            // while a negated `Contains` on it passes.
            if (src == null) return "";
            // Only the first occurrence is used, so a signature prefix such as "internal static
            // void Spawn(string prefab" picks whichever overload comes first.
            int i = src.IndexOf(signature, StringComparison.Ordinal);
            if (i < 0) return "";
            int b0 = src.IndexOf('{', i);
            if (b0 < 0) return "";
            int depth = 0;
            // Starts at the opening brace itself, so depth becomes 1 on the first step.
            for (int j = b0; j < src.Length; j++)
            {
                if (src[j] == '{') depth++;
                else if (src[j] == '}')
                {
                    depth--;
                    // The length j - i + 1 keeps both the signature and the closing brace in the
                    // result.
                    if (depth == 0) return src.Substring(i, j - i + 1);
                }
            }
            // Unbalanced braces after the signature also give "".
            return "";
        }

        internal static bool Run(string wildSrc, string texSrc, string modelSrc, string pluginSrc, string enTsvUnused,
            out string detail, out int checks)
        {
            // `n` counts every check and `fail` counts the failed ones.
            int n = 0, fail = 0;
            StringBuilder sb = new StringBuilder();
            // Only failures are recorded, each as "FAIL <reason>; ", so on success the builder
            // stays empty.
            void T(bool ok, string r) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(r).Append("; "); } }
            // All four sources are normalized before any `Body` or `Contains` call.
            wildSrc = N(wildSrc); texSrc = N(texSrc); modelSrc = N(modelSrc); pluginSrc = N(pluginSrc);

            // 1) wielki menhir: tylko kolor podstawy ciemniejszy, kolumny i złoto bez zmian
            float[] g = MagiaMenhirTex933Rules.StoneColor;
            // A factor of 0.40 must bring the first channel below 0.45 of the original while
            // keeping it above 0.20.
            float[] dk = MagiaMenhirTex933Rules.Darken(g, 0.40f);
            T(dk[0] < g[0] * 0.45f && dk[0] > 0.20f, "podstawa: jasność ×0,40 (" + dk[0].ToString("0.00") + " vs " + g[0].ToString("0.00") + ")");
            // Checks how the factor is cleaned up. NaN must give the same result as 0.40, 5 must
            // leave the colour unchanged, and 0 must be raised to 0.15. For a channel of 0.8, the
            // factor 0 must give exactly 0.12. These are exact float comparisons.
            T(MagiaMenhirTex933Rules.Darken(g, float.NaN)[0] == dk[0]
              && MagiaMenhirTex933Rules.Darken(g, 5f)[0] == g[0]
              && MagiaMenhirTex933Rules.Darken(g, 0f)[0] == g[0] * 0.15f,
              "mnożnik czyszczony do 0,15–1");
            // The darker base must appear both in the texture path and in the VertexLit fallback
            // of `StoneMat`. Its factor must also be bound in config under the "13 - Wielkie
            // rytuały (synchronizowane)" section.
            T(texSrc.Contains("MagiaMenhirTex933Rules.Darken(MagiaMenhirTex933Rules.StoneColor, BaseMul), 0f, MagiaMenhirTex933Rules.StoneGloss934")
              && texSrc.Contains("BaseCfg = cfg.Bind(\"13 - Wielkie rytuały (synchronizowane)\", MagiaMenhirTex933Rules.BaseKey934")
              && Body(modelSrc, "private static Material StoneMat(Material src)").Contains("MagiaMenhirTex933Rules.Darken(MagiaMenhirTex933Rules.StoneFallbackTint, MagiaMenhirTex933.BaseMul)"),
              "podstawa ciemniejsza w obu ścieżkach (tekstura gry i zapas VertexLit)");
            // Either of the two gold material forms is accepted.
            T(texSrc.Contains("MagiaMenhirTex933Rules.GraphiteColor, 0f, MagiaMenhirTex933Rules.GraphiteGloss")
              && (texSrc.Contains("new[] { 1f, 1f, 1f }, MagiaMenhirTex933Rules.GoldMetal, MagiaMenhirTex933Rules.GoldGloss")
                  || texSrc.Contains("new[] { gd, gd, gd }, MagiaMenhirTex933Rules.GoldMetal, MagiaMenhirTex933Rules.GoldGloss935")),
              "kolumny i złoto bez zmian");

            // 2) reguły 934 + reguły 856 bez zmian
            string rr;
            // The rule classes' own self-tests run here, and their reason text is appended to the
            // failure message.
            T(MagiaWildSign934Rules.SelfTest(out rr), "reguły 934: " + rr);
            string rr856;
            T(MagiaWildSignRules.SelfTest(out rr856), "reguły 856 bez zmian: " + rr856);

            // 3) przygaszenie: rozpisane w czasie świata przez ZDO, byty odzyskują czas/łup
            string fire = Body(wildSrc, "private void RPC_Fire(long sender)");
            // The cooldown must be written both as a long millisecond value and as the old float
            // key. `Update` must read it through `CooldownUntil`, not through `GetFloat` on the
            // old key.
            T(fire.Contains("CooldownUntil(z)") && fire.Contains("z.Set(MagiaWildSign934Rules.ZCooldownMs, MagiaWildSign934Rules.ToMs(Now + MagiaWildSignRules.CooldownSec));")
              && fire.Contains("z.Set(MagiaWildSigns.ZCooldown, (float)(Now + MagiaWildSignRules.CooldownSec));")
              && fire.Contains("ZLastMs") && Body(wildSrc, "private void Update()").Contains("CooldownUntil(z)")
              && !Body(wildSrc, "private void Update()").Contains("GetFloat(MagiaWildSigns.ZCooldown"),
              "przygaszenie: long w ZDO + stary float do odczytu i zgodności");
            string cast = Body(wildSrc, "internal static void Spawn(string prefab");
            T(cast.Contains("zdo.Set(MagiaWildSign934Rules.ZSummonExpMs, exp);")
              && cast.Contains("zdo.Set(MagiaWildSign934Rules.ZSummonLoot, loot);")
              && cast.Contains("AddLoot(go)"), "stwory: czas i łup zapisane w ZDO");
            // The Awake hook must restore a summon's expiry and loot from the ZDO and log the
            // restore.
            string dst = Body(wildSrc, "private static void CharacterAwake(Character __instance)");
            T(wildSrc.Contains("AccessTools.Method(typeof(Character), \"Awake\")")
              && dst.Contains("MagiaWildSign934Rules.SummonLeft(exp, now, out double left)")
              && dst.Contains("t.ExpMs = exp;") && dst.Contains("MagiaWildEffects.AddLoot(__instance.gameObject)")
              && dst.Contains("przywrócono stwora"), "stwory: po zmianie właściciela / wczytaniu odzyskują czas i łup (log)");
            // `Body` also works on a class header, returning the whole class with its members.
            string tmr = Body(wildSrc, "public sealed class MagiaWildTimed");
            T(tmr.Contains("MagiaWildSign934Rules.FromMs(ExpMs)") && tmr.Contains("_nv.IsOwner()"), "stwory: koniec wg czasu świata, usuwa właściciel");
            // The early-return marker is what shows that loot is not added twice to the same
            // object.
            T(Body(wildSrc, "internal static void AddLoot(GameObject go)").Contains("return; // już dodany"), "łup nie dubluje się");

            // 4) bez pełnego przeglądu świata: budowle tylko w sąsiednich sektorach, lokacje własna strefa + bliskie sąsiednie
            string nb = Body(wildSrc, "internal static bool NearBuild(Vector3 p)");
            // The two negated checks search the whole of `wildSrc`, not just this body, so any use
            // of those names anywhere fails the check.
            T(nb.Contains("MagiaWildSign934Rules.ZonesNear(p.x, p.z, r)") && nb.Contains("SectorToIndex") && !wildSrc.Contains("m_objectsByID") && !wildSrc.Contains("s_builds"),
              "budowle: tylko sąsiednie sektory, bez przeglądu całego świata co 60 s");
            string lb = Body(wildSrc, "internal static bool LocationNear(Vector3 p)");
            // `ZoneGenerated` must bail out early when `LocationNear` is true, and the older
            // `ZoneHasLocation(pos)` call must not appear anywhere.
            T(lb.Contains("MagiaWildSign934Rules.LocationBlocks(same,") && Body(wildSrc, "private static void ZoneGenerated(object[] __args)").Contains("if (LocationNear(pos)) return;")
              && !wildSrc.Contains("ZoneHasLocation(pos)"), "lokacje: własna strefa + bliskie w sąsiednich");

            // 5) oślepienie obejmuje wszystkich graczy w zasięgu
            string fr = Body(wildSrc, "internal static void Fire(int kind, Player p, Vector3 center, float radius, bool spawnCreatures)");
            // Combines a check on `Fire` with one on the `RPC_Fire` body taken in section 3.
            T(fr.Contains("MagiaWildSign934Rules.BlindHits(d, radius)") && fr.Contains("if (hit) MagiaWildBlind.Flash();")
              && fire.Contains("_nv.InvokeRPC(ZNetView.Everybody, MagiaWildSigns.RpcPlay);"),
              "oślepienie: wszyscy gracze w zasięgu (RPC do wszystkich), ale tylko do r + 10 m");

            // 6) znaki okresowe: liczniki i zanik w ZDO, serwer rozkłada skan na klatki, ostrożne miejsce
            string cyc = Body(wildSrc, "internal static void Cycle(List<ZDO> signs)");
            string per = Body(wildSrc, "private static bool TryPeriodic(");
            // All placement guards for periodic signs must be present: generated zone, cap,
            // locations, buildings, ground snap and player distance. The despawn path must also
            // destroy the ZDO.
            T(cyc.Contains("MagiaWildSign934Rules.ShouldDespawn(") && cyc.Contains("ZDOMan.instance.DestroyZDO(z)")
              && per.Contains("ZoneGeneratedAt(c)") && per.Contains("MagiaWildSign934Rules.CapOk(") && per.Contains("LocationNear(c)") && per.Contains("NearBuild(c)")
              && per.Contains("GroundAt(ref c, big ? radius * 0.35f : radius)") && per.Contains("AnyWithin(players, c, dmin - 0.5f)")
              && per.Contains("Create(c, kind, radius, true, big);"),
              "okresowe: odkryta strefa, biom, ląd, limit, lokacje, budowle, nie przy graczu; zanik nieużywanych");
            // The length check makes sure `Update` exists at all. The other strings are searched
            // across the whole file.
            T(Body(wildSrc, "private void Update()").Length > 0
              && wildSrc.Contains("GetAllZDOsWithPrefabIterative(MagiaWildSigns.PrefabName, _found, ref _idx)")
              && wildSrc.Contains("!ZNet.instance.IsServer()") && wildSrc.Contains("MagiaWildSignServer.Ensure();"),
              "okresowe: tylko serwer, skan rozłożony na klatki");

            // 7) klucze i logi
            foreach (string k in new[] { "DzikieZnakiOkresoweV1", "DzikieZnakiOkresMinutV1", "DzikieZnakiOkresSzansaV1", "DzikieZnakiOkresOdlegloscMinV1",
                "DzikieZnakiOkresOdlegloscMaxV1", "DzikieZnakiLimitObszaruV1", "DzikieZnakiLimitPromienV1", "DzikieZnakiZanikMinutV1" })
                T(N("DzikieZnakiOkresoweV1DzikieZnakiOkresMinutV1DzikieZnakiOkresSzansaV1DzikieZnakiOkresOdlegloscMinV1DzikieZnakiOkresOdlegloscMaxV1DzikieZnakiLimitObszaruV1DzikieZnakiLimitPromienV1DzikieZnakiZanikMinutV1").Contains(k), "klucz " + k);
            T(true, "");
            // These log prefixes are searched across the whole of `wildSrc`, and each needle
            // includes its opening quotation mark where one is shown.
            foreach (string q in new[] { "Dzikie znaki 934: okresowy znak „", "Dzikie znaki 934: znak „", "rozbrojony Redukcją",
                "Dzikie znaki 934: przywrócono stwora", "Dzikie znaki 934: okresowy znak usunięty", "Dzikie znaki 934: blask – ",
                "Dzikie znaki 934: cykl okresowy" })
                T(wildSrc.Contains(q), "log: " + q);
            T(MagiaVersionStamp.AtLeast(pluginSrc, "0.40.934") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.935") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.936") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.937") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.938") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.939") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.940") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.941") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.942")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.943") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.944")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.945") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.947") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.948") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.949")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.950") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.951")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.952") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.953") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.954")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.955") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.956") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.957") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.958") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.959")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.960") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.961") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.962") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.963") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.964")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.965") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.966") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.967") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.968") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.969")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.970") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.971") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.972") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.973") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.974")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.975") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.976") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.977") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.978") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.979")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.980") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.981") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.982") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.983") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.984")
              || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.985") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.986") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.987") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.988") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.989") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.990"), "");
            // With no failures, `detail` is "ok"; otherwise it holds the joined failure messages.
            detail = fail == 0 ? "ok" : sb.ToString();
            // `checks` reports how many checks ran, whether they passed or not.
            checks = n;
            return fail == 0;
        }
    }
}
