/*
 * Builds new Material objects from the game's own registered prefabs. Prefab resolves a list of
 * names to the first prefab found; MeshOf, WeaponBody and Particle then pick one renderer material
 * by shader and texture filters and return a new Material built from it, never the prefab's shared
 * one. MeshOf and WeaponBody pass their copy through Calm4120. Mesh and Crystal chain these steps,
 * with Crystal also retinting through TintKeep. Note and Describe only build log text.
 * MagiaZrodlo4120Rules holds the snow and StaticRock filter that MeshOf applies, plus its
 * self-check.
 */
using System;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// 0.40.418 – materiały brane z zarejestrowanych prefabów gry zamiast pustego shadera Standard:
    /// źródło = prefab gry (Prefab/MeshOf + filtry shaderów), materiał = clone wzorca 1:1
    /// z wyciszonym drganiem powierzchni (Calm4120).
    internal static class MagiaZrodlo4118
    {
        /// Pierwszy zarejestrowany u gry prefab z listy nazw (przedmioty, potem swiat, potem Jotunn).
        /// Nigdy wyjatek; brak prefabu = null.
        internal static GameObject Prefab(params string[] names)
        {
            // A null array gives null. Null or empty entries are skipped, so a list with no usable
            // name also ends in null.
            if (names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                if (string.IsNullOrEmpty(n)) continue;
                GameObject go = null;
                // Each registry lookup has its own try. A throw from one registry is logged and
                // the search goes on to the next one, in the order items, world scene, Jotunn.
                try { if (ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(n); }
                catch (Exception e) { MagiaLog.Site("Zrodlo4118.Przedmiot", e); }
                if (go == null)
                {
                    try { if (ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(n); }
                    catch (Exception e) { MagiaLog.Site("Zrodlo4118.Swiat", e); }
                }
                if (go == null)
                {
                    try { if (Jotunn.Managers.PrefabManager.Instance != null) go = Jotunn.Managers.PrefabManager.Instance.GetPrefab(n); }
                    catch (Exception e) { MagiaLog.Site("Zrodlo4118.Jotunn", e); }
                }
                // Names are tried in list order, and the first one found in any registry wins. For
                // the crystal list, a hit on "crystal_wall_1x1" means the later names are never
                // looked up.
                if (go != null) return go;
            }
            return null;
        }

        internal static bool Good(Material m)
        {
            // A missing material or shader is rejected before its shader name is read, so callers
            // can pass raw renderer slots.
            if (m == null || m.shader == null) return false;
            return MagiaBronMat4118Rules.ShaderOk(m.shader.name);
        }

        /// Pierwszy nienakladkowy material meshu z tekstura (gdy zadnego – pierwszy dobry).
        /// Niepowodzenie = null.
        internal static Material MeshOf(GameObject go, out string source)
        {
            source = null;
            if (go == null) return null;
            Material first = null; string firstSrc = null;
            // Passing true includes inactive child renderers, so hidden parts of a prefab can also
            // supply the material.
            var rs = go.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < rs.Length; r++)
            {
                var rd = rs[r];
                // Particle renderers are skipped, and only each renderer's first material slot
                // (sharedMaterial) is checked.
                if (rd == null || rd is ParticleSystemRenderer) continue;
                var m = rd.sharedMaterial;
                if (!Good(m)) continue;
                if (MagiaZrodlo4120Rules.SkipShader(m.shader.name)) continue;
                if (MagiaBronMat4118Rules.ParticleShader(m.shader.name)) continue;
                if (MagiaMaterialyGryRules.Banned(m.shader.name)) continue;
                bool tex = m.mainTexture != null ||
                    (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null);
                // The first material that passes the filters is kept as a fallback. A later
                // textured material replaces it and ends the scan. With renderers A (untextured)
                // then B (textured), B is returned; if A is textured, the loop stops at A.
                if (first == null || tex) { first = m; firstSrc = go.name; if (tex) break; }
            }
            if (first == null) return null;
            source = firstSrc;
            // The copy is what gets calmed and renamed, so the prefab's shared material is not
            // changed.
            var mat = new Material(first) { name = "MR4118_" + first.name };
            Calm4120(mat);
            return mat;
        }

        /// Spokoj 0.40.420: drganie powierzchni zerowane, macierz UV zrodla zachowana.
        internal static void Calm4120(Material m)
        {
            if (m == null) return;
            try { MagiaPieceRipple937.Zero(m); MagiaWyglad954.Calm(m); }
            catch (Exception e) { MagiaLog.Site("Zrodlo4120.Spokoj", e); }
        }

        internal static Material Mesh(string[] names, out string source)
        {
            source = null;
            var go = Prefab(names);
            if (go == null) return null;
            var m = MeshOf(go, out source);
            // MeshOf takes its source from the prefab name. Only when that name is empty does the
            // first requested name become the source.
            if (m != null && string.IsNullOrEmpty(source)) source = names[0];
            return m;
        }

        /// Pierwszy bryłowy, czytelny materiał przedmiotu/buildu/creature (shader Creature ma pierwszeństwo).
        /// Particle nie jest wzorcem sylwetki detalu.
        internal static Material WeaponBody(string[] names, out string source)
        {
            source = null;
            var go = Prefab(names);
            if (go == null) return null;
            Material creature = null, fallback = null;
            string creatureSrc = null, fallbackSrc = null;
            var rs = go.GetComponentsInChildren<Renderer>(true);
            // The renderer loop stops as soon as a Creature-shader material is found. Until then,
            // the first non-Creature match across all renderers stays as the fallback.
            for (int i = 0; i < rs.Length && creature == null; i++)
            {
                var r = rs[i];
                if (r == null || r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                if (mats == null) continue;
                // There are two passes per renderer. Pass 0 skips slot 0 when the renderer has
                // more than one material, so later slots are preferred. With slots [X, Y] both
                // valid and not Creature, Y becomes the fallback and X is never used.
                for (int pass = 0; pass < 2 && creature == null; pass++)
                {
                    for (int j = 0; j < mats.Length; j++)
                    {
                        if (pass == 0 && mats.Length > 1 && j == 0) continue;
                        var m = mats[j];
                        if (m == null || m.shader == null) continue;
                        if (!MagiaBronMat4118Rules.BodyShader(m.shader.name)) continue;
                        bool tex = m.mainTexture != null || (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null);
                        if (!tex) continue;
                        // The match is ordinal and case-sensitive, so "creature" in lower case
                        // does not count as a Creature shader.
                        bool isCreature = m.shader.name.IndexOf("Creature", StringComparison.Ordinal) >= 0;
                        if (isCreature)
                        {
                            creature = m;
                            creatureSrc = go.name + "/" + m.name;
                            break;
                        }
                        if (fallback == null)
                        {
                            fallback = m;
                            fallbackSrc = go.name + "/" + m.name;
                        }
                    }
                }
                if (creature != null) break;
            }
            var first = creature ?? fallback;
            source = creature != null ? creatureSrc : fallbackSrc;
            if (first == null) return null;
            var mat = new Material(first) { name = "MR4128_" + first.name };
            Calm4120(mat);
            return mat;
        }

        /// Pierwszy czasteczkowy material z prefaba gry (vfx_/fx_): material fx_ z shaderem Particles/*
        /// zwracany jako kopia; inaczej shader Particles/* z dowolnego prefaba z kolorem i tekstura
        /// dawcy fx_ (material z tekstura albo z ParticleSystemRenderer). Niepowodzenie = null.
        internal static Material Particle(out string source)
        {
            source = null;
            // There is no scene registry before ZNetScene exists, so nothing can be found and null
            // is returned.
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return null;
            Material fx = null;
            Shader shader = null;
            string fxName = null, shaderName = null;
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                string n = go.name ?? "";
                // The prefix test needs IndexOf == 0, meaning the name must start with vfx_ or
                // fx_. A name that only contains "fx_" further in is not treated as an effect
                // prefab.
                bool isFx = n.IndexOf("vfx_", StringComparison.Ordinal) == 0 ||
                            n.IndexOf("fx_", StringComparison.Ordinal) == 0;
                var rs = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    var r = rs[i];
                    if (r == null || r.sharedMaterial == null || r.sharedMaterial.shader == null) continue;
                    var m = r.sharedMaterial;
                    string sn = m.shader.name ?? "";
                    if (isFx && fx == null)
                    {
                        // The first fx material that has a main texture, or sits on a
                        // ParticleSystemRenderer, is stored as the color and texture donor for the
                        // fallback below.
                        if (m.mainTexture != null || r is ParticleSystemRenderer) { fx = m; fxName = n; }
                    }
                    if (MagiaBronMat4118Rules.ShaderOk(sn) && MagiaBronMat4118Rules.ParticleShader(sn))
                    {
                        // The first Particles shader that passes ShaderOk is remembered, whether
                        // or not its prefab is an effect prefab.
                        if (shader == null) { shader = m.shader; shaderName = n + "/" + m.name; }
                        if (isFx && Good(m))
                        {
                            source = n + " shader=" + sn;
                            // The first effect-prefab material that both has a particle shader and
                            // passes Good is returned right away as a copy. Unlike MeshOf and
                            // WeaponBody, this copy is not calmed.
                            return new Material(m) { name = "MR4129_czastki_" + n };
                        }
                    }
                }
            }
            // Dawca z fx_ niesie kolor/teksturę; materiał powstaje na znalezionym shaderze Particles/*.
            if (fx != null && shader != null)
            {
                // The donor and the shader can come from different prefabs. The new material takes
                // the donor's texture and _Color only where the donor has them.
                var m = new Material(shader) { name = "MR4129_czastki_" + fxName };
                if (fx.mainTexture != null) m.mainTexture = fx.mainTexture;
                if (m.HasProperty("_Color") && fx.HasProperty("_Color")) m.SetColor("_Color", fx.GetColor("_Color"));
                source = fxName + " shader=" + shader.name + " dawca=" + shaderName;
                return m;
            }
            return null;
        }

        /// Zachowuje teksturę źródła (gdy nie ma – baza zostaje).
        internal static Material TintKeep(Material src, string name, Color tint)
        {
            if (src == null) return null;
            var m = new Material(src) { name = name };
            if (m.HasProperty("_Color"))
            {
                float a = m.GetColor("_Color").a;
                // Only the RGB of the tint is used; the source alpha is kept. An alpha below 0.05
                // is raised to 1. For example, tint (1,0,0) over alpha 0.02 gives (1,0,0,1).
                m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, a < 0.05f ? 1f : a));
            }
            return m;
        }

        /// Kryształ: kryształowa ściana/prefab kryształu z żądanym odcieniem.
        internal static Material Crystal(Color tint, out string source)
        {
            // Names are tried in this order. The material has already been copied and calmed by
            // Mesh before it is tinted.
            var m = Mesh(new[] { "crystal_wall_1x1", "Pickable_MountainCaveCrystal", "Guck", "Crystal" }, out source);
            if (m == null) return null;
            return TintKeep(m, "MR4118_krysztal", tint);
        }

        internal static void Note(string who, string source)
        {
            try
            {
                // An empty source is logged as "brak-zrodla", so every call writes a line. Any
                // logging failure is caught here.
                MagiaRunicznaPlugin.Log?.LogInfo("Zrodlo 4118: " + who + " <- " +
                    (string.IsNullOrEmpty(source) ? "brak-zrodla" : source));
            }
            catch (Exception e) { MagiaLog.Site("Zrodlo4118.Log", e); }
        }

        internal static string Describe(Renderer r)
        {
            // A null renderer yields the fixed text "pusty" instead of throwing.
            if (r == null) return "pusty";
            var mf = r.GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            var mat = r.sharedMaterial;
            var shader = mat != null && mat.shader != null ? mat.shader.name : "brak-shadera";
            var tex = mat != null && mat.mainTexture != null ? mat.mainTexture.name : "brak-tekstury";
            var sb = new StringBuilder();
            sb.Append(r.gameObject.name)
              .Append(" siatka=").Append(mesh != null ? mesh.name : "brak-siatki");
            // The vertex count is written only when the MeshFilter has a mesh. Every other missing
            // part gets its own placeholder word.
            if (mesh != null) sb.Append(" wierzcholki=").Append(mesh.vertexCount);
            sb.Append(" material=").Append(mat != null ? mat.name : "brak-materialu")
              .Append(" shader=").Append(shader)
              .Append(" tekstura=").Append(tex);
            sb.Append(" wlaczony=").Append(r.enabled ? "tak" : "nie");
            return sb.ToString();
        }

        internal static readonly Color LightStone = new Color(0.88f, 0.88f, 0.9f, 1f);
    }

    /// Filtr shaderów źródła dla powierzchni świata (0.40.420): shader śniegu i StaticRock odpadają,
    /// Piece (Custom/Piece) i Creature są DOZWOLONE.
    internal static class MagiaZrodlo4120Rules
    {
        internal static bool SkipShader(string name)
        {
            // A null or empty shader name counts as skipped. Both words are matched anywhere in
            // the name, ignoring case.
            if (string.IsNullOrEmpty(name)) return true;
            return name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("StaticRock", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool SelfTest(out string why)
        {
            // Checks five fixed cases: the snow and StaticRock shaders and null must be skipped,
            // while Piece and Creature must pass. why carries the matching message.
            bool ok = SkipShader("Valheim/Snow Mesh") && SkipShader("Custom/StaticRock")
                && SkipShader(null) && !SkipShader("Custom/Piece") && !SkipShader("Custom/Creature");
            why = ok ? "nakładka śniegu odpada, Piece i Creature zostają" : "zly filtr shadera";
            return ok;
        }
    }
}
