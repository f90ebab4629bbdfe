/*
 * Runs a fixed list of assertions, first over the pure rule helpers (zone-marker packing and
 * encoding, seeded rolls, reserve shuffles, tree variants, recipe names, well decisions) and then
 * over source texts, the project file and two changelogs passed in by the caller. Every assertion
 * goes through the local T delegate, which counts it and records a labelled failure. A failed
 * check does not stop the run, so all checks always run in the same order. Source files are looked
 * up by file name in src and normalised to "\n" line endings before the substring and index-order
 * tests, and the result is true only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.966: samosprawdzenie – znaczniki stref, losowanie i warianty drzew, nazwy przepisów,
    /// decyzje studni, fragmenty źródeł, wersje i CHANGELOG paczki.
    /// </summary>
    internal static class MagiaSelfTest966
    {
        /// <summary>
        /// Turns null into an empty string and Windows line endings into "\n", so the text checks
        /// below never see null and match however the file was saved.
        /// </summary>
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        /// <summary>
        /// src maps source file names to their text, pkgChange and mainChange are the two changelog
        /// texts, and csproj is the project file text. checks receives the number of T calls made,
        /// and detail receives "OK n/n" or "FAIL f/n" followed by each failing label.
        /// </summary>
        internal static bool Run(
            Dictionary<string, string> src,
            string pkgChange,
            string mainChange,
            string csproj,
            out string detail,
            out int checks)
        {
            int c = 0, fail = 0;
            StringBuilder miss = new StringBuilder();
            // A false ok increments fail and appends "FAIL <label>; ". A check with an empty label
            // still counts, but it leaves only "FAIL ; " in the detail.
            Action<bool, string> T = delegate(bool ok, string what)
            {
                c++;
                if (!ok) { fail++; miss.Append("FAIL ").Append(what).Append("; "); }
            };
            // A missing name, a null dictionary or a null value all give "". Checks that need
            // Contains then fail, while checks that need !Contains pass for a file that is absent.
            Func<string, string> Get = delegate(string name)
            {
                string v;
                return src != null && src.TryGetValue(name, out v) ? N(v) : "";
            };
            // Passes when the text carries any version from 0.40.<from> up to 0.40.990, tested one
            // candidate at a time by MagiaVersionStamp.AtLeast. A later stamp such as 0.40.970
            // therefore still satisfies a 966 requirement, and the loop runs at most 990 - from +
            // 1 times.
            Func<string, int, bool> AtLeastFrom = delegate(string s, int from)
            {
                for (int ver = from; ver <= 990; ver++)
                    if (MagiaVersionStamp.AtLeast(s, "0.40." + ver)) return true;
                return false;
            };
            // Same scan as AtLeastFrom, but each candidate goes through the changelog form of the
            // version test.
            Func<string, int, bool> ChangelogFrom = delegate(string s, int from)
            {
                for (int ver = from; ver <= 990; ver++)
                    if (MagiaVersionStamp.ChangelogAtLeast(s, "0.40." + ver)) return true;
                return false;
            };

            // --- 1) znaczniki stref ---
            HashSet<long> marks = new HashSet<long>
            {
                MagiaRules966.Pack(0, 0), MagiaRules966.Pack(-1, 5),
                MagiaRules966.Pack(150, -150), MagiaRules966.Pack(-32768, 32767)
            };
            // The marks include negative values and the two ends of the 16-bit signed range, and
            // an encode/decode round trip must return exactly the same set.
            T(MagiaRules966.Decode(MagiaRules966.Encode(marks)).SetEquals(marks), "znaczniki stref: zapis/odczyt (także ujemne)");
            int ux, uz;
            MagiaRules966.Unpack(MagiaRules966.Pack(-7, 12), out ux, out uz);
            T(ux == -7 && uz == 12, "Pack/Unpack ujemnych stref");
            // Both a null input and a 3-byte buffer must decode to an empty set rather than throw.
            T(MagiaRules966.Decode(null).Count == 0 && MagiaRules966.Decode(new byte[3]).Count == 0, "pusty / ucięty zapis");
            List<long> grid = new List<long>();
            // The grid runs from -20 to 20 on both axes, 41 by 41 = 1681 keys. Every key must
            // survive the round trip, and grid.Count goes into the label.
            for (int gx = -20; gx <= 20; gx++)
                for (int gz = -20; gz <= 20; gz++)
                    grid.Add(MagiaRules966.Pack(gx, gz));
            HashSet<long> back = MagiaRules966.Decode(MagiaRules966.Encode(new HashSet<long>(grid)));
            int lost = 0;
            foreach (long key in grid)
                if (!back.Contains(key)) lost++;
            T(lost == 0, "po przejściu każda strefa ma trwały znacznik (drugie przejście pomija " + grid.Count + ")");

            // --- 2) losowanie i rezerwa ---
            int hits = 0, rolls = 0;
            // 200 by 100 = 20000 rolls with seed 12345 and chance 0.04. The hit rate must fall
            // strictly between 0.03 and 0.05; for example, 800 hits gives 0.040 and passes.
            for (int rx = -100; rx < 100; rx++)
                for (int rz = -50; rz < 50; rz++)
                {
                    rolls++;
                    if (MagiaRules966.Roll(12345, rx, rz, 0.04f)) hits++;
                }
            double rate = (double)hits / rolls;
            T(rate > 0.03 && rate < 0.05, "losowanie ~4% (" + rate.ToString("0.000") + ")");
            // Two calls with identical seed, coordinates and chance must agree.
            T(MagiaRules966.Roll(777, 3, -4, 0.04f) == MagiaRules966.Roll(777, 3, -4, 0.04f), "losowanie deterministyczne");
            // Expected numbers: with nothing present and the flag false the top-up is 3, one
            // present leaves 2, and three present or a true flag gives 0. The third argument
            // limits the result, so 2 gives 2 and 0 gives 0.
            T(MagiaRules966.TopUpNeeded(0, false, 10) == 3 && MagiaRules966.TopUpNeeded(1, false, 10) == 2 &&
              MagiaRules966.TopUpNeeded(3, false, 10) == 0 && MagiaRules966.TopUpNeeded(0, true, 10) == 0 &&
              MagiaRules966.TopUpNeeded(0, false, 2) == 2 && MagiaRules966.TopUpNeeded(0, false, 0) == 0,
              "minimum 3 drzew raz na świat");
            List<long> reserve = new List<long>();
            for (int i = 0; i < 30; i++)
                reserve.Add(MagiaRules966.Pack(i, -i));
            // Shuffling the same 30 keys twice with seed 42 must give the same order, and the
            // result must be a permutation of the input.
            List<long> shufA = MagiaRules966.ShuffleReserve(reserve, 42);
            List<long> shufB = MagiaRules966.ShuffleReserve(reserve, 42);
            bool same = shufA.Count == shufB.Count;
            for (int i = 0; same && i < shufA.Count; i++)
                same = shufA[i] == shufB[i];
            T(same && new HashSet<long>(shufA).SetEquals(reserve), "rezerwa: deterministyczna permutacja");
            // With a single point at (2,2) and distance 3.2, position (1,1) must be rejected and
            // position (10,10) accepted.
            T(!MagiaRules966.FarEnough(1f, 1f, new List<float> { 2f }, new List<float> { 2f }, 3.2f) &&
              MagiaRules966.FarEnough(10f, 10f, new List<float> { 2f }, new List<float> { 2f }, 3.2f), "");

            // --- 3) warianty drzew ---
            int[] perVariant = new int[4];
            bool stable = true, inRange = true;
            // The fixed seed 5 makes the 4000 sample positions, each in -10000 to 10000 on both
            // axes, identical on every run.
            Random rng = new Random(5);
            for (int i = 0; i < 4000; i++)
            {
                float px = (float)(rng.NextDouble() * 20000d - 10000d);
                float pz = (float)(rng.NextDouble() * 20000d - 10000d);
                int vi = MagiaRules966.VariantOf(px, pz);
                // An out-of-range variant is skipped so it can never index perVariant, and the
                // cleared inRange flag fails the check instead.
                if (vi < 0 || vi >= 4) { inRange = false; continue; }
                if (vi != MagiaRules966.VariantOf(px, pz)) stable = false;
                perVariant[vi]++;
                // The hue phase for each sampled variant must lie in [0, 1).
                float hue = MagiaRules966.HuePhaseOf(vi, px, pz);
                if (hue < 0f || hue >= 1f) inRange = false;
            }
            bool spread = true;
            // 600 of 4000 samples is 15%, so each of the four variants must take at least that
            // share.
            foreach (int cnt in perVariant)
                if (cnt < 600) spread = false;
            T(stable & inRange & spread, "wariant z pozycji: deterministyczny, 4 warianty po ≥15% (" +
              string.Join("/", Array.ConvertAll(perVariant, k => k.ToString())) + ")");
            // A stored value of 3 must give variant 2. Values 0 and 9 must both fall back to the
            // position-based variant.
            T(MagiaRules966.VariantFrom(3, 1f, 1f) == 2 && MagiaRules966.VariantFrom(0, 1f, 1f) == MagiaRules966.VariantOf(1f, 1f) &&
              MagiaRules966.VariantFrom(9, 1f, 1f) == MagiaRules966.VariantOf(1f, 1f), "wariant z ZDO ma pierwszeństwo");
            bool similar = MagiaRules966.Variants.Length == 4;
            HashSet<float> phases = new HashSet<float>();
            int mirrored = 0;
            foreach (MagiaRules966.Variant vr in MagiaRules966.Variants)
            {
                // Each variant must stay within 4 of lean on both axes. Width and crown scale must
                // stay between 0.9 and 1.1, and crown height scale between 0.9 and 1.0.
                if (Math.Abs(vr.LeanX) > 4f || Math.Abs(vr.LeanZ) > 4f ||
                    vr.WidthMul < 0.9f || vr.WidthMul > 1.1f ||
                    vr.CrownMul < 0.9f || vr.CrownMul > 1.1f ||
                    vr.CrownYMul > 1f || vr.CrownYMul < 0.9f)
                    similar = false;
                phases.Add(vr.HuePhase);
                if (vr.MirrorX) mirrored++;
            }
            // The four hue phases must all differ, and at least one variant but not all four may
            // be mirrored.
            T(similar && phases.Count == 4 && mirrored >= 1 && mirrored <= 3,
              "warianty podobne (przechył ≤4°, korona ±10%, bez wzrostu wysokości), różne fazy koloru i układ gałęzi");

            // --- 4) przepisy ---
            int rid;
            // The name is built from the id, and the id must parse back even with a "(Clone)"
            // suffix.
            T(MagiaRules966.RecipeName(101) == "Recipe_MR964_101" && MagiaRules966.TryParseRecipeId("Recipe_MR964_101(Clone)", out rid) && rid == 101,
              "nazwa przepisu po numerze, odczyt numeru z przepisu");
            // A name without a numeric tail and a null name must both fail to parse.
            T(!MagiaRules966.TryParseRecipeId("Recipe_MR964_MagiaRuniczna_Esencja", out rid) && !MagiaRules966.TryParseRecipeId(null, out rid),
              "stara nazwa po prefabie nie udaje numeru");
            IList<MagiaKociolek944Recipe> recipes = MagiaKociolek944Catalog.All();
            HashSet<string> names = new HashSet<string>();
            bool unique = true, has100 = false, has101 = false, noLightfoot = true;
            foreach (MagiaKociolek944Recipe rec in recipes)
            {
                // Names generated from catalog ids must not collide, and ids 100 and 101 must both
                // be present.
                if (!names.Add(MagiaRules966.RecipeName(rec.Id))) unique = false;
                if (rec.Id == 100) has100 = true;
                if (rec.Id == 101) has101 = true;
                // Neither a base nor an ingredient may use the lowercase "Lightfoot" spelling.
                if (rec.BasePrefab == "MeadBaseLightfoot") noLightfoot = false;
                if (rec.IngPrefabs != null)
                    foreach (string ing in rec.IngPrefabs)
                        if (ing == "MeadBaseLightfoot") noLightfoot = false;
            }
            T(unique & has100 & has101, "unikalne nazwy przepisów (Esencja z ziół i Wywar z odłamków osobno)");
            T(noLightfoot && MagiaRules966.FixMeadBase("MeadBaseLightfoot") == "MeadBaseLightFoot", "baza miodu lekkiego kroku: MeadBaseLightFoot");
            // The expected results make the requirement true only for a nonzero amount with the
            // flag false.
            T(!MagiaRules966.EssenceAsRequirement(2, true) && MagiaRules966.EssenceAsRequirement(2, false) && !MagiaRules966.EssenceAsRequirement(0, false),
              "Esencja twardym wymogiem tylko bez przepływu");

            // --- 5) studnia ---
            MagiaRules966.WellDecision okDecision = MagiaRules966.WellDecision.Ok;
            // The cases vary one argument from this base call. A false first argument gives
            // NoWell, and index 7 out of 4 gives BadIndex. A false fourth argument with both last
            // flags true gives Locked.
            T(MagiaRules966.Decide(true, 0, 4, true, 0L, 0L, -1, 100d, false, false) == okDecision, "studnia: zgoda");
            T(MagiaRules966.Decide(false, 0, 4, true, 0L, 0L, -1, 100d, false, false) == MagiaRules966.WellDecision.NoWell, "studnia: brak ZDO");
            T(MagiaRules966.Decide(true, 7, 4, true, 0L, 0L, -1, 100d, false, false) == MagiaRules966.WellDecision.BadIndex, "studnia: zły numer");
            T(MagiaRules966.Decide(true, 1, 4, false, 0L, 0L, -1, 100d, true, true) == MagiaRules966.WellDecision.Locked, "studnia: władca");
            // With the time argument at 100, a fifth value of 200 gives Cooldown and 50 gives Ok.
            // A sixth value of 300 with seventh argument 2 gives Busy, and 50 gives Ok.
            T(MagiaRules966.Decide(true, 0, 4, true, 200L, 0L, -1, 100d, false, false) == MagiaRules966.WellDecision.Cooldown &&
              MagiaRules966.Decide(true, 0, 4, true, 50L, 0L, -1, 100d, false, false) == okDecision, "studnia: odnowienie z ZDO");
            T(MagiaRules966.Decide(true, 0, 4, true, 0L, 300L, 2, 100d, false, false) == MagiaRules966.WellDecision.Busy &&
              MagiaRules966.Decide(true, 0, 4, true, 0L, 50L, 2, 100d, false, false) == okDecision, "studnia: trwające wydarzenie");
            // Index 3 with the ninth argument true gives Night.
            T(MagiaRules966.Decide(true, 3, 4, true, 0L, 0L, -1, 100d, true, false) == MagiaRules966.WellDecision.Night, "studnia: tylko nocą");
            bool texts = true;
            // Every decision except Ok must have nonempty text for both values of the flag.
            foreach (MagiaRules966.WellDecision wd in Enum.GetValues(typeof(MagiaRules966.WellDecision)))
            {
                if (wd != okDecision &&
                    (string.IsNullOrEmpty(MagiaRules966.DecisionText(wd, true)) || string.IsNullOrEmpty(MagiaRules966.DecisionText(wd, false))))
                    texts = false;
            }
            T(texts, "");

            // --- 6) fragmenty źródeł ---
            string backfill = Get("MagiaTeczoweBackfill965.cs");
            string tree = Get("MagiaTeczoweDrzewo960.cs");
            string teczowe = Get("MagiaTeczowe960.cs");
            string mat = Get("MagiaTeczoweMat960.cs");
            string well = Get("MagiaStudnia963Piece.cs");
            string recipesSrc = Get("MagiaKociolek964Recipes.cs");
            string plugin = Get("MagiaRunicznaPlugin.cs");
            // The source checks are text matches only: required fragments use Contains, and
            // forbidden ones use !Contains.
            T(backfill.Contains("CreateTreeZdo(") && backfill.Contains("ZDOMan.instance.CreateNewZDO(p, s_hashMature)") &&
              backfill.Contains("SetRotation(Quaternion.Euler(0f, yaw, 0f))") && backfill.Contains("ZWild, 1") &&
              backfill.Contains("ZHeight") && !backfill.Contains("IsZoneLoaded(") && !backfill.Contains("Physics.OverlapSphere"),
              "dosadzanie: ZDO bez wczytanych stref");
            T(backfill.Contains("wg.GetHeight(x, z)") && backfill.Contains("ZDOVars.s_creator") &&
              backfill.Contains("_TerrainCompiler") && backfill.Contains("m_objectsByID"),
              "grunt z generatora, pomija budowle i zmieniony teren");
            T(backfill.Contains("Stopwatch") && backfill.Contains("MagiaRules966.TimeBudgetMs") && backfill.Contains("Phase.Done") &&
              backfill.Contains("MagiaRules966.MarkKey") && backfill.Contains("MagiaRules966.MinKey") && backfill.Contains("TopUpNeeded"),
              "porcje z limitem czasu, koniec i stop, znaczniki, minimum");
            T(backfill.Contains("posadzono ") && backfill.Contains("pozycje x,z"), "podsumowanie w logu z liczbą i pozycjami");
            T(backfill.Contains("CreateEmptyPrefab(MarkerPrefab, true)"), "prefab znacznika z ZNetView (pusty prefab Jotunn)");
            // For index-order checks, the search starts at the method signature, so only a later
            // match counts. spawnAt > 0 also requires that the signature is present.
            int spawnAt = tree.IndexOf("internal static GameObject SpawnAt(", StringComparison.Ordinal);
            T(spawnAt > 0 && tree.IndexOf("Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)", spawnAt, StringComparison.Ordinal) > spawnAt,
              "SpawnAt: losowy obrót");
            T(tree.Contains("ZPlantTime966") && tree.Contains("GetTimeSeconds()") && tree.Contains("CheckEvery966") && !tree.Contains("float _t0;"),
              "wzrost: czas w ZDO, sprawdzanie co kilka sekund");
            int growNow = tree.IndexOf("internal void GrowNow()", StringComparison.Ordinal);
            // Within GrowNow, the non-owner early return must appear before the line that sets
            // _done.
            T(growNow > 0 && tree.IndexOf("!zv.IsOwner()) return;", growNow, StringComparison.Ordinal) < tree.IndexOf("_done = true;", growNow, StringComparison.Ordinal),
              "wzrost: nie-właściciel nie ustawia końca");
            T(tree.Contains("RpcSeed966") && tree.Contains("_zn.InvokeRPC(RpcSeed966, pos)") &&
              tree.Contains("if (_zn.IsOwner()) GrantSeed966(pos)") && teczowe.Contains("ZnsDestroy966"),
              "sadzonka i drewno tylko u właściciela (RPC), nie przy wyładowaniu strefy");
            T(!tree.Contains("AddPrefab(new CustomPrefab(kiel, true))") && tree.Contains("AddPiece(new CustomPiece(kiel, cfg))"),
              "kiełek bez podwójnego AddPrefab");
            T(tree.Contains("class MagiaTeczoweWariant966") && tree.Contains("AddComponent<MagiaTeczoweWariant966>()") &&
              mat.Contains("BaseHue + Phase") && tree.Contains("MagiaRules966.ZVariant") && backfill.Contains("MagiaRules966.ZVariant"),
              "warianty w świecie i w dosadzaniu");
            T(well.Contains("RpcReq966") && well.Contains("Consume(p, ev, trop, out used)") && !well.Contains("FindInstance(") &&
              well.Contains("MagiaRules966.Decide(") && well.Contains("RefundPending966") && well.Contains("Reply966(") &&
              plugin.Contains("MagiaStudnia963Piece.EnsureRpc()"),
              "studnia: klient płaci, serwer decyduje z ZDO, odmowa = zwrot");
            int summon = well.IndexOf("internal void RequestSummon(", StringComparison.Ordinal);
            // Within RequestSummon, the Consume call must come before the routed request is sent
            // to the server.
            T(summon > 0 && well.IndexOf("Consume(p, ev, trop, out used)", summon, StringComparison.Ordinal) <
              well.IndexOf("InvokeRoutedRPC(srv.m_uid, RpcReq966, pkg)", summon, StringComparison.Ordinal),
              "studnia: ofiara zabrana przed wysłaniem prośby");
            int addRecipes = recipesSrc.IndexOf("internal static void AddRecipes()", StringComparison.Ordinal);
            // SpawnNow must appear after the AddRecipes signature and before the first AddRecipe
            // call that follows it.
            T(addRecipes > 0 && recipesSrc.IndexOf("MagiaMikstury944.SpawnNow()", addRecipes, StringComparison.Ordinal) > addRecipes &&
              recipesSrc.IndexOf("MagiaMikstury944.SpawnNow()", addRecipes, StringComparison.Ordinal) <
              recipesSrc.IndexOf("ItemManager.Instance.AddRecipe(", addRecipes, StringComparison.Ordinal),
              "mikstury runiczne przed przepisami");
            T(recipesSrc.Contains("MagiaRules966.RecipeName(rec.Id)") && recipesSrc.Contains("TryParseRecipeId(recipe.name") &&
              recipesSrc.Contains("EssenceAsRequirement(") && recipesSrc.Contains("Skipped966++") && recipesSrc.Contains("fermenter"),
              "przepisy: numer, pomijanie braków, bazy z fermentora, Esencja");
            string trail = Get("MagiaTrailNet.cs");
            // The hello-opcode branch must come before the sender lookup.
            T(trail.IndexOf("if (op == OpHello)", StringComparison.Ordinal) > 0 &&
              trail.IndexOf("if (op == OpHello)", StringComparison.Ordinal) < trail.IndexOf("long who = SenderPlayer(sender, local);", StringComparison.Ordinal),
              "Szlaki: powitanie bez ID gracza");
            T(!Get("MagiaJewelryEquip.cs").Contains("TypeByName(\"ExtraSlots.") && !Get("MagiaDeathKeep.cs").Contains("TypeByName(\"ExtraSlots.") &&
              plugin.Contains("RetryEsDeferred966"),
              "Extra Slots: bez ostrzeżeń HarmonyX, łatka ponawiana");
            T(Get("MagiaEngineer946.Items.cs").Contains("m_forceDisableInit = true; shot = UnityEngine.Object.Instantiate(go)") &&
              Get("ZNetSceneNullGuard.cs").Contains("ZoneCtrlHash966"),
              "martwe wpisy ZNetScene: ikony bez ZDO, _ZoneCtrl bez ostrzeżenia");
            // Either fragment satisfies this check.
            T(Get("MagiaKociolek944.cs").Contains("CfcHint966()") || Get("MagiaKociolek944.cs").Contains("MagiaKociolek967Chests"),
              "kociołek: podpowiedź przy Craft From Containers (967: skrzynie CFC)");

            // --- 7) wersje 0.40.966 ---
            T(csproj != null && AtLeastFrom(csproj, 966), "csproj 0.40.966");
            T(AtLeastFrom(plugin, 966), "PluginVersion 0.40.966");
            // The changelog text is normalised for the version scans, while the raw mainChange is
            // used for the heading test.
            string mainN = mainChange == null ? "" : mainChange.Replace("\r\n", "\n");
            // Passes when the changelog is at least 0.40.966, or when a later entry exists and a
            // "## 0.40.966" heading is still present.
            T(mainChange != null &&
              (MagiaVersionStamp.ChangelogAtLeast(mainN, "0.40.966") || (ChangelogFrom(mainN, 967) && mainChange.Contains("## 0.40.966"))),
              "CHANGELOG 0.40.966 na górze");

            // --- 8) CHANGELOG paczki ---
            string pkg = (pkgChange ?? "").Replace("\r\n", "\n");
            T(pkg.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + pkg.Length + ")");
            T(pkg.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg bez eitr");
            int blocks = 0, pos = 0;
            // Counts the "## Aktualizacja" headings. Moving pos 5 characters past each match start
            // keeps the same heading from being found again.
            while ((pos = pkg.IndexOf("## Aktualizacja", pos, StringComparison.Ordinal)) >= 0)
            {
                blocks++; pos += 5;
            }
            // Exactly five update blocks are required, plus a "## Wcześniej" section.
            T(blocks == 5 && pkg.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            T(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            T(pkg.IndexOf("0.40.", StringComparison.Ordinal) < 0, "pkg bez numerów wersji");
            T(pkg.Contains("Jotunowe Drzewo") && pkg.Contains("Studni"), "pkg: drzewo i studnia opisane");

            checks = c;
            // For example, 2 failures in 60 checks gives "FAIL 2/60 FAIL a; FAIL b; ".
            detail = fail == 0 ? ("OK " + c + "/" + c) : ("FAIL " + fail + "/" + c + " " + miss.ToString());
            return fail == 0;
        }
    }
}
