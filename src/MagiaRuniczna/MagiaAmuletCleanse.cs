/*
 * Runs two amulet passives paid from an energy pool. Dagaz removes listed status effects on a
 * fixed interval. Uruz blocks Thurisaz bleed through a prefix on SEMan.AddStatusEffect. Frame must
 * run each frame for the local player. It fills the energy cache while either passive is worn and
 * clears it once when both stop. Each cost and interval is clamped from config, with a default
 * when config is not bound. Shortage messages share one 4 s throttle.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaAmuletCleanse
{
    /// <summary>
    /// Set by Bind. Until then the getters return 3, 3 and 5.
    /// </summary>
    internal static ConfigEntry<float> DagazCostCfg;
    internal static ConfigEntry<float> DagazEveryCfg;
    internal static ConfigEntry<float> UruzBleedCfg;

    /// <summary>
    /// The Time.time of the last Dagaz pulse.
    /// </summary>
    private static float s_lastPulse;
    /// <summary>
    /// Whether either passive was active last frame, so Clear runs only on the change to none.
    /// </summary>
    private static bool s_was;

    internal static float DagazCost
    {
        get {
            return DagazCostCfg != null ? Mathf.Clamp(DagazCostCfg.Value, 0f, 100f) : 3f;
        }
    }

    internal static float DagazEvery
    {
        get {
            return DagazEveryCfg != null ? Mathf.Clamp(DagazEveryCfg.Value, 0.5f, 60f) : 3f;
        }
    }

    internal static float UruzBleedCost
    {
        get {
            return UruzBleedCfg != null ? Mathf.Clamp(UruzBleedCfg.Value, 0f, 100f) : 5f;
        }
    }

    internal static void Bind(ConfigFile cfg)
    {
        DagazCostCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "DagazAmuletKosztYV1", 3f, new ConfigDescription("0.40.591: amulet Dagaz – ile energii (Y albo eitru) kosztuje każdy zdjęty status (smoła, spowolnienie mrozu, trucizna, dym). Domyślnie 3.", new AcceptableValueRange<float>(0f, 100f), new object[] { new ConfigurationManagerAttributes() { IsAdminOnly = true } }));
        DagazEveryCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "DagazAmuletCoIleSekundV1", 3f, new ConfigDescription("0.40.591: amulet Dagaz – co ile sekund oczyszcza. Domyślnie 3.", new AcceptableValueRange<float>(0.5f, 60f), new object[] { new ConfigurationManagerAttributes() { IsAdminOnly = true } }));
        UruzBleedCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "UruzAmuletKrwawienieKosztYV1", 5f, new ConfigDescription("0.40.591: amulet Uruz – ile energii (Y albo eitru) kosztuje zablokowanie jednego nałożenia krwawienia; brak energii = krwawienie wchodzi. Domyślnie 5.", new AcceptableValueRange<float>(0f, 100f), new object[] { new ConfigurationManagerAttributes() { IsAdminOnly = true } }));
    }

    /// <summary>
    /// Resolves the exact five-parameter overload. It is null when that signature does not exist.
    /// </summary>
    internal static System.Reflection.MethodInfo Target
    {
        get {
            return AccessTools.Method(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) }, null);
        }
    }

    internal static void ApplyHooks(Harmony h)
    {
        try {
            var t = Target;
            if (h != null && t != null) {
                h.Patch(t, prefix: new HarmonyMethod(typeof(MagiaAmuletCleanse), "AddPrefix"), null, null, null, null);
            } else {
                MagiaLog.Once("amuletCleanse.noTarget", "0.40.601: amulet Uruz – brak SEMan.AddStatusEffect(StatusEffect, bool, int, float, short); blokada krwawienia nieaktywna", BepInEx.Logging.LogLevel.Warning);
            }
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCleanse.ApplyHooks", e);
        }
    }

    private static float Have(Player p)
    {
        return MagiaEnergyAmuletCleanse.Have;
    }

    private static bool Pay(Player p, float cost)
    {
        return MagiaEnergyAmuletCleanse.Pay(p, cost);
    }

    private static bool Wearing(MagiaAmuletPassive.Fx f)
    {
        return MagiaAmuletPassive.Eff(f);
    }

    /// <summary>
    /// The Dagaz pulse counts the listed statuses it sees. It removes as many as the energy covers,
    /// paying once for each removal.
    /// </summary>
    internal static void Frame(Player lp)
    {
        try {
            if (lp == null || lp.IsDead())
                return;
            var dagaz = Wearing(MagiaAmuletPassive.Fx.Cleanse);
            var uruz = Wearing(MagiaAmuletPassive.Fx.BleedGuard);
            if (!dagaz && !uruz) {
                if (s_was) {
                    s_was = false;
                    MagiaEnergyAmuletCleanse.Clear();
                }
                return;
            }
            s_was = true;
            MagiaEnergyAmuletCleanse.Fill();

            if (!dagaz)
                return;
            if (!AmuletCleanseRules.Due(Time.time, s_lastPulse, DagazEvery))
                return;
            // The pulse time moves forward even when nothing is found, so the next check waits a
            // full interval.
            s_lastPulse = Time.time;
            var se = lp.GetSEMan();
            if (se == null)
                return;
            // Status hashes are computed once, on first use, and cached.
            if (s_hashes == null) {
                s_hashes = new int[AmuletCleanseRules.DagazStatuses.Length];
                for (int i = 0; i < s_hashes.Length; i++)
                    s_hashes[i] = AmuletCleanseRules.DagazStatuses[i].GetStableHashCode();
            }
            int debt = 0;
            foreach (var hash in s_hashes) {
                if (se.HaveStatusEffect(hash))
                    debt++;
            }
            if (debt == 0)
                return;
            // Affordable gives how many removals the current energy covers. The loop stops after
            // that many. A status whose Pay fails is skipped without counting.
            int skip = AmuletCleanseRules.Affordable(Have(lp), DagazCost, debt);
            int done = 0;
            foreach (var hash in s_hashes) {
                if (done >= skip)
                    break;
                if (!se.HaveStatusEffect(hash))
                    continue;
                if (!Pay(lp, DagazCost))
                    continue;
                se.RemoveStatusEffect(hash, false);
                done++;
            }
            // Reports any statuses left unpaid.
            if (done < debt)
                Tell(lp, "Dagaz – brak energii na oczyszczenie (" + DagazCost.ToString("0.#") + " za status).");
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCleanse.Frame", e);
        }
    }

    /// <summary>
    /// Returning false skips the original and yields a null result. This happens only for the local
    /// player's SEMan, only for Thurisaz bleed, and only while BleedGuard is worn and Pay succeeds.
    /// An error returns true, so the effect still applies.
    /// </summary>
    private static bool AddPrefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
    {
        try {
            var p = Player.m_localPlayer;
            if (statusEffect == null || p == null || __instance == null || (object)__instance != (object)p.GetSEMan())
                return true;
            if (statusEffect.NameHash() != RuneOfThurisaz.SE_ThurisazBleed.Hash)
                return true;
            if (!Wearing(MagiaAmuletPassive.Fx.BleedGuard))
                return true;
            if (!Pay(p, UruzBleedCost)) {
                Tell(p, "Uruz – brak energii, krwawienie weszło.");
                return true;
            }
            __result = null;
            return false;
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCleanse.AddPrefix", e);
            return true;
        }
    }

    /// <summary>
    /// The deadline is set before sending, so a failed message still starts the 4 s quiet window.
    /// </summary>
    private static void Tell(Player p, string msg)
    {
        if (Time.time < s_told)
            return;
        s_told = Time.time + 4f;
        try {
            p.Message(MessageHud.MessageType.TopLeft, msg, 0, null);
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletCleanse.Tell", e);
        }
    }

    private static int[] s_hashes;
    private static float s_told;
}
