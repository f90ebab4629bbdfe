/*
 * Gives the menhir tinted copies of game materials that are already in memory, plus a procedurally
 * generated gold surface. MagiaMenhirTex933 reads two BepInEx settings. On each Resolve call it
 * looks up loaded materials by name and keeps only those whose shader matches the wanted name.
 * Make clones each one, setting colour, gloss, metallic and tiling and switching off triplanar
 * mapping on the copy. The gold textures come from MagiaMenhirTex933Rules.BuildGold, which is pure
 * byte arithmetic with no engine calls, and Tex turns them into Unity textures. Finished copies
 * are kept in static fields, a status line goes to Info and the log, and SelfTest checks the pure
 * rules without Unity.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // ===== MENHIR Z TEKSTURAMI GRY v0.40.933 ====================================================
    //
    // Poprawka czysto wzrokowa. Menhir dostaje kopie materiałów gry zamiast szarych brył:
    //   • grafit – kolumny i płyta → `blackmarble`, kolor rozjaśniony;
    //   • kamień – podstawa → `stone_mat`, z regulowaną jasnością (0.40.934);
    //   • złoto  – rozety, kanał, pierścienie i nacięcia → materiał metalu gry z teksturami
    //              złota generowanymi proceduralnie.
    //
    // Materiały są szukane wśród już wczytanych (shader `Custom/Piece`), niczego się nie ładuje.
    // Na kopii wyłączane są trójplanarność (właściwości i słowa kluczowe) oraz `_RippleDistance`,
    // a skala kafla jest liczona z jego długości w metrach.
    // ================================================================================================
    internal static class MagiaMenhirTex933
    {
        /// <summary>
        /// Master switch; while it is still null, before Bind has run, On treats the feature as
        /// enabled.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;

        // Jasność lokalnej materii kamiennej podstawy (wyłącznie wygląd; kolumny, złoto i kryształ
        // zostają bez zmian).
        internal static ConfigEntry<float> BaseCfg;

        /// <summary>
        /// Computed on every access: an unbound setting, NaN or infinity falls back to 0.40, and
        /// any other value is clamped to 0.15..1, so 3 becomes 1.
        /// </summary>
        internal static float BaseMul { get { return MagiaMenhirTex933Rules.CleanBaseMul(BaseCfg != null ? BaseCfg.Value : MagiaMenhirTex933Rules.BaseMul934); } }

        /// <summary>
        /// Resolve and RingMats check this on every call, so switching it off makes them return
        /// nulls or the caller's fallbacks even when copies already exist.
        /// </summary>
        internal static bool On { get { return Cfg == null || Cfg.Value; } }

        /// <summary>
        /// A null file or a second call does nothing, because Cfg serves as the already-bound
        /// guard; BaseCfg is bound first, so both settings end up set together.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null || Cfg != null) return;
            // The range is attached to the setting, and CleanBaseMul clamps again when the value
            // is read.
            BaseCfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)",
                MagiaMenhirTex933Rules.BaseKey934, MagiaMenhirTex933Rules.BaseMul934,
                new ConfigDescription("0.40.934: jasność kamiennej podstawy menhiru (mnożnik barwy, 1 = jak 0.40.933, mniej = ciemniej). Kolumny, złoto i kryształ bez zmian. Tylko wygląd, lokalnie; działa po ponownym wczytaniu świata.",
                    new AcceptableValueRange<float>(MagiaMenhirTex933Rules.BaseMulMin934, MagiaMenhirTex933Rules.BaseMulMax934)));
            Cfg = cfg.Bind("13 - Wielkie rytuały (synchronizowane)", MagiaMenhirTex933Rules.CfgKey, true,
                "0.40.933: menhir z teksturami gry (czarny marmur na kolumnach, kamień na podstawie, kute złoto z przetarciami). Wyłączone = wygląd 0.40.932. Tylko wygląd, lokalnie.");
        }

        // ===== Wybór materiałów (z pamięci, BEZ ładowania) ================================
        private static Material s_graphite, s_stone, s_gold, s_ringGold, s_notch;

        // Materiały gry mogą nie być jeszcze wczytane, więc wyszukanie jest ponawiane przy
        // kolejnych wywołaniach, najwyżej trzy razy; gotowe kopie są trzymane na stałe.
        internal static void Resolve(out Material stone, out Material gold, out Material graphite)
        {
            // Starts from the cache so that every early return still hands back the copies made so
            // far, which may be only some of them.
            stone = s_stone; gold = s_gold; graphite = s_graphite;
            if (!On)
            {
                // With the feature off, all three outputs are null while the cached copies stay in
                // place.
                Info = "wyłączone (MenhirTeksturyGryV1 = false) – materiały 932";
                stone = gold = graphite = null;
                return;
            }
            // Nothing is left to find once the three main copies exist; the ring and notch copies
            // are made alongside gold, so the gold check covers them.
            if (s_stone != null && s_gold != null && s_graphite != null) return;
            // The counter only grows, so after three lookups any material still missing stays null
            // for good.
            if (s_tries >= 3) return;
            s_tries++;
            try
            {
                // Takes a fresh snapshot on each attempt, so materials loaded between calls can
                // still be found.
                MaterialLookup lookup = new MaterialLookup();
                // Wszystkie materiały aktualnie w pamięci, po nazwie (pierwszy wygrywa).
                lookup.byName = new Dictionary<string, Material>(StringComparer.Ordinal);
                // Unnamed and destroyed entries are skipped, so the name map never holds them.
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && !string.IsNullOrEmpty(m.name) && !lookup.byName.ContainsKey(m.name)) lookup.byName[m.name] = m;
                // One builder collects the report lines from Find and from every Make call; at the
                // end it becomes Info.
                lookup.sb = new StringBuilder("933 tekstury menhiru: ");
                Material src = lookup.Find(MagiaMenhirTex933Rules.GraphiteMats, "grafit");
                Material ssr = lookup.Find(MagiaMenhirTex933Rules.StoneMats, "kamień");
                Material sgr = lookup.Find(MagiaMenhirTex933Rules.MetalMats, "złoto");
                // Each copy is made only while its field is empty, so a retry never replaces
                // copies made by an earlier attempt.
                if (src != null && s_graphite == null)
                    s_graphite = Make(src, "MR_MenhirGrafit933", null, null, null,
                        MagiaMenhirTex933Rules.GraphiteColor, 0f, MagiaMenhirTex933Rules.GraphiteGloss,
                        MagiaMenhirTex933Rules.GraphiteTileM, lookup.sb, "grafit");
                // The stone tint is scaled by BaseMul. With the default 0.40, 0.66/0.64/0.60
                // becomes 0.264/0.256/0.24. The multiplier is read only here, so a changed setting
                // shows only once this copy is created again.
                if (ssr != null && s_stone == null)
                    s_stone = Make(ssr, "MR_MenhirKamien933", null, null, null,
                        MagiaMenhirTex933Rules.Darken(MagiaMenhirTex933Rules.StoneColor, BaseMul), 0f,
                        MagiaMenhirTex933Rules.StoneGloss934, MagiaMenhirTex933Rules.StoneTileM, lookup.sb, "kamień (jasność " + BaseMul.ToString("0.00") + ")");
                if (sgr != null && s_gold == null)
                {
                    // The textures are built before the three gold-based copies so that all of
                    // them share the same textures. A failed texture is null, and Make then keeps
                    // the source material's texture in that slot.
                    BuildGoldTex();
                    lookup.sb.Append("939 tekstury złota: albedo ").Append(s_goldA != null ? "OK" : "BRAK")
                        .Append(", normalna ").Append(s_goldN != null ? "OK" : "BRAK")
                        .Append(", maska metalu ").Append(s_goldM != null ? "OK" : "BRAK").Append(" | ");
                    // Złoto przyciemnione (0.40.935): barwa i kolor metalu mnożone przez ten sam współczynnik.
                    float GoldDim = MagiaMenhirTex933Rules.GoldDim935;
                    // The base colour is a neutral 0.85 grey so that the hue comes from the
                    // generated albedo; _MetalColor is then set to a warm tint dimmed by the same
                    // 0.85.
                    s_gold = Make(sgr, "MR_MenhirZloto933", s_goldA, s_goldN, s_goldM,
                        new[] { GoldDim, GoldDim, GoldDim }, MagiaMenhirTex933Rules.GoldMetal,
                        MagiaMenhirTex933Rules.GoldGloss935, MagiaMenhirTex933Rules.GoldTileM, lookup.sb, "złoto");
                    if (s_gold != null && s_gold.HasProperty("_MetalColor"))
                        s_gold.SetColor("_MetalColor", new Color(1f, 0.86f, 0.55f, 1f) * GoldDim);
                    // Ring gold is the same setup on a 0.12 m tile, which gives a texture scale of
                    // about 8.33 instead of about 3.33 for the main gold.
                    s_ringGold = Make(sgr, "MR_MenhirZlotoPierscien935", s_goldA, s_goldN, s_goldM,
                        new[] { GoldDim, GoldDim, GoldDim }, MagiaMenhirTex933Rules.GoldMetal,
                        MagiaMenhirTex933Rules.GoldGloss935, MagiaMenhirTex933Rules.RingGoldTileM935, lookup.sb, "złoto pierścienia");
                    if (s_ringGold != null && s_ringGold.HasProperty("_MetalColor"))
                        s_ringGold.SetColor("_MetalColor", new Color(1f, 0.86f, 0.55f, 1f) * GoldDim);
                    // Notches reuse the gold textures but take the bronze tint for both the base
                    // colour and _MetalColor, with lower gloss and the ring tiling.
                    s_notch = Make(sgr, "MR_MenhirBraz935", s_goldA, s_goldN, s_goldM,
                        MagiaMenhirTex933Rules.Bronze935, MagiaMenhirTex933Rules.GoldMetal,
                        MagiaMenhirTex933Rules.NotchGloss935, MagiaMenhirTex933Rules.RingGoldTileM935, lookup.sb, "brąz nacięć");
                    if (s_notch != null && s_notch.HasProperty("_MetalColor"))
                    { float[] b = MagiaMenhirTex933Rules.Bronze935; s_notch.SetColor("_MetalColor", new Color(b[0], b[1], b[2], 1f)); }
                }
                // Runs only when the attempt threw nothing; after an exception, Info keeps its
                // previous text.
                Info = lookup.sb.ToString();
                MagiaRunicznaPlugin.Log?.LogInfo(Info);
            }
            catch (Exception ex) { MagiaLog.Site("MenhirTex933.Resolve", ex); }
            // Reads the cache again so the outputs include copies made in this attempt, even if a
            // later step threw.
            stone = s_stone; gold = s_gold; graphite = s_graphite;
        }

        /// <summary>
        /// Prefers the dedicated ring and notch copies. When a copy is missing or the feature is
        /// off, it falls back to the caller's gold or fallbackNotch, either of which may be null.
        /// </summary>
        internal static void RingMats(Material gold, Material fallbackNotch, out Material ringGold, out Material notch)
        {
            ringGold = (s_ringGold != null && On) ? s_ringGold : gold;
            notch = (s_notch != null && On) ? s_notch : fallbackNotch;
        }

        // Kopia materiału gry z podanymi teksturami, barwą, metalicznością, połyskiem i kaflem.
        // Trójplanarność jest wyłączana na kopii, zanim ustawi się skalę kafla; opis trafia do sb.
        private static Material Make(Material src, string name,
            Texture main, Texture bump, Texture metal, float[] col, float metallic, float gloss, float tileM, StringBuilder sb, string what)
        {
            try
            {
                // Cloning leaves the shared game material untouched; every setter below changes
                // only the copy.
                Material m = new Material(src) { name = name };
                if (main != null) m.SetTexture("_MainTex", main);
                if (bump != null && m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", bump);
                if (metal != null && m.HasProperty("_MetallicTex")) m.SetTexture("_MetallicTex", metal);
                // col must hold at least three values; alpha is always set to 1.
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(col[0], col[1], col[2], 1f));
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
                // Both emission property names are set to black, so the copy does not glow
                // whichever name the shader uses.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
                // -1 marks a shader without this property, which keeps "missing" apart from a real
                // 0 in the report.
                float ripple = m.HasProperty("_RippleDistance") ? m.GetFloat("_RippleDistance") : -1f;
                if (ripple >= 0f) m.SetFloat("_RippleDistance", MagiaMenhirTex933Rules.Ripple935);
                sb.Append("ripple ").Append(ripple < 0 ? "brak" : ripple.ToString("0.000") + "→0").Append(' ');
                // Trójplanarność wyłączana na instancji (współdzielone materiały gry zostają nietknięte).
                foreach (string prop in new[] { "_TriplanarMap", "_UseTriplanar" })
                    if (m.HasProperty(prop)) m.SetFloat(prop, 0f);
                // Every enabled keyword that contains TRIPLANAR in any letter case is turned off,
                // so the scale and offset set below apply to ordinary UVs.
                foreach (string kw in new List<string>(m.shaderKeywords))
                    if (MagiaMenhirTex933Rules.IsTriplanarKeyword(kw)) m.DisableKeyword(kw);
                // Converts tile length in metres into repeats: 0.55 m gives about 1.82, 0.45 m
                // about 2.22 and 0.3 m about 3.33. The offset of each map is reset to zero.
                float s = MagiaMenhirTex933Rules.Scale(tileM);
                foreach (string prop in new[] { "_MainTex", "_BumpMap", "_MetallicTex" })
                    if (m.HasProperty(prop)) { m.SetTextureScale(prop, new Vector2(s, s)); m.SetTextureOffset(prop, Vector2.zero); }
                // The textures are read back after the changes, so the report shows what the copy
                // actually uses, including maps it inherited from the source.
                Texture mt = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                Texture bt = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
                sb.Append(what).Append(": ").Append(src.name).Append(" / ").Append(m.shader.name)
                    .Append(" tex=").Append(mt != null ? mt.name + " " + mt.width + "x" + mt.height : "null")
                    .Append(" normal=").Append(bt != null ? bt.name : "null")
                    .Append(" kafel=").Append(tileM.ToString("0.00")).Append(" m")
                    .Append(" słowa=[").Append(string.Join(",", m.shaderKeywords)).Append("] | ");
                return m;
            }
            catch (Exception ex) { MagiaLog.Site("MenhirTex933.Make." + what, ex); sb.Append(what).Append(": błąd ").Append(ex.GetType().Name).Append(" | "); return null; }
        }

        // ===== Tekstury złota (proceduralne) =================================
        internal static string Info = "nie budowano";

        /// <summary>
        /// Only the albedo field is checked. Once albedo exists nothing is rebuilt, and if albedo
        /// failed, all three textures are built again on the next gold attempt.
        /// </summary>
        private static void BuildGoldTex()
        {
            if (s_goldA != null) return;
            int n = MagiaMenhirTex933Rules.GoldSize;
            byte[] a, nA, mA;
            // Produces three RGBA buffers of 256·256·4 = 262144 bytes each.
            MagiaMenhirTex933Rules.BuildGold(n, out a, out nA, out mA);
            s_goldA = Tex("MR_ZlotoAlbedo933", n, a, false);
            // Normal and mask hold data rather than colour, so they are created linear, while
            // albedo is sRGB.
            s_goldN = Tex("MR_ZlotoNormalna933", n, nA, true);
            s_goldM = Tex("MR_ZlotoMaska933", n, mA, true);
        }

        private static Texture2D Tex(string name, int n, byte[] px, bool linear)
        {
            try
            {
                // The buffer must be exactly n·n·4 bytes, one RGBA quadruple per pixel, stored row
                // by row.
                if (px == null || px.Length != n * n * 4) throw new InvalidOperationException("zły rozmiar bufora " + name + ": " + (px == null ? 0 : px.Length) + " B zamiast " + (n * n * 4));
                Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true, linear) { name = name };
                // Repeat wrapping fits the seamless noise, so neighbouring tiles join without a
                // visible edge.
                t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
                Color32[] c = new Color32[n * n];
                // The bytes are copied in the order BuildGold wrote them: R, G, B, A.
                for (int i = 0; i < c.Length; i++) c[i] = new Color32(px[i * 4], px[i * 4 + 1], px[i * 4 + 2], px[i * 4 + 3]);
                t.SetPixels32(c);
                t.Apply(true, false);   // z mipmapami, tekstura zostaje czytelna
                MagiaRunicznaPlugin.Log?.LogInfo("MenhirTex939: " + name + " " + t.width + "x" + t.height + ", mipmapy " + t.mipmapCount + (linear ? ", liniowa" : ", sRGB") + " – OK");
                return t;
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogError("MenhirTex939: tekstura " + name + " nie powstała: " + ex.Message); return null; }
        }

        /// <summary>
        /// The generated gold textures, shared by the gold, ring and notch copies.
        /// </summary>
        private static Texture2D s_goldA, s_goldN, s_goldM;
        /// <summary>
        /// Counts lookup attempts; Resolve stops once it reaches three.
        /// </summary>
        private static int s_tries;

        /// <summary>
        /// Pairs the name snapshot with the report builder for one Resolve attempt.
        /// </summary>
        private sealed class MaterialLookup
        {
            public Dictionary<string, Material> byName;
            public StringBuilder sb;
            internal Material Find(string[] list, string what)
            {
                // Pierwszy materiał z listy (w kolejności preferencji), który jest w pamięci
                // i używa shadera gry `Custom/Piece`.
                Material m = null;
                // A name counts only if it is in the snapshot and its shader name equals
                // WantShader; a material with another shader is passed over in favour of the next
                // name on the list.
                string nm = MagiaMenhirTex933Rules.Pick(list, k => byName.TryGetValue(k, out var mm) && mm.shader != null && mm.shader.name == MagiaMenhirTex933Rules.WantShader);
                // When nothing matches, every wanted name is listed in the report.
                if (nm == null) { sb.Append(what).Append(": brak (").Append(string.Join("/", list)).Append(") | "); return null; }
                m = byName[nm];
                return m;
            }
        }
    }

    /// <summary>Czyste dane i obliczenia 933/935, bez silnika: listy materiałów gry, barwy,
    /// kafle, proceduralne tekstury złota i samotest.</summary>
    internal static class MagiaMenhirTex933Rules
    {
        internal const string CfgKey = "MenhirTeksturyGryV1";
        internal const string WantShader = "Custom/Piece";

        /// <summary>
        /// Candidate names in order of preference; Pick takes the first one that qualifies.
        /// </summary>
        internal static readonly string[] GraphiteMats = { "blackmarble", "blackmarble_worn", "blackmarble_movable" };
        internal static readonly string[] StoneMats = { "stone_mat", "stone_mat_worn", "stonefloor", "stonefloor_2x2" };
        internal static readonly string[] MetalMats = { "Ironbeam_mat", "GoldVein_mat", "marblebench_mat", "ironchest" };

        /// <summary>
        /// Colour multipliers for R, G and B.
        /// </summary>
        internal static readonly float[] GraphiteColor = { 0.78f, 0.80f, 0.86f };
        internal static readonly float[] StoneColor = { 0.66f, 0.64f, 0.60f };
        /// <summary>
        /// In this code, only SelfTest reads this value.
        /// </summary>
        internal static readonly float[] StoneFallbackTint = { 0.62f, 0.60f, 0.58f };

        internal const string RippleProp = "_RippleDistance";
        // 0.40.935: `_RippleDistance` wyłączone całkowicie.
        internal const float Ripple935 = 0f;
        // Długość jednego kafla w metrach.
        internal const float GoldTileM = 0.3f;
        internal const float GraphiteTileM = 0.55f;
        internal const float StoneTileM = 0.45f;

        internal const float GraphiteGloss = 0.55f;
        internal const float StoneGloss = 0.12f;
        internal const float StoneGloss934 = 0.08f;  // 0.40.934: kamień podstawy matowszy
        internal const float GoldGloss = 0.62f;
        internal const float GoldMetal = 1.0f;
        // 0.40.935: złoto przyciemnione.
        internal const float GoldDim935 = 0.85f;
        internal const float GoldGloss935 = 0.52f;
        internal const float RingGoldTileM935 = 0.12f;
        internal const float NotchGloss935 = 0.42f;
        // 0.40.934: własna jasność materii podstawy; nie dotyczy kolumn, złota ani kryształu.
        internal const string BaseKey934 = "MenhirPodstawaJasnoscV1";
        /// <summary>
        /// Default stone brightness; CleanBaseMul also returns it for NaN or infinite input.
        /// </summary>
        internal const float BaseMul934 = 0.40f;
        internal const float BaseMulMin934 = 0.15f;
        internal const float BaseMulMax934 = 1.0f;
        /// <summary>
        /// Side length in pixels of each generated gold texture.
        /// </summary>
        internal const int GoldSize = 256;
        internal static readonly float[] Bronze935 = { 0.46f, 0.30f, 0.15f };
        internal static readonly float[] GoldFallbackEmission935 = { 0.06f, 0.045f, 0.015f };

        // Skala kafelka odwrotnie proporcjonalna do jego długości w metrach (1 dla długości ≤ 0.01).
        internal static float Scale(float tileMeters) { return tileMeters > 0.01f ? 1.0f / tileMeters : 1.0f; }
        /// <summary>
        /// Finite values are clamped, so 0.05 becomes 0.15 and 2 becomes 1.
        /// </summary>
        internal static float CleanBaseMul(float v) { return float.IsNaN(v) || float.IsInfinity(v) ? BaseMul934 : Math.Max(BaseMulMin934, Math.Min(BaseMulMax934, v)); }
        /// <summary>
        /// Returns a new array, so the shared colour table is never changed; the multiplier is
        /// cleaned again here.
        /// </summary>
        internal static float[] Darken(float[] c, float mul) { float m = CleanBaseMul(mul); return new[] { c[0] * m, c[1] * m, c[2] * m }; }

        // ===== Proceduralne złoto ==================================================

        // Haszowany szum wartości zawijany co p komórek w obu osiach, więc tekstura jest kafelkowalna.
        private static float Hash(int x, int y, int seed)
        {
            // unchecked lets the products wrap around instead of throwing in a checked context;
            // the result is then reinterpreted as unsigned.
            uint h = unchecked((uint)(x * -1918454973 ^ y * -669632447 ^ seed * -887442657));
            // A further shift-and-multiply round scatters nearby inputs across the whole range.
            h = (h ^ (h >> 13)) * 0x5bd1e995u;
            h ^= h >> 15;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
            return (h & 0xffffff) / 16777216f;
        }
        /// <summary>
        /// A positive modulo: C# % keeps the sign, so Wrap(-1, 4) turns -1 into 3.
        /// </summary>
        private static int Wrap(int v, int p) { int r = v % p; return r < 0 ? r + p : r; }
        /// <summary>
        /// Smoothstep 3t² − 2t³ is flat at 0 and 1 and gives 0.5 at 0.5, which hides the lattice
        /// grid.
        /// </summary>
        private static float Smooth(float t) { return t * t * (3f - 2f * t); }

        internal static float Value(float x, float y, int p, int seed)
        {
            // Floor, rather than a cast, makes negative coordinates pick the cell to their left,
            // so -0.25 goes to -1.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float fx = Smooth(x - xi), fy = Smooth(y - yi);
            float a = Hash(Wrap(xi, p), Wrap(yi, p), seed), b = Hash(Wrap(xi + 1, p), Wrap(yi, p), seed);
            float c = Hash(Wrap(xi, p), Wrap(yi + 1, p), seed), d = Hash(Wrap(xi + 1, p), Wrap(yi + 1, p), seed);
            // Bilinear blend: the edges a→b and c→d are each blended by fx, then the two results
            // by fy; at fx = fy = 0 the result is exactly a.
            return (a + (b - a) * fx) + ((c + (d - c) * fx) - (a + (b - a) * fx)) * fy;
        }

        /// <summary>
        /// Octave o has amplitude 0.5^(o+1), period p·2^o and seed seed + 31·o. Because u in [0, 1]
        /// spans exactly per cells and the lattice wraps every per cells, u = 0 and u = 1 land on
        /// the same corners. For p = 4 and oct = 5, the periods are 4, 8, 16, 32 and 64, and norm
        /// is 0.96875.
        /// </summary>
        internal static float Fbm(float u, float v, int p, int oct, int seed)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            int per = p;
            for (int o = 0; o < oct; o++)
            {
                sum += amp * Value(u * per, v * per, per, seed + o * 31);
                norm += amp;
                amp *= 0.5f;
                per *= 2;
            }
            // Dividing by the amplitude sum keeps the result in [0, 1). With oct = 0, norm stays
            // zero, so callers pass at least 1.
            return sum / norm;
        }

        // Jeden teksel złota dla u,v ∈ [0,1).
        internal static void GoldTexel(float u, float v, out float r, out float g, out float b,
            out float height, out float metal, out float smooth)
        {
            float n1 = Fbm(u, v, 4, 5, 11);              // zmienność barwy
            float n2 = Fbm(u, v, 3, 4, 47);              // poziom zużycia
            // Wear begins once n2 rises above 0.52, the value of GoldGloss935. For example, n2 =
            // 0.70 gives 0.18·3.2 = 0.576, and any n2 at or below 0.52 gives 0.
            float tarnish = Clamp01((n2 - GoldGloss935) * 3.2f);
            // Low-frequency noise, scaled by 0.15 (the value of BaseMulMin934), bends the scratch
            // lines slightly.
            float warp = Fbm(u, v, 2, 3, 91) * BaseMulMin934;    // delikatne zaburzenie smug
            // |sin| of a slanted coordinate forms parallel bands, and near the zeros of the sine 1
            // − s is close to 1.
            float s1 = (float)Math.Abs(Math.Sin((u * 3f + v * 7f + warp) * Math.PI * 6));
            float s2 = (float)Math.Abs(Math.Sin((u * 5f - v * 2f + warp) * Math.PI * 9));
            // The 24th and 30th powers keep only thin lines where the sine is nearly zero. Fine
            // noise above 0.55 or 0.6 switches each set on in patches, and the second set counts
            // at 0.7.
            float bright = (float)Math.Pow(1 - s1, 24) * (Fbm(u, v, 8, 2, 5) > 0.55f ? 1f : 0f)
                         + (float)Math.Pow(1 - s2, 30) * (Fbm(u, v, 8, 2, 7) > 0.6f ? 0.7f : 0f);
            bright = Clamp01(bright);

            // A per-texel factor between 0.84 and 1.12, taken from the colour noise.
            float crimson = 0.84f + 0.28f * n1;
            // The scaled base gold moves toward the tarnish colour by at most 75%.
            r = Mix(GoldBase[0] * crimson, GoldTarnish[0], tarnish * 0.75f);
            g = Mix(GoldBase[1] * crimson, GoldTarnish[1], tarnish * 0.75f);
            b = Mix(GoldBase[2] * crimson, GoldTarnish[2], tarnish * 0.75f);
            // Scratches pull the colour toward the bright tone by at most 60%. The clamps are
            // needed because a factor above 1 can push red past 1.
            r = Mix(r, GoldBright[0], bright * 0.6f);
            g = Mix(g, GoldBright[1], bright * 0.6f);
            b = Mix(b, GoldBright[2], bright * 0.6f);
            r = Clamp01(r); g = Clamp01(g); b = Clamp01(b);

            // Height rises with colour noise and falls with wear and in scratches, so scratches
            // read as grooves in the normal map.
            height = Clamp01(0.55f * n1 + 0.35f * (1f - n2) - 0.25f * bright + 0.10f);
            // Metal falls by 0.45 (the value of StoneTileM) per unit of tarnish, from 1 on clean
            // gold to 0.55 where fully worn.
            metal = Clamp01(1f - StoneTileM * tarnish);
            // Smoothness is 0.72 on clean gold, drops to 0.34 where fully worn, and gains 0.12 in
            // scratches.
            smooth = Clamp01(0.72f - 0.38f * tarnish + 0.12f * bright);
        }

        /// <summary>
        /// Takes central differences of the height map through Wrap, so edge pixels read their
        /// neighbours from the opposite side and the normal map tiles like the albedo.
        /// </summary>
        internal static void NormalAt(float[] h, int size, int x, int y, float strength,
            out float nx, out float ny, out float nz)
        {
            float hl = h[Wrap(y, size) * size + Wrap(x - 1, size)];
            float hr = h[Wrap(y, size) * size + Wrap(x + 1, size)];
            float hd = h[Wrap(y - 1, size) * size + Wrap(x, size)];
            float hu = h[Wrap(y + 1, size) * size + Wrap(x, size)];
            // At size 256 the strength is 4, so a height gap of 0.1 between the left and right
            // neighbours becomes dx = 0.4.
            float dx = (hr - hl) * strength, dy = (hu - hd) * strength;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + 1f);
            // The normal (−dx, −dy, 1) is normalised and then mapped from [−1, 1] to [0, 1]. A
            // flat spot gives (0.5, 0.5, 1), stored as 128, 128, 255, and nz never falls below
            // 0.5.
            nx = -dx / len * 0.5f + 0.5f;
            ny = -dy / len * 0.5f + 0.5f;
            nz = 1f / len * 0.5f + 0.5f;
        }

        // Albedo, normalna (z mapy wysokości, skierowana na zewnątrz) i maska metalu/połysku,
        // po 4 bajty RGBA na piksel.
        internal static void BuildGold(int size, out byte[] albedo, out byte[] normal, out byte[] mask)
        {
            // Each buffer holds size·size·4 bytes, stored row by row.
            albedo = new byte[size * size * 4];
            normal = new byte[size * size * 4];
            mask = new byte[size * size * 4];
            // Heights go into a first pass because each normal needs its four neighbours.
            float[] height = new float[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Samples at pixel centres: at size 256, x = 0 gives u ≈ 0.00195 and x = 255
                    // gives u ≈ 0.998.
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    float r, g, b, h, metal, smooth;
                    GoldTexel(u, v, out r, out g, out b, out h, out metal, out smooth);
                    int i = (y * size + x) * 4;
                    albedo[i] = B(r); albedo[i + 1] = B(g); albedo[i + 2] = B(b); albedo[i + 3] = 255;
                    // The mask stores metal in R, G and B and smoothness in alpha.
                    mask[i] = mask[i + 1] = mask[i + 2] = B(metal); mask[i + 3] = B(smooth);
                    height[(y * size + x)] = h;
                }
            }
            // Neighbour differences shrink as resolution rises, so the strength grows with size:
            // 64 px gives 1 and 256 px gives 4.
            float strength = size / 64f;  // siła normalnej rośnie z rozdzielczością
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx, ny, nz; NormalAt(height, size, x, y, strength, out nx, out ny, out nz);
                    int i = (y * size + x) * 4;
                    normal[i] = B(nx); normal[i + 1] = B(ny); normal[i + 2] = B(nz); normal[i + 3] = 255;
                }
            }
        }

        // ===== Wybór materiału ==============================

        // Najlepsze dopasowanie w podanej kolejności preferencji; null, jeśli żadne.
        internal static string Pick(string[] wanted, Func<string, bool> has)
        {
            // A null list or null predicate gives null.
            if (wanted == null || has == null) return null;
            foreach (string w in wanted) if (has(w)) return w;
            return null;
        }

        internal static bool IsTriplanarKeyword(string k)
        {
            // A case-insensitive substring test, so _TRIPLANAR_ON matches and _NORMALMAP does not.
            return !string.IsNullOrEmpty(k) && k.IndexOf("TRIPLANAR", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Maps [0, 1] to a rounded, clamped byte: 0.5 gives 128, −0.2 gives 0 and 1.3 gives 255.
        /// </summary>
        private static byte B(float f) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(f * 255.0))); }
        private static float Clamp01(float f) { return f < 0f ? 0f : (f > 1f ? 1f : f); }
        private static float Mix(float a, float b, float t) { return a + (b - a) * t; }

        // ===== Samotest ========

        internal static readonly float[] GoldBase = { 1.00f, 0.77f, 0.34f };
        /// <summary>
        /// GoldTexel blends the base colour toward these worn and scratch tones.
        /// </summary>
        internal static readonly float[] GoldTarnish = { 0.40f, 0.27f, 0.10f };
        internal static readonly float[] GoldBright = { 1.00f, 0.88f, 0.55f };

        // Sprawdza kafelkowalność szumu, rozmiary tekstur, normalne skierowane na zewnątrz,
        // złotą barwę, zmienność jasności, udział przetarć, wybór materiału, słowa kluczowe,
        // skalę kafla i barwy podstawy; przy błędzie zwraca false z powodem.
        internal static bool SelfTest(out string why)
        {
            // why stays "ok" on success; each check that fails names itself and returns at once.
            why = "ok";
            // 1) Szum na przeciwległych krawędziach.
            for (int i = 0; i < 16; i++)
            {
                float v = i / 16f;
                // Takes 16 samples along each pair of opposite edges; the noise values must agree
                // within 1e-4.
                if (Math.Abs(Fbm(0f, v, 4, 4, 3) - Fbm(1f, v, 4, 4, 3)) > 1e-4f || Math.Abs(Fbm(v, 0f, 4, 4, 3) - Fbm(v, 1f, 4, 4, 3)) > 1e-4f)
                { why = "szum kafelkowalny"; return false; }
            }
            // 2) Tekstury złota.
            byte[] a, n, m; BuildGold(64, out a, out n, out m);
            // At 64 px, each buffer holds 64·64·4 = 16384 bytes.
            if (a.Length != 16384 || n.Length != a.Length || m.Length != a.Length) { why = "rozmiary"; return false; }
            // Channel sums, the lowest and highest luminance, and the count of worn texels.
            double sr = 0, sgp = 0, sb = 0; double ld = 999, lg = -1; int fade = 0;
            for (int i = 0; i < a.Length; i += 4)
            {
                sr += a[i]; sgp += a[i + 1]; sb += a[i + 2];
                double lum = 0.3 * a[i] + 0.59 * a[i + 1] + 0.11 * a[i + 2];
                ld = Math.Min(ld, lum); lg = Math.Max(lg, lum);
                // A metal byte below 230 means metal under about 0.9, that is, tarnish above about
                // 0.22.
                if (m[i] < 230) fade++;   // przetarcia są, ale nie cała płyta
                // The normal's blue byte must be at least 128, pointing outward, and its alpha
                // must be 255.
                if (n[i + 2] < 128 || n[i + 3] != 255) { why = "normalna skierowana na zewnątrz"; return false; }
            }
            int px = a.Length / 4;
            // The red sum must exceed the green sum, and green must be more than 1.4 times blue.
            if (!(sr > sgp && sgp > sb * 1.4)) { why = "złota barwa (R > G > B)"; return false; }
            // The brightest and darkest texels must differ by at least 40 on the 0–255 luminance
            // scale.
            if (lg - ld < 40d) { why = "zmienność jasności (zużycie) " + (lg - ld).ToString("0"); return false; }
            // Out of 4096 pixels, between 81 and 2867 must be worn.
            if (fade < px / 50 || fade > px * 0.7) { why = "przetarcia na części powierzchni: " + fade + "/" + px; return false; }
            // 3) Wybór materiału, słowa kluczowe i skala kafla.
            if (Pick(GraphiteMats, s => s == "blackmarble_worn") != "blackmarble_worn"
                || Pick(StoneMats, s => false) != null || Pick(GraphiteMats, s => true) != "blackmarble")
            { why = "wybór materiału"; return false; }
            // A triplanar keyword must be detected and a normal-map keyword rejected.
            if (!IsTriplanarKeyword("_TRIPLANAR_ON") || IsTriplanarKeyword("_NORMALMAP")) { why = "słowo trójplanarne"; return false; }
            // A 0.5 m tile must give scale 2, and a zero length must fall back to 1.
            if (Math.Abs(Scale(0.5f) - 2f) > 1e-5f || Scale(0f) != 1f) { why = "skala kafelka"; return false; }
            // 4) Barwy podstawy nie za jasne.
            if (StoneColor[0] > 0.80f || StoneFallbackTint[0] > 0.70f) { why = "podstawa przygaszona"; return false; }
            return true;
        }
    }
}
