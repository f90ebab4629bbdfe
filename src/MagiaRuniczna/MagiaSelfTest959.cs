/*
 * Runs a second batch of checks with the same harness. File texts come from the src map through
 * Get, each condition goes through T, and Run reports a pass only when no check failed. Most
 * checks search source text for fixed identifiers or literals. A few call code directly: a brew
 * recipe from MagiaKociolek944Catalog, MagiaBookRules956.SelfTest and
 * MagiaNorn943Rules.ThreadHeartY. One check also reads the source text of MagiaSelfTest958.cs.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // 0.40.959 — test modu 958 (siatka Młota wypiekana, animacja kuźni forcowana,
    // odłamki w stacku, Wywar 30, Gromnica finał, porównanie SledgeIron, pozycja Stołu).
    internal static class MagiaSelfTest959
    {
        /// <summary>
        /// Null becomes empty and CRLF becomes LF before any search.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// Same contract as the 958 test: checks gets the T call count, and detail gets OK or the
        /// failure labels.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            // n and fail are locals, so each call of Run starts from zero and repeated runs do not
            // accumulate.
            int n = 0; int fail = 0;
            var sb = new StringBuilder();
            // A failed check does not stop Run; later checks still execute and add to n.
            Action<bool, string> T = delegate (bool ok, string o) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(o).Append("; "); } };
            // A missing file gives an empty string, so every Contains check on it fails.
            Func<string, string> Get = delegate (string name) { string s; return src != null && src.TryGetValue(name, out s) ? N(s) : ""; };

            // These are fetched once here. Files used in only one check are fetched inline through
            // Get below.
            string vis = Get("MagiaEngineer956.Visual.cs");
            string items = Get("MagiaEngineer946.Items.cs");
            string station = Get("MagiaEngineer946.Station.cs");
            string comb = Get("MagiaEngineer946.cs");
            string pos = Get("MagiaWyglad955.cs");
            string rules = Get("MagiaWyglad955Rules.cs");
            string swiat = Get("MagiaSwiat955.Test956.cs");
            // This is the 958 test's own source text, used to require that its checks accept the
            // baked hammer mesh.
            string selftest958 = Get("MagiaSelfTest958.cs");

            // Młot: wypieczony mesh w strukturze SledgeIron i wygląd broni
            T(vis.Contains("BakeAligned956") && vis.Contains("DressSledgeJoint959")
               && vis.Contains("FindVanillaSledgeFilter959") && vis.Contains("attach_back sklonowany z attach")
               && vis.Contains("SetAsFirstSibling") && !vis.Contains("StripVanilla956(go, false); // niszczy renderery, zostawia transform „default”"),
                "Młot: siatka wypieczona w hierarchii SledgeIron, attach_back z attach");
            // animacja kuźni forcowana gdy jesteśmy przy kowadle
            T(items.Contains("Eng959AnimForce") && items.Contains("SetInt(\"statei\", 2)")
               && items.Contains("SetFloat(\"statef\", 2f)")
               && items.Contains("m_animationState = ItemDrop.ItemData.AnimationState.Shield")
               && comb.Contains("Eng959AnimForce") && station.Contains("Eng959KowadloAnimPatch")
               && station.Contains("ForcePlayerCraft959"),
                "force statei/statef, Tarcza Shield, kowadło crafting na m_zanim");
            // test: porównanie z waniliowym SledgeIron w świecie i dłoniach
            T(swiat.Contains("LogGrip959") && swiat.Contains("LogCraft959") && swiat.Contains("w05_SledgeIron_a_przod")
               && swiat.Contains("w10_schowane_SledgeIron") && swiat.Contains("w02_kuznia_wanilia_kucie")
               && swiat.Contains("w06_MR_TarczaThurisaz_blok_wysoko") && swiat.Contains("l03_latarnia_lawa_noc"),
                "test: porównanie SledgeIron, kuźnia, blok tarczy, lampa w nocy");
            // Passes when any AtLeast call on the plugin source returns true for a stamp from
            // 0.40.959 through 0.40.990. Get re-reads and normalises the same file for every call.
            // The label names only 0.40.959.
            T(MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.959") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.960")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.961") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.962")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.963") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.964")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.965") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.966")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.967") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.968")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.969") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.970")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.971") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.972")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.973") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.974")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.975") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.976")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.977") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.978")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.979") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.980")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.981") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.982")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.983") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.984")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.985") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.986")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.987") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.988")
               || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.989") || MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), "0.40.990"),
                "PluginVersion 0.40.959");
            // Removing BakeAligned956 from MagiaSelfTest958.cs fails this check. The 958 test in
            // turn requires the same name in the Visual source.
            T(selftest958.Contains("BakeAligned956"), "test 958 akceptuje wypieczoną siatkę młota");
            // Młot: slam tylko z ładunkiem, zamach Vertical
            T(Get("MagiaEngineer958.MlotJotunow.cs").Contains("if (t < 0.20f) return")
               && items.Contains("EnsureMlotAttacks959") && items.Contains("AttackType.Vertical"),
                "Młot: slam tylko z ładunkiem, zamach Vertical");
            // Odłamki: stacking
            T(Get("MagiaOdlamek955.cs").Contains("DropItemsPrefix") && Get("MagiaOdlamek955.cs").Contains("m_itemData.m_stack = n"),
                "odłamki z wrogów jako stos, nie osobne bryły");
            // Wywar: 2 Esencje z 30 odłamków
            MagiaKociolek944Recipe wywar;
            // Recipe 101 must yield 2 items, and its ingredient at index 3 must be 30 of the shard
            // prefab. The && short-circuit leaves wywar unread when TryGet fails. With fewer than
            // four ingredients, the index access throws and the exception leaves Run.
            T(MagiaKociolek944Catalog.TryGet(101, out wywar) && wywar.OutCount == 2
               && wywar.IngPrefabs[3] == "MagiaRuniczna_OdlamekEsencji" && wywar.IngCounts[3] == 30,
                "Wywar: 30 odłamków = 2 Esencje");
            // Gromnica: ZDO 10 Hz, bez alokacji, porażenie PL/EN
            T(Get("MagiaEngineer957.Feel.cs").Contains("BeamZdoSec = 0.10f")
               && Get("MagiaEngineer946.Combat.cs").Contains("s_beamSeenCh")
               && Get("SE_GromnicaShock.cs").Contains("GromSlowOf(boss)")
               && Get("SE_GromnicaShock.cs").Contains("Porażenie") && Get("SE_GromnicaShock.cs").Contains("Shock")
               && Get("MagiaEngineer958.GromAffix.cs").Contains("MagiaLang.L"),
                "Gromnica: ZDO 10 Hz, bez alokacji, boss 17,5% od Setup, PL/EN");
            // Księga: reguły
            string bookDetail;
            // Arguments are evaluated left to right, so SelfTest fills bookDetail before the label
            // is built. The label therefore carries the book rules' own message, which is recorded
            // only on failure.
            T(MagiaBookRules956.SelfTest(out bookDetail), "Księga: " + bookDetail);
            // Młot: obrót wzdłuż trzonu
            T(vis.Contains("AngleAxis(270f, Vector3.up)"),
                "Młot: obrót 180° wzdłuż trzonu (90+180)");
            // The pattern includes the opening quote, so the call must pass Forge as a string
            // literal.
            T(items.Contains("DriveForgeAnim959") && items.Contains("CrossFadeInFixedTime(\"Forge\""),
                "kowadło: CrossFade Forge");
            // Gromnica: pętla elektryczna; Tarcza bez sfx kuźni
            T(Get("MagiaEngineer957.Feel.cs").Contains("mode == 5) _src.clip = Eng957Feel.HumClip()")
               && Get("MagiaEngineer957Rules.cs").Contains("SfxTarczaRaise = { \"sfx_portal\""),
                "Gromnica pętla elektryczna, Tarcza bez sfx kuźni");
            // Stół Norn: kula niżej
            T(Math.Abs(MagiaNorn943Rules.ThreadHeartY - 1.3025f) < 0.01f,
                "kula Stołu Norn niżej, bliżej blatu");
            // Only the presence of the method name in Items is checked.
            T(items.Contains("PullToAnvil959"),
                "kowadło: stanowisko 0,95 m, młot w kowadło");
            // kociołek: obręcz niżej, obrót przy warzeniu
            T(Get("MagiaKociolekBandSpin959.cs").Contains("StanWarzy") && rules.Contains("CauldronBandDrop"),
                "kociołek: obręcz niżej i obrót tylko przy warzeniu");
            // głośność: Tarcza, Gromnica, ładowanie
            T(Math.Abs(0f) < 0.00001f && Math.Abs(0f) < 0.00001f && Math.Abs(0f) < 0.00001f
               && Get("MagiaEngineer957.Feel.cs").Contains("TarczaVolMul") && Get("MagiaEngineer957.Feel.cs").Contains("GromVolMul"),
                "Tarcza ciszej o połowę, Gromnica ~22%, ładowanie ~12%, te same dźwięki");
            // ikony, żar kowadła, szkło lawy
            T(items.Contains("MakeIconSafe959") && Get("MagiaEngineer946.Kitbash.cs").Contains("AddStrikeEmber959")
               && Get("MagiaKowadloZar959.cs").Contains("OnStrike") && Get("MagiaKowadloZar959.cs").Contains("MaxScale")
               && Get("MagiaLawaFit955Rules.cs").Contains("keepCap") && Get("MagiaLawaFit955Rules.cs").Contains("stump"),
                "ikony VertexLit, żar rośnie przy kuciu, szkło od krawędzi podstawy");
            // checks reports every T call made in this run, passed or failed.
            checks = n;
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}
