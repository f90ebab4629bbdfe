/*
 * Plays the wild-sign effects. Fire picks an effect by sign kind and can summon creatures around
 * the triggering player. Summoned creatures carry their expiry time and loot flag in their ZDO,
 * and MagiaWildTimed removes them once that time passes. The other classes are single-host or
 * short-lived MonoBehaviours that run the visuals and timers each frame: bolts, beams, flames, the
 * screen flash, the repeated enrage, the hold pose, and the server-side periodic scan that hands
 * every wild sign to MagiaWildSigns.Cycle.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {

    /// <summary>
    /// Efekty dzikich znaków: piorun, ziemia, płomień, sztorm, Ehwaz
    /// i oślepiający blask. Część znaków przywołuje stwory wokół rzucającego.
    /// </summary>
    internal static class MagiaWildEffects
    {
        /// <summary>
        /// Reflection handles for MonsterAI.SetTarget and BaseAI.SetAlerted. Enrage looks them up
        /// on first use and reuses them after that.
        /// </summary>
        private static System.Reflection.MethodInfo s_setTarget;
        private static System.Reflection.MethodInfo s_setAlert;

        /// <param name="p">gracz, który uruchomił znak; null = efekt w środku znaku</param>
        internal static void Fire(int kind, Player p, Vector3 center, float radius)
        {
            // Forwards with spawnCreatures = true, so callers of this overload always get the
            // creature-summoning variant where the kind has one.
            Fire(kind, p, center, radius, true);
        }

        /// <summary>
        /// Every branch is wrapped in one try, so a failure in any effect is logged and the
        /// caller's loop keeps running.
        /// </summary>
        internal static void Fire(int kind, Player p, Vector3 center, float radius, bool spawnCreatures)
        {
            try
            {
                // The log uses the raw kind, because normalisation happens only a few lines
                // further down.
                string who = p != null ? p.GetPlayerName() : "?";
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Dzikie znaki (0.40.856): " + MagiaWildSignRules.KindName(kind) +
                    " – uruchomiony przez " + who +
                    (spawnCreatures ? " (stwory)" : " (efekt)"));
                // Creatures and the lightning strike are centred on the player when there is one.
                // The circle-shaped effects (flame, storm, blind) always use the sign's centre.
                Vector3 at = p != null ? p.transform.position : center;
                kind = MagiaWildSignRules.Norm(kind);
                // Falls back to biome 0 when the world generator is not available. BiomeCreature
                // then decides what that value maps to.
                int biome = WorldGenerator.instance != null
                    ? (int)WorldGenerator.instance.GetBiome(center) : 0;
                Player local = Player.m_localPlayer;
                // Damage, enrage and blinding affect only the local player, and only on a client
                // that renders, never on a dedicated server. Example: radius 10 means the player
                // must be within 13 m of the centre.
                bool near = local != null && ZNet.instance != null &&
                            !ZNet.instance.IsDedicated() &&
                            Vector3.Distance(local.transform.position, center) <= radius + 3f;

                switch (kind)
                {
                    case 2: // piorun
                        // The bolt lands 2 m along world forward from the player and is tinted
                        // halfway to white. At height 26 Strike draws its wide variant with the
                        // strong light.
                        MagiaWildBolt.Strike(at + Vector3.forward * 2f,
                            Color.Lerp(MagiaWildSign.KindColor(kind), Color.white, 0.5f), 26f);
                        if (spawnCreatures)
                        {
                            // The three branches split one roll. Below 0.4 gives 40% bats, 0.4–0.7
                            // gives 30% roots, and the rest gives 30% of the biome's creature.
                            float r = UnityEngine.Random.value;
                            if (r < 0.4f)
                            {
                                // Bats are raised 2.5 m above the ground so they start in the air.
                                Spawn("Bat", at, 4, 2.5f, 2.5f, 120f, true);
                            }
                            else if (r < 0.7f)
                            {
                                // Roots sit 1.6 m out, last only 20 s and carry no extra loot.
                                Spawn("TentaRoot", at, 3, 1.6f, 0f, 20f, false);
                            }
                            else
                            {
                                Spawn(MagiaWildSignRules.BiomeCreature(biome), at, 2, 3f, 0f, 120f, true);
                            }
                        }
                        break;

                    case 7: // ziemia
                        if (spawnCreatures)
                        {
                            // Range(0, 3) on integers returns 0, 1 or 2, so 2 to 4 creatures
                            // appear.
                            Spawn(MagiaWildSignRules.BiomeCreature(biome), at,
                                  2 + UnityEngine.Random.Range(0, 3), 3.5f, 0f, 120f, true);
                        }
                        break;

                    case 4: // płomień – kolumny płomieni w kręgu
                        // Five flame columns are placed 72° apart on a circle at 60% of the
                        // radius. Example: radius 10 puts each column 6 m from the centre.
                        for (int i = 0; i < 5; i++)
                        {
                            MagiaWildFlame.Burst(center + Quaternion.Euler(0, i * 72f, 0) *
                                                 Vector3.forward * (radius * 0.6f));
                        }
                        // Deals fire damage only.
                        if (near) Hurt(local, 18f, 0f);
                        break;

                    case 5: // sztorm
                        for (int i = 0; i < 6; i++)
                        {
                            // Six short bolts (height 2) land at random points inside a sphere of
                            // 70% of the radius around the centre. Their height is later snapped
                            // only by what Strike draws, not by the ground.
                            MagiaWildBolt.Strike(center + UnityEngine.Random.insideUnitSphere * radius * 0.7f,
                                MagiaWildSign.KindColor(kind), 2f);
                        }
                        // Deals frost damage only. Hurt also applies the Frost status because the
                        // frost value is above zero.
                        if (near) Hurt(local, 0f, 22f);
                        break;

                    case 6: // Ehwaz – gniew bestii
                        MagiaWildBolt.Strike(at, MagiaWildSign.KindColor(kind), 5f);
                        if (near)
                        {
                            // Alerts monsters within 45 m of the player and aims them at that
                            // player. MagiaWildRage then repeats this for 60 s.
                            Enrage(local.transform.position, 45f, 60f, local);
                            local.Message(MessageHud.MessageType.Center,
                                "Ehwaz budzi gniew bestii!");
                        }
                        break;

                    default: // pozostałe – oślepiający blask
                        // Unlike near, the blind check has no distance gate here. Distance is
                        // measured and the decision is left to BlindHits.
                        if (local != null && ZNet.instance != null && !ZNet.instance.IsDedicated())
                        {
                            float d934 = Vector3.Distance(local.transform.position, center);
                            bool blinded = MagiaWildSign934Rules.BlindHits(d934, radius);
                            if (blinded)
                            {
                                MagiaWildBlind.Flash();
                            }
                            MagiaRunicznaPlugin.Log?.LogInfo(
                                "Dzikie znaki 934: blask – " + (blinded ? "oślepiony" : "poza zasięgiem") +
                                " (" + d934.ToString("0.0") + " m)");
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Logged under the method's name. Nothing is rethrown.
                MagiaLog.Site("MagiaWildEffects.Fire", e);
            }
        }

        /// <summary>
        /// Builds one hit holding only the given fire and frost amounts, aimed at the player's own
        /// position.
        /// </summary>
        private static void Hurt(Player p, float fire, float frost)
        {
            try
            {
                var hit = new HitData();
                hit.m_damage.m_fire = fire;
                hit.m_damage.m_frost = frost;
                hit.m_point = p.transform.position;
                hit.m_dir = Vector3.up;
                p.Damage(hit);
                // The Frost status is added only when frost damage was dealt, so the flame branch
                // never chills the player.
                if (frost > 0f)
                    p.GetSEMan()?.AddStatusEffect(StringExtensionMethods.GetStableHashCode("Frost"), true, 0, 0f, (short)-1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildEffects.Hurt", e); }
        }

        /// <summary>Bestie w promieniu ruszają na gracza.</summary>
        internal static void Enrage(Vector3 at, float range, float seconds, Player target)
        {
            try
            {
                // The methods are looked up by name and parameter type through Harmony. If a
                // lookup returns null, the matching step below is skipped through the ?. operator.
                if (s_setTarget == null)
                    s_setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) });
                if (s_setAlert == null)
                    s_setAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                foreach (var c in Character.GetAllCharacters())
                {
                    // Only living, untamed non-players count as beasts.
                    if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                    if (Vector3.Distance(c.transform.position, at) > range) continue;
                    var nv = c.GetComponent<ZNetView>();
                    // AI changes are made only on characters whose ZDO this peer owns. Creatures
                    // owned by another peer are left for that peer.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                    var m = c.GetComponent<MonsterAI>();
                    if (m == null) continue;
                    // Each creature with a MonsterAI is always alerted. A target is set only when
                    // one is given, which is how the repeated rage calls this without a target.
                    s_setAlert?.Invoke(m, new object[] { true });
                    if (target != null) s_setTarget?.Invoke(m, new object[] { target });
                }
                // Only the first call with a target starts the repeat timer. MagiaWildRage calls
                // back with a null target, so it never restarts itself.
                if (target != null) MagiaWildRage.Start(target, range, seconds);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildEffects.Enrage", e); }
        }

        /// <summary>
        /// Przywołuje stwory w kręgu wokół [at]; każdy znika po [life] sekundach,
        /// a z [loot] dostaje dodatkowy łup.
        /// </summary>
        internal static void Spawn(string prefab, Vector3 at, int count, float ring,
                                   float lift, float life, bool loot)
        {
            // The prefab is resolved by name from the network scene. It is null when the scene is
            // not loaded yet.
            var prefabG = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabG == null)
            {
                // klucz unikalny per prefab
                MagiaLog.Once("dzikie.brak." + prefab, "Dzikie znaki: brak prefabu gry " + prefab, LogLevel.Warning);
                return;
            }
            // czas wygaśnięcia według zegara serwera, zapisany w ZDO
            long expMs = MagiaWildSign934Rules.ToMs(
                (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) + life);
            for (int i = 0; i < count; i++)
            {
                // Creatures are spaced evenly around the ring, each with up to 30° of random
                // offset. Example: count 4 gives roughly 0°, 90°, 180° and 270°, each plus 0–30°.
                // A count of 0 skips the loop, so the division never runs.
                var p = at + Quaternion.Euler(0, i * 360f / count + UnityEngine.Random.value * 30f, 0)
                       * Vector3.forward * ring;
                // Snaps to the terrain height when it is known, otherwise uses the caller's
                // height, then adds lift.
                p.y = (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var gh) ? gh : at.y) + lift;
                var go = UnityEngine.Object.Instantiate(prefabG, p,
                    Quaternion.Euler(0, UnityEngine.Random.value * 360f, 0));
                var zdo = go.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null)
                {
                    // The expiry, the loot flag and the prefab name are stored in the creature's
                    // ZDO.
                    zdo.Set("mr_ws_exp934", expMs);
                    zdo.Set("mr_ws_loot934", loot);
                    zdo.Set("mr_ws_skind934", prefab);
                }
                // Reuses an existing timer component if the prefab already carries one.
                var t = go.GetComponent<MagiaWildTimed>() ?? go.AddComponent<MagiaWildTimed>();
                t.Life = life;
                // Without a ZDO there is no shared expiry, so ExpMs 0 makes the timer count Life
                // seconds from its own Start instead.
                t.ExpMs = zdo != null ? expMs : 0;
                if (loot) AddLoot(go);
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki 934: przywołano " + count +
                "× " + prefab + " na " + life.ToString("0") + " s" + (loot ? " z łupem" : "") +
                " (czas i łup zapisane w ZDO)");
        }

        /// <summary>
        /// Dodaje przywołanemu stworowi łup: esencję i monety.
        /// </summary>
        internal static void AddLoot(GameObject go)
        {
            // Nothing is done before the network scene exists, because both drop prefabs come from
            // it.
            if (go == null || ZNetScene.instance == null) return;
            var ess = ZNetScene.instance.GetPrefab("MagiaRuniczna_Esencja");
            var coins = ZNetScene.instance.GetPrefab("Coins");
            CharacterDrop cd = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
            // If the essence drop is already in the list, the method returns, so loot is not added
            // twice to the same creature.
            foreach (var d in cd.m_drops)
            {
                // łup już dodany
                if (d != null && d.m_prefab != null && ess != null && d.m_prefab == ess) return;
            }
            if (ess != null)
                cd.m_drops.Add(new CharacterDrop.Drop
                { m_prefab = ess, m_amountMin = 1, m_amountMax = 1, m_chance = 0.4f, m_levelMultiplier = false });
            if (coins != null)
                cd.m_drops.Add(new CharacterDrop.Drop
                { m_prefab = coins, m_amountMin = 2, m_amountMax = 8, m_chance = 0.6f, m_levelMultiplier = false });
        }
    }

    /// <summary>Usuwa przywołanego stwora po czasie.</summary>
    public sealed class MagiaWildTimed : MonoBehaviour
    {
        /// <summary>
        /// Fallback lifetime in seconds. It is used only when ExpMs is 0.
        /// </summary>
        internal float Life = 60f;
        /// <summary>Czas wygaśnięcia z ZDO (ms zegara serwera); 0 = licz od Start().</summary>
        internal long ExpMs;
        /// <summary>
        /// Local Time.time at Start. It is the starting point for the Life countdown.
        /// </summary>
        private float _born;
        private ZNetView _nv;
        /// <summary>
        /// Next local time at which the server clock is checked again. It throttles the ZDO expiry
        /// check to once per second.
        /// </summary>
        private float _next;

        private void Start()
        {
            _born = UnityEngine.Time.time;
            _nv = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // A ZDO expiry takes priority. It is compared against the server's time, so the
            // creature expires at the same moment whichever peer owns it.
            if (ExpMs > 0)
            {
                if (UnityEngine.Time.time < _next) return;
                _next = UnityEngine.Time.time + 1f;
                // With no ZNet the creature is kept and checked again later.
                if (ZNet.instance == null || ZNet.instance.GetTimeSeconds() < MagiaWildSign934Rules.FromMs(ExpMs))
                    return;
            }
            else if (UnityEngine.Time.time - _born < Life)
            {
                return;
            }
            // Only the owner may destroy the networked object. Other peers keep polling until they
            // own it or it disappears.
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
            // Disabled first, so Update does not run the destruction again while it is in
            // progress.
            enabled = false;
            try
            {
                if (_nv != null && _nv.IsValid() && _nv.IsOwner())
                    ZNetScene.instance.Destroy(gameObject);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildTimed", e); }
        }
    }

    /// <summary>
    /// Oślepienie: biały rozbłysk ekranu, który zanika po kilku sekundach.
    /// </summary>
    internal sealed class MagiaWildBlind : MonoBehaviour
    {
        private static MagiaWildBlind s_host;
        /// <summary>
        /// Starts far in the past, so Alpha returns 0 until the first Flash.
        /// </summary>
        private static float s_at = -99f;
        private static UnityEngine.Texture2D s_tex;

        internal const float Full = 1.5f;   // sekund pełnego rozbłysku
        internal const float Fade = 3f;

        /// <summary>Krycie zależnie od czasu od rozbłysku – szczyt 0,95, potem wygasanie.</summary>
        internal static float Alpha(float since)
        {
            if (since < 0f) return 0f;
            if (since < Full) return 0.95f;
            // The fade starts at 0.95 × 0.7 ≈ 0.67 and falls linearly to 0 over Fade seconds.
            if (since < Full + Fade) return 0.95f * (1f - (since - Full) / Fade) * 0.7f;
            return 0f;
        }
        internal static void Flash()
        {
            // Each call restarts the timing, so a new flash during the fade goes back to full
            // strength.
            s_at = UnityEngine.Time.time;
            if (s_host == null)
            {
                var go = new GameObject("MagiaWildBlind");
                // A single host kept across scene loads draws every flash. It is created on the
                // first call only.
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<MagiaWildBlind>();
            }
        }

        private void OnGUI()
        {
            // The overlay is skipped while the console is open, so the console stays readable.
            if (MagiaHudGate.ConsoleOpen) return;
            float a = Alpha(UnityEngine.Time.time - s_at);
            if (a <= 0f) return;
            if (s_tex == null)
            {
                // A 1×1 white texture is created once. GUI.color then tints it and sets its
                // transparency.
                s_tex = new Texture2D(1, 1);
                s_tex.SetPixel(0, 0, UnityEngine.Color.white);
                s_tex.Apply();
            }
            var c = GUI.color;
            // A warm off-white tint, with the curve's alpha, covers the whole screen.
            GUI.color = new UnityEngine.Color(1f, 0.97f, 0.85f, a);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_tex);
            // The previous GUI colour is restored so other OnGUI code is not tinted.
            GUI.color = c;
        }
    }

    /// <summary>
    /// Na serwerze co [IntervalCfg] sekund przegląda (porcjami) dzikie znaki
    /// i przekazuje je do cyklu.
    /// </summary>
    internal sealed class MagiaWildSignServer : MonoBehaviour
    {
        private static MagiaWildSignServer s_host;
        /// <summary>
        /// -1 marks "not started". The first valid frame only records the time, so the first scan
        /// waits a full interval.
        /// </summary>
        private float _last = -1f;
        /// <summary>
        /// True while a chunked ZDO scan is still in progress across frames.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// Cursor that the iterative ZDO search advances between frames.
        /// </summary>
        private int _idx;
        private readonly System.Collections.Generic.List<ZDO> _found =
            new System.Collections.Generic.List<ZDO>();

        /// <summary>
        /// Creates the single host on first call. Later calls do nothing.
        /// </summary>
        internal static void Ensure()
        {
            if (s_host != null) return;
            var go = new GameObject("MagiaWildSignServer");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_host = go.AddComponent<MagiaWildSignServer>();
        }

        private void Update()
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()
                    || ZDOMan.instance == null
                    || ZoneSystem.instance == null || WorldGenerator.instance == null)
                { _last = -1f; _scanning = false; return; }
                if (!MagiaWildSigns.Enabled || !MagiaWildSigns.PeriodicOn) return;
                float now = Time.realtimeSinceStartup;
                if (_last < 0f) { _last = now; return; }
                if (!_scanning)
                {
                    if (!MagiaWildSign934Rules.Due(now, _last,
                            MagiaWildSigns.IntervalCfg?.Value ?? 15f)) return;
                    _scanning = true;
                    _idx = 0;
                    _found.Clear();
                }
                // The search returns false while it has more to scan. It adds to _found and
                // advances _idx, so one scan is spread over several frames.
                if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                        "MagiaRuniczna_DzikiZnak", _found, ref _idx)) return;
                _scanning = false;
                // The interval is counted from the end of a completed scan, and only the full list
                // is handed to Cycle.
                _last = now;
                MagiaWildSigns.Cycle(_found);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWildSignServer", e);
                // After an error the partial scan is dropped and the interval restarts from now,
                // so a failing scan is not retried on the next frame.
                _scanning = false;
                _last = Time.realtimeSinceStartup;
            }
        }
    }

    /// <summary>Krótkotrwałe błyskawice i smugi.</summary>
    internal class MagiaWildBolt : MonoBehaviour
    {
        /// <summary>
        /// Local time after which Update destroys the object.
        /// </summary>
        private float _die;

        internal static void Strike(Vector3 ground, Color c, float height)
        {
            try
            {
                // Each strike is its own object with a line, a light and a self-destruct timer.
                var go = new GameObject("MagiaWildBolt");
                go.transform.position = ground;
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
                lr.useWorldSpace = true;
                // Heights above 10 get the wide line and the strong light. Lower heights get the
                // thin, faint variant.
                lr.widthMultiplier = height > 10f ? 0.25f : 0.12f;
                lr.startColor = lr.endColor = c;
                int n = 9;
                lr.positionCount = n;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / (n - 1);
                    // The end points are not jittered, so the bolt always starts straight above
                    // the point and touches it. Inner points shift sideways by up to 6% of the
                    // height on each axis. Example: height 26 gives up to ±1.56 m.
                    Vector3 jit = (i == 0 || i == n - 1) ? Vector3.zero
                        : new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f))
                          * (height * 0.06f);
                    // t runs from 0 to 1, so point 0 is at full height and point 8 is on the
                    // ground.
                    lr.SetPosition(i, ground + Vector3.up * (height * (1f - t)) + jit);
                }
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = c;
                light.range = height > 10f ? 30f : 8f;
                light.intensity = height > 10f ? 6f : 3f;
                light.shadows = LightShadows.None;
                var b = go.AddComponent<MagiaWildBolt>();
                // A strike lasts a quarter of a second.
                b._die = UnityEngine.Time.time + 0.25f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildBolt.Strike", e); }
        }

        /// <summary>Smuga od punktu a do punktu b.</summary>
        internal static void Beam(Vector3 a, Vector3 b, Color c)
        {
            try
            {
                var go = new GameObject("MagiaWildBeam");
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
                lr.useWorldSpace = true;
                lr.startWidth = 0.18f;
                lr.endWidth = 0.03f;
                // Faint at a and nearly opaque at b, so the beam appears to gather at its end
                // point.
                lr.startColor = new Color(c.r, c.g, c.b, 0.15f);
                lr.endColor = new Color(c.r, c.g, c.b, 0.9f);
                int n = 8;
                lr.positionCount = n;
                float d = Vector3.Distance(a, b);
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / (n - 1);
                    Vector3 jit = (i == 0 || i == n - 1) ? Vector3.zero
                        : UnityEngine.Random.insideUnitSphere * (d * 0.04f * Mathf.Sin(t * Mathf.PI));
                    lr.SetPosition(i, Vector3.Lerp(a, b, t) + jit);
                }
                var x = go.AddComponent<MagiaWildBolt>();
                // A beam lasts 0.3 s.
                x._die = UnityEngine.Time.time + 0.3f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildBolt.Beam", e); }
        }

        private void Update() { if (UnityEngine.Time.time >= _die) Destroy(gameObject); }
    }

    /// <summary>Ponawia gniew bestii co 3 s przez zadany czas.</summary>
    internal class MagiaWildRage : MonoBehaviour
    {
        /// <summary>
        /// One host serves all rage. A new Start replaces the previous player, range and duration.
        /// </summary>
        private static MagiaWildRage s_host;
        private Player _p;
        private float _range, _until, _next;

        internal static void Start(Player p, float range, float seconds)
        {
            if (s_host == null)
            {
                var go = new GameObject("MagiaWildRage");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<MagiaWildRage>();
            }
            s_host._p = p; s_host._range = range;
            s_host._until = UnityEngine.Time.time + seconds;
            // The first renewal comes 3 s after start, because Enrage already acted at the moment
            // of triggering.
            s_host._next = UnityEngine.Time.time + 3f;
        }

        private void Update()
        {
            // Runs every 3 s until the end time. Ticks stop once the player object is gone.
            if (_p == null || UnityEngine.Time.time > _until || UnityEngine.Time.time < _next) return;
            _next = UnityEngine.Time.time + 3f;
            // Called without a target, so it only alerts the beasts and does not start a new rage.
            MagiaWildEffects.Enrage(_p.transform.position, _range, 0f, null);
            try
            {
                // Aims each owned beast within range of the player at that player again, with the
                // same filters as Enrage.
                var mi = AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) });
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                    if (Vector3.Distance(c.transform.position, _p.transform.position) > _range) continue;
                    var nv = c.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                    var m = c.GetComponent<MonsterAI>();
                    if (m != null) mi?.Invoke(m, new object[] { _p });
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildRage.Update", e); }
        }
    }

    /// <summary>Płomienie jak z ogniska (cząstki znalezione po nazwie w prefabie ogniska).</summary>
    internal class MagiaWildFlame : MonoBehaviour
    {
        private static GameObject s_src;
        private static bool s_tried;
        private float _die;

        internal static void Burst(Vector3 at)
        {
            try
            {
                // The fire-pit lookup is attempted once. s_tried is set before the search, so a
                // failed search is not repeated on later bursts.
                if (!s_tried)
                {
                    s_tried = true;
                    var fire = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
                    if (fire != null)
                    {
                        foreach (var ps in fire.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            string n = ps.gameObject.name.ToLowerInvariant();
                            // Picks the first particle system, including inactive ones, whose
                            // object name mentions flame or fire.
                            if (n.Contains("flame") || n.Contains("fire")) { s_src = ps.gameObject; break; }
                        }
                    }
                    MagiaRunicznaPlugin.Log?.LogInfo("Dzikie runy: płomienie z ogniska " +
                                                     (s_src != null ? s_src.name : "BRAK"));
                }
                float g;
                // The burst is snapped to the ground when the terrain height is known.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out g)) at.y = g;
                if (s_src == null)
                {
                    // Without the fire-pit particles, a short orange bolt is shown instead.
                    MagiaWildBolt.Strike(at, new Color(1f, 0.5f, 0.15f), 2.5f);
                    return;
                }
                var go = UnityEngine.Object.Instantiate(s_src, at, Quaternion.identity);
                go.transform.localScale = Vector3.one * 1.6f;
                // The copied child may be inactive in the prefab, so every particle system is
                // switched on and started explicitly.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.gameObject.SetActive(true);
                    ps.Play();
                }
                // The flames burn for 2.5 s.
                go.AddComponent<MagiaWildFlame>()._die = UnityEngine.Time.time + 2.5f;
                // A small bolt at the base adds a short flash of light.
                MagiaWildBolt.Strike(at, new Color(1f, 0.55f, 0.15f), 0.5f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildFlame.Burst", e); }
        }

        private void Update()
        {
            if (UnityEngine.Time.time < _die) return;
            // Once the time is up, emission stops and the particles are cleared. The object stays
            // 2 more seconds before it is destroyed.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (UnityEngine.Time.time > _die + 2f) Destroy(gameObject);
        }
    }
    /// <summary>
    /// Póza trzymania: emote comehere, a po chwili zamrożony animator. Gdy przez
    /// 1,3 s nikt nie woła Touch, póza jest zwalniana, a emote zatrzymany.
    /// </summary>
    internal class MagiaHoldPose : MonoBehaviour
    {
        /// <summary>
        /// A single host tracks one held player at a time.
        /// </summary>
        private static MagiaHoldPose s_host;
        private static System.Reflection.MethodInfo s_emote;
        private static System.Reflection.MethodInfo s_stop;
        private Player _p;
        private Animator _a;
        private float _last;
        private float _freezeAt;
        private bool _on, _frozen;

        /// <summary>
        /// Must be called repeatedly while holding, because each call only renews the 1.3 s
        /// deadline.
        /// </summary>
        internal static void Touch(Player p)
        {
            if (s_host == null)
            {
                var go = new GameObject("MagiaHoldPose");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<MagiaHoldPose>();
            }
            s_host._last = UnityEngine.Time.time;
            // Repeated calls for the same player while the pose is active only refresh the time.
            // The emote starts once.
            if (s_host._on && s_host._p == p) return;
            s_host._p = p; s_host._on = true; s_host._frozen = false;
            // The animator is frozen 0.55 s after the emote starts, holding the gesture at that
            // frame.
            s_host._freezeAt = UnityEngine.Time.time + 0.55f;
            s_host._a = p.GetComponentInChildren<Animator>();
            try
            {
                if (s_emote == null)
                    s_emote = AccessTools.Method(typeof(Player), "StartEmote",
                                                 new Type[] { typeof(string), typeof(bool) });
                s_emote?.Invoke(p, new object[] { "comehere", true });
            }
            catch (Exception e) { MagiaLog.Site("MagiaHoldPose.Start", e); }
        }

        private void Update()
        {
            if (!_on) return;
            try
            {
                // The pose holds only while the player is alive, not attached, and was touched
                // less than 1.3 s ago.
                bool want = _p != null && !_p.IsDead() && UnityEngine.Time.time - _last < 1.3f
                            && !_p.IsAttached();
                if (want && !_frozen && UnityEngine.Time.time >= _freezeAt)
                {
                    if (_a != null) { _a.speed = 0f; _frozen = true; }
                }
                if (want) return;
                // When the pose ends, the animator speed is restored and the emote stopped. _on
                // and _frozen are then cleared even if this throws.
                if (_a != null) _a.speed = 1f;
                if (_p != null)
                {
                    if (s_stop == null)
                        s_stop = AccessTools.Method(typeof(Player), "StopEmote",
                                                    null);
                    s_stop?.Invoke(_p, null);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaHoldPose.Update", e); }
            _on = false; _frozen = false;
        }
    }
}
