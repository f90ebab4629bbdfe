/*
 * Self-test for the MagiaBudowle938Rules entries and the code that registers them. It runs the
 * rule classes' own SelfTest methods and pins the entry count. It then uses plain Contains and
 * IndexOf on the normalised rules, boot, plugin and project text to confirm that expected calls,
 * settings, keys and embedded resources are present and that forbidden fragments are absent. A few
 * checks compare positions to enforce an order inside a method. Every check goes through the local
 * T lambda, which counts it and records a labelled failure without stopping. Run therefore reports
 * all problems from one call and returns true only when none failed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest938Budowle
    {
        /// <summary>
        /// Null becomes empty and CRLF becomes LF, so multi-line files saved either way give the
        /// same positions. On empty input every Contains check returns false, and that decides each
        /// check according to whether it is negated.
        /// </summary>
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        /// <summary>
        /// Returns true only when no check failed. Detail is then the lower-case "ok", not the "OK"
        /// of the passage self-test; otherwise it holds each failed label followed by "; " in the
        /// order the checks ran. The checks value counts every T call, passed or failed.
        /// </summary>
        internal static bool Run(string rulesSrc, string bootSrc, string pluginSrc, string csprojSrc,
            out string detail, out int checks)
        {
            var c = 0;
            var bad = 0;
            var sb = new System.Text.StringBuilder();
            // Captures c, bad and sb. A failing check does not return early, so every later check
            // still runs, is counted and can add its own FAIL entry.
            Action<bool, string> T = delegate(bool ok, string h)
            {
                c++;
                if (!ok) { bad++; sb.Append("FAIL ").Append(h).Append("; "); }
            };

            // Normalised before any IndexOf, so the positions compared in the order checks below
            // are measured on LF text.
            rulesSrc = N(rulesSrc);
            bootSrc = N(bootSrc);
            pluginSrc = N(pluginSrc);
            csprojSrc = N(csprojSrc);

            string rd;
            // Arguments are evaluated left to right, so SelfTest(out rd) has already set rd when
            // the label is concatenated. A failure then reads "FAIL reguły: " followed by that
            // reason.
            T(MagiaBudowle938Rules.SelfTest(out rd), "reguły: " + rd);
            // Pins the exact entry count. Adding or removing an entry in MagiaBudowle938Rules.All
            // makes this check fail until the 251 here is changed to match.
            T(MagiaBudowle938Rules.All.Length == 251, "251 elementów w młotku");

            // Kopia z prefabu gry.
            T(bootSrc.Contains("PrefabManager.Instance.CreateClonedPrefab(e.Prefab, e.Vanilla)"),
                "kopia prefabu z gry (CreateClonedPrefab)");
            // Passes when boot text has no DestroyImmediate at all, or when its first occurrence
            // lies after the first Schody4113. For example, Schody4113 at 900 and DestroyImmediate
            // at 1200 passes. A DestroyImmediate at 300 fails whatever follows, and so does any
            // DestroyImmediate when Schody4113 is absent (-1).
            T(bootSrc.IndexOf("DestroyImmediate") < 0 ||
                (bootSrc.IndexOf("Schody4113") >= 0 &&
                 bootSrc.IndexOf("DestroyImmediate") > bootSrc.IndexOf("Schody4113")),
                "nic nie jest usuwane z kopii (pomiar schodów kasuje tylko swój tymczasowy obiekt)");

            // Jedna zakładka w młotku (0.42.172): grafityt i fiolet razem.
            T(bootSrc.Contains("Category = MagiaBudowle938Rules.CategoryOf(e.Set)") &&
                MagiaBudowle938Rules.CategoryOf(MagiaBudowle938Rules.Set.Grafit) == "Rune World" &&
                    MagiaBudowle938Rules.CategoryOf(MagiaBudowle938Rules.Set.Fiolet) == "Rune World",
                "0.42.172: jedna zakładka młotka dla obu zestawów");
            // Only presence is tested: the three fragments may appear anywhere in boot text, in
            // any order and in any method.
            T(bootSrc.Contains("MagiaBudowle938Rules.Skip(e, m.name)") &&
                bootSrc.Contains("MagiaBudowle938Rules.MetalLook(") &&
                bootSrc.Contains("e.IsTimber"),
                "grafitowe drewno i metal: osobny wygląd, okucia drewnianych belek zostają żelazem");
            // Both the key lookup per entry and the description table must be referenced.
            T(bootSrc.Contains("MagiaBudowle938Rules.DescKey(e)") &&
                bootSrc.Contains("MagiaBudowle938Rules.Descs"),
                "opisy wg rodzaju elementu");
            // Three conditions hold together. The substring "paid" must not occur anywhere in boot
            // text, so it also counts inside longer identifiers, strings or comments. A branch for
            // an empty cost list must exist. FallbackCost must be called.
            T(!bootSrc.Contains("paid") &&
                    bootSrc.Contains("if (v.Count == 0)") &&
                    bootSrc.Contains("MagiaBudowle938Rules.FallbackCost(e)"),
                "element z gry bez kosztu dostaje koszt rodziny (nie jest pomijany)");
            // The fragment "CraftingStation = station" is also required by the Hammer check
            // further down, so renaming that local variable fails both checks.
            T(bootSrc.Contains("MagiaBudowle938Rules.ChooseStation(e, vst)") &&
                bootSrc.Contains("CraftingStation = station"),
                "stół z gry albo zapasowy stół rodziny – zawsze ważny");
            // Needs both the conditional choice of a game or family icon and a later null test on
            // piece.m_icon, so an icon is assigned even when the first choice yields null.
            T(bootSrc.Contains("vp.m_icon != null ? vp.m_icon : FamilyIcon(e)") &&
                bootSrc.Contains("if (piece.m_icon == null) piece.m_icon"),
                "ikona zawsze jest (z gry albo rodziny), także bez grafiki");
            string tabreason;
            // When SelfTest returns false, && skips the pluginSrc test. tabreason is an out
            // argument, so it is always set before the label string is built and the label shows
            // SelfTest's reason in either outcome.
            T(MagiaHammerTabRules.SelfTest(out tabreason) &&
                pluginSrc.Contains("MagiaHammerTab.Register()"),
                "0.42.172: jedna zakładka rejestrowana w MagiaHammerTab (" + tabreason + ")");

            string ordreason;
            // As above, ordreason is filled by SelfTest before the label is concatenated.
            T(MagiaHammerTabOrderRules.SelfTest(out ordreason),
                "0.42.173: porządek grup w zakładce młotka (" + ordreason + ")");
            // Requires Apply to receive the plugin's own _harmony field rather than a separate
            // Harmony instance.
            T(pluginSrc.Contains("MagiaHammerTab.Apply(_harmony)"),
                "0.42.174: łatki porządku na wspólnym Harmony wtyczki");

            // Kontrola przez PieceManager i ZNetScene.
            T(bootSrc.Contains("PieceManager.OnPiecesRegistered += Verify") &&
                bootSrc.Contains("ZNetScene.instance.GetPrefab(e.Prefab)") &&
                bootSrc.Contains("table.m_pieces.Contains(p.gameObject)"),
                "kontrola świata: ZNetScene i młotek");
            T(bootSrc.Contains("piece.m_enabled = SetOn(e.Set)") &&
                bootSrc.Contains("PieceManager.Instance.AddPiece(cp)"),
                "element włączony i dodany przez PieceManager (ZNetScene także na serwerze)");
            // The leading space means a match at index 0 needs text that starts with the space,
            // and the check below requires building > 0. A missing BuildOne (-1) therefore fails
            // too.
            var building = bootSrc.IndexOf(" BuildOne(MagiaBudowle938Rules.Entry e");
            // Each search starts from BuildOne, so matches earlier in the file are ignored. The -1
            // guards keep IndexOf from being given a negative start index, which would throw.
            var gfxGate = building < 0 ? -1 : bootSrc.IndexOf("if (gfx)", building);
            var addPiece = building < 0 ? -1 : bootSrc.IndexOf("PieceManager.Instance.AddPiece(cp)", building);
            // The && operands short-circuit, so the final IndexOf from gfxGate runs only after
            // gfxGate > building has proved gfxGate valid. The order required is BuildOne, then
            // the graphics gate, then AddPiece, then the return of Build.Registered. For example,
            // 2000, 2600, 3100 and 3400 passes; an AddPiece found first at 2400, before the gate,
            // fails.
            T(building > 0 && gfxGate > building && addPiece > gfxGate &&
                bootSrc.IndexOf("return MagiaBudowle939Rules.Build.Registered;", gfxGate) > addPiece,
                "rejestracja nie zależy od grafiki (serwer też zna prefaby)");
            // Negative checks: any occurrence of these field names in boot text fails, even inside
            // a comment or string.
            T(!bootSrc.Contains("m_comfort") && !bootSrc.Contains("m_supports =") &&
                !bootSrc.Contains("m_noSupportWear"), "komfort i wsparcie z gry nietknięte");
            T(bootSrc.Contains("PieceTable = \"Hammer\"") &&
                bootSrc.Contains("CraftingStation = station"), "młotek, stół wytwórczy jak w grze");

            // Grausten: typ jak w grze, Stone tylko kluczem i tylko gdzie gra daje kamień.
            T(bootSrc.Contains("grafit && e.IsGrausten") &&
                bootSrc.Contains("GraustenStone ? WearNTear.MaterialType.Stone : orig") &&
                !bootSrc.Contains("wnt.m_materialType = WearNTear.MaterialType.Stone;"),
                "Grausten: typ materiału jak w grze, Stone tylko kluczem (łupek z gontu zostaje drewnem)");

            // Strzecha, łupek i koniec zestawu.
            T(bootSrc.Contains("MagiaBudowle938Rules.ChooseKind(e, m.name") &&
                bootSrc.Contains("MagiaBudowle938Rules.ThatchLook(") &&
                bootSrc.Contains("MagiaBudowle938Rules.SlateLook(") &&
                bootSrc.Contains("(int)kind + \":\" + src.GetInstanceID()"),
                "strzecha i łupek: osobny wygląd i osobna pamięć tekstur");

            // Żadnego falowania na tych elementach.
            T(bootSrc.Contains("MagiaPieceRipple937.Zero(nm)"), "_RippleDistance = 0 na kopiach materiałów");

            // Prefab z gry bez zmian.
            T(bootSrc.Contains("new Material(m)") && !bootSrc.Contains("sharedMaterial.SetTexture") &&
                !bootSrc.Contains(".material."),
                "materiały z gry nietknięte (tylko kopie)");

            // Serwer dedykowany: grafiki nie rusza.
            T(bootSrc.Contains("GraphicsDeviceType.Null") && bootSrc.Contains("if (gfx)"),
                "serwer bez grafiki: prefaby tak, tekstury nie");

            // Config i klucze.
            T(bootSrc.Contains("SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyAll()") &&
                bootSrc.Contains("IsAdminOnly = true"),
                "koszty i włączniki z serwera");
            // Contains is ordinal and case-sensitive. The capital-E fragment can therefore only be
            // met by an "Enabled = SetOn(e.Set)" assignment, never by the lower-case m_enabled
            // lines. Likewise "p.m_enabled" is not a substring of "piece.m_enabled", so a separate
            // p.m_enabled line is needed.
            T(bootSrc.Contains("Enabled = SetOn(e.Set)") &&
                bootSrc.Contains("p.m_enabled = SetOn(e.Set)"),
                "wyłączony zestaw znika z młotka, postawione elementy zostają");
            // Both toggles must be bound under the local section variable named sec with a default
            // of true. Renaming that variable fails the check.
            T(bootSrc.Contains("cfg.Bind(sec, MagiaBudowle938Rules.KGrafitOn, true") &&
                bootSrc.Contains("cfg.Bind(sec, MagiaBudowle938Rules.KFioletOn, true"),
                "klucze włączników V1, domyślnie wł.");
            // The ripple key is bound under the local variable look with a default of false.
            T(bootSrc.Contains("cfg.Bind(look, MagiaBudowle938Rules.KRipple, false"),
                "falowanie domyślnie wyłączone");
            // The brightness table must be built from locals named mean and look.
            T(bootSrc.Contains("MagiaBudowle938Rules.Lut(mean, look)"),
                "przebarwianie z tablicą jasności");

            // Tekstury: skompresowane z mipami, tymczasowe kopie zwalniane.
            T(bootSrc.Contains("outT.Compress(true)") &&
                bootSrc.Contains("outT.Apply(false, true)"),
                "tekstury skompresowane, bez kopii w RAM");
            // Both the readable-copy release and Object.Destroy on a variable named t must appear
            // somewhere in boot text.
            T(bootSrc.Contains("FreeReadable()") &&
                bootSrc.Contains("UnityEngine.Object.Destroy(t)"),
                "tymczasowe kopie tekstur zwalniane");

            // Brak eitr i dziwnych konstrukcji.
            T(!bootSrc.Contains("Eitr") && !bootSrc.Contains("eitr") &&
                !rulesSrc.Contains("Eitr"), "bez eitr");
            // Each forbidden fragment is tested in both rules and boot text. The empty catch is
            // matched with exactly one space inside the braces.
            T(!bootSrc.Contains("ValueTuple") && !rulesSrc.Contains("ValueTuple") &&
                !bootSrc.Contains("catch { }") && !rulesSrc.Contains("catch { }"),
                "strażnik: bez krotek i pustych catch");

            // Log.
            T(bootSrc.Contains("MagiaBudowle938Rules.LogPrefix") &&
                rulesSrc.Contains("LogPrefix = \"Budowle 938: \""), "log „Budowle 938: …”");

            // Grafika w DLL.
            T(csprojSrc.Contains("LogicalName=\"MagiaRuniczna.Budowle938.detal_grafit.png\"") &&
                csprojSrc.Contains("LogicalName=\"MagiaRuniczna.Budowle938.detal_fiolet.png\"") &&
                bootSrc.Contains("\"MagiaRuniczna.Budowle938.detal_grafit.png\"") &&
                bootSrc.Contains("\"MagiaRuniczna.Budowle938.detal_fiolet.png\""),
                "mapy detalu w DLL");

            // Wersja i wtyczka.
            T(MagiaVersionStamp.AtLeast(csprojSrc, "0.40.938") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.939") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.940") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.941") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.942") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.943") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.944") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.948") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.949") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.950") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.951") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.952") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.953") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.954") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.955") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.956") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.957") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.958") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.959") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.960") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.961") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.962") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.963") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.964") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.965") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.966") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.967") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.968") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.969") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.970") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.971") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.972") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.973") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.974") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.975") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.976") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.977") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.978") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.979") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.980") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.981") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.982") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.983") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.984") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.985") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.986") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.987") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.988") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.989") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.990") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.945") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.947") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.948") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.949") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.950") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.951") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.952") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.953") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.954") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.955") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.956") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.957") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.958") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.959") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.960") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.961") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.962") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.963") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.964") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.965") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.966") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.967") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.968") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.969") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.970") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.971") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.972") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.973") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.974") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.975") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.976") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.977") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.978") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.979") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.980") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.981") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.982") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.983") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.984") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.985") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.986") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.987") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.988") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.989") ||
                MagiaVersionStamp.AtLeast(csprojSrc, "0.40.990"), "csproj 0.40.938+");
            // Requires the plugin to call both Register and Bind with its Config.
            T(pluginSrc.Contains("MagiaBudowle938.Register()") &&
                pluginSrc.Contains("MagiaBudowle938.Bind(Config)"), "wtyczka: rejestracja i klucze");
            // Passes if MagiaVersionStamp.AtLeast accepts any listed stamp for the plugin text.
            // The || chain stops at the first true, so later stamps are evaluated only while
            // earlier ones fail.
            T(MagiaVersionStamp.AtLeast(pluginSrc, "0.40.938") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.939") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.940") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.941") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.942") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.943") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.944") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.948") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.949") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.950") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.951") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.952") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.953") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.954") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.955") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.956") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.957") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.958") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.959") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.960") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.961") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.962") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.963") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.964") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.965") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.966") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.967") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.968") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.969") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.970") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.971") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.972") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.973") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.974") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.975") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.976") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.977") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.978") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.979") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.980") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.981") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.982") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.983") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.984") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.985") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.986") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.987") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.988") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.989") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.990") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.945") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.947") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.948") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.949") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.950") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.951") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.952") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.953") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.954") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.955") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.956") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.957") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.958") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.959") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.960") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.961") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.962") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.963") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.964") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.965") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.966") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.967") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.968") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.969") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.970") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.971") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.972") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.973") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.974") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.975") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.976") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.977") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.978") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.979") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.980") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.981") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.982") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.983") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.984") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.985") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.986") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.987") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.988") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.989") ||
                MagiaVersionStamp.AtLeast(pluginSrc, "0.40.990"), "wersja 0.40.938+");

            // A full run makes 37 T calls, so checks is 37 whether the checks pass or fail.
            checks = c;
            detail = bad == 0 ? "ok" : sb.ToString();
            return bad == 0;
        }
    }
}
