namespace MagiaRuniczna
{
    /// <summary>Czyste reguły wyboru shaderu świata. Bez Unity.</summary>
    internal static class MagiaWorldFxShaderRules
    {
        // awaryjnie: tylko kolor + alfa wierzchołka, bez tekstury krążka
        internal const string VertexColorFallback = "Hidden/Internal-Colored";

        // blending tylko alfa-blend Unity, bez Lux/Additive/Sprites/UI/multiply/premultiply.
        internal const int BlendSrcAlpha = 5;           // UnityEngine.Rendering.BlendMode.SrcAlpha = 5
        /// <summary>
        /// These values copy Unity's enum numbers, so this class can compare blend modes without
        /// referencing Unity.
        /// </summary>
        internal const int BlendOneMinusSrcAlpha = 10;  // OneMinusSrcAlpha = 10
        internal const int ZTestLEqual = 4;             // CompareFunction.LessEqual = 4

        /// <summary>
        /// Plain substring test, ignoring case; "Multiply" also matches names with "Premultiply".
        /// </summary>
        private static bool Has(string n, string part) => n.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Shadery, których w świecie NIE wolno (Lux/additive/Sprites/UI/multiply).</summary>
        internal static bool IsForbidden(string name)
        {
            // A null or empty name is forbidden, so every caller rejects it.
            if (string.IsNullOrEmpty(name)) return true;
            if (Has(name, "Lux") || Has(name, "Additive") || Has(name, "Sprites/") || Has(name, "UI/") ||
                Has(name, "Premultiply") || Has(name, "Multiply") || Has(name, "Bumped") || Has(name, "HDR") ||
                Has(name, "Bloom") || Has(name, "Surface")) return true;
            // "Lit" alone is also a substring of "Unlit", so only names with "Lit" and no "Unlit"
            // are rejected here.
            if (Has(name, "Lit") && !Has(name, "Unlit")) return true;  // "Particles/Standard Lit" itp.
            return false;
        }

        /// <summary>Wzór alfa-blend: Particles w nazwie + „Alpha Blended”/„Standard Unlit”, bez zakazu.</summary>
        internal static bool IsAlphaParticle(string name)
        {
            if (IsForbidden(name)) return false;
            if (!Has(name, "Particles")) return false;
            // Order matters: forbidden names are removed before the Particles and blend-name
            // checks.
            return Has(name, "Alpha Blended") || Has(name, "Standard Unlit");
        }

        /// <summary>Ostatnia deska: kolor + alfa wierzchołków (maska krążka). Bez tekstury.</summary>
        internal static bool IsVertexColorFallback(string name) => name == VertexColorFallback;

        /// <summary>Dozwolone shadery świata (alfa-blend Particles lub Internal-Colored fallback).</summary>
        internal static bool IsAllowedWorld(string name) => IsAlphaParticle(name) || IsVertexColorFallback(name);

        /// <summary>Materiał gry jako wzór: obsługiwany shader Particles alfa-blend, blending SrcAlpha/OneMinusSrcAlpha.</summary>
        internal static bool MaterialIsAlphaTemplate(string shader, bool hasBlendProps, int src, int dst, bool supported)
        {
            // An unsupported shader is rejected even if its name and blending fit.
            if (!supported || !IsAlphaParticle(shader)) return false;
            // Shaders without blend properties are trusted on their name, since their blending is
            // fixed by the shader.
            if (!hasBlendProps) return true;  // shader bez właściwości blendingu
            return src == BlendSrcAlpha && dst == BlendOneMinusSrcAlpha;
        }

        /// <summary>Tint dla _TintColor: kolor i alfa przycięte do 0…1 i podzielone przez 2 (0.5 = neutral).</summary>
        internal static void TintForLegacy(float r, float g, float b, float a, out float tr, out float tg, out float tb, out float ta)
        {
            // Example: a colour of (1, 1, 1, 0.8) gives (0.5, 0.5, 0.5, 0.4); input above 1 is
            // clamped to 1 first, so the tint never exceeds 0.5.
            tr = Clamp01(r) * 0.5f;
            tg = Clamp01(g) * 0.5f;
            tb = Clamp01(b) * 0.5f;
            ta = Clamp01(a) * 0.5f;
        }

        /// <summary>Wybór shadera z listy znalezionych: najpierw alfa-blend Particles, potem Internal-Colored.</summary>
        internal static string Pick(string[] found)
        {
            if (found == null) return null;
            // Any alpha particle shader beats the vertex fallback, whatever its position in the
            // array.
            for (int i = 0; i < found.Length; i++) if (IsAlphaParticle(found[i])) return found[i];
            for (int i = 0; i < found.Length; i++) if (IsVertexColorFallback(found[i])) return found[i];
            return null;
        }

