/*
 * Hides snow particle effects inside live fire zones and brings them back once they leave every
 * zone, running at most every 0.25 s. Gather collects particle systems near each live zone,
 * NameSnow keeps those whose names look like snow, and Inside checks their position against each
 * zone's cylinder. The s_off map is passed to MagiaParticleHide.Hide; systems it holds that were
 * not kept this tick are restored, and RestoreAll releases all of them.
 */
using UnityEngine;

namespace RuneOfKenaz
{
    internal static class KenazSnow
    {
        /// <summary>
        /// Checks the system and up to two parents, so a child named "Particles" under
        /// "Blizzard_FX" still counts as snow.
        /// </summary>
        private static bool NameSnow(ParticleSystem ps) { Transform t = ps.transform; for (int i = 0; i < 3 && t != null; i++, t = t.parent) if (IsSnow(t.name)) return true; return false; }

        internal static bool IsSnow(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            // Exclusions win over matches: "footstep_snow" contains "footstep" and is rejected,
            // while "Blizzard_FX" lowercases to "blizzard_fx" and is accepted.
            for (int k = 0; k < Skip.Length; k++) if (n.Contains(Skip[k])) return false;
            for (int k = 0; k < Words.Length; k++) if (n.Contains(Words[k])) return true;
            return false;
        }

        private static readonly string[] Words = { "snow", "blizzard", "frost_fog", "snieg", "śnieg" };
        private static readonly string[] Skip = { "kenaz", "footstep", "hit", "melt", "vfx_snow_hit", "step" };
        private static ParticleSystem[] s_all = new ParticleSystem[0];
        private static readonly System.Collections.Generic.Dictionary<ParticleSystem, bool> s_off = new System.Collections.Generic.Dictionary<ParticleSystem, bool>();

        internal static bool Inside(Vector3 p)
        {
            var all = FireZone.s_all;
            for (int i = 0; i < all.Count; i++)
            {
                var z = all[i];
                // A zone counts only when it is enabled, active, not dispelling, has eitr poured
                // in and has a radius above 0.1.
                if (z == null || !z.isActiveAndEnabled || !z.IsActive || z.IsDispelling || z.PouredEitr <= 0f || z.Radius <= 0.1f) continue;
                Vector3 d = p - z.GroundCenter;
                // The vertical band runs from 4 below the ground centre to radius + 30 above it.
                // With radius 10, a point 45 above is outside, while one 20 above and 8 across is
                // inside.
                if (d.y < -4f || d.y > z.Radius + 30f) continue;
                d.y = 0f;
                if (d.magnitude <= z.Radius) return true;
            }
            return false;
        }

        private static float s_tickAt;

        internal static int Hidden => s_off.Count;

        // Co 0.25 s gasimy opad sniegu w kregach Kenaz i przywracamy ten, ktory juz w zadnym nie jest.
        internal static void Tick()
        {
            // s_tickAt holds the next allowed run time.
            if (Time.time < s_tickAt) return;
            s_tickAt = Time.time + 0.25f;
            try
            {
                s_all = Gather();
                var keep = new System.Collections.Generic.HashSet<ParticleSystem>();
                foreach (var ps in s_all)
                {
                    if (ps == null) continue;
                    if (!NameSnow(ps)) continue;
                    if (!Inside(ps.transform.position)) continue;
                    // A system is kept even if it is already hidden, so it is not restored below.
                    keep.Add(ps);
                    if (MagiaRuniczna.MagiaParticleHide.Hide(ps, s_off)) MagiaRuniczna.MagiaDiag.Info("kenaz.snow", "Kenaz ukrywa opad śniegu: gaszę " + ps.name);
                }
                if (s_off.Count == 0) return;
                var back = new System.Collections.Generic.List<ParticleSystem>();
                // Systems are gathered into a list first because Restore removes them from s_off.
                foreach (var kv in s_off) if (!keep.Contains(kv.Key)) back.Add(kv.Key);
                for (int i = 0; i < back.Count; i++) Restore(back[i]);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.snow", "Kenaz śnieg: " + e.Message, BepInEx.Logging.LogLevel.Warning); }
        }

        private static ParticleSystem[] Gather()
        {
            if (FireZone.s_all.Count == 0) return new ParticleSystem[0];
            var set = new System.Collections.Generic.HashSet<ParticleSystem>();
            foreach (var z in FireZone.s_all)
            {
                if (z == null || !z.isActiveAndEnabled || !z.IsActive || z.IsDispelling || z.PouredEitr <= 0f || z.Radius <= 0.1f) continue;
                float cap = z.Radius, reach = cap + 30f;
                // The search radius reaches the cylinder's top edge: with radius 10, reach is 40
                // and the radius is √(100 + 1600) ≈ 41.2.
                MagiaRuniczna.MagiaNearbyParticles.Collect(z.GroundCenter, Mathf.Sqrt(cap * cap + reach * reach), set);
            }
            var arr = new ParticleSystem[set.Count];
            set.CopyTo(arr);
            return arr;
        }

        private static void Restore(ParticleSystem ps)
        {
            // Release is called only for systems that were recorded in s_off.
            if (!s_off.Remove(ps)) return;
            try { MagiaRuniczna.MagiaParticleHide.Release(ps); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("KenazSnow.Restore#1", e); }
        }

        // Przywraca caly ukryty snieg.
        internal static void RestoreAll()
        {
            // Iterates over a copy of the keys because Restore changes s_off.
            foreach (var k in new System.Collections.Generic.List<ParticleSystem>(s_off.Keys)) Restore(k);
            s_off.Clear();
        }
    }
}
