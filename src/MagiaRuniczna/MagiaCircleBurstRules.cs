/*
 * Holds the numeric rules for rune-circle bursts: a fixed table of 13 circle specs looked up by
 * prefab name, a power value built from a pool amount plus recently poured amounts, and per-effect
 * damage, push, duration and slow numbers. Callers resolve a prefab to a table index with Find,
 * turn the pool and per-key recent gains into a 0..1 power with Power01 and Recent, then pass
 * Scale of that power to For and the power itself to Radius. Poured amounts live in one static
 * dictionary keyed by string, filled by NoteGain, pruned by Recent and Sweep and dropped by
 * Forget. SelfTest checks these rules against fixed numbers and names the first failing group.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaCircleBurstRules
    {
        /// <summary>
        /// Effect family of each circle; None has no case in For, so it yields an all-zero Effect.
        /// </summary>
        internal enum Fx
        {
            None, Fire, Crush, Poison, Root, Ember, Calm, Shove,
            FrostWave, Splinters, Blind, Frenzy, Spikes
        }
        /// <summary>
        /// One table row: the prefab name matched by Find, a pour identifier and rune label carried
        /// as data (Pour is null in three rows), the effect family, and the radius Radius returns
        /// for kinds that don't grow with power.
        /// </summary>
        internal struct Spec
        {
            internal string Prefab;
            internal string Pour;
            internal string Rune;
            internal Fx Kind;
            internal float Radius;
        }
        /// <summary>
        /// Burst numbers returned by For; any field a kind does not set stays 0.
        /// </summary>
        internal struct Effect
        {
            internal float Damage;
            internal float Push;
            internal float Seconds;
            internal float Slow;
        }
        /// <summary>
        /// Power01 divides the combined pool and recent amount by this, so 400 or more gives full
        /// power.
        /// </summary>
        internal const float MaxPower = 400f;
        /// <summary>
        /// Age in seconds after which a poured amount stops counting in Recent and after which
        /// Sweep may drop a key; For also uses it as the Shove push factor.
        /// </summary>
        internal const float Window = 60f;
        /// <summary>
        /// Multiplier Scale returns at power 0.
        /// </summary>
        internal const float Floor = 0.3f;
        /// <summary>
        /// Returns the row index for a prefab name, or -1 for null, empty or unknown names. Text
        /// from the first '(' on is cut and spaces are trimmed, so "RuneOfKenaz_Zone(Clone)"
        /// matches row 0; a name starting with '(' is kept whole. The first exact match wins.
        /// </summary>
        internal static int Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return -1;
            int cut = prefab.IndexOf('(');
            if (cut > 0) prefab = prefab.Substring(0, cut);
            prefab = prefab.Trim();
            for (int i = 0; i < Specs.Length; i++)
                if (Specs[i].Prefab == prefab) return i;
            return -1;
        }
        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
        // Siła pola = pula + pamięć wlewów; [0,1] jako ułamek, nie procent.
        internal static float Power01(float pool, float recent)
        {
            // NaN, infinities and negative inputs each count as 0 before summing; e.g. pool 380
            // plus recent 100 gives 480/400, capped to 1, and pool 200 alone gives 0.5.
            float p = (Finite(pool) ? Math.Max(0f, pool) : 0f)
                + (Finite(recent) ? Math.Max(0f, recent) : 0f);
            return Math.Min(1f, p / MaxPower);
        }
        internal static float Scale(float power01)
        {
            // Maps power linearly onto [Floor, 1]: 0 gives 0.3, 0.5 gives 0.65, 1 gives 1;
            // non-finite input counts as 0 and values outside 0..1 are clamped.
            return Floor + (1f - Floor)
                * Math.Max(0f, Math.Min(1f, Finite(power01) ? power01 : 0f));
        }
        /// <summary>
        /// An index outside the table gives radius 0. Only Frenzy and Spikes grow with power; every
        /// other kind keeps its table radius at any power.
        /// </summary>
        internal static float Radius(int idx, float power01)
        {
            if (idx < 0 || idx >= Specs.Length) return 0f;
            Spec sp = Specs[idx];
            float s = Math.Max(0f, Math.Min(1f, Finite(power01) ? power01 : 0f));
            if (sp.Kind == Fx.Frenzy) return 5f + 3f * s;   // 5–8 m
            if (sp.Kind == Fx.Spikes) return 3f + 1f * s;   // 3–4 m
            return sp.Radius;
        }
        /// <summary>
        /// k multiplies the power-dependent fields; fixed values such as Crush's 0.75 slow or
        /// FrostWave's 2 s ignore it.
        /// </summary>
        internal static Effect For(Fx kind, float k, bool boss)
        {
            Effect e = new Effect();
            switch (kind)
            {
                case Fx.Fire: e.Damage = 30f * k; break;
                case Fx.Crush: e.Damage = 12f * k; e.Slow = 0.75f; e.Seconds = 2f + k; break;
                case Fx.Poison: e.Damage = 30f * k; break;
                case Fx.Root: e.Slow = 1f; e.Seconds = 1.5f + 0.5f * k; break;
                case Fx.Ember: e.Damage = 15f * k; e.Push = 25f * k; break;
                case Fx.Calm: e.Seconds = 2f + 3f * k; break;            // nie bossa
                case Fx.Shove: e.Damage = 8f * k; e.Push = Window * k; break;
                case Fx.FrostWave: e.Damage = 18f * k; e.Push = 40f * k; e.Slow = 0.5f; e.Seconds = 2f; break;
                case Fx.Splinters: e.Damage = 12f * k; e.Push = 15f * k; break;
                case Fx.Blind: e.Seconds = 2f + k; break;
                case Fx.Frenzy: e.Seconds = 2f + 4f * k; e.Damage = 6f * k; break;
                case Fx.Spikes: e.Damage = 30f * k; e.Push = 40f * k; e.Seconds = 3f;
                    e.Slow = 3f * k; break;
            }
            if (boss)
            {
                // Norma (33% obrażeń, bez odbicia i kontroli).
                e.Damage = e.Damage / 3f;
                e.Push = 0f;
                // Spikes is the only kind that keeps its Seconds and Slow against a boss; e.g.
                // Fire at k = 1 drops from 30 to 10 damage.
                if (kind != Fx.Spikes) { e.Seconds = 0f; e.Slow = 0f; }
            }
            return e;
        }
        /// <summary>
        /// True only for non-bosses with finite max health of at most 300; e.g. 200 gives true, 800
        /// or any boss gives false.
        /// </summary>
        internal static bool Weak(float maxHealth, bool boss)
        {
            return !boss && Finite(maxHealth) && maxHealth <= 300f;
        }
        // Pamięć wlewów: delta + czas (≤ 64 wpisów na klucz).
        internal static void NoteGain(string key, float now, float delta)
        {
            // Empty keys, non-finite times and non-positive or non-finite deltas are ignored, so
            // only real gains are stored.
            if (string.IsNullOrEmpty(key) || !Finite(delta) || delta <= 0f
                || !Finite(now)) return;
            List<KeyValuePair<float, float>> list;
            if (!s_gain.TryGetValue(key, out list))
            {
                // A sweep runs only when a new key is about to be added to a map already holding
                // more than 256 keys; adding to an existing key never sweeps.
                if (s_gain.Count > 256) Sweep(now);
                list = new List<KeyValuePair<float, float>>();
                s_gain[key] = list;
            }
            list.Add(new KeyValuePair<float, float>(now, delta));
            // Keeps the 64 newest entries by dropping the oldest from the front.
            if (list.Count > 64) list.RemoveRange(0, list.Count - 64);
        }
        // Suma wlewów bieżącego okna (usuwa przeterminowane).
        internal static float Recent(string key, float now)
        {
            List<KeyValuePair<float, float>> list;
            // Unknown or empty keys sum to 0.
            if (string.IsNullOrEmpty(key) || !s_gain.TryGetValue(key, out list))
                return 0f;
            // now + 1 s: cofnięty zegar NIE zostawia wlewów „na zapas".
            list.RemoveAll(x => now - x.Key > Window || x.Key > now + 1f);
            // Worked example from SelfTest: gains of 50 at 0 s and 20 at 30 s sum to 70 at 45 s;
            // at 75 s the first is 75 s old and removed, leaving 20.
            float s = 0f;
            for (int i = 0; i < list.Count; i++) s += list[i].Value;
            return s;
        }
        internal static void Forget(string key)
        {
            if (key != null) s_gain.Remove(key);
        }
        /// <summary>
        /// Drops keys whose list is empty or whose last entry is more than Window seconds older
        /// than now; the last entry is taken as the newest.
        /// </summary>
        private static void Sweep(float now)
        {
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            List<string> dead = new List<string>();
            foreach (KeyValuePair<string, List<KeyValuePair<float, float>>> kv in s_gain)
                if (kv.Value.Count == 0 || now - kv.Value[kv.Value.Count - 1].Key > Window)
                    dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) s_gain.Remove(dead[i]);
        }
        /// <summary>
        /// Runs fixed checks in order and stops at the first failing group, naming it in detail; on
        /// success detail summarises the rules. It uses gain key "t" and clears it before and
        /// after, so earlier entries under that key cannot change the sums.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (Find("RuneOfKenaz_Zone(Clone)") < 0
                || Find("RaidhoAnchor") >= 0 || Find("PerthoSign") >= 0
                || Find("RuneOfHealing_Link") >= 0 || Find("") >= 0)
            {
                detail = "tabela kręgów"; return false;
            }
            if (Specs.Length != 13)
            {
                detail = "13 kręgów"; return false;
            }
            if (Power01(0f, 0f) != 0f
                || Math.Abs(Power01(200f, 0f) - 0.5f) > 1e-4f
                || Power01(380f, 100f) != 1f
                || Power01(float.NaN, -5f) != 0f)
            {
                detail = "siła z puli i wlewów (limit)"; return false;
            }
            if (Math.Abs(Scale(0f) - Floor) > 1e-4f
                || Math.Abs(Scale(1f) - 1f) > 1e-4f)
            {
                detail = "mnożnik"; return false;
            }
            int zone = Find("RuneOfGebo_Zone");
            int wall = Find("RuneOfThurisaz_Wall");
            int calm = Find("RuneOfCalming_Circle");
            if (Radius(zone, 0f) != 5f || Radius(zone, 1f) != 8f
                || Radius(wall, 0f) != 3f || Radius(wall, 1f) != 4f
                || Radius(calm, 0.5f) != 12f)
            {
                detail = "promienie"; return false;
            }
            Effect cr = For(Fx.Crush, 1f, false), rt = For(Fx.Root, Scale(0f), false);
            Effect bl = For(Fx.Blind, 1f, false);
            if (cr.Seconds < 2f || cr.Seconds > 3f
                || rt.Seconds < 1.5f || rt.Seconds > 2f
                || bl.Seconds > 3f
                || For(Fx.Calm, 1f, false).Damage != 0f)
            {
                detail = "liczby efektów"; return false;
            }
            Effect bRoot = For(Fx.Root, 1f, true), bFire = For(Fx.Fire, 1f, true);
            if (bRoot.Seconds != 0f || Math.Abs(bFire.Damage - 10f) > 1e-3f)
            {
                detail = "boss"; return false;
            }
            if (!Weak(200f, false) || Weak(200f, true) || Weak(800f, false))
            {
                detail = "słabsi uciekają"; return false;
            }
            Forget("t");
            NoteGain("t", 0f, 50f);
            NoteGain("t", 30f, 20f);
            // NoteGain rejects the negative delta, so the expected sum at 45 s is 50 + 20 = 70.
            NoteGain("t", 40f, -10f);
            if (Math.Abs(Recent("t", 45f) - 70f) > 1e-3f
                || Math.Abs(Recent("t", 75f) - 20f) > 1e-3f
                || Recent("t", 200f) != 0f)
            {
                detail = "pamięć wlewów 60 s"; return false;
            }
            Forget("t");
            detail = "13 kręgów, siła pula+wlewy 60 s (limit "
                + MaxPower.ToString("0") + "), boss bez kontroli";
            return true;
        }
        /// <summary>
        /// Row order is the index Find returns; Tiwaz and Thurisaz share a pour id, and Light and
        /// Dagaz both use Blind.
        /// </summary>
        internal static readonly Spec[] Specs = new Spec[]
        {
            new Spec{ Prefab = "RuneOfKenaz_Zone", Pour = "rok_sat", Rune = "Kenaz", Kind = Fx.Fire, Radius = 8f },
            new Spec{ Prefab = "RuneOfTiwaz_Zone", Pour = "rot_sat", Rune = "Tiwaz", Kind = Fx.Crush, Radius = 8f },
            new Spec{ Prefab = "RuneOfHealing_Zone", Pour = "roh_sat", Rune = "Berkano", Kind = Fx.Poison, Radius = 6f },
            new Spec{ Prefab = "RuneOfJeran_Zone", Pour = "roj_sat", Rune = "Jeran", Kind = Fx.Root, Radius = 6f },
            new Spec{ Prefab = "RuneOfFehu_Zone", Pour = "rof_sat", Rune = "Fehu", Kind = Fx.Ember, Radius = 5f },
            new Spec{ Prefab = "RuneOfCalming_Circle", Pour = null, Rune = "Wunjo", Kind = Fx.Calm, Radius = 12f },
            new Spec{ Prefab = "RuneOfShelter_Zone", Pour = null, Rune = "Othala", Kind = Fx.Shove, Radius = 6f },
            new Spec{ Prefab = "RuneOfLight_Light", Pour = null, Rune = "Sowilo", Kind = Fx.Blind, Radius = 10f },
            new Spec{ Prefab = "RuneOfLaguz_Zone", Pour = "laguz_sat", Rune = "Laguz", Kind = Fx.FrostWave, Radius = 8f },
            new Spec{ Prefab = "RuneOfIngwaz_Zone", Pour = "ingwaz_eitr", Rune = "Ingwaz", Kind = Fx.Splinters, Radius = 6f },
            new Spec{ Prefab = "RuneOfDagaz_Zone", Pour = "dagaz_eitr", Rune = "Dagaz", Kind = Fx.Blind, Radius = 8f },
            new Spec{ Prefab = "RuneOfGebo_Zone", Pour = "gebo_eitr", Rune = "Gebo", Kind = Fx.Frenzy, Radius = 5f },
            new Spec{ Prefab = "RuneOfThurisaz_Wall", Pour = "rot_sat", Rune = "Thurisaz", Kind = Fx.Spikes, Radius = 3f }
        };
        /// <summary>
        /// Per key, a list of (time, amount) pairs in insertion order.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<float, float>>> s_gain
            = new Dictionary<string, List<KeyValuePair<float, float>>>();
    }
}
