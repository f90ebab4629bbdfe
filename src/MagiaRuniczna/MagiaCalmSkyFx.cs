/*
 * Applies the calm-sky zones on this client. Tick, throttled to every 0.3 s, gathers up to 16 live
 * players whose ZDO carries an unexpired end time, together with their radii. It turns the effect
 * on only when the local player is outdoors and no environment is forced. While it is on, weather
 * particles near the camera are hidden and released again as the camera leaves. Harmony prefixes
 * installed by Apply scale wave height and stop Wet and Freezing on the local player inside a
 * zone. All of this shares the static source arrays and the hidden-particle dictionary.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    internal static class MagiaCalmSkyFx
    {
        /// <summary>
        /// Parallel arrays: entries 0 to s_n − 1 hold a source player and its zone radius.
        /// </summary>
        private static readonly Player[] s_src = new Player[MagiaCalmSky.MaxSources];
        private static readonly float[] s_radii = new float[MagiaCalmSky.MaxSources];
        private static int s_n;
        private static bool s_on;
        private static float s_radius = MagiaCalmSky.DefaultRadius;
        private static float s_fogPct = MagiaCalmSky.DefaultFogPct;
        private static float s_wavePct = MagiaCalmSky.DefaultWavePct;
        private static float s_tickAt;

        internal static bool On { get { return s_on; } }
        internal static int Sources { get { return s_n; } }
        internal static int Hidden { get { return s_off.Count; } }

        // ───────────────────────── wielokrotne źródła ─────────────────────────

        internal static float WeightAt(Vector3 p)
        {
            // Takes the strongest source rather than a sum, so overlapping zones don't stack.
            if (!s_on) return 0f;
            float best = 0f;
            for (int i = 0; i < s_n; i++)
            {
                Player pl = s_src[i];
                if (pl == null) continue;
                float w = MagiaCalmSky.Weight(pl.transform.position, p, s_radii[i]);
                if (w > best) best = w;
            }
            return best;
        }

        internal static bool InsideAny(Vector3 p)
        {
            if (!s_on) return false;
            for (int i = 0; i < s_n; i++)
            {
                Player pl = s_src[i];
                if (pl != null && MagiaCalmSky.Inside(pl.transform.position, p, s_radii[i])) return true;
            }
            return false;
        }

        internal static float FogFactor(Vector3 cam)
        {
            if (!s_on) return 1f;
            return MagiaCalmSky.Mul(WeightAt(cam), s_fogPct);
        }

        internal static bool LocalInside()
        {
            Player m = Player.m_localPlayer;
            // Weight 0.5 or more counts as inside; with r = 20 that is within 19 m horizontally.
            return m != null && s_on && WeightAt(m.transform.position) >= 0.5f;
        }

        // ───────────────────────────── źródła ─────────────────────────────

        internal static void Tick()
        {
            // Throttled; Refresh clears s_tickAt to force a run.
            if (Time.time < s_tickAt) return;
            s_tickAt = Time.time + MagiaCalmSky.TickSeconds;
            try
            {
                Player m = Player.m_localPlayer;
                if (m == null || ZNet.instance == null) { Off(); return; }
                // Config values are refreshed while bound; otherwise the last values, which start
                // at the defaults, remain.
                if (MagiaBindrune.NieboRadius != null) s_radius = MagiaBindrune.NieboRadius.Value;
                if (MagiaBindrune.NieboFogPct != null) s_fogPct = MagiaBindrune.NieboFogPct.Value;
                if (MagiaBindrune.NieboWavePct != null) s_wavePct = MagiaBindrune.NieboWavePct.Value;
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                // The source list is rebuilt from scratch on every tick.
                s_n = 0;
                List<Player> people = Player.GetAllPlayers();
                // Stops at the array capacity, so players beyond 16 are ignored.
                for (int i = 0; i < people.Count && s_n < s_src.Length; i++)
                {
                    Player pl = people[i];
                    if (pl == null || pl.IsDead()) continue;
                    ZNetView zn = pl.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) continue;
                    if (!MagiaCalmSky.Running(zn.GetZDO().GetLong(MagiaCalmSky.ZUntil, 0L), now)) continue;
                    // The radius comes from the caster's ZDO and defaults to the local setting.
                    // NaN or infinity falls back to that setting, and the radius is never under 1
                    // m.
                    float rr = zn.GetZDO().GetFloat(MagiaCalmSky.ZRadius, s_radius);
                    s_radii[s_n] = float.IsNaN(rr) || float.IsInfinity(rr) ? s_radius : Mathf.Max(1f, rr);
                    s_src[s_n++] = pl;
                }
                // Clears references past s_n so stale players aren't kept.
                for (int i = s_n; i < s_src.Length; i++) s_src[i] = null;
                bool was = s_on;
                // Other players' zones have no effect here while the local player is indoors or
                // under a forced environment.
                s_on = MagiaCalmSky.EffectOn(s_n, m.InInterior(), MagiaWeatherLog.ForcedNow());
                if (!s_on) { ReleaseAll(); return; }
                RuneOfDagaz.DagazFog.Ensure();
                HideWeather();
                // Logged only when the effect switches on.
                if (!was) MagiaDiag.Info("niebo.on",
                    "Spokojne Niebo: strefy " + s_n + ", promień " + s_radius.ToString("0") + " m");
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaCalmSkyFx.Tick", e);
            }
        }

        private static void Off()
        {
            s_n = 0;
            s_on = false;
            ReleaseAll();
        }

        // ───────────────────────────── Dagaz Haze ─────────────────────────────

        private static readonly Dictionary<ParticleSystem, bool> s_off =
            new Dictionary<ParticleSystem, bool>();
        private static readonly HashSet<ParticleSystem> s_set = new HashSet<ParticleSystem>();
        private static readonly List<ParticleSystem> s_back = new List<ParticleSystem>();

        private static void HideWeather()
        {
            GameCamera cam = GameCamera.instance;
            // Falls back to the player position when there is no game camera.
            Vector3 c = cam != null ? cam.transform.position : Player.m_localPlayer.transform.position;
            s_set.Clear();
            // Collects only while the camera is inside a zone; otherwise s_set stays empty and the
            // loop below releases everything.
            if (InsideAny(c)) MagiaNearbyParticles.Collect(c, 3f, s_set);
            foreach (ParticleSystem basePs in s_set)
            {
                if (basePs == null) continue;
                // Only weather-named systems that fire doesn't own are hidden.
                if (!RuneOfDagaz.DagazHaze.NameWeather(basePs)) continue;
                if (RuneOfDagaz.DagazHaze.FireOwned(basePs)) continue;
                MagiaParticleHide.Hide(basePs, s_off);
            }

            if (s_off.Count == 0) return;
            s_back.Clear();
            // Hidden systems that are destroyed or no longer nearby are restored and forgotten.
            foreach (KeyValuePair<ParticleSystem, bool> kv in s_off)
                if (kv.Key == null || !s_set.Contains(kv.Key)) s_back.Add(kv.Key);
            for (int i = 0; i < s_back.Count; i++)
            {
                s_off.Remove(s_back[i]);
                MagiaParticleHide.Release(s_back[i]);
            }
        }

        internal static void ReleaseAll()
        {
            if (s_off.Count == 0) return;
            s_back.Clear();
            // Keys are copied and the dictionary cleared before releasing, and each release has
            // its own try, so one failure doesn't stop the rest.
            foreach (KeyValuePair<ParticleSystem, bool> kv in s_off) s_back.Add(kv.Key);
            s_off.Clear();
            for (int i = 0; i < s_back.Count; i++)
                try { MagiaParticleHide.Release(s_back[i]); }
                catch (Exception e) { MagiaLog.Site("MagiaCalmSkyFx.ReleaseAll", e); }
        }

        internal static void Refresh()
        {
            // Zeroing the throttle time makes the following Tick run straight away.
            s_tickAt = 0f;
            Tick();
        }

        // ───────────────────────────── łatki ─────────────────────────────

        internal static void Apply(Harmony h)
        {
            try
            {
                // The same method also gets a postfix from MagiaWodaSciezkaFx, so the wave prefix
                // and that surface postfix are installed together.
                System.Reflection.MethodInfo wave = AccessTools.Method(typeof(WaterVolume), "GetWaterSurface");
                if (wave != null)
                    h.Patch(wave,
                        prefix: new HarmonyMethod(typeof(MagiaCalmSkyFx), "WavePrefix"),
                        postfix: new HarmonyMethod(typeof(MagiaWodaSciezkaFx), "SurfacePostfix"));
                else MagiaRunicznaPlugin.Log.LogWarning(
                    "Spokojne Niebo: nie znaleziono WaterVolume.GetWaterSurface – fale bez zmian");
                System.Reflection.MethodInfo by = AccessTools.Method(typeof(SEMan), "Internal_AddStatusEffect");
                if (by != null)
                    h.Patch(by, prefix: new HarmonyMethod(typeof(MagiaCalmSkyFx), "BlockHash"));
                // Matches this exact parameter list; with a different signature the method is null
                // and left unpatched.
                System.Reflection.MethodInfo se = AccessTools.Method(typeof(SEMan), "AddStatusEffect",
                    new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) });
                if (se != null)
                    h.Patch(se, prefix: new HarmonyMethod(typeof(MagiaCalmSkyFx), "BlockSe"));
                MagiaRunicznaPlugin.Log.LogInfo("Spokojne Niebo: fale " +
                    (wave != null ? "tak" : "nie") + ", blokada Mokry i Mrozu " + (by != null ? "tak" : "nie"));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaCalmSkyFx.Apply", e);
            }
        }

        private static void WavePrefix(Vector3 point, ref float waveFactor)
        {
            if (!s_on) return;
            // E.g. weight 1 at 25 % quarters the wave factor, and weight 0 leaves it unchanged.
            try { waveFactor = waveFactor * MagiaCalmSky.Mul(WeightAt(point), s_wavePct); }
            catch (Exception e) { MagiaLog.Site("MagiaCalmSkyFx.WavePrefix", e); }
        }

        // Wspólna reguła Mokry i Mróz.
        private static bool Covered(SEMan seman, int hash)
        {
            if (!s_on) return false;
            bool wet = hash == SEMan.s_statusEffectWet;
            bool frz = hash == SEMan.s_statusEffectFreezing;
            if (!wet && !frz) return false;
            Player self = Player.m_localPlayer;
            // Applies only to the local player's own SEMan, and only with a zone weight of at
            // least 0.5 at the player.
            if (self == null || self.IsDead() || self.GetSEMan() != seman || !LocalInside()) return false;
            if (wet)
                return MagiaCalmSky.BlockWet(EnvMan.IsWet(), true, self.InLiquid());
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return MagiaCalmSky.BlockFreezing(true, env != null ? env.m_name : null);
        }

        private static bool BlockHash(SEMan __instance, int nameHash)
        {
            // Returning false from a Harmony prefix skips the original; an exception is logged and
            // falls through to true, so the effect is still applied.
            try { if (Covered(__instance, nameHash)) return false; }
            catch (Exception e) { MagiaLog.Site("MagiaCalmSkyFx.BlockHash", e); }
            return true;
        }

        private static bool BlockSe(SEMan __instance, StatusEffect statusEffect)
        {
            try
            {
                if (statusEffect != null && Covered(__instance, statusEffect.NameHash())) return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaCalmSkyFx.BlockSe", e); }
            return true;
        }
    }
}
