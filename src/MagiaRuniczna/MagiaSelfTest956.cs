/*
 * Checks the 956 changes without compiling or running the game. Pure rule classes run their own
 * SelfTest methods, and named source files from the dictionary are searched for code snippets that
 * must be present or absent. Converter arithmetic is recomputed, and the English translation table
 * is searched for expected rows. Every assertion goes through the local T, which counts it and
 * records a labelled failure, while Get and N give each check text with normalized line endings.
 * The caller gets the count through checks and the joined failures, or OK, through detail; the
 * method returns true only if nothing failed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // === Samotest 956: sprawdza plik po pliku, że źródło i podpięcie są na miejscu ===
    // Wszystko tekstowe, więc uruchamia się bez kompilatora i bez gry.
    internal static class MagiaSelfTest956
    {
        /// <summary>
        /// Null becomes an empty string and CRLF becomes LF, so snippets containing \n match
        /// whichever line endings a file was saved with.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// src maps a file name to that file's text, and enTsv is the English translation table
        /// text; both are only read.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string enTsv, out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Counts the assertion whether or not it holds, and appends "FAIL <label>; " only on
            // failure, so detail lists failures in the order they ran. The label string is built
            // before the call, even when the check passes.
            bool T(bool ok, string w) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(w).Append("; "); } return ok; }
            // A null dictionary or a missing key yields an empty string, so positive Contains
            // checks on that file then fail and negated ones pass.
            string Get(string name) { string v; return src != null && src.TryGetValue(name, out v) ? N(v) : ""; }
            enTsv = N(enTsv);

            // --- 956: bryły, atlas i reguły czyste ---
            string d0; T(MagiaEngineer956Geom.SelfTest(out d0), "bryły 956: " + d0);
            string d1; T(MagiaEngineer956Tex.SelfTest(out d1), "atlas 956: " + d1);
            string d2; T(MagiaEngineer956Rules.SelfTest(out d2), "reguły 956: " + d2);
            string db; T(MagiaBookRules956.SelfTest(out db), "Księga 956: " + db);
            string dsz; T(MagiaSzafaCraftRules956.SelfTest(out dsz), "szafa 956: " + dsz);
            // Snippet checks compare exact, whitespace-sensitive text, so reformatting this line
            // in MagiaSzafaCraft.cs fails the check even with unchanged behaviour.
            T(Get("MagiaSzafaCraft.cs").Contains("s_multiOnF.GetValue(gui) is bool on) return MagiaSzafaCraftRules956.Amount(on, n);"),
                "szafa przy kuciu liczy sztuki z m_multiCrafting, nie zawsze m_multiCraftAmount");
            T(Get("MagiaBookInventory.Migrate.cs").Contains("MagiaBookRules956.MayConvert(SharedRuneItemSetup.IsMagiaRune(it), it.m_shared.m_itemType.ToString())"),
                "Księga nie zabiera broni ani mikstur ze słowem runy (Tarcza Thurisaz, Wywar Berkano)");

            string vis = Get("MagiaEngineer956.Visual.cs");
            string items = Get("MagiaEngineer946.Items.cs");
            string mesh = Get("MagiaEngineer946.Mesh.cs");
            string combat = Get("MagiaEngineer946.Combat.cs");
            string g956 = Get("MagiaEngineer956Geom.cs");
            string t956 = Get("MagiaEngineer956Tex.cs");
            // Confirms that the three 956 sources are really in the dictionary with substantial
            // text; otherwise the negated checks further down on vis would pass on an empty
            // string.
            T(vis.Length > 1000 && g956.Length > 1000 && t956.Length > 1000, "źródła 956 w słowniku");

            // --- 956: właściwy wygląd i układ w dłoni ---
            T(vis.Contains("Find956(go.transform, \"attach\")") && vis.Contains("model.transform.SetParent(attach, false)"),
                "bryła pod „attach” (to trafia do dłoni)");
            T(vis.Contains("DressAttachBack956") && vis.Contains("\"attach_back\"")
              && vis.Contains("SetAsFirstSibling()") && items.Contains("Find(\"attach_back\")"),
                "attach_back jako pierwszy potomek, poza ikony bez niego");
            T(items.Contains("sh.m_attachOverride") && items.Contains("BackAttachOverride(look.Prefab)"),
                "zdjęty attachOverride tarczy z bazy kuszy");
            T(vis.Contains("\"Unloaded\"") && vis.Contains("\"default\"") && vis.Contains("DestroyImmediate"),
                "waniliowe siatki usunięte, tarcza w układzie default");
            T(vis.Contains("StaffHandRot") && vis.Contains("GunHandRot") && vis.Contains("ls = Vector3.one;"),
                "bronie w układzie dłoni (RightHand_Attach): Szronnica z korektą chwytu, reszta tożsamość");
            T(vis.Contains("FollowForearm()") && vis.Contains("\"RightHand\"") && vis.Contains("\"ForeArm\"")
              && vis.Contains("MagiaEngineer956Rules.FollowPart"),
                "karwasz idzie za przedramieniem");
            T(vis.Contains("RecoilAxis.normalized * (RecoilDist * k)")
              && vis.Contains("Quaternion.AngleAxis(_spinAngle, SpinAxis)"),
                "odrzut i obrót po osiach części");
            T(vis.Contains("graphicsDeviceType == GraphicsDeviceType.Null")
              && vis.Contains("if (Headless956()) return true;"),
                "serwer bez grafiki: bez siatek i tekstur");

            // --- 956: metal i emisja (kopiowanie waniliowego materiału) ---
            T(vis.Contains("new Material(src)") && vis.Contains("_BumpMap") && vis.Contains("_MetallicGlossMap")
              && vis.Contains("_EmissionMap")
              && !vis.Contains("Shader.Find(\"Custom/Piece\")"),
                "materiał: klon waniliowego shadera z albedo, normal, metal/połysk i emisją");
            T(vis.Contains("public int Kind;"), "rodzaj broni kopiuje się przy Instantiate");
            T(vis.Contains("IconRotation956") && items.Contains("IconRotation956(go, shield, out rot)"),
                "ikona z nowej bryły, właściwy obrót");
            T(mesh.Contains("if (Dress956(go, prefab)) return;") && mesh.Contains("DressKitbash(go, prefab)"),
                "956 najpierw, kitbash jako zapas");
            T(items.Contains("sh.m_itemType = ItemTypeOf956(look.Prefab)") && items.Contains("sh.m_animationState = AnimOf956(look.Prefab)")
              && !items.Contains("ItemType.Bow;") && !items.Contains("AnimationState.Crossbow;"),
                "bronie w prawej dłoni: rękawica/naręczny jednoręczne, berło jak kostur");

            // --- 956: animacja i ciosy w pociskach ---
            T(items.Contains("m_damagesPerLevel = new HitData.DamageTypes()") && items.Contains("m_requiresReload = false"),
                "stałe obrażenia, bez przeładowania kuszy");
            T(items.Contains("MinStationLevel = MagiaEngineer956Rules.MinStationLevel")
              && items.Contains("KowadloPrefab"),
                "receptury od poziomu 1 na Runicznym kowadle");

            T(combat.Contains("MagiaEngineer956Rules.CanFire") && combat.Contains("MagiaEngineer956Rules.AfterShot"),
                "zużycie na strzał i blokada zepsutej broni");
            T(combat.Contains("ProjectileBody956(transform, kind)"), "pociski z własnych siatek");
            // Lowercasing the whole Visual source catches eitr in any casing there, not only the
            // field name; combat is searched only for UseEitr.
            T(!vis.Contains("m_attackEitr") && !vis.ToLowerInvariant().Contains("eitr") && !combat.Contains("UseEitr"),
                "bez eitru");

            // --- 956: Grimuar kręgów i Przetwornik ---
            string d3; T(MagiaGrimuarFit956Rules.SelfTest(out d3), "Grimuar – dopasowanie napisów: " + d3);
            string gui = Get("GrimuarUI.Draw.cs");
            T(gui.Contains("FitButton956(r, lbl, _btnGrant)") && gui.Contains("MagiaGrimuarFit956Rules.ButtonWidth(")
              && !gui.Contains("GUI.Button(r, \"Moje kręgi w tym świecie\""),
                "Grimuar: „Moje kręgi w tym świecie” mierzone, nie ucinane");
            T(gui.Contains("FitLabel956(") && !gui.Contains("new Rect(bar.xMax - 340f, midY, 320f, 52f)"),
                "Grimuar: „Tryb testowy: wszystkie runy” mierzone, nie ucinane");

            // The next check ties 12 shards to 120 stack points displayed as "12", so stack points
            // run at ten per displayed point; p1 is reused by both conversions below.
            int p1 = MagiaOdlamek955Rules.ShardPointsTenths(1000, 100);
            long stack = MagiaConverterPoints.StackPoints(p1, 12);
            T(stack == 120 && MagiaConverterPoints.FormatDisplayPoints(stack) == "12",
                "Przetwornik: 12 Odłamków Esencji = 12 pkt (" + MagiaConverterPoints.FormatDisplayPoints(stack) + ")");
            long enT, ptT;
            // Worked case: 860 plus the 120 from 12 shards is 980, which stays below the 1000
            // passed as the third argument, so the check expects 0 in enT and all 980 in ptT.
            MagiaConverterPoints.Convert(860, stack, 1000, out enT, out ptT);
            T(enT == 0 && ptT == 980, "Przetwornik: reszta 86 + 12 odłamków = 98/100 pkt, 0 Es.");
            // With nothing carried in, 257 shards give 2570 at the same rate as above; split at
            // 1000, that is 2 whole in enT and 570 left in ptT, the values the check requires.
            MagiaConverterPoints.Convert(0, MagiaConverterPoints.StackPoints(p1, 257), 1000, out enT, out ptT);
            T(enT == 2 && ptT == 570, "Przetwornik: 257 odłamków = 2 Esencje + 57 pkt reszty");
            string flt = Get("MagiaConverterFilter.cs");
            // Requires the shard branch to return shard points and forbids a shard branch that
            // returns 0, which would leave shards out of both the bar and processing.
            T(flt.Contains("if (MagiaOdlamek955.IsShard(it)) return MagiaOdlamek955Rules.ShardPointsTenths(")
              && !flt.Contains("IsShard(it)) return 0;"),
                "Przetwornik: pasek i przetwarzanie liczą punkty odłamków");

            // --- 956: odłamki, polskie nazwy, komunikat zepsutej broni ---
            string o55 = Get("MagiaOdlamek955.cs");
            T(o55.Contains("* O.GroundScale") && o55.Contains("O.ColliderSize(m.bounds.size.y)")
              && o55.Contains("model.transform.localPosition = -m.bounds.center")
              && o55.Contains("CollisionDetectionMode.ContinuousSpeculative"),
                "Odłamek: bryła ×3, zderzacz obejmuje bryłę, ciągłe zderzenia (nie wpada pod teren)");
            // The leading \n anchors the Polish key at the start of a line, and the tab separates
            // it from the English text, so this relies on the LF normalization of enTsv and an
            // exact tab-separated row.
            T(enTsv.Contains("\nBroń jest zepsuta — napraw ją przy Runicznym kowadle.\tThe weapon is broken — repair it at the Runic Anvil."),
                "en.tsv: komunikat zepsutej broni");
            T(enTsv.Contains("Gromnica") && enTsv.Contains("Thunder Orb"), "en.tsv: Gromnica / Thunder Orb");
            T(enTsv.Contains("Młot Jotunów") && enTsv.Contains("Jotun Hammer"), "en.tsv: Młot Jotunów / Jotun Hammer");

            // --- 957: celownik, Rój, wieżyczka ---
            T(Get("MagiaEngineer957Rules.cs").Contains("ShotDir(") && Get("MagiaEngineer957.AimArm.cs").Contains("Eng957AimArm")
              && Get("MagiaEngineer946.Combat.cs").Contains("FireSalvo("),
                "957: celownik, ramię i salwa Roju podpięte");
            T(Get("MagiaEngineer956Geom.cs").Contains("ZadloStingerScale")
              && Get("MagiaEngineer946.Combat.cs").Contains("TrailRenderer"),
                "957: większe pociski i ślad w locie");
            T(Get("MagiaEngineer946Rules.cs").Contains("MR_Gromnica") && Get("MagiaEngineer956Geom.cs").Contains("Gromnica()"),
                "957: Gromnica w recepturach i bryle");

            // checks equals the number of T calls made, passed or failed; detail is OK only when
            // fail is zero.
            checks = n;
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}
