/*
 * Makes glowing plants work in three parts: a component that recolours plant renderers, a
 * component that plants a one-time ring of ferns and tufts around a networked object, and a static
 * rules class that holds the constants, hash, hue math, ring sampling and a seeded xorshift
 * generator. The hue component runs at HueHz. On each tick it writes emission, and optionally a
 * per-submaterial cycling _Color, into property blocks. The ring component waits a short delay and
 * then lets only the owner plant. It records a ZDO flag so the ring is decided once per object.
 * Ferns are planted first and tufts second, and both share one list of taken points, so tufts keep
 * their distance from ferns.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // ============================ Hue cycling (jak drzewiec, 120 s) ============================
    public class MagiaRosliny971Hue : MonoBehaviour
    {
        /// <summary>
        /// When true, each submaterial's _Color follows the hue cycle; when false, only
        /// _EmissionColor is written.
        /// </summary>
        public bool Cycle;
        public Color Emit = Color.white;
        public float EmitDay = 0.3f, EmitNight = 1.5f;
        private Renderer[] _rs;
        private MaterialPropertyBlock _b;
        private float _next, _phase;
        private bool _night;
        void Awake()
        {
            // With graphics off, the component disables itself and _rs stays null, which the null
            // check in Update also covers.
            if (!MagiaRosliny971.Gfx) { enabled = false; return; }
            _rs = GetComponentsInChildren<Renderer>(true);
            _b = new MaterialPropertyBlock();
            var p = transform.position;
            // PhaseOf returns a value in [0,1), so neighbouring plants are offset by up to 0.15 of
            // a full hue turn.
            _phase = MagiaRosliny971Rules.PhaseOf(p.x, p.z) * 0.15f;
            // A random first delay of up to one 8 Hz tick (0.125 s) spreads the updates of many
            // plants across frames.
            _next = UnityEngine.Random.Range(0f, 0.125f);
        }
        /// <summary>
        /// Resetting _next makes the first Update after re-enabling refresh at once.
        /// </summary>
        void OnEnable() { _next = 0f; }
        /// <summary>
        /// A value of -1 means night was never read, so the first pass runs even while the
        /// renderers are unseen.
        /// </summary>
        private float _nightCheck = -1f;
        void Update()
        {
            if (_rs == null) return;
            float t = Time.time;
            if (t < _next) return;
            // At 8 Hz the next tick comes 0.125 s later.
            _next = t + 1f / MagiaRosliny971Rules.HueHz;
            bool vis = false;
            foreach (var r in _rs) if (r != null && r.isVisible) { vis = true; break; }
            // Unseen plants skip the writes after the first pass, so their colours are initialised
            // once before they are first seen.
            if (!vis && _nightCheck >= 0f) return;
            // The night state is cached for 2 s instead of being queried on every tick.
            if (t >= _nightCheck) { _night = MagiaTeczoweFlicker960.Night(); _nightCheck = t + 2f; }
            var c = Emit * (_night ? EmitNight : EmitDay);
            float tod = MagiaPaproc974.HueNow();
            foreach (var r in _rs)
            {
                if (r == null) continue;
                // There is one property block per submaterial index; if sharedMaterials is null,
                // only index 0 is written.
                int subs = r.sharedMaterials != null ? r.sharedMaterials.Length : 1;
                for (int s = 0; s < subs; s++)
                {
                    // Reading the block first keeps any other properties already set on that
                    // submaterial.
                    r.GetPropertyBlock(_b, s);
                    if (Cycle) // paproć: barwa dnia, jaśniejsza w nocy
                        _b.SetColor("_Color", Color.HSVToRGB(MagiaRosliny971Rules.Hue(MagiaRosliny971Rules.BucketHue(s), _phase, tod), MagiaRosliny971Rules.HueSat, _night ? MagiaRosliny971Rules.HueValNight : MagiaRosliny971Rules.HueVal));
                    _b.SetColor("_EmissionColor", c);
                    r.SetPropertyBlock(_b, s);
                }
            }
        }
    }

    // ============================ Powitalny krąg roślin (per świat, MP-safe) ============================
    public class MagiaRosliny971Krag : MonoBehaviour
    {
        private ZNetView _nv;
        /// <summary>
        /// This scratch list is shared by every instance and is cleared before and after each use.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();
        void Start()
        {
            _nv = GetComponent<ZNetView>();
            // Only objects with a ZDO schedule an attempt, 4 s after Start plus up to 3 s of
            // random delay.
            if (_nv == null || _nv.GetZDO() == null) return; // _nv.IsValid() gate jest w TryRing
            Invoke("TryRing", MagiaRosliny971Rules.KragDelaySec + UnityEngine.Random.Range(0f, 3f));
        }
        void TryRing()
        {
            try
            {
                // A non-owner returns without setting the flag, so the ring can still be planted
                // on a later Start.
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return; // tylko aktywny owner
                var z = _nv.GetZDO();
                // The ZKrag flag on the ZDO makes the ring a one-shot decision for this object.
                if (z.GetBool(MagiaRosliny971Rules.ZKrag, false)) return;
                var zs = ZoneSystem.instance;
                var zsc = ZNetScene.instance;
                if (zs == null || zsc == null) return;
                // gate dzieła: znacznik czasu, oswojenie, budowle w 15 m.
                bool built = z.GetLong("mr966_t0", 0L) > 0L || z.GetInt("mr960_wild", 1) != 1;
                var pos = transform.position;
                if (!built)
                {
                    s_pieces.Clear();
                    Piece.GetAllPiecesInRadius(pos, MagiaRosliny971Rules.KragPieceClear, s_pieces);
                    // Any piece within 15 m that has a non-zero creator marks the spot as built.
                    foreach (var pc in s_pieces) if (pc != null && pc.GetCreator() != 0L) { built = true; break; }
                    s_pieces.Clear();
                }
                // The flag is set even when nothing is planted, so removing pieces later never
                // brings the ring back.
                if (built) { z.Set(MagiaRosliny971Rules.ZKrag, true); return; }
                var ferns = zsc.GetPrefab(MagiaRosliny971Rules.PaprocPrefab);
                var kepas = zsc.GetPrefab(MagiaRosliny971Rules.KepaPrefab);
                // Seeding from the position with salt 971 gives the same layout at the same spot.
                var r = new MagiaRosliny971Rules.Rng(pos.x, pos.z, 971);
                var used = new List<float[]>();
                int planted = 0;
                // This plants 5 to 8 ferns at a radius of 2.5 to 7 m, then 3 to 5 tufts at 2 to 6
                // m that keep their gap from the fern points through the shared used list.
                if (ferns != null) planted += Plant(ferns, MagiaRosliny971Rules.RingPoints(r, r.Range(MagiaRosliny971Rules.KragFernMin, MagiaRosliny971Rules.KragFernMax), MagiaRosliny971Rules.KragFernRMin, MagiaRosliny971Rules.KragFernRMax, MagiaRosliny971Rules.KragGap, used), pos, zs, r);
                if (kepas != null) planted += Plant(kepas, MagiaRosliny971Rules.RingPoints(r, r.Range(MagiaRosliny971Rules.KragKepaMin, MagiaRosliny971Rules.KragKepaMax), MagiaRosliny971Rules.KragKepaRMin, MagiaRosliny971Rules.KragKepaRMax, MagiaRosliny971Rules.KragGap, used), pos, zs, r);
                // When neither prefab is found, it returns without setting the flag so a later
                // attempt can try again; if only the points were rejected, the flag is still set
                // with zero plants.
                if (ferns == null && kepas == null) return; // prefab nie gotów — spróbuj później
                MagiaLog.Throttled("rosliny971.krag", MagiaRosliny971Rules.LogPrefix + "krąg roślin przy Jotunowym Drzewie: " + planted, 60f, LogLevel.Info);
                z.Set(MagiaRosliny971Rules.ZKrag, true);
            }
            catch (Exception e) { MagiaLog.Site("Rosliny971.Krag", e); }
        }
        private static int s_mask;
        private static int BlockMask()
        {
            // The mask is built lazily; 0 means not yet computed.
            if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            return s_mask;
        }
        private static int Plant(GameObject prefab, List<float[]> pts, Vector3 c, ZoneSystem zs, MagiaRosliny971Rules.Rng rng)
        {
            int n = 0;
            foreach (var pt in pts)
            {
                // The height is taken from the centre here and replaced by the ground height in
                // GetGroundData.
                var p = new Vector3(c.x + pt[0], c.y, c.z + pt[1]);
                zs.GetGroundData(ref p, out var nrm, out var biome, out _, out var hm);
                // A point is skipped when there is no heightmap, when the normal's y is below 0.8
                // (steep slope), when it lies under water level + 0.3, when the biome is neither
                // Meadows nor BlackForest, or when a collider overlaps a 0.45 m sphere 0.6 m above
                // the ground.
                if (hm == null || nrm.y < MagiaRosliny971Rules.KragMaxSlopeY || p.y < zs.m_waterLevel + MagiaRosliny971Rules.KragWaterMargin
                    || (((int)biome) & (MagiaRosliny971Rules.Meadows | MagiaRosliny971Rules.BlackForest)) == 0
                    || Physics.CheckSphere(p + Vector3.up * 0.6f, 0.45f, BlockMask(), QueryTriggerInteraction.Ignore))
                    continue;
                if (prefab.name == MagiaRosliny971Rules.PaprocPrefab && !MagiaPaproc974.CanPlantAt(p)) continue;
                // The rotation draws from the same generator, so the planting order keeps the
                // result deterministic.
                var rot = Quaternion.Euler(0f, rng.Next() * 360f, 0f);
                UnityEngine.Object.Instantiate(prefab, p, rot);
                n++;
            }
            return n;
        }
    }

    // ============================ Pure rules (No BepInEx/Jotunn/Unity: harness portable) ============================
    internal static class MagiaRosliny971Rules
    {
        internal const string LogPrefix = "Rośliny Jotuna 971: ";
        internal const string PaprocPrefab = "MagiaRuniczna_RunicznaPaproc971";
        internal const string KepaPrefab = "MagiaRuniczna_LsniacaKepa971";
        internal const string PaprocTokenKey = "piece_mr971_paproc";
        internal const string KepaTokenKey = "piece_mr971_kepa";
        internal const string PaprocPl = "Runiczna Paproć", PaprocEn = "Runic Fern";
        internal const string KepaPl = "Lśniąca Kępa", KepaEn = "Glowing Tuft";
        internal const string PaprocRes = "MagiaRuniczna.Rosliny971.RunicznaPaprocV2.glb";
        internal const string KepaRes = "MagiaRuniczna.Rosliny971.LsniacaKepa.glb";
        internal const string KepaDropFallback = "Dandelion"; // vanilla
        internal const string KwiatPrefab = "MagiaRuniczna_LsniacyKwiat", KwiatTokenKey = "item_mr_lsniacy_kwiat";
        internal const string KwiatPl = "Lśniący kwiat", KwiatEn = "Glowing Bloom";
        internal const string KwiatDescPl = "Kwiat z Lśniącej Kępy. Świeci nocą. Składnik eliksirów runicznych (Wunjo, Sowilo).";
        internal const string KwiatDescEn = "A bloom from the Glowing Tuft. Shines at night. Ingredient of runic elixirs (Wunjo, Sowilo).";
        internal const float KwiatScale = 1.6f;
        internal const float PreviewGifCycleSec = 3.84f;

        /// <summary>
        /// These are bit values, ANDed with the biome in Plant.
        /// </summary>
        internal const int Meadows = 1; // Heightmap.Biome bits
        internal const int BlackForest = 8;
        internal static float HueCycleSec { get { return 120f; } } // 120 s (wolniej niż drzewiec)
        internal const int HueBuckets = 4;
        internal const float HueSat = 0.8f, HueVal = 0.82f, HueValNight = 0.9f, HueHz = 8f;
        internal const float FernEmitDay = 0.25f, FernEmitNight = 0.8f; // spec: paproć widoczna w cieniu pod słońcem
        internal const float KepaEmitDay = 0.18f, KepaEmitNight = 0.7f;
        internal const float GrassEmitDay = 0.05f, GrassEmitNight = 0.45f;

        internal sealed class Veg
        {
            internal string Prefab;
            internal int Biome;
            internal float Min, Max;
            internal int GroupMin, GroupMax;
            internal float GroupRadius;
            internal bool ForcePlacement, BlockCheck = true;
            internal float MaxTilt;
            internal float MinAlt, MaxAlt;
            internal float ScaleMin, ScaleMax;
        }
        internal static readonly string[] PaprocDonors = { "Bush01", "Bush01_heath", "Bush02_en" };
        internal static readonly string[] KepaDonors = { "Pickable_Dandelion" };
        internal static readonly Veg PaprocVeg = new Veg { Prefab = PaprocPrefab, Biome = BlackForest, Min = 1f, Max = 1f, GroupMin = 2, GroupMax = 3, GroupRadius = 4f, ForcePlacement = true, MaxTilt = 30f, MinAlt = 1f, MaxAlt = 400f, ScaleMin = 0.85f, ScaleMax = 1.2f };
        internal static readonly Veg KepaVeg = new Veg { Prefab = KepaPrefab, Biome = Meadows | BlackForest, Min = 0f, Max = 0.6f, GroupMin = 2, GroupMax = 5, GroupRadius = 3f, ForcePlacement = true, MaxTilt = 25f, MinAlt = 1f, MaxAlt = 400f, ScaleMin = 0.9f, ScaleMax = 1.25f };

        internal const string ZKrag = "mr971_krag";
        internal const float KragDelaySec = 4f;
        internal const int KragFernMin = 5, KragFernMax = 8, KragKepaMin = 3, KragKepaMax = 5;
        internal const float KragFernRMin = 2.5f, KragFernRMax = 7f, KragKepaRMin = 2f, KragKepaRMax = 6f;
        internal const float KragGap = 1.3f;
        internal const float KragMaxSlopeY = 0.8f, KragWaterMargin = 0.3f;
        internal const float KragPieceClear = 15f;
        internal const float FernLod0 = 0.06f, FernCull = 0.015f, KepaCull = 0.012f;
        internal const float KepaPickRespawnMin = 300f;

        internal static float PhaseOf(float x, float z)
        {
            // This takes the fractional part of a large scaled sine, giving a value in [0,1) that
            // is fixed for each position.
            double v = Math.Sin((double)x * 12.9898 + (double)z * 78.233) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }
        internal static float Hue(float baseHue, float phase, double timeSec)
        {
            // Time divided by 120 gives a full turn every 120 s; for example base 0.125, phase 0.1
            // and t=60 give 0.725.
            double v = baseHue + phase + timeSec / (double)HueCycleSec;
            return (float)(v - Math.Floor(v));
        }
        /// <summary>
        /// This maps a hue to bucket 0 to 3, for example 0.6 becomes 2, and the clamp guards float
        /// edge cases.
        /// </summary>
        internal static int Bucket(float hue) { int b = (int)((hue - (float)Math.Floor((double)hue)) * HueBuckets); return b < 0 ? 0 : (b >= HueBuckets ? HueBuckets - 1 : b); }
        /// <summary>
        /// This returns the centre of a bucket: b=0 gives 0.125 and b=3 gives 0.875.
        /// </summary>
        internal static float BucketHue(int b) { return (b + 0.5f) / HueBuckets; }

        internal static List<float[]> RingPoints(Rng r, int n, float rMin, float rMax, float gap, List<float[]> taken)
        {
            var pts = new List<float[]>();
            // Up to 12n tries are allowed, so a crowded ring can return fewer than n points, or
            // none.
            for (int guard = 0; guard < n * 12 && pts.Count < n; guard++)
            {
                double a = r.Next() * Math.PI * 2.0;
                // Taking the square root of a uniform draw skews the radius toward rMax.
                float rad = rMin + (float)Math.Sqrt(r.Next()) * (rMax - rMin);
                float x = (float)Math.Cos(a) * rad, z = (float)Math.Sin(a) * rad;
                bool ok = true;
                // Squared distances are compared with gap², which is 1.69 for a gap of 1.3.
                foreach (var p in pts) if ((p[0] - x) * (p[0] - x) + (p[1] - z) * (p[1] - z) < gap * gap) { ok = false; break; }
                if (ok && taken != null) foreach (var p in taken) if ((p[0] - x) * (p[0] - x) + (p[1] - z) * (p[1] - z) < gap * gap) { ok = false; break; }
                if (ok) pts.Add(new float[] { x, z });
            }
            // Accepted points are appended so that later calls avoid them.
            if (taken != null) taken.AddRange(pts);
            return pts;
        }

        /// <summary>
        /// This checks the constants and the Veg ranges and returns the problems joined with "; ",
        /// which is empty when all pass.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var issues = new List<string>();
            if (Math.Abs(HueCycleSec - 120f) > 0.001f) issues.Add("tempo paproci ≠ drzewa");
            if (HueCycleSec < 38.399998f) issues.Add("paproć za szybka");
            foreach (var v in new[] { PaprocVeg, KepaVeg })
            {
                if (v.Max < 1f && !v.ForcePlacement && v != PaprocVeg) issues.Add("mała szansa bez ForcePlacement " + v.Prefab);
                if (v.GroupMin > v.GroupMax || v.ScaleMin > v.ScaleMax || v.MinAlt >= v.MaxAlt) issues.Add("zakresy " + v.Prefab);
            }
            why = string.Join("; ", issues.ToArray());
            return issues.Count == 0;
        }

        internal sealed class Rng
        {
            private uint _s;
            /// <summary>
            /// Coordinates are floored on a 0.1 m grid, multiplied by large constants and XORed
            /// with the salt term; the final |1 makes the state odd and non-zero, so xorshift never
            /// gets stuck at zero.
            /// </summary>
            internal Rng(float x, float z, int salt) { _s = (uint)((int)Math.Floor((double)(x * 10f)) * 73856093 ^ (int)Math.Floor((double)(z * 10f)) * 19349663 ^ salt * 83492791 | 1); }
            /// <summary>
            /// This is a 13/17/5 xorshift step; the low 24 bits divided by 2^24 give a value in
            /// [0,1).
            /// </summary>
            internal float Next() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return (_s & 0xFFFFFF) / 16777216f; }
            /// <summary>
            /// The range includes both ends; for 5..8 the count is 4, so Next=0.6 gives 2.4,
            /// truncated to 2, which yields 7, and the modulo keeps rounding from reaching the
            /// count.
            /// </summary>
            internal int Range(int min, int maxIncl) { return min + (int)(Next() * (maxIncl - min + 1)) % (maxIncl - min + 1); }
        }
    }
}
