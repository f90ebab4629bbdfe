/*
 * Implements two weapon marks that are stored on the target's ZDO (the object's network-synced
 * data). The postfix on Character.RPC_Damage looks at the status-effect hash a hit carries. An
 * Ansuz hit raises a stack count, and a Mannaz hit sets an expiry time; only the ZDO owner writes
 * either value. OnAnyHit later reads both values back and scales a hit's damage, and Frame
 * periodically scans non-player characters to keep an indicator on those that have Ansuz stacks.
 * Until Bind runs, the config properties fall back to built-in defaults.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantAnsuz
    {
        /// <summary>
        /// Seconds between the character scans in Frame.
        /// </summary>
        internal const float Scan = 0.5f;
        internal const string SE = "MR_Naznaczenie";
        /// <summary>
        /// Compared against hit.m_statusEffectHash in the postfix to tell an Ansuz-tagged hit apart
        /// from a Mannaz-tagged one.
        /// </summary>
        internal static readonly int Hash = "MR_Naznaczenie".GetStableHashCode();
        /// <summary>
        /// ZDO int key holding the Ansuz stack count. The postfix writes it and Stacks reads it.
        /// </summary>
        internal const string ZStacks = "mr_ansuz_stosy";
        internal static global::BepInEx.Configuration.ConfigEntry<float> PerHitCfg;
        internal static global::BepInEx.Configuration.ConfigEntry<int> MaxCfg;
        internal const string MannazSE = "MR_PietnoMannaz";
        internal static readonly int MannazHash = "MR_PietnoMannaz".GetStableHashCode();
        /// <summary>
        /// ZDO float key holding the network time at which the Mannaz mark ends.
        /// </summary>
        internal const string ZMannaz = "mr_mannaz_do";
        internal static global::BepInEx.Configuration.ConfigEntry<float> MannazBonusCfg;
        internal static global::BepInEx.Configuration.ConfigEntry<float> MannazSecCfg;
        /// <summary>
        /// Duration of the Ansuz status effect, and also the upper bound of the per-hit percentage
        /// setting.
        /// </summary>
        internal const float Seconds = 10f;
        /// <summary>
        /// Extra damage fraction applied by the latest OnAnyHit call, 0 when none; for example, a
        /// total multiplier of 1.15 leaves 0.15 here.
        /// </summary>
        internal static float LastMarkAdd;

        /// <summary>
        /// Turns the percent setting into a fraction: 20 gives 0.2, and anything above 100 is
        /// capped at 1.
        /// </summary>
        internal static float MannazBonus => MannazBonusCfg == null ? 0.2f : Mathf.Clamp(MannazBonusCfg.Value, 0f, 100f) / 100f;

        internal static float MannazSec => MannazSecCfg == null ? 20f : Mathf.Clamp(MannazSecCfg.Value, 1f, 300f);

        /// <summary>
        /// A setting of 1 gives 0.01 per stack; a setting above 10 is capped, giving at most 0.1.
        /// </summary>
        internal static float PerHit => PerHitCfg == null ? 0.01f : Mathf.Clamp(PerHitCfg.Value, 0f, Seconds) / 100f;

        internal static int MaxStacks => MaxCfg == null ? 15 : Mathf.Clamp(MaxCfg.Value, 1, 100);

        /// <summary>
        /// Has no behavior of its own; both marks are instances of it that differ only in name,
        /// text and duration.
        /// </summary>
        internal sealed class SE_Mark : StatusEffect { }
        /// <summary>
        /// Indicator set for marked characters, filled and advanced by Frame.
        /// </summary>
        private static readonly MagiaMarkSet s_marks = new MagiaMarkSet();
        /// <summary>
        /// Time.time of the next scan; because it starts at 0, the first Frame call scans at once.
        /// </summary>
        private static float s_scanAt;

        internal static void Bind(global::BepInEx.Configuration.ConfigFile cfg)
        {
            // All four entries are admin-only in one section, and their ranges match the clamps in
            // the properties above.
            PerHitCfg = cfg.Bind<float>("12 - Zaklinanie (synchronizowane z serwera)", "AnsuzBronProcentNaCiosV1", 1f,
                new global::BepInEx.Configuration.ConfigDescription("0.40.591: broń Ansuz – ile procent obrażeń dokłada każdy cios bronią Ansuz w naznaczony cel (stos; boss 1/3). Domyślnie 1 (Bogdan 16:20).",
                    new global::BepInEx.Configuration.AcceptableValueRange<float>(0f, Seconds),
                    new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } }));
            MaxCfg = cfg.Bind<int>("12 - Zaklinanie (synchronizowane z serwera)", "AnsuzBronMaksStosowV1", 15,
                new global::BepInEx.Configuration.ConfigDescription("0.40.591: broń Ansuz – najwięcej stosów naznaczenia (domyślnie 15 = +15%, Bogdan 16:30).",
                    new global::BepInEx.Configuration.AcceptableValueRange<int>(1, 100), new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } }));
            MannazBonusCfg = cfg.Bind<float>("12 - Zaklinanie (synchronizowane z serwera)", "MannazBronPremiaProcentV1", 20f,
                new global::BepInEx.Configuration.ConfigDescription("0.40.591: broń Mannaz – o ile procent więcej obrażeń od każdego gracza dostaje cel oznaczony ciosem bronią Mannaz (boss 1/3; sumuje się z Ansuz). Domyślnie 20.",
                    new global::BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f), new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } }));
            MannazSecCfg = cfg.Bind<float>("12 - Zaklinanie (synchronizowane z serwera)", "MannazBronPietnoSekundyV1", 20f,
                new global::BepInEx.Configuration.ConfigDescription("0.40.591: broń Mannaz – ile sekund od ostatniego ciosu bronią Mannaz trwa piętno. Domyślnie 20.",
                    new global::BepInEx.Configuration.AcceptableValueRange<float>(1f, 300f), new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } }));
        }

        /// <summary>
        /// Each status effect is created in its own try block, so a failure on one still lets both
        /// weapon handlers register.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var se = ScriptableObject.CreateInstance<SE_Mark>();
                se.name = SE;
                se.m_name = "Naznaczenie";
                se.m_tooltip = "Widoczny dla drużyny; każdy cios bronią Ansuz dokłada obrażeń.";
                se.m_ttl = Seconds;
                global::Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new global::Jotunn.Entities.CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantAnsuz.Register", e); }
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Ansuz, (a, t, h) => MagiaEnchantEffects.MarkStatus(h, Hash, true));
            try
            {
                var se = ScriptableObject.CreateInstance<SE_Mark>();
                se.name = MannazSE;
                se.m_name = "Piętno Mannaz";
                se.m_tooltip = "Każdy gracz zadaje więcej obrażeń.";
                // MannazSec is read once here, so the effect's duration keeps the value from
                // registration time. The ZDO expiry set on each hit uses the current setting
                // instead.
                se.m_ttl = MannazSec;
                global::Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new global::Jotunn.Entities.CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantAnsuz.Register#Mannaz", e); }
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Mannaz, (a, t, h) => MagiaEnchantEffects.MarkStatus(h, MannazHash, true));
        }

        internal static void ApplyHooks(global::HarmonyLib.Harmony h)
        {
            try
            {
                // Looked up by name; if the method is not found, no patch is applied and neither
                // mark is ever written.
                System.Reflection.MethodInfo m = global::HarmonyLib.AccessTools.Method(typeof(Character), "RPC_Damage");
                if (h != null && m != null)
                    h.Patch(m, postfix: new global::HarmonyLib.HarmonyMethod(typeof(MagiaEnchantAnsuz), "RpcDamagePostfix"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantAnsuz.ApplyHooks", e); }
        }

        private static void RpcDamagePostfix(Character __instance, HitData hit)
        {
            try
            {
                // Only hits tagged with one of the two mark hashes matter; all other hits leave
                // the ZDO untouched.
                if (__instance == null || hit == null || ZNet.instance == null
                    || (hit.m_statusEffectHash != Hash && hit.m_statusEffectHash != MannazHash))
                    return;
                ZNetView v = __instance.GetComponent<ZNetView>();
                // Only the owner of the target's network view writes to its ZDO.
                if (v == null || !v.IsValid() || !v.IsOwner()) return;
                ZDO zdo = v.GetZDO();
                if (hit.m_statusEffectHash == MannazHash)
                {
                    // Each Mannaz hit moves the expiry to now plus MannazSec, so the mark lasts
                    // that long after the latest hit; for example, now 1000 with MannazSec 20
                    // stores 1020.
                    zdo.Set(ZMannaz, (float)(ZNet.instance.GetTimeSeconds() + MannazSec));
                    return;
                }
                // A missing key reads as 0 stacks, and AnsuzMarkRules.Step computes the new count
                // with MaxStacks as its limit.
                zdo.Set(ZStacks, AnsuzMarkRules.Step(zdo.GetInt(ZStacks), MaxStacks));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantAnsuz.RpcDamagePostfix", e); }
        }

        internal static float MarkMul(bool boss, int stacks) => AnsuzMarkRules.Mul(stacks, PerHit, MaxStacks, boss);

        internal static int Stacks(Character c)
        {
            if (c == null || ZNet.instance == null) return 0;
            ZNetView v = c.GetComponent<ZNetView>();
            // An invalid view or a negative stored value both yield 0.
            return v == null || !v.IsValid() ? 0 : Mathf.Max(0, v.GetZDO().GetInt(ZStacks));
        }

        internal static bool Marked(Character c) => Stacks(c) > 0;

        internal static void OnAnyHit(Character target, HitData hit)
        {
            OnAnyHit(target, hit, 0f);
        }

        internal static void OnAnyHit(Character target, HitData hit, float dawn)
        {
            // Reset first so that a caller reading it after this call never sees the previous
            // hit's value.
            LastMarkAdd = 0f;
            int stacks = Stacks(target);
            bool boss = target != null && target.IsBoss();
            // ms is the Ansuz bonus expressed as the part above 1, or zero when the target has no
            // stacks.
            float ms = stacks > 0 ? MarkMul(boss, stacks) - 1f : 0f;
            float mm = MannazMarkRules.Add(MannazMarked(target), MannazBonus, boss);
            // dawn is added straight onto the combined multiplier, and negative values are
            // ignored.
            float total = MannazMarkRules.Mul(ms, mm) + Mathf.Max(0f, dawn);
            LastMarkAdd = Mathf.Max(0f, total - 1f);
            // The small tolerance skips Modify when the multiplier is 1 or exceeds it only by
            // rounding.
            if (total > 1.0001f) hit.m_damage.Modify(total);
        }

        internal static bool MannazMarked(Character c)
        {
            if (c == null || ZNet.instance == null) return false;
            ZNetView v = c.GetComponent<ZNetView>();
            // A target never hit by Mannaz has no stored expiry, and Active compares the stored
            // expiry against the current network time.
            return v != null && v.IsValid() && MannazMarkRules.Active(v.GetZDO().GetFloat(ZMannaz), ZNet.instance.GetTimeSeconds());
        }

        internal static void Frame()
        {
            try
            {
                // The character scan runs at most once per Scan seconds, while Tick below still
                // runs every frame.
                if (Time.time >= s_scanAt)
                {
                    s_scanAt = Time.time + Scan;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        // Players are skipped. Refresh returns false for a character not yet in
                        // the set, which is then added with its indicator kind.
                        if (c == null || c is Player) continue;
                        if (Marked(c) && !s_marks.Refresh(c, 0.75f)) s_marks.Add(c, 0.75f, MagiaMarkSet.KindFor(c, 4));
                    }
                    // The 0.75 used here and above is longer than the 0.5-second scan period.
                    if (s_marks.Count > 0) s_marks.Extend(0.75f);
                }
                // IsActive lets Tick keep running after the set has emptied.
                if (s_marks.Count > 0 || s_marks.IsActive) s_marks.Tick();
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantAnsuz.Frame", e); }
        }
    }
}
