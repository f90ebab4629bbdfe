/*
 * Audits the renderers of registered prefabs whose names contain MagiaRuniczna or MR_, and changes
 * some of their materials on the prefab objects themselves. Run reads the prefab dictionary from
 * ZNetScene by reflection, calls Walk for each prefab, and adds the counts to the static totals,
 * which it resets at each start. Walk asks Intentional first, so listed exceptions are counted as
 * intended and left unchanged. Remaining renderers are tested for snow shaders, Standard or error
 * shaders, overbright emission and legacy-style shaders. SelfTest checks recipe, appearance and
 * exception rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna {
    /// <summary>
    /// 4.15.32: ZNetScene ma <c>m_namedPrefabs</c>, nie <c>m_prefabs</c>.
    /// </summary>
    internal static class MagiaMaterialy4112 {
        /// <summary>
        /// Totals from the last Run; Walk increments Checked directly.
        /// </summary>
        internal static int Checked; internal static int Problems; internal static int Fixed;
        /// <summary>
        /// Collects a label for each failed check and passes only when none failed. Recipes must
        /// not mention MagiaRuniczna_GwiezdnyMetal, and the spear recipe must parse to at least one
        /// requirement.
        /// </summary>
        internal static bool SelfTest(out string why) {
            var g = new List<string>();
            if (!MagiaKociolekCut411.SelfTest(out var b1)) g.Add("kociołek " + b1);
            if (MagiaEngineer411Rules.SpearRecipe().IndexOf("MagiaRuniczna_GwiezdnyMetal", StringComparison.Ordinal) >= 0) g.Add("włócznia z metalem");
            if (MagiaEngineer411Rules.WhipRecipe().IndexOf("MagiaRuniczna_GwiezdnyMetal", StringComparison.Ordinal) >= 0) g.Add("macka z metalem");
            if (MagiaEngineer411Rules.BellRecipe().IndexOf("MagiaRuniczna_GwiezdnyMetal", StringComparison.Ordinal) >= 0) g.Add("dzwon z metalem");
            if (MagiaEngineer946Rules.ParseReqs(MagiaEngineer411Rules.SpearRecipe(), "").Length < 1) g.Add("pusty przepis włóczni");
            if (!MagiaPieceAudit418.KeepLook("MR955_lawa", "LawaSzklo")) g.Add("lawa pod kamień");
            if (!MagiaPieceAudit418.KeepLook("MR954_krysztal", "Geoda")) g.Add("geoda pod kamień");
            if (MagiaPieceAudit418.KeepLook("cos_zwyklego", "Sciana")) g.Add("za szerokie wyjątki");
            // Each of the three sample cases must match an exception in Intentional.
            if (Intentional("MR_Lampka", "Skorupa", "Sprites/Default", "") == null) g.Add("lampka bez powodu");
            if (Intentional("MagiaRuniczna_OltarzLotu", "Slupek", "Legacy Shaders/VertexLit", "OltarzSlupekTex") == null) g.Add("ołtarz bez powodu");
            if (Intentional("MagiaRuniczna_KragRuniczny", "KragRunyPodest945", "Legacy Shaders/Particles/Alpha Blended", "Krag") == null) g.Add("runy bez powodu");
            why = g.Count == 0 ? "straż materiałów trzyma kociołek, lawę, geodę i przepisy bez gwiezdnego metalu" : string.Join("; ", g.ToArray());
            return g.Count == 0;
        }
        internal static void Run() {
            // meant and open are tallied only for the log.
            Checked = 0; Problems = 0; Fixed = 0; int meant = 0; int open = 0;
            var z = ZNetScene.instance;
            // Without a scene nothing is checked, and the counters stay at zero.
            if (z == null) return;
            // 4.15.32: prawdziwe pole Valheim to m_namedPrefabs (4.15.31 szukał nieistniejącego m_prefabs).
            IDictionary dict = null;
            try {
                var f = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A missing field or a value that is not a dictionary leaves dict null and ends
                // the run; reflection errors are logged.
                if (f != null) dict = f.GetValue(z) as IDictionary;
            } catch (Exception ex) { MagiaLog.Site("Materialy4112.Dict", ex); }
            if (dict == null) return;
            foreach (DictionaryEntry de in dict) {
                var prefab = de.Value as GameObject;
                if (prefab == null) continue;
                var nm = prefab.name ?? "";
                // The name filter is ordinal and case-sensitive.
                if (nm.IndexOf("MagiaRuniczna", StringComparison.Ordinal) < 0 && nm.IndexOf("MR_", StringComparison.Ordinal) < 0) continue;
                var w = Walk(prefab, nm, out var probN, out var fixN, out var noteN, out var openN);
                Problems += probN; Fixed += fixN; meant += noteN; open += openN;
                // Only prefabs with something to report get their own line; the summary follows
                // the loop.
                if (probN > 0 || noteN > 0 || openN > 0)
                    MagiaRunicznaPlugin.Log?.LogInfo($"Materiały 4113: {nm} błędy {probN}, poprawione {fixN}, celowe {noteN}, zostało {openN}{(w.Length > 0 ? " | " + w : "")}");
            }
            MagiaRunicznaPlugin.Log?.LogInfo($"Materiały 4113: sprawdzone {Checked}, błędy {Problems}, poprawione {Fixed}, celowe {meant}, zostało {open}");
        }
        private static string Walk(GameObject go, string id, out int err, out int fix, out int meant, out int open) {
            open = 0; meant = 0; fix = 0; err = 0;
            var note = new StringBuilder();
            // Renderers on inactive children are included; particle renderers are skipped.
            var rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++) {
                var r = rs[i];
                if (r == null || r is ParticleSystemRenderer) continue;
                Checked++;
                var mat = r.sharedMaterial;
                // A missing material, shader or texture yields the name brak, which Intentional
                // treats as no texture.
                var shader = mat != null && mat.shader != null ? mat.shader.name : "brak";
                var tex = "brak";
                if (mat != null && mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null) tex = mat.GetTexture("_MainTex").name;
                var colMain = mat != null && mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white;
                var em = Color.black;
                if (mat != null && mat.HasProperty("_EmissionColor")) em = mat.GetColor("_EmissionColor");
                var reason = Intentional(id, r.gameObject.name, shader, tex);
                // An intended exception skips every other check; its note is appended only while
                // the text is under 240 characters.
                if (reason != null) { meant++; if (note.Length < 240) note.Append(r.gameObject.name).Append("=").Append(reason).Append("; "); continue; }
                // A snow shader on a prefab whose id contains Lampka, or on a part whose name
                // contains czesc, has its renderer disabled and counts as one error and one fix.
                // Any other snow shader falls through to the checks below.
                if (shader.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
                    if (id.IndexOf("Lampka", StringComparison.OrdinalIgnoreCase) >= 0 || (r.gameObject.name ?? "").IndexOf("czesc", StringComparison.OrdinalIgnoreCase) >= 0) {
                        r.enabled = false; err++; fix++; continue;
                    }
                // The three checks below are exclusive and tried in this order. The first and last
                // apply only to objects with a Piece component whose material KeepLook does not
                // keep.
                var stdDrift = shader == "Standard" || shader == "Hidden/InternalErrorShader";
                var pieceObj = go.GetComponent<Piece>() != null;
                // Emission counts as overbright when any channel exceeds 1 or all three exceed
                // 0.85.
                bool dirtyGlow = em.r > 1f || em.g > 1f || em.b > 1f || (em.r > 0.85f && em.g > 0.85f && em.b > 0.85f);
                if (pieceObj && stdDrift && mat != null && !MagiaPieceAudit418.KeepLook(mat.name, r.gameObject.name)) {
                    err++;
                    // When KeepTexSwap returns a material, it replaces the shared one; otherwise
                    // the error stays open.
                    var km = MagiaPieceAudit418.KeepTexSwap(mat);
                    if (km != null) { r.sharedMaterial = km; fix = fix + 1; } else open = open + 1;
                } else if (dirtyGlow && mat != null && mat.HasProperty("_EmissionColor")) {
                    err++;
                    // A copy is edited so the shared material is not altered, and emission is
                    // scaled so its largest channel becomes 0.45. Example: (2, 1, 0.5) gives k
                    // 0.225 and emission (0.45, 0.225, 0.1125).
                    var em2 = new Material(mat);
                    float m = Mathf.Max(0.001f, Mathf.Max(em.r, Mathf.Max(em.g, em.b)));
                    float k = 0.45f / m;
                    em2.SetColor("_EmissionColor", new Color(em.r * k, em.g * k, em.b * k, 1f));
                    r.sharedMaterial = em2;
                    fix++;
                } else {
                    // Legacy, Sprites or Unlit shaders are only reported as open, not changed; the
                    // note grows only while it is under 400 characters.
                    var drift = shader.StartsWith("Legacy", StringComparison.Ordinal)
                        || shader.IndexOf("Sprites", StringComparison.Ordinal) >= 0
                        || (shader.IndexOf("Unlit", StringComparison.Ordinal) >= 0);
                    if (pieceObj && drift && mat != null && !MagiaPieceAudit418.KeepLook(mat.name, r.gameObject.name)) { err++; open++; if (note.Length < 400) note.Append(r.gameObject.name).Append(" shader ").Append(shader).Append(" bez powodu; "); }
                }
            }
            return note.ToString();
        }
        /// <summary>
        /// Lista celowych wyjątków od audytu shaderów.
        /// </summary>
        internal static string Intentional(string id, string obj, string shader, string tex) {
            // Matching uses ordinal substrings of the prefab id and object name joined by a space,
            // with a null shader treated as empty. Rules are tried in order and the first match
            // returns its reason. Example: MagiaRuniczna_KragRuniczny with KragRunyPodest945 and
            // an Alpha Blended shader matches the third rule.
            string key = id + " " + obj;
            if ((key.IndexOf("Skorupa", StringComparison.Ordinal) >= 0 || key.IndexOf("Jadro", StringComparison.Ordinal) >= 0 || key.IndexOf("Halo", StringComparison.Ordinal) >= 0)
                && (shader ?? "").IndexOf("Sprites/Default", StringComparison.Ordinal) >= 0) return "kula lampki, kolor ustawia skrypt, gra nie ma shadera cząsteczek";
            if ((key.IndexOf("Oltarz", StringComparison.Ordinal) >= 0 || key.IndexOf("KragRuniczny", StringComparison.Ordinal) >= 0)
                && (shader ?? "").IndexOf("VertexLit", StringComparison.Ordinal) >= 0) return "własna tekstura ołtarza albo kręgu";
            if (key.IndexOf("KragRuny", StringComparison.Ordinal) >= 0
                && (shader ?? "").IndexOf("Alpha Blended", StringComparison.Ordinal) >= 0) return "przezroczyste kwadraty run na podeście";
            // The last rule requires a real texture name, so brak or an empty name does not count.
            if ((shader ?? "").IndexOf("Legacy", StringComparison.Ordinal) >= 0 && !string.IsNullOrEmpty(tex) && tex != "brak"
                && (key.IndexOf("Oltarz", StringComparison.Ordinal) >= 0 || key.IndexOf("Krag", StringComparison.Ordinal) >= 0)) return "własna tekstura na starym shaderze";
            return null;
        }
    }
}