        /// <summary>
        /// Local clamp so this class needs nothing from Unity.
        /// </summary>
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        /// <summary>Maska krążka: alfa wierzchołków malejąco od środka do krawędzi.</summary>
        internal static float DiscAlpha(float r01)
        {
            // smoothstep: pełna w środku, brzeg 0
            float a = Clamp01(1f - r01);
            // Smoothstep on 1 - r: r=0 gives 1, r=0.5 gives 0.5, r=1 gives 0; r outside 0..1 is
            // clamped first.
            return a * a * (3f - 2f * a);
        }

        /// <summary>
        /// Tried in this order by Shader.Find; every entry must pass IsAlphaParticle, which
        /// SelfTest checks.
        /// </summary>
        internal static readonly string[] Preferred = new[]
        {
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Alpha Blended",
            "Mobile/Particles/Alpha Blended",
            "Particles/Standard Unlit",
            "Particles/Standard Unlit2",
        };

        /// <summary>Samotest: reguły wyboru, tint i awaryjna maska krążka.</summary>
        internal static bool SelfTest(out string why)
        {
            // why is cleared first so that every return path leaves it set.
            why = "";
            // zakazane nie przechodzą
            foreach (string bad in new[] { "Lux Lit Particles/Bumped", "Legacy Shaders/Particles/Additive", "Particles/Additive",
                "Mobile/Particles/Additive", "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended Premultiply",
                "Particles/Standard Surface",
                "Legacy Shaders/Particles/Multiply",
                "Custom/LitParticles", "Unlit/Transparent", "Legacy Shaders/Transparent/Diffuse", null, "" })
                if (IsAllowedWorld(bad)) { why = "zakazany shader przechodzi: " + (bad ?? "null"); return false; }

            // dobre przechodzą
            foreach (string good in new[] { "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended", "Particles/Standard Unlit" })
                if (!IsAlphaParticle(good)) { why = "dobry shader odrzucony: " + good; return false; }

            // Internal-Colored jako ostatnia deska — bez tekstury, ale z alfą wierzchołków (krążek)
            if (!IsAllowedWorld(VertexColorFallback) || IsAlphaParticle(VertexColorFallback)) { why = "Internal-Colored tylko jako ostatnia deska (bez tekstury)"; return false; }

            // Keeps Preferred in line with the rules, since Resolve rejects entries that fail
            // them.
            foreach (string p in Preferred) if (!IsAlphaParticle(p)) { why = "lista preferencji ma zakazany: " + p; return false; }

            // preferencja bez Lux/Additive/Sprites/UI: brak dobrego → null; cząsteczkowy przed vertex-colored
            if (Pick(new[] { "Sprites/Default", "UI/Default", "Lux Lit Particles/Bumped" }) != null) { why = "brak dobrego → null, nie Sprites/UI/Lux"; return false; }
            // Checks that a particle shader wins even when it comes after the fallback in the
            // array.
            if (Pick(new[] { "UI/Default", VertexColorFallback, "Particles/Standard Unlit" }) != "Particles/Standard Unlit") { why = "cząsteczkowy przed Internal-Colored"; return false; }
            if (Pick(new[] { "Sprites/Default", VertexColorFallback }) != VertexColorFallback) { why = "Internal-Colored zamiast Sprites/Default"; return false; }

            // wzór z gry: tylko SrcAlpha/OneMinusSrcAlpha (5/10) i obsługiwany shader
            if (!MaterialIsAlphaTemplate("Particles/Standard Unlit", true, 5, 10, true)
                || MaterialIsAlphaTemplate("Particles/Standard Unlit", true, 1, 1, true)
                || MaterialIsAlphaTemplate("Particles/Standard Unlit2", false, 0, 0, false)
                || MaterialIsAlphaTemplate("Lux Lit Particles/Bumped", false, 0, 0, true))
            { why = "wzór z gry: tylko SrcAlpha/OneMinusSrcAlpha i obsługiwany"; return false; }

            // tint Legacy = kolor/2 (neutralny 0.5, bez prześwietlenia)
            TintForLegacy(1f, 1f, 1f, 0.8f, out float tr, out float tg, out float tb, out float ta);
            // A tolerance of 1e-5 allows for float rounding in the halving.
            if (System.Math.Abs(tr - 0.5f) > 1e-5f || System.Math.Abs(ta - 0.4f) > 1e-5f) { why = "tint Legacy = kolor/2 (bez prześwietlenia)"; return false; }

            // maska krążka: środek jasny, brzeg ~0
            if (DiscAlpha(1f) > 1e-5f || DiscAlpha(0f) < 0.999f || DiscAlpha(0.5f) <= 0f) { why = "krążek: brzeg 0, środek 1"; return false; }

            // On success why holds a summary line instead of an error.
            why = "shadery świata: alpha-blended + ZTest, bez Lux/Additive/Sprites/UI; awaryjnie okrągły krążek";
            return true;
        }
    }
}
