/*
 * Models the two rune slots of a pillar, top and bottom, and stores their state through IStore,
 * which is backed by a ZDO in the game or by a dictionary. Each slot's values live under a base
 * key, and the bottom slot adds _2 to it. Insert, Resize and Remove keep one radius shared by both
 * slots, and Insert and Remove recompute the bindrune key. PackSet and UnpackSet carry an insert
 * request as fields in a fixed order. The remaining helpers work out where rune glyphs sit on the
 * pillar and how much to scale them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zasada: 1 słup = 2 pola na runy, górne i dolne.
    /// Stan pól zapisywany jest w ZDO (albo w słowniku do testów) przez IStore.
    /// </summary>
    internal static class PillarSockets
    {
        public const int Count = 2;
        public const int Top = 0;
        public const int Bottom = 1;

        /// <summary>Sufiks kluczy ZDO dla dolnego pola.</summary>
        public const string Suffix2 = "_2";

        /// <summary>
        /// Klucz ZDO z runą wiążącą obu pól (-1, gdy jej nie ma).
        /// </summary>
        public const string ZBind = "mr_slup_bind";

        /// <summary>Przesunięcie znaku pola względem środka słupa.</summary>
        public const float TopOffset = 0.20f;
        /// <summary>
        /// GlyphHeight uses this as the wanted position of the bottom glyph relative to the pillar
        /// centre.
        /// </summary>
        public const float BottomOffset = -0.20f;
        public const float GlyphSize = 0.24f;
        /// <summary>
        /// About 0.571, that is, the glyph size divided by 0.42.
        /// </summary>
        public const float StackScale = GlyphSize / 0.42f;
        public const float AboveTopGap = 0.10f;
        public const float OwnLineWidth = 0.035f;
        /// <summary>
        /// The fraction of a quad's height that QuadVisible counts as visible; a quad of height 1.0
        /// gives 0.784.
        /// </summary>
        public const float QuadBody = 0.784f;

        /// <summary>Wspólny promień obu pól słupa.</summary>
        public const string ZRadiusShared = "mr_slup_radius_wspolny";

        /// <summary>Najwyższy zasięg słupa.</summary>
        public const float PillarMaxRadius = 25f;

        /// <summary>
        /// Key of a radius multiplier that MaxFor clamps to 0.6..1.
        /// </summary>
        public const string ZCeilMul = "mr_drz_zasieg";

        internal sealed class ZdoStore : IStore
        {
            private readonly ZDO _z;
            public ZdoStore(ZDO z) { _z = z; }
            public int GetInt(string k, int d) => _z.GetInt(k, d);
            public void SetInt(string k, int v) => _z.Set(k, v);
            public float GetFloat(string k, float d) => _z.GetFloat(k, d);
            public void SetFloat(string k, float v) => _z.Set(k, v);
            public long GetLong(string k, long d) => _z.GetLong(k, d);
            public void SetLong(string k, long v) => _z.Set(k, v);
            public bool GetBool(string k, bool d) => _z.GetBool(k, d);
            public void SetBool(string k, bool v) => _z.Set(k, v);
            public string GetString(string k, string d) => _z.GetString(k, d);
            public void SetString(string k, string v) => _z.Set(k, v);
        }

        /// <summary>
        /// In-memory store that keeps values boxed in D.
        /// </summary>
        internal sealed class DictStore : IStore
        {
            internal readonly Dictionary<string, object> D = new Dictionary<string, object>();
            /// <summary>
            /// Returns the default when the key is missing or holds another type. For example,
            /// after SetInt("a", 3), GetFloat("a", 0) returns 0 because a boxed int is not a float.
            /// </summary>
            private T G<T>(string k, T d) => D.TryGetValue(k, out var o) && o is T t ? t : d;
            public int GetInt(string k, int d) => G(k, d);
            public void SetInt(string k, int v) => D[k] = v;
            public float GetFloat(string k, float d) => G(k, d);
            public void SetFloat(string k, float v) => D[k] = v;
            public long GetLong(string k, long d) => G(k, d);
            public void SetLong(string k, long v) => D[k] = v;
            public bool GetBool(string k, bool d) => G(k, d);
            public void SetBool(string k, bool v) => D[k] = v;
            public string GetString(string k, string d) => G(k, d);
            public void SetString(string k, string v) => D[k] = v;
        }

        internal interface IStore
        {
            int GetInt(string k, int d);
            void SetInt(string k, int v);
            float GetFloat(string k, float d);
            void SetFloat(string k, float v);
            long GetLong(string k, long d);
            void SetLong(string k, long v);
            bool GetBool(string k, bool d);
            void SetBool(string k, bool v);
            string GetString(string k, string d);
            void SetString(string k, string v);
        }

        /// <summary>Klucz ZDO pola: górne bez sufiksu, dolne z sufiksem _2.</summary>
        public static string Key(string baseKey, int slot)
        {
            // Any slot other than Top gets the _2 suffix, including out-of-range values.
            return slot == Top ? baseKey : baseKey + Suffix2;
        }

        /// <summary>Nazwa pola do komunikatów.</summary>
        public static string Name(int slot)
        {
            return slot == Top ? "górne" : "dolne";
        }

        public static string NameCap(int slot)
        {
            return slot == Top ? "Pole górne" : "Pole dolne";
        }

        /// <summary>Drugie pole na tym samym słupie.</summary>
        public static int Other(int slot)
        {
            return slot == Top ? Bottom : Top;
        }

        /// <summary>
        /// Wysokość znaku nad szczytem siatki słupa; górne pole leży wyżej od dolnego.
        /// </summary>
        public static float StackHeight(int slot, float meshTop)
        {
            // The bottom glyph sits at meshTop + 0.22, and the top glyph sits one glyph height
            // plus 0.12 higher. For example, meshTop 2 gives 2.22 for the bottom glyph and 2.58
            // for the top one.
            float o = meshTop + AboveTopGap + 0.12f;
            float w = o + GlyphSize + 0.12f;
            return slot == Top ? w : o;
        }

        public static float GlyphHeight(int slot, float centre, float niche)
        {
            // The bottom glyph stays at least 0.12 above the niche, and the top glyph stays at
            // least one glyph height plus 0.12 above the bottom one. For example, centre 1 and
            // niche 0.5 give bottom max(0.62, 0.8) = 0.8 and top max(1.16, 1.2) = 1.2.
            float bottom = Mathf.Max(niche + 0.12f, centre + BottomOffset);
            float top = Mathf.Max(bottom + GlyphSize + 0.12f, centre + TopOffset);
            return slot == Top ? top : bottom;
        }

        /// <summary>Skala znaku do wysokości GlyphSize, ograniczona do [0.1, 1].</summary>
        public static float FitScale(float naturalHeight)
        {
            // A natural height of 0.48 gives 0.5, while 0.1 would give 2.4 and is clamped to 1.
            // Heights near zero keep scale 1.
            return naturalHeight > 0.001f
                ? Mathf.Clamp(GlyphSize / naturalHeight, 0.1f, 1f)
                : 1f;
        }

        public static bool IsTextRenderer(bool hasTmp, bool hasTextMesh)
        {
            return hasTmp || hasTextMesh;
        }

        public static float FitFor(MagiaRuneId id, float naturalHeight)
        {
            // The rune id does not affect the result; it is FitScale of the height.
            return FitScale(naturalHeight);
        }

        /// <summary>Widoczna wysokość znaku.</summary>
        public static float VisibleSize
        {
            get { return 0.26f; }
        }

        /// <summary>Siatki kwadu, na których rysowany jest znak.</summary>
        public static bool IsGlyphQuadMesh(string meshName)
        {
            return meshName == "MR_ZnakKwad" || meshName == "DagazZnakKwad" || meshName == "Quad";
        }

        /// <summary>Widoczna wysokość znaku z linii: rozpiętość pionowa + szerokość linii.</summary>
        public static float LinesVisible(float yMin, float yMax, float coreWidth)
        {
            // A negative span or width counts as 0. For example, yMin 0.1, yMax 0.3 and width
            // 0.035 give 0.235.
            return Mathf.Max(0f, yMax - yMin) + Mathf.Max(0f, coreWidth);
        }

        public static float QuadVisible(float quadHeight) { return quadHeight * QuadBody; }

        public static float VisibleFit(float visibleHeight)
        {
            // A visible height of 0.52 gives 0.5. Heights near zero keep scale 1.
            return visibleHeight > 0.001f ? Mathf.Clamp(VisibleSize / visibleHeight, 0.1f, 1f) : 1f;
        }

        public static int Bindrune(int a, int b)
        {
            // An empty slot (a negative value) or the same rune in both slots never forms a
            // bindrune.
            if (a < 0 || b < 0 || a == b) return -1;
            const int Sowilo = 7, Tiwaz = 6;
            // Only the Sowilo and Tiwaz pair, in either slot order, yields a bindrune value; every
            // other pair gives -1.
            if ((a == Sowilo && b == Tiwaz) || (a == Tiwaz && b == Sowilo)) return 24;
            return -1;
        }

        internal struct State
        {
            public int Rune, Level, MaxSummons;
            public float Radius;
            public bool Susp;
            public long Pid;
        }

        internal static State Read(IStore s, int slot)
        {
            // An empty slot reads as rune -1, level 1, radius 0, 3 summons, not suspended and pid
            // 0. A stored level outside 1..4 is clamped into that range.
            return new State
            {
                Rune     = s.GetInt(Key("mr_slup_rune", slot), -1),
                Level    = Mathf.Clamp(s.GetInt(Key("mr_slup_level", slot), 1), 1, 4),
                Radius   = s.GetFloat(Key("mr_slup_radius", slot), 0f),
                MaxSummons = s.GetInt(Key("mr_slup_max", slot), 3),
                Susp     = s.GetBool(Key("mr_slup_susp", slot), false),
                Pid      = s.GetLong(Key("mr_slup_pid", slot), 0L),
            };
        }

        /// <summary>Na jednym słupie mogą stać tylko dwie różne runy.</summary>
        internal static bool CanInsert(IStore s, int slot, int rune)
        {
            if (slot < 0 || slot >= Count || rune < 0) return false;
            // Only the other slot is checked, so a slot may be overwritten with a new rune, but
            // the same rune may not sit in both slots.
            return s.GetInt(Key("mr_slup_rune", Other(slot)), -1) != rune;
        }

        /// <summary>Limit promienia słupa z mnożnikiem zapisanym w ZDO.</summary>
        public static float MaxFor(ZDO zdo)
        {
            // The result lies between 15 and 25. A null ZDO or a missing multiplier gives 25.
            return PillarMaxRadius * (zdo != null ? Mathf.Clamp(zdo.GetFloat(ZCeilMul, 1f), 0.6f, 1f) : 1f);
        }

        public static float CapFor(ZDO zdo, float handMax)
        {
            bool p = zdo != null && zdo.GetBool("magia_slup", false);
            // A ZDO flagged magia_slup gets a cap of at least 25, whatever the hand limit is.
            return p ? Mathf.Max(handMax, PillarMaxRadius) : handMax;
        }

        internal static float Shared(IStore s)
        {
            // A stored shared radius above 0 is used directly. Otherwise the larger per-slot
            // radius is returned, or 0 when neither slot has one.
            float v = s.GetFloat(ZRadiusShared, 0f);
            if (v > 0f) return v;
            return Mathf.Max(s.GetFloat(Key("mr_slup_radius", 0), 0f), s.GetFloat(Key("mr_slup_radius", 1), 0f));
        }

        internal static void SetShared(IStore s, float radius)
        {
            s.SetFloat(ZRadiusShared, radius);
            // Both per-slot radii are overwritten too, so Read returns the same radius for either
            // slot.
            for (int i = 0; i < Count; i++) s.SetFloat(Key("mr_slup_radius", i), radius);
        }

        internal static bool Insert(IStore s, int slot, int rune, int level, float radius, int maxSummons, long pid)
        {
            if (!CanInsert(s, slot, rune)) return false;
            // Inserting into one slot also changes the other slot's radius, because the radius is
            // shared.
            SetShared(s, radius);
            s.SetInt(Key("mr_slup_max", slot), maxSummons);
            s.SetInt(Key("mr_slup_rune", slot), rune);
            s.SetInt(Key("mr_slup_level", slot), Mathf.Clamp(level, 1, 4));
            s.SetInt(Key("mr_slup_lv105", slot), 1);
            s.SetInt(Key("mr_slup_lv106", slot), 1);
            s.SetBool(Key("mr_slup_susp", slot), false);
            s.SetLong(Key("mr_slup_pid", slot), pid);
            // The bind key is recomputed after the rune is written, so it reflects both slots.
            UpdateBind(s);
            return true;
        }

        internal static bool Resize(IStore s, int slot, int rune, float radius, int maxSummons)
        {
            // Applies only to a slot that already holds this rune. The rune and level stay
            // unchanged.
            if (slot < 0 || slot >= Count || rune < 0 || s.GetInt(Key("mr_slup_rune", slot), -1) != rune) return false;
            SetShared(s, radius);
            s.SetInt(Key("mr_slup_max", slot), maxSummons);
            return true;
        }

        internal static void Remove(IStore s, int slot)
        {
            // Only the rune is cleared and the suspension reset; the level, radius, summon limit
            // and pid keys keep their values.
            s.SetInt(Key("mr_slup_rune", slot), -1);
            s.SetBool(Key("mr_slup_susp", slot), false);
            UpdateBind(s);
        }

        internal static int UpdateBind(IStore s)
        {
            int v = Bindrune(s.GetInt(Key("mr_slup_rune", 0), -1), s.GetInt(Key("mr_slup_rune", 1), -1));
            // The bind key is written only when its value changes.
            if (s.GetInt(ZBind, -1) != v) s.SetInt(ZBind, v);
            return v;
        }

        internal static int Filled(IStore s)
        {
            int n = 0;
            for (int i = 0; i < Count; i++) if (s.GetInt(Key("mr_slup_rune", i), -1) >= 0) n++;
            return n;
        }

        internal static ZPackage PackSet(int slot, int rune, int level, float radius, int maxSummons)
        {
            var p = new ZPackage();
            // Fields are written in the order slot, rune, level, radius, maxSummons, which
            // UnpackSet must read back in the same order. Slot is clamped to 0..1, level to 1..4
            // and maxSummons to 1..5, so a maxSummons of 8 is sent as 5.
            p.Write(Mathf.Clamp(slot, 0, Bottom)); p.Write(rune);
            p.Write(Mathf.Clamp(level, 1, 4)); p.Write(radius); p.Write(Mathf.Clamp(maxSummons, MagiaPillarShipRules.DefaultLimit, MagiaPillarShipRules.MaxLimit));
            return p;
        }

        internal static void UnpackSet(ZPackage p, out int slot, out int rune, out int level, out float radius, out int maxSummons)
        {
            // Reads the fields in the order PackSet writes them and clamps them again, so every
            // value that comes out is within range.
            slot = Mathf.Clamp(p.ReadInt(), 0, Bottom);
            rune = p.ReadInt(); level = Mathf.Clamp(p.ReadInt(), 1, 4);
            radius = p.ReadSingle(); maxSummons = Mathf.Clamp(p.ReadInt(), MagiaPillarShipRules.DefaultLimit, MagiaPillarShipRules.MaxLimit);
        }
    }
}
