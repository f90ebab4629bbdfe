/*
 * Implements three families of belt effects: combat procs, passive ticks and a return-home hotkey.
 * Harmony prefixes on character damage, hull damage and stamina use change hits and costs as they
 * happen. A persistent per-frame Ticker runs the rest: it clears statuses, watches for arrival,
 * scales ship and map values, checks the low-health rescue, handles the anchor key and applies
 * regeneration once per second. The arrival check sets the time windows that the damage prefix
 * later reads, and every paid proc goes through Spend.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.822 Pas Kenaz, Laguz i Raidho.
    internal static class MagiaBeltKLR
    {
        /// <summary>
        /// Null until Bind runs. TickAnchor falls back to Home while it is null.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> AnchorKey;
        private static bool s_patched;
        /// <summary>
        /// Per-effect firing counters; each increments only on a successful proc, and nothing shown
        /// resets them.
        /// </summary>
        internal static int Blades, Thorns, Phoenixes, Waves, Anchors;

        /// <summary>
        /// Copy count for an effect id; zero or less turns an effect off, and larger values scale
        /// it.
        /// </summary>
        private static int N(string id) { return MagiaBeltEihwaz.Copies(id); }
        /// <summary>
        /// Pays the catalog cost for the id, or def when the catalog has no entry, and records the
        /// firing only if payment succeeded. Callers test it last in their conditions, so nothing
        /// is paid unless every other condition and roll already passed.
        /// </summary>
        private static bool Spend(string id, float def)
        {
            MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
            bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
            if (ok) MagiaPasProbe.Fired(id);
            return ok;
        }

        internal static void Bind(ConfigFile cfg)
        {
            // Binds once; a later call, or one with a null config, keeps the first entry.
            if (cfg == null || AnchorKey != null) return;
            AnchorKey = cfg.Bind("Pas", "PasKotwicaPowrotuKlawiszV1",
                new KeyboardShortcut(KeyCode.Home),
                "0.40.822: klawisz Kotwicy powrotu (efekt Pasa Raidho_10).");
        }

        internal static void Init(Harmony h)
        {
            if (s_patched || h == null) return;
            // Set before patching, so a patch that throws is not retried on the next call.
            s_patched = true;
            try
            {
                var dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (dmg != null)
                    h.Patch(dmg, prefix: new HarmonyMethod(typeof(MagiaBeltKLR), nameof(DamagePre)),
                        postfix: new HarmonyMethod(typeof(MagiaBeltKLR), nameof(DamagePost)));
                var hull = AccessTools.Method(typeof(WearNTear), "RPC_Damage");
                if (hull != null)
                    h.Patch(hull, prefix: new HarmonyMethod(typeof(MagiaBeltKLR), nameof(HullPre)));
                var sta = AccessTools.Method(typeof(Player), "UseStamina", new[] { typeof(float) });
                if (sta != null)
                    h.Patch(sta, prefix: new HarmonyMethod(typeof(MagiaBeltKLR), nameof(UseStaminaPre)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.Init", e); }
            try
            {
                var g = new GameObject("MR_PasKLR822");
                // The Ticker must survive scene loads, because all per-frame effects depend on it.
                UnityEngine.Object.DontDestroyOnLoad(g);
                g.AddComponent<Ticker>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.Ticker", e); }
            MagiaRunicznaPlugin.Log?.LogInfo("Pas Kenaz, Laguz i Raidho (0.40.822): po 10 efektów, łatki podpięte");
        }

        private static void Add(Character c, int hash)
        {
            var m = c != null ? c.GetSEMan() : null;
            if (m == null) return;
            // Refreshes the duration of an existing effect instead of adding a second one.
            if (m.HaveStatusEffect(hash)) { var se = m.GetStatusEffect(hash); if (se != null) { se.ResetTime(); return; } }
            else m.AddStatusEffect(hash, true);
        }

        // ---------- bojówka ----------
        private static float s_arriveUntil = -1f, s_strikeUntil = -1f;

        /// <summary>
        /// Prefix on Character.RPC_Damage, run before the hit is applied. It has two paths: hits
        /// landing on the local player, and hits the local player deals to untamed non-players.
        /// </summary>
        private static void DamagePre(Character __instance, HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || __instance == null || __instance.IsDead()) return;
                if (__instance == p)
                {
                    // Near-zero hits neither get the arrival reduction nor trigger the thorns
                    // proc.
                    if (hit.GetTotalDamage() <= 0.5f) return;
                    // Inside the arrival window the damage is scaled by 0.4, so a 50-point hit
                    // becomes 20.
                    if (Time.time < s_arriveUntil) hit.m_damage.Modify(1f - 0.6f);
                    var att0 = hit.GetAttacker();
                    // Retaliation only against non-player melee attackers, on a 20% roll. It deals
                    // 10 fire per copy, so 2 copies deal 20.
                    if (att0 != null && att0 != p && !(att0 is Player) && N("Kenaz_8") > 0
                        && !hit.m_ranged && MagiaEnchantEffects.Roll(0.2f) && Spend("Kenaz_8", 0.04f))
                    {
                        HitData rv = new HitData();
                        rv.m_point = att0.transform.position;
                        rv.m_dir = (att0.transform.position - p.transform.position).normalized;
                        rv.m_damage.m_fire = 10f * N("Kenaz_8");
                        rv.SetAttacker(p);
                        att0.Damage(rv);
                        Thorns++;
                    }
                    return;
                }
                if (__instance is Player || __instance.IsTamed() || hit.GetAttacker() != p) return;
                // The strike window is used up by the first qualifying hit, because it is reset to
                // -1 before the damage is boosted.
                if (Time.time < s_strikeUntil && N("Raidho_9") > 0)
                {
                    s_strikeUntil = -1f;
                    hit.m_damage.Modify(MagiaBeltKLRRules.Mul(N("Raidho_9"), 0.25f));
                    hit.m_staggerMultiplier *= 2f;
                }
                int k = N("Kenaz_6");
                // 25% roll for 8 fire per copy. This runs before the burning multiplier, so the
                // added fire is scaled too.
                if (k > 0 && MagiaEnchantEffects.Roll(0.25f) && Spend("Kenaz_6", 0.04f)) { hit.m_damage.m_fire += 8f * k; Blades++; }
                int k7 = N("Kenaz_7");
                if (k7 > 0)
                {
                    var m = __instance.GetSEMan();
                    // No roll here: the cost is paid on every hit against a burning target. With 2
                    // copies the multiplier is 1 + 0.15 × 2 = 1.3.
                    if (m != null && m.HaveStatusEffect(SEMan.s_statusEffectBurning) && Spend("Kenaz_7", 0.03f))
                        hit.m_damage.Modify(1f + 0.15f * k7);
                }
                // 15% roll that doubles knockback and applies or refreshes Wet on the target.
                if (N("Laguz_6") > 0 && MagiaEnchantEffects.Roll(0.15f) && Spend("Laguz_6", 0.04f))
                {
                    hit.m_pushForce *= 2f;
                    Add(__instance, SEMan.s_statusEffectWet);
                    Waves++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.DamagePre", e); }
        }

        private static void DamagePost(Character __instance, HitData hit) { }

        private static void UseStaminaPre(Player __instance, ref float v)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || v <= 0f) return;
                // A cost of zero while swimming leaves stamina unchanged; non-positive costs are
                // passed through unchanged.
                if (__instance.IsSwimming() && N("Laguz_10") > 0) v = 0f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.UseStamina", e); }
        }

        private static void HullPre(WearNTear __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null) return;
                int n = N("Raidho_8");
                if (n <= 0) return;
                Ship s = __instance.GetComponent<Ship>();
                // Applies only to the Ship part of the local player's current ship, not to other
                // building pieces.
                if (s == null || s != Ship.GetLocalShip()) return;
                hit.m_damage.Modify(MagiaBeltKLRRules.Cut(n, 0.3f, 0.8f));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.Hull", e); }
        }

        private static void TickArrive(Player p)
        {
            Vector3 pos = p.transform.position;
            bool tp = p.IsTeleporting();
            // Distance moved since the previous frame; zero on the first call, when no earlier
            // position exists.
            float step = s_hasPos ? (pos - s_lastPos).magnitude : 0f;
            // Arrival compares the previous teleport state, the current one and the frame step.
            // Both windows start at the same moment but last 4 s and 3 s.
            if (MagiaBeltKLRRules.Arrived(s_wasTp, tp, step))
            {
                if (N("Raidho_2") > 0 && Spend("Raidho_2", 0.03f)) s_arriveUntil = Time.time + 4f;
                if (N("Raidho_9") > 0 && Spend("Raidho_9", 0.03f)) s_strikeUntil = Time.time + 3f;
            }
            s_lastPos = pos; s_wasTp = tp; s_hasPos = true;
        }

        private static void TickShip(Player p)
        {
            Ship s = null;
            try { s = Ship.GetLocalShip(); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.Ship", e); }
            // On leaving or switching ships, the previous ship's saved base values are restored
            // before anything else.
            if (s_ship != null && s_ship != s)
            {
                s_ship.m_sailForceFactor = s_baseSail; s_ship.m_backwardForce = s_baseRow;
                s_ship = null;
            }
            if (s == null) return;
            // Base values are captured once per ship and every multiplier is applied to them, so
            // repeating this each frame does not compound.
            if (s_ship != s) { s_ship = s; s_baseSail = s.m_sailForceFactor; s_baseRow = s.m_backwardForce; }
            s.m_sailForceFactor = s_baseSail * MagiaBeltKLRRules.Mul(N("Raidho_5"), 0.12f);
            s.m_backwardForce = s_baseRow * MagiaBeltKLRRules.Mul(N("Raidho_6"), 0.25f);
        }

        private static void TickMap()
        {
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            // The -1 sentinel captures the unmodified radius once. Later frames rescale from it
            // instead of from the already-changed value.
            if (s_baseMap < 0f) s_baseMap = mm.m_exploreRadius;
            mm.m_exploreRadius = s_baseMap * MagiaBeltKLRRules.Mul(N("Raidho_7"), 0.4f);
        }

        // ---------- pętla (1 s) ----------
        private sealed class Ticker : MonoBehaviour
        {
            private float _sec;

            /// <summary>
            /// Runs every frame. Status clearing, arrival, ship, map, anchor and rescue checks run
            /// per frame; only regeneration is throttled to once per second.
            /// </summary>
            private void Update()
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || p.IsDead()) return;
                    TickAnchor(p);
                    var m = p.GetSEMan();
                    if (m != null)
                    {
                        if (N("Kenaz_2") > 0 && m.HaveStatusEffect(SEMan.s_statusEffectCold))
                            m.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                        // Wet is cleared here before the regeneration check. With Laguz_3 active,
                        // Laguz_9 can then only trigger from water or the environment.
                        if (N("Laguz_3") > 0 && m.HaveStatusEffect(SEMan.s_statusEffectWet))
                            m.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    }
                    TickArrive(p);
                    TickShip(p);
                    TickMap();
                    // The rescue uses a 600 s cooldown measured from s_phoenixAt; its cost is paid
                    // only after the health test passes.
                    if (N("Kenaz_10") > 0 && MagiaBeltKLRRules.PhoenixNow(p.GetHealth(), p.GetMaxHealth(), MagiaBeltKLRRules.Ready(Time.time, s_phoenixAt, 600f))
                        && Spend("Kenaz_10", 1f)) Phoenix(p);

                    if (Time.time < _sec) return;
                    // Regeneration then waits a full second before the next pass.
                    _sec = Time.time + 1f;
                    float regen = 0f;
                    int k9 = N("Kenaz_9");
                    if (k9 > 0)
                    {
                        bool hot = false;
                        try { hot = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null; }
                        catch (Exception ie) { MagiaLog.Site("MagiaBeltKLR.Heat", ie); }
                        // 1 HP per copy each second inside a heat area.
                        if (hot) regen += 1f * k9;
                    }
                    int l9 = N("Laguz_9");
                    if (l9 > 0)
                    {
                        bool wet = (m != null && m.HaveStatusEffect(SEMan.s_statusEffectWet)) || p.InWater();
                        try { wet |= EnvMan.IsWet(); } catch (Exception ew) { MagiaLog.Site("MagiaBeltKLR.Wet", ew); }
                        if (wet) regen += 1f * l9;
                    }
                    // Heat and wet regeneration add together: Kenaz_9 ×2 in heat plus Laguz_9 ×1
                    // while wet gives 3 HP per second.
                    if (regen > 0f && p.GetHealth() < p.GetMaxHealth()) p.Heal(regen, false);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.Tick", e); }
            }

            private static void Phoenix(Player p)
            {
                // Restarts the rescue cooldown before any damage is dealt.
                s_phoenixAt = Time.time;
                Phoenixes++;
                const float eRange = 5f;
                foreach (Character t in Character.GetAllCharacters())
                {
                    // Hits only hostile, untamed non-players within 5 m, each for 30 fire with 30
                    // knockback.
                    if (t == null || t == p || t.IsDead() || t.IsTamed() || t is Player) continue;
                    if ((t.transform.position - p.transform.position).sqrMagnitude > eRange * eRange) continue;
                    if (!BaseAI.IsEnemy(p, t)) continue;
                    HitData d = new HitData();
                    d.m_point = t.transform.position;
                    d.m_dir = (t.transform.position - p.transform.position).normalized;
                    d.m_pushForce = 30f;
                    d.m_damage.m_fire = 30f;
                    d.SetAttacker(p);
                    t.Damage(d);
                }
                p.Heal(30f, true);
                try
                {
                    var fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_fireball_staff_explosion") : null;
                    if (fx != null) UnityEngine.Object.Instantiate(fx, p.transform.position, Quaternion.identity);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.PhoenixFx", e); }
                p.Message(MessageHud.MessageType.Center, "Feniks: płomień ratuje cię przed śmiercią");
            }

            private static void TickAnchor(Player p)
            {
                // Checks run in order: effect owned, key pressed, not typing, input allowed, then
                // world and cooldown rules. The essence cost comes last.
                if (N("Raidho_10") <= 0) return;
                KeyboardShortcut key = MagiaBeltKLR.AnchorKey != null ? MagiaBeltKLR.AnchorKey.Value : new KeyboardShortcut(KeyCode.Home);
                if (!key.IsDown()) return;
                if (MagiaHotkeyGate.Typing) return;
                try { if (!MagiaCasterKit.TakesInput(p) || p.IsAttached() || p.IsTeleporting()) return; }
                catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.AnchorInput", e); return; }
                bool noPortal = false;
                try { noPortal = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.NoPortals", e); }
                bool ok = false;
                try { ok = p.IsTeleportable(false); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.Teleportable", e); }
                string block = MagiaBeltKLRRules.AnchorBlock(noPortal, ok, MagiaBeltKLRRules.Ready(Time.time, MagiaBeltKLR.s_anchorAt, 600f));
                if (block != null)
                {
                    // The cooldown message gets the whole seconds remaining: used 120 s ago gives
                    // ⌈600 − 120⌉ = 480 s.
                    if (block == "odnawia się")
                        block = "Kotwica odnawia się jeszcze " + Mathf.CeilToInt(600f - (Time.time - MagiaBeltKLR.s_anchorAt)) + " s";
                    p.Message(MessageHud.MessageType.Center, block);
                    return;
                }
                PlayerProfile pr = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (pr == null) return;
                // A custom spawn point, when the profile has one, takes priority over the home
                // point.
                Vector3 point = pr.HaveCustomSpawnPoint() ? pr.GetCustomSpawnPoint() : pr.GetHomePoint();
                // Essence is paid only after every block check and the profile lookup have passed.
                if (!MagiaBeltKLR.Spend("Raidho_10", 1f)) { p.Message(MessageHud.MessageType.Center, "Kotwica powrotu: brak Esencji"); return; }
                MagiaBeltKLR.s_anchorAt = Time.time;
                MagiaBeltKLR.Anchors++;
                // Arrival is lifted 0.5 units above the stored point.
                p.TeleportTo(point + Vector3.up * 0.5f, p.transform.rotation, true);
                MagiaRunicznaPlugin.Log?.LogInfo("[Pas] Kotwica powrotu – teleport do miejsca odrodzenia");
            }
        }

        /// <summary>
        /// -1 means the effect has not been used yet; each holds the time of its last use for the
        /// 600 s cooldowns.
        /// </summary>
        private static float s_phoenixAt = -1f, s_anchorAt = -1f;

        /// <summary>
        /// Last-frame position and teleport state, read by the arrival check.
        /// </summary>
        private static Vector3 s_lastPos;
        private static bool s_wasTp, s_hasPos;
        /// <summary>
        /// Ship currently being modified, with its unmodified sail and rowing forces.
        /// </summary>
        private static Ship s_ship;
        private static float s_baseSail, s_baseRow;
        private static float s_baseMap = -1f;
    }
}
