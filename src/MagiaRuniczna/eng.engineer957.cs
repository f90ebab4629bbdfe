/*
 * Drives the Engineer's looping sounds, a held lightning bolt and a camera tilt. Eng957Loop is
 * attached per player through Set. It picks a looping clip for the current mode, reshapes pitch
 * and volume from the mode's parameter, and during Gromnica modes fires a spark sound on a timer
 * from LateUpdate. Eng957GromnicaBolt keeps one bolt for the local player in a static slot through
 * Hold and StopLocal, while callers keep peer bolts through HoldPeer and StopPeer. Each bolt
 * re-jitters its lines every 0.04 s and fades out 0.12 s after a stop. Eng957CamKick sits on the
 * camera and applies a pitch offset after other scripts have run.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MagiaRuniczna
{
    /// <summary>Etap 957 — pętla dźwięku Inżyniera (Rój, Gromnica) z trzaskiem i iskrami</summary>
    internal sealed class Eng957Loop : MonoBehaviour
    {
        private Player _p;
        private int _mode;       // 4 Rój-ładowanie, 5 Gromnica-ładowanie, 15 Gromnica-szum
        private float _param;    // Rój: ładunek 1..16 / Gromnica: 0..1
        private float _sparkAt;
        private AudioSource _src;
        private AudioSource _crackle;
        /// <summary>
        /// Mode 0 only stops an existing component and never adds one. Any other mode adds the
        /// component on first use and passes the mode and parameter to Apply.
        /// </summary>
        internal static void Set(Player p, int mode, float param)
        {
            // A null player is ignored, so callers need not check it first.
            if (p == null) return;
            var l = p.GetComponent<Eng957Loop>();
            if (mode == 0) {
                if (l != null) l.StopNow();
                return;
            }
            if (l == null) l = p.gameObject.AddComponent<Eng957Loop>();
            l._p = p;
            l.Apply(mode, param);
        }
        private void Apply(int mode, float param)
        {
            _param = param;
            // When the mode is unchanged and the loop is already playing, only pitch and volume
            // are refreshed. The clip is not reassigned or restarted, so repeated calls with a
            // changing charge keep a smooth sound.
            if (_mode == mode && _src != null && _src.isPlaying) { Shape(); return; }
            _mode = mode;
            // The start message is logged inside its own try, so a logging failure is recorded and
            // the sound still starts.
            try {
                string tag;
                if (mode == 4) tag = "Rój ładowanie";
                else if (mode == 5) tag = "Gromnica ładowanie";
            else tag = "Gromnica szum";
                ZLog.Log("[MagiaRuniczna] dźwięk pętla " + tag + " → start");
            } catch (Exception __e) { MagiaLog.Site("Eng957Loop.Start", __e); }
            EnsureSrc();
            if (_src == null) return;
            // Rój charge and Gromnica hum use a prefab clip from the rule lists when one is found,
            // otherwise the procedural clip. Gromnica charging (mode 5) always uses the procedural
            // hum.
            if (mode == 4) _src.clip = ClipOr(Eng957Feel.BuzzClip(), MagiaEngineer957Rules.SfxRojCharge);
            else if (mode == 5) _src.clip = Eng957Feel.HumClip();
            else _src.clip = ClipOr(Eng957Feel.HumClip(), MagiaEngineer957Rules.SfxGromIdle); // 15 = szum
            _src.loop = true;
            Shape();
            // Play is called only when the source is stopped, so a mode switch changes the clip
            // without a second Play.
            if (!_src.isPlaying) _src.Play();
            // Runs on every mode change, so the crackle layer starts for mode 5 and stops for the
            // other modes.
            EnsureCrackle();
        }
        /// <summary>etap 930.23 — preferuj prefab (bogatszy), inaczej proceduralny.</summary>
        private AudioClip ClipOr(AudioClip fallback, string[] names)
        {
            // A found prefab clip wins, and the procedural fallback is used only when every listed
            // name yields nothing.
            var c = FindClip(names);
            return c != null ? c : fallback;
        }
        /// <summary>
        /// Names are tried in order, and the first non-null clip wins. Within a prefab, any
        /// AudioSource clip is checked before the ZSFX components.
        /// </summary>
        private static AudioClip FindClip(string[] names)
        {
            if (names == null || ZNetScene.instance == null) return null;
            for (int i = 0; i < names.Length; i++) {
                try {
                    var p = ZNetScene.instance.GetPrefab(names[i]);
                    if (p == null) continue;
                    // The true argument includes inactive children, so clips on disabled parts of
                    // the prefab are found too.
                    foreach (var s in p.GetComponentsInChildren<AudioSource>(true)) if (s != null && s.clip != null) return s.clip;
                    foreach (var z in p.GetComponentsInChildren<ZSFX>(true)) {
                        if (z == null) continue;
                        // ZSFX clips are read by reflection from every instance field of type
                        // AudioClip or AudioClip[]. The first non-null value, in the order
                        // GetFields returns them, is used.
                        foreach (var f in ((object)z).GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                            if (f.FieldType == typeof(AudioClip)) { var c = f.GetValue(z) as AudioClip; if (c != null) return c; }
                            else if (typeof(Array).IsAssignableFrom(f.FieldType) && f.FieldType.GetElementType() == typeof(AudioClip)) {
                                var arr = f.GetValue(z) as AudioClip[];
                                if (arr != null) for (int a = 0; a < arr.Length; a++) if (arr[a] != null) return arr[a];
                            }
                        }
                    }
                } catch (Exception __e) { MagiaLog.Site("Eng957Loop.Clip " + names[i], __e); }
            }
            return null;
        }
        /// <summary>
        /// Creates the loop source once as a child placed 1.2 units above the player. It is fully
        /// 3D with linear rolloff, so it is audible from 1.6 to 18 units.
        /// </summary>
        private void EnsureSrc()
        {
            if (_src != null) return;
            var go = new GameObject("MR957_Loop");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 1.2f;
            _src = go.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = true;
            _src.spatialBlend = 1f;
            _src.minDistance = 1.6f;
            _src.maxDistance = 18f;
            _src.rolloffMode = AudioRolloffMode.Linear;
        }
        /// <summary>etap 958 — trzask nad Gromnicą (tylko ładowanie).</summary>
        private void EnsureCrackle()
        {
            // The crackle layer exists only while charging Gromnica. In any other mode it is
            // stopped but kept for reuse.
            bool need = _mode == 5;
            if (!need) {
                if (_crackle != null && _crackle.isPlaying) _crackle.Stop();
                return;
            }
            if (_crackle == null) {
                var go = new GameObject("MR958_GromTrzask");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.up * 1.2f;
                _crackle = go.AddComponent<AudioSource>();
                _crackle.playOnAwake = false;
                _crackle.loop = true;
                _crackle.spatialBlend = 1f;
                _crackle.minDistance = 2f;
                _crackle.maxDistance = 22f;
                _crackle.rolloffMode = AudioRolloffMode.Linear;
            }
            // The clip is assigned once and kept for later calls.
            if (_crackle.clip == null) _crackle.clip = Eng957Feel.CrackLoopClip();
            float dv = MagiaEngineer946.DzwiekiGlosnosc; // etap 959 — suwak ×trzask
            float t = Mathf.Clamp01(_param);
            // For example, at charge t = 1 the pitch is 0.92 + 0.18 = 1.10 and the volume is 0.26
            // × dv × 0.12, which is 0.0312 at dv = 1.
            _crackle.pitch = 0.92f + 0.18f * t;
            _crackle.volume = Mathf.Clamp01((0.1f + 0.16f * t) * dv * 0.12f);
            if (_crackle.clip != null && !_crackle.isPlaying) _crackle.Play();
        }
        private void Shape()
        {
            if (_src == null) return;
            float dv = MagiaEngineer946.DzwiekiGlosnosc; // etap 959 — suwak ×dźwięk (głos rdzenia)
            if (_mode == 4) {
                // Rój charge is clamped to 1..16 before it is mapped by the rule functions, and
                // the result is multiplied by the volume slider.
                float c = Mathf.Clamp(_param, 1f, 16f);
                _src.pitch = MagiaEngineer957Rules.RojChargePitch(c);
                _src.volume = Mathf.Clamp01(MagiaEngineer957Rules.RojChargeVol(c) * dv);
            } else if (_mode == 5) {
                // Gromnica — ładowanie (etap 958)
                float t = Mathf.Clamp01(_param);
                // For example, at t = 0.5 the pitch is 0.78 + 0.275 = 1.055 and the volume is 0.27
                // × dv × 0.12, which is 0.0324 at dv = 1.
                _src.pitch = 0.78f + 0.55f * t;
                _src.volume = Mathf.Clamp01((0.16f + 0.22f * t) * dv * 0.12f);
            } else {
                // 15 — niskie burczenie (iskry idą z LateUpdate)
                _src.pitch = 0.72f;
                _src.volume = Mathf.Clamp01(0.12f * dv * 0.12f);
            }
        }
        private void LateUpdate()
        {
            try {
                // After StopNow sets the mode to 0, no more sparks are scheduled.
                if (_mode == 0 || _src == null) return;
                // etap 958 — Gromnica: iskry co chwilę, gęściej przy ładowaniu
                if (_mode == 5 || _mode == 15) {
                    // A spark fires every 0.14 s while charging and every 0.42 s while idling.
                    float iv = _mode == 5 ? 0.14f : 0.42f;
                    if (Time.time >= _sparkAt) {
                        _sparkAt = Time.time + iv;
                        var at = _p != null ? _p.GetCenterPoint() : transform.position;
                        float v = (_mode == 5 ? 0.28f : 0.16f) * MagiaEngineer946.DzwiekiGlosnosc * 0.12f;
                        // When no spark prefab is available, a procedural crackle plays once from
                        // a temporary AudioSource. That source is destroyed 0.05 s after the
                        // clip's length.
                        if (!PlaySpark(at, v)) {
                            var spC = Eng957Feel.CrackleClip();
                            if (spC != null) {
                                var s2 = gameObject.AddComponent<AudioSource>();
                                s2.clip = spC; s2.volume = v; s2.spatialBlend = 1f;
                                s2.Play(); Destroy(s2, spC.length + 0.05f);
                                try {
                                    ZLog.Log("[MagiaRuniczna] dźwięk Gromnica iskry → proceduralny");
                                } catch (Exception __e) { MagiaLog.Site("Eng957Loop.ProcSpark", __e); }
                            }
                        }
                    }
                }
            } catch (Exception __e) {
                // Any exception disables the component, so the same error is not logged every
                // frame.
                MagiaLog.Site("Eng957Loop", __e);
                enabled = false;
            }
        }
        /// <summary>
        /// Spawns the first spark prefab in the list that exists at the given point. It multiplies
        /// the volume of each of its audio sources by vol, so a prefab source at volume 1 ends up
        /// at vol. It returns false when nothing was spawned.
        /// </summary>
        private static bool PlaySpark(Vector3 at, float vol)
        {
            try {
                if (ZNetScene.instance == null) return false;
                var names = MagiaEngineer957Rules.SfxGromSpark;
                for (int i = 0; i < names.Length; i++) {
                    var p = ZNetScene.instance.GetPrefab(names[i]);
                    if (p == null) continue;
                    var g = UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
                    foreach (var s in g.GetComponentsInChildren<AudioSource>(true))
                        if (s != null) s.volume = Mathf.Clamp01(s.volume * vol);
                    try {
                        ZLog.Log("[MagiaRuniczna] dźwięk Gromnica iskry → " + names[i]);
                    } catch (Exception __e) { MagiaLog.Site("Eng957Loop.SparkLog", __e); }
                    return true;
                }
            } catch (Exception __e) { MagiaLog.Site("Eng957Loop.Spark", __e); }
            return false;
        }
        private void StopNow()
        {
            // Resetting the mode also makes the next Apply with any mode go through the full start
            // path.
            _mode = 0;
            if (_src != null && _src.isPlaying) _src.Stop();
            if (_crackle != null && _crackle.isPlaying) _crackle.Stop();
        }
        /// <summary>
        /// Disabling the component, including the disable after an error in LateUpdate, silences
        /// both sources.
        /// </summary>
        private void OnDisable() { StopNow(); }
    }

    /// <summary>Etap 957 — błyskawica Gromnicy trzymana przy celu; iskry w miejscach przeskoku</summary>
    internal sealed class Eng957GromnicaBolt : MonoBehaviour
    {
        private float _until;
        private float _nextFlicker;
        private float _charge;
        /// <summary>
        /// _dir is the unit bolt direction, and _n and _b are two unit vectors perpendicular to it.
        /// Displace and the branch offsets use them as the sideways axes.
        /// </summary>
        private Vector3 _from, _to, _dir, _n, _b;
        private float _len;
        private LineRenderer[] _lines;
        private Light _lit;
        private static Material s_mat;
        private bool _held;
        private bool _dead;
        /// <summary>
        /// Holds the local player's bolt. BeginStop and OnDestroy clear it, so the next Hold builds
        /// a new bolt while the old one fades.
        /// </summary>
        private static Eng957GromnicaBolt s_local;
        internal static void Show(Vector3 from, Vector3 to, float charge, List<Vector3> sparks)
        {
            Hold(from, to, charge, sparks);
        }
        /// <summary>Etap 957 — wolt trzyma się celu dopóki gracz gra; przeskok = nowe pozycje, iskry w miejscach przeskoku.</summary>
        internal static void Hold(Vector3 from, Vector3 to, float charge, List<Vector3> sparks)
        {
            // When Headless956 reports true, nothing is created.
            if (MagiaEngineer946.Headless956()) return;
            try {
                // The first call, or any call after the bolt died, builds a new object. Later
                // calls only move the existing bolt, and the charge is clamped to 0..1 either way.
                if (s_local == null || s_local._dead) {
                    var go = new GameObject("MR957_GromBlyskawica");
                    go.transform.position = from;
                    s_local = go.AddComponent<Eng957GromnicaBolt>();
                    s_local.Build(from, to, Mathf.Clamp01(charge), sparks, true);
                } else s_local.Retarget(from, to, Mathf.Clamp01(charge), sparks);
            } catch (Exception __e) {
                MagiaLog.Site("Eng957GromnicaBolt.Hold", __e);
            }
        }
        internal static void StopLocal()
        {
            if (s_local == null) return;
            try { s_local.BeginStop(); } catch (Exception __e) { MagiaLog.Site("Eng957GromnicaBolt.Stop", __e); }
            s_local = null;
        }
        /// <summary>Etap 957 — obraz na kliencie ze stanu piorunu z gracza.</summary>
        internal static Eng957GromnicaBolt HoldPeer(Eng957GromnicaBolt cur, Vector3 from, Vector3 to, float charge)
        {
            if (MagiaEngineer946.Headless956()) return cur;
            try {
                if (cur == null || cur._dead) {
                    var go = new GameObject("MR957_GromBlyskawica");
                    go.transform.position = from;
                    cur = go.AddComponent<Eng957GromnicaBolt>();
                    cur.Build(from, to, Mathf.Clamp01(charge), null, true);
                } else cur.Retarget(from, to, Mathf.Clamp01(charge), null);
                return cur;
            } catch (Exception __e) {
                MagiaLog.Site("Eng957GromnicaBolt.Peer", __e);
                return cur;
            }
        }
        internal void StopPeer()
        {
            try { BeginStop(); } catch (Exception __e) { MagiaLog.Site("Eng957GromnicaBolt.StopPeer", __e); }
        }
        private void Build(Vector3 from, Vector3 to, float charge, List<Vector3> sparks, bool held)
        {
            _held = held;
            _from = from;
            _to = to;
            _charge = charge;
            // Both callers pass held = true, so the bolt lives until BeginStop. The 0.4 s lifetime
            // applies only to unheld bolts.
            _until = held ? float.PositiveInfinity : Time.time + 0.4f;
            Vector3 d = to - from;
            _len = d.magnitude;
            // A bolt shorter than 0.05 units is destroyed at once, before any lines or light are
            // made.
            if (_len < 0.05f) { Destroy(gameObject); return; }
            _dir = d / _len;
            _n = Vector3.Cross(_dir, Vector3.up);
            // When the bolt is nearly vertical, crossing with up degenerates, so the world right
            // axis is used instead.
            if (_n.sqrMagnitude < 0.0001f) _n = Vector3.Cross(_dir, Vector3.right);
            _n.Normalize();
            _b = Vector3.Cross(_dir, _n).normalized;

            int branches = 3;
            // Nine lines: indices 0–2 are glow, arc and core sharing the main path, and 3–8 are
            // glow/arc pairs for three branches.
            _lines = new LineRenderer[3 + branches * 2];
            int k = 0;
            // poświata — niebieska
            _lines[k++] = MakeLine("MR957_GromPoswiata", 0.14f + 0.08f * charge, 0.16f, new Color(0.30f, 0.60f, 1f, 0.22f), new Color(0.18f, 0.42f, 1f, 0.05f));
            // łuk — błękit, przy silniejszym ładunku bieleje
            _lines[k++] = MakeLine("MR957_GromLuk", 0.09f + 0.07f * charge, 0.40f,
                Color.Lerp(new Color(0.55f, 0.85f, 1f, 1f), new Color(1f, 0.97f, 0.8f, 1f), charge),
                new Color(0.40f, 0.75f, 1f, 0.85f));
            // rdzeń — biały
            _lines[k++] = MakeLine("MR957_GromRdzen", 0.028f + 0.018f * charge, 0.55f, Color.white, new Color(0.85f, 0.95f, 1f, 0.9f));
            for (int i = 0; i < branches; i++) {
                _lines[k++] = MakeLine("MR957_GromOdnogaP", 0.10f + 0.06f * charge, 0.20f, new Color(0.30f, 0.60f, 1f, 0.28f), new Color(0.20f, 0.45f, 1f, 0.06f));
                _lines[k++] = MakeLine("MR957_GromOdnoga", 0.035f + 0.025f * charge, 0.35f,
                    Color.Lerp(new Color(0.7f, 0.9f, 1f, 1f), new Color(1f, 0.96f, 0.82f, 1f), charge), new Color(0.45f, 0.75f, 1f, 0.7f));
            }
            // The first Flicker fills every line's points and sets the next flicker 0.04 s ahead.
            Flicker();

            _lit = gameObject.AddComponent<Light>();          // niebieskawe światło punktowe
            _lit.color = Color.Lerp(new Color(0.55f, 0.85f, 1f), new Color(1f, 0.95f, 0.7f), charge);
            _lit.intensity = 0.85f + 1.05f * charge;
            _lit.range = 3f + 1.8f * charge;
            _lit.shadows = LightShadows.None;

            // Bursts go at each given spark point and always one at the target.
            if (sparks != null) for (int i = 0; i < sparks.Count; i++) Burst(sparks[i], charge);
            Burst(to, charge);
        }
        private LineRenderer MakeLine(string name, float width, float taper, Color start, Color end)
        {
            var g = new GameObject(name);
            g.transform.SetParent(transform, false);
            var lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 3;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startWidth = width;
            // The end width is width × taper. For example, the core at charge 0 runs from 0.028 to
            // 0.0154.
            lr.endWidth = width * taper;
            lr.startColor = start;
            lr.endColor = end;
            if (s_mat == null) {
                // The first shader found creates one static material shared by all bolt lines. If
                // no shader is found, the lines keep their default material.
                var sh = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                if (sh != null) { s_mat = new Material(sh); s_mat.color = Color.white; if (s_mat.HasProperty("_Mode")) s_mat.SetFloat("_Mode", 4f); }
            }
            if (s_mat != null) lr.material = s_mat;
            return lr;
        }
        private void Flicker()
        {
            _nextFlicker = Time.time + 0.04f;
            // For example, charge 0.5 gives 28 + 4 = 32 points on the main path.
            int segs = 28 + Mathf.RoundToInt(8f * _charge); // etap 958 — silniejszy wolt = gęstszy
            float boltAmp = MagiaEngineer957Rules.BoltAmp(_len, _charge);
            var main = Jagged(_from, _to, segs, boltAmp, 1f);
            SetPath(_lines[0], main);
            SetPath(_lines[1], main);
            SetPath(_lines[2], main);
            int nb = 3;
            for (int i = 0; i < nb; i++) {
                // Picks the branch end index on the main path and clamps it to 2..n−3. With 32
                // points and a hash of 0.5, round(0.435 × 31) = 13, so the branch runs from
                // main[6] to main[13] plus an offset.
                int i0 = Mathf.Clamp(Mathf.RoundToInt((0.16f + 0.55f * Hash(i + 3 + _rng)) * (main.Length - 1)), 2, main.Length - 3);
                Vector3 p0 = main[Mathf.Max(1, i0 / 2)];
                // The offset points in a random sideways direction, 0.55–1.45 units long, and is
                // scaled by 0.6–1.0 with charge.
                Vector3 off = (_n * (Hash(i + 11) - 0.5f) + _b * (Hash(i + 19) - 0.5f)).normalized * (0.55f + 0.9f * Hash(i + 23)) * (0.6f + 0.4f * _charge);
                Vector3 p1 = main[i0] + off;
                // Branches use half as many points, but at least 6.
                int segs2 = Mathf.Max(6, segs / 2);
                var path = Jagged(p0, p1, segs2, boltAmp * 0.65f, 0.75f);
                int li = 3 + i * 2;
                if (li + 1 < _lines.Length) { SetPath(_lines[li], path); SetPath(_lines[li + 1], path); }
            }
        }
        /// <summary>Łamana Gromnicy — rekurencyjne przesunięcie środka odcinka.</summary>
        private Vector3[] Jagged(Vector3 from, Vector3 to, int segs, float amp, float scale)
        {
            // Fewer than two points is raised to two, so both endpoints are always set before the
            // recursion fills the middle.
            int n = Mathf.Max(2, segs);
            var p = new Vector3[n];
            p[0] = from;
            p[n - 1] = to;
            Displace(p, 0, n - 1, amp * scale, 0);
            return p;
        }
        private void Displace(Vector3[] p, int a, int b, float amp, int depth)
        {
            // Recursion stops when a span has no interior point or the amplitude drops below
            // 0.012. Any points left in between are placed on the straight line.
            if (b - a < 2 || amp < 0.012f) {
                for (int i = a + 1; i < b; i++) { float t = (float)(i - a) / (b - a); p[i] = Vector3.Lerp(p[a], p[b], t); }
                return;
            }
            int mid = (a + b) / 2;
            float t2 = (float)(mid - a) / (b - a);
            Vector3 baseP = Vector3.Lerp(p[a], p[b], t2);
            // Each offset lies in −amp..amp along each perpendicular axis, and the amplitude
            // shrinks by 0.58 per level, so the jaggedness fades on smaller scales.
            float d1 = (Hash(mid * 17 + depth * 13 + _rng) - 0.5f) * 2f * amp;
            float d2 = (Hash(mid * 29 + depth * 19 + _rng) - 0.5f) * 2f * amp;
            p[mid] = baseP + _n * d1 + _b * d2;
            Displace(p, a, mid, amp * 0.58f, depth + 1);
            Displace(p, mid, b, amp * 0.58f, depth + 1);
        }
        private static void SetPath(LineRenderer lr, Vector3[] p)
        {
            // Null or single-point paths leave the line unchanged.
            if (lr == null || p == null || p.Length < 2) return;
            lr.positionCount = p.Length;
            for (int i = 0; i < p.Length; i++) lr.SetPosition(i, p[i]);
        }
        /// <summary>Iskry Gromnicy — wybuch cząstek zależny od ładunku.</summary>
        private static void Burst(Vector3 at, float charge)
        {
            var go = new GameObject("MR957_GromIskra");
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = true;
            main.duration = 0.22f;
            main.startLifetime = 0.35f;
            main.startSpeed = 2.2f + 2.8f * charge;
            main.startSize = 0.06f + 0.06f * charge;
            main.startColor = new Color(0.85f, 0.95f, 1f, 1f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 48;
            main.gravityModifier = 0.25f;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // Emits a single burst at time 0 of 16 to 32 particles, depending on charge, and
            // maxParticles 48 caps the total.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(16f + 16f * charge)) });
            var shp = ps.shape;
            shp.shapeType = ParticleSystemShapeType.Sphere;
            shp.radius = 0.10f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.98f, 0.75f), 0f), new GradientColorKey(new Color(0.35f, 0.7f, 1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.radial = new ParticleSystem.MinMaxCurve(0.4f);
            var psr = go.GetComponent<ParticleSystemRenderer>();
            if (psr != null) {
                psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                psr.renderMode = ParticleSystemRenderMode.Stretch;
                psr.velocityScale = 0.08f;
                psr.lengthScale = 2.4f;
                var m2 = Eng957SparkUtil.Mat(new Color(1f, 0.97f, 0.8f, 1f));
                if (m2 != null) psr.sharedMaterial = m2;
            }
            ps.Play();
            // The burst object removes itself after 0.8 s, which covers its 0.22 s duration plus
            // the 0.35 s particle lifetime.
            Destroy(go, 0.8f);
        }
        private int _rng = 7919;
        /// <summary>
        /// Advances a per-bolt state each call, so identical indices give different values over
        /// time. The state is mixed with the index and the result mapped to 0..0.9999 in steps of
        /// 0.0001.
        /// </summary>
        private float Hash(int i)
        {
            _rng = _rng * 1103515245 + 12345;
            uint u = (uint)(_rng ^ (i * 16777619));
            return (int)(u & 0x7fffffff) % 10000 / 10000f;
        }
        private void Retarget(Vector3 from, Vector3 to, float charge, List<Vector3> sparks)
        {
            _from = from;
            _to = to;
            _charge = charge;
            _held = true;
            _until = float.PositiveInfinity;
            Vector3 d = to - from;
            _len = d.magnitude;
            // For a near-zero length, the new ends are stored but the axes and lines keep their
            // last geometry.
            if (_len < 0.05f) return;
            _dir = d / _len;
            _n = Vector3.Cross(_dir, Vector3.up);
            if (_n.sqrMagnitude < 0.0001f) _n = Vector3.Cross(_dir, Vector3.right);
            _n.Normalize();
            _b = Vector3.Cross(_dir, _n).normalized;
            // The path is re-jittered only when the 0.04 s flicker timer is due, so calling this
            // every frame does not speed up the flicker.
            if (Time.time >= _nextFlicker) Flicker();
            if (sparks != null) {
                // At most six spark bursts are made per call.
                int cnt = Mathf.Min(sparks.Count, 6);
                for (int i = 0; i < cnt; i++) Burst(sparks[i], charge);
            }
        }
        private void BeginStop()
        {
            _held = false;
            // The bolt keeps drawing for 0.12 s, and Update fades the light over that time before
            // destroying it.
            _until = Time.time + 0.12f;
            if (this == s_local) s_local = null;
        }
        private void OnDestroy()
        {
            // Marks the bolt dead, so Hold or HoldPeer build a new one instead of reusing a
            // destroyed object.
            _dead = true;
            if (this == s_local) s_local = null;
        }
        private void Update()
        {
            if (_dead) return;
            if (!_held && Time.time >= _until) { _dead = true; Destroy(gameObject); return; }
            if (Time.time >= _nextFlicker) Flicker();
            if (_lit != null) {
                // While stopping, life falls from 1 to 0 across the 0.12 s window. For example,
                // 0.06 s before the end it is 0.5.
                float life = _held ? 1f : Mathf.Clamp01((_until - Time.time) / Mathf.Max(0.04f, 0.12f));
                // The flicker factor is 0.78 to about 1.06, multiplied into the charge-based base
                // intensity.
                float fl = 0.78f + 0.28f * Hash((int)(Time.time * 80f));
                _lit.intensity = (0.85f + 1.05f * _charge) * fl * life;
            }
        }
    }

    /// <summary>Etap 957 — odrzut kamery Inżyniera (pochylenie z Eng957Feel)</summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class Eng957CamKick : MonoBehaviour
    {
        /// <summary>
        /// Attaches the kick to the inner Camera read through reflection when that field is
        /// available, otherwise to the GameCamera transform. It adds the component only once.
        /// </summary>
        internal static void Ensure()
        {
            var gc = GameCamera.instance;
            if (gc == null) return;
            Transform t = gc.transform;
            try {
                var f = typeof(GameCamera).GetField("m_camera", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) {
                    var c = f.GetValue(gc) as Camera;
                    if (c != null) t = c.transform;
                }
            } catch (Exception __e) { MagiaLog.Site("Eng957CamKick.Cam", __e); }
            // Checking first keeps repeated calls from stacking several kicks on one camera.
            if (t.GetComponent<Eng957CamKick>() == null) t.gameObject.AddComponent<Eng957CamKick>();
        }
        private void LateUpdate()
        {
            try {
                float p = Eng957Feel.CamPitchNow();
                // Pitches of 0.0008 degrees or less are skipped, so the camera is not touched
                // while idle.
                if (p <= 0.0008f) return;
                // Rotates by −p degrees about the camera's own right axis, so a positive value
                // tilts the view upward on top of the rotation already set this frame.
                transform.rotation = Quaternion.AngleAxis(-p, transform.right) * transform.rotation;
            } catch (Exception __e) {
                MagiaLog.Site("Eng957CamKick", __e);
                // An exception disables the kick, so a broken value stops tilting the camera and
                // the error is not logged every frame.
                enabled = false;
            }
        }
    }
}
