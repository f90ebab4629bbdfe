/*
 * Attaches an AlgizFamiliar component to non-player characters whose ZDO carries the minion marks,
 * so familiars are recognised on every peer and not only on the one that summoned them. Two paths
 * lead into TryAttach: a postfix on ZNetView.Awake, and TickScan. MinionSyncDriver calls TickScan
 * each frame, but TickScan walks all characters at most once every 0.75 s of unscaled time.
 * Characters whose m_nview is not yet set are deferred and counted, and a later scan tries them
 * again.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>
/// Sync przywołań via ZDO: dołączenie AlgizFamiliar do każdej postaci, której ZDO jest
/// oznaczone jako minion (także u peerów i po późnym wczytaniu), nie tylko na kliencie, który ją przywołał.
/// </summary>
internal static class MinionSync
{
    /// <summary>
    /// Uses unscaled time, so a zero or reduced time scale does not stall scanning.
    /// </summary>
    private static float s_nextScan;
    private const float ScanInterval = 0.75f;
    /// <summary>
    /// Running count of deferred attach attempts from both paths.
    /// </summary>
    internal static int Deferred;

    public static void TryApply(Harmony harmony)
    {
        try
        {
            var awake = AccessTools.Method(typeof(ZNetView), "Awake");
            if (awake != null)
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(MinionSync), nameof(PostfixZNetViewAwake)));
            RuneOfAlgizPlugin.Log.LogInfo("Sync przywołań Algiz (ZDO → AlgizFamiliar) aktywny.");
        }
        catch (Exception ex)
        {
            RuneOfAlgizPlugin.Log.LogWarning($"Patch sync przywołań pominięty: {ex.Message}");
        }
    }

    private static void PostfixZNetViewAwake(ZNetView __instance)
    {
        if (__instance == null) return;
        try { TryAttach(__instance.gameObject); }
        catch (Exception ex)
        {
            RuneOfAlgizPlugin.Log.LogWarning($"Attach AlgizFamiliar (Awake) nieudany: {ex.Message}");
        }
    }

    public static void TickScan()
    {
        // The next scan time is set before the null checks, so a missing ZNet or ZNetScene also
        // waits a full interval.
        if (Time.unscaledTime < s_nextScan) return;
        s_nextScan = Time.unscaledTime + ScanInterval;
        if (ZNet.instance == null || ZNetScene.instance == null) return;

        try
        {
            var all = Character.GetAllCharacters();
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var ch = all[i];
                // Characters that already have the component return early in TryAttach, so
                // repeated scans cost one component lookup each.
                if (ch == null || ch.IsPlayer() || ch.IsDead()) continue;
                TryAttach(ch.gameObject);
            }
        }
        catch (Exception ex)
        {
            RuneOfAlgizPlugin.Log.LogWarning($"Scan AlgizFamiliar: {ex.Message}");
        }
    }

    /// <summary>Czy postać ma już ustawione m_nview — patrz TryAttach.</summary>
    internal static bool CharacterReady(Character ch)
    {
        if (ch == null) return false;
        // Created on first use. If the field lookup throws, the exception reaches TryAttach's
        // callers, which both catch it.
        if (s_charNview == null)
            s_charNview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        return s_charNview.Invoke(ch) != null;
    }

    private static AccessTools.FieldRef<Character, ZNetView> s_charNview;

    /// <summary>
    /// All three keys must be present: the flag is true, the owner is nonzero and the expiry is
    /// positive. The expiry is not compared with the current time here.
    /// </summary>
    public static bool IsMarked(ZDO zdo)
    {
        if (zdo == null) return false;
        if (!zdo.GetBool("ra_minion", false)) return false;
        if (zdo.GetLong("ra_owner_pid", 0L) == 0) return false;
        if (zdo.GetLong("ra_expire_ms", 0L) <= 0) return false;
        return true;
    }

    public static bool TryAttach(GameObject go)
    {
        if (go == null) return false;
        // Returns true for an already attached character, so repeated calls are idempotent.
        if (go.GetComponent<AlgizFamiliar>() != null) return true;

        var nv = go.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return false;

        var ch = go.GetComponent<Character>();
        if (ch == null || ch.IsPlayer()) return false;
        // m_nview postaci bywa null chwilę po instancjacji — czekamy, aż zostanie ustawione,
        // dopiero wtedy dopinamy komponent.
        if (!CharacterReady(ch)) { Deferred++; return false; }

        // The marks are read only after the character is ready. An unmarked character returns
        // false without counting as deferred.
        if (!IsMarked(nv.GetZDO())) return false;

        // The component is initialised from the ZDO right after it is added.
        var fam = go.AddComponent<AlgizFamiliar>();
        fam.InitFromZdo();
        RuneOfAlgizPlugin.Log.LogInfo(
            $"AlgizFamiliar dołączony (peer/late): {SummonTypes.DisplayName(fam.Kind)} owner={fam.OwnerPid}");
        return true;
    }
}

internal class MinionSyncDriver : MonoBehaviour
{
    private void Update()
    {
        try { MinionSync.TickScan(); }
        catch (Exception ex)
        {
            MagiaRuniczna.MagiaLog.Throttled(RuneOfAlgizPlugin.Log, "dance.minionsync",
                $"MinionSyncDriver: {ex.Message}", 30f, BepInEx.Logging.LogLevel.Warning);
        }
    }
}
