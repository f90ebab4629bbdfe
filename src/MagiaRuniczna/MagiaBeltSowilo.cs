/*
 * Runs the belt passives whose effect ids start with "Light_" and shares them with other clients
 * through the player's ZDO. Each frame, Frame publishes the local player's active-effect bit mask,
 * eases a night-vision strength that Harmony postfixes on EnvMan apply to ambient light and fog,
 * and keeps one point light per player whose published mask has bit value 2. Postfixes on
 * Character damage and MonsterAI updates read the same belt slots and masks to blind enemies on
 * hit and to make certain monsters drop a player as target. Init installs the patches, and all
 * state lives in static fields shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBeltSowilo
    {
        /// <summary>
        /// Set only after every patch attempt in the second try block finishes without throwing. If
        /// that block throws, a later Init call tries again, and MagiaBeltSowilo927.Init runs again
        /// as well.
        /// </summary>
        private static bool s_patched;

        /// <summary>
        /// Current night-vision strength. TickNight eases it toward a target each frame, and
        /// EnvPost reads it.
        /// </summary>
        private static float s_nvStrength;

        /// <summary>
        /// Unscaled time before which SyncLocalMask skips its work, so the ZDO is checked at most
        /// four times per second.
        /// </summary>
        private static float s_maskAt;

        /// <summary>
        /// Last mask SyncLocalMask computed. When it and the ZDO value both match the new mask, the
        /// ZDO is not read again for writing.
        /// </summary>
        private static int s_maskCached;

        /// <summary>
        /// Torch light for each player id. Entries can hold a Light that Unity has already
        /// destroyed, and the code checks for that with a null test.
        /// </summary>
        private static readonly Dictionary<long, Light> s_torchByPid =
            new Dictionary<long, Light>(8);

        /// <summary>
        /// Ids of players seen in the current TickTorches pass. Any dictionary entry not in this
        /// set gets pruned.
        /// </summary>
        private static readonly HashSet<long> s_torchLive =
            new HashSet<long>();

        /// <summary>
        /// Keys are collected here first because s_torchByPid cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<long> s_torchDrop =
            new List<long>(8);

        /// <summary>
        /// Frame number of the last ApplyNightVision boost. It starts at -1, so the first frame
        /// always applies.
        /// </summary>
        private static int s_nvAppliedFrame = -1;

        /// <summary>
        /// Reflection handles are looked up lazily on first use in MonsterAiPost and then cached.
        /// </summary>
        private static FieldInfo s_aiTargetFi;

        private static MethodInfo s_aiAlertMi;

        /// <summary>
        /// Time.time (scaled) before which AnyScare returns its cached answer s_scareAny.
        /// </summary>
        private static float s_scareCheck = -1f;

        private static bool s_scareAny;

        internal static void Init(Harmony h)
        {
            if (s_patched || h == null) return;
            try
            {
                // Runs in its own try block, so a failure here does not stop the patches below.
                MagiaBeltSowilo927.Init(h);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.Init927", e); }
            try
            {
                MethodInfo rpc = AccessTools.Method(
                    typeof(Character), "RPC_Damage", null, null);
                if (rpc != null)
                    h.Patch(rpc, postfix: new HarmonyMethod(
                        typeof(MagiaBeltSowilo), nameof(DamagePost)));

                MethodInfo ai = AccessTools.Method(
                    typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) }, null);
                if (ai == null)
                    ai = AccessTools.Method(typeof(MonsterAI), "UpdateAI", null, null);
                if (ai != null)
                    h.Patch(ai, postfix: new HarmonyMethod(
                        typeof(MagiaBeltSowilo), nameof(MonsterAiPost)));

                MethodInfo env = AccessTools.Method(typeof(EnvMan), "SetEnv", null, null);
                if (env != null)
                    h.Patch(env, postfix: new HarmonyMethod(
                        typeof(MagiaBeltSowilo), nameof(EnvPost)));

                // EnvPost is attached to both SetEnv and UpdateEnvironment. The once-per-frame
                // guard in ApplyNightVision stops the boost from stacking when both run.
                MethodInfo upd = AccessTools.Method(
                    typeof(EnvMan), "UpdateEnvironment", null, null);
                if (upd != null)
                    h.Patch(upd, postfix: new HarmonyMethod(
                        typeof(MagiaBeltSowilo), nameof(EnvPost)));

                s_patched = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.Init", e); }
        }

        internal static void Frame(Player lp)
        {
            // A missing local player clears the night-vision state. Torches are not touched on
            // this path.
            if (lp == null) { ResetForLogout(); return; }
            try
            {
                SyncLocalMask(lp);
                TickNight(lp);
                TickTorches();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.Frame", e); }
        }

        internal static bool LocalOn(string effectId)
        {
            MagiaBeltState.EnsureLoaded();
            // Scans the seven belt slots (0 to 6) and stops at the first enabled slot holding this
            // effect id. Before returning true, it reports the id to MagiaPasProbe.Asked.
            for (int i = 0; i < 7; i++)
            {
                MagiaBeltState.Slot s = MagiaBeltState.Get(i);
                if (s.On && s.EffectId == effectId)
                {
                    MagiaPasProbe.Asked(effectId);
                    return true;
                }
            }
            return false;
        }

        internal static float TtlScale()
        {
            // Returns 1.2 when Light_8 is active and 1 otherwise, so a caller that multiplies a
            // lifetime by it gets 20% more. For example, 10 s becomes 12 s.
            if (LocalOn("Light_8")) return 1.2f;
            return 1f;
        }

        internal static int LocalMask()
        {
            // ORs together the bit from MagiaBeltSowiloRules.BitFor for each enabled, non-empty
            // slot. An empty belt gives 0.
            int m = 0;
            MagiaBeltState.EnsureLoaded();
            for (int i = 0; i < 7; i++)
            {
                MagiaBeltState.Slot s = MagiaBeltState.Get(i);
                if (s.On && !string.IsNullOrEmpty(s.EffectId))
                    m |= MagiaBeltSowiloRules.BitFor(s.EffectId);
            }
            return m;
        }

        private static void SyncLocalMask(Player lp)
        {
            float now = Time.unscaledTime;
            if (now < s_maskAt) return;
            s_maskAt = now + 0.25f;
            ZNetView v = lp.GetComponent<ZNetView>();
            // Only the owner of the player's net view writes the mask. Other clients read it
            // through MaskOf.
            if (v == null || !v.IsValid() || !v.IsOwner()) return;
            ZDO z = v.GetZDO();
            if (z == null) return;
            int mask = LocalMask();
            // Skips the work when both the cached value and the stored ZDO value already equal the
            // mask. Otherwise it writes only if the ZDO value differs, which avoids needless
            // network updates.
            if (mask == s_maskCached && z.GetInt("mr_pas_sow", 0) == mask) return;
            s_maskCached = mask;
            if (z.GetInt("mr_pas_sow", 0) != mask) z.Set("mr_pas_sow", mask);
        }

        internal static int MaskOf(Player p)
        {
            // Returns 0 for a null player, an invalid view, a missing ZDO or any exception, so
            // callers treat that player as having no effects.
            if (p == null) return 0;
            try
            {
                ZNetView v = p.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) return 0;
                ZDO z = v.GetZDO();
                return z != null ? z.GetInt("mr_pas_sow", 0) : 0;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.MaskOf", e); return 0; }
        }
        private static void TickNight(Player lp)
        {
            bool nv = LocalOn("Light_1");
            // Falls back to a day fraction of 0.5 and "not interior" when EnvMan or InInterior is
            // unavailable or throws.
            float frac = 0.5f;
            bool interior = false;
            try
            {
                if (EnvMan.instance != null)
                    frac = EnvMan.instance.GetDayFraction();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.DayFrac", e); }
            try { interior = lp != null && lp.InInterior(); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.Interior", e); }
            float want = MagiaBeltSowiloRules.NightVisionWant(nv, frac, interior);
            // Moves the strength toward the wanted value over Time.deltaTime at a rate of 0.55.
            // Turning the effect on or off therefore fades in and out rather than snapping.
            s_nvStrength = MagiaBeltSowiloRules.StepStrength(
                s_nvStrength, want, Time.deltaTime, 0.55f);
            MagiaBeltSowiloRules.NightBillFactor =
                MagiaBeltSowiloRules.NightBillMul(s_nvStrength);
        }

        private static void EnvPost()
        {
            try
            {
                // Strengths at or below 0.001 count as off, and the environment is then left
                // untouched.
                if (s_nvStrength > 0.001f) ApplyNightVision(s_nvStrength);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.EnvPost", e); }
        }
        private static void ApplyNightVision(float strength)
        {
            float k = MagiaBeltSowiloRules.Clamp01(strength);
            if (k <= 0.001f) return;
            int frame = Time.frameCount;
            if (frame == s_nvAppliedFrame) return;   // jedna aplikacja na klatkę:
            s_nvAppliedFrame = frame;                // w interiorze multi-patch EnvPost
            // Boosts whatever values the environment code has just set. Because it runs as a
            // postfix on EnvMan, the boost is reapplied after each environment update and does not
            // build up across frames.
            RenderSettings.ambientIntensity =
                MagiaBeltSowiloRules.BoostAmbientIntensity(
                    RenderSettings.ambientIntensity, k);
            float addR, addG, addB;
            MagiaBeltSowiloRules.BoostAmbientAdd(k, out addR, out addG, out addB);
            Color al = RenderSettings.ambientLight;
            // Each channel is clamped to 0–1 after the addition, and alpha is kept.
            RenderSettings.ambientLight = new Color(
                Mathf.Clamp01(al.r + addR),
                Mathf.Clamp01(al.g + addG),
                Mathf.Clamp01(al.b + addB),
                al.a);
            // Fog density is changed only while fog is enabled.
            if (RenderSettings.fog)
                RenderSettings.fogDensity =
                    MagiaBeltSowiloRules.BoostFogDensity(
                        RenderSettings.fogDensity, k);
        }

        internal static void ResetForLogout()
        {
            s_nvStrength = 0f;
            MagiaBeltSowiloRules.NightBillFactor = 0f;
        }

        private static void TickTorches()
        {
            // Players who are dead, or whose id lookup throws, are left out of s_torchLive. The
            // prune step below therefore removes their torches.
            List<Player> all = Player.GetAllPlayers();
            if (all == null) return;
            s_torchLive.Clear();
            foreach (Player p in all)
            {
                if (p == null || p.IsDead()) continue;
                long pid;
                try { pid = p.GetPlayerID(); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.TorchPid", e); continue; }
                s_torchLive.Add(pid);
                // Bit value 2 of the player's published mask decides whether the player has a
                // torch. When the bit is clear, any existing light is destroyed.
                if ((MaskOf(p) & 2) == 0)
                {
                    Light dead;
                    if (s_torchByPid.TryGetValue(pid, out dead) && dead != null)
                    {
                        UnityEngine.Object.Destroy(dead.gameObject);
                        s_torchByPid.Remove(pid);
                    }
                    continue;
                }
                Light lightRef;
                if (!s_torchByPid.TryGetValue(pid, out lightRef) || lightRef == null)
                {
                    GameObject go = new GameObject("MR_PasSowiloTorch");
                    // Parented to the player with worldPositionStays false, so the offset (0, 1.6,
                    // 0.2) is local. The light follows the player, about 1.6 units up and 0.2
                    // forward.
                    go.transform.SetParent(p.transform, false);
                    go.transform.localPosition = new Vector3(0f, 1.6f, 0.2f);
                    lightRef = go.AddComponent<Light>();
                    lightRef.type = LightType.Point;
                    lightRef.range = 12f;
                    lightRef.color = new Color(1f, 0.85f, 0.55f);
                    lightRef.intensity = 0.55f;
                    lightRef.shadows = LightShadows.None;
                    s_torchByPid[pid] = lightRef;
                }
            }
            s_torchDrop.Clear();
            // Removes the torch of every player id that was not seen in this pass, for example a
            // player who left or died.
            foreach (KeyValuePair<long, Light> kv in s_torchByPid)
                if (!s_torchLive.Contains(kv.Key)) s_torchDrop.Add(kv.Key);
            for (int i = 0; i < s_torchDrop.Count; i++)
            {
                long k = s_torchDrop[i];
                Light l;
                if (s_torchByPid.TryGetValue(k, out l) && l != null)
                    UnityEngine.Object.Destroy(l.gameObject);
                s_torchByPid.Remove(k);
            }
        }
        private static void DamagePost(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == null) return;
                // Only damage dealt by the local player counts, and only against living, untamed,
                // non-player targets other than that player.
                if (!ReferenceEquals(hit.GetAttacker(), me)) return;
                if (ReferenceEquals(__instance, me) || __instance.IsDead() ||
                    __instance.IsTamed() || __instance is Player) return;
                bool blind = LocalOn("Light_3");
                // Echo is read before the Light_3 check, but it matters only after blind has
                // triggered and been paid for.
                bool echo = LocalOn("Light_10_dawny");
                if (!blind) return;
                // There is a 25% chance per qualifying hit. The cost comes from the catalog, or is
                // 0.048 if Light_3 has no entry, and the hit is marked only if that cost can be
                // spent.
                if (!MagiaEnchantEffects.Roll(0.25f)) return;
                MagiaBeltEffectDef bd = MagiaBeltCatalog.Get("Light_3");
                if (!MagiaBeltState.TrySpendProc(bd != null ? bd.Cost : 0.048f)) return;
                MagiaBeltSowiloBlind.Mark(hit, true);
                if (echo)
                {
                    MagiaBeltEffectDef ed = MagiaBeltCatalog.Get("Light_10_dawny");
                    // The echo is a second, separate spend (catalog cost or 0.06). It can fail
                    // even though the blind itself was applied.
                    if (MagiaBeltState.TrySpendProc(ed != null ? ed.Cost : 0.06f))
                        EchoAround(__instance);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.DamagePost", e); }
        }

        private static void EchoAround(Character center)
        {
            if (center == null) return;
            float r = 9f;
            Vector3 c = center.transform.position;
            foreach (Character c0 in Character.GetAllCharacters())
            {
                if (c0 == null || ReferenceEquals(c0, center) ||
                    c0.IsDead() || c0.IsTamed() || c0 is Player) continue;
                // Squared distance is compared with 9, so only characters within 3 units of the
                // hit target are affected.
                if ((c0.transform.position - c).sqrMagnitude > r) continue;
                try
                {
                    if (c0.GetSEMan() == null) continue;
                    // Targets without an SEMan are skipped. Errors on one character are logged,
                    // and the loop continues.
                    MagiaBeltSowiloBlind.Apply(c0, 1.5f);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.Echo", e); }
            }
        }
        private static bool AnyScare()
        {
            float t = Time.time;
            // At most one scan of all players every 0.5 s. In between, the cached answer is
            // returned.
            if (t < s_scareCheck) return s_scareAny;
            s_scareCheck = t + 0.5f;
            bool any = false;
            try
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    if ((MaskOf(p) & 4) != 0) { any = true; break; }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.AnyScare", e); any = true; }
            s_scareAny = any;
            return any;
        }

        private static void MonsterAiPost(MonsterAI __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!AnyScare()) return;
                Character me = __instance.gameObject != null
                    ? __instance.gameObject.GetComponent<Character>() : null;
                if (me == null || me.IsTamed() || me.IsDead()) return;
                // Only monsters whose object name passes IsScarePrefab react.
                if (!MagiaBeltSowiloRules.IsScarePrefab(
                        me.gameObject != null ? me.gameObject.name : me.name)) return;
                float r = 64f;
                Vector3 pos = me.transform.position;

                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    if ((MaskOf(p) & 4) == 0) continue;
                    // Squared distance is compared with 64, so the player must be within 8 units.
                    if ((p.transform.position - pos).sqrMagnitude > r) continue;
                    try
                    {
                        if (s_aiTargetFi == null)
                            s_aiTargetFi = AccessTools.Field(
                                typeof(MonsterAI), "m_targetCreature");
                        if (s_aiTargetFi != null)
                        {
                            object cur = s_aiTargetFi.GetValue(__instance);
                            // Clears the target only if it is this player, then calls
                            // SetAlerted(false) through reflection.
                            if (ReferenceEquals(cur as Character, p))
                                s_aiTargetFi.SetValue(__instance, null);
                        }
                        if (s_aiAlertMi == null)
                            s_aiAlertMi = AccessTools.Method(
                                typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) }, null);
                        if (s_aiAlertMi != null)
                            s_aiAlertMi.Invoke(__instance, new object[] { false });
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.ScareClear", e); }
                    // Only the first matching player in range is handled, even if clearing failed.
                    break;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.MonsterAiPost", e); }
        }
        internal static void TickImmune(Player lp)
        {
            // While Light_7_dawny is active, each call removes the blindness status effect and the
            // MagiaBeltSowiloBlind state from the local player.
            if (lp == null || !LocalOn("Light_7_dawny")) return;
            try
            {
                SEMan se = lp.GetSEMan();
                if (se != null)
                {
                    if (se.HaveStatusEffect(MagiaEnchantSowilo.BlindHash))
                        se.RemoveStatusEffect(MagiaEnchantSowilo.BlindHash, true);
                    MagiaBeltSowiloBlind.Remove(lp);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.Immune", e); }
        }
    }
}
