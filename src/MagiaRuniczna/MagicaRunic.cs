/*
 * Tints the fog and plays ambient sound near Upiorny Gon zones, and holds the arithmetic for its
 * wave sizes, timing, boss timing and per-hit damage cap. UpiornyGonTint.Ensure creates one
 * persistent object that carries both the tint and the audio behaviours. Each frame the tint
 * compares the camera with UpiornyGonZone.All, blends RenderSettings.fogColor toward green and
 * publishes its strength in Now. The audio behaviour checks the same zone list against the local
 * player to fade in a looping game track or a synthesized drone, and schedules raven caws placed
 * toward the strongest fog. UpiornyGon594Rules is pure functions of tier g, checked by SelfTest,
 * and every Unity callback logs its exceptions through MagiaLog.Site instead of throwing.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // ---------------------------------------------------------------------------
    internal sealed class UpiornyGonTint : MonoBehaviour
    {
        /// <summary>
        /// The single instance; Ensure checks it so only one tint object is ever created.
        /// </summary>
        private static UpiornyGonTint s_i;
        /// <summary>
        /// Eased tint strength from the latest LateUpdate, readable by other code.
        /// </summary>
        internal static float Now;
        private float _k;
        /// <summary>
        /// _written is the fog colour this component last set, and _base is the colour it blends
        /// from; comparing the live fog with _written shows whether something else has changed it
        /// since.
        /// </summary>
        private Color _written, _base;
        /// <summary>
        /// True while the fog holds a colour this component wrote that has not yet been restored.
        /// </summary>
        private bool _wrote;
        private static Material s_mat;

        /// <summary>
        /// Idempotent; the object survives scene loads, and the audio behaviour shares it, so both
        /// start together.
        /// </summary>
        internal static void Ensure()
        {
            if (s_i != null) return;
            GameObject go = new GameObject("MR_GonPoswiata");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_i = go.AddComponent<UpiornyGonTint>();
            go.AddComponent<UpiornyGonAudio>();
        }

        /// <summary>
        /// Builds and caches a 64×64 white texture with a soft round alpha falloff, and returns the
        /// same material on every later call.
        /// </summary>
        internal static Material SoftMat()
        {
            if (s_mat != null) return s_mat;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Offsetting by 31.5 centres the pixel grid, and dividing by 32 puts distance
                    // 1 at the edge midpoints. Corner pixel (0,0) is about 1.39 away, so its alpha
                    // clamps to 0.
                    float dx = (x - 31.5f) / 32f, dy = (y - 31.5f) / 32f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Squaring sharpens the falloff. Centre pixel (31,31) is about 0.022 away, so
                    // a = 0.978, squared 0.956, giving alpha 243.
                    a *= a;
                    px[y * 64 + x] = new Color32(255, 255, 255,
                        (byte)(a * 255f));
                }
            }
            // Apply uploads the pixel array to the GPU; without it the texture stays blank.
            t.SetPixels32(px); t.Apply();
            // Falls back to a legacy particle shader when Sprites/Default is not found.
            s_mat = new Material(Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"))
            { mainTexture = t };
            return s_mat;
        }

        private void LateUpdate()
        {
            try
            {
                Camera cam = Camera.main;
                float target = 0f;
                if (cam != null && UpiornyGonZone.All.Count > 0)
                {
                    foreach (UpiornyGonZone g in UpiornyGonZone.All)
                    {
                        if (g == null) continue;
                        Vector3 d = cam.transform.position - g.Center;
                        // Vertical offset counts half, so a camera 40 m above the centre is scored
                        // as 20 m.
                        d.y *= 0.5f;
                        // The strongest zone wins; overlapping zones do not add up.
                        target = Mathf.Max(target,
                            UpiornyGonRules.Tint(d.magnitude, g.Radius));
                    }
                }
                // Eases at 0.8 per second, so going from 0 to full takes 1.25 s.
                _k = Mathf.MoveTowards(_k, target, Time.deltaTime * 0.8f);
                Now = _k;
                // Near zero, the base colour comes back only if the fog still equals what was
                // written, so a colour set meanwhile by other code is left alone.
                if (_k <= 0.001f)
                {
                    if (_wrote)
                    {
                        if (RenderSettings.fogColor == _written)
                            RenderSettings.fogColor = _base;
                        _wrote = false;
                    }
                    return;
                }
                Color cur = RenderSettings.fogColor;
                // If the fog is unchanged since the last write, keep the remembered base;
                // otherwise adopt the current colour as the new base. This stops the tint from
                // compounding onto itself each frame.
                _base = _wrote && cur == _written ? _base : cur;
                // At full strength the fog moves 65% of the way to dark green, and at _k = 0.5 it
                // moves 32.5%. The base alpha is kept.
                _written = Color.Lerp(_base,
                    new Color(0.18f, 0.55f, 0.28f, _base.a), 0.65f * _k);
                RenderSettings.fogColor = _written;
                _wrote = true;
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonTint.LateUpdate", e); }
        }
    }

    // ---------------------------------------------------------------------------
    // Upiorny Gon. Tabela:
    //   pierwsza grupa startowa: 8 + 2 * min(4, g)           (8–16 ludzi)
    //   posiłki 2–(3 + min(4, g)/2)
    //   żywych: 12 + 2 * min(4, g)                           (12–20)
    // ---------------------------------------------------------------------------
    internal static class UpiornyGon594Rules
    {
        /// <summary>
        /// Minimum seconds between reinforcement waves, compared with t − lastWave in WaveNow.
        /// </summary>
        internal const float ReinforceGap = 10f;
        // Boss po 60 s.
        internal const float BossAfter = 60f;
        // 12% najw. p.zdr. na cios.
        internal const float HitCapFrac = 0.12f;
        // 0.42.220: ×2,5 → ×1,5.
        internal const float BossHealthBoost = 1.5f;
        // 8–20 naraz, posiłki co ≥ 10 s, cios ≤ 12%, boss po 60 s.
        internal const int FirstBase = 8, MaxBase = 12, PerTier = 2;
        /// <summary>
        /// MinFirst is the free room needed for a first wave and also the base of ReinforceMax;
        /// MinReinforce is the smallest reinforcement and the room it needs.
        /// </summary>
        internal const int MinFirst = 3, MinReinforce = 2;

        private static bool Finite(float v) =>
            !float.IsNaN(v) && !float.IsInfinity(v);
        private static float Clamp01(double v) =>
            v < 0 ? 0f : (v > 1 ? 1f : (float)v);
        /// <summary>
        /// Tier is clamped by UpiornyGonRules and then capped at 4, so tiers above 4 behave like 4.
        /// </summary>
        internal static int Step(int g) =>
            Math.Min(4, UpiornyGonRules.ClampTier(g));
        /// <summary>
        /// FirstWave runs from 8 at g=0 to 16 at g≥4; MaxAlive runs from 12 to 20.
        /// </summary>
        internal static int FirstWave(int g) => FirstBase + PerTier * Step(g);
        internal static int MaxAlive(int g) => MaxBase + PerTier * Step(g);
        /// <summary>
        /// 3 + Step/2 gives 3 for g 0–1, 4 for g 2–3 and 5 for g≥4.
        /// </summary>
        internal static int ReinforceMax(int g) =>
            MinFirst + Step(g) / 2;
        internal static int Reinforce(int g, double r)
        {
            int max = ReinforceMax(g);
            // Maps r in [0,1] onto MinReinforce..max inclusive, and the 0.999 lets r=1 reach max
            // without passing it. For g=4 (max 5): r=1 gives 2+3=5, and r=0.5 gives
            // 2+(int)1.9995=3.
            return MinReinforce + (int)(Clamp01(r) * (max - MinReinforce + 0.999f));
        }
        /// <summary>Czy jest miejsce na falę: pierwsza potrzebuje 3 wolnych
        /// miejsc, posiłki 2.</summary>
        internal static bool WaveRoom(int g, int alive, int done)
        {
            // done counts waves already launched; zero or less means the first wave is being asked
            // for.
            int need = done <= 0 ? MinFirst : MinReinforce;
            // A negative alive count is treated as zero.
            return MaxAlive(g) - Math.Max(0, alive) >= need;
        }
        internal static int WaveSize(int g, double r, int alive, int done)
        {
            int room = MaxAlive(g) - Math.Max(0, alive);
            int want = done <= 0 ? FirstWave(g) : Reinforce(g, r);
            // The wanted size is cut to the free room and never goes below zero. For g=0 with 11
            // alive, room is 1, so any wave is 1.
            return Math.Max(0, Math.Min(want, room));
        }
        internal static bool WaveNow(bool playerHere, float t, float approach,
            float total, float retreatAt, int done, int alive,
            float distCenterToTarget, UpiornyGonRules.Phase phase,
            float lastWave, int g)
        {
            // No wave once a retreat time is set, without the player, on a non-finite time, or
            // without enough room.
            if (retreatAt > 0f || !playerHere || !Finite(t)
                || done < 0 || !WaveRoom(g, alive, done)) return false;
            if (!UpiornyGonRules.NearShore(distCenterToTarget, phase))
                return false;
            UpiornyGonRules.Phase ph =
                UpiornyGonRules.PhaseAt(t, approach, total, retreatAt);
            // Waves start only during the Approach or Linger phases.
            if (ph != UpiornyGonRules.Phase.Approach
                && ph != UpiornyGonRules.Phase.Linger) return false;
            // Nothing spawns in the first 32 s.
            if (t < 32f) return false;
            // The first wave, or one with no recorded last wave, fires at once; later ones wait
            // ReinforceGap.
            return done <= 0 || lastWave < 0f
                || t - lastWave >= ReinforceGap;
        }
        /// <summary>
        /// The boss comes once, only after at least one wave and at least 60 s of shore time.
        /// </summary>
        internal static bool BossDue(int done, bool spawned, float shoreSec) =>
            !spawned && done >= 1 && Finite(shoreSec) && shoreSec >= BossAfter;

        /// <summary>p.zdr. gwiazdy Gonu. Boss o 50 % cięższy.</summary>
        internal static float BossHealth(int kind, int g) =>
            BossHealthBoost * UpiornyGonRules.BossHealth580(kind, g);
        /// <summary>HP bossa Gonu: <paramref name="baseHp"/> × zdrowie
        /// × skala poziomu.</summary>
        internal static float BossHp(int kind, int g, float baseHp) =>
            baseHp * BossHealth(kind, g) * UpiornyGonRules.BossLevelFor(g);
        /// <summary>
        /// Same product without BossHealthBoost; SelfTest uses it as the unboosted reference.
        /// </summary>
        internal static float OldBossHp(int kind, int g, float baseHp) =>
            baseHp * UpiornyGonRules.BossHealth580(kind, g) * UpiornyGonRules.BossLevelFor(g);

        /// <summary>Nie zabija jednym. Cios najwyżej 12% najw. p.zdr.
        /// Zwraca mnożnik obrażeń.</summary>
        internal static float HitScale(float damage, float maxHp)
        {
            // Invalid or non-positive inputs return multiplier 1, leaving the damage unchanged.
            if (!Finite(damage) || !Finite(maxHp) || damage <= 0f || maxHp <= 0f)
                return 1f;
            float cap = HitCapFrac * maxHp;
            // Example: maxHp 720 gives cap 86.4, so damage 1000 gets 0.0864 and lands as 86.4.
            return damage <= cap ? 1f : cap / damage;
        }

        /// <summary>
        /// ceil(1/0.12) = ceil(8.33) = 9 hits.
        /// </summary>
        internal static int MinHitsToKill() =>
            (int)Math.Ceiling(1.0 / HitCapFrac);

        /// <summary>SELF-TEST 0.40.593.</summary>
        internal static bool SelfTest(out string detail)
        {
            // detail stays empty until a check fails or the final summary is built.
            detail = "";
            // Tiers up to 7 also cover the range above the cap of 4.
            for (int g = 0; g <= 7; g++)
            {
                if (FirstWave(g) < 8 || FirstWave(g) > MaxAlive(g)
                    || (g > 0 && FirstWave(g) < FirstWave(g - 1)))
                {
                    detail = "duża grupa na start, poziom " + g; return false;
                }
                // The starting group must beat the older group size taken near its top roll.
                if (FirstWave(g) <= UpiornyGonRules.GroupSize580(g,
                        0.999))
                {
                    detail = "start większy niż dawna fala, poziom " + g;
                    return false;
                }
                if (MaxAlive(g) < UpiornyGonRules.MaxAlive580(g))
                { detail = "limit żywych " + g; return false; }
                foreach (double r in new[] { 0d, 0.5, 0.999, 1d })
                {
                    int x = Reinforce(g, r);
                    if (x < 2 || x > ReinforceMax(g))
                    { detail = "posiłki " + g + " r " + r; return false; }
                }
                // An empty field gives the full first wave. One free slot yields a reinforcement
                // of 1 but does not count as room, while two free slots do.
                if (WaveSize(g, 0.0, 0, 0) != FirstWave(g)
                    || WaveSize(g, 0, MaxAlive(g) - 1, 3) != 1
                    || WaveRoom(g, MaxAlive(g) - 1, 3)
                    || !WaveRoom(g, MaxAlive(g) - 2, 3))
                { detail = "miejsce " + g; return false; }
                foreach (int kind in new[] { 1, 2 })
                {
                    // Boss health must include the boost and must not drop as tier rises.
                    if (BossHealth(kind, g) < BossHealthBoost
                            * UpiornyGonRules.BossHealth580(kind, g) - 0.001f
                        || (g > 0 && BossHealth(kind, g)
                            < BossHealth(kind, g - 1)))
                    { detail = "zdrowie bossa " + g; return false; }
                }
            }
            // Concrete ends of the range, matching the trace above: 2 and 3 at tier 0, 5 at tier
            // 4.
            if (Reinforce(0, 0.0) != 2 || Reinforce(0, 1.0) != 3
                || Reinforce(4, 1.0) != 5)
            { detail = "posiłki 2–3 … 2–5"; return false; }
            float approach = UpiornyGonRules.Approach(120f);
            // Five seconds past the 32 s floor plus the approach time, so phase and time checks
            // pass.
            float t1 = 32f + approach + 5f;
            float total = 86400f;
            UpiornyGonRules.Phase inShore = UpiornyGonRules.Phase.Linger;
            if (!WaveNow(true, t1, approach, total, 0f, 0, 0, 0f, inShore,
                    -1f, 1))
            { detail = "pierwsza fala"; return false; }
            // At tier 1, 10 alive leaves 4 of 14 slots. A wave 9 s after the last one is refused,
            // and one at 10 s is allowed.
            if (WaveNow(true, t1 + ReinforceGap - 1f, approach, total, 0f,
                    1, 10, 0f, inShore, t1, 1)
                || !WaveNow(true, t1 + ReinforceGap, approach, total, 0f,
                    1, 10, 0f, inShore, t1, 1))
            { detail = "posiłki co 10 s"; return false; }
            // A retreat time, an absent player, or a single free slot must each block a wave.
            if (WaveNow(true, t1 + 30f, approach, total, t1 + 20f, 3, 0, 0f,
                    inShore, t1, 1)
                || WaveNow(false, t1 + 30f, approach, total, 0f, 3, 0, 0f,
                    inShore, t1, 1)
                || WaveNow(true, t1 + 30f, approach, total, 0f, 3,
                    MaxAlive(1) - 1, 0f, inShore, t1, 1))
            {
                detail = "bez fal po bossie / bez gracza / bez miejsca";
                return false;
            }
            if (BossDue(0, false, 999f) || BossDue(1, false,
                BossAfter - 1f) || !BossDue(1, false, BossAfter)
                || BossDue(6, true, 100f))
            {
                detail = "boss po 60 s"; return false;
            }
            float giant = BossHp(1, 1, 40f);
            if (Math.Abs(BossHp(1, 0, 40f) - 240f) > 0.5f
                || Math.Abs(giant - 720f) > 0.5f
                || Math.Abs(BossHp(1, 2, 40f) - 1080f) > 0.5f
                || Math.Abs(BossHp(1, 3, 40f) - 2160f) > 0.5f)
            {
                detail = "HP Olbrzyma (240/720/1080/2160) " + giant; return false;
            }
            if (Math.Abs(BossHp(2, 0, 200f) - 1200f) > 0.5f
                || Math.Abs(BossHp(2, 1, 200f) - 2400f) > 0.5f
                || Math.Abs(BossHp(2, 2, 200f) - 2400f) > 0.5f
                || Math.Abs(BossHp(2, 3, 200f) - 5400f) > 0.5f)
            {
                detail = "HP Jarla (1200/2400/2400/5400)"; return false;
            }
            if (Math.Abs(OldBossHp(1, 1, 40f)
                - 480f) > 0.5f)
            { detail = "OldBossHp Olbrzym po Eikthyrze"; return false; }
            // With giant = 720, a 10000 hit is scaled to about 86.4. Small hits, NaN damage and
            // zero max HP pass unscaled.
            if (Math.Abs(HitScale(10000f, giant)
                    * 10000f - HitCapFrac * giant)
                    > 0.05f
                || HitScale(50f, giant) != 1f
                || HitScale(float.NaN, giant) != 1f
                || HitScale(50f, 0f) != 1f)
            { detail = "limit ciosu"; return false; }
            if (MinHitsToKill() < 7 || MinHitsToKill() > 10)
            { detail = "najmniej ciosów " + MinHitsToKill(); return false; }
            // Invariant culture keeps the number formatting in the summary independent of the
            // player's locale.
            CultureInfo U = CultureInfo.InvariantCulture;
            detail = "start " + FirstWave(0) + "–" + FirstWave(7)
                + " naraz (do " + MaxAlive(0) + "–" + MaxAlive(7)
                + " żywych), posiłki 2–" + ReinforceMax(0) + "…2–"
                + ReinforceMax(7) + " co "
                + ReinforceGap.ToString("0", U) + " s, boss po "
                + BossAfter.ToString("0", U) + " s, Olbrzym po Eikthyrze "
                + giant.ToString("0", U)
                + " HP (×1,5; było 1200 przy ×2,5), cios najwyżej "
                + (HitCapFrac * 100f).ToString("0", U) + "% (min. "
                + MinHitsToKill() + " ciosów)";
            return true;
        }
    }

    // ---------------------------------------------------------------------------
    // 0.40.564 SŁUCH: tło (dron) + krakanie. Diegetycznie, nie ogłoszenia.
    internal sealed class UpiornyGonAudio : MonoBehaviour
    {
        /// <summary>
        /// The config entries can be null before Bind; On then defaults to true and Volume to 0.3.
        /// </summary>
        internal static ConfigEntry<bool> OnCfg;
        internal static ConfigEntry<float> VolCfg;
        /// <summary>
        /// Diagnostic description of the chosen sound, filled in by Setup.
        /// </summary>
        internal static string Source = "(jeszcze nie)";
        /// <summary>
        /// Count of caws played, for diagnostics.
        /// </summary>
        internal static int Caws;
        /// <summary>
        /// Shared faded loudness from 0 to 1, also used to scale caws.
        /// </summary>
        internal static float Level;
        private AudioSource _src;
        /// <summary>
        /// Zero means no caw is scheduled.
        /// </summary>
        private float _nextCaw;
        /// <summary>
        /// Per-clip gain taken from the game's track volume, or 1 for the drone.
        /// </summary>
        private float _clipVol = 1f;
        /// <summary>
        /// Set before setup is attempted, so a failed setup is not retried every frame.
        /// </summary>
        private bool _setup;
        private GameObject _cawPrefab;
        /// <summary>
        /// The caw prefab lookup runs once; a miss is remembered as well.
        /// </summary>
        private bool _cawLooked;
        internal static bool On => OnCfg == null || OnCfg.Value;
        internal static float Volume =>
            VolCfg == null ? 0.3f : Mathf.Clamp01(VolCfg.Value);
        internal const string Section =
            "15b - Świat – dźwięk Upiornego Gonu (lokalne)";
        /// <summary>
        /// Must run before On and Volume reflect user settings; the volume is limited to 0–1.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            OnCfg = cfg.Bind(Section, "UpiornyGonMuzykaV1", true,
                "0.40.564: cicha, niepokojąca muzyka i "
                + "dorywcze krakanie kruka, gdy jesteś do 150 m od mgły Upiornego Gonu "
                + "albo brzegu, do którego płynie (tylko u Ciebie). Fałsz = cisza.");
            VolCfg = cfg.Bind(Section, "UpiornyGonMuzykaGlosnosc", 0.3f,
                new ConfigDescription(
                    "0.40.564: głośność muzyki Gonu względem głośności muzyki gry "
                    + "(0–1, domyślnie 0,3). Krakanie jest w kanale efektów.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }
        internal static void Set<T>(ConfigEntry<T> e, T v)
        {
            // Writes only when the value differs, so an unchanged value never touches the entry.
            try { if (e != null && !Equals(e.Value, v)) e.Value = v; }
            catch (Exception x) { MagiaLog.Site("UpiornyGonAudio.Set", x); }
        }

        private void Update()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // Najsilniejsza mgła w zasięgu gracza.
                float target = 0f;
                // Remembers the zone giving the highest target so caws can be aimed at it.
                UpiornyGonZone src = null;
                if (On && p != null && UpiornyGonZone.All.Count > 0)
                {
                    Vector3 pp = p.transform.position;
                    foreach (UpiornyGonZone z in UpiornyGonZone.All)
                    {
                        if (z == null) continue;
                        // The target depends on the phase and on the player's horizontal distance
                        // to both the fog centre and its shore target.
                        float t = UpiornyGonRules.MusicTarget(z.Phase,
                            Utils.DistanceXZ(pp, z.Center), z.Radius,
                            Utils.DistanceXZ(pp, z.Target));
                        if (t > target) { target = t; src = z; }
                    }
                }
                Level = UpiornyGonRules.Fade(Level, target, Time.deltaTime);
                // In silence the loop stops and the caw schedule clears, so the next audible
                // stretch starts with a shortened first interval.
                if (Level <= 0.0005f)
                {
                    if (_src != null && _src.isPlaying) _src.Stop();
                    _nextCaw = 0f;
                    return;
                }
                // Audio objects are built only on the first audible frame.
                if (!_setup) Setup();
                if (_src != null)
                {
                    // Example: Level 0.8 × Volume 0.3 × clip gain 0.5 gives 0.12.
                    _src.volume = Level * Volume * _clipVol;
                    if (!_src.isPlaying) _src.Play();
                }
                if (src != null && Level > 0.5f)
                {
                    // The first caw after a reset comes at half the usual random interval.
                    if (_nextCaw <= 0f)
                        _nextCaw = Time.time + UpiornyGonRules.NextCaw(
                            UnityEngine.Random.value) * 0.5f;
                    else if (Time.time >= _nextCaw)
                    {
                        _nextCaw = Time.time + UpiornyGonRules.NextCaw(
                            UnityEngine.Random.value);
                        Caw(p.transform.position, src.Center);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonAudio.Update", e); }
        }

        /// <summary>
        /// Prefers a game music track chosen by UpiornyGonRules.PickMusic and falls back to a
        /// generated drone clip.
        /// </summary>
        private void Setup()
        {
            _setup = true;
            try
            {
                _src = gameObject.AddComponent<AudioSource>();
                // spatialBlend 0 makes the loop non-positional, heard equally wherever the player
                // turns.
                _src.loop = true; _src.spatialBlend = 0f;
                _src.playOnAwake = false; _src.priority = 64;
                _src.bypassReverbZones = true; _src.volume = 0f;
                MusicMan mm = MusicMan.instance;
                // Routing through the game's music mixer lets the game's music volume apply on top
                // of Volume.
                if (mm != null && mm.m_musicMixer != null)
                    _src.outputAudioMixerGroup = mm.m_musicMixer;
                AudioClip clip = null;
                if (mm != null && mm.m_music != null)
                {
                    // Names keep the indices of m_music, and entries without clips become empty,
                    // so the picked index maps straight back to m_music.
                    string[] names = new string[mm.m_music.Count];
                    for (int i = 0; i < names.Length; i++)
                        names[i] = mm.m_music[i] != null
                            && mm.m_music[i].m_clips != null
                            && mm.m_music[i].m_clips.Length > 0
                            ? mm.m_music[i].m_name : "";
                    int pick = UpiornyGonRules.PickMusic(names);
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "0.40.564: Upiorny Gon – muzyka gry dostępna: "
                        + string.Join(", ", names));
                    if (pick >= 0)
                    {
                        MusicMan.NamedMusic nm = mm.m_music[pick];
                        clip = nm.m_clips[0];
                        // The track's own volume is limited to 0.2–1 so a very quiet track stays
                        // audible.
                        _clipVol = Mathf.Clamp(nm.m_volume, 0.2f, 1f);
                        Source = "muzyka gry „" + nm.m_name + "” ("
                            + clip.name + ")";
                    }
                }
                if (clip == null)
                {
                    // 20 s of mono samples at 22050 Hz, produced by UpiornyGonRules.Drone.
                    float[] s = UpiornyGonRules.Drone(22050, 20f, 564);
                    clip = AudioClip.Create("MR_GonDron", s.Length, 1, 22050, false);
                    // SetData(float[], int) is looked up by reflection; if it is not found, no
                    // sample data is written into the clip.
                    MethodInfo set = typeof(AudioClip).GetMethod("SetData",
                        BindingFlags.Instance | BindingFlags.Public, null,
                        new Type[] { typeof(float[]), typeof(int) }, null);
                    if (set != null) set.Invoke(clip, new object[] { s, 0 });
                    _clipVol = 1f;
                    Source = "syntezowany dron (brak pasującej muzyki gry)";
                }
                _src.clip = clip;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.564: Upiorny Gon – dźwięk: "
                    + Source + ", kanał "
                    + (_src.outputAudioMixerGroup != null
                        ? _src.outputAudioMixerGroup.name : "domyślny")
                    + ", głośność " + Volume.ToString("0.00"));
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonAudio.Setup", e); }
        }

        private void Caw(Vector3 player, Vector3 fog)
        {
            try
            {
                // Takes the first name in CawPrefabs that ZNetScene knows.
                if (!_cawLooked)
                {
                    _cawLooked = true;
                    if (ZNetScene.instance != null)
                        foreach (string n in UpiornyGonRules.CawPrefabs)
                        {
                            _cawPrefab = ZNetScene.instance.GetPrefab(n);
                            if (_cawPrefab != null) break;
                        }
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.564: Upiorny Gon – krakanie: "
                        + (_cawPrefab != null ? _cawPrefab.name
                            : "brak dźwięku kruka w grze – bez krakania"));
                }
                // Without a prefab, caws stay off for the rest of the session.
                if (_cawPrefab == null) return;
                ZSFX fx = _cawPrefab.GetComponent<ZSFX>();
                AudioClip[] clips = fx != null ? fx.m_audioClips : null;
                if (clips == null || clips.Length == 0) return;
                AudioClip c = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (c == null) return;
                // Horizontal direction toward the fog; within 1 m of its centre a random direction
                // is used instead.
                Vector3 dir = fog - player; dir.y = 0f;
                if (dir.sqrMagnitude < 1f) dir = UnityEngine.Random.insideUnitSphere;
                dir.y = 0f; dir = dir.normalized;
                GameObject go = new GameObject("MR_GonKruk");
                // The caw sounds 28 m out toward the fog and 8 m up.
                go.transform.position = player + dir * 28f + Vector3.up * 8f;
                AudioSource a = go.AddComponent<AudioSource>();
                AudioSource proto = _cawPrefab.GetComponent<AudioSource>();
                // Uses the prefab's mixer group when it has one, otherwise the game's ambient
                // mixer.
                if (proto != null && proto.outputAudioMixerGroup != null)
                    a.outputAudioMixerGroup = proto.outputAudioMixerGroup;
                else if (AudioMan.instance != null)
                    a.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
                a.clip = c; a.spatialBlend = 1f;
                a.rolloffMode = AudioRolloffMode.Linear;
                // Linear rolloff: full volume within 6 m, silent beyond 90 m.
                a.minDistance = 6f; a.maxDistance = 90f;
                a.pitch = UnityEngine.Random.Range(0.82f, 0.97f);
                // Example: Volume 0.3 and Level 0.8 give 0.7 × 0.8 = 0.56; a music volume of 0
                // mutes the caws.
                a.volume = Volume > 0f ? Mathf.Clamp01(0.4f + Volume) * Level : 0f;
                a.playOnAwake = false;
                a.Play();
                Caws++;
                // Lowered pitch lengthens playback, so the lifetime is the clip length divided by
                // pitch, plus 0.5 s. A 1.2 s clip at pitch 0.9 lives about 1.83 s.
                UnityEngine.Object.Destroy(go, c.length
                    / Mathf.Max(0.5f, a.pitch) + 0.5f);
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonAudio.Caw", e); }
        }
    }
}
