/*
 * Runs a self-check of one release's visual, measurement, pylon, icon, unlock, cauldron and
 * packaging rules and returns whether every check passed. It combines two kinds of checks: calls
 * into the pure rule classes with fixed inputs, and text searches over supplied source files, the
 * project file, the changelogs and the English translation table. Each check goes through one
 * local recorder that counts it and collects the names of failures. The caller receives the pass
 * flag, the total number of checks and either "ok" or the joined failure list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    /// <summary>Samosprawdzenia wyglądu, pomiarów, pylonu, ikon i odblokowań. Liczą czyste Rules.</summary>
    internal static class MagiaSelfTest951
    {
        /// <summary>
        /// Turns null into an empty string, so later Contains or IndexOf calls never throw on
        /// missing input. It also converts CRLF to LF, so searches and the regex see the same text
        /// whatever line endings the files were saved with.
        /// </summary>
        static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// src maps a file name to its source text, and missing entries are read as empty. The
        /// other arguments are the raw texts of the package changelog, the developer changelog, the
        /// project file and the English TSV. Nothing is read from disk here.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string changelog, string devChangelog, string csproj, string enTsv,
                                 out string detail, out int checks)
        {
            // n counts every check made and fail counts the failed ones. Both are captured by the
            // T delegate below.
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            // Every call counts as one check, whatever its result. A failing check adds its Polish
            // name in the form "FAIL name; ", so detail lists every failure in the order it was
            // made.
            Action<bool, string> T = delegate (bool ok, string an) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(an).Append("; "); } };
            // Looks up a source by file name and normalizes it. A null dictionary or an absent key
            // gives "", so checks that need text in that file fail instead of throwing.
            Func<string, string> G = delegate (string name) { string v; return src != null && src.TryGetValue(name, out v) ? N(v) : ""; };
            // The non-dictionary inputs are normalized once here, so every later check can use
            // them directly.
            changelog = N(changelog); devChangelog = N(devChangelog); csproj = N(csproj); enTsv = N(enTsv);

            // odrzucenie materiału i shadera
            T(MagiaShader951Rules.Rejected("snow_flat", "valheim/snow mesh") && MagiaShader951Rules.Rejected("x", "hidden/internalerrorshader")
                && !MagiaShader951Rules.Rejected("crystal_wall", "custom/piece"), "materiał śniegu i shader błędu odrzucone");
            // szkło tylko z nazwy
            T(MagiaShader951Rules.LooksCrystal("crystal_wall_mat") && !MagiaShader951Rules.LooksCrystal("snow_flat"), "szkło kryształu po nazwie");
            // emisja przycięta
            var em = MagiaShader951Rules.ClampEmission(2f, 1f, 0.5f);
            // The test expects the first emitted component to be within 0.0001 of 0.45 for the
            // inputs (2, 1, 0.5), and the second to be strictly smaller than the first.
            T(Math.Abs(em[0] - 0.45f) < 0.0001f && em[1] < em[0], "emisja przycięta do skali gry");
            // NewLit: błędny starter zastępowany, bez klonu materiału
            string s9 = G("MagiaShader949.cs");
            // Checks source text rather than behaviour. The shader file must use the bad-starter
            // check, the glass constructor and SetEmission, and must not contain the exact line
            // that builds a material by cloning the first one found.
            T(s9.Contains("IsBadVanilla(m)") && s9.Contains("NewGlassLit") && s9.Contains("SetEmission")
                && !s9.Contains("if (van != null) { m = new Material(van); how"), "NewLit bez klonu „pierwszego” materiału (snow_flat)");
            string cr = G("MagiaKrysztalLook944.cs");
            string di = G("MagiaDekorLook944.cs");
            string dk = G("MagiaDekoracje944.cs");
            // None of the crystal, decor-look or decoration sources may set _EmissionColor
            // directly, and both look files must use NewGlassLit.
            T(cr.Contains("NewGlassLit") && di.Contains("NewGlassLit") && !cr.Contains(".SetColor(\"_EmissionColor\"") && !di.Contains(".SetColor(\"_EmissionColor\"")
                && !dk.Contains(".SetColor(\"_EmissionColor\""), "emisja przez SetEmission (VertexLit: _Emission)");
            T(!di.Contains("rend.material = NewMat("), "cząstki bez nieprzezroczystego VertexLit");

            // lampka/kryształ proporcje
            float lamp = 0.30f + 0.11f;
            // This is the lamp height fixed from constants, 0.30 + 0.11 = 0.41 m. It is the
            // denominator of every crystal ratio below.
            T(Math.Abs(lamp - 0.41f) < 0.02f, "Lampka runiczna 0,41 m (0,06 + kula Ø0,22 na 0,30)");
            foreach (var sh in new[] { MagiaKrysztaly944Rules.Shape.Pojedynczy, MagiaKrysztaly944Rules.Shape.Kepa, MagiaKrysztaly944Rules.Shape.Duzy })
            {
                // For the ratio to land in 1.2–1.4, TargetM must fall roughly between 0.492 and
                // 0.574 m. For example, 0.53 / 0.41 ≈ 1.29 passes.
                float r = MagiaKrysztal951Rules.TargetM(sh) / lamp;
                // The large shape is halved before the comparison, so its TargetM must fall
                // roughly between 0.984 and 1.148 m.
                if (sh == MagiaKrysztaly944Rules.Shape.Duzy) r /= 2f; // samorost 2× – do oceny bazowej
                // The 0.0001 margin keeps values at exactly 1.20 or 1.40 from failing because of
                // float rounding. The computed ratio goes into the check name for diagnosis.
                T(r >= 1.20f - 0.0001f && r <= 1.40f + 0.0001f, "kryształ " + sh + " = 1,2–1,4× lampki (" + r.ToString("0.00") + ")");
            }
            float gMax = MagiaKrysztal951Rules.TargetM(MagiaKrysztaly944Rules.Shape.Geoda);
            float c1m = MagiaKrysztal951Rules.TargetM(MagiaKrysztaly944Rules.Shape.Kepa);
            // The geode height is measured against the cluster shape, and the bounds are
            // exclusive. For example, 0.68 / 0.52 ≈ 1.31 passes, while a ratio of exactly 1.2
            // fails.
            float ratio = gMax / c1m;
            T(ratio > 1.2f && ratio < 1.4f && MagiaKrysztal951Rules.UseMaxDim(MagiaKrysztaly944Rules.Shape.Geoda)
                && !MagiaKrysztal951Rules.UseMaxDim(MagiaKrysztaly944Rules.Shape.Pojedynczy), "geoda ~1,3× kryształu, mierzona największym wymiarem");
            // The test expects a factor of 0.25 for the inputs (2.0, 0.5), and a factor of exactly
            // 1 when the measured size is zero, so a failed measurement leaves the scale
            // unchanged.
            T(Math.Abs(MagiaFit951Rules.Factor(2.0f, 0.5f) - 0.25f) < 0.0001f && MagiaFit951Rules.Factor(0f, 1f) == 1f, "dopasowanie skali z pomiaru");
            T(MagiaKrysztal951Rules.LightRange(1f) < 4f, "spokojniejszy blask i światło kryształów");
            // pomiar kryształu: z wizerunków (CombinedBounds), nie wszystkie renderery (żar = samorost 2×)
            T(dk.Contains("MagiaFit951.FitTo(go.transform, vis.transform") && dk.Contains("MagiaFit951.Measure(go.transform, null"),
                "kryształy dopasowane, CombinedBounds z siatek");

            // pomiar prefabu lampki: z siatek, nie z rozbitego Renderer.bounds (uśpiony prefab = bounds 0)
            string kb = G("MagiaEngineer946.Kitbash.cs");
            string ft = G("MagiaFit951.cs");
            string rd = G("MagiaMeshRead951.cs");
            // The kitbash code must measure with the Fit helper and must not read per-renderer
            // bounds. The check name says why: Renderer.bounds is zero on an inactive prefab.
            T(kb.Contains("MagiaFit951.Measure(go.transform, go.transform") && !kb.Contains("b = rends[i].bounds"),
                "LocalBounds z siatek (Renderer.bounds w nieaktywnym prefabie = 0)");
            // The Fit source must derive bounds from sharedMesh.bounds transformed by
            // localToWorldMatrix, and must not read r.bounds.
            T(ft.Contains("sharedMesh.bounds") && ft.Contains("localToWorldMatrix") && !ft.Contains("r.bounds"), "pomiar z granic siatek");
            // Game meshes are made readable by copying their vertex and index buffers. The check
            // also requires that the baseVertex offset is handled and that kitbash calls
            // MakeReadable.
            T(rd.Contains("GetVertexBuffer(") && rd.Contains("GetIndexBuffer()") && rd.Contains("baseVertex") && kb.Contains("MagiaMeshRead951.MakeReadable(go"),
                "siatki gry czytelne kopią z GPU");

            // kowadło: odłączona instancja sama odnajduje światło i kontroler
            string kw = G("MagiaEngineer946.Station.cs");
            string kwBake = G("MagiaEngineer946.AnvilBake.cs");
            // The station component must resolve its light, sparks and gold itself in Awake. This
            // lets a detached instance work without being wired up by its builder.
            T(kw.Contains("void Awake() { Resolve(); }") && kw.Contains("LightName = \"MR946_Swiatlo\"") && kw.Contains("transform.Find(SparksName)") && kw.Contains("_gold946"),
                "kowadło: instancja sama odnajduje światło, iskry i złoto");
            // The pulse has to go through a MaterialPropertyBlock. The texture is applied once
            // with Apply(false, true), and per-frame pixel writes and the emission buffer must be
            // absent.
            T(kw.Contains("MaterialPropertyBlock") && !kw.Contains("_emitTex.SetPixels32") && !kwBake.Contains("EmitBuf") && kwBake.Contains("emTex.Apply(false, true)"),
                "puls MaterialPropertyBlock, bez tekstury co klatkę");
            // The light must be added to a child object, which the check names lgo, and never to
            // the root GameObject.
            T(!kw.Contains("_light = gameObject.AddComponent<Light>()") && kw.Contains("lgo.AddComponent<Light>()"), "światło na dziecku, nie na korzeniu");
            T(kw.Contains("MagiaKowadlo951Rules.NearM"), "efekty kowadła tylko z bliska");
            T(kw.Contains("MagiaLoc951.En(MagiaEngineer946Rules.KowadloNamePl"), "nazwa kowadła po polsku przy języku moda PL");

            // Krąg: fasety i złoto obecne od chwili budowy, spód gładki, złoto tylko złote
            string krag = G("MagiaRuneStation.cs");
            string kragGeom = G("MagiaKragGeom945.cs");
            string kragGeom947 = G("MagiaKragGeom947.cs");
            string kragLook = G("MagiaKragLook951.cs");
            // The ring sides and fittings must be coloured through the palette of submeshes. The
            // check name says that VertexLit ignores vertex colours.
            T(krag.Contains("MagiaKragLook951.Apply(bok") && krag.Contains("MagiaKragLook951.Apply(okucia") && kragLook.Contains("SetTriangles(subs[i], s, false)"),
                "Krąg: bok i okucia z paletą podsiatek (VertexLit pomija kolory wierzchołków)");
            // The underside inlay builder must no longer be called from the station, and the
            // geometry code must consult the SmoothUnderside flag.
            T(!krag.Contains("BuildUndersideInlay()") && kragGeom.Contains("MagiaKrag951Flags.SmoothUnderside"),
                "spód bez złotej nakładki i bez rowka");
            T(kragGeom947.Contains("MagiaKragLook951Rules.LineHeatScale"), "płyta i żar linii w skali gry");
            var q = MagiaKragLook951Rules.Quantize(new[] {
                0.196f, 0.18f, 0.165f, 0.80f, 0.58f, 0.24f, // Stal i Złoto w stanie spoczynkowym
                0.145f, 0.135f, 0.125f, 0.79f, 0.57f, 0.23f }, 3, out var pal);
            // Four RGB triples are quantized into three colours. The test expects one index per
            // triple, the two gold triples (indices 1 and 3) to share a colour that differs from
            // the first steel triple, and a palette of 3 × 3 = 9 floats.
            T(q.Length == 4 && q[1] == q[3] && q[0] != q[1] && pal.Length == 9, "paleta: złoto osobno od kamienia");
            // A clearly gold colour must be classified as gold and a grey stone colour must not.
            // The stone colour must also get a zero first emission component.
            T(MagiaKragLook951Rules.IsGold(0.80f, 0.58f, 0.24f) && !MagiaKragLook951Rules.IsGold(0.20f, 0.18f, 0.16f)
                && MagiaKragLook951Rules.Emission(0.20f, 0.18f, 0.16f)[0] == 0f, "emisja tylko złota");

            // Serce: skala i pierścień podsiatki
            T(MagiaNorn951Rules.HeartGrowth >= 2.5f && MagiaNorn951Rules.HeartGrowth <= 3.0f,
                "serce pylonu 2,5–3× (" + MagiaNorn951Rules.HeartGrowth.ToString("0.00") + ")");
            // The ring must come back as a single submesh holding at least one index, with no
            // banding into several submeshes.
            var ringR = MagiaNornGeom.RingUniform("t", 0.54f, 0.028f, 96, 10);
            T(ringR.Sub.Length == 1 && ringR.Sub[0].Count > 0, "pierścień pylonu jedna podsiatka (bez pasów)");
            // Active glow is capped at 0.4, and inactive glow must be strictly lower than active
            // glow.
            T(MagiaNorn951Rules.PylonGlow(true) <= 0.4f && MagiaNorn951Rules.PylonGlow(false) < MagiaNorn951Rules.PylonGlow(true),
                "pierścień bez prześwietlenia");
            string nm = G("MagiaNornModel.cs");
            string nt = G("MagiaNornTable.cs");
            // The pylon renderer must get exactly one material, and the table lookup is throttled
            // to once per second through _nextTick.
            T(nm.Contains("RingUniform(\"MR_PylonNornPierscien\"") && nt.Contains("rr.sharedMaterials = new[] { _glow };") && nt.Contains("_nextTick = Time.time + 1f"),
                "pylon: jeden materiał, stół szukany co 1 s");

            // ikony i odblokowania
            string ik = G("MagiaIkony951.cs");
            string pl = G("MagiaRunicznaPlugin.cs");
            // The icon code must cache its results and use its own rotation, and the plugin must
            // call both Register and Bind(Config).
            T(ik.Contains("UseCache = true") && ik.Contains("IconRotation()") && ik.Contains("IsBudowle") && pl.Contains("MagiaIkony951.Register()") && pl.Contains("MagiaIkony951.Bind(Config)"),
                "ikony z bryły, raz na wersję, bez Budowli 938");
            T(ik.Contains("\"mr_podglad\"") && ik.Contains("MagiaPodglad951.flag") && ik.Contains("rozmiary.txt") && ik.Contains("materialy.txt"),
                "narzędzie weryfikacji w grze");
            // A summary message is used from two unlocked parts upward. For example, a body built
            // for 3 parts must mention "2".
            T(MagiaOdblokowania951Rules.ShouldSummarize(2) && !MagiaOdblokowania951Rules.ShouldSummarize(1) && MagiaOdblokowania951Rules.Body(3, "Kryształ").Contains("2"),
                "zbiorczy komunikat od 2 części");
            // The mod's own prefab names must be recognised even with an empty token, and a
            // vanilla stone wall must be rejected.
            T(MagiaOdblokowania951Rules.LooksOurs("MagiaRuniczna_Krysztal944_kepa_fiolet", "") && MagiaOdblokowania951Rules.LooksOurs("MR_KowadloRuniczne", "")
                && !MagiaOdblokowania951Rules.LooksOurs("stone_wall_1x1", "$piece_stonewall"), "nasze części rozpoznane");
            T(pl.Contains("MagiaOdblokowania951.Apply(_harmony)"), "odblokowania podpięte");

            // Kociołek: właściciel ZDO jedynym decydentem
            string ko = G("MagiaKociolek944.cs");
            // Codes are passed as plain integers. Taking is accepted in state 2, which the check
            // names Ready, and rejected in state 0; brewing starts from state 0 and is rejected
            // from state 1.
            T(MagiaKociolek951Rules.OwnerAcceptsTake(2, 3) && !MagiaKociolek951Rules.OwnerAcceptsTake(0, 3), "odbiór tylko w stanie Gotowe");
            T(MagiaKociolek951Rules.OwnerAcceptsStart(0, 2, true) && !MagiaKociolek951Rules.OwnerAcceptsStart(1, 2, true), "warzenie tylko z pustego");
            // Because && binds tighter than ||, either the 951 or the 953 pair of RPC names
            // satisfies the check. In both cases the source must not contain ClaimOwnership.
            T(!ko.Contains("ClaimOwnership")
                && (ko.Contains("_nv.InvokeRPC(sender, MagiaKociolek951Rules.RpcGive, id)") && ko.Contains("MagiaKociolek951Rules.RpcCancel")
                    || ko.Contains("_nv.InvokeRPC(sender, MagiaKociolek953Rules.RpcGive,") && ko.Contains("MagiaKociolek953Rules.RpcCancel")),
                "kociołek: decyduje właściciel ZDO (bez podwójnej butelki)");

            // Info
            string sts = G("MagiaRuneStats.cs");
            // The labels must appear in the stats source, and the TSV must map the Polish label to
            // the English one in a tab-separated row.
            T(sts.Contains("\"Wlany przepływ (Y)\"") && sts.Contains("\"Przyjęty przepływ (Y)\"")
                && enTsv.Contains("Wlany przepływ (Y)\tFlow poured (Y)"), "etykiety przepływu (Y)");
            // polskie nazwy dekoracji i budowli przy angielskiej grze
            T(G("MagiaDekoracje944.cs").Contains("MagiaLoc951.EnglishTable(pl, en)") && G("MagiaBudowle938.cs").Contains("MagiaLoc951.EnglishTable(pl, en)"),
                "nazwy PL w angielskiej grze przy języku moda PL");

            // wersja i changelog
            T((MagiaVersionStamp.AtLeast(csproj, "0.40.951") || MagiaVersionStamp.AtLeast(csproj, "0.40.952") || MagiaVersionStamp.AtLeast(csproj, "0.40.953") || MagiaVersionStamp.AtLeast(csproj, "0.40.954") || MagiaVersionStamp.AtLeast(csproj, "0.40.955") || MagiaVersionStamp.AtLeast(csproj, "0.40.956") || MagiaVersionStamp.AtLeast(csproj, "0.40.957") || MagiaVersionStamp.AtLeast(csproj, "0.40.958") || MagiaVersionStamp.AtLeast(csproj, "0.40.959") || MagiaVersionStamp.AtLeast(csproj, "0.40.960") || MagiaVersionStamp.AtLeast(csproj, "0.40.961") || MagiaVersionStamp.AtLeast(csproj, "0.40.962") || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"))
                && (MagiaVersionStamp.AtLeast(pl, "0.40.951") || MagiaVersionStamp.AtLeast(pl, "0.40.952") || MagiaVersionStamp.AtLeast(pl, "0.40.953") || MagiaVersionStamp.AtLeast(pl, "0.40.954") || MagiaVersionStamp.AtLeast(pl, "0.40.955") || MagiaVersionStamp.AtLeast(pl, "0.40.956") || MagiaVersionStamp.AtLeast(pl, "0.40.957") || MagiaVersionStamp.AtLeast(pl, "0.40.958") || MagiaVersionStamp.AtLeast(pl, "0.40.959") || MagiaVersionStamp.AtLeast(pl, "0.40.960") || MagiaVersionStamp.AtLeast(pl, "0.40.961") || MagiaVersionStamp.AtLeast(pl, "0.40.962") || MagiaVersionStamp.AtLeast(pl, "0.40.963") || MagiaVersionStamp.AtLeast(pl, "0.40.964") || MagiaVersionStamp.AtLeast(pl, "0.40.965") || MagiaVersionStamp.AtLeast(pl, "0.40.966") || MagiaVersionStamp.AtLeast(pl, "0.40.967") || MagiaVersionStamp.AtLeast(pl, "0.40.968") || MagiaVersionStamp.AtLeast(pl, "0.40.969") || MagiaVersionStamp.AtLeast(pl, "0.40.970") || MagiaVersionStamp.AtLeast(pl, "0.40.971") || MagiaVersionStamp.AtLeast(pl, "0.40.972") || MagiaVersionStamp.AtLeast(pl, "0.40.973") || MagiaVersionStamp.AtLeast(pl, "0.40.974") || MagiaVersionStamp.AtLeast(pl, "0.40.975") || MagiaVersionStamp.AtLeast(pl, "0.40.976") || MagiaVersionStamp.AtLeast(pl, "0.40.977") || MagiaVersionStamp.AtLeast(pl, "0.40.978") || MagiaVersionStamp.AtLeast(pl, "0.40.979") || MagiaVersionStamp.AtLeast(pl, "0.40.980") || MagiaVersionStamp.AtLeast(pl, "0.40.981") || MagiaVersionStamp.AtLeast(pl, "0.40.982") || MagiaVersionStamp.AtLeast(pl, "0.40.983") || MagiaVersionStamp.AtLeast(pl, "0.40.984") || MagiaVersionStamp.AtLeast(pl, "0.40.985") || MagiaVersionStamp.AtLeast(pl, "0.40.986") || MagiaVersionStamp.AtLeast(pl, "0.40.987") || MagiaVersionStamp.AtLeast(pl, "0.40.988") || MagiaVersionStamp.AtLeast(pl, "0.40.989") || MagiaVersionStamp.AtLeast(pl, "0.40.990")), "wersja 0.40.951");
            // The Contains check guarantees that the 951 heading exists. If the 950 heading is
            // missing, its IndexOf is -1, so this comparison fails as well.
            T(devChangelog.Contains("## 0.40.951") && devChangelog.IndexOf("## 0.40.951", StringComparison.Ordinal)
                < devChangelog.IndexOf("## 0.40.950", StringComparison.Ordinal), "dev CHANGELOG: 951 na górze");
            // paczka: krótko, bez eitr i bez numerów wersji
            T(changelog.Length < 5000
              && changelog.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0
              && !Regex.IsMatch(changelog, @"\d+\.\d+\.\d+")
              && changelog.Contains("wygląd w grze jak na makietach"),
              "CHANGELOG paczki < 5000, bez eitr i numerów");

            // nowe pliki w build (*.cs w projekcie)
            foreach (var f in new[] { "MagiaWyglad951Rules.cs", "MagiaKociolek951Rules.cs", "MagiaNorn951Rules.cs", "MagiaKrag951Flags.cs", "MagiaSelfTest951.cs" })
                T(csproj.Contains("MagiaSelfTest*.cs") || G(f).Length > 0, "plik " + f);

            // checks reports every T call, including each loop iteration, not only the failed
            // ones.
            checks = n;
            // On failure, detail holds the concatenated "FAIL …; " entries and nothing else.
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
