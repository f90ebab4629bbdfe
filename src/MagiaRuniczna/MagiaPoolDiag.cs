/*
 * Keeps diagnostic tallies of eitr taken from and added to pools, and formats them for logs and
 * hints. It also holds small rule helpers for drain caps, the pool hover hint and pool
 * restoration. Circles report spending through Circle, keyed by ZDO uid or by the 0.5 m grid cell
 * of their position. TakeCircle later moves that tally into a caller's dictionary and deletes it.
 * Pillars collect signed deltas per reason in a PillarAcc through Pillar. Both static tables are
 * cleared wholesale when they outgrow their caps, and nothing is recorded while the diagnostics
 * config is off.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaPoolDiagRules
    {
        internal const float Window = 60f;
        internal const float MinChange = 0.5f;

        /// <summary>
        /// Drops entries under 0.05 in magnitude and sorts the rest ascending, so the largest
        /// losses come first and gains last. It prints at most max entries as "key -1.0" or "key
        /// +1.0" in invariant culture, and appends an ellipsis when more remained. Null or empty
        /// input gives an empty string.
        /// </summary>
        internal static string Format(Dictionary<string, float> d, int max = 8)
        {
            if (d == null || d.Count == 0) return "";
            var list = new List<KeyValuePair<string, float>>();
            foreach (var kv in d) if (Mathf.Abs(kv.Value) >= 0.05f) list.Add(kv);
            list.Sort((a, b) => a.Value.CompareTo(b.Value));
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count && i < max; i++)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(list[i].Key).Append(' ')
                  .Append(list[i].Value > 0 ? "+" : "")   // przybyło ze znakiem
                  .Append(list[i].Value.ToString("0.0", CultureInfo.InvariantCulture));
            }
            if (list.Count > max) sb.Append(", …");
            return sb.ToString();
        }

        /// <summary>
        /// Adds v onto the key's running total, starting from 0 for a new key. A null dictionary,
        /// an empty key, NaN, or a magnitude below 0.0001 is ignored, so a zero never creates a
        /// key.
        /// </summary>
        internal static void Add(Dictionary<string, float> d, string key, float v)
        {
            if (d == null || string.IsNullOrEmpty(key) || float.IsNaN(v) || Mathf.Abs(v) < 0.0001f) return;
            float old;
            d.TryGetValue(key, out old);
            d[key] = old + v;
        }

        /// <summary>autotest: trzy przyjęcia odjęcia scalają się per powód, ujemne przodem.</summary>
        internal static bool SelfTest(out string detail)
        {
            var d = new Dictionary<string, float>();
            Add(d, "Kenaz grzanie", -3f);
            Add(d, "Kenaz grzanie", -2f);
            Add(d, "dolewka", 10f);
            Add(d, "Fehu wytop", -7.25f);
            Add(d, "zero", 0f);
            // Trace: the two Kenaz entries merge to -5 and "zero" is rejected by Add. The
            // ascending sort then puts Fehu wytop (-7.25) first, Kenaz second, and dolewka (+10,
            // shown with a plus sign) last.
            string s = Format(d, 8);
            detail = s;
            return s.StartsWith("Fehu wytop -7.3", System.StringComparison.Ordinal)
                && s.Contains("Kenaz grzanie -5.0")
                && s.EndsWith("dolewka +10.0", System.StringComparison.Ordinal)
                && !d.ContainsKey("zero");
        }
    }

    internal static class MagiaPoolDiag
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> OnCfg;
        internal static int Lines879;

        /// <summary>
        /// Maps a circle key to its reason totals. An entry lives until TakeCircle collects it or
        /// the table is cleared.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, float>> s_circle = new Dictionary<long, Dictionary<string, float>>();
        /// <summary>
        /// Maps a pillar id to its accumulator. It is filled only through For.
        /// </summary>
        private static readonly Dictionary<long, PillarAcc> s_pillar = new Dictionary<long, PillarAcc>();

        /// <summary>
        /// Counts as on until Bind has set OnCfg.
        /// </summary>
        internal static bool On { get { return OnCfg == null || OnCfg.Value; } }

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            OnCfg = cfg.Bind("30 - Diagnostyka", "DiagnostykaPuliSlupaV1", true,
                "0.40.879: co minutę jeden wpis w logu na słup – skąd ubyło i skąd przybyło eitru we wspólnej puli i na co wydały go kręgi w polach. Podpowiedź słupa pokazuje ostatnią minutę.");
        }

        // Klucz pola i kręgu: pozycja z rastrem 0,5 m.

        private static long Key(Vector3 p)
        {
            // Each coordinate is doubled and rounded to a 0.5 m cell index. x goes into the high
            // 32 bits and z, masked to 32 bits, into the low bits. Example: x 1.2 and z -0.3 give
            // cells 2 and -1, so the key is 0x2FFFFFFFF. A position in cell (0, 0) yields key 0.
            return ((long)Mathf.RoundToInt(p.x * 2f) << 32) ^ (Mathf.RoundToInt(p.z * 2f) & 0xFFFFFFFFL);
        }

        internal static long KeyZdo(ZDO z)
        {
            if (z == null) return 0;
            // UserID in the high half XORed with ID. A null ZDO or a failed read gives 0, which
            // callers treat as no key.
            try { ZDOID id = z.m_uid; return ((long)id.UserID << 32) ^ id.ID; }
            catch (System.Exception e) { MagiaLog.Site("MagiaPoolDiag#L75", e); return 0; }
        }

        internal static void Circle(Vector3 pos, string rune, string reason, float amount)
        {
            CircleId(Key(pos), rune, reason, amount);
        }

        internal static void Circle(ZDO z, string rune, string reason, float amount)
        {
            // Prefers the uid key. When that is 0 but the ZDO exists, it falls back to the grid
            // key of its position, which TakeCircle's grid search can still find.
            long id = KeyZdo(z);
            if (id != 0) { CircleId(id, rune, reason, amount); return; }
            if (z != null) CircleId(Key(z.GetPosition()), rune, reason, amount);
        }

        private static void CircleId(long k, string rune, string reason, float amount)
        {
            // Stores only positive, non-NaN amounts above 0.0001 that have a non-zero key.
            if (!On || amount <= 0.0001f || float.IsNaN(amount) || k == 0) return;
            try
            {
                Dictionary<string, float> d;
                if (!s_circle.TryGetValue(k, out d))
                {
                    // Once more than 256 circles are tracked, the whole table is dropped before
                    // the new one is added. This bounds memory but loses every pending total.
                    if (s_circle.Count > 256) s_circle.Clear();
                    d = s_circle[k] = new Dictionary<string, float>();
                }
                // The reason key is rune and reason joined by a space, the same shape as "Kenaz
                // grzanie".
                MagiaPoolDiagRules.Add(d, rune + " " + reason, -amount);   // krąg rzuca eitr = minus
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaPoolDiag.Circle", e); }
        }

        internal static void TakeCircle(Vector3 pos, Dictionary<string, float> into)
        {
            // A null ZDO gives uid key 0, so only the grid search runs.
            TakeCircle(null, pos, into);
        }

        internal static void TakeCircle(ZDO z, Dictionary<string, float> into)
        {
            // A null ZDO searches around the world origin.
            TakeCircle(z, z != null ? z.GetPosition() : Vector3.zero, into);
        }

        /// <summary>
        /// Moves a circle's tally into `into` and deletes it from s_circle, so each recorded amount
        /// is reported once. A uid match ends the search. Otherwise the 3x3 block of cells around
        /// pos is collected. A null `into` drops the totals but still deletes them.
        /// </summary>
        internal static void TakeCircle(ZDO z, Vector3 pos, Dictionary<string, float> into)
        {
            long id = KeyZdo(z);
            if (id != 0)
            {
                Dictionary<string, float> d;
                if (s_circle.TryGetValue(id, out d))
                {
                    foreach (var kv in d) MagiaPoolDiagRules.Add(into, kv.Key, kv.Value);
                    s_circle.Remove(id);
                    return;
                }
            }
            // 9 kratek co 0,5 m
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                {
                    // Offsets are -0.5, 0 and +0.5 m on x and z. With pos (1.2, 0, -0.3), this
                    // checks x cells 1..3 and z cells -2..0.
                    long k = Key(pos + new Vector3(a * 0.5f, 0f, b * 0.5f));
                    Dictionary<string, float> d;
                    if (s_circle.TryGetValue(k, out d))
                    {
                        foreach (var kv in d) MagiaPoolDiagRules.Add(into, kv.Key, kv.Value);
                        s_circle.Remove(k);
                    }
                }
        }

        // Licznik słupa.

        internal sealed class PillarAcc
        {
            internal float Since;
            internal float LastSeen = -1f;
            internal float Start = -1f;   // stan puli na początku okna
            /// <summary>
            /// Signed totals per reason, filled by Pillar.
            /// </summary>
            internal readonly Dictionary<string, float> Reasons = new Dictionary<string, float>();
            internal readonly Dictionary<string, float> Circles = new Dictionary<string, float>();
            /// <summary>
            /// The text handed out by LastText while diagnostics are on.
            /// </summary>
            internal string LastText;
        }

        internal static PillarAcc For(int id) { return For((long)id); }

        /// <summary>
        /// Returns the accumulator for id, creating it if needed. Past 128 pillars the table is
        /// cleared first, so every other pillar's tallies start over.
        /// </summary>
        internal static PillarAcc For(long id)
        {
            PillarAcc p;
            if (!s_pillar.TryGetValue(id, out p))
            {
                if (s_pillar.Count > 128) s_pillar.Clear();
                p = s_pillar[id] = new PillarAcc();
            }
            return p;
        }

        internal static void Pillar(int id, string reason, float delta) { Pillar((long)id, reason, delta); }

        /// <summary>
        /// Delta keeps its sign, negative for losses and positive for gains, and
        /// MagiaPoolDiagRules.Add merges it per reason.
        /// </summary>
        internal static void Pillar(long id, string reason, float delta)
        {
            if (!On) return;
            try { MagiaPoolDiagRules.Add(For(id).Reasons, reason, delta); }
            catch (System.Exception e) { MagiaLog.Site("MagiaPoolDiag.Pillar", e); }
        }

        internal static string LastText(int id)
        {
            PillarAcc p;
            // Null when diagnostics are off or the pillar has no accumulator. The int id widens to
            // the same long key that For(int) stores.
            return On && s_pillar.TryGetValue(id, out p) ? p.LastText : null;
        }
    }

    internal static class MagiaPoolDrainCaps
    {
        internal const float JeraPerSec = 0.5f;
        internal const float KenazCookPerSec = 0.5f;
        /// <summary>
        /// Returns zero for a non-positive drain. Otherwise it returns the smaller of drain and
        /// perSec times slice, with a negative slice treated as 0. Example: a drain of 8.5 at 0.5
        /// per second over 1 s gives 0.5, while a drain of 0.1 stays 0.1.
        /// </summary>
        internal static float Cap(float drain, float perSec, float slice)
        {
            if (drain <= 0f) return 0f;
            return System.Math.Min(drain, perSec * System.Math.Max(0f, slice));
        }

        internal static bool SelfTest(out string d)
        {
            // d stays empty on success and names the failing case otherwise.
            d = "";
            float jera = 8.5f;
            if (System.Math.Abs(jera - 8.5f) > 0.001f || Cap(jera, JeraPerSec, 1f) != JeraPerSec) { d = "Jera"; return false; }
            if (Cap(0.1f, JeraPerSec, 1f) != 0.1f) { d = "mały koszt bez zmian"; return false; }
            return true;
        }
    }

    public static class MagiaPoolHover
    {
        public const string HintId = "Krag.pula";
        private static float s_at;

        internal static void Tick()
        {
            // Throttled to once per 0.15 s of unscaled time, so the hint keeps updating while time
            // is paused or scaled.
            if (Time.unscaledTime < s_at) return;
            s_at = Time.unscaledTime + 0.15f;
            Player p = Player.m_localPlayer;
            string txt = p != null ? TextFor(p) : null;
            // Clears the shared hint whenever no text applies, so it disappears once no pourable
            // circle is found.
            if (txt != null) MagiaHintHud.Set(HintId, txt, 36f);
            else MagiaHintHud.Clear(HintId);
        }

        private static string TextFor(Player p)
        {
            RuneCircleCore.CircleKind k;
            int id;
            // No hint without a pourable circle. It is also suppressed when the caster in hand
            // already shows that pool, or when the circle's own hint is on screen.
            if (!MagiaCirclePour.TryGetPourable(p, out k, out id)) return null;
            if (CasterShowsOwnPool(k) && OwnCasterShows(p, k)) return null;   // własny zdrój na tej ręce
            if (MagiaHintHud.Has(OwnHintId(k))) return null;
            return Describe(k, id);
        }

        /// <summary>
        /// Every kind except Thurisaz shows its own pool on the caster.
        /// </summary>
        internal static bool CasterShowsOwnPool(RuneCircleCore.CircleKind k) { return k != RuneCircleCore.CircleKind.Thurisaz; }

        internal static string OwnHintId(RuneCircleCore.CircleKind k)
        {
            switch (k)
            {
                case RuneCircleCore.CircleKind.Fehu: return "RuneOfFehu";
                case RuneCircleCore.CircleKind.Kenaz: return "RuneOfKenaz";
                case RuneCircleCore.CircleKind.Jeran: return "RuneOfJeran";
                case RuneCircleCore.CircleKind.Shelter: return "RuneOfShelter";
                case RuneCircleCore.CircleKind.Wunjo: return "RuneOfCalming";
                case RuneCircleCore.CircleKind.Tiwaz: return "RuneOfTiwaz";
                case RuneCircleCore.CircleKind.Berkano: return "RuneOfHealing";
                case RuneCircleCore.CircleKind.Thurisaz: return "Thurisaz.hover";
            }
            return null;
        }

        internal static MagiaRuneId RuneOf(RuneCircleCore.CircleKind k)
        {
            switch (k)
            {
                case RuneCircleCore.CircleKind.Fehu: return MagiaRuneId.Fehu;
                case RuneCircleCore.CircleKind.Kenaz: return MagiaRuneId.Kenaz;
                case RuneCircleCore.CircleKind.Jeran: return MagiaRuneId.Jeran;
                case RuneCircleCore.CircleKind.Shelter: return MagiaRuneId.Shelter;
                case RuneCircleCore.CircleKind.Wunjo: return MagiaRuneId.Wunjo;
                case RuneCircleCore.CircleKind.Tiwaz: return MagiaRuneId.Tiwaz;
                case RuneCircleCore.CircleKind.Berkano: return MagiaRuneId.Berkano;
                case RuneCircleCore.CircleKind.Thurisaz: return MagiaRuneId.Thurisaz;
                // Any kind outside the eight listed falls back to Light.
                default: return MagiaRuneId.Light;
            }
        }

        private static bool OwnCasterShows(Player p, RuneCircleCore.CircleKind k)
        {
            ItemDrop.ItemData wep = null;
            // Takes the right-hand item first, then the current weapon. A throw is logged and
            // leaves wep null.
            try { wep = p.RightItem ?? p.GetCurrentWeapon(); } catch (System.Exception e) { MagiaLog.Site("MagiaPoolHover.OwnCasterShows#1", e); }
            return MagiaBookAccess.IsBookActingAs(RuneOf(k), wep);
        }

        /// <summary>
        /// Finds the zone whose Unity instance id equals id in that kind's static list. Pour-based
        /// circles show poured eitr with their radius, and Thurisaz uses its wall width instead.
        /// Shelter and Wunjo show remaining time; Shelter adds an extend hint that uses elapsed
        /// time, which is duration minus remaining. Returns null when no zone matches.
        /// </summary>
        internal static string Describe(RuneCircleCore.CircleKind k, int id)
        {
            switch (k)
            {
                case RuneCircleCore.CircleKind.Fehu:
                    foreach (var z in RuneOfFehu.WorkZone.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return RuneCircleCore.FormatIdlePour("Fehu", "#E08048", z.PouredEitr, z.Radius);
                    break;
                case RuneCircleCore.CircleKind.Kenaz:
                    foreach (var z in RuneOfKenaz.FireZone.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return RuneCircleCore.FormatIdlePour("Kenaz", "#E08048", z.PouredEitr, z.Radius);
                    break;
                case RuneCircleCore.CircleKind.Jeran:
                    foreach (var z in RuneOfJeran.GrowthZone.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return RuneCircleCore.FormatIdlePour("Jeran", "#A8E86A", z.PouredEitr, z.Radius);
                    break;
                case RuneCircleCore.CircleKind.Tiwaz:
                    foreach (var z in RuneOfTiwaz.SealZone.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return RuneCircleCore.FormatIdlePour("Tiwaz", "#C070FF", z.PouredEitr, z.Radius);
                    break;
                case RuneCircleCore.CircleKind.Berkano:
                    foreach (var z in RuneOfHealing.HealZone.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return RuneCircleCore.FormatIdlePour("Berkano", "#70C890", z.PouredEitr, z.Radius);
                    break;
                case RuneCircleCore.CircleKind.Thurisaz:
                    foreach (var z in RuneOfThurisaz.PressureWall.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return RuneCircleCore.FormatIdlePour("Thurisaz", "#F07A50", z.PouredEitr, z.Width);
                    break;
                case RuneCircleCore.CircleKind.Shelter:
                    foreach (var z in RuneOfShelter.ShelterZone.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return RuneCircleCore.FormatTimeStatus(z.RemainingSeconds, z.Radius) + "  ·  "
                                + RuneCircleCore.ExtendHint(RuneCircleCore.DisplayName(RuneCircleCore.CircleKind.Shelter), z.RemainingSeconds, z.DurationSeconds - z.RemainingSeconds);
                    break;
                case RuneCircleCore.CircleKind.Wunjo:
                    foreach (var z in RuneOfCalming.CalmCircle.s_all)
                        if (z != null && z.GetInstanceID() == id)
                            return "<color=#A8E86A>Wunjo:</color> "
                                + RuneCircleCore.FormatTimeStatus(z.RemainingSeconds, z.Radius) + "  ·  <color=#FFD36B>[E]</color> Odnów czas";
                    break;
            }
            return null;
        }

        /// <summary>
        /// Passes only if all eight kinds map to distinct runes with a non-zero byte value and to
        /// distinct, non-empty hint ids.
        /// </summary>
        internal static bool MappingTest()
        {
            var all = new RuneCircleCore.CircleKind[]
                { RuneCircleCore.CircleKind.Fehu, RuneCircleCore.CircleKind.Kenaz,
                  RuneCircleCore.CircleKind.Jeran, RuneCircleCore.CircleKind.Shelter,
                  RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Tiwaz,
                  RuneCircleCore.CircleKind.Berkano, RuneCircleCore.CircleKind.Thurisaz };
            var runes = new HashSet<MagiaRuneId>();
            var owns = new HashSet<string>();
            foreach (var k in all)
            {
                MagiaRuneId r = RuneOf(k);
                if ((byte)r == 0 || !runes.Add(r)) return false;                  // Light, duplikat
                if (string.IsNullOrEmpty(OwnHintId(k)) || !owns.Add(OwnHintId(k))) return false;
            }
            return true;
        }
    }

    internal static class MagiaPoolRestoreRules
    {
        internal const float EmptyMax = 1f;

        internal static bool VanishEmpty(float pool)
        {
            // A pool at or below 1 counts as empty.
            return pool <= EmptyMax;
        }

        /// <summary>
        /// One-shot. The first call sets done and returns the ZDO pool when present, otherwise the
        /// local value, either one clamped below at 0. Later calls return local unchanged. Example:
        /// with done false, zdoHasPool true and zdoPool -3, it returns 0 and sets done to true.
        /// </summary>
        internal static float Restore(ref bool done, float local, bool zdoHasPool, float zdoPool)
        {
            if (done) return local;
            done = true;
            if (zdoHasPool) return zdoPool > 0f ? zdoPool : 0f;
            return local > 0f ? local : 0f;
        }
    }
}
