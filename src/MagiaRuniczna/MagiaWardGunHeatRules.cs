/*
 * Heat model for ward gun shots. PerShot derives per-shot heat from the cooldown so a gun
 * overheats on its fifth shot, and SimOverheat steps a shot-and-cool loop to count shots and
 * seconds until overheating. AuditTable prints either the stored Heat values or the derived ones
 * for every non-support gun. SelfTest checks the derived values against fixed ranges and the
 * stored ones against their expected outcomes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>624: liczniki przegrzania Mocy Strażnika — PRZED vs PO (dla wyceny i testów).</summary>
    internal static class MagiaWardGunHeatRules
    {
        internal const float TargetShots = 5f;
        internal const float HeatMax = 100f;
        internal const float CoolPerSec = 8f;

        /// <summary>Heat na strzał tak, by 5 strzałów (z chłodzeniem między nimi) = HeatMax.</summary>
        internal static float PerShot(float cooldown)
        {
            // Five shots have four cooling gaps of cd seconds, each removing CoolPerSec × cd, so
            // the fifth shot lands exactly on HeatMax. Cooldown 3 gives (100 + 4×8×3) / 5 = 39.2;
            // cooldowns under 0.1 count as 0.1.
            float cd = cooldown < 0.1f ? 0.1f : cooldown;
            return (HeatMax + 4f * CoolPerSec * cd) / TargetShots;
        }

        /// <summary>Ile strzałów do OH zaczynając od zera (free ok: net ≤ 0 czyli heat ≤ 8×CD → OH nigdy).</summary>
        internal static void SimOverheat(float heatPerShot, float cooldown, out int shots, out float seconds)
        {
            shots = 0;
            seconds = 0f;
            if (heatPerShot <= 0f || cooldown < 0f)
                return;
            // Each step adds heat, stops once it reaches HeatMax (99.9999 absorbs float rounding),
            // then cools for one cooldown, floored at 0. Seconds are (shots − 1) × cooldown
            // because the first shot fires at time 0, so 39.2 with cooldown 3 gives 5 shots and 12
            // s. Shots of 0 means never: bad input, 500 shots without overheating, or the early
            // exit below.
            float h = 0f;
            for (int i = 0; i < 500; i++)
            {
                h += heatPerShot;
                shots++;
                if (h >= 99.9999f)
                {
                    seconds = (shots - 1) * cooldown;
                    return;
                }
                h -= CoolPerSec * cooldown;
                if (h < 0f) h = 0f;
                // Exits early once a shot's heat cools away fully before the next, after at least
                // four shots; e.g. heat 15 with cooldown 2 removes 16 per gap.
                if (h + heatPerShot < HeatMax && heatPerShot <= CoolPerSec * cooldown + 0.0001f && i > 2 && h < 0.001f)
                {
                    shots = 0;
                    seconds = 0f;
                    return;
                }
            }
            shots = 0;
            seconds = 0f;
        }

        internal static string AuditTable(bool after)
        {
            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            sb.Append(after ? "PO 0.40.610" : "PRZED 0.40.610").Append('\n');
            sb.Append("runa | heat | CD | strzały do OH | czas do OH | odnowienie\n");
            foreach (MagiaWardGunRules.Gun g in MagiaWardGunRules.Guns)
            {
                if (g.Support) continue;
                float ph = after ? PerShot(g.Cooldown) : g.Heat;
                SimOverheat(ph, g.Cooldown, out int n, out float s);
                // Invariant culture keeps '.' as the decimal separator; the last column repeats
                // the cooldown as the recovery time.
                string oh = n <= 0 ? "nigdy" : n.ToString(inv);
                string ts = n <= 0 ? "nigdy" : s.ToString("0.0", inv) + " s";
                sb.Append(g.Name).Append(" | ").Append(ph.ToString("0.#", inv)).Append(" | ")
                  .Append(g.Cooldown.ToString("0.#", inv)).Append(" | ").Append(oh).Append(" | ")
                  .Append(ts).Append(" | ").Append(g.Cooldown.ToString("0.#", inv)).Append(" s\n");
            }
            return sb.ToString();
        }

        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            void T(bool ok, string n) { if (!ok) bad.Add(n); }
            // Kenaz
            SimOverheat(PerShot(3f), 3f, out int k, out float sk);
            T(k == 5 && Math.Abs(sk - 12f) < 0.05f, "Kenaz: 5 strzałów / 12 s (jest " + k + " / " + sk.ToString("0.#") + ")");
            foreach (MagiaWardGunRules.Gun g in MagiaWardGunRules.Guns)
            {
                if (g.Support) continue;
                SimOverheat(PerShot(g.Cooldown), g.Cooldown, out int n, out float s);
                T(n >= 2 && n <= 6, g.Name + " strzały 2–6 (jest " + n + ")");
                T(s >= 4f && s <= 36f, g.Name + " czas 4–36 s (jest " + s.ToString("0.#") + ")");
            }
            // Before sanity — Isaz nigdy nie przegrzewa w starym modelu
            SimOverheat(15f, 2f, out int pn, out float ps);
            T(pn == 0, "PRZED: Isaz Heat=15 nigdy nie przegrzewa");
            SimOverheat(25f, 3f, out int pn2, out float ps2);
            T(pn2 > 20, "PRZED: Kenaz Heat=25 przegrzewa dopiero po wielu strzałach (" + pn2 + ", " + ps2.ToString("0") + " s)");
            detail = bad.Count == 0 ? "OK " + AuditTable(after: true).Replace("\n", " | ") : string.Join("; ", bad);
            return bad.Count == 0;
        }
    }
}
