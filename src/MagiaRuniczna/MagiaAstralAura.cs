/*
 * Gives nearby creatures an astral aura, and makes unpicked fruit plants in range sparkle. Tick
 * runs every frame with the local player. Every 0.25 s it rebuilds the shared list of creature
 * records, reusing a creature's old record so that its trail, particles and attack state carry
 * over. It then samples trails, detects when attacks start, decides visibility and recolours two
 * particle clouds per creature. DrawGui reads the same static state (the record list, the orphan
 * trails, the through-walls flag) and paints trails, elemental pillars, attack flashes and rainbow
 * marker pillars with IMGUI textures that it creates on its first call. When a record is dropped,
 * its trail moves to the orphan list, where DrawGui fades it out.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {

    /// <summary>
    /// Aura astralna istot w pobliżu: obłoki cząsteczek, ślady energii i rozbłyski ataku;
    /// niezebrane rośliny z owocami lśnią.
    /// </summary>
    internal static class MagiaAstralAura {
        /// <summary>
        /// Written by Tick and read by RysujPunkty: trail dots are drawn at alpha 0.7 instead of
        /// 0.4 while meditation or focus is active.
        /// </summary>
        private static bool s_przezSciany;
        /// <summary>
        /// Time of the next Skanuj; Tick pushes it 0.25 s ahead each time it rescans.
        /// </summary>
        private static float s_skan;
        /// <summary>
        /// Created together on the first DrawGui call, with s_dysk as the marker; MatCzastek may
        /// create s_mgla earlier if particles come first.
        /// </summary>
        private static Texture2D s_dysk, s_pierscien, s_blysk, s_mgla;
        /// <summary>
        /// One additive material shared by every particle system; created once on first use.
        /// </summary>
        private static Material s_matCz;
        /// <summary>
        /// Per-creature record; Skanuj refreshes its size, nature and elemental fields, and Tick
        /// updates the rest.
        /// </summary>
        private sealed class A {
            public Character Ch;
            public BaseAI Ai;
            public int Nat;
            public float Promien, Wys;
            public bool Widac, BylAtak;
            /// <summary>
            /// SladAt is the time of the next trail sample; AtakOd is when the last attack began,
            /// starting far in the past so no flash shows before a first attack.
            /// </summary>
            public float SladAt, AtakOd = -99f;
            /// <summary>
            /// Elemental kind as an int, or -1 for an ordinary creature; values of 0 and above
            /// select the always-visible path and the light pillar.
            /// </summary>
            public int Zyw = -1;
            /// <summary>
            /// Each entry is a world position in xyz with its sample time in w; the 30 s window in
            /// Tick keeps the list to about 61 points.
            /// </summary>
            public readonly List<Vector4> Slad = new List<Vector4>(48);
            public GameObject Fx;
            public ParticleSystem Zew, Rdz;
        }
        /// <summary>Ślad istoty, która zniknęła — rysowany dalej, aż wygaśnie.</summary>
        private sealed class Sierota {
            public List<Vector4> Slad;
            public int Nat;
        }
        /// <summary>
        /// Orphan trails are only pruned and removed in DrawGui, so they keep fading even when no
        /// live records remain.
        /// </summary>
        private static readonly List<Sierota> s_sieroty = new List<Sierota>();
        private static readonly List<A> s_lista = new List<A>();
        /// <summary>
        /// -1 means the layer mask has not been resolved yet; Tick resolves it once.
        /// </summary>
        private static int s_maska = -1;
        /// <summary>
        /// Time of the previous Tick; a gap of more than 0.6 s, including the very first call,
        /// triggers the Mannaz wave again.
        /// </summary>
        private static float s_fxTick = -99f;
        /// <summary>
        /// Used both as the fruit-scan radius and as the height in metres of the rainbow marker
        /// pillars.
        /// </summary>
        private const float OwoceZasieg = 30f;
        private static readonly List<Vector3> s_owoce = new List<Vector3>();
        /// <summary>
        /// s_owoceSkan is the next rescan time; s_owoceAcc carries fractional glow emissions from
        /// frame to frame.
        /// </summary>
        private static float s_owoceSkan = 0f, s_owoceAcc = 0f;
        /// <summary>
        /// Cached reflection handle for ZNetScene's private instance map, looked up once.
        /// </summary>
        private static FieldInfo s_inst;

        /// <summary>
        /// Builds a soft Gaussian puff: each texel centre is mapped into [-1,1], and alpha is
        /// exp(-3.2·r²)·(1−r²), which reaches zero at r=1. At the centre that is 255; at r²=0.5 it
        /// is 0.202·0.5≈0.10, about 25; the corners clamp to 0.
        /// </summary>
        private static Texture2D Mgla() {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r2 = dx * dx + dy * dy;
                    float a = Mathf.Exp(-r2 * 3.2f) * Mathf.Clamp01(1f - r2);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            t.SetPixels32(px);
            // The second argument drops the CPU-side pixel copy once the texture is uploaded.
            t.Apply(false, true);
            return t;
        }

        internal static bool Medytacja() {
            // Any exception is logged and treated as not meditating.
            try { return MagiaEnergyFlowOrbView.MedytacjaLubPo; }
            catch (System.Exception e) { MagiaLog.Site("AstralAura.Med", e); return false; }
        }

        /// <summary>
        /// Each record goes through Zniszcz, so live trails become orphans and keep fading instead
        /// of vanishing.
        /// </summary>
        internal static void Clear() {
            if (s_lista.Count == 0) return;
            foreach (var a in s_lista) Zniszcz(a);
            s_lista.Clear();
        }
        /// <summary>
        /// The trail is copied into the orphan only when it has at least two points; the copy does
        /// not share the record's list.
        /// </summary>
        private static void Zniszcz(A a) {
            // Ślad odchodzącej istoty zostaje jako sierota, cząsteczki znikają.
            if (a != null && a.Slad.Count > 1)
                s_sieroty.Add(new Sierota { Slad = new List<Vector4>(a.Slad), Nat = a.Nat });
            if (a == null || a.Fx == null) return;
            try { Object.Destroy(a.Fx); } catch (System.Exception e) { MagiaLog.Site("AstralAura.Zniszcz", e); }
            a.Fx = null;
            a.Zew = null;
            a.Rdz = null;
        }

        // --- cząsteczki: każda istota dostaje własny układ w promieniu swojej szerokości ---

        private static Material MatCzastek() {
            // Tries the additive shaders in order and falls back to a sprite shader; queue 3100
            // draws it after the default transparent queue of 3000.
            if (s_matCz != null) return s_matCz;
            var sh = Shader.Find("Legacy Shaders/Particles/Additive (Soft)");
            if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
            if (s_mgla == null) s_mgla = Mgla();
            s_matCz = new Material(sh) { name = "MR_AuraAstralna", mainTexture = s_mgla, renderQueue = 3100 };
            return s_matCz;
        }

        /// <summary>
        /// The system sits at half the creature's height and simulates in world space, so emitted
        /// puffs stay behind when the creature moves. It is stopped and cleared while it is
        /// configured, then played. Each particle fades in to full alpha at 30% of its life, eases
        /// to 0.8 at 70%, fades out, and grows from 0.8× to 1.3× size. Example: the outer cloud at
        /// 16/s with a 1.8 s life holds about 29 particles, under the cap of 60.
        /// </summary>
        private static ParticleSystem Uklad(Transform parent, string nazwa, float r, float wys, float rozmiar, float zycie, float ile) {
            var go = new GameObject(nazwa);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * (wys * 0.5f);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = zycie;
            main.startSpeed = 0.12f;
            main.startSize = new ParticleSystem.MinMaxCurve(rozmiar * 0.7f, rozmiar * 1.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, 2f * Mathf.PI);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            var em = ps.emission;
            em.rateOverTime = ile;
            var shp = ps.shape;
            shp.shapeType = ParticleSystemShapeType.Sphere;
            shp.radius = r;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var gr = new Gradient();
            gr.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = gr;
            var szb = ps.sizeOverLifetime;
            szb.enabled = true;
            szb.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.8f, 1, 1.3f));
            var rr = go.GetComponent<ParticleSystemRenderer>();
            rr.material = MatCzastek();
            rr.renderMode = ParticleSystemRenderMode.Billboard;
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rr.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Creates the effect root and both clouds lazily on the first call. Example for bok:
        /// radius 0.5 and height 2 give max(0.35, max(0.5, 0.7))=0.7. The outer sphere then has
        /// radius 0.77 and particle size 2.2, and the core has radius 0.35 and size 1.5.
        /// </summary>
        private static void Obloki(A a) {
            if (a.Ch == null) return;
            if (a.Fx == null) {
                a.Fx = new GameObject("MR_AuraAstralna");
                a.Fx.transform.SetParent(a.Ch.transform, false);
                float bok = Mathf.Max(0.35f, Mathf.Max(a.Promien, a.Wys * 0.35f));
                a.Zew = Uklad(a.Fx.transform, "zewnetrzny", bok * 1.1f, a.Wys, Mathf.Max(0.8f, a.Wys * 1.1f), 1.8f, 16f);
                a.Rdz = Uklad(a.Fx.transform, "rdzen", bok * 0.5f, a.Wys, Mathf.Max(0.5f, a.Wys * 0.75f), 1.2f, 12f);
            }
            // Intensywność z życia, barwa ze stanu i natury.
            float hp = 1f;
            try { hp = a.Ch.GetHealthPercentage(); } catch (System.Exception e) { MagiaLog.Site("AstralAura.Hp", e); }
            float alfa = MagiaAstralAuraRules.Alfa(hp);
            MagiaAstralAuraRules.KolorStanu(StanOf(a), out float r, out float g, out float b, out float mu);
            MagiaAstralAuraRules.KolorNatury(a.Nat, out float rr, out float gg, out float bb);
            // startColor only affects newly emitted particles, so colour changes blend in over one
            // particle lifetime.
            var main = a.Zew.main;
            main.startColor = new Color(r, g, b, 0.18f * mu * alfa);
            var rd = a.Rdz.main;
            rd.startColor = new Color(rr, gg, bb, 0.12f * alfa);
            bool widac = a.Widac;
            // The active state is only touched when visibility changes.
            if (a.Fx.activeSelf != widac) a.Fx.SetActive(widac);
        }

        /// <summary>Runa natury: niezebrane rośliny z owocami w pobliżu lśnią.</summary>
        private static void Owoce(Player p) {
            // Returns early when rune effects are off, skipping both the scan and the emission.
            if (!MagiaRuneFx.On) return;
            if (Time.time >= s_owoceSkan) {
                // The next scan time is set before the null checks, so a missing scene or field is
                // retried after 2 s rather than every frame.
                s_owoceSkan = Time.time + 2f;
                s_owoce.Clear();
                var zns = ZNetScene.instance;
                if (zns == null) return;
                if (s_inst == null) s_inst = AccessTools.Field(typeof(ZNetScene), "m_instances");
                var inst = s_inst != null ? s_inst.GetValue(zns) as Dictionary<ZDO, ZNetView> : null;
                if (inst == null) return;
                Vector3 sr = p.transform.position;
                const float r2 = OwoceZasieg * OwoceZasieg;
                foreach (var kv in inst) {
                    // At most 60 plant positions are kept per scan.
                    if (s_owoce.Count >= 60) break;
                    var zdo = kv.Key;
                    var zn = kv.Value;
                    if (zdo == null || zn == null) continue;
                    var pos = zdo.GetPosition();
                    if ((pos - sr).sqrMagnitude > r2) continue;
                    // The "(Clone)" suffix is stripped so the instance name matches the plant
                    // rules; only objects that also carry a Pickable count.
                    if (!MannazPlaceRules.IsPlant(zn.name.Replace("(Clone)", "")) || zn.GetComponent<Pickable>() == null) continue;
                    if (zdo.GetBool(ZDOVars.s_picked, false)) continue;
                    s_owoce.Add(pos);
                }
            }
            if (s_owoce.Count == 0) return;
            // Accumulates glow emissions at 1.2 per plant per second, scaled by the rune level.
            // Example: with 10 plants, a multiplier of 1 and 16 ms frames, that is 0.192 per
            // frame, about one glow every five frames. At most 20 glows are spawned in one frame,
            // and the rest carries over.
            s_owoceAcc += Time.deltaTime * s_owoce.Count * 1.2f * MagiaRuneFxRules.Mult(MagiaRuneFx.Level);
            int n = Mathf.Min((int)s_owoceAcc, 20);
            s_owoceAcc -= n;
            var wisnia = new Color(0.85f, 1f, 0.55f, 0.35f);
            for (int i = 0; i < n; i++) {
                var poz = s_owoce[UnityEngine.Random.Range(0, s_owoce.Count)] + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0.2f, 0.9f), UnityEngine.Random.Range(-0.5f, 0.5f));
                MagiaRuneFx.Glow(poz, Vector3.up * 0.15f, UnityEngine.Random.Range(0.12f, 0.22f), 1.4f, wisnia);
            }
        }

        /// <summary>
        /// A null player clears every record. Otherwise the fruit glow, the periodic rescan and a
        /// per-record update run in order.
        /// </summary>
        internal static void Tick(Player p, bool skupienie) {
            if (p == null) { Clear(); return; }
            if (Time.time - s_fxTick > 0.6f) MagiaRuneFx.MannazWave(p);
            s_fxTick = Time.time;
            try { Owoce(p); } catch (System.Exception e) { MagiaLog.Site("MagiaAstralAura.Owoce", e); }
            // Medytacja lub skupienie: aury widoczne przez ściany.
            bool med2 = Medytacja();
            bool przezSciany = med2 || skupienie;
            float zasieg = MagiaAstralAuraRules.Zasieg(med2);
            s_przezSciany = przezSciany;
            if (Time.time >= s_skan) {
                s_skan = Time.time + 0.25f;
                Skanuj(p, zasieg);
            }
            var cam = Camera.main;
            if (s_maska == -1) s_maska = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            // The list is walked backwards so that records whose character is gone can be removed
            // in place.
            for (int i = s_lista.Count - 1; i >= 0; i--) {
                var a = s_lista[i];
                if (a.Ch == null) { Zniszcz(a); s_lista.RemoveAt(i); continue; }
                bool atak = false;
                try { atak = a.Ch.InAttack(); } catch (System.Exception e) { MagiaLog.Site("AstralAura.Atak", e); }
                // AtakOd is stamped only on the rising edge, so a long attack produces one flash
                // and not a new one every frame.
                if (atak && !a.BylAtak) a.AtakOd = Time.time;
                a.BylAtak = atak;
                // Ślad energii: pozycja co pół sekundy, starsze punkty odpadają.
                if (Time.time >= a.SladAt) {
                    a.SladAt = Time.time + 0.5f;
                    var sp = a.Ch.transform.position;
                    // Points are lifted 0.1 m; points older than 30 s are dropped from the front,
                    // since samples are appended in time order.
                    a.Slad.Add(new Vector4(sp.x, sp.y + 0.1f, sp.z, Time.time));
                    const float dlugoscSladu = 30f;
                    while (a.Slad.Count > 0 && Time.time - a.Slad[0].w > dlugoscSladu) a.Slad.RemoveAt(0);
                }
                if (a.Zyw >= 0) {
                    // Żywiołaki widać zawsze.
                    a.Widac = true;
                    try { Obloki(a); } catch (System.Exception e) { MagiaLog.Site("AstralAura.Obloki", e); }
                    continue;
                }
                // Forced visibility skips the raycasts. Otherwise each record is raycast only on
                // every sixth frame, chosen by its index, which spreads the cost, and between
                // checks it keeps its last result.
                if (przezSciany || cam == null) a.Widac = true;
                else if (Time.frameCount % 6 == i % 6) {
                    // Widoczna, gdy któryś z trzech punktów nad istotą nie jest zasłonięty.
                    var cp = cam.transform.position;
                    var st = a.Ch.transform.position;
                    // Casts to three heights: 60% of the body, 0.3 m above the head and 1 m above
                    // it. An unblocked line to any one of them makes the aura visible.
                    a.Widac = !Physics.Linecast(cp, st + Vector3.up * (a.Wys * 0.6f), s_maska)
                            || !Physics.Linecast(cp, st + Vector3.up * (a.Wys + 0.3f), s_maska)
                            || !Physics.Linecast(cp, st + Vector3.up * (a.Wys + 1f), s_maska);
                }
                try { Obloki(a); } catch (System.Exception e) { MagiaLog.Site("AstralAura.Obloki", e); }
            }
        }

        /// <summary>
        /// Rebuilds s_lista from scratch, taking each character's previous record from a map.
        /// Elementals are kept out to 100 m (10000 is 100 squared); others use the rules' range.
        /// Players, dead characters and Mannaz birds are skipped. Any old record not picked up
        /// again, including one for a character that died, goes through Zniszcz.
        /// </summary>
        private static void Skanuj(Player p, float zasieg) {
            var stare = new Dictionary<Character, A>();
            foreach (var a in s_lista) if (a.Ch != null) stare[a.Ch] = a;
            s_lista.Clear();
            var adept = p.transform.position;
            var widziane = new HashSet<A>();
            float r2 = zasieg * zasieg;
            float rZyw2 = 10000f; // żywiołaki widoczne z większej odległości
            foreach (var ch in Character.GetAllCharacters()) {
                try {
                    if (ch == null || ch.IsPlayer() || ch.IsDead()) continue;
                    string prefab = Utils.GetPrefabName(ch.gameObject) ?? "";
                    var zyw = MagiaZywiolaki970Rules.ByPrefab(prefab);
                    if ((ch.transform.position - adept).sqrMagnitude > (zyw != null ? rZyw2 : r2)) continue;
                    // ptaki Mannaz nie mają aury ani śladu
                    if (RuneOfMannaz.MannazMark.IsBirdPrefab(prefab)) continue;
                    // A new record starts visible, so it shows at once until its first raycast
                    // check.
                    if (!stare.TryGetValue(ch, out var a)) a = new A { Ch = ch, Widac = true };
                    a.Ai = ch.GetComponent<BaseAI>();
                    int nat = MagiaAstralAuraRules.Natura(ch.IsBoss(), ch.IsTamed(), BaseAI.IsEnemy(p, ch), ch.m_faction == Character.Faction.AnimalsVeg || ch.GetComponent<AnimalAI>() != null);
                    a.Nat = nat;
                    a.Promien = Mathf.Max(0.4f, ch.GetRadius());
                    a.Wys = Mathf.Max(0.6f, ch.GetHeight());
                    a.Zyw = zyw != null ? (int)zyw.Kind : -1;
                    widziane.Add(a);
                    s_lista.Add(a);
                } catch (System.Exception e) { MagiaLog.Site("AstralAura.Skan", e); }
            }
            // Uciekł poza zasięg → gasną.
            foreach (var kv in stare)
                if (!widziane.Contains(kv.Value)) Zniszcz(kv.Value);
        }

        /// <summary>
        /// Nature 2 returns state 0 directly. An alerted animal is treated as having a target
        /// instead of as alert. Alert takes precedence over target when both are passed to the
        /// rules.
        /// </summary>
        private static int StanOf(A a) {
            if (a.Nat == 2) return 0;
            bool alert = false, target = false;
            try {
                if (a.Ai != null) {
                    alert = a.Ai.IsAlerted();
                    target = a.Ai.HaveTarget();
                }
                // Zaniepokojone zwierzę nie świeci jak czujny wróg.
                if (alert && a.Ai is AnimalAI) {
                    alert = false;
                    target = true;
                }
            } catch (System.Exception e) { MagiaLog.Site("AstralAura.Stan", e); }
            return MagiaAstralAuraRules.Stan(alert, target && !alert);
        }

        // --- tekstury ---

        private static Texture2D Tex(bool pierscien, bool blysk) {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a;
                    if (blysk) {
                        // gwiazdka: krzyż z jasnym środkiem
                        float ang = Mathf.Atan2(dy, dx);
                        a = Mathf.Clamp01(1f - r) * (0.35f + 0.65f * Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 2f)), 8f)) + Mathf.Clamp01(1f - r * 3f);
                    } else if (pierscien) {
                        // pierścień
                        float t2 = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.2f);
                        a = t2 * t2 * (3f - 2f * t2);
                    } else {
                        float t2 = Mathf.Clamp01(1f - r / 0.85f);
                        a = t2 * t2 * 0.8f;
                    }
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // --- rysunek ---

        private static void RysujSlad(Camera cam, A a, float t) => RysujPunkty(cam, a.Slad, a.Nat, t);

        /// <summary>
        /// Trail alpha comes from each point's age; points behind or very near the camera are
        /// skipped. Dot size is 420/depth clamped to 5–22 px, so a point 30 m away is 14 px, drawn
        /// as a flat ellipse twice as wide as it is tall. The y value is flipped because GUI
        /// coordinates start at the top left.
        /// </summary>
        private static void RysujPunkty(Camera cam, List<Vector4> slad, int nat, float t) {
            MagiaAstralAuraRules.KolorNatury(nat, out float r, out float g, out float b);
            for (int i = 0; i < slad.Count; i++) {
                var pt = slad[i];
                float f = MagiaAstralAuraRules.SladAlfa(t - pt.w);
                if (f <= 0f) continue;
                var sc = Ekran(cam, new Vector3(pt.x, pt.y, pt.z));
                if (sc.z <= 0.5f) continue;
                float rozm = Mathf.Clamp(420f / sc.z, 5f, 22f);
                GUI.color = new Color(r, g, b, (s_przezSciany ? 0.7f : 0.4f) * f);
                GUI.DrawTexture(new Rect(sc.x - rozm, Screen.height - sc.y - rozm * 0.5f, rozm * 2f, rozm), s_dysk);
            }
        }

        /// <summary>Słup światła nad żywiołakiem, w barwie jego żywiołu.</summary>
        private static void RysujSlup(Camera cam, A a, float t) {
            // The pillar runs 14 m up from the creature's feet, and both ends must be in front of
            // the camera.
            Vector3 sp = a.Ch.transform.position, gp = sp + Vector3.up * 14f;
            var dol = Ekran(cam, sp);
            var gora = Ekran(cam, gp);
            if (dol.z <= 0.5f || gora.z <= 0.5f) return;
            MagiaAstralAuraRules.KolorZywiolu(a.Zyw, out float r, out float g, out float b);
            float hp = 1f;
            try { hp = a.Ch.GetHealthPercentage(); } catch (System.Exception e) { MagiaLog.Site("AstralAura.SlupHp", e); }
            // Pulses between 0.5 and 1.0 of the health-based alpha, with a period of about 2.1 s.
            float alfa = MagiaAstralAuraRules.Alfa(hp) * (0.75f + 0.25f * Mathf.Sin(t * 3f));
            float odleg = dol.z;
            // At 20 m the width is 900/20=45 px, clamped to 6–90. A white core at 30% width is
            // drawn over the coloured band, and the height never drops below 4 px.
            float szer = Mathf.Clamp(900f / odleg, 6f, 90f);
            float mx = dol.x;
            float gy = Screen.height - gora.y;
            float dy = Screen.height - dol.y;
            GUI.color = new Color(r, g, b, 0.45f * alfa);
            GUI.DrawTexture(new Rect(mx - szer * 0.5f, gy, szer, Mathf.Max(4f, dy - gy)), s_dysk, ScaleMode.StretchToFill);
            GUI.color = new Color(1f, 1f, 1f, 0.35f * alfa);
            GUI.DrawTexture(new Rect(mx - szer * 0.15f, gy, szer * 0.3f, Mathf.Max(4f, dy - gy)), s_dysk, ScaleMode.StretchToFill);
        }

        /// <summary>Tęczowe słupy z pierścieniem nad znacznikami w pobliżu gracza.</summary>
        private static void RysujDrzewa(Camera cam, float t) {
            // Only markers within 120 m of the local player are drawn; the hue cycles once every
            // 12.5 s and is offset by each marker's phase.
            var p = Player.m_localPlayer;
            if (p == null) return;
            var ps = p.transform.position;
            foreach (var mk in MagiaTeczoweGlow960.All) {
                if (mk == null) continue;
                var pos = mk.transform.position;
                if (Vector3.Distance(ps, pos) > 120f) continue;
                var sd = Ekran(cam, pos);
                var so = Ekran(cam, pos + Vector3.up * OwoceZasieg);
                if (sd.z <= 0.5f || so.z <= 0.5f) continue;
                var c = Color.HSVToRGB(Mathf.Repeat(t * 0.08f + mk.Phase966, 1f), 0.65f, 1f);
                // Width is 1600/depth clamped to 8–120 px; the ring is 2.8 times the pillar width
                // and is vertically centred on the pillar's base.
                float szer = Mathf.Clamp(1600f / sd.z, 8f, 120f);
                float mx = sd.x, gy = Screen.height - so.y, dy = Screen.height - sd.y;
                float a = 0.35f + 0.15f * Mathf.Sin(t * 1.7f + mk.Phase966 * 6f);
                GUI.color = new Color(c.r, c.g, c.b, a);
                GUI.DrawTexture(new Rect(mx - szer * 0.5f, gy, szer, Mathf.Max(4f, dy - gy)), s_dysk, ScaleMode.StretchToFill);
                GUI.color = new Color(c.r, c.g, c.b, a * 0.8f);
                float rp = szer * 1.4f;
                GUI.DrawTexture(new Rect(mx - rp, dy - rp * 0.35f, rp * 2f, rp * 0.7f), s_pierscien, ScaleMode.StretchToFill);
            }
        }

        /// <summary>WorldToScreenPoint przeliczony z obszaru kamery na rozdzielczość ekranu.</summary>
        private static Vector3 Ekran(Camera cam, Vector3 w) {
            // Subtracts the camera's pixel-rect origin and rescales to Screen size, so a camera
            // whose pixel rect differs from the screen still lines up with GUI space. The z value,
            // the depth, is left as is and is used by callers to cull points behind the camera.
            var sc = cam.WorldToScreenPoint(w);
            float pw = cam.pixelWidth, ph = cam.pixelHeight;
            if (pw > 1f && ph > 1f) {
                sc.x = (sc.x - cam.pixelRect.x) * Screen.width / pw;
                sc.y = (sc.y - cam.pixelRect.y) * Screen.height / ph;
            }
            return sc;
        }

        /// <summary>
        /// Uses GUI drawing, so it only works when called during OnGUI. The previous GUI.color is
        /// restored on every exit path.
        /// </summary>
        internal static void DrawGui() {
            var cam = Camera.main;
            if (cam == null) return;
            if (s_dysk == null) {
                s_dysk = Tex(false, false);
                s_pierscien = Tex(true, false);
                s_blysk = Tex(false, true);
                s_mgla = Mgla();
            }
            var prev = GUI.color;
            try { RysujDrzewa(cam, Time.time); } catch (System.Exception e) { MagiaLog.Site("AstralAura.Drzewa", e); }
            // Ślady zniknionych istot wygasają na zwykłych zasadach.
            try {
                // Orphans use the same 30 s window as live trails and are removed once they are
                // empty.
                for (int si = s_sieroty.Count - 1; si >= 0; si--) {
                    var sr = s_sieroty[si];
                    while (sr.Slad.Count > 0 && Time.time - sr.Slad[0].w > 30f) sr.Slad.RemoveAt(0);
                    if (sr.Slad.Count == 0) s_sieroty.RemoveAt(si);
                    else RysujPunkty(cam, sr.Slad, sr.Nat, Time.time);
                }
            } catch (System.Exception e) { MagiaLog.Site("AstralAura.Sieroty", e); }
            if (s_lista.Count == 0) { GUI.color = prev; return; }
            try {
                float t = Time.time;
                for (int i = 0; i < s_lista.Count; i++) {
                    var a = s_lista[i];
                    if (a.Ch == null) continue;
                    // A trail is drawn even when its creature is hidden; the pillar, the
                    // silhouette and the flash need visibility.
                    if (a.Slad.Count > 1) RysujSlad(cam, a, t);
                    if (!a.Widac) continue;
                    if (a.Zyw >= 0) RysujSlup(cam, a, t);
                    var srodek = a.Ch.transform.position + Vector3.up * (a.Wys * 0.5f);
                    var sc = Ekran(cam, srodek);
                    if (sc.z <= 0.5f) continue;
                    // ekranowa wysokość sylwetki
                    var gora = Ekran(cam, srodek + Vector3.up * (a.Wys * 0.5f));
                    // The silhouette's on-screen height is kept between 900/depth (itself clamped
                    // to 18–60) and 500 px.
                    float gorek = Mathf.Clamp(900f / sc.z, 18f, 60f);
                    float y = Mathf.Clamp(Mathf.Abs(gora.y - sc.y), gorek, 500f);
                    // Rozbłysk po ciosie: tylko nad istotami, które właśnie zaatakowały.
                    float czas = MagiaAstralAuraRules.Rozblysk(t - a.AtakOd);
                    if (czas > 0f) {
                        var szczyt = Ekran(cam, a.Ch.transform.position + Vector3.up * (a.Wys + 0.4f));
                        if (szczyt.z > 0.5f) {
                            // The multiplier is 1.0 when czas is 1 and rises towards 1.4 as czas
                            // drops to 0, so the flash grows while its alpha, equal to czas,
                            // fades.
                            float sz = Mathf.Max(18f, y * 0.7f) * (1.4f - 0.4f * czas);
                            GUI.color = new Color(1f, 0.95f, 0.75f, czas);
                            GUI.DrawTexture(new Rect(szczyt.x - sz, Screen.height - szczyt.y - sz, sz * 2f, sz * 2f), s_blysk);
                        }
                    }
                }
            } finally {
                GUI.color = prev;
            }
        }
    }
}
