/*
 * Provides a per-instance look component and the static rules for ten rock and hive decorations
 * labelled A to J. The component dims renderers when asked to. In both Awake and Start it swaps
 * material instance copies on the "Bryla" child back to the shared Body materials. In Update it
 * switches a sparks object on or off by camera distance. The rules class holds the model table,
 * name matching, material roles, geometry and fade helpers, and a seeded planner that appends
 * group spots to a shared list. SelfTest runs the helpers on fixed cases, then runs Plan across
 * many zones with a biome flag forced and afterwards restored.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna {

    public class MagiaKraina4209Look : MonoBehaviour {

        /// <summary>
        /// Object toggled by Update. When null at Awake the component disables itself, and it is
        /// set to null after any Update exception, which stops later distance checks.
        /// </summary>
        public GameObject Sparks;
        public bool Dim;
        /// <summary>
        /// Expected to match Bryla's sharedMaterials slot for slot; if the lengths differ, Shared
        /// changes nothing.
        /// </summary>
        public Material[] Body;

        /// <summary>
        /// Time.time of the next distance check; Awake adds a random offset of up to 0.7 s so many
        /// instances do not all check on the same frame.
        /// </summary>
        private float _next;
        /// <summary>
        /// Last state written to Sparks, fed back into SparksOn so the on and off thresholds
        /// differ.
        /// </summary>
        private bool _on;
        /// <summary>
        /// Static, so the diagnostic warning is written for the first repair in the whole process
        /// only; later repairs are just counted.
        /// </summary>
        private static bool s_diag;

        /// <summary>
        /// Counts renderers repaired across all instances, incremented once per Shared call that
        /// changed at least one slot.
        /// </summary>
        internal static int Restored;

        private void Awake() {
            try {
                Shared("Awake");
                // Dimming runs before the Sparks check, so a dark model is dimmed even without
                // sparks; the true argument includes inactive children.
                if (Dim) {
                    foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
                        MagiaKraina4209Skaly.ApplyDim(r);
                }
                _next = Time.time + UnityEngine.Random.value * 0.7f;
                // A disabled component gets no Update calls, so models without sparks never pay
                // for the distance check.
                if (Sparks == null) enabled = false;
            } catch (Exception ex) { MagiaLog.Site("Kraina4209.Look.Awake", ex); }
        }

        /// <summary>
        /// Repeats the repair after Awake; the when tag in the log records which pass found the
        /// copy. Errors are logged per site, not rethrown.
        /// </summary>
        private void Start() { try { Shared("Start"); } catch (Exception ex) { MagiaLog.Site("Kraina4209.Look.Start", ex); } }

        // Kopie materiałów trzonu („… (Instance)”) wracają do wspólnych materiałów z Body.
        private void Shared(string when) {
            // Nothing to restore without a Body list or a Bryla child that has a MeshRenderer.
            if (Body == null || Body.Length == 0) return;
            var trzon = transform.Find("Bryla");
            var mr = trzon != null ? trzon.GetComponent<MeshRenderer>() : null;
            if (mr == null) return;
            // The array is edited locally and written back in one assignment only if a slot
            // changed.
            var mats = mr.sharedMaterials;
            if (mats == null || mats.Length != Body.Length) return;
            bool repaired = false;
            string copy = null;
            for (int i = 0; i < mats.Length; i++) {
                // Slots that are empty, have no Body entry, or already share the Body material are
                // left alone.
                if (mats[i] == null || Body[i] == null || mats[i] == Body[i]) continue;
                // A differing material counts as a copy only if its name contains " (Instance)";
                // other substitutes stay in place.
                if (!MagiaKraina4209SkalyRules.IsInstanceCopy(mats[i].name)) continue;
                if (copy == null) copy = mats[i].name;
                // A copy whose name carries _MR4186bezSniegu, e.g. "MR4209_skala
                // (Instance)_MR4186bezSniegu", gets NoSnow(Body[i]), so the no-snow variant
                // survives the repair; other copies get Body[i] directly.
                mats[i] = (mats[i].name ?? "").IndexOf("_MR4186bezSniegu",
                    StringComparison.Ordinal) >= 0
                    ? MagiaKraina4186BezSniegu.NoSnow(Body[i]) : Body[i];
                repaired = true;
            }
            if (!repaired) return;
            mr.sharedMaterials = mats;
            Restored++;
            // Everything below runs once per process and only gathers text for the warning.
            if (s_diag) return;
            s_diag = true;
            string primary = "?";
            try {
                // Looks up the prefab by this object's name and reports the first material on its
                // Bryla child. The value stays "?" if the lookup fails and becomes "brak" if the
                // prefab has no first material.
                var prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
                var pt = prefab != null ? prefab.transform.Find("Bryla") : null;
                var pm = pt != null ? pt.GetComponent<MeshRenderer>() : null;
                if (pm != null) { var pma = pm.sharedMaterials;
                    primary = pma != null && pma.Length > 0 && pma[0] != null ? pma[0].name : "brak"; }
            } catch (Exception ex) { MagiaLog.Site("Kraina4209.Look.Diag", ex); }
            var comps = new System.Text.StringBuilder();
            // Stops appending once the text reaches 300 characters, so the last name can push it
            // slightly past that.
            foreach (var c in GetComponents<Component>())
                if (c != null && comps.Length < 300) comps.Append(c.GetType().Name).Append(' ');
            MagiaRunicznaPlugin.Log?.LogWarning(
                "[Kraina 4209] diagnoza 0.42.212: kopia materiału „" + copy +
                "” na " + gameObject.name + " (wykryta w " + when + ", prefab ma „" + primary +
                "”, składniki: " + comps.ToString().Trim() + ") – przywrócony wspólny " +
                "materiał; kolejne bez wpisu");
        }

        // Iskry tylko w pobliżu gracza, jak Torch vanilla.
        private void Update() {
            if (Sparks == null || Time.time < _next) return;
            // Re-arms the throttle before the try, so a failing check still waits SparkCheck
            // seconds before the next one.
            _next = Time.time + MagiaKraina4209SkalyRules.SparkCheck;
            try {
                var cam = Utils.GetMainCamera();
                if (cam == null) return;
                // Hysteresis example: the sparks turn on within 28 m and stay on until the camera
                // is beyond 30 m, so standing near 28 m does not make them flicker.
                bool on = MagiaKraina4209SkalyRules.SparksOn(
                    Vector3.Distance(cam.transform.position, transform.position), _on);
                // SetActive is called only on a state change.
                if (on != _on) { _on = on; Sparks.SetActive(on); }
            } catch (Exception ex) { MagiaLog.Site("Kraina4209.Look.Update", ex); Sparks = null; }
        }
    }

    /// <summary>
    /// Constants, the model table, pure helper functions, the spot planner and its self-test.
    /// Nothing here keeps mutable state.
    /// </summary>
    internal static class MagiaKraina4209SkalyRules {

        internal const string LogPrefix   = "[Kraina 4209] ";
        internal const string PrefabPrefix = "MR4209_Kraina_";
        internal const string ResPrefix    = "MagiaRuniczna.Kraina4209.";
        internal const string SpotPrefix   = "4209_";
        internal const int    Salt         = 4209;

        internal const float EmitGlow = 0.9f;
        internal const float EmitDim = 0.22f;
        internal const float BeamAlpha = 0.1f;
        internal const float BeamEmit = 0.45f;
        internal const int   SparkMax = 6;
        internal const float SparkRate = 1.5f;
        /// <summary>
        /// Turn-on distance; SparksOn allows a further 2 m before turning off.
        /// </summary>
        internal const float SparkDist = 28f;
        internal const float SparkCheck = 0.7f;
        internal const float LodBeam = 0.05f;
        internal const float LodCull = 0.012f;
        internal const float SlabAlpha = 0.55f;
        internal const float SlabEmit = 0.6f;
        internal const float TwoEmit = 0.3f;
        internal const float LightIntensity = 1.4f;
        internal const float LightUp = 0.3f;
        internal const float LightDistance = 45f;
        internal const float LightFlicker = 0.04f;
        internal const float BeamFadeIn = 0.12f;
        internal const float BeamEmitSoft = 0.35f;

        /// <summary>
        /// Shorthand for table rows; sparks default to on and dim to off.
        /// </summary>
        static Model M(string id, string file, string pl, string en,
                   float align, float h, bool sparks = true, bool dim = false) => new Model {
                Id = id, File = file, Pl = pl, En = en, Align = align, Height = h,
                Sparks = sparks, Dim = dim };
        /// <summary>
        /// All derived names come from Id or File. For "A": Prefab "MR4209_Kraina_A", Res
        /// "MagiaRuniczna.Kraina4209.A_zab_slup.glb", Token "mr4209_a", SpotId "4209_A".
        /// </summary>
        internal sealed class Model {
            internal string Id, File, Pl, En;
            internal bool Dim;
            internal float Align, Height;
            internal bool Sparks;
            internal string Prefab => PrefabPrefix + Id;
            internal string Res    => ResPrefix + File + ".glb";
            internal string Token  => "mr4209_" + Id.ToLowerInvariant();
            internal string SpotId => SpotPrefix + Id;
        }

        /// <summary>
        /// Plan picks rows by index from a random draw, so reordering or adding rows changes which
        /// model lands at a planned spot. Only E has sparks off and dim on, and SelfTest requires
        /// exactly ten rows.
        /// </summary>
        internal static readonly Model[] All = new[] {
            M("A", "A_zab_slup",     "Skalny ząb ze słupem światła", "Rock tooth with a light beam",  0.2f, 3.4f, true),
            M("B", "B_babki",        "Skała z unoszącymi się bańkami", "Rock with floating bubbles",  0.5f, 1.6f, true),
            M("C", "C_kepa",         "Kępa kamieni z blaskiem",       "Glowing stone cluster",        0.8f, 0.5f, true),
            M("D", "D_ul_swiecacy",  "Świecący ul",                   "Glowing hive plant",           0,    1.4f, true),
            M("E", "E_ul_ciemny",    "Ciemny ul",                     "Dark hive plant",              0,    1.4f, false, true),
            M("F", "F_luk_snop",     "Skalny pierścień ze snopem",    "Rock ring with a light shaft", 0.2f, 2.3f, true),
            M("G", "G_iglica_zyla",  "Iglica ze świecącą żyłą",       "Spire with a glowing vein",    0,    4.2f, true),
            M("H", "H_rozszczepiony", "Rozszczepiony głaz",           "Split boulder",                0.4f, 1.7f, true),
            M("I", "I_krysztaly",    "Kępa świecących kryształów",    "Glowing crystal cluster",      0.7f, 1.1f, true),
            M("J", "J_plyta_krag",   "Płyta z kręgiem blasku",        "Slab with a glowing ring",     1.0f, 0.4f, true)
        };

        /// <summary>
        /// RGB channels in descending order; SelfTest rejects the colour otherwise.
        /// </summary>
        internal static readonly float[] Warm = { 1.00f, 0.55f, 0.14f };
        internal static readonly float[] WarmDark = { 0.55f, 0.30f, 0.08f };
        internal static readonly string[] SparkDonors = {
            "piece_groundtorch_wood", "piece_groundtorch", "piece_walltorch",
            "fire_pit", "piece_brazierfloor01", "Torch" };
        /// <summary>
        /// Order matters: IsSpark returns the first key found, so a name containing both words
        /// reports "spark".
        /// </summary>
        internal static readonly string[] SparkKeys = { "spark", "ember" };
        internal static bool HasDetail(string id) => Array.IndexOf(DetailIds, id) >= 0;

        /// <summary>
        /// C and J get two crystals; every other id gets three.
        /// </summary>
        internal static int CrystalCount(string id) => id == "C" || id == "J" ? 2 : 3;
        /// <summary>
        /// Repeats 0.14, 0.18, 0.22 as i % 3 runs through 0, 1, 2.
        /// </summary>
        internal static float CrystalScale(int i) => 0.14f + 0.04f * (i % 3);

        internal const  float DefChance = 0.06f;
        internal const  int   GroupMin = 1, GroupMax = 3;
        internal const double GroupRadius = 7.0, MinGap = 3.5, MinY = 31.0;

        /// <summary>
        /// Uses a wider threshold while already on, which keeps the state steady near the edge.
        /// </summary>
        internal static bool SparksOn(float dist, bool wasOn) =>
            wasOn ? dist <= SparkDist + 2f : dist <= SparkDist;

        /// <summary>
        /// True when either wrap mode is non-zero.
        /// </summary>
        internal static bool NeedsRepeatCopy(int wrapU, int wrapV) => wrapU != 0 || wrapV != 0;

        internal static bool LinearTexProp(string prop) =>
            prop == "_BumpMap" || prop == "_MetallicGlossMap" || prop == "_MetallicTex" || prop == "_ParallaxMap";

        /// <summary>
        /// Rejects null or empty names, the error shader, any name containing "Snow Mesh", and any
        /// name starting with "Standard".
        /// </summary>
        internal static bool RockShaderOk(string shader) =>
            !string.IsNullOrEmpty(shader) && shader != "Hidden/InternalErrorShader" &&
            shader.IndexOf("Snow Mesh", StringComparison.Ordinal) < 0 &&
            !shader.StartsWith("Standard", StringComparison.Ordinal);

        // Oś, wzdłuż której bryła jest płaska (-1: żadna).
        internal static int FlatAxis(float x, float y, float z) {
            // A shape is flat when its smallest extent is at most 5% of its largest. Ties favour
            // y, then x, then z. Example: (1.7, 0.5, 1.7) gives 0.5 > 0.085, so -1; (0.7, 0, 0.7)
            // gives 1.
            float max = Math.Max(x, Math.Max(y, z));
            if (max <= 0.01f) return -1;
            float min = Math.Min(x, Math.Min(y, z));
            if (min > 0.05f * max) return -1;
            if (min == y) return 1;
            if (min == x) return 0;
            return 2;
        }

        /// <summary>
        /// Smoothstep of r, then (1 - s)^1.5: 1 at the centre and 0 from r = 1 outward. Example: r
        /// = 0.5 gives s = 0.5 and a fade of about 0.354.
        /// </summary>
        internal static float DiscFade(float r) {
            if (r >= 1f) return 0f;
            if (r <= 0f) return 1f;
            float s = r * r * (3f - 2f * r);
            return (float)Math.Pow(1f - s, 1.5);
        }

        /// <summary>
        /// Zero at both ends. A smoothstep fade-in over the first BeamFadeIn of t is multiplied by
        /// (1 - t)^1.6. Example: t = 0.06 gives k = 0.5, fadeIn 0.5, times about 0.906, so about
        /// 0.453.
        /// </summary>
        internal static float BeamFade(float t) {
            if (t <= 0f || t >= 1f) return 0f;
            float k = t / BeamFadeIn;
            float fadeIn = k >= 1f ? 1f : k * k * (3f - 2f * k);
            return fadeIn * (float)Math.Pow(1f - t, 1.6);
        }

        /// <summary>
        /// Fixed-case checks used only by SelfTest; they also require at least three rock donors
        /// with "Rock_3" first.
        /// </summary>
        private static bool RockDiscOk() {
            if (RockDonors.Length < 3 || RockDonors[0] != "Rock_3" || !RockShaderOk("Custom/StaticRock") ||
                RockShaderOk("Standard") || RockShaderOk(null) || RockShaderOk("Valheim/Snow Mesh")) return false;
            if (FlatAxis(0.7f, 0f, 0.7f) != 1 || FlatAxis(0f, 0.66f, 0.66f) != 0 ||
                FlatAxis(1.7f, 0.5f, 1.7f) != -1 || FlatAxis(0f, 0f, 0f) != -1) return false;
            return DiscFade(0f) == 1f && DiscFade(1f) == 0f && DiscFade(1.414f) == 0f &&
                   DiscFade(0.3f) > DiscFade(0.7f) && DiscFade(0.95f) < 0.05f;
        }

        internal static bool SoftGlowMat(string mat) => mat == "szczelina";
        internal static bool RingGlowMat(string mat) => mat == "poswiata";

        // Oś najcieńsza (-1: bryła nie jest cienka).
        internal static int ThinAxis(float x, float y, float z) {
            float max = Math.Max(x, Math.Max(y, z));
            if (max <= 0.01f) return -1;
            float min = Math.Min(x, Math.Min(y, z));
            if (min >= 0.2f * max) return -1;
            if (min == x) return 0;
            if (min == y) return 1;
            return 2;
        }

        /// <summary>
        /// Same shape as DiscFade with exponent 1.3; t at or below 0 gives full strength.
        /// </summary>
        internal static float RingFade(float t) {
            if (t <= 0f) return 1f;
            if (t >= 1f) return 0f;
            float s = t * t * (3f - 2f * t);
            return (float)Math.Pow(1f - s, 1.3);
        }

        /// <summary>
        /// Clamps the projection into [lo, hi]; for example lo 2, hi 6, proj 1 gives 2.
        /// </summary>
        internal static float BeamSource(float lo, float hi, float proj) {
            if (proj < lo) return lo;
            if (proj > hi) return hi;
            return proj;
        }

        /// <summary>
        /// Two-sided only if the source sits more than 10% of the span inside both ends. For -3 to
        /// 3 the margin is 0.6, so src 0 passes; src 2 on 2 to 6 fails.
        /// </summary>
        internal static bool BeamTwoSided(float lo, float hi, float src) {
            float margin = (hi - lo) * 0.1f;
            return src > lo + margin && src < hi - margin;
        }

        /// <summary>
        /// Distance from the source divided by the longer side, clamped to 1. Example: s 4, src 2,
        /// range 2 to 6 gives len 4 and t 0.5. A zero-length span returns 0.
        /// </summary>
        internal static float BeamT(float s, float src, float lo, float hi) {
            float len = Math.Max(hi - src, src - lo);
            if (len < 0.0001f) return 0f;
            float t = Math.Abs(s - src) / len;
            return t > 1f ? 1f : t;
        }

        /// <summary>
        /// 2% of the largest size, clamped to [0.012, 0.045], then capped at 5% of the smallest.
        /// Example: (2.9, 0.45) gives 0.058, clamped to 0.045, then capped to 0.0225.
        /// </summary>
        internal static float JitterAmp(float maxSize, float minSize) {
            float amp = maxSize * 0.02f;
            amp = amp < 0.012f ? 0.012f : amp > 0.045f ? 0.045f : amp;
            float limit = minSize * 0.05f;
            return amp > limit ? limit : amp;
        }

        /// <summary>
        /// Each offset is amp times a sum of two sines weighted 0.6 and 0.4, so no component
        /// exceeds amp. The result depends only on position and seed, so identical coordinates
        /// always get identical offsets.
        /// </summary>
        internal static void Jitter(float x, float y, float z, int seed, float amp,
                                    out float dx, out float dy, out float dz) {
            float ph = seed * 0.6180339f;
            dx = amp * (float)(Math.Sin(3.1 * x + 1.7 * y + 2.3 * z + ph) * 0.6 + Math.Sin(7.3 * y - 5.1 * z + 2f * ph) * 0.4);
            dy = amp * (float)(Math.Sin(2.7 * y + 3.9 * z - 1.3 * x + 3f * ph) * 0.6 + Math.Sin(6.1 * x + 4.7 * z - ph) * 0.4);
            dz = amp * (float)(Math.Sin(3.5 * z - 2.1 * x + 1.9 * y + 5f * ph) * 0.6 + Math.Sin(5.3 * x - 6.7 * y + 4f * ph) * 0.4);
        }

        // Najwyższe wierzchołki zwrócone w górę, co najmniej minDist od siebie.
        internal static int[] PickSpots(float[] x, float[] y, float[] z, float[] ny, int count, float minDist) {
            var up = new List<int>();
            for (int i = 0; i < y.Length; i++)
                if (ny[i] >= 0.55f) up.Add(i);
            up.Sort((p, q) => {
                int byY = y[q].CompareTo(y[p]);
                return byY != 0 ? byY : p.CompareTo(q);
            });
            var picked = new List<int>();
            foreach (int i in up) {
                if (picked.Count >= count) break;
                bool free = true;
                foreach (int j in picked) {
                    float dx = x[i] - x[j], dy = y[i] - y[j], dz = z[i] - z[j];
                    if (dx * dx + dy * dy + dz * dz < minDist * minDist) { free = false; break; }
                }
                if (free) picked.Add(i);
            }
            return picked.ToArray();
        }

        internal static bool TwoSidedGlowMat(string mat) => mat == "rdzen";
        /// <summary>
        /// Every id except null and "E" gets a light.
        /// </summary>
        internal static bool HasLight(string id) => id != null && id != "E";

        /// <summary>
        /// 3.5 plus size, clamped to [4, 8]; size 2 gives 5.5.
        /// </summary>
        internal static float LightRange(float size) {
            float range = 3.5f + size;
            if (range < 4f) return 4f;
            if (range > 8f) return 8f;
            return range;
        }

        /// <summary>
        /// Fixed-case checks for the two-sided glow, light and range rules, run from SelfTest.
        /// </summary>
        private static bool Ok216() {
            if (!TwoSidedGlowMat("rdzen") || TwoSidedGlowMat("krysztal") || TwoSidedGlowMat("szczelina")) return false;
            if (HasLight("E") || !HasLight("I") || !HasLight("F") || HasLight(null)) return false;
            if (LightRange(0f) != 4f || LightRange(10f) != 8f || Math.Abs(LightRange(2f) - 5.5f) > 1e-06f) return false;
            if (LightDonors.Length < 2) return false;
            return true;
        }

        /// <summary>
        /// Fixed-case checks for thin axes, ring fade, beam helpers, detail ids, jitter and spot
        /// picking.
        /// </summary>
        private static bool Ok215() {
            if (!SoftGlowMat("szczelina") || SoftGlowMat("krysztal") || SoftGlowMat("Kraina_swiatlo") ||
                !RingGlowMat("poswiata") || RingGlowMat("krag")) return false;
            if (ThinAxis(0.2f, 1.5f, 1.3f) != 0 || ThinAxis(1.7f, 0.5f, 1.7f) != -1 ||
                ThinAxis(6f, 0.76f, 0.76f) != 1 && ThinAxis(6f, 0.76f, 0.76f) != 2) return false;
            if (RingFade(0f) != 1f || RingFade(1f) != 0f || !(RingFade(0.3f) > RingFade(0.7f)) ||
                !(RingFade(0.95f) < 0.05f)) return false;
            if (BeamSource(2f, 6f, 1f) != 2f || BeamSource(-3f, 3f, 0.1f) != 0.1f ||
                BeamTwoSided(2f, 6f, 2f) || !BeamTwoSided(-3f, 3f, 0f)) return false;
            if (BeamT(-3f, 0f, -3f, 3f) != 1f || BeamT(3f, 0f, -3f, 3f) != 1f || BeamT(0f, 0f, -3f, 3f) != 0f ||
                Math.Abs(BeamT(4f, 2f, 2f, 6f) - 0.5f) > 1e-05f) return false;
            if (HasDetail("I") || HasDetail("D") || HasDetail("E") || !HasDetail("A") || !HasDetail("J") ||
                DetailIds.Length != 7) return false;
            float ax, ay, az, bx, by, bz;
            // Two identical calls must give bit-identical offsets no larger than the 0.05
            // amplitude.
            Jitter(0.3f, 1.2f, -0.4f, 7, 0.05f, out ax, out ay, out az);
            Jitter(0.3f, 1.2f, -0.4f, 7, 0.05f, out bx, out by, out bz);
            if (ax != bx || ay != by || az != bz ||
                Math.Abs(ax) > 0.050001f || Math.Abs(ay) > 0.050001f || Math.Abs(az) > 0.050001f) return false;
            if (JitterAmp(0.1f, 1f) != 0.012f || JitterAmp(10f, 10f) != 0.045f ||
                Math.Abs(JitterAmp(2.9f, 0.45f) - 0.0225f) > 1e-06f) return false;
            int[] picked = PickSpots(new[] { 0f, 0.05f, 1f, 2f }, new[] { 2f, 1.9f, 1.5f, 3f }, new float[4],
                new[] { 1f, 1f, 0.9f, 0.2f }, 3, 0.3f);
            return picked.Length == 2 && picked[0] == 0 && picked[1] == 2;
        }

        /// <summary>
        /// Longer than 0.05 and at least 1.5 times the width: (2, 0.4) passes, (0.2, 1.2) fails.
        /// </summary>
        internal static bool IsBeamShape(float length, float width) => length > 0.05f && length >= 1.5f * width;

        /// <summary>
        /// Matches the marker anywhere in the name, so text appended after " (Instance)" still
        /// counts as a copy.
        /// </summary>
        internal static bool IsInstanceCopy(string matName) =>
            matName != null && matName.IndexOf(" (Instance)", StringComparison.Ordinal) >= 0;

        /// <summary>
        /// Case-insensitive by lowercasing; a null name is treated as empty and returns null.
        /// </summary>
        internal static string IsSpark(string psName) {
            string low = (psName ?? "").ToLowerInvariant();
            foreach (var key in SparkKeys)
                if (low.Contains(key)) return key;
            return null;
        }

        internal static readonly string[] DetailIds = { "A", "B", "C", "F", "G", "H", "J" };

        internal static readonly string[] RockDonors = {
            "Rock_3", "Rock_4", "rock4_forest", "rock1", "RockFinger", "rock2_heath" };
        internal static readonly float[] RockFlat = { 0.42f, 0.39f, 0.35f };
        internal static readonly float[] LeafFlat = { 0.30f, 0.40f, 0.18f };

        internal static readonly string[] LightDonors = {
            "piece_groundtorch_mist", "piece_groundtorch_wood", "piece_groundtorch",
            "piece_walltorch", "fire_pit" };

        /// <summary>
        /// Unknown or null names map to Brak. "krag" counts as Blask while "poswiata" counts as
        /// Snop.
        /// </summary>
        internal enum Rola { Brak, Skala, Lisc, Blask, Snop }
        internal static Rola RolaOf(string mat) {
            switch (mat ?? "") {
                case "Kraina_skala":
                case "ul_korpus":         return Rola.Skala;
                case "lisc":              return Rola.Lisc;
                case "szczelina":
                case "zyla":
                case "krag":
                case "Kraina_swiatlo":
                case "rysa_mocna":
                case "ul_swiatlo":
                case "rdzen":
                case "krysztal":          return Rola.Blask;
                case "slup_polprzezr":
                case "snop_polprzezr":
                case "smuga":
                case "poswiata":
                case "blask_slaby":
                    return Rola.Snop;
                default:                 return Rola.Brak;
            }
        }

        // ───────────────────────────── dopasowanie ─────────────────────────────

        internal static Model Find(string name) {
            if (string.IsNullOrEmpty(name)) return null;
            // After Orig, everything from the first '(' onward is cut, so a name such as
            // "MR4209_Kraina_C(Clone)" becomes id "C". Either the prefab prefix or the spot prefix
            // is accepted, and the rest must equal a table Id exactly.
            string s = MagiaMlotek4209Rules.Orig(name);
            int clone = s.IndexOf('(');
            if (clone >= 0) s = s.Substring(0, clone);
            string id = null;
            if (s.StartsWith(PrefabPrefix, StringComparison.Ordinal))      id = s.Substring(PrefabPrefix.Length);
            else if (s.StartsWith(SpotPrefix, StringComparison.Ordinal)) id = s.Substring(SpotPrefix.Length);
            if (id == null) return null;
            foreach (var m in All) if (m.Id == id) return m;
            return null;
        }

        internal static bool IsSpot(string id) => id != null && id.StartsWith(SpotPrefix, StringComparison.Ordinal);

        // ───────────────────────────── rozkład ─────────────────────────────

        internal static int Plan(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> spots,
                               float chance) {
            if (spots == null || chance <= 0f) return 0;
            var r = new Rng(seed, zx, zz);
            // The first draw decides whether this zone gets a group at all.
            if (r.U() >= chance) return 0;
            // Zones are 64 m apart and the group centre moves up to 25 m either way. Example: zx
            // 140 puts gx in [8935, 8985).
            double gx = zx * 64.0 + (r.U() - 0.5) * 50.0, gz = zz * 64.0 + (r.U() - 0.5) * 50.0;
            // Gives 1 to 3; for example U 0.7 gives 1 + (int)2.1 = 3.
            int count = GroupMin + (int)(r.U() * (GroupMax - GroupMin + 1));
            if (count > GroupMax) count = GroupMax;
            int before = spots.Count;
            // A try counts whether or not it succeeds, so the loop stops after count × 5 tries
            // even if fewer spots fit.
            for (int i = 0, tries = 0; i < count && tries < count * 5; tries++) {
                double ang = r.U() * 2.0 * Math.PI;
                // Only the very first try uses the centre; after a rejection, even the first spot
                // is placed on a 2 to 7 m ring.
                double rad = i == 0 && tries == 0 ? 0.0 : 2.0 + (GroupRadius - 2.0) * r.U();
                double x = gx + Math.Cos(ang) * rad, z = gz + Math.Sin(ang) * rad;
                // All draws for a try happen before the checks, so rejected tries use as many
                // draws as accepted ones; the modulo keeps the index in range.
                var m = All[(int)(r.U() * All.Length) % All.Length];
                float yaw = (float)(r.U() * 360.0), scale = (float)(0.85 + 0.30 * r.U());

                // Skipping here leaves i unchanged while the loop header still counts the try.
                if (!MagiaKraina4178BiomRules.IsKraina(seed, x, z)) continue;
                bool close = false;
                for (int j = 0; j < spots.Count; j++) {
                    var q = spots[j];
                    double qx = q.X - x, qz = q.Z - z;
                    // Squared comparison against MinGap² = 12.25, checked against every spot in
                    // the list, including those from other zones.
                    if (qx * qx + qz * qz < MinGap * MinGap) { close = true; break; }
                }
                if (close) continue;
                spots.Add(new MagiaKraina4179PlaceRules.Spot {
                    Id = m.SpotId, X = x, Z = z, Yaw = yaw, Scale = scale, Sink = 0.08f,
                    Align = m.Align });
                i++;
            }
            return spots.Count - before;
        }

        /// <summary>
        /// Deterministic stream per (seed, zx, zz), so the same zone always gets the same plan.
        /// Negative ints wrap when cast to ulong; unchecked lets the multiplications overflow.
        /// </summary>
        private sealed class Rng {
            private ulong _s;

            internal Rng(int seed, int zx, int zz) {
                unchecked {
                    _s = (ulong)seed * 11400714819323198485UL ^ (ulong)zx * 13787848793156543929UL ^
                         (ulong)zz * 10723151780598845931UL ^ 15215984302004070861UL;
                }
            }

            /// <summary>
            /// Advances the state by a constant, scrambles it with xor-shifts and multiplications,
            /// and scales the top bits into a fraction used as a uniform draw below 1.
            /// </summary>
            internal double U() {
                unchecked {
                    _s += 11400714819323198485UL;
                    ulong v = _s;
                    v = (v ^ (v >> 30)) * 13787848793156543929UL;
                    v = (v ^ (v >> 27)) * 10723151780598845931UL;
                    return ((v ^ (v >> 31)) >> 11) / 9007199254740992.0;
                }
            }
        }

        // ───────────────────────────── sanity ─────────────────────────────
        internal static bool SelfTest(out string why) {
            why = "";

            var tokens = new HashSet<string>();
            foreach (var m in All) {
                // Ids must be unique, and prefab, clone and spot names must all resolve back to
                // the same model.
                if (!tokens.Add(m.Id) || Find(m.Prefab) != m ||
                    Find(MagiaMlotek4209Rules.Clone(m.Prefab) + "(Clone)") != m ||
                    Find(m.SpotId) != m) { why = "model " + m.Id; return false; }
                if (!m.Res.EndsWith(".glb", StringComparison.Ordinal) || string.IsNullOrEmpty(m.Pl) || string.IsNullOrEmpty(m.En)) { why = "zasób " + m.Id; return false; }
                if (m.Prefab.StartsWith("MR4177_Kraina_", StringComparison.Ordinal)) { why = "przedrostek jak dawne ozdoby"; return false; }
            }
            // Off to on at 27 m but not at 29 m; on stays on at 29 m and turns off at 31 m.
            if (!SparksOn(SparkDist - 1f, false) || SparksOn(SparkDist + 1f, false) ||
                !SparksOn(SparkDist + 1f, true) || SparksOn(SparkDist + 3f, true)) {
                why = "iskry / LOD / gęstość (0.42.210)"; return false;
            }
            if (IsSpark("Embers") != "ember" || IsSpark("sparks_small") != "spark" || IsSpark("flames") != null ||
                IsSpark(null) != null ||
                !IsInstanceCopy("MR4209_skala (Instance)") ||
                !IsInstanceCopy("MR4209_skala (Instance)_MR4186bezSniegu") ||
                IsInstanceCopy("MR4209_skala") ||
                IsInstanceCopy(null) ||
                !NeedsRepeatCopy(1, 0) || !NeedsRepeatCopy(0, 1) || NeedsRepeatCopy(0, 0) ||
                !LinearTexProp("_BumpMap") || LinearTexProp("_MainTex") ||
                BeamFade(0f) != 0f || BeamFade(1f) != 0f || !(BeamFade(0.15f) > BeamFade(0.8f)) ||
                !(BeamFade(0.8f) > 0f) || !(BeamFade(0.05f) < BeamFade(0.15f)) ||
                !IsBeamShape(2f, 0.4f) || IsBeamShape(0.2f, 1.2f) ||
                !RockDiscOk() || !Ok215() || !Ok216() ||
                Array.IndexOf(SparkDonors, "Torch") < 0 ||
                Array.IndexOf(SparkDonors, "fire_pit") < 0) {
                why = "dawcy iskier (0.42.212) / kafle, snopy (0.42.213)"; return false;
            }

            if (All.Length != 10 || Find("MR4177_Kraina_01") != null || Find("4209_Z") != null ||
                Find(null) != null) { why = "lista A–J"; return false; }
            if (RolaOf("Kraina_skala") != Rola.Skala || RolaOf("slup_polprzezr") != Rola.Snop ||
                RolaOf("krag") != Rola.Blask || RolaOf("lisc") != Rola.Lisc ||
                RolaOf("Material.001") != Rola.Brak) { why = "role materiałów"; return false; }
            if (!(Warm[0] > Warm[1] && Warm[1] > Warm[2])) { why = "kolor nie jest ciepły"; return false; }

            var p = new List<MagiaKraina4179PlaceRules.Spot>();
            p.Add(new MagiaKraina4179PlaceRules.Spot { Id = "01", X = 9000, Z = 0 });
            var one = new List<MagiaKraina4179PlaceRules.Spot>();
            one.Add(p[0]);
            // With a chance of 0 the list must come back untouched.
            if (Plan(1, 140, 0, one, 0f) != 0 || one.Count != 1) { why = "szansa 0"; return false; }
            int count = 0, zones = 0;
            // The biome flag is forced off for the scan, reset with null in finally, and then
            // checked against the saved value.
            bool prev = MagiaKraina4178BiomRules.Small206;
            try {
                MagiaKraina4178BiomRules.ForceSmall206(false);
                for (int seed = 1; seed <= 3; seed++) {
                    // Three seeds over 30 × 13 zones with chance 1. Each list starts with one spot
                    // at the zone origin, which new spots must also avoid.
                    for (int zx = 120; zx < 150; zx++) for (int zz = -6; zz <= 6; zz++) {
                        var spots = new List<MagiaKraina4179PlaceRules.Spot>() { new MagiaKraina4179PlaceRules.Spot { Id = "01", X = zx * 64.0, Z = zz * 64.0 } };
                        int n = Plan(seed, zx, zz, spots, 1f);
                        // The planner may only append.
                        if (spots[0].Id != "01" || spots.Count != 1 + n) { why = "plan zmienił wcześniejsze wpisy"; return false; }
                        for (int i = 1; i < spots.Count; i++) {
                            var cur = spots[i];
                            if (!IsSpot(cur.Id) || !MagiaKraina4178BiomRules.IsKraina(seed, cur.X, cur.Z)) { why = "wpis poza Krainą"; return false; }
                            for (int j = 0; j < i; j++) {
                                var other = spots[j];
                                double dx = cur.X - other.X, dz = cur.Z - other.Z;
                                // 12.249999 sits just under 3.5², so spots exactly 3.5 m apart
                                // pass despite rounding.
                                if (dx * dx + dz * dz < 12.249999) { why = "za blisko"; return false; }
                            }
                        }
                        if (n > GroupMax) { why = "za duża grupa"; return false; }
                        count += n; zones++;
                    }
                }
            } finally { MagiaKraina4178BiomRules.ForceSmall206(null); }
            if (MagiaKraina4178BiomRules.Small206 != prev) { why = "stan znacznika"; return false; }
            // At least one spot must be placed over the whole scan.
            if (count == 0) { why = "plan nic nie stawia"; return false; }
            why = "A–J, role materiałów, plan na końcu strefy (szansa " + DefChance.ToString("0.00") + ", grupa " + GroupMin + "–" + GroupMax + ", odstęp " + MinGap.ToString("0.0") + " m, sucho od " + MinY.ToString("0.0") + " m)";
            return true;
        }
    }
}
